// Stand-in for Jotunn's managers (Jotunn.Managers): they keep the mods' custom prefabs, items, pieces,
// status effects and conversions, and add them to the game whenever its ObjectDB or ZNetScene is set up.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static bool _vanillaPrefabsAvailable;
        internal readonly Dictionary<string, GameObject> Prefabs = new();

        public static PrefabManager Instance { get; } = new();

        public static event Action OnVanillaPrefabsAvailable;

        private ObjectDB MenuObjectDB { get; set; }

        public GameObject GetPrefab(string name)
        {
            if (Prefabs.TryGetValue(name, out GameObject prefab))
            {
                return prefab;
            }
            IEnumerable<GameObject> game = (ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
                .Concat(ObjectDB.instance != null ? ObjectDB.instance.m_items : new List<GameObject>());
            return game.FirstOrDefault(candidate => candidate != null && candidate.name == name);
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!Prefabs.TryAdd(prefab.name, prefab))
            {
                Main.Log.LogWarning("Prefab '" + prefab.name + "' was already added.");
            }
        }

        // The main menu's ObjectDB is set up: the game's prefabs are there for the mods, once.
        internal static void OnMenuObjectDB(ObjectDB menuDatabase)
        {
            Instance.MenuObjectDB = menuDatabase;
            if (!_vanillaPrefabsAvailable)
            {
                _vanillaPrefabsAvailable = true;
                OnVanillaPrefabsAvailable?.Invoke();
            }
        }

        // Adds every custom prefab, item, recipe, status effect, piece and conversion that is not yet in the game.
        internal static void AddContent(ObjectDB database)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                scene.m_prefabs.AddRange(Instance.Prefabs.Values.Where(prefab => !scene.m_prefabs.Contains(prefab)));
            }
            if (database != null)
            {
                foreach (CustomItem item in ItemManager.Instance.Items)
                {
                    AddMissing(database.m_items, item.ItemPrefab);
                    if (item.ItemConfig.Enabled)
                    {
                        AddMissing(database.m_recipes, item.GetRecipe());
                    }
                }
                foreach (CustomStatusEffect effect in ItemManager.Instance.StatusEffects)
                {
                    AddMissing(database.m_StatusEffects, effect.StatusEffect);
                }
            }
            PieceManager.Instance.Pieces.ForEach(piece => piece.AddToPieceTable());
            ItemManager.Instance.Conversions.ForEach(conversion => conversion.AddToStation());
        }

        private static void AddMissing<T>(List<T> list, T value)
        {
            if (!list.Contains(value))
            {
                list.Add(value);
            }
        }
    }

    public class ItemManager
    {
        internal readonly List<CustomItem> Items = new();
        internal readonly List<CustomStatusEffect> StatusEffects = new();
        internal readonly List<CustomItemConversion> Conversions = new();

        public static ItemManager Instance { get; } = new();

        /// <summary>
        /// Always returns true and accepts a repeat, as AddPiece does here. Jotunn returns false
        /// for an invalid or already added item.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffects.Add(customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            Conversions.Add(conversion);
            return true;
        }
    }

    public class PieceManager
    {
        internal readonly List<CustomPiece> Pieces = new();

        public static PieceManager Instance { get; } = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }
}

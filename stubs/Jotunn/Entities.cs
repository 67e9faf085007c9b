// Stand-in for Jotunn's entities (Jotunn.Entities): custom content with its config applied, and how each
// piece of it becomes part of the game (a recipe, a place on a piece table, a fermenter conversion).
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        private Recipe _recipe;

        /// <summary>
        /// fixReference is ignored here, as it is in CustomPiece and CustomStatusEffect. Jotunn
        /// resolves the prefab's mock references when it is true.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            if (itemConfig.Icon != null)
            {
                shared.m_icons = new[] { itemConfig.Icon };
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        // The item's recipe, made once the game's stations and items are there.
        internal Recipe GetRecipe()
        {
            if (_recipe == null)
            {
                _recipe = ScriptableObject.CreateInstance<Recipe>();
                _recipe.name = "Recipe_" + ItemPrefab.name;
                _recipe.m_item = ItemDrop;
                _recipe.m_amount = ItemConfig.Amount;
                _recipe.m_enabled = ItemConfig.Enabled;
                _recipe.m_craftingStation = FindStation(ItemConfig.CraftingStation);
                _recipe.m_repairStation = FindStation(ItemConfig.RepairStation);
                _recipe.m_minStationLevel = ItemConfig.MinStationLevel;
                _recipe.m_resources = RequirementConfig.Resolve(ItemConfig.Requirements, ItemPrefab.name);
            }
            return _recipe;
        }

        private static CraftingStation FindStation(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceConfig = pieceConfig;
            Piece.m_name = pieceConfig.Name ?? Piece.m_name;
            Piece.m_description = pieceConfig.Description ?? Piece.m_description;
            Piece.m_icon = pieceConfig.Icon ?? Piece.m_icon;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }

        // Puts the piece, with its resolved cost, on its piece table (the table of the tool item so named).
        internal void AddToPieceTable()
        {
            PieceTable table = PrefabManager.Instance.GetPrefab(PieceConfig.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null || table.m_pieces.Contains(PiecePrefab))
            {
                return;
            }
            Piece.m_resources = RequirementConfig.Resolve(PieceConfig.Requirements, PiecePrefab.name);
            table.m_pieces.Add(PiecePrefab);
        }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public class CustomItemConversion
    {
        public CustomItemConversion(FermenterConversionConfig config)
        {
            Config = config;
        }

        public FermenterConversionConfig Config { get; }

        internal void AddToStation()
        {
            Fermenter fermenter = PrefabManager.Instance.GetPrefab(Config.Station)?.GetComponent<Fermenter>();
            ItemDrop from = PrefabManager.Instance.GetPrefab(Config.FromItem)?.GetComponent<ItemDrop>();
            ItemDrop to = PrefabManager.Instance.GetPrefab(Config.ToItem)?.GetComponent<ItemDrop>();
            if (fermenter != null && from != null && to != null && !fermenter.m_conversion.Any(conversion => conversion.m_from == from))
            {
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = Config.ProducedItems });
            }
        }
    }
}

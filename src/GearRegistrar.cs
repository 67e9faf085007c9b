/*
 * Registers faction armor, capes, banners, shield styles and a set of weapons, crafting materials
 * and forge pieces with Jotunn, and edits vanilla prefabs so the new items fit into combat, drops,
 * portals and crafting stations. Register runs once: it opens two asset bundles embedded in the
 * assembly, loads or clones prefabs, builds an ItemConfig or PieceConfig for each, lets
 * GearSettings apply stats and recipe bindings, and hands the result to ItemManager or
 * PieceManager. OnObjectDatabaseReady and OnSceneReady then add status effects and apply spirit
 * damage, resistances, drops, portal costs and station timings to the game's prefabs. OnSceneReady
 * can run both directly and from OnObjectDatabaseReady, so each of those edits either writes fixed
 * values or checks for an existing entry first. Textures, sprites and bundle prefabs are cached in
 * static dictionaries, and some cloned materials are tracked so ReleaseOwnedMaterials can destroy
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace NewFactionGearMod
{
    internal static class GearRegistrar
    {
        /// <summary>
        /// One bundled armor piece: the bundle asset name, a display name passed to GearSettings as
        /// the default, a slot label, a five-entry Cost whose positions line up with
        /// AshlandsMaterials, and Body, which selects the chest and legs branch in ApplyArmorStats.
        /// </summary>
        private sealed class Gear
        {
            public string Prefab, DisplayName, Slot;
            public int[] Cost;
            public bool Body;
        }
        /// <summary>
        /// Order matters: CreateConfig pairs Cost[i] with AshlandsMaterials[i], so index 0 is
        /// FlametalNew and index 4 is YmirRemains; reordering this array changes every bundled
        /// armor recipe without any error.
        /// </summary>
        private static readonly string[] AshlandsMaterials =
        {
            "FlametalNew", "AskHide", "CharredBone", "Eitr", "YmirRemains"
        };
        /// <summary>
        /// Asset names under the Weapons folder of the second bundle. RegisterZalvovioWeapons
        /// builds each full path from them, and the display name, recipe, icon, appearance and
        /// balance tables switch on these exact strings, so renaming one means changing all of
        /// those places.
        /// </summary>
        private static readonly string[] ZalvovioWeaponPrefabs =
        {
            "Blidhr_bal", "Blidhr_base_bal", "BowRazorStrikes", "FenrirSword_bal",
            "FenrirSword_base_bal", "Gugnir_bal", "Gugnir_base_bal",
            "HoundsSycle", "HoundsScythe"
        };
        /// <summary>
        /// Crafting materials loaded from the Resources folder of the second bundle. Several of
        /// them are also referenced by name from AddMonsterDrop, AddFermenterRecipe,
        /// ApplyPortalRequirements and the recipe tables.
        /// </summary>
        private static readonly string[] ZalvovioResourcePrefabs =
        {
            "AcidSludge_bal", "Amethyst_bal", "AmethystSteel", "BlackTissue", "Bloodsteel",
            "DarkSteel", "DvergrHeart", "Electrum", "Frosteel", "GjallCore_bal", "GoldBar",
            "SeedFrost_bal", "SeekerBruteBlood", "MeadBaseLightingResistMedium_bal",
            "MeadBaseSpiritResistMedium_bal", "MediumSpiritPotion_bal",
            "MediumThunderPotion_bal", "DraugrInsygnia", "QueenCore"
        };
        /// <summary>
        /// Forge pieces from the Pieces folder; "SacredForge" is also the crafting station name
        /// used by the upgraded weapon and alloy recipes.
        /// </summary>
        private static readonly string[] ZalvovioPiecePrefabs =
        {
            "SacredForge", "sacredforge_ext1", "sacredforge_ext2",
            "sacredforge_ext3", "GrandForgeV2"
        };
        /// <summary>
        /// Effect prefabs registered through PrefabManager.AddPrefab before any weapon in
        /// RegisterZalvovioWeapons; Wave_Ground and vfx_spiritbolt_explosion are also recolored
        /// blue.
        /// </summary>
        private static readonly string[] ZalvovioEffectPrefabs =
        {
            "SacredForgeAltar", "GrandForge", "Wave_Ground", "projectile_runeAxe",
            "fx_eikthyr_forwardshockwave1", "fx_Lightning1", "vfx_iceblocker_destroyed1",
            "vfx_scythExplosion", "vfx_scythe_ground", "vfx_scytheSpikeAoe",
            "fx_eikthyr_forwardshockwave2", "vfx_spiritbolt_explosion"
        };
        /// <summary>
        /// Built once by the type's static initializer; registration only reads this array.
        /// </summary>
        private static readonly Gear[] GearSet = BuildGearSet();
        /// <summary>
        /// All four caches use case-insensitive keys, so "Banners/BannerFenrir.png" and
        /// "banners/bannerfenrir.png" share one entry. A cached object that Unity has since
        /// destroyed compares equal to null, and the lookups treat it as a miss and load it again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> SpriteCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, GameObject> BundlePrefabCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> BundleSpriteCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consume effects of the two medium potions, collected in RegisterZalvovioResources and
        /// copied into ObjectDB.m_StatusEffects by OnObjectDatabaseReady; the Contains check keeps
        /// the same instance from being collected twice.
        /// </summary>
        private static readonly List<StatusEffect> _zalvovioStatusEffects = new();
        /// <summary>
        /// Every texture and sprite created by LoadTexture and LoadSprite is also appended to these
        /// lists; unlike the caches, they never drop an entry.
        /// </summary>
        private static readonly List<Texture2D> LoadedTextures = new();
        private static readonly List<Sprite> LoadedSprites = new();
        /// <summary>
        /// Materials created in SetBannerTexture and ApplyVanillaBodyMaterial, destroyed by
        /// ReleaseOwnedMaterials. Clones made in SetRendererAppearance are not added here.
        /// </summary>
        private static readonly List<Material> OwnedMaterials = new();
        /// <summary>
        /// The armor bundle and the weapon, resource and piece bundle. Each is kept with the stream
        /// it was loaded from until ReleaseBundles, because a bundle opened with
        /// AssetBundle.LoadFromStream keeps reading from that stream while it is loaded.
        /// </summary>
        private static AssetBundle _bundle, _zalvovioBundle;
        private static Stream _bundleStream, _zalvovioBundleStream;
        /// <summary>
        /// Loaded from the second bundle at the end of RegisterZalvovioResources and written onto
        /// the vanilla "Spirit" status effect in OnObjectDatabaseReady; while it is null the
        /// vanilla icon is kept.
        /// </summary>
        private static Sprite _spiritIcon;
        /// <summary>
        /// Cached result of FindLoadImage; the flag records that a lookup was already tried, so a
        /// lookup that found nothing is not repeated for every texture.
        /// </summary>
        private static MethodInfo _loadImageMethod;
        private static bool _loadImageMethodLookupAttempted;
        /// <summary>
        /// Set at the start of Register, before anything can fail, so a second call does nothing
        /// even when the first call returned early or threw.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Adds the collected potion effects to the ObjectDB, swaps the Spirit effect's icon, and
        /// then runs the scene edits when the network scene already exists. Effects are matched by
        /// name, so one whose name is already listed is skipped even when it is a different
        /// instance.
        /// </summary>
        internal static void OnObjectDatabaseReady(ObjectDB database)
        {
            if (database == null)
            {
                return;
            }

            if (_zalvovioStatusEffects != null)
            {
                foreach (StatusEffect effect in _zalvovioStatusEffects)
                {
                    if (effect != null &&
                        !database.m_StatusEffects.Any(existing =>
                            existing != null && existing.name == effect.name))
                    {
                        database.m_StatusEffects.Add(effect);
                    }
                }
            }

            if (_spiritIcon != null)
            {
                StatusEffect spiritBurn =
                    database.m_StatusEffects.FirstOrDefault(effect =>
                        effect != null && effect.name == "Spirit");
                if (spiritBurn != null)
                {
                    spiritBurn.m_icon = _spiritIcon;
                }
            }

            // The scene edits also run from here when the scene is already present; every one of
            // them writes fixed values or checks for an existing entry, so a later OnSceneReady
            // call does not add duplicates.
            if (ZNetScene.instance != null)
            {
                OnSceneReady(ZNetScene.instance);
            }
        }

        /// <summary>
        /// Applies every prefab edit to the scene's prefab list. The four steps do not depend on
        /// one another; each one looks prefabs up by exact name and skips any that are absent.
        /// </summary>
        internal static void OnSceneReady(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }

            ApplySpiritDamageChanges(scene.m_prefabs);
            ApplyMonsterChanges(scene.m_prefabs);
            ApplyPortalRequirements(scene.m_prefabs);
            ApplyStationChanges(scene.m_prefabs);
        }

        private static void ApplySpiritDamageChanges(List<GameObject> prefabs)
        {
            SetSpiritDamage(prefabs, "draugr_sword", 25f);
            SetSpiritDamage(prefabs, "draugr_bow", 15f);
            SetSpiritDamage(prefabs, "draugr_axe", 15f);
            SetSpiritDamage(prefabs, "skeleton_bow", 10f);
            SetSpiritDamage(prefabs, "skeleton_mace", 20f);
            SetSpiritDamage(prefabs, "skeleton_sword", 10f);
            SetSpiritDamage(prefabs, "skeleton_sword2", 20f);
            SetSpiritDamage(prefabs, "skeleton_bow2", 20f);
            // imp_fireball_attack is the only entry that also gets its spirit amount added to
            // blunt damage; SetSpiritDamage keeps that addition from repeating.
            SetSpiritDamage(prefabs, "imp_fireball_attack", 10f, true);
            SetSpiritDamage(prefabs, "Ghost_attack", 10f);
            SetSpiritDamage(prefabs, "gd_king_shoot", 20f);
            SetSpiritDamage(prefabs, "Greydwarf_shaman_attack", 20f);
            SetSpiritDamage(prefabs, "GoblinKing_Beam", 20f);
            SetSpiritDamage(prefabs, "GoblinShaman_attack_fireball", 20f);

            // The bow's values are written outright, so repeated passes give the same result: 94
            // pierce and 10 each of frost, lightning and spirit at level 1, each of those rising
            // by 4 per quality level, with fire and poison set to zero.
            GameObject razor = FindPrefab(prefabs, "BowRazorStrikes");
            ItemDrop razorDrop = razor == null ? null : razor.GetComponent<ItemDrop>();
            if (razorDrop != null)
            {
                ItemDrop.ItemData.SharedData shared = razorDrop.m_itemData.m_shared;
                shared.m_damages.m_pierce = 94f;
                shared.m_damages.m_fire = 0.0f;
                shared.m_damages.m_frost = 10f;
                shared.m_damages.m_lightning = 10f;
                shared.m_damages.m_poison = 0.0f;
                shared.m_damages.m_spirit = 10f;
                shared.m_damagesPerLevel.m_pierce = 4f;
                shared.m_damagesPerLevel.m_fire = 0.0f;
                shared.m_damagesPerLevel.m_frost = 4f;
                shared.m_damagesPerLevel.m_lightning = 4f;
                shared.m_damagesPerLevel.m_poison = 0.0f;
                shared.m_damagesPerLevel.m_spirit = 4f;
            }
        }

        /// <summary>
        /// Overwrites spirit damage on an item prefab found by exact name. With addToBlunt, blunt
        /// is raised by the spirit amount only when the stored spirit differs from the new value:
        /// an attack with spirit 0 and blunt b becomes spirit 10, blunt b+10 on the first pass, and
        /// a later pass sees spirit already 10 and leaves blunt at b+10.
        /// </summary>
        private static void SetSpiritDamage(
            List<GameObject> prefabs, string prefabName, float spirit, bool addToBlunt = false)
        {
            GameObject prefab = FindPrefab(prefabs, prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                float oldSpirit = drop.m_itemData.m_shared.m_damages.m_spirit;
                drop.m_itemData.m_shared.m_damages.m_spirit = spirit;
                if (addToBlunt && oldSpirit != spirit)
                {
                    drop.m_itemData.m_shared.m_damages.m_blunt += spirit;
                }
            }
        }

        /// <summary>
        /// Every prefab with a Humanoid gets a spirit modifier chosen from its faction; then the
        /// Player prefab is set to Normal whatever its faction; then the extra drops are appended.
        /// </summary>
        private static void ApplyMonsterChanges(List<GameObject> prefabs)
        {
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                Humanoid humanoid = prefab.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    ApplyFactionSpiritResistance(humanoid);
                }
            }

            GameObject player = FindPrefab(prefabs, "Player");
            Humanoid playerHumanoid = player != null ? player.GetComponent<Humanoid>() : null;
            if (playerHumanoid != null)
            {
                playerHumanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
            }

            // Each call adds one entry dropping exactly one item at the given chance with no level
            // scaling. DvergerMageIce, DvergerMageSupport and DvergerMageFire get two separate
            // entries each, each entry carrying its own chance; Gjall's 1.00 means its core drops
            // every time.
            AddMonsterDrop(prefabs, "Tick", "BlackTissue", 0.25f);
            AddMonsterDrop(prefabs, "Seeker", "AcidSludge_bal", 0.50f);
            AddMonsterDrop(prefabs, "SeekerBrute", "SeekerBruteBlood", 0.50f);
            AddMonsterDrop(prefabs, "DvergerMage", "DvergrHeart", 0.25f);
            AddMonsterDrop(prefabs, "SeekerQueen", "QueenCore", 0.15f);
            AddMonsterDrop(prefabs, "DvergerMageIce", "DvergrHeart", 0.25f);
            AddMonsterDrop(prefabs, "DvergerMageIce", "SeedFrost_bal", 0.75f);
            AddMonsterDrop(prefabs, "DvergerMageSupport", "DvergrHeart", 0.25f);
            AddMonsterDrop(prefabs, "DvergerMageSupport", "Amethyst_bal", 0.50f);
            AddMonsterDrop(prefabs, "DvergerMageFire", "DvergrHeart", 0.25f);
            AddMonsterDrop(prefabs, "DvergerMageFire", "Amethyst_bal", 0.25f);
            AddMonsterDrop(prefabs, "Dverger", "GoldBar", 0.25f);
            AddMonsterDrop(prefabs, "Gjall", "GjallCore_bal", 1.00f);
            AddMonsterDrop(prefabs, "Draugr", "DraugrInsygnia", 0.20f);
            AddMonsterDrop(prefabs, "Draugr_Ranged", "DraugrInsygnia", 0.20f);
            AddMonsterDrop(prefabs, "Draugr_Elite", "DraugrInsygnia", 0.50f);
        }

        /// <summary>
        /// A faction without a case here keeps the modifier set on its prefab. AnimalsVeg and
        /// SeaMonsters become Resistant; MountainMonsters, Demon and Boss become VeryResistant;
        /// ForestMonsters and Undead become Weak.
        /// </summary>
        private static void ApplyFactionSpiritResistance(Humanoid humanoid)
        {
            switch (humanoid.m_faction)
            {
                case Character.Faction.Players:
                    humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
                    return;
                case Character.Faction.AnimalsVeg:
                    humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.Resistant;
                    return;
                case Character.Faction.MountainMonsters:
                    humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.VeryResistant;
                    return;
                case Character.Faction.ForestMonsters:
                case Character.Faction.Undead:
                    humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.Weak;
                    return;
                case Character.Faction.SeaMonsters:
                    humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.Resistant;
                    return;
                case Character.Faction.Demon:
                case Character.Faction.Boss:
                    humanoid.m_damageModifiers.m_spirit = HitData.DamageModifier.VeryResistant;
                    return;
            }
        }

        /// <summary>
        /// Appends a drop unless the monster has no CharacterDrop, the item prefab is missing or
        /// has no ItemDrop, or a drop with the same prefab name is already present. That last check
        /// is what keeps repeated scene passes from stacking identical entries.
        /// </summary>
        private static void AddMonsterDrop(
            List<GameObject> prefabs, string monsterName, string itemName, float chance)
        {
            GameObject monster = FindPrefab(prefabs, monsterName);
            GameObject item = FindPrefab(prefabs, itemName);
            CharacterDrop drops = monster == null ? null : monster.GetComponent<CharacterDrop>();
            if (drops == null || item == null || item.GetComponent<ItemDrop>() == null ||
                drops.m_drops.Any(drop => drop != null &&
                    drop.m_prefab != null && drop.m_prefab.name == itemName))
            {
                return;
            }

            drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = item, m_amountMin = 1, m_amountMax = 1,
                m_chance = chance, m_levelMultiplier = false
            });
        }

        /// <summary>
        /// QueenCore must already be an ItemDrop prefab in the scene list; without it neither
        /// portal is changed.
        /// </summary>
        private static void ApplyPortalRequirements(List<GameObject> prefabs)
        {
            GameObject core = FindPrefab(prefabs, "QueenCore");
            ItemDrop coreDrop = core == null ? null : core.GetComponent<ItemDrop>();
            if (coreDrop == null)
            {
                return;
            }
            AddPortalRequirement(FindPrefab(prefabs, "portal_wood"), coreDrop);
            AddPortalRequirement(FindPrefab(prefabs, "portal_stone"), coreDrop);
        }

        /// <summary>
        /// Adds one QueenCore to a portal's build cost, marked recoverable. The existing array is
        /// copied into a list and a new array is assigned rather than edited in place; a portal
        /// that already lists QueenCore, or that has no Piece, is left alone.
        /// </summary>
        private static void AddPortalRequirement(GameObject portal, ItemDrop core)
        {
            Piece piece = portal == null ? null : portal.GetComponent<Piece>();
            if (piece == null ||
                (piece.m_resources != null && piece.m_resources.Any(requirement =>
                    requirement != null && requirement.m_resItem != null &&
                    requirement.m_resItem.name == "QueenCore")))
            {
                return;
            }

            List<Piece.Requirement> requirements = piece.m_resources == null
                ? new List<Piece.Requirement>()
                : piece.m_resources.ToList();
            requirements.Add(new Piece.Requirement
            {
                m_resItem = core, m_amount = 1, m_recover = true
            });
            piece.m_resources = requirements.ToArray();
        }

        private static void ApplyStationChanges(List<GameObject> prefabs)
        {
            GameObject fermenterPrefab = FindPrefab(prefabs, "fermenter");
            Fermenter fermenter = fermenterPrefab != null ? fermenterPrefab.GetComponent<Fermenter>() : null;
            // Both mead bases ferment into the matching medium potion; see AddFermenterRecipe.
            AddFermenterRecipe(fermenter, "MeadBaseLightingResistMedium_bal", "MediumThunderPotion_bal");
            AddFermenterRecipe(fermenter, "MeadBaseSpiritResistMedium_bal", "MediumSpiritPotion_bal");

            GameObject smelterPrefab = FindPrefab(prefabs, "smelter");
            Smelter smelter = smelterPrefab != null ? smelterPrefab.GetComponent<Smelter>() : null;
            if (smelter != null)
            {
                // Seconds per produced item and fuel units per item: the smelter becomes 6 s and 3
                // fuel per bar.
                smelter.m_secPerProduct = 6f;
                smelter.m_fuelPerProduct = 3;
            }

            GameObject blastPrefab = FindPrefab(prefabs, "blastfurnace");
            Smelter blast = blastPrefab != null ? blastPrefab.GetComponent<Smelter>() : null;
            // The blast furnace changes only when the smelter was also found, because it then
            // receives the smelter's conversions: each smelter input whose prefab name the blast
            // furnace does not already accept is appended, so the blast furnace also takes every
            // smelter ore. The same ItemConversion objects end up in both stations' lists.
            if (blast != null && smelter != null)
            {
                blast.m_secPerProduct = 3f;
                blast.m_fuelPerProduct = 2;
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    AddConversionIfMissing(blast.m_conversion, conversion);
                }
            }

            // SetSmelterRate changes only the time per product, and only on prefabs that carry a
            // Smelter component.
            SetSmelterRate(prefabs, "charcoal_kiln", 10f);
            SetSmelterRate(prefabs, "piece_spinningwheel", 10f);
            SetSmelterRate(prefabs, "eitrrefinery", 10f);
            SetSmelterRate(prefabs, "windmill", 8f);

            GameObject sapPrefab = FindPrefab(prefabs, "piece_sapcollector");
            SapCollector sapCollector = sapPrefab != null ? sapPrefab.GetComponent<SapCollector>() : null;
            if (sapCollector != null)
            {
                // One sap unit every 15 seconds, up to 60 stored.
                sapCollector.m_secPerUnit = 15f;
                sapCollector.m_maxLevel = 60;
            }
        }

        /// <summary>
        /// Adds a fermenter conversion from one mead base to 6 potions. Each item is looked up in
        /// the current scene's prefab list first and in the second bundle second, so the lookup
        /// still succeeds when the scene list does not hold it. An existing conversion from the
        /// same ItemDrop instance blocks the addition.
        /// </summary>
        private static void AddFermenterRecipe(Fermenter fermenter, string inputName, string outputName)
        {
            if (fermenter == null)
            {
                return;
            }
            if (fermenter.m_conversion == null)
            {
                fermenter.m_conversion = new List<Fermenter.ItemConversion>();
            }

            GameObject inputPrefab = FindPrefab(ZNetScene.instance?.m_prefabs, inputName);
            GameObject outputPrefab = FindPrefab(ZNetScene.instance?.m_prefabs, outputName);
            if (inputPrefab == null) inputPrefab = FindZalvovioResource(inputName);
            if (outputPrefab == null) outputPrefab = FindZalvovioResource(outputName);
            ItemDrop input = inputPrefab == null ? null : inputPrefab.GetComponent<ItemDrop>();
            ItemDrop output = outputPrefab == null ? null : outputPrefab.GetComponent<ItemDrop>();
            if (input == null || output == null ||
                fermenter.m_conversion.Any(conversion =>
                    conversion != null && conversion.m_from == input))
            {
                return;
            }

            fermenter.m_conversion.Add(new Fermenter.ItemConversion
            {
                m_from = input, m_to = output, m_producedItems = 6
            });
        }

        /// <summary>
        /// Uses the same cache key as RegisterZalvovioResources, so once that has run this returns
        /// the already loaded prefab object instead of loading it again.
        /// </summary>
        private static GameObject FindZalvovioResource(string prefabName)
        {
            var path = "Assets/Custom/Comission/FactionWeapons/Resources/" +
                prefabName + ".prefab";
            return LoadBundlePrefab(_zalvovioBundle, "weapons:" + path, path);
        }

        /// <summary>
        /// Duplicates are detected by input prefab name, not by reference, so an input the station
        /// already converts is skipped even when the output differs.
        /// </summary>
        private static void AddConversionIfMissing(
            List<Smelter.ItemConversion> conversions, Smelter.ItemConversion conversion)
        {
            if (conversion == null || conversion.m_from == null ||
                conversions.Any(existing => existing != null && existing.m_from != null &&
                    existing.m_from.name == conversion.m_from.name))
            {
                return;
            }
            conversions.Add(conversion);
        }

        private static void SetSmelterRate(
            List<GameObject> prefabs, string prefabName, float secondsPerProduct)
        {
            GameObject prefab = FindPrefab(prefabs, prefabName);
            Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
            if (smelter != null)
            {
                smelter.m_secPerProduct = secondsPerProduct;
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; returns the first match, or null for a null
        /// list or when nothing matches.
        /// </summary>
        private static GameObject FindPrefab(List<GameObject> prefabs, string name)
        {
            return prefabs == null
                ? null
                : prefabs.FirstOrDefault(prefab => prefab != null && prefab.name == name);
        }

        /// <summary>
        /// Every bundle prefab load goes through here. Keys carry an "armor:" or "weapons:" prefix
        /// because both bundles share one dictionary. The cache is checked before the bundle, so a
        /// null bundle only matters for assets not yet cached; failed loads are not cached and are
        /// retried on each call.
        /// </summary>
        private static GameObject LoadBundlePrefab(
            AssetBundle bundle, string cacheKey, string assetPath)
        {
            if (BundlePrefabCache.TryGetValue(cacheKey, out GameObject cached) && cached != null)
            {
                return cached;
            }
            if (bundle == null)
            {
                return null;
            }
            GameObject loaded = bundle.LoadAsset<GameObject>(assetPath);
            if (loaded != null)
            {
                BundlePrefabCache[cacheKey] = loaded;
            }
            return loaded;
        }

        /// <summary>
        /// Same scheme as LoadBundlePrefab, with its own dictionary for sprites.
        /// </summary>
        private static Sprite LoadBundleSprite(
            AssetBundle bundle, string cacheKey, string assetPath)
        {
            if (BundleSpriteCache.TryGetValue(cacheKey, out Sprite cached) && cached != null)
            {
                return cached;
            }
            if (bundle == null)
            {
                return null;
            }
            Sprite loaded = bundle.LoadAsset<Sprite>(assetPath);
            if (loaded != null)
            {
                BundleSpriteCache[cacheKey] = loaded;
            }
            return loaded;
        }

        /// <summary>
        /// Entry point; on its first run it also removes itself from
        /// PrefabManager.OnVanillaPrefabsAvailable. Automatic config saves are switched off for the
        /// whole run so that config changes made during registration are written by one Save call
        /// at the end, and the finally block restores the previous setting even when registration
        /// fails. Exceptions are logged, not rethrown.
        /// </summary>
        public static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            ConfigFile config = Plugin.ModConfig;
            // Remembers the previous SaveOnConfigSet value so the finally block can put it back.
            bool saveOnSet = config != null && config.SaveOnConfigSet;
            if (config != null)
            {
                config.SaveOnConfigSet = false;
            }

            Stopwatch registrationTimer = Stopwatch.StartNew();
            try
            {
                Plugin.Log.LogInfo("Starting faction registration with configuration saves batched.");
                // A false result means the armor bundle could not be opened; the method then
                // returns without the migration step or the save, while finally still restores the
                // save setting.
                if (!RegisterLoadedAssets())
                {
                    return;
                }
                // Runs only after every item has been registered.
                GearSettings.CompleteStatDefaultMigration();

                registrationTimer.Stop();
                Plugin.Log.LogInfo(string.Format(
                    "Faction item registration completed in {0:F1} seconds.",
                    registrationTimer.Elapsed.TotalSeconds));

                if (config != null)
                {
                    var saveTimer = Stopwatch.StartNew();
                    config.Save();
                    saveTimer.Stop();
                    Plugin.Log.LogInfo(string.Format(
                        "Saved {0} configuration entries once in {1:F1} seconds.", config.Count,
                        saveTimer.Elapsed.TotalSeconds));
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Faction startup failed: " + exception);
            }
            finally
            {
                if (config != null)
                {
                    config.SaveOnConfigSet = saveOnSet;
                }
            }
        }

        /// <summary>
        /// Opens both bundles on first use, then registers in a fixed order: bundled armor, cloned
        /// mage armor, capes, weapons (which first register their effect prefabs), resources, forge
        /// pieces, banners, FactionMeads items and shield styles. Only the armor bundle is
        /// required; without the second bundle the weapon, resource and piece steps return 0 and
        /// the rest still run.
        /// </summary>
        private static bool RegisterLoadedAssets()
        {
            if (_bundle == null)
            {
                _bundle = LoadBundle();
            }
            if (_zalvovioBundle == null)
            {
                _zalvovioBundle = LoadEmbeddedBundle(".Assets.factionweapons", out _zalvovioBundleStream);
            }
            if (_bundle == null)
            {
                Plugin.Log.LogError("Could not load the embedded faction armor bundle.");
                return false;
            }

            int armorCount = 0;
            // Per armor piece: fixed base stats, then GearSettings stat values, then for the
            // Hounds chest and legs a copy of a vanilla Ashlands mage body material, then the
            // config, idol replacement and recipe binding. A missing asset or ItemDrop only logs a
            // warning and skips that piece.
            foreach (Gear gear in GearSet)
            {
                // Armor assets are loaded by bare asset name, while the second bundle uses full
                // asset paths.
                GameObject prefab = LoadBundlePrefab(_bundle, "armor:" + gear.Prefab, gear.Prefab);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Armor asset '" + gear.Prefab + "' is missing from the bundle.");
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Plugin.Log.LogWarning("Armor asset '" + gear.Prefab + "' has no ItemDrop component.");
                    continue;
                }
                ApplyArmorStats(drop, gear.Body);
                GearSettings.ApplyStats(drop, gear.Prefab);
                if (gear.Prefab == "ArmorHoundsChest")
                {
                    ApplyVanillaBodyMaterial(drop, "ArmorMageChest_Ashlands", "_ChestTex");
                }
                else if (gear.Prefab == "ArmorHoundsLegs")
                {
                    ApplyVanillaBodyMaterial(drop, "ArmorMageLegs_Ashlands", "_LegsTex");
                }
                ItemConfig config = CreateConfig(gear);
                GearSettings.ReplaceFactionIdol(config, gear.Prefab, false, false);
                GearSettings.BindRecipe(config, gear.Prefab);
                ItemManager.Instance.AddItem(new CustomItem(prefab, true, config));
                armorCount++;
            }
            armorCount += RegisterAshMageArmor();
            armorCount += RegisterCapeStyles();
            int weaponCount = RegisterZalvovioWeapons();
            int resourceCount = RegisterZalvovioResources();
            int pieceCount = RegisterZalvovioPieces();
            int bannerCount = RegisterFactionBanners();
            int meadCount = FactionMeads.Register();
            RegisterShieldStyles();
            Plugin.Log.LogInfo(string.Format(
                "Registered {0} faction armor and cape items, {1} Zalvovio weapons, {2} Zalvovio resources, {3} Zalvovio forge pieces, {4} banners, {5} new mead items, and six shield style sets.",
                armorCount, weaponCount, resourceCount, pieceCount, bannerCount, meadCount));
            return true;
        }

        /// <summary>
        /// Arguments after the slot are the counts of FlametalNew, AskHide, CharredBone, Eitr and
        /// YmirRemains: HelmetHounds (16,3,2,4,0) costs 16 FlametalNew, 3 AskHide, 2 CharredBone
        /// and 4 Eitr and no YmirRemains, because CreateConfig drops zero counts. A final true
        /// marks a chest or legs piece for the body branch of ApplyArmorStats.
        /// </summary>
        private static Gear[] BuildGearSet()
        {
            // Ashlands recipes use Flametal, Ask Hide, Charred Bone, Eitr, and Ymir Remains.
            return new List<Gear>
            {
                Add("HelmetHounds","Hounds Helmet","helmet",16,3,2,4,0),
                Add("HelmetHoundsKing","Hounds King Helmet","helmet",16,3,5,4,0),
                Add("ArmorHoundsChest","Hounds Chest","chest",20,3,5,0,10,true),
                Add("ArmorHoundsLegs","Hounds Legs","legs",20,3,5,0,0,true),
                Add("BalrogsHelmet","Balrogs Helmet","helmet",16,3,5,10,0),
                Add("DarkHelmet","Dark Helmet","helmet",16,3,5,10,0),
                Add("HelmetFreyr","Freyr Helmet","helmet",16,3,5,10,0),
                Add("HelmetDrage","Dragemesters Helmet","helmet",16,3,5,10,0),
                Add("HelmetFenrir","Fenrir Helmet","helmet",16,3,5,10,0),
                Add("HelmetFenrirAlt","Fenrir Helmet Alt","helmet",16,3,5,10,0),
                Add("HelmetFenrirDark","Fenrir Helmet Dark","helmet",16,3,5,10,0),
                Add("BalrogsChest","Balrogs Chest","chest",16,3,5,0,10,true),
                Add("ArmorDrageChest","Dragemesters Chest","chest",16,3,5,0,10,true),
                Add("DarkChest","Dark Chest","chest",16,3,5,0,10,true),
                Add("ArmorFreyrChest","Freyr Chest","chest",16,3,5,0,10,true),
                Add("ArmorFenrirChest","Fenrir Chest","chest",16,3,5,0,10,true),
                Add("BalrogsLegs","Balrogs Legs","legs",16,30,5,0,10,true),
                Add("ArmorDrageLegs","Dragemesters Legs","legs",16,30,5,0,10,true),
                Add("DarkLegs","Dark Legs","legs",16,30,5,0,10,true),
                Add("ArmorFreyrLegs","Freyr Legs","legs",16,30,5,0,10,true),
                Add("ArmorFenrirLegs","Fenrir Legs","legs",16,30,5,0,10,true)
            }.ToArray();
        }

        /// <summary>
        /// Packs the five counts into Cost in AshlandsMaterials order.
        /// </summary>
        private static Gear Add(string prefab, string display, string slot,
            int flametal, int askHide, int charredBone, int eitr, int ymir, bool body = false)
        {
            return new Gear
            {
                Prefab = prefab, DisplayName = display, Slot = slot,
                Cost = new[] { flametal, askHide, charredBone, eitr, ymir }, Body = body
            };
        }

        private static AssetBundle LoadBundle()
        {
            // The stream goes into _bundleStream so ReleaseBundles can dispose it together with
            // the bundle.
            return LoadEmbeddedBundle(".Assets.factionarmors", out _bundleStream);
        }

        /// <summary>
        /// Picks the first manifest resource whose name ends with the suffix, ignoring case, and
        /// opens it with AssetBundle.LoadFromStream using CRC 0 (no check) and a 1 MiB managed read
        /// buffer. On success the stream is returned through retainedStream and must stay open as
        /// long as the bundle; on a null bundle or an exception it is disposed here and
        /// retainedStream stays null. Exceptions are rethrown and reach Register's catch.
        /// </summary>
        private static AssetBundle LoadEmbeddedBundle(
            string resourceSuffix, out Stream retainedStream)
        {
            retainedStream = null;
            Assembly assembly = typeof(GearRegistrar).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(
                    resourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError("Embedded resource '" + resourceSuffix + "' was not found.");
                return null;
            }

            Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            try
            {
                var bundleTimer = Stopwatch.StartNew();
                AssetBundle bundle = AssetBundle.LoadFromStream(
                    stream, 0, 1024 * 1024);
                if (bundle == null)
                {
                    stream.Dispose();
                    return null;
                }
                retainedStream = stream;
                bundleTimer.Stop();
                Plugin.Log.LogInfo(string.Format(
                    "Opened embedded bundle '{0}' in {1:F1} seconds.",
                    resourceSuffix, bundleTimer.Elapsed.TotalSeconds));
                return bundle;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Effect prefabs are registered before any weapon. Each weapon is then activated,
        /// recolored, named, given an icon (the two Blidhr variants only), a recipe and balance
        /// values, and only after that passed to GearSettings.ApplyStats, which therefore runs on
        /// the balanced values.
        /// </summary>
        private static int RegisterZalvovioWeapons()
        {
            if (_zalvovioBundle == null)
            {
                Plugin.Log.LogError("Could not load the embedded Zalvovio weapon bundle.");
                return 0;
            }

            int effectCount = RegisterZalvovioEffects();
            int count = 0;
            foreach (string assetName in ZalvovioWeaponPrefabs)
            {
                string assetPath = "Assets/Custom/Comission/FactionWeapons/Weapons/" + assetName + ".prefab";
                GameObject prefab = LoadBundlePrefab(_zalvovioBundle, "weapons:" + assetPath, assetPath);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning(
                        "Zalvovio weapon prefab '" + assetName + "' was not found in the bundle.");
                    continue;
                }
                if (prefab.GetComponent<ItemDrop>() == null)
                {
                    Plugin.Log.LogWarning(
                        "Zalvovio weapon prefab '" + assetName + "' has no ItemDrop component.");
                    continue;
                }

                prefab.SetActive(true);
                ApplyZalvovioWeaponAppearance(assetName, prefab);
                // Enabled starts false; ApplyWeaponRecipe has a case for all nine names in
                // ZalvovioWeaponPrefabs and turns it on for each of them.
                var config = new ItemConfig
                {
                    Name = ZalvovioDisplayName(assetName),
                    Description = "A recovered Zalvovio faction weapon.",
                    Enabled = false
                };
                // Only the two Blidhr variants have an embedded icon in the ZalvovioArtifacts
                // folder; for every other weapon config.Icon stays unset.
                string weaponIcon =
                    assetName == "Blidhr_base_bal" ? "bladhir_base_ico.png" :
                    assetName == "Blidhr_bal" ? "bladhir_ico.png" : null;
                if (weaponIcon != null)
                {
                    Sprite icon = LoadSprite("ZalvovioArtifacts", weaponIcon);
                    if (icon != null)
                    {
                        config.Icon = icon;
                    }
                }
                ApplyWeaponRecipe(assetName, config);
                ApplyFactionWeaponBalance(
                    prefab.GetComponent<ItemDrop>(), assetName);
                GearSettings.ApplyStats(
                    prefab.GetComponent<ItemDrop>(), assetName);
                GearSettings.BindRecipe(config, assetName);
                ItemManager.Instance.AddItem(new CustomItem(prefab, true, config));
                count++;
            }
            Plugin.Log.LogInfo(string.Format(
                "Registered {0} Zalvovio weapon items and loaded {1} weapon effect prefabs.",
                count, effectCount));
            return count;
        }

        /// <summary>
        /// Fixed per-level damage and stamina for four upgraded weapons; any other name is left
        /// unchanged. FenrirSword_bal also gets its base slash set to 100. BowRazorStrikes is tuned
        /// separately on the scene prefab in ApplySpiritDamageChanges.
        /// </summary>
        private static void ApplyFactionWeaponBalance(ItemDrop drop, string prefabName)
        {
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            if (shared == null)
            {
                return;
            }

            if (prefabName == "HoundsScythe")
            {
                shared.m_damagesPerLevel.m_slash = 8f;
                shared.m_damagesPerLevel.m_poison = 5f;
                shared.m_damagesPerLevel.m_spirit = 5f;
                SetFactionWeaponStamina(shared, 14f);
            }
            else if (prefabName == "Blidhr_bal")
            {
                shared.m_damagesPerLevel.m_slash = 8f;
                shared.m_damagesPerLevel.m_fire = 5f;
                SetFactionWeaponStamina(shared, 14f);
            }
            else if (prefabName == "Gugnir_bal")
            {
                shared.m_damagesPerLevel.m_pierce = 8f;
                shared.m_damagesPerLevel.m_lightning = 7f;
            }
            else if (prefabName == "FenrirSword_bal")
            {
                shared.m_damages.m_slash = 100f;
                shared.m_damagesPerLevel.m_slash = 7f;
                shared.m_damagesPerLevel.m_frost = 7f;
            }
        }

        /// <summary>
        /// The primary attack's stamina is always replaced; the secondary attack's only when it is
        /// currently 18 within float tolerance, so a secondary with any other cost keeps it.
        /// HoundsScythe and Blidhr_bal both pass 14.
        /// </summary>
        private static void SetFactionWeaponStamina(
            ItemDrop.ItemData.SharedData shared, float stamina)
        {
            if (shared.m_attack != null)
            {
                shared.m_attack.m_attackStamina = stamina;
            }
            if (shared.m_secondaryAttack != null &&
                Mathf.Approximately(shared.m_secondaryAttack.m_attackStamina, 18f))
            {
                shared.m_secondaryAttack.m_attackStamina = stamina;
            }
        }

        /// <summary>
        /// Items with a case in ApplyResourceRecipe get an enabled recipe here; the others
        /// (BlackTissue, DvergrHeart and QueenCore, for example) are created with Enabled false and
        /// no recipe call, and are among the items AddMonsterDrop adds to monsters.
        /// </summary>
        private static int RegisterZalvovioResources()
        {
            if (_zalvovioBundle == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string assetName in ZalvovioResourcePrefabs)
            {
                string assetPath = "Assets/Custom/Comission/FactionWeapons/Resources/" + assetName + ".prefab";
                GameObject prefab = LoadBundlePrefab(_zalvovioBundle, "weapons:" + assetPath, assetPath);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning(
                        "Zalvovio resource prefab '" + assetName + "' was not found in the bundle.");
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Plugin.Log.LogWarning(
                        "Zalvovio resource prefab '" + assetName + "' has no ItemDrop component.");
                    continue;
                }

                prefab.SetActive(true);
                var config = new ItemConfig
                {
                    Name = ZalvovioDisplayName(assetName),
                    Description = "A recovered Zalvovio crafting material.",
                    Enabled = false
                };
                ApplyResourceRecipe(assetName, config);
                GearSettings.ApplyStats(drop, assetName);
                GearSettings.BindRecipe(config, assetName);
                ItemManager.Instance.AddItem(new CustomItem(prefab, true, config));
                // Only the two medium potions carry status effects that OnObjectDatabaseReady
                // later adds to the ObjectDB.
                if (assetName == "MediumSpiritPotion_bal" || assetName == "MediumThunderPotion_bal")
                {
                    StatusEffect effect =
                        drop.m_itemData.m_shared.m_consumeStatusEffect;
                    if (effect != null && !_zalvovioStatusEffects.Contains(effect))
                    {
                        _zalvovioStatusEffects.Add(effect);
                    }
                }
                count++;
            }
            // Loaded after the loop whether or not any resource registered; it stays null when the
            // sprite is missing from the bundle.
            _spiritIcon = LoadBundleSprite(_zalvovioBundle,
                "weapons:Assets/Custom/Comission/FactionWeapons/ico/spiritburn1.png",
                "Assets/Custom/Comission/FactionWeapons/ico/spiritburn1.png");
            return count;
        }

        /// <summary>
        /// Each forge piece goes on the Hammer table, and the only requirement built here is one
        /// SwordCheat with no per-level amount, recoverable; GearSettings.BindPieceRecipe receives
        /// the config before the piece is added.
        /// </summary>
        private static int RegisterZalvovioPieces()
        {
            if (_zalvovioBundle == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string assetName in ZalvovioPiecePrefabs)
            {
                string assetPath = "Assets/Custom/Comission/FactionWeapons/Pieces/" + assetName + ".prefab";
                GameObject prefab = LoadBundlePrefab(_zalvovioBundle, "weapons:" + assetPath, assetPath);
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("Zalvovio forge piece '" + assetName + "' was missing or had no Piece component.");
                    continue;
                }
                prefab.SetActive(true);
                var config = new PieceConfig();
                config.Name = ZalvovioPieceDisplayName(assetName);
                config.Description = "A recovered Zalvovio forge structure.";
                config.PieceTable = "Hammer";
                config.Requirements = new RequirementConfig[] { new RequirementConfig("SwordCheat", 1, 0, true) };
                GearSettings.BindPieceRecipe(config, assetName);
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, config));
                count++;
            }
            return count;
        }

        /// <summary>
        /// Loads, activates and registers each effect prefab. It is only called from
        /// RegisterZalvovioWeapons after that method's null check, so _zalvovioBundle is open here.
        /// </summary>
        private static int RegisterZalvovioEffects()
        {
            int count = 0;
            foreach (string assetName in ZalvovioEffectPrefabs)
            {
                string effectPath = "Assets/Custom/Comission/FactionWeapons/Objects/" + assetName + ".prefab";
                GameObject effect = LoadBundlePrefab(_zalvovioBundle, "weapons:" + effectPath, effectPath);
                if (effect == null)
                {
                    Plugin.Log.LogWarning(
                        "Zalvovio weapon effect '" + assetName + "' was not found in the bundle.");
                    continue;
                }

                effect.SetActive(true);
                // The same blue the Blidhr weapons use: red 0, green 0.64, blue 1.
                if (assetName == "Wave_Ground" || assetName == "vfx_spiritbolt_explosion")
                {
                    RecolorWeaponParticles(
                        effect.transform, new Color(0f, 0.64f, 1f));
                }
                PrefabManager.Instance.AddPrefab(effect);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Display names for both the weapons and the resources.
        /// </summary>
        private static string ZalvovioDisplayName(string prefabName)
        {
            switch (prefabName)
            {
                case "Blidhr_bal": return "Warden of Sea";
                case "Blidhr_base_bal": return "Salt Rune Axe";
                case "BowRazorStrikes": return "Bow of Razor Strikes";
                case "FenrirSword_bal": return "Fenrir Sword";
                case "FenrirSword_base_bal": return "Fenrir Sword (Base)";
                case "Gugnir_bal": return "Gugnir";
                case "Gugnir_base_bal": return "Spear of Penitents";
                case "HoundsSycle": return "Hounds Scythe (Base)";
                case "HoundsScythe": return "Hounds Scythe";
                case "AcidSludge_bal": return "Acid Sludge";
                case "Amethyst_bal": return "Amethyst";
                case "AmethystSteel": return "Amethyst Steel";
                case "BlackTissue": return "Black Tissue";
                case "Bloodsteel": return "Bloodsteel";
                case "DarkSteel": return "Dark Steel";
                case "DvergrHeart": return "Dvergr Heart";
                case "Electrum": return "Electrum";
                case "Frosteel": return "Frosteel";
                case "GjallCore_bal": return "Gjall Core";
                case "GoldBar": return "Gold Bar";
                case "SeedFrost_bal": return "Frost Seed";
                case "SeekerBruteBlood": return "Seeker Brute Blood";
                case "MeadBaseLightingResistMedium_bal": return "Mead Base: Lightning Resistance";
                case "MeadBaseSpiritResistMedium_bal": return "Mead Base: Spirit Resistance";
                case "MediumSpiritPotion_bal": return "Medium Spirit Potion";
                case "MediumThunderPotion_bal": return "Medium Thunder Potion";
                case "DraugrInsygnia": return "Draugr Insignia";
                case "QueenCore": return "Queen Core";
            }
            return prefabName; // fall back to the asset name so nothing is lost
        }

        private static string ZalvovioPieceDisplayName(string prefabName)
        {
            switch (prefabName)
            {
                case "SacredForge": return "Sacred Forge";
                case "sacredforge_ext1": return "Sacred Forge Extension I";
                case "sacredforge_ext2": return "Sacred Forge Extension II";
                case "sacredforge_ext3": return "Sacred Forge Extension III";
                case "GrandForgeV2": return "Grand Forge";
            }
            return prefabName;
        }

        /// <summary>
        /// Each tuple is (item, amount, extra amount per quality level). Base weapons are made at
        /// forge level 3; each upgraded weapon needs its base version plus materials at SacredForge
        /// level 1, e.g. Blidhr_bal takes one Blidhr_base_bal, 8 AmethystSteel (+4 per level), 20
        /// AcidSludge_bal (+10) and 20 YmirRemains (+10).
        /// </summary>
        private static void ApplyWeaponRecipe(string prefabName, ItemConfig config)
        {
            switch (prefabName)
            {
                case "Blidhr_base_bal":
                    SetRecipe(config, "forge", 3, ("DarkSteel",10,5),("ElderBark",10,2),("Silver",10,2),("AncientSeed",15,6)); break;
                case "Gugnir_base_bal":
                    SetRecipe(config, "forge", 3, ("DarkSteel",10,5),("ElderBark",10,2),("Silver",10,2),("MushroomYellow",20,5)); break;
                case "FenrirSword_base_bal":
                    SetRecipe(config, "forge", 3, ("DarkSteel",10,5),("ElderBark",10,2),("Silver",10,2),("WolfPelt",10,2)); break;
                case "HoundsSycle":
                    SetRecipe(config, "forge", 3, ("DarkSteel",10,5),("ElderBark",10,2),("Silver",10,2),("Bloodbag",15,6)); break;
                case "Blidhr_bal":
                    SetRecipe(config, "SacredForge", 1, ("Blidhr_base_bal",1,0),("AmethystSteel",8,4),("AcidSludge_bal",20,10),("YmirRemains",20,10)); break;
                case "Gugnir_bal":
                    SetRecipe(config, "SacredForge", 1, ("Gugnir_base_bal",1,0),("Electrum",8,4),("GoldBar",20,10),("Thunderstone",20,10)); break;
                case "FenrirSword_bal":
                    SetRecipe(config, "SacredForge", 1, ("FenrirSword_base_bal",1,0),("Frosteel",8,4),("SeedFrost_bal",20,10),("Crystal",20,10)); break;
                case "HoundsScythe":
                    SetRecipe(config, "SacredForge", 1, ("HoundsSycle",1,0),("Bloodsteel",8,4),("BlackTissue",20,10),("SurtlingCore",20,10)); break;
                case "BowRazorStrikes":
                    SetRecipe(config, "piece_workbench", 1, ("Electrum",15,5),("Eitr",30,2),("MediumSpiritPotion_bal",5,2)); break;
            }
        }

        /// <summary>
        /// Resource recipes have no per-level amounts. DarkSteel, made at forge level 3, feeds the
        /// four SacredForge alloys, which differ only in their third ingredient; GoldBar takes 999
        /// Coins and 10 Coal at forge level 5, and both mead bases are made at cauldron level 2.
        /// </summary>
        private static void ApplyResourceRecipe(string prefabName, ItemConfig config)
        {
            switch (prefabName)
            {
                case "DarkSteel":
                    SetRecipe(config, "forge", 3, ("Iron",3,0),("Obsidian",6,0),("Coal",5,0)); break;
                case "AmethystSteel":
                    SetRecipe(config, "SacredForge", 1, ("FlametalNew",4,0),("DarkSteel",3,0),("Amethyst_bal",5,0),("Coal",8,0)); break;
                case "Electrum":
                    SetRecipe(config, "SacredForge", 1, ("FlametalNew",4,0),("DarkSteel",3,0),("GjallCore_bal",5,0),("Coal",8,0)); break;
                case "Frosteel":
                    SetRecipe(config, "SacredForge", 1, ("FlametalNew",4,0),("DarkSteel",3,0),("SeedFrost_bal",5,0),("Coal",8,0)); break;
                case "Bloodsteel":
                    SetRecipe(config, "SacredForge", 1, ("FlametalNew",4,0),("DarkSteel",3,0),("SeekerBruteBlood",5,0),("Coal",8,0)); break;
                case "GoldBar":
                    SetRecipe(config, "forge", 5, ("Coins",999,0),("Coal",10,0)); break;
                case "MeadBaseLightingResistMedium_bal":
                    SetRecipe(config, "piece_cauldron", 2, ("Thunderstone",3,0),("Thistle",5,0),("GreydwarfEye",25,0),("TrophyFrostTroll",2,0)); break;
                case "MeadBaseSpiritResistMedium_bal":
                    SetRecipe(config, "piece_cauldron", 2, ("DraugrInsygnia",6,0),("Honey",10,0),("Bloodbag",4,0),("TrophyGreydwarfShaman",2,0)); break;
            }
        }

        /// <summary>
        /// Enables the config and uses the same station for crafting and repairing.
        /// </summary>
        private static void SetRecipe(ItemConfig config, string station, int stationLevel,
            params (string Item, int Amount, int PerLevel)[] requirements)
        {
            config.Enabled = true;
            config.CraftingStation = station;
            config.RepairStation = station;
            config.MinStationLevel = stationLevel;
            foreach (var requirement in requirements)
            {
                config.AddRequirement(requirement.Item, requirement.Amount, requirement.PerLevel);
            }
        }

        /// <summary>
        /// Both Blidhr variants get blue particles. The named rune child, searched anywhere below
        /// the root, then gets emission color (0, 0.6, 1) on each of its materials that has
        /// _EmissionColor; only renderers on that child object itself are touched, not on its own
        /// children. Reading renderer.materials gives that renderer its own material instances.
        /// </summary>
        private static void ApplyZalvovioWeaponAppearance(string prefabName, GameObject prefab)
        {
            if (prefabName == "Blidhr_bal" || prefabName == "Blidhr_base_bal")
            {
                RecolorWeaponParticles(
                    prefab.transform, new Color(0.00f, 0.64f, 1.00f));
            }

            string runeChildName =
                prefabName == "Blidhr_base_bal" ? "RuneRock_3 (1)" :
                prefabName == "Blidhr_bal" ? "RuneRock_1" : null;
            if (runeChildName == null)
            {
                return;
            }

            Transform rune = FindChild(prefab.transform, runeChildName);
            if (rune == null)
            {
                return;
            }

            foreach (Renderer renderer in rune.GetComponents<Renderer>())
            {
                foreach (Material material in renderer.materials)
                {
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor(
                            "_EmissionColor",
                            new Color(0.00f, 0.60f, 1.00f));
                    }
                }
            }
        }

        /// <summary>
        /// Recurses through parent and all its descendants, setting each ParticleSystem's start
        /// color to the given RGB. Each system's own start alpha is copied into the color first, so
        /// children receive the modified copy but replace its alpha with their own. Assigning a
        /// Color makes the start color a single constant, even when it was a gradient before.
        /// </summary>
        private static void RecolorWeaponParticles(Transform parent, Color color)
        {
            ParticleSystem particle = parent.GetComponent<ParticleSystem>();
            if (particle != null)
            {
                ParticleSystem.MainModule main = particle.main;
                color.a = main.startColor.color.a;
                main.startColor = color;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                RecolorWeaponParticles(parent.GetChild(i), color);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search by exact name: each child is checked, then its
        /// descendants, then the next sibling, so a match deep under an earlier child wins over a
        /// later direct child with the same name.
        /// </summary>
        private static Transform FindChild(Transform parent, string childName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == childName)
                {
                    return child;
                }
                Transform match = FindChild(child, childName);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        /// <summary>
        /// Bundled armor is crafted and repaired at forge level 2. Each nonzero Cost entry becomes
        /// one requirement with no extra per level, and name and description go through
        /// GearSettings with the Gear values as defaults.
        /// </summary>
        private static ItemConfig CreateConfig(Gear gear)
        {
            var config = new ItemConfig
            {
                Name = GearSettings.DisplayName(gear.Prefab, gear.DisplayName),
                Description = GearSettings.Description(
                    gear.Prefab, "Faction armor: " + gear.DisplayName + "."),
                CraftingStation = "forge", RepairStation = "forge",
                MinStationLevel = 2
            };
            for (int i = 0; i < gear.Cost.Length; i++)
            {
                if (gear.Cost[i] > 0)
                {
                    config.AddRequirement(AshlandsMaterials[i], gear.Cost[i], 0);
                }
            }
            return config;
        }

        /// <summary>
        /// Clones the three vanilla Ashlands mage pieces for four factions, up to 12 items. For
        /// ArmorMageChest_Ashlands and Fenrir it loads AshMage/FenrirTex.png and
        /// AshMage/FenrirChest_Icon.png and names the clone FenrirChest. A missing source skips
        /// that slot for every faction, a missing texture or icon skips only that faction, and the
        /// texture cache lets all three pieces of one faction share a single texture.
        /// </summary>
        private static int RegisterAshMageArmor()
        {
            int count = 0;
            string[] factions = { "Drage", "Fenrir", "Freyr", "Hounds" };
            string[] sources = { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands" };
            string[] slots = { "Helmet", "Chest", "Legs" };
            ItemDrop sourceDrop = null;

            for (int pieceIndex = 0; pieceIndex < sources.Length; pieceIndex++)
            {
                GameObject source = GetVanillaPrefab(sources[pieceIndex]);
                if (source == null || !source.TryGetComponent(out sourceDrop))
                {
                    Plugin.Log.LogWarning(
                        "Could not find vanilla armor prefab '" + sources[pieceIndex] + "'; skipping recolored mage armor.");
                    continue;
                }

                foreach (string faction in factions)
                {
                    var textureName = faction + "Tex.png";
                    var iconName = faction + slots[pieceIndex] + "_Icon.png";
                    Texture2D texture = LoadTexture("AshMage", textureName);
                    Sprite icon = LoadSprite("AshMage", iconName);
                    if (texture == null || icon == null)
                    {
                        continue;
                    }

                    var prefabName = faction + slots[pieceIndex];
                    // The clone is parented under Plugin.PrefabRoot with its local transform kept.
                    GameObject gear = UnityEngine.Object.Instantiate(
                        source, Plugin.PrefabRoot.transform, false);
                    gear.name = prefabName;
                    // Only materials using the Custom/Creature shader receive the faction texture;
                    // see SetRendererAppearance.
                    SetArmorTexture(gear, texture);

                    // The recipe comes from the vanilla source item's recipe; the clone then gets
                    // the fire-resistance defaults before GearSettings.ApplyStats runs.
                    ItemConfig config = CreateClonedItemConfig(
                        sourceDrop, prefabName, icon);
                    GearSettings.ReplaceFactionIdol(
                        config, prefabName, false, true);
                    ApplyFactionArmorDefaults(gear.GetComponent<ItemDrop>());
                    GearSettings.ApplyStats(
                        gear.GetComponent<ItemDrop>(), prefabName);
                    GearSettings.BindRecipe(config, prefabName);
                    ItemManager.Instance.AddItem(new CustomItem(gear, true, config));
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Three cape families cloned from CapeLox, CapeAsh and CapeDeerHide, then four feather
        /// capes cloned from CapeFeather; the return value is the total cloned.
        /// </summary>
        private static int RegisterCapeStyles()
        {
            int count = 0;
            count += RegisterTexturedCapes("CapeLox", "CapeLox", new[]
            {
                "CapeLoxDragemesters", "CapeLoxFenrir",
                "CapeLoxFreyr", "CapeLoxHounds"
            }, false);
            count += RegisterTexturedCapes("CapeAsh", "CapeAsh", new[]
            {
                "DrageAsh", "FenrirAsh", "FreyrAsh", "HoundsAsh"
            }, false);
            count += RegisterTexturedCapes("CapeDeerHide", "CapeDeer", new[]
            {
                "CapeDeerHideDragemesters", "CapeDeerHideFenrir",
                "CapeDeerHideFreyr", "CapeDeerHideHounds"
            }, true);

            // A faction without its own feather texture reuses the Fenrir texture tinted with the
            // fallback color at the same index: for Freyr (index 2) a missing CapeFeatherFreyr.png
            // gives the Fenrir texture tinted (0.12, 0.28, 0.88). Prefab and icon names use
            // "CapeFeathers", e.g. CapeFeathersHounds_Icon.png, while textures use "CapeFeather".
            GameObject source = GetVanillaPrefab("CapeFeather");
            ItemDrop sourceDrop = null;
            if (source != null && source.TryGetComponent(out sourceDrop))
            {
                string[] factions = { "Fenrir", "Dragemesters", "Freyr", "Hounds" };
                Color[] fallbackColors =
                {
                    Color.white,
                    Color.yellow,
                    new Color(0.12f, 0.28f, 0.88f, 1f),
                    Color.red
                };
                Texture2D fenrirTexture =
                    LoadTexture("CapeFeather", "CapeFeatherFenrir.png");
                for (int faction = 0; faction < factions.Length; faction++)
                {
                    string prefabName = "CapeFeathers" + factions[faction];
                    Sprite icon = LoadSprite("CapeFeather", prefabName + "_Icon.png");
                    Texture2D texture = LoadTexture(
                        "CapeFeather", "CapeFeather" + factions[faction] + ".png");
                    Texture2D selectedTexture = texture ?? fenrirTexture;
                    if (selectedTexture == null || icon == null)
                    {
                        continue;
                    }

                    GameObject cape = UnityEngine.Object.Instantiate(
                        source, Plugin.PrefabRoot.transform, false);
                    cape.name = prefabName;
                    // A faction with its own texture is drawn untinted; only the fallback path
                    // uses the faction color.
                    Color tint = texture == null ? fallbackColors[faction] : Color.white;
                    SetCapeAppearance(cape, selectedTexture, tint);
                    ItemConfig config = CreateClonedItemConfig(
                        sourceDrop, prefabName, icon);
                    GearSettings.ReplaceFactionIdol(
                        config, prefabName, false, true);
                    ApplyFactionArmorDefaults(cape.GetComponent<ItemDrop>());
                    GearSettings.ApplyStats(
                        cape.GetComponent<ItemDrop>(), prefabName);
                    GearSettings.BindRecipe(config, prefabName);
                    ItemManager.Instance.AddItem(new CustomItem(cape, true, config));
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// File names by family: ordinary capes use Name_Icon.png and Name.png; CapeAsh inserts an
        /// underscore before Ash, so DrageAsh reads CapeAsh/Drage_Ash_Icon.png and
        /// CapeAsh/Drage_Ash.png; deer-hide capes use Name.png as the icon, load no texture and are
        /// tinted with GetFactionColor instead. A missing icon, or a missing texture outside the
        /// deer-hide family, skips that cape.
        /// </summary>
        private static int RegisterTexturedCapes(string sourceName, string folder,
            string[] names, bool deerHide)
        {
            GameObject source = GetVanillaPrefab(sourceName);
            ItemDrop sourceDrop = null;
            if (source == null || !source.TryGetComponent(out sourceDrop))
            {
                Plugin.Log.LogWarning(
                    "Could not find vanilla cape prefab '" + sourceName + "'.");
                return 0;
            }

            int count = 0;
            foreach (string prefabName in names)
            {
                string iconName = prefabName + "_Icon.png";
                if (deerHide)
                {
                    iconName = prefabName + ".png";
                }
                else if (folder == "CapeAsh")
                {
                    iconName = prefabName.Replace("Ash", "_Ash") + "_Icon.png";
                }
                string textureName = prefabName + ".png";
                if (deerHide)
                {
                    textureName = null;
                }
                else if (folder == "CapeAsh")
                {
                    textureName = prefabName.Replace("Ash", "_Ash") + ".png";
                }

                Sprite icon = LoadSprite(folder, iconName);
                Texture2D texture = textureName == null ? null : LoadTexture(folder, textureName);
                if (icon == null || (!deerHide && texture == null))
                {
                    continue;
                }
                GameObject cape = UnityEngine.Object.Instantiate(
                    source, Plugin.PrefabRoot.transform, false);
                cape.name = prefabName;
                if (texture != null)
                {
                    SetCapeAppearance(cape, texture, Color.white);
                }
                else
                {
                    SetCapeTint(cape, GetFactionColor(prefabName));
                }
                ItemConfig config = CreateClonedItemConfig(
                    sourceDrop, prefabName, icon);
                GearSettings.ReplaceFactionIdol(
                    config, prefabName, deerHide, true);
                ApplyFactionArmorDefaults(cape.GetComponent<ItemDrop>());
                GearSettings.ApplyStats(
                    cape.GetComponent<ItemDrop>(), prefabName);
                GearSettings.BindRecipe(config, prefabName);
                ItemManager.Instance.AddItem(new CustomItem(cape, true, config));
                count++;
            }
            return count;
        }

        /// <summary>
        /// Clones the vanilla banner piece for five names, including "Server"; each needs
        /// Banners/BannerX.png and Banners/BannerX_Icon.png, and each clone copies the vanilla
        /// banner's build requirements.
        /// </summary>
        private static int RegisterFactionBanners()
        {
            GameObject source = GetVanillaPrefab("piece_banner01");
            Piece sourcePiece = null;
            if (source == null || !source.TryGetComponent(out sourcePiece))
            {
                Plugin.Log.LogWarning("Could not find vanilla banner piece; faction banners were skipped.");
                return 0;
            }

            int count = 0;
            string[] factions = { "Dragemesters", "Fenrir", "Freyr", "Hounds", "Server" };
            foreach (string faction in factions)
            {
                string prefabName = "Banner" + faction;
                Texture2D texture = LoadTexture("Banners", prefabName + ".png");
                Sprite icon = LoadSprite("Banners", prefabName + "_Icon.png");
                if (texture == null || icon == null)
                {
                    continue;
                }

                GameObject banner = UnityEngine.Object.Instantiate(
                    source, Plugin.PrefabRoot.transform, false);
                banner.name = prefabName;
                SetBannerTexture(banner, texture);

                var config = new PieceConfig
                {
                    Name = GearSettings.DisplayName(prefabName, prefabName),
                    Description = GearSettings.Description(prefabName, "The " + faction + " faction banner."), PieceTable = "Hammer",
                    Icon = icon, Requirements = CopyRequirements(sourcePiece.m_resources)
                };
                GearSettings.BindPieceRecipe(config, prefabName);
                PieceManager.Instance.AddPiece(new CustomPiece(banner, true, config));
                count++;
            }
            return count;
        }

        /// <summary>
        /// Adds faction icons as extra style variants to six vanilla shields, editing those prefabs
        /// in place rather than cloning them. For ShieldBanded and Hounds the icon is
        /// BandedShieldIcons/BandedShieldHounds_Icon.png, and the two flametal shields first get an
        /// extra logo sprite from the misc folder. m_variants becomes the new icon count, so a
        /// shield with 3 icons plus 4 faction icons reports 7.
        /// </summary>
        private static void RegisterShieldStyles()
        {
            string[] prefabNames =
            {
                "ShieldBanded", "ShieldWood", "ShieldBlackmetal",
                "ShieldBlackmetalTower", "ShieldFlametal", "ShieldFlametalTower"
            };
            string[] styleFolders =
            {
                "BandedShieldIcons", "WoodShieldIcons",
                "BlackmetalShieldIcons", "BlackmetalTowerShieldIcons",
                "FlametalShieldIcons", "FlametalTowerShieldIcons"
            };
            string[] paintNames =
            {
                "ShieldPaint_WoodBanded.png", "ShieldPaint_WoodBanded.png",
                "ShieldPaint_BlackMetal.png", "ShieldPaint_BlackMetal.png",
                "ShieldPaint_Flametal.png", "ShieldPaint_FlametalTower.png"
            };
            string[] shieldFactions =
                { "Hounds", "Freyr", "Fenrir", "Dragemesters" };

            ItemDrop source = null;
            for (int index = 0; index < prefabNames.Length; index++)
            {
                GameObject prefab = GetVanillaPrefab(prefabNames[index]);
                if (prefab == null || !prefab.TryGetComponent(out source))
                {
                    Plugin.Log.LogWarning("Could not find shield prefab '" + prefabNames[index] + "'.");
                    continue;
                }

                List<Sprite> icons =
                    source.m_itemData.m_shared.m_icons.ToList();
                if (prefabNames[index].StartsWith("ShieldFlametal",
                    StringComparison.Ordinal))
                {
                    Sprite ironGate = LoadSprite("misc", "IronGate_logo.png");
                    if (ironGate != null)
                    {
                        icons.Add(ironGate);
                    }
                }
                foreach (string faction in shieldFactions)
                {
                    Sprite icon = LoadSprite(
                        styleFolders[index],
                        styleFolders[index].Replace("Icons", "") +
                        faction + "_Icon.png");
                    if (icon != null)
                    {
                        icons.Add(icon);
                    }
                }
                source.m_itemData.m_shared.m_icons = icons.ToArray();
                source.m_itemData.m_shared.m_variants = icons.Count;

                // The matching ShieldPaints texture replaces the shield's style texture when it
                // loads; both wood shields share one paint, as do both blackmetal shields.
                Texture2D paint = LoadTexture("ShieldPaints", paintNames[index]);
                if (paint != null)
                {
                    SetShieldPaint(prefab, paint);
                }
            }
        }

        private static GameObject GetVanillaPrefab(string prefabName)
        {
            return PrefabManager.Instance.GetPrefab(prefabName);
        }

        /// <summary>
        /// Config for a clone of a vanilla item: name and description through GearSettings with the
        /// prefab name as default, then the vanilla recipe's station, minimum station level and
        /// requirements, with repairs at the same station. Without a menu ObjectDB or a recipe, the
        /// config is returned disabled and without requirements.
        /// </summary>
        internal static ItemConfig CreateClonedItemConfig(
            ItemDrop sourceDrop, string name, Sprite icon)
        {
            var config = new ItemConfig
            {
                Name = GearSettings.DisplayName(name, name),
                Description = GearSettings.Description(name, "Faction gear: " + name + "."),
                Icon = icon
            };

            ObjectDB database = GetMenuObjectDatabase();
            Recipe recipe = database == null ? null : database.GetRecipe(sourceDrop.m_itemData);
            if (recipe == null)
            {
                config.Enabled = false;
                return config;
            }

            config.CraftingStation = recipe.m_craftingStation == null ? null : recipe.m_craftingStation.name;
            config.RepairStation = config.CraftingStation;
            config.MinStationLevel = recipe.m_minStationLevel;
            config.Requirements = CopyRequirements(recipe.m_resources);
            return config;
        }

        /// <summary>
        /// Reads PrefabManager's non-public MenuObjectDB instance property by reflection; returns
        /// null when the manager or the property is absent or the value is not an ObjectDB.
        /// </summary>
        private static ObjectDB GetMenuObjectDatabase()
        {
            object instance = PrefabManager.Instance;
            PropertyInfo property = typeof(PrefabManager).GetProperty(
                "MenuObjectDB", BindingFlags.Instance | BindingFlags.NonPublic);
            if (instance != null)
            {
                return property?.GetValue(instance, null) as ObjectDB;
            }

            return null;
        }

        /// <summary>
        /// Converts vanilla requirements to RequirementConfig by item prefab name, keeping amount,
        /// per-level amount and recover. Null entries and entries without an item are dropped, and
        /// a null array gives an empty one.
        /// </summary>
        private static RequirementConfig[] CopyRequirements(Piece.Requirement[] requirements)
        {
            if (requirements == null)
            {
                return new RequirementConfig[0];
            }
            return requirements
                .Where(requirement => requirement != null && requirement.m_resItem != null)
                .Select(requirement => new RequirementConfig(
                    requirement.m_resItem.name, requirement.m_amount,
                    requirement.m_amountPerLevel, requirement.m_recover))
                .ToArray();
        }

        /// <summary>
        /// Decodes an embedded image into a new RGBA32 texture cached under "folder/fileName". Only
        /// ShieldPaints textures get a mip chain, trilinear filtering and anisotropy 8, and are
        /// uploaded with mipmaps regenerated while staying readable. A failed read or decode
        /// returns null without caching, so the next call tries again.
        /// </summary>
        private static Texture2D LoadTexture(string folder, string fileName)
        {
            string cacheKey = folder + "/" + fileName;
            if (TextureCache.TryGetValue(cacheKey, out Texture2D cached) &&
                cached != null)
            {
                return cached;
            }

            byte[] bytes = ReadAssetBytes(folder, fileName);
            if (bytes == null)
            {
                return null;
            }

            bool shieldTexture = string.Equals(folder, "ShieldPaints", StringComparison.OrdinalIgnoreCase);
            // LoadImage resizes the texture to the decoded image, so the 2x2 size does not last.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, shieldTexture);
            MethodInfo loadImage = FindLoadImage();
            if (loadImage == null)
            {
                Plugin.Log.LogError(
                    "Unity ImageConversion.LoadImage could not be located.");
                return null;
            }
            // A one-parameter method is the instance Texture2D.LoadImage(byte[]); the
            // two-parameter one is the static ImageConversion.LoadImage(Texture2D, byte[]). Both
            // report success as a bool.
            object loaded = loadImage.GetParameters().Length == 1
                ? loadImage.Invoke(texture, new object[] { bytes })
                : loadImage.Invoke(null, new object[] { texture, bytes });
            if (!(loaded is bool success) || !success)
            {
                return null;
            }
            if (shieldTexture)
            {
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 8;
                texture.Apply(true, false);
                Plugin.Log.LogInfo(
                    $"Loaded shield paint {fileName}: {texture.width}x{texture.height}, " +
                    $"mips={texture.mipmapCount}, filter={texture.filterMode}, " +
                    $"aniso={texture.anisoLevel}.");
            }
            // The name drops the extension and every underscore: ShieldPaint_Flametal.png becomes
            // ShieldPaintFlametal.
            texture.name = Path.GetFileNameWithoutExtension(fileName).Replace("_", "");
            LoadedTextures.Add(texture);
            TextureCache[cacheKey] = texture;
            return texture;
        }

        /// <summary>
        /// Wraps the texture in a sprite covering the whole image, pivoted at its centre, cached
        /// under the same "folder/fileName" key as the texture. The sprite name removes "_Icon" and
        /// then every underscore: FenrirChest_Icon.png becomes FenrirChest.
        /// </summary>
        internal static Sprite LoadSprite(string folder, string fileName)
        {
            string cacheKey = folder + "/" + fileName;
            if (SpriteCache.TryGetValue(cacheKey, out Sprite cached) && cached != null)
            {
                return cached;
            }

            Texture2D texture = LoadTexture(folder, fileName);
            if (texture == null)
            {
                return null;
            }

            string name = Path.GetFileNameWithoutExtension(fileName).Replace("_Icon", "").Replace("_", "");
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            LoadedSprites.Add(sprite);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Resources are matched by the suffix ".Assets.folder.fileName", ignoring case, so the
        /// leading assembly namespace part of the resource name does not matter; the first match
        /// wins. Returns the whole resource as bytes, or null with a warning when no name matches.
        /// </summary>
        private static byte[] ReadAssetBytes(string folder, string fileName)
        {
            string suffix = ".Assets." + folder + "." + fileName;
            Assembly assembly = typeof(GearRegistrar).Assembly;
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(name =>
                name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                Plugin.Log.LogWarning(
                    "Embedded image '" + folder + "/" + fileName + "' was not found.");
                return null;
            }

            using Stream stream = assembly.GetManifestResourceStream(resource);
            using var memory = new MemoryStream();
            // Both using declarations dispose their streams when the method returns.
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        /// <summary>
        /// Looks the method up once and remembers the result, including a null result.
        /// </summary>
        private static MethodInfo FindLoadImage()
        {
            if (_loadImageMethodLookupAttempted)
            {
                return _loadImageMethod;
            }
            _loadImageMethodLookupAttempted = true;
            _loadImageMethod = typeof(Texture2D).GetMethod(
                "LoadImage", new[] { typeof(byte[]) });
            if (_loadImageMethod == null)
            {
                Type imageConversion = Type.GetType(
                    "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImageMethod = imageConversion?.GetMethod(
                    "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            }
            return _loadImageMethod;
        }

        /// <summary>
        /// Cape helpers pass no shader filter, so every material of the cape is cloned and its
        /// color set; SetCapeTint passes no texture, so only the color changes.
        /// </summary>
        private static void SetCapeAppearance(GameObject cape, Texture texture, Color color)
        {
            SetRendererAppearance(cape, texture, color, null, true);
        }

        private static void SetCapeTint(GameObject cape, Color color)
        {
            SetRendererAppearance(cape, null, color, null, true);
        }

        /// <summary>
        /// Armor clones only change Custom/Creature materials and leave their color untouched.
        /// </summary>
        private static void SetArmorTexture(GameObject prefab, Texture texture)
        {
            SetRendererAppearance(prefab, texture, Color.white, "Custom/Creature", false);
        }

        /// <summary>
        /// Only materials whose name starts with "Banner_" and that have _MainTex or _BaseMap are
        /// replaced: each is cloned, gets the texture on whichever of those properties it has,
        /// loses its normal map, and is tracked in OwnedMaterials. Other materials on the same
        /// renderer stay as they are.
        /// </summary>
        private static void SetBannerTexture(GameObject prefab, Texture texture)
        {
            int mainTex = Shader.PropertyToID("_MainTex");
            int baseMap = Shader.PropertyToID("_BaseMap");
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            int replaced = 0;
            for (int index = 0; index < renderers.Length; index++)
            {
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back, which is done only when something on that renderer changed.
                Material[] materials = renderers[index].sharedMaterials;
                bool changed = false;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material source = materials[materialIndex];
                    if (source == null ||
                        !source.name.StartsWith("Banner_", StringComparison.OrdinalIgnoreCase) ||
                        ! (source.HasProperty(mainTex) || source.HasProperty(baseMap)))
                    {
                        continue;
                    }

                    var clone = new Material(source)
                    {
                        name = prefab.name + "_ClothMaterial"
                    };
                    if (clone.HasProperty(mainTex))
                    {
                        clone.SetTexture(mainTex, texture);
                    }
                    if (clone.HasProperty(baseMap))
                    {
                        clone.SetTexture(baseMap, texture);
                    }
                    if (clone.HasProperty("_BumpMap"))
                    {
                        clone.SetTexture("_BumpMap", null);
                    }
                    materials[materialIndex] = clone;
                    OwnedMaterials.Add(clone);
                    changed = true;
                    replaced++;
                }
                if (changed)
                {
                    renderers[index].sharedMaterials = materials;
                }
            }
            if (replaced == 0)
            {
                Plugin.Log.LogWarning(
                    "Could not find the banner cloth material; the embedded banner texture was not applied.");
            }
            else
            {
                Plugin.Log.LogInfo(
                    $"Applied the embedded banner texture to {replaced} cloth material(s); the vanilla wooden crossbar is preserved.");
            }
        }

        /// <summary>
        /// Sets _StyleTex on every material that has it, on all renderers including inactive
        /// children; reading renderer.materials gives each renderer its own instances first.
        /// </summary>
        private static void SetShieldPaint(GameObject prefab, Texture texture)
        {
            int styleTex = Shader.PropertyToID("_StyleTex");
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.materials)
                {
                    if (material.HasProperty(styleTex))
                    {
                        material.SetTexture(styleTex, texture);
                    }
                }
            }
        }

        /// <summary>
        /// For every renderer, inactive ones included, each non-null material that passes the
        /// shader filter is cloned; the clone gets the color when tintAll is set and the texture on
        /// _MainTex when one is given. The renderer's material array is reassigned even when
        /// nothing matched, and these clones are not tracked in OwnedMaterials.
        /// </summary>
        private static void SetRendererAppearance(
            GameObject prefab, Texture texture, Color color, string shaderFilter, bool tintAll)
        {
            int mainTex = Shader.PropertyToID("_MainTex");
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.materials;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material source = materials[index];
                    if (source == null ||
                        (shaderFilter != null && source.shader.name != shaderFilter))
                    {
                        continue;
                    }

                    var clone = new Material(source);
                    if (tintAll)
                    {
                        clone.color = color;
                    }
                    if (texture != null && clone.HasProperty(mainTex))
                    {
                        clone.SetTexture(mainTex, texture);
                    }
                    materials[index] = clone;
                }
                renderer.materials = materials;
            }
        }

        /// <summary>
        /// The first substring found wins, ignoring case: Fenrir white, Freyr blue (0.12, 0.28,
        /// 0.88), Hounds red, and anything else, Dragemesters included, yellow. CapeDeerHideFreyr
        /// is therefore tinted blue.
        /// </summary>
        private static Color GetFactionColor(string name)
        {
            if (name.IndexOf("Fenrir", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Color.white;
            }
            if (name.IndexOf("Freyr", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Color(0.12f, 0.28f, 0.88f, 1f);
            }
            if (name.IndexOf("Hounds", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Color.red;
            }
            return Color.yellow;
        }

        /// <summary>
        /// Base stats for bundled armor before GearSettings runs: armor 38; body pieces weigh 10
        /// with durability 1000, no movement penalty and heat resistance modifier 0.20; helmets
        /// weigh 3 with durability 800. Damage modifiers are cleared first, so after
        /// ApplyFactionArmorDefaults the only one left is fire Resistant.
        /// </summary>
        private static void ApplyArmorStats(ItemDrop drop, bool body)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_armor = 38f;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            if (body)
            {
                shared.m_movementModifier = 0f;
                shared.m_heatResistanceModifier = 0.20f;
                shared.m_weight = 10f;
                shared.m_maxDurability = 1000f;
            }
            else
            {
                shared.m_weight = 3f;
                shared.m_maxDurability = 800f;
            }
            ApplyFactionArmorDefaults(drop);
        }

        /// <summary>
        /// Shared by bundled and cloned gear. A movement modifier of -0.05 within float tolerance
        /// becomes 0 and any other value is kept. Existing fire entries are removed before one fire
        /// Resistant entry is added, so calling this twice still leaves a single fire modifier.
        /// </summary>
        private static void ApplyFactionArmorDefaults(ItemDrop drop)
        {
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            if (shared == null)
            {
                return;
            }
            if (Mathf.Approximately(shared.m_movementModifier, -0.05f))
            {
                shared.m_movementModifier = 0f;
            }
            shared.m_damageModifiers =
                (shared.m_damageModifiers ?? new List<HitData.DamageModPair>())
                .Where(pair => pair.m_type != HitData.DamageType.Fire)
                .ToList();
            shared.m_damageModifiers.Add(new HitData.DamageModPair
            {
                m_type = HitData.DamageType.Fire,
                m_modifier = HitData.DamageModifier.Resistant
            });
        }

        /// <summary>
        /// Gives the target its own copy of a vanilla item's armor material, but only when that
        /// material has the named texture property set; otherwise an error is logged and the target
        /// keeps its material. The copy is named after the target and tracked in OwnedMaterials.
        /// </summary>
        private static void ApplyVanillaBodyMaterial(
            ItemDrop target, string sourcePrefabName, string requiredTextureProperty)
        {
            GameObject source = GetVanillaPrefab(sourcePrefabName);
            ItemDrop sourceDrop = null;
            if (source == null || !source.TryGetComponent(out sourceDrop))
            {
                Plugin.Log.LogError(
                    "Cannot fix exposed body textures for '" + target.name +
                    "': vanilla source '" + sourcePrefabName + "' was not found.");
                return;
            }

            Material sourceMaterial = sourceDrop.m_itemData.m_shared.m_armorMaterial;
            if (sourceMaterial == null ||
                !sourceMaterial.HasProperty(requiredTextureProperty) ||
                sourceMaterial.GetTexture(requiredTextureProperty) == null)
            {
                Plugin.Log.LogError(
                    "Cannot fix exposed body textures for '" + target.name +
                    "': '" + sourcePrefabName + "' has no usable '" +
                    requiredTextureProperty + "' map.");
                return;
            }

            var material = new Material(sourceMaterial)
            {
                name = target.name + "_HoundsBodyMaterial"
            };
            target.m_itemData.m_shared.m_armorMaterial = material;
            OwnedMaterials.Add(material);
            Plugin.Log.LogInfo(
                "Applied '" + sourcePrefabName + "' body material '" + material.name +
                "' (" + material.shader.name + ", " + requiredTextureProperty + "=" +
                material.GetTexture(requiredTextureProperty).name + ") to '" +
                target.name + "'.");
        }

        /// <summary>
        /// Unload(false) keeps objects already loaded from the bundles alive while freeing the
        /// bundles themselves; the bundle caches are cleared so later lookups do not hand out
        /// entries from released bundles. Texture and sprite caches are kept.
        /// </summary>
        internal static void ReleaseBundles()
        {
            UnloadBundle(ref _bundle, ref _bundleStream);
            UnloadBundle(ref _zalvovioBundle, ref _zalvovioBundleStream);
            BundlePrefabCache.Clear();
            BundleSpriteCache.Clear();
        }

        /// <summary>
        /// Errors are caught and logged, so a failure while releasing one bundle does not stop
        /// ReleaseBundles from releasing the other.
        /// </summary>
        private static void UnloadBundle(ref AssetBundle bundle, ref Stream stream)
        {
            try
            {
                if (bundle != null)
                {
                    bundle.Unload(false);
                    bundle = null;
                }
                stream?.Dispose();
                stream = null;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "Could not release a faction bundle: " + exception.Message);
            }
        }

        /// <summary>
        /// Destroys each tracked material that still exists and empties the list; a material
        /// already destroyed compares equal to null and is skipped.
        /// </summary>
        internal static void ReleaseOwnedMaterials()
        {
            foreach (Material material in OwnedMaterials)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            OwnedMaterials.Clear();
        }
    }
}

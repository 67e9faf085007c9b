/*
 * Reads the player's overrides from the plug-in's config file for each prefab's name, description,
 * crafting recipe, piece cost, armor, weight and durability. Each entry is bound with the value
 * passed in as its default, so every call returns either that value or the player's edit.
 * Requirements pass through text: BindRequirements writes the defaults as
 * Item:Amount:AmountPerLevel pairs and reads them back with ParseRequirements, keeping the
 * defaults when the text does not parse. Faction idols take two steps that share the Idols map:
 * ReplaceFactionIdol records the swap, and a later BindRecipe for the same prefab applies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace NewFactionGearMod
{
    /// <summary>
    /// The player's settings in the plug-in's config file, one section per
    /// prefab: names, descriptions, recipes, piece costs, stats and the
    /// faction idols. Every entry's default is what the code set up, so an
    /// untouched file changes nothing.
    /// </summary>
    internal static class GearSettings
    {
        // Raise this when the code's stat balance changes: stats saved by an
        // older version are set back to the new defaults once.
        internal const int StatDefaultsVersion = 1;
        private const string IdolSection = "Faction idols";
        /// <summary>
        /// ReplaceFactionIdol takes the first faction here whose name (Drage for Dragemesters)
        /// occurs in the prefab name, so a name holding both Fenrir and Dark counts as Fenrir.
        /// </summary>
        private static readonly string[] Factions = { "Dragemesters", "Fenrir", "Freyr", "Hounds", "Balrogs", "Dark" };
        // The idol each prefab takes and the requirement it replaces; BindRecipe joins it to the recipe read from
        // the file, so the saved recipe holds no idol and an idol set or changed later still counts.
        private static readonly Dictionary<string, (string Replaced, RequirementConfig Idol)> Idols = new();

        internal static string DisplayName(string prefabName, string defaultName)
        {
            return Plugin.ModConfig.Bind(prefabName, "Name", defaultName, "Display name.").Value;
        }

        internal static string Description(string prefabName, string defaultDescription)
        {
            return Plugin.ModConfig.Bind(prefabName, "Description", defaultDescription, "Description.").Value;
        }

        /// <summary>
        /// The defaults written to the file are whatever config already holds. A null crafting
        /// station is bound as an empty string, so the returned station is never null.
        /// </summary>
        internal static void BindRecipe(ItemConfig config, string prefabName)
        {
            ConfigFile file = Plugin.ModConfig;
            config.Enabled = file.Bind(prefabName, "Enabled", config.Enabled,
                "Whether the item can be crafted.").Value;
            config.CraftingStation = file.Bind(prefabName, "Crafting station", config.CraftingStation ?? string.Empty,
                "Prefab name of the crafting station.").Value;
            config.MinStationLevel = file.Bind(prefabName, "Station level", config.MinStationLevel,
                "Lowest crafting station level.").Value;
            config.Requirements = BindRequirements(prefabName, config.Requirements);
            if (!Idols.TryGetValue(prefabName, out (string Replaced, RequirementConfig Idol) idol))
            {
                return;
            }
            // Only the first match is replaced. Example: bound Wood:10:0,DeerHide:5:2 with the
            // recorded pair (DeerHide, X:1) becomes Wood:10:0 and X:1. If there is no DeerHide
            // requirement, X:1 is appended instead.
            List<RequirementConfig> requirements = config.Requirements.ToList();
            int index = requirements.FindIndex(requirement => requirement.Item == idol.Replaced);
            if (index >= 0)
            {
                requirements[index] = idol.Idol;
            }
            else
            {
                requirements.Add(idol.Idol);
            }
            config.Requirements = requirements.ToArray();
        }

        internal static void BindPieceRecipe(PieceConfig config, string prefabName)
        {
            config.Requirements = BindRequirements(prefabName, config.Requirements);
        }

        internal static void ApplyStats(ItemDrop drop, string prefabName)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_armor = BindStat(prefabName, "Armor", shared.m_armor);
            shared.m_weight = BindStat(prefabName, "Weight", shared.m_weight);
            shared.m_maxDurability = BindStat(prefabName, "Durability", shared.m_maxDurability);
        }

        /// <summary>
        /// Saving the new version stops BindStat from resetting stats. Any ApplyStats call made
        /// after this keeps the player's values.
        /// </summary>
        internal static void CompleteStatDefaultMigration()
        {
            StatVersion().Value = StatDefaultsVersion;
        }

        /// <summary>
        /// Removing first drops an idol recorded earlier when this call records none. All six
        /// faction entries are bound on every call, so they show up in the file even when empty.
        /// </summary>
        internal static void ReplaceFactionIdol(ItemConfig config, string prefabName, bool deerHide, bool cloned)
        {
            Idols.Remove(prefabName);
            Dictionary<string, string> idols = Factions.ToDictionary(faction => faction, faction =>
                Plugin.ModConfig.Bind(IdolSection, faction, string.Empty,
                    "Item:Amount that every " + faction + " gear recipe needs; empty for none.").Value);
            string faction = Factions.FirstOrDefault(name =>
                prefabName.IndexOf(name == "Dragemesters" ? "Drage" : name, StringComparison.Ordinal) >= 0);
            // Nothing is recorded for a prefab that matches no faction, for a faction whose idol
            // is blank, or for a cloned prefab whose recipe is disabled.
            if (faction == null || string.IsNullOrWhiteSpace(idols[faction]) || (cloned && !config.Enabled))
            {
                return;
            }

            RequirementConfig[] idol = ParseRequirements(idols[faction]);
            // Item:Amount:AmountPerLevel also passes this check, while two comma-separated pairs
            // are rejected.
            if (idol == null || idol.Length != 1)
            {
                Plugin.Log.LogWarning("The " + faction + " faction idol '" + idols[faction] +
                    "' is not Item:Amount; " + prefabName + " keeps its recipe.");
                return;
            }
            // With deerHide the idol takes DeerHide's place. Otherwise it replaces a requirement
            // for its own item, so an idol already in the player's recipe is not doubled.
            Idols[prefabName] = (deerHide ? "DeerHide" : idol[0].Item, idol[0]);
        }

        private static float BindStat(string prefabName, string key, float value)
        {
            ConfigEntry<float> entry = Plugin.ModConfig.Bind(prefabName, key, value, key + " of the item.");
            // While the saved version is older, the player's value is discarded. With Armor = 30
            // saved, a code default of 24 and a version of 0 (the default when the key is
            // missing), 24 is stored and returned.
            if (StatVersion().Value < StatDefaultsVersion)
            {
                entry.Value = entry.DefaultValue;
            }
            return entry.Value;
        }

        private static ConfigEntry<int> StatVersion()
        {
            return Plugin.ModConfig.Bind("General", "Stat defaults version", 0,
                "Version of the stat defaults last applied; older stat entries are reset to the new defaults.");
        }

        private static RequirementConfig[] BindRequirements(string prefabName, RequirementConfig[] defaults)
        {
            // Example: Wood 10/0 and DeerHide 5/2 give the default text Wood:10:0,DeerHide:5:2.
            // Null defaults give an empty text.
            string text = string.Join(",", (defaults ?? new RequirementConfig[0]).Select(requirement =>
                requirement.Item + ":" + requirement.Amount + ":" + requirement.AmountPerLevel));
            string value = Plugin.ModConfig.Bind(prefabName, "Requirements", text,
                "Item:Amount:AmountPerLevel, separated by commas.").Value;
            // An empty value parses to an empty array, which means a recipe with no cost, instead
            // of falling back to the defaults.
            RequirementConfig[] parsed = ParseRequirements(value);
            if (parsed == null)
            {
                Plugin.Log.LogWarning("Requirements '" + value + "' of " + prefabName +
                    " are not Item:Amount:AmountPerLevel pairs; the default recipe is kept.");
                return defaults;
            }
            return parsed;
        }

        // Item:Amount[:AmountPerLevel] pairs separated by commas; null when one does not parse.
        private static RequirementConfig[] ParseRequirements(string text)
        {
            var requirements = new List<RequirementConfig>();
            // Empty items between commas are dropped, so Wood:10,,Stone:2 parses. A pair of only
            // spaces splits into one part and fails the whole text.
            foreach (string pair in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':').Select(part => part.Trim()).ToArray();
                int perLevel = 0;
                // perLevel stays 0 when a pair has two parts. More than three parts, an empty item
                // name or a non-integer amount fails the whole text.
                if (parts.Length < 2 || parts.Length > 3 || parts[0].Length == 0 ||
                    !int.TryParse(parts[1], out int amount) ||
                    (parts.Length == 3 && !int.TryParse(parts[2], out perLevel)))
                {
                    return null;
                }
                requirements.Add(new RequirementConfig(parts[0], amount, perLevel, true));
            }
            return requirements.ToArray();
        }
    }
}

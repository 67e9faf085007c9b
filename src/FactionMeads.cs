/*
 * Registers two custom meads, each as a pair of items cloned from the vanilla Tasty mead and its
 * base, plus one vomiting status effect that both meads share. Register looks up the vanilla
 * prefabs, their effects and the fermenter's Tasty conversion, and returns 0 if any of them is
 * missing. It then builds the vomiting effect once and passes it to RegisterMead for each mead.
 * RegisterMead clones the prefabs and builds a buff from the Tasty effect, then registers the base
 * recipe, both items and a fermenter conversion from base to mead. SE_FactionMeadStats holds the
 * vomiting effect's name hash and applies that effect to the player who drinks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace NewFactionGearMod
{
    /// <summary>
    /// Adds two faction meads based on the vanilla Tasty mead. Each mead
    /// gives a 300-second buff derived from the Tasty mead effect, and every
    /// consumption also starts a ten-second vomiting effect copied from
    /// Pukeberries. The meads are brewed from their own bases in the fermenter.
    /// </summary>
    internal static class FactionMeads
    {
        /// <summary>
        /// Returns the number of items registered: 0 when a vanilla lookup fails, otherwise the sum
        /// of RegisterMead's results, so 0, 2 or 4.
        /// </summary>
        internal static int Register()
        {
            GameObject tastyMeadPrefab = PrefabManager.Instance.GetPrefab("MeadTasty");
            GameObject tastyBasePrefab = PrefabManager.Instance.GetPrefab("MeadBaseTasty");
            GameObject pukeberriesPrefab = PrefabManager.Instance.GetPrefab("Pukeberries");
            ItemDrop tastyMead = tastyMeadPrefab != null ? tastyMeadPrefab.GetComponent<ItemDrop>() : null;
            ItemDrop tastyBase = tastyBasePrefab != null ? tastyBasePrefab.GetComponent<ItemDrop>() : null;
            ItemDrop pukeberries = pukeberriesPrefab != null ? pukeberriesPrefab.GetComponent<ItemDrop>() : null;
            // The Tasty effect must be an SE_Stats and the Pukeberries effect an SE_Puke; an
            // effect of another type gives null here and takes the skip path below.
            SE_Stats tastyEffect = tastyMead != null ? tastyMead.m_itemData?.m_shared?.m_consumeStatusEffect as SE_Stats : null;
            SE_Puke vomitingSource = pukeberries?.m_itemData?.m_shared?.m_consumeStatusEffect as SE_Puke;
            if (tastyEffect == null || vomitingSource == null || tastyBase == null)
            {
                Plugin.Log.LogWarning("Could not find the vanilla Tasty mead/base or Pukeberries effect; skipping Mealumba and Rolumba.");
                return 0;
            }
            GameObject fermenterPrefab = PrefabManager.Instance.GetPrefab("fermenter");
            Fermenter vanillaFermenter = fermenterPrefab != null ? fermenterPrefab.GetComponent<Fermenter>() : null;
            // The conversion is matched by the name of its source prefab, and its yield is reused
            // so each faction mead ferments to the same count as Tasty mead.
            Fermenter.ItemConversion tastyConversion = vanillaFermenter?.m_conversion?.FirstOrDefault(conversion =>
                conversion != null && conversion.m_from != null && conversion.m_from.name == "MeadBaseTasty");
            if (tastyConversion == null)
            {
                Plugin.Log.LogWarning("Could not find the vanilla Tasty mead fermentation recipe; skipping Mealumba and Rolumba.");
                return 0;
            }

            // Copy the Pukeberries effect as a ten-second vomiting effect and
            // reset its inherited stat fields from a blank SE_Stats.
            SE_Puke meadVomit = UnityEngine.Object.Instantiate(vomitingSource);
            // NameHash in RegisterMead is computed from this name, so the buff finds this copy
            // rather than the vanilla Pukeberries effect.
            meadVomit.name = "NewFactionGear_MeadVomiting";
            meadVomit.m_name = "Mead sickness";
            meadVomit.m_tooltip = "Causes vomiting and removes eaten food for 10 seconds.";
            meadVomit.m_ttl = 10f;
            meadVomit.m_category = string.Empty;
            meadVomit.m_cooldown = 0f;
            // A throwaway SE_Stats supplies the default stat values and is destroyed as soon as
            // they have been copied.
            SE_Stats blankStats = ScriptableObject.CreateInstance<SE_Stats>();
            CopyStats(blankStats, meadVomit);
            UnityEngine.Object.Destroy(blankStats);
            // Registered once here and shared by both meads through its name hash.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(meadVomit, fixReference: false));

            // Mealumba goes first because Rolumba's base recipe consumes MeadBaseMealumba, a name
            // that RegisterMead builds as "MeadBase" plus the display name.
            int result = RegisterMead(
                "Mealumba",
                "Alcoholic beverage made with nasty ingredients.",
                extraStaminaRegen: 0.20f, fireResistance: false,
                tastyMeadPrefab, tastyBasePrefab, tastyBase, tastyEffect,
                meadVomit, tastyConversion.m_producedItems,
                new RequirementConfig("Honey", 12, 0, true),
                new RequirementConfig("Bloodbag", 7, 0, true),
                new RequirementConfig("Entrails", 6, 0, true),
                new RequirementConfig("Guck", 4, 0, true));

            result += RegisterMead(
                "Rolumba",
                "Royal jelly mead mix version of Mealumba.",
                extraStaminaRegen: 0.40f, fireResistance: true,
                tastyMeadPrefab, tastyBasePrefab, tastyBase, tastyEffect,
                meadVomit, tastyConversion.m_producedItems,
                new RequirementConfig("RoyalJelly", 15, 0, true),
                new RequirementConfig("Bilebag", 1, 0, true),
                new RequirementConfig("Honey", 10, 0, true),
                new RequirementConfig("MeadBaseMealumba", 1, 0, true));
            return result;
        }

        /// <summary>
        /// Returns 2 for the base and mead it registers, or 0 if the cloned base config has no
        /// enabled recipe or no crafting station. Item names come from the display name, so
        /// "Mealumba" yields MeadMealumba and MeadBaseMealumba.
        /// </summary>
        private static int RegisterMead(string displayName, string description,
            float extraStaminaRegen, bool fireResistance,
            GameObject tastyPrefab, GameObject tastyBasePrefab, ItemDrop tastyBase, SE_Stats tastyEffect,
            SE_Puke vomitingEffect, int producedItems,
            params RequirementConfig[] requirements)
        {
            string itemName = "Mead" + displayName;
            string baseName = "MeadBase" + displayName;
            // The base config starts from the Tasty base's recipe, so it inherits that crafting
            // station; the code below replaces only the ingredients, names, amount and repair
            // station.
            var baseConfig = GearRegistrar.CreateClonedItemConfig(tastyBase, baseName, tastyBase.m_itemData.GetIcon());
            if (!baseConfig.Enabled || string.IsNullOrEmpty(baseConfig.CraftingStation))
            {
                Plugin.Log.LogWarning("Could not find the vanilla Tasty mead base crafting recipe; skipping " + displayName + ".");
                return 0;
            }
            baseConfig.Name = displayName + " Mead Base";
            baseConfig.Description = description + " Ferment this base to make " + displayName + ".";
            // These requirements replace the copied ingredients entirely, and Amount 1 makes each
            // craft yield one base.
            baseConfig.Requirements = requirements;
            baseConfig.Amount = 1;
            baseConfig.RepairStation = string.Empty;
            GearSettings.BindRecipe(baseConfig, baseName);

            // The clones live under the plugin's prefab root and get their new names before
            // registration; m_dropPrefab is pointed at each clone so dropped items spawn as the
            // faction item, not as the Tasty item.
            GameObject meadPrefab = UnityEngine.Object.Instantiate(tastyPrefab, Plugin.PrefabRoot.transform, false);
            meadPrefab.name = itemName;
            GameObject basePrefab = UnityEngine.Object.Instantiate(tastyBasePrefab, Plugin.PrefabRoot.transform, false);
            basePrefab.name = baseName;
            ItemDrop mead = meadPrefab.GetComponent<ItemDrop>();
            ItemDrop meadBase = basePrefab.GetComponent<ItemDrop>();
            mead.m_itemData.m_dropPrefab = meadPrefab;
            meadBase.m_itemData.m_dropPrefab = basePrefab;
            MeadAppearance.Apply(meadPrefab, basePrefab, baseConfig, fireResistance);

            var buff = ScriptableObject.CreateInstance<SE_FactionMeadStats>();
            // Only fields declared on StatusEffect itself are copied here. The SE_Stats fields
            // follow in CopyStats after the overrides below, so together the two copies carry over
            // the Tasty effect's values.
            foreach (FieldInfo field in typeof(StatusEffect).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                field.SetValue(buff, field.GetValue(tastyEffect));
            }
            buff.name = "NewFactionGear_" + displayName;
            buff.m_name = displayName;
            buff.m_icon = mead.m_itemData.GetIcon();
            buff.m_tooltip = "Drinking also causes vomiting and removes eaten food for 10 seconds.";
            // 300 seconds gives the five-minute buff; the vomiting effect keeps its own 10-second
            // duration.
            buff.m_ttl = 300f;
            buff.m_category = tastyEffect.m_category;
            buff.m_cooldown = tastyEffect.m_cooldown;
            // Stores a hash rather than a reference, so SE_FactionMeadStats can start the
            // registered vomiting effect through the character's status effect manager.
            buff.m_vomitingEffectHash = vomitingEffect.NameHash();
            CopyStats(tastyEffect, buff);
            // These run after CopyStats, so they override the copied values with a fixed 1.05
            // health regeneration and an added stamina bonus. For example, a copied stamina
            // multiplier of 1.5 becomes 1.7 for Mealumba and 1.9 for Rolumba.
            buff.m_healthRegenMultiplier = 1.05f;
            buff.m_staminaRegenMultiplier += extraStaminaRegen;
            // A new list keeps the fire change below from altering the Tasty effect's own list.
            buff.m_mods = tastyEffect.m_mods != null
                ? new List<HitData.DamageModPair>(tastyEffect.m_mods)
                : new List<HitData.DamageModPair>();
            if (fireResistance)
            {
                // Removing any existing fire entries first leaves exactly one fire modifier, set
                // to Resistant.
                buff.m_mods.RemoveAll(modifier => modifier.m_type == HitData.DamageType.Fire);
                buff.m_mods.Add(new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Fire,
                    m_modifier = HitData.DamageModifier.Resistant
                });
            }
            // The mead and its base both carry this same buff instance.
            mead.m_itemData.m_shared.m_consumeStatusEffect = buff;
            meadBase.m_itemData.m_shared.m_consumeStatusEffect = buff;
            GearSettings.ApplyStats(mead, itemName);
            GearSettings.ApplyStats(meadBase, baseName);

            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(buff, fixReference: false));
            ItemManager.Instance.AddItem(new CustomItem(meadPrefab, fixReference: false, new ItemConfig
            {
                Name = displayName,
                Description = description,
                // The fermenter product intentionally has no recipe or station.
                Enabled = false
            }));
            ItemManager.Instance.AddItem(new CustomItem(basePrefab, fixReference: false, baseConfig));
            // Fermenting the base in the vanilla fermenter produces the mead, in the Tasty yield
            // passed in.
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(
                new FermenterConversionConfig
                {
                    Station = "fermenter",
                    FromItem = baseName,
                    ToItem = itemName,
                    ProducedItems = producedItems
                }));
            Plugin.Log.LogInfo("Registered " + displayName + " and its mead base, with 10-second vomiting and a separate 5-minute buff.");
            return 2;
        }

        /// <summary>
        /// Copies every public instance field declared on SE_Stats from source to destination,
        /// leaving fields declared on StatusEffect or on subclasses untouched. Register calls it
        /// with a blank source to reset the vomiting copy's stats to a new instance's defaults.
        /// </summary>
        private static void CopyStats(SE_Stats source, SE_Stats destination)
        {
            foreach (FieldInfo field in typeof(SE_Stats).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                field.SetValue(destination, field.GetValue(source));
            }
        }
    }

    /// <summary>
    /// Faction mead buff. Starts the vomiting effect for players whenever the
    /// buff is set up or its time is reset.
    /// </summary>
    internal sealed class SE_FactionMeadStats : SE_Stats
    {
        /// <summary>
        /// Name hash of the shared vomiting effect, set in RegisterMead.
        /// </summary>
        public int m_vomitingEffectHash;

        /// <summary>
        /// Setup runs when the buff is first applied to a character, so the first drink starts
        /// vomiting.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            StartVomiting();
        }

        /// <summary>
        /// Covers drinks that refresh an already active buff instead of setting it up again, so
        /// these also start vomiting.
        /// </summary>
        public override void ResetTime()
        {
            base.ResetTime();
            StartVomiting();
        }

        private void StartVomiting()
        {
            // Non-player characters get the buff without the vomiting.
            if (m_character != null && m_character.IsPlayer())
            {
                m_character.GetSEMan().AddStatusEffect(m_vomitingEffectHash, true);
            }
        }
    }
}

/*
 * Sets up the plug-in when it loads. It shares its logger and config file through static fields,
 * makes an inactive root object for the mod's prefabs, applies every Harmony patch in the assembly
 * and leaves gear registration to Jotunn's vanilla-prefabs event. OnDestroy undoes these steps.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace NewFactionGearMod
{
    /// <summary>
    /// The BepInEx plug-in: applies the mod's Harmony patches and registers the
    /// faction gear once Jotunn reports that the vanilla prefabs are available.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "com.newfactiongear.mod";
        internal const string PluginName = "NewFactionGearMod";
        internal const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigFile ModConfig;
        internal static GameObject PrefabRoot;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig = Config;
            // Objects parented under an inactive root are inactive in the hierarchy, so prefabs
            // kept here do not run their components.
            PrefabRoot = new GameObject("NewFactionGearPrefabs");
            PrefabRoot.SetActive(false);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += GearRegistrar.Register;
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= GearRegistrar.Register;
            _harmony?.UnpatchAll(PluginGuid);
            DarkHelmetAppearancePatch.Cleanup();
            GearRegistrar.ReleaseBundles();
            GearRegistrar.ReleaseOwnedMaterials();
            Object.Destroy(PrefabRoot);
        }
    }
}

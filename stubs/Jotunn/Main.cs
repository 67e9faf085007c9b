// Stand-in for Jotunn's plug-in: loaded before the mods that depend on it, it patches the game (with the
// real Harmony) so that the managers' content is added ahead of the mods' own patches on the same methods.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }
    }

    [HarmonyPatch]
    internal static class GamePatches
    {
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void MenuObjectDBSetUp(ObjectDB __instance)
        {
            PrefabManager.OnMenuObjectDB(__instance);
            PrefabManager.AddContent(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void ObjectDBAwake(ObjectDB __instance) => PrefabManager.AddContent(__instance);

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void ZNetSceneAwake() => PrefabManager.AddContent(ObjectDB.instance);
    }
}

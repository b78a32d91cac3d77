/*
 * Harmony postfixes keep Minimap.Known in step with the scene: each POI is added under its native
 * pointer when it is enabled and removed when it is disabled.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2CppScheduleOne.Map;

namespace ScheduleTweaks
{
    [HarmonyPatch(typeof(POI), nameof(POI.OnEnable))]
    internal static class PoiEnablePatch
    {
        private static void Postfix(POI __instance)
        {
            if (__instance != null) Minimap.Known[__instance.Pointer] = __instance;
        }
    }

    [HarmonyPatch(typeof(POI), nameof(POI.OnDisable))]
    internal static class PoiDisablePatch
    {
        private static void Postfix(POI __instance)
        {
            if (__instance != null) Minimap.Known.Remove(__instance.Pointer);
        }
    }
}

using System;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace ScheduleTweaks;

/// <summary>Scale every delivery's travel time (>= 100% means "instant").</summary>
[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.GetDeliveryTime))]
internal static class DeliveryTimePatch
{
    /// <summary>Speed values at or above this mean instant delivery.</summary>
    internal const float InstantSpeed = 100f;

    /// <summary>True when deliveries should be instant, regardless of distance.</summary>
    internal static bool Instant => Mod.DeliverySpeed.Value >= InstantSpeed;

    static void Postfix(ref int __result)
    {
        if (!Guest.On(Mod.EnableDeliverySpeed))
            return;
        if (Instant)
        {
            __result = 1;
            return;
        }
        // Speed is floored at 0.25, so a zero or negative setting can't divide by zero. A time of
        // 60 at speed 2 gives 30; at 0.1 it gives 240.
        float speed = Math.Max(0.25f, Mod.DeliverySpeed.Value);
        // Never below 1, the same value instant delivery uses.
        __result = Math.Max(1, (int)Math.Round(__result / speed));
    }
}

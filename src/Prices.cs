/*
 * Computes one scale factor from the spending settings and the player's rank, and two Harmony
 * postfixes multiply the game's weekly customer spend and order limit multiplier by it. RankIndex
 * and RankName read the current rank for the factor and for logging. LogVanillaCurve writes the
 * unscaled per-rank order limit multipliers to the log once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;

namespace ScheduleTweaks;

/// <summary>
/// Scales what a buyer will spend each week (CustomerData.GetAdjustedWeeklySpend)
/// by the Spending setting. The same factor scales supplier order limits.
/// </summary>
internal static class Prices
{
    private static bool _loggedCurve;

    internal static int RankIndex()
    {
        try
        {
            if (!NetworkSingleton<LevelManager>.InstanceExists)
            {
                // Without a level manager, or on any error, rank 0 is used, so the rank bonus adds
                // nothing.
                return 0;
            }
            return (int)NetworkSingleton<LevelManager>.Instance.Rank;
        }
        catch
        {
            return 0;
        }
    }

    internal static string RankName()
    {
        return ((ERank)RankIndex()).ToString().Replace("_", " ");
    }

    /// <summary>
    /// Scale applied to weekly spend and order limits while spending is enabled,
    /// raised further by the rank bonus for each rank.
    /// </summary>
    internal static float Factor()
    {
        if (!Guest.On(Mod.EnableSpending))
        {
            return 1f;
        }
        float value = Math.Max(0.1f, Mod.SpendMultiplier.Value);
        float bonus = Math.Max(0f, Mod.RankBonus.Value);
        // Example: a multiplier of 2, a rank bonus of 0.1 and rank index 3 give 2 × (1 + 0.3) =
        // 2.6. The multiplier has a floor of 0.1, and a negative bonus counts as 0.
        return value * (1f + bonus * RankIndex());
    }

    internal static void LogVanillaCurve()
    {
        if (_loggedCurve)
        {
            return;
        }
        // Set before the try, so a failed read is not retried either.
        _loggedCurve = true;
        try
        {
            List<string> parts = new List<string>();
            foreach (ERank rank in Enum.GetValues(typeof(ERank)))
            {
                // Calls GetRankOrderLimitMultiplier rather than the patched
                // GetOrderLimitMultiplier, so the logged values are not scaled by Factor.
                parts.Add(rank + " x" + LevelManager.GetRankOrderLimitMultiplier(rank).ToString("0.##"));
            }
            Mod.Log("Vanilla order limit by rank: " + string.Join(", ", parts));
        }
        catch (Exception ex)
        {
            Mod.Warn("Could not read order limit curve: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Economy.CustomerData), nameof(Il2CppScheduleOne.Economy.CustomerData.GetAdjustedWeeklySpend))]
internal static class WeeklySpendPatch
{
    private static bool _logged;

    private static void Postfix(ref float __result)
    {
        float before = __result;
        __result = __result * Prices.Factor();
        // Only the first call is logged, showing one value before and after scaling along with the
        // rank.
        if (!_logged)
        {
            _logged = true;
            Mod.Log("Weekly spend patch active: " + before.ToString("0") + " -> "
                + __result.ToString("0") + " (rank " + Prices.RankName() + ")");
        }
    }
}

[HarmonyPatch(typeof(LevelManager), nameof(LevelManager.GetOrderLimitMultiplier))]
internal static class OrderLimitPatch
{
    private static void Postfix(ref float __result)
    {
        __result = __result * Prices.Factor();
    }
}

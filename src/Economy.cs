using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Property;

namespace ScheduleTweaks;

/// <summary>Customer spending and laundering figures at one moment.</summary>
internal class EconomySnapshot
{
    public int Customers;
    public int CustomersWithDealer;
    public float WeeklySpendVanilla;
    public float WeeklySpendModded;
    public float LaunderPerDay;
    public float LaunderPerDayVanilla;
    public float LaunderInProgress;
    public List<(string, float)> Businesses = new();
}

/// <summary>Launder capacity scaling and economy overview.</summary>
internal static class Economy
{
    /// <summary>
    /// The game's launder capacity per business, keyed by native pointer, taken before any scaling.
    /// </summary>
    private static readonly Dictionary<nint, float> OriginalCapacity = new();

    /// <summary>
    /// Re-applies the launder capacity: store the original the first time,
    /// scale from it; when the setting is off, restore originals in place,
    /// so repeated calls never compound.
    /// </summary>
    internal static void ApplyLaunder()
    {
        if (Business.Businesses == null)
            return;
        // Off means a multiplier of 1, which writes the stored originals back. The multiplier is
        // floored at 0.1.
        float mult = Guest.On(Mod.EnableLaunder) ? Math.Max(0.1f, Mod.LaunderMultiplier.Value) : 1f;
        foreach (var b in Business.Businesses)
        {
            if (b == null)
                continue;
            // Captured only on first sight, so scaling always starts from the game's value. A
            // capacity of 1000 at ×2 stays 2000 on every call, not 4000.
            if (!OriginalCapacity.TryGetValue(b.Pointer, out float orig))
                orig = OriginalCapacity[b.Pointer] = b.LaunderCapacity;
            b.LaunderCapacity = orig * mult;
        }
    }

    /// <summary>Forget stored values; call when a new game loads.</summary>
    internal static void Reset()
    {
        // Keeps pointers from the previous session from mapping onto new objects.
        OriginalCapacity.Clear();
    }

    /// <summary>Current customer spending and laundering, with game values alongside.</summary>
    internal static EconomySnapshot Snapshot()
    {
        var s = new EconomySnapshot();
        float factor = Prices.Factor();
        if (Customer.UnlockedCustomers != null)
        {
            foreach (var c in Customer.UnlockedCustomers)
            {
                if (c == null || c.customerData == null)
                    continue;
                s.Customers++;
                if (c.AssignedDealer != null)
                    s.CustomersWithDealer++;
                float delta = 0f;
                // If the NPC or relation data can't be read, the spend uses a delta of 0.
                try
                {
                    delta = c.NPC.RelationData.NormalizedRelationDelta;
                }
                catch
                {
                }
                float spend = c.customerData.GetAdjustedWeeklySpend(delta);
                s.WeeklySpendModded += spend;
                // The game figure divides out the price factor: 1500 at a factor of 1.5 gives
                // 1000. A factor of zero or less leaves the spend unchanged.
                s.WeeklySpendVanilla += factor > 0f ? spend / factor : spend;
            }
        }
        if (Business.OwnedBusinesses != null)
        {
            foreach (var b in Business.OwnedBusinesses)
            {
                if (b == null)
                    continue;
                s.LaunderPerDay += b.LaunderCapacity;
                // A business never scaled reports its current capacity as the game value.
                s.LaunderPerDayVanilla += OriginalCapacity.TryGetValue(b.Pointer, out float orig) ? orig : b.LaunderCapacity;
                s.Businesses.Add((b.PropertyName, b.LaunderCapacity));
                if (b.LaunderingOperations != null)
                    foreach (var op in b.LaunderingOperations)
                        if (op != null)
                            s.LaunderInProgress += op.amount;
            }
        }
        return s;
    }
}

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>The money launderer: what each owned business holds and has free, starting
/// operations by hand, and topping up from spare cash automatically.</summary>
internal static class Launder
{
    /// <summary>Deposits made this session that the business's operation list may not show
    /// yet, per business: key = its pointer, value = (amount, the operations counted at the
    /// deposit, and a realtime deadline). An entry goes once the list is longer than it
    /// counted, or once its deadline passes.</summary>
    private static readonly Dictionary<IntPtr, List<(float Amount, int Ops, float Until)>> Pending = new();

    /// <summary>Auto-laundering does nothing before this realtime.</summary>
    private static float _autoReadyAt;

    /// <summary>Fresh session: drop what was pending, and hold off auto-laundering for a
    /// minute.</summary>
    internal static void OnSaveLoaded()
    {
        // A minute's grace after a load before auto-laundering may spend cash.
        _autoReadyAt = Time.realtimeSinceStartup + 60f;
        // Deposits from the previous session must not inflate totals in this one.
        Pending.Clear();
    }

    /// <summary>Every owned business with its capacity, running jobs and pending deposits.</summary>
    internal static List<LaunderInfo> Owned()
    {
        var result = new List<LaunderInfo>();
        if (Business.OwnedBusinesses == null) return result;
        foreach (var business in Business.OwnedBusinesses)
        {
            if (business == null) continue;
            var info = new LaunderInfo
            {
                Business = business,
                Name = business.PropertyName,
                Capacity = business.LaunderCapacity,
            };

            if (business.LaunderingOperations != null)
            {
                foreach (LaunderingOperation op in business.LaunderingOperations)
                {
                    if (op == null) continue;
                    info.InProgress += op.amount;
                    // MinsLeft is clamped at zero, so a job past its time shows 0, never a
                    // negative.
                    info.Jobs.Add(new LaunderJob
                    {
                        Amount = op.amount,
                        MinsTotal = op.completionTime_Minutes,
                        MinsLeft = Math.Max(0, op.completionTime_Minutes - op.minutesSinceStarted),
                    });
                }
            }

            // Deposits not yet in the operation list still count toward InProgress, so free
            // capacity isn't offered twice.
            if (Pending.TryGetValue(business.Pointer, out var remains))
            {
                // A list longer than the one counted at the deposit already holds it; the
                // deadline is the backstop.
                int ops = business.LaunderingOperations?.Count ?? 0;
                // Entries are pruned on every read. An entry made with 2 operations counted goes
                // once the list holds 3, or 10 seconds after the deposit.
                remains.RemoveAll(p => ops > p.Ops || Time.realtimeSinceStartup > p.Until);
                foreach (var p in remains)
                    info.InProgress += p.Amount;
            }

            // Soonest first.
            info.Jobs.Sort((a, b) => a.MinsLeft.CompareTo(b.MinsLeft));
            result.Add(info);
        }
        return result;
    }

    /// <summary>Cash on hand.</summary>
    internal static float Cash()
    {
        // With no MoneyManager, cash reads as 0, so nothing can be started.
        return NetworkSingleton<MoneyManager>.InstanceExists ? NetworkSingleton<MoneyManager>.Instance.cashBalance : 0f;
    }

    /// <summary>The game's minimum where it can be read, otherwise ten.</summary>
    internal static int MinAmount()
    {
        try { return LaunderingInterface.MinLaunderAmount; } catch { return 10; }
    }

    internal static int MaxFor(LaunderInfo info) => (int)Math.Min(info.Free, Cash());

    /// <summary>Launders spare cash once the startup window after a load has passed.</summary>
    internal static void AutoRun()
    {
        if (Time.realtimeSinceStartup < _autoReadyAt) return;
        FillAll(Mod.AutoLaunderKeep.Value, "Auto-launder");
    }

    /// <summary>Launder spare cash, keeping <paramref name="keep"/>; returns the total.</summary>
    internal static int FillAll(int keep, string logPrefix)
    {
        int total = 0;
        foreach (var info in Owned())
        {
            // Cash() is re-read for each business because earlier starts already took money. With
            // 1000 cash, keep 200 and 500 free at each, the first gets 500 and the second 300.
            // Once cash is below keep, the amount goes negative and fails the minimum check.
            int amount = (int)Math.Min(info.Free, Cash() - keep);
            if (amount >= MinAmount() && Start(info, amount, out _))
            {
                total += amount;
                Mod.Log($"{logPrefix}: {MoneyManager.FormatAmount(amount)} at {info.Name}");
            }
        }
        return total;
    }

    /// <summary>Our Start button (the refill's too).</summary>
    internal static bool Start(LaunderInfo info, int amount, out string reason)
    {
        reason = null;
        if (amount < MinAmount()) { reason = "minimum is " + MoneyManager.FormatAmount(MinAmount()); return false; }
        // The 0.01 margin keeps float rounding from rejecting an amount equal to what is free or
        // held.
        if (amount > info.Free + 0.01f) { reason = "not enough free capacity"; return false; }
        if (amount > Cash() + 0.01f) { reason = "not enough cash on you"; return false; }

        // Cash is taken before the operation starts, and the pending entry is added after it.
        NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-amount, true, true);
        if (!Pending.TryGetValue(info.Business.Pointer, out var remains))
            Pending[info.Business.Pointer] = remains = [];
        // Counting still-pending deposits too means a second deposit waits for its own row. With 2
        // listed and 1 pending, it is recorded as 3 and clears at 4.
        int ops = (info.Business.LaunderingOperations?.Count ?? 0) + remains.Count;
        info.Business.StartLaunderingOperation(amount);
        remains.Add((amount, ops, Time.realtimeSinceStartup + 10f));
        return true;
    }
}

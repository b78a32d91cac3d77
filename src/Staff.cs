/*
 * Pays employees' daily wages from the host's cash or bank, following the PayFrom setting, and
 * manages which property groups auto-pay skips. PayAllUnpaid and PayUnpaid loop over employees and
 * call Pay. Pay refuses non-hosts and blocks repeat payments through a 5 second RecentlyPaid
 * window, then charges cash or books an online transaction before marking the employee paid. The
 * skip list is stored in AutoPaySkip as comma-separated property codes and saved by SetAutoPay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using System.Text.Json;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>Pay staff yourself: remotely, without touching money you have not earned.</summary>
internal static class Staff
{
    // Self-cleaning: PaidForToday can lag behind the network, and without this
    // a failed pay would retry (and toast) every frame.
    private static readonly Dictionary<nint, float> RecentlyPaid = new();

    internal static List<Il2CppScheduleOne.Employees.Employee> All()
    {
        var list = new List<Il2CppScheduleOne.Employees.Employee>();
        // Returns an empty list when no EmployeeManager exists.
        if (!NetworkSingleton<EmployeeManager>.InstanceExists) return list;
        foreach (var e in NetworkSingleton<EmployeeManager>.Instance.AllEmployees)
            if (e != null) list.Add(e);
        return list;
    }

    internal static bool Pay(Il2CppScheduleOne.Employees.Employee e, out string reason)
    {
        reason = null;
        if (!Net.IsHost) { reason = "only the host can pay"; return false; }
        // The window also blocks a second payment for 5 seconds after a success, while
        // PaidForToday may still read false.
        if (e.PaidForToday ||
            (RecentlyPaid.TryGetValue(e.Pointer, out var at) && Time.realtimeSinceStartup < at))
        { reason = "already paid"; return false; }
        RecentlyPaid[e.Pointer] = Time.realtimeSinceStartup + 5f;
        var mm = NetworkSingleton<MoneyManager>.Instance;
        var src = Mod.PayFrom.Value;
        // Cash is tried first unless the source is "Bank". Example: wage 200, cash 150, bank 500
        // with CashThenBank skips cash and the bank pays.
        if (src != "Bank" && mm.cashBalance >= e.DailyWage)
        {
            mm.ChangeCashBalance(-e.DailyWage);
            e.SetIsPaid();
            return true;
        }
        // The bank is skipped only when the source is "Cash".
        if (src != "Cash" && mm.onlineBalance >= e.DailyWage)
        {
            mm.CreateOnlineTransaction("Wage: " + e.FullName, -e.DailyWage, 1, "Paid remotely (ScheduleTweaks)");
            e.SetIsPaid();
            return true;
        }
        RecentlyPaid.Remove(e.Pointer);
        reason = src == "Bank" ? "not enough money in bank"
            : src == "Cash" ? "not enough cash on you"
            : "not enough cash or bank money";
        return false;
    }

    /// <summary>
    /// Any value other than Cash or CashThenBank is described as the bank.
    /// </summary>
    internal static string SourceText() => Mod.PayFrom.Value switch
    {
        "Cash" => "the cash you carry",
        "CashThenBank" => "the cash you carry, then the bank",
        _ => "your bank balance",
    };

    /// <summary>Pay everyone still owed: the manual button and auto-pay both call this.</summary>
    internal static void PayAllUnpaid(bool auto = false) => PayUnpaid(All(), auto);
    /// <summary>
    /// Unassigned staff share the code "unassigned", so their group can be left out too.
    /// </summary>
    private static string Code(Il2CppScheduleOne.Employees.Employee e)
        => e.AssignedProperty != null ? e.AssignedProperty.PropertyCode : "unassigned";
    /// <summary>
    /// Builds a fresh set from the setting on each call, dropping blank entries and spaces.
    /// Example: "a, b,,c" becomes {a, b, c}.
    /// </summary>
    private static HashSet<string> Skip()
        => new HashSet<string>(Mod.AutoPaySkip.Value.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    internal static bool AutoPays(Il2CppScheduleOne.Employees.Employee e)
        => !Skip().Contains(Code(e));
    internal static void SetAutoPay(Il2CppScheduleOne.Employees.Employee anyInBuilding, bool on)
    {
        var skip = Skip();
        // Acts on the whole group sharing this employee's property code, not on one employee.
        if (on) skip.Remove(Code(anyInBuilding)); else skip.Add(Code(anyInBuilding));
        Mod.AutoPaySkip.Value = string.Join(",", skip);
        // Saved at once so the change survives a restart.
        Mod.Prefs.SaveToFile(false);
    }

    internal static void PayUnpaid(IEnumerable<Il2CppScheduleOne.Employees.Employee> employees, bool auto)
    {
        int paid = 0;
        float total = 0f;
        string lastFail = null;
        foreach (var e in employees)
        {
            // Employees already paid are passed over and do not count as failures.
            if (e.PaidForToday) continue;
            if (Pay(e, out var why)) { paid++; total += e.DailyWage; }
            else lastFail = e.FullName + ": " + why;
        }
        if (paid > 0) Ui.Toast($"Paid {paid} employee(s) ${total:0}");
        // Only the last failure is shown, and auto-pay runs show no failure toast.
        if (lastFail != null && !auto) Ui.Toast("Could not pay " + lastFail);
    }
 
}

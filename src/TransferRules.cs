/*
 * Keeps daily stock transfer rules between properties and stores them as JSON through SaveFiles.
 * OnHour runs on the host at each hour tick and fires an enabled rule once per day after its hour
 * is reached. Fire counts the source's stock, plans amounts capped by what is on hand, scales the
 * plan to fit the van's slots and passes it to Transfers.Send. The outcome is kept in the rule's
 * LastResult.
 */
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Property;

namespace ScheduleTweaks;

/// <summary>
/// Settings object serialized as-is. From and To are property codes that Stock.FindProperty
/// matches.
/// </summary>
public class TransferRule
{
    public bool Enabled { get; set; } = true;
    public string? From { get; set; }
    public string? To { get; set; }
    public int Hour { get; set; } = 6;
    // Item id -> quantity per day.
    public Dictionary<string, int> Items { get; set; } = new();
    public int Dock { get; set; }
    public bool Everything { get; set; }
    public int LastFiredDay { get; set; } = -1;
    public string LastResult { get; set; } = "";
}

internal static class TransferRules
{
    internal static List<TransferRule> Rules = new();

    internal static void Load()
    {
        try
        {
            // Resetting first means a failed read or parse leaves an empty rule list, not stale
            // rules.
            Rules = new List<TransferRule>();
            var json = SaveFiles.Read("TransferRules");
            if (json != null)
                Rules = JsonSerializer.Deserialize<List<TransferRule>>(json) ?? new List<TransferRule>();
        }
        catch (Exception e) { Mod.Warn("Could not read daily transfers: " + e.Message); }
    }

    internal static void Save()
    {
        try
        {
            SaveFiles.Write("TransferRules", JsonSerializer.Serialize(Rules,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Mod.Warn("Could not save daily transfers: " + e.Message); }
    }

    internal static void OnHour(int hour)
    {
        if (Rules.Count == 0 || !Net.IsHost) return;
        int day = NetworkSingleton<TimeManager>.Instance.ElapsedDays;
        bool changed = false;
        foreach (var rule in Rules)
        {
            // A rule is due once the hour reaches its Hour and today is not yet marked, so later
            // ticks on the same day retry it.
            if (!rule.Enabled || hour < rule.Hour || rule.LastFiredDay == day) continue;
            try
            {
                // Mark the day fired even on a quiet result so an empty source doesn't get
                // re-checked every tick. A failure (van busy) tries again next time round.
                bool dispatched = Fire(rule, out string msg);
                if (dispatched) rule.LastFiredDay = day;
                rule.LastResult = msg;
            }
            catch (Exception e)
            {
                rule.LastResult = "failed: " + e.Message;
            }
            // "nothing to send today" closes the day. "property not found", skipped sends and
            // exceptions leave it open for the next hour.
            if (rule.LastResult.StartsWith("nothing")) rule.LastFiredDay = day;
            changed = true;
        }
        if (changed) Save();
    }

    internal static bool Fire(TransferRule r, out string msg)
    {
        var from = Stock.FindProperty(r.From);
        var to = Stock.FindProperty(r.To);
        if (from == null || to == null) { msg = "property not found"; return false; }
        // Keys are already unique per stock line, so the grouping maps each key to its quantity.
        var lines = Stock.Count(from).GroupBy(l => l.Key)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var plan = new Dictionary<string, int>();
        foreach (var kv in r.Items)
        {
            int have = lines.TryGetValue(kv.Key, out var h) ? h : 0;
            // Everything sends all the stock on hand and ignores the configured amount.
            int n = r.Everything ? have : Math.Min(kv.Value, have);
            if (n > 0) plan[kv.Key] = n;
        }
        if (plan.Count == 0) { msg = "nothing to send today"; return false; }
        // If the caller's whole order cannot fit, scale it down — a delayed top-up still beats
        // nothing, and the amounts are configuration rather than a promise.
        int cap = Transfers.VanSlots();
        // Each pass scales every quantity by cap over slots needed, truncating but keeping at
        // least 1. With cap 10 and 20 slots needed, 30 becomes 15. The loop runs at most 8 passes.
        for (int pass = 0; pass < 8 && Transfers.SlotsNeeded(from, plan) > cap; pass++)
        {
            float ratio = (float)cap / Transfers.SlotsNeeded(from, plan);
            foreach (var key in plan.Keys.ToList())
                plan[key] = Math.Max(1, (int)(plan[key] * ratio));
        }
        bool ok = Transfers.Send(from, to, r.Dock, plan, out msg);
        int day = NetworkSingleton<TimeManager>.Instance.ElapsedDays + 1;
        msg = ok ? $"sent day {day}: {msg}" : "skipped: " + msg;
        if (ok) Ui.Toast("Daily transfer: " + from.PropertyName + " → " + to.PropertyName);
        return ok;
    }

    internal static string Describe(TransferRule r)
    {
        return string.Join(",  ", r.Items.Select(kv =>
            (r.Everything ? "all " : kv.Value + "× ") + NameOf(kv.Key)));
    }

    // Saved item keys are catalogue ids, or "id/package" for packaged stock (see AutoOrders).
    private static string NameOf(string key)
    {
        // A key "x/p" shows as x's catalogue name followed by "(p)".
        int slash = key.IndexOf('/');
        string name = AutoOrders.ItemName(slash < 0 ? key : key.Substring(0, slash));
        return slash < 0 ? name : name + " (" + key.Substring(slash + 1) + ")";
    }
}

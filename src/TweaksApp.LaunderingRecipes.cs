/*
 * Builds three parts of the phone app's UI: a per-dealer panel for handing over product from an
 * owned property's shelves, the laundering screen with each owned business's capacity, running
 * jobs and start controls, and the recipes screen with three tabs. Every button handler changes a
 * field such as _givePick, _launderAmount, _recipeMode or _recipeSort and then calls Rebuild, so
 * the next build reads that state back. Typed amounts are kept in dictionaries keyed by dealer and
 * item or by business pointer. They are capped to the current maximum when shown and removed once
 * their action runs. ButtonGrid and Stepper are small helpers that follow the same
 * change-then-Rebuild pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using UnityEngine;
using UnityEngine.UI;
using TMP = Il2CppTMPro.TextMeshProUGUI;

namespace ScheduleTweaks;

public abstract partial class TweaksApp : PhoneApp
{
    private void GiveProduct(Transform card, DealerInfo d)
    {
        var owned = Stock.OwnedProperties();
        if (owned.Count == 0) return;
        // The stored index can point past the end if the property list got shorter since it was
        // chosen, so it falls back to the first property to keep owned[_giveFrom] in range.
        if (_giveFrom >= owned.Count) _giveFrom = 0;
        Ui.Label(card, "Give product from", 14, Ui.TextDim, flexibleWidth: 1f);
        PropertyPicker(card, owned, _giveFrom, i => _giveFrom = i);
        var from = owned[_giveFrom];
        // Only lines in the Product category can be given, so other items on the shelves are never
        // listed.
        var lines = Stock.Count(from).Where(l => l.Category == EItemCategory.Product).ToList();
        if (lines.Count == 0)
        {
            Ui.Label(card, "No product on the shelves at " + from.PropertyName + ".", 14, Ui.TextDim);
            return;
        }
        foreach (var line in lines)
        {
            // The dealer name is part of the key, so the same item can hold a separate pending
            // amount for each dealer.
            var key = d.Name + "|" + line.Key;
            // A remembered pick is capped to what is on the shelf now. For example, a stored 10
            // with 6 there shows 6. With nothing stored, the field starts at 0.
            var pick = _givePick.TryGetValue(key, out var p) ? Math.Min(p, line.Quantity) : 0;
            var row = Ui.Row(card, 6f, 8);
            Ui.Label(row, line.Name, 15);
            Ui.Label(row, $"{line.Quantity} there", 13, Ui.TextDim, TextAnchor.MiddleRight, false, 0f, 80f);
            // A typed value is clamped to 0..Quantity before it is stored, so negative input
            // becomes 0.
            Ui.NumberField(row, pick, n => { _givePick[key] = Math.Max(0, Math.Min(line.Quantity, n)); Rebuild(); },
                width: 70f, height: 30f);
            Ui.Button(row, "All", () => { _givePick[key] = line.Quantity; Rebuild(); }, 54f, 30f, fontSize: 14);
            Ui.Button(row, "Give", () =>
            {
                // The amount is read from the dictionary at click time, not from the number shown
                // when the row was built.
                var amount = _givePick.TryGetValue(key, out var n) ? n : 0;
                if (amount <= 0) { Ui.Toast("Type how many to give, or press All"); return; }
                var done = Dealers.Give(d.Dealer, from, line.Key, amount, out var why);
                // Dealers.Give returns how many it actually moved. If that is fewer than asked,
                // for example 6 of 10, the reason is appended, but only when one was given.
                Ui.Toast(done > 0
                    ? $"Gave {done}× {line.Name} to {d.Name}" + (done < amount && why != null ? " (" + why + ")" : "")
                    : "Couldn't give: " + why);
                // The pick is cleared after success or failure, so the field goes back to 0 on the
                // next build.
                _givePick.Remove(key);
                Rebuild();
            }, 70f, 30f, Ui.Accent, 14);
        }
    }

    private void BuildLaundering()
    {
        var owned = Launder.Owned();
        if (owned.Count == 0)
        {
            Empty("You don't own a business yet. Businesses (laundromat, car wash...) turn cash into clean bank money.");
            return;
        }
        // These are combined totals over all businesses, and the free amount shown is totalCap
        // minus inFlight.
        var totalCap = owned.Sum(l => l.Capacity);
        var inFlight = owned.Sum(l => l.InProgress);

        var sum = Ui.Card(_content);
        Ui.Label(Ui.Row(sum), $"{MoneyManager.FormatAmount(inFlight, false, false)} being laundered  ·  {MoneyManager.FormatAmount(totalCap - inFlight, false, false)} free of {MoneyManager.FormatAmount(totalCap, false, false)}",
            19, flexibleWidth: 1f);
        Ui.Label(sum, "Each business can hold up to its capacity in laundering at once. A batch takes a full in-game day, then the money lands in your bank.",
            14, Ui.TextDim);
        // The bulk button appears only when phone laundering is on and the combined free room
        // covers at least the minimum batch.
        if (Mod.RemoteLaunder.Value && totalCap - inFlight >= Launder.MinAmount())
        {
            var all = Ui.Row(sum);
            Ui.Button(all, "Launder all cash", () =>
            {
                // FillAll keeps AutoLaunderKeep of the carried cash and returns the amount it
                // started, where 0 means nothing was started.
                var done = Launder.FillAll(Mod.AutoLaunderKeep.Value, "Launder all");
                Ui.Toast(done > 0 ? "Laundering " + MoneyManager.FormatAmount(done, false, false)
                    : "Nothing to launder: no free capacity or not enough cash");
                Rebuild();
            }, 200f, 38f, Ui.Teal, 16);
            Ui.Label(all, "Fills every business from the cash you carry, keeping " + MoneyManager.FormatAmount(Mod.AutoLaunderKeep.Value, false, false) + " on hand.",
                14, Ui.TextDim);
        }
        if (!Mod.RemoteLaunder.Value)
        {
            var off = Ui.Row(sum);
            Ui.Label(off, "Start laundering from here: \"Launder from the phone\" is off.", 14, Ui.TextDim);
            // The preference is saved to file right away, and the screen is rebuilt so the
            // per-business controls appear.
            Ui.Button(off, "Turn on", () => { Mod.RemoteLaunder.Value = true; Mod.Prefs.SaveToFile(false); Rebuild(); },
                120f, 34f, Ui.Accent, 14);
        }

        foreach (var l in owned)
        {
            var card = Ui.Card(_content);
            var top = Ui.Row(card);
            Ui.Label(top, l.Name, 20, flexibleWidth: 1f);
            // The amount turns to the warning colour when less than one unit of capacity is left.
            Ui.Label(top, MoneyManager.FormatAmount(l.InProgress, false, false) + " / " + MoneyManager.FormatAmount(l.Capacity, false, false), 17,
                l.Free < 1f ? Ui.Warn : Ui.Accent, TextAnchor.MiddleRight, true, 0f, 200f);
            // A business with zero capacity shows an empty bar instead of dividing by zero.
            Ui.ProgressBar(card, l.Capacity > 0f ? l.InProgress / l.Capacity : 0f, l.Free < 1f ? Ui.Warn : Ui.Accent);

            if (l.Jobs.Count == 0)
                Ui.Label(card, "Nothing laundering.", 15, Ui.TextDim);
            foreach (var job in l.Jobs)
            {
                var r = Ui.Row(card);
                Ui.Label(r, MoneyManager.FormatAmount(job.Amount, false, false), 16, Ui.Accent, TextAnchor.MiddleRight, true, 0f, 110f);
                // The bar shows the elapsed share: 1440 total with 360 left gives 1 - 0.25 = 0.75.
                // A job with MinsTotal 0 shows a full bar.
                Ui.ProgressBar(r, job.MinsTotal > 0 ? 1f - (float)job.MinsLeft / job.MinsTotal : 1f, Ui.Info, 200f);
                Ui.Label(r, job.MinsLeft > 0 ? "done in " + Minutes(job.MinsLeft) : "finishing", 15, Ui.TextDim);
            }

            // The read-only view ends here when phone laundering is off.
            if (!Mod.RemoteLaunder.Value) continue;
            if (l.Free < Launder.MinAmount())
            {
                Ui.Label(card, "Full: no room for more until a batch finishes.", 14, Ui.TextDim);
                continue;
            }
            var max = Launder.MaxFor(l);
            // The native pointer of the business object is the dictionary key, so each business
            // keeps its own typed amount.
            var key = l.Business.Pointer;
            // With no typed value the field defaults to the maximum. A stored 5000 with a maximum
            // of 3000 shows 3000.
            var amount = _launderAmount.TryGetValue(key, out var kv) ? Math.Min(kv, max) : max;
            var row = Ui.Row(card, spacing: 12f);
            Ui.Label(row, "Launder", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 80f);
            // Only the lower bound is applied here. The cap to MaxFor happens when the row is
            // built and again on Start.
            Ui.NumberField(row, amount, v => { _launderAmount[key] = Math.Max(0, v); Rebuild(); }, 110f, 34f);
            Ui.Button(row, "Max", () => { _launderAmount[key] = Launder.MaxFor(l); Rebuild(); }, 80f, 34f, Ui.Neutral, 14);
            Ui.Button(row, "Start", () =>
            {
                // MaxFor is called again at click time rather than reusing max from build time.
                var start = _launderAmount.TryGetValue(key, out var v) ? Math.Min(v, Launder.MaxFor(l)) : Launder.MaxFor(l);
                Ui.Toast(Launder.Start(l, start, out var why) ? "Laundering " + MoneyManager.FormatAmount(start, false, false) + " at " + l.Name : l.Name + ": " + why);
                _launderAmount.Remove(key);
                Rebuild();
            }, 100f, 34f, max >= Launder.MinAmount() ? Ui.Accent : Ui.Neutral, 14);
            Ui.Spacer(row);
        }
    }

    /// <summary>
    /// Splits items into rows of perRow: 7 items with perRow 3 give rows of 3, 3 and 1. Each click
    /// runs the item's action and then rebuilds.
    /// </summary>
    private void ButtonGrid(Transform parent, List<(string Text, bool Purple, Action Click)> items, int perRow = 3, float width = 150f)
    {
        for (var i = 0; i < items.Count; i += perRow)
        {
            var row = Ui.Row(parent);
            foreach (var b in items.Skip(i).Take(perRow))
            {
                Ui.Button(row, b.Text, () => { b.Click(); Rebuild(); }, width, 34f, b.Purple ? Ui.Purple : Ui.Neutral, 14);
            }
            Ui.Spacer(row);
        }
    }

    /// <summary>
    /// Passes value-1 or value+1 to set, which does any clamping. The shown text is separate from
    /// value, so a caller can show words such as "any" for 0.
    /// </summary>
    private void Stepper(Transform parent, string label, int value, string text, Action<int> set)
    {
        var row = Ui.Row(parent);
        Ui.Label(row, label, 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 100f);
        Ui.Button(row, "−", () => { set(value - 1); Rebuild(); }, 40f, 34f, fontSize: 16);
        Ui.Label(row, text, 15, Ui.Purple, TextAnchor.MiddleCenter, true, 0f, 60f);
        Ui.Button(row, "+", () => { set(value + 1); Rebuild(); }, 40f, 34f, fontSize: 16);
        Ui.Spacer(row);
    }

    private void BuildRecipes()
    {
        var tabs = Ui.Row(_content);
        // Each lambda captures its own mode from the tuple, so each tab sets a different value.
        foreach (var (mode, label) in new[] { (0, "My mixes"), (1, "Mix finder"), (2, "Mix builder") })
        {
            Ui.Button(tabs, label, () => { _recipeMode = mode; Rebuild(); }, 160f, 40f, _recipeMode == mode ? Ui.Purple : Ui.Neutral, 16);
        }
        Ui.Spacer(tabs);
        if (_recipeMode == 1) { BuildFinder(); return; }
        if (_recipeMode == 2) { BuildBuilder(); return; }
        // Mode 0, or any value other than 1 or 2, shows My mixes.
        BuildMyMixes();
    }

    private void BuildMyMixes()
    {
        var all = Recipes.All();
        if (all.Count == 0)
        {
            Empty("No mixes yet. Mix a product with an ingredient at a mixing station, or try the Mix finder.");
            return;
        }

        var filters = Ui.Card(_content);
        var types = all.Select(r => r.Type).Distinct().OrderBy(t => t).ToList();
        // A chosen type that no longer appears among the recipes is reset to "All" so the list
        // cannot end up empty from a stale filter.
        if (_recipeType != "All" && !types.Contains(_recipeType)) _recipeType = "All";
        var typeRow = Ui.Row(filters);
        Ui.Label(typeRow, "Type", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 100f);
        foreach (var t in new[] { "All" }.Concat(types))
        {
            Ui.Button(typeRow, t, () => { _recipeType = t; Rebuild(); }, 150f, 34f, _recipeType == t ? Ui.Purple : Ui.Neutral, 14);
        }
        Ui.Spacer(typeRow);

        var sortRow = Ui.Row(filters);
        Ui.Label(sortRow, "Sort", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 100f);
        foreach (var (key, label) in new[]
        {
            ("Value", "Best value"), ("Profit", "Best profit"), ("Addiction", "Most addictive"),
            ("Steps", "Fewest steps"), ("Cost", "Cheapest"), ("Name", "Name")
        })
        {
            Ui.Button(sortRow, label, () => { _recipeSort = key; Rebuild(); }, 130f, 34f, _recipeSort == key ? Ui.Purple : Ui.Neutral, 14);
        }
        Ui.Spacer(sortRow);

        // 0 means no limit. The clamp keeps the value in 0..12, so pressing minus at "any" stays
        // at 0.
        Stepper(filters, "Max steps", _recipeMaxSteps, _recipeMaxSteps == 0 ? "any" : _recipeMaxSteps.ToString(),
            v => _recipeMaxSteps = Math.Clamp(v, 0, 12));
        Ui.Label(filters, "Mixer cost is what the ingredients cost for one unit, start to finish (one mixer per unit at each step). Profit = value minus mixer cost.", 13, Ui.TextDim);

        var q = SearchBox(filters, "mixes", all.Count);
        // The search text is matched against the name, base, effects and step names. This sequence
        // is lazy and is enumerated only by the loop below.
        IEnumerable<RecipeInfo> shown = all.Where(r =>
            (_recipeType == "All" || r.Type == _recipeType) &&
            (_recipeMaxSteps == 0 || r.Steps.Count <= _recipeMaxSteps) &&
            Match(q, new[] { r.Name, r.Base }.Concat(r.Effects).Concat(r.Steps.Select(s => s.Name)).ToArray()));
        // An unknown sort key falls back to best value. Every sort except Name breaks ties by
        // higher value.
        shown = _recipeSort switch
        {
            "Profit" => shown.OrderByDescending(r => r.Value - r.MixerCost),
            "Addiction" => shown.OrderByDescending(r => r.Addiction).ThenByDescending(r => r.Value),
            "Steps" => shown.OrderBy(r => r.Steps.Count).ThenByDescending(r => r.Value),
            "Cost" => shown.OrderBy(r => r.MixerCost).ThenByDescending(r => r.Value),
            "Name" => shown.OrderBy(r => r.Name),
            _ => shown.OrderByDescending(r => r.Value)
        };
        // The count is kept during the single pass because shown is not a list, so the empty
        // message needs no second enumeration.
        var shownCount = 0;
        foreach (var r in shown)
        {
            shownCount++;
            var card = Ui.Card(_content);
            var top = Ui.Row(card);
            Ui.Label(top, r.Name, 20, flexibleWidth: 1f);
            Ui.Label(top, MoneyManager.FormatAmount(r.Value, false, false) + " / unit", 18, Ui.Accent, TextAnchor.MiddleRight, true, 0f, 160f);
            Ui.Label(card, r.Base + "  →  " + string.Join("  →  ", r.Steps.Select((s, i) => $"{i + 1}. {s.Name}")),
                16, Ui.TextMain);
            // Addiction is a fraction shown as a whole percent, so 0.35 prints 35%. Profit is
            // value minus mixer cost, for example 80 - 15 = 65.
            Ui.Label(card,
                $"{r.Steps.Count} step{(r.Steps.Count == 1 ? "" : "s")}  ·  mixers {MoneyManager.FormatAmount(r.MixerCost, false, false)}  ·  profit {MoneyManager.FormatAmount(r.Value - r.MixerCost, false, false)} per unit  ·  addiction {r.Addiction * 100f:0}%" +
                (r.Effects.Count > 0 ? "  ·  " + string.Join(", ", r.Effects) : ""), 14, Ui.TextDim);
        }
        if (shownCount == 0)
            Ui.Label(_content, "No mixes match these filters.", 15, Ui.TextDim);
    }
}

/*
 * Draws three pages of the phone app: a search for the best mixes from a chosen base product, a
 * hand-built mix simulator, and a list of auto-order rules grouped by property. Each builder
 * writes its widgets into _content and reads or changes fields such as _finderBase, _builderChain,
 * _editingOrders and _confirmDelete, and many button callbacks change those fields and then call
 * Rebuild so the page is drawn again. The finder starts a RecipeFinder search only when its inputs
 * change, and RecipeFinder.Done redraws the page when the search ends. "Open in builder" passes a
 * found mix to the builder by setting _builderBase and _builderChain and switching _recipeMode to
 * 2. Auto-order rule changes are written out with AutoOrders.Save right after they are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using UnityEngine;

namespace ScheduleTweaks;

public abstract partial class TweaksApp : PhoneApp
    {
        /// <summary>
        /// Draws the search page: base picker, step count, required effects and ranking, then
        /// either a progress line or the ranked results once the search has finished.
        /// </summary>
        void BuildFinder()
        {
            var bases = RecipeFinder.Bases();
            if (bases.Count == 0) { Empty("No base products found yet."); return; }
            // Keeps the saved index in range when the base list is shorter than before; for
            // example, index 4 with only 3 bases falls back to the first base.
            if (_finderBase >= bases.Count) _finderBase = 0;

            var picker = Ui.Card(_content);
            Ui.Label(picker, "Start from");
            // Each base shows its addictiveness as a whole percent, so 0.35 is shown as "(35%)",
            // and the lambda captures its own index i, so each button selects its own base.
            ButtonGrid(picker, bases.Select((b, i) => ($"{b.Name} ({b.GetAddictiveness()*100f:0}%)",
                i == _finderBase, (Action)(() => { _finderBase = i; }))).ToList(), 5, 170);

            // The step count is kept between 1 and 8, so stepping past 8 stays at 8 and stepping
            // below 1 stays at 1.
            Stepper(picker, "Max steps", _finderSteps, _finderSteps.ToString(),
                v => _finderSteps = System.Math.Clamp(v, 1, 8));

            Ui.Label(picker, _finderEffects.Count == 0 ? "Must have effects (tap to pick any number; none = any mix)"
                : "Must have: " + string.Join(", ", _finderEffects.OrderBy(x => x)));
            // The first button empties the effect set and shows as selected only while no effect
            // is required.
            var effButtons = new List<(string, bool, Action)>
            {
                ("Any / clear", _finderEffects.Count == 0, () => _finderEffects.Clear()),
            };
            foreach (string e in RecipeFinder.AllEffects())
            {
                // Tapping an effect toggles it: Remove returns false when the effect is absent,
                // and then it is added instead.
                effButtons.Add((e, _finderEffects.Contains(e),
                    () => { if (!_finderEffects.Remove(e)) _finderEffects.Add(e); }));
            }
            ButtonGrid(picker, effButtons, 6, 140);

            var sortRow = Ui.Row(picker, 10, 0);
            Ui.Label(sortRow, "Rank by", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 100f);
            foreach (var (key, label) in new[] { ("Value", "Best value"), ("Profit", "Best profit"), ("Addiction", "Most addictive") })
            {
                // The chosen key is stored in _finderSort, which is part of the query string
                // below, so choosing another ranking restarts the search on the next build.
                Ui.Button(sortRow, label, () => { _finderSort = key; Rebuild(); },
                    150, 34, _finderSort == key ? Ui.Purple : Ui.Neutral, 14);
            }
            Ui.Spacer(sortRow);

            Ui.Label(picker, "Uses the game's own mixing rules and prices, so results match " +
                "what the mixing station makes. Results update as you change the options; " +
                "longer chains take a few seconds.", 13, Ui.TextDim, TextAnchor.MiddleLeft, false);

            // Start (or restart) the search: on first open and whenever the inputs change.
            string query = $"{bases[_finderBase].ID}|{_finderSteps}|{_finderSort}|{string.Join(",", _finderEffects.OrderBy(x => x))}";
            // The query combines base ID, step count, ranking and the sorted effect list, so
            // picking the same effects in a different order gives the same key and does not
            // restart the search.
            if (query != _finderLastQuery)
            {
                _finderLastQuery = query;
                // Done is set before Start, and it redraws only while the Recipes tab is open in
                // finder mode, so a finishing search does not redraw another page.
                RecipeFinder.Done = () => { if (_tab == Tab.Recipes && _recipeMode == 1) Rebuild(); };
                RecipeFinder.Start(bases[_finderBase], _finderSteps, _finderEffects.ToList(), _finderSort);
            }

            // Progress is a fraction, so 0.42 is shown as "42%".
            if (RecipeFinder.Running)
                Ui.Label(_content, $"Searching… {RecipeFinder.Progress*100f:0}%", 16, Ui.Purple, TextAnchor.MiddleLeft, true);
            // Nothing below this is drawn until a search has produced results, or while a new one
            // is still running, so results for old inputs are not shown alongside the progress
            // line.
            if (RecipeFinder.ResultFor == null || RecipeFinder.Running) return;

            // The heading's transform is kept in _finderResultsTop.
            _finderResultsTop = Ui.Label(_content, "Best mixes: " + RecipeFinder.ResultFor, 18, Ui.TextDim, TextAnchor.MiddleLeft, true).transform;
            if (RecipeFinder.Results.Count == 0)
                Ui.Label(_content, "Nothing found. Try more steps or fewer effects.", 15, Ui.TextDim, TextAnchor.MiddleLeft, false);

            int rank = 0;
            foreach (var mix in RecipeFinder.Results)
            {
                var card = Ui.Card(_content);
                var head = Ui.Row(card);
                Ui.Label(head, $"#{++rank}" + (mix.Known ? "  (you have this one)" : ""), 18, flexibleWidth: 1f);
                // The base index is copied here so the callback uses the base that was selected
                // when this card was drawn.
                int bi = _finderBase;
                Ui.Button(head, "Open in builder", () =>
                {
                    var mixers = RecipeFinder.Mixers();
                    _builderBase = bi;
                    _builderChain.Clear();
                    foreach (var step in mix.Steps)
                    {
                        // Steps are matched to mixers by name, and any step with no matching mixer
                        // is skipped, so the rebuilt chain can be shorter than the listed steps.
                        var mixer = mixers.FirstOrDefault(x => x.Name == step);
                        if (mixer != null) _builderChain.Add(mixer);
                    }
                    _recipeMode = 2; // Mix builder
                    Rebuild();
                }, 160, 32, Ui.Neutral, 14);
                Ui.Label(head, MoneyManager.FormatAmount(mix.Value) + " / unit", 18, Ui.Accent, TextAnchor.MiddleRight, true, 0f, 160f);
                Ui.Label(card, string.Join("  →  ", mix.Steps.Select((s, i) => $"{i + 1}. {s}")), 16, Ui.TextMain, TextAnchor.MiddleLeft, false);
                // The word "step" becomes plural unless the count is exactly 1.
                Ui.Label(card, $"{mix.Steps.Count} step{(mix.Steps.Count == 1 ? "" : "s")}  ·  mixers {MoneyManager.FormatAmount(mix.Cost)}  ·  " +
                    $"profit {MoneyManager.FormatAmount(mix.Profit)} per unit  ·  addiction {mix.Addiction*100f:0}%  ·  " +
                    string.Join(", ", mix.Effects), 14, Ui.TextDim, TextAnchor.MiddleLeft, false);
            }
        }

        /// <summary>
        /// Draws the mix builder: the chosen base plus the mixer chain is simulated on every build
        /// and shown with value, cost, profit, addiction and effects, with buttons to add, undo or
        /// clear mixers.
        /// </summary>
        void BuildBuilder()
        {
            var bases = RecipeFinder.Bases();
            if (bases.Count == 0) { Empty("No base products found yet."); return; }
            if (_builderBase >= bases.Count) _builderBase = 0;
            var start = bases[_builderBase];

            var picker = Ui.Card(_content);
            Ui.Label(picker, "Start from");
            // Picking a different base clears the chain, while tapping the base already selected
            // keeps it.
            ButtonGrid(picker, bases.Select((b, i) => ($"{b.Name} ({b.GetAddictiveness()*100f:0}%)",
                i == _builderBase, (Action)(() => { if (_builderBase != i) _builderChain.Clear(); _builderBase = i; })
            )).ToList(), 5, 170);

            // The result is worked out again from the base and the whole chain each time the page
            // is drawn.
            var m = RecipeFinder.Simulate(start, _builderChain);
            var card = Ui.Card(_content);
            var top = Ui.Row(card);
            Ui.Label(top, start.Name + (_builderChain.Count > 0 ? $" + {_builderChain.Count} mixer{(_builderChain.Count == 1 ? "" : "s")}" : "")
                + (m.Known ? "  (you have this one)" : ""), 20, flexibleWidth: 1f);
            Ui.Label(top, MoneyManager.FormatAmount(m.Value) + " / unit", 18, Ui.Accent, TextAnchor.MiddleRight, true, 0f, 160f);
            Ui.Label(card, _builderChain.Count == 0
                ? "Tap mixers below to add them in order."
                : start.Name + "  →  " + string.Join("  →  ", m.Steps.Select((s, i) => $"{i + 1}. {s}")),
                16, Ui.TextMain, TextAnchor.MiddleLeft, false);
            // Profit here is value minus mixer cost; for example, a value of 50 and a cost of 12
            // give 38 per unit.
            Ui.Label(card, $"mixers {MoneyManager.FormatAmount(m.Cost)}  ·  profit {MoneyManager.FormatAmount(m.Value - m.Cost)} per unit  ·  " +
                $"addiction {m.Addiction*100f:0}%", 15, Ui.TextDim, TextAnchor.MiddleLeft, false);
            Ui.Label(card, m.Effects.Count > 0 ? "Effects: " + string.Join(", ", m.Effects) : "No effects", 15, Ui.TextMain, TextAnchor.MiddleLeft, false);

            var controls = Ui.Row(card);
            Ui.Button(controls, "Undo last", () =>
            {
                // Undo does nothing on an empty chain apart from the redraw.
                if (_builderChain.Count > 0) _builderChain.RemoveAt(_builderChain.Count - 1);
                Rebuild();
            }, 140, 34, Ui.Neutral, 14);
            Ui.Button(controls, "Clear", () => { _builderChain.Clear(); Rebuild(); }, 100, 34, Ui.Neutral, 14);
            Ui.Spacer(controls);

            var pad = Ui.Card(_content);
            Ui.Label(pad, "Add mixer");
            var mixerItems = RecipeFinder.Mixers()
                .Select(x => ($"{x.Name} ({MoneyManager.FormatAmount(x.Price)})", false,
                    (Action)(() => { if (_builderChain.Count < 16) _builderChain.Add(x); }))).ToList();
            ButtonGrid(pad, mixerItems, 4, 210);
        }

        // ===================== Auto orders ========================

        static string Minutes(int mins)
            => mins >= 60 ? $"{mins / 60} h {mins % 60:00} min" : $"{mins} min";

        /// <summary>
        /// Draws the auto-order list: an empty state with a create button, a warning when auto
        /// orders are switched off globally, then one card per rule grouped under its property
        /// name, with controls that change the rule and save it.
        /// </summary>
        void BuildOrders()
        {
            var rules = AutoOrders.Rules;

            if (rules.Count == 0)
            {
                var empty = Ui.Card(_content);
                Ui.Label(empty, "No auto orders yet. Build one or pick a past delivery, and it repeats " +
                    "by itself every day or when stock runs low.", 16, Ui.TextDim, TextAnchor.MiddleLeft, false);
                var row = Ui.Row(empty);
                Ui.Button(row, "+ New auto order", () => SwitchTab(Tab.NewOrder), 220, 42, Ui.Accent, 16);
                Ui.Spacer(row);
                return;
            }

            // The rules are still listed while the global switch is off; "Turn on" sets the
            // preference and writes the preferences file.
            if (!Mod.EnableAutoOrders.Value)
            {
                var warn = Ui.Row(Ui.Card(_content, new Color(0.35f, 0.16f, 0.16f)));
                Ui.Label(warn, "Auto orders are switched off, so none of these run.", 17, Ui.TextMain, TextAnchor.MiddleLeft, true, 1f);
                Ui.Button(warn, "Turn on", () =>
                {
                    Mod.EnableAutoOrders.Value = true;
                    Mod.Prefs.SaveToFile(false);
                    Rebuild();
                }, 120, 36, Ui.Accent, 16);
            }

            var add = Ui.Row(_content);
            Ui.Label(add, "Checked every in-game hour. Normal Deliveries prices; needs a free loading dock.", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f);
            Ui.Button(add, "+ New auto order", () => SwitchTab(Tab.NewOrder), 220, 40, Ui.Accent, 16);

            string group = null;
            // Rules are sorted by property name, then store, so a new group heading appears each
            // time the property name changes from the previous rule.
            foreach (var r in rules.OrderBy(x => AutoOrders.PropertyName(x.DestinationCode)).ThenBy(x => x.StoreName).ToList())
            {
                string prop = AutoOrders.PropertyName(r.DestinationCode);
                if (prop != group)
                {
                    group = prop;
                    // The badge counts the rules with this rule's destination code.
                    int count = rules.Count(x => x.DestinationCode == r.DestinationCode);
                    var heading = Ui.Row(_content, 8);
                    Ui.Label(heading, prop, 22, Ui.Accent, TextAnchor.MiddleLeft, true, 0f);
                    Ui.Badge(heading, $"{count} order{(count == 1 ? "" : "s")}", Ui.Neutral, 14);
                    Ui.Spacer(heading);
                }
                var card = Ui.Card(_content);

                // Heading row: on/off, store, actions.
                var head = Ui.Row(card);
                Ui.Button(head, r.Enabled ? "ON" : "OFF", () => { r.Enabled = !r.Enabled; AutoOrders.Save(); Rebuild(); },
                    70, 36, r.Enabled ? Ui.Accent : Ui.Neutral, 16);
                // The dock index is stored from zero and shown from one, so index 0 appears as
                // "dock 1".
                Ui.Label(head, $"{r.StoreName}  (dock {r.DockIndex + 1})", 19, flexibleWidth: 1f);
                Ui.Button(head, "Order now", () =>
                {
                    // The outcome text is stored as the rule's last result, saved, and shown as a
                    // toast.
                    AutoOrders.TryFire(r, out var result);
                    r.LastResult = result; AutoOrders.Save();
                    Ui.Toast(result);
                    Rebuild();
                }, 130, 36, null, 16);
                bool editing = _editingOrders.Contains(r);
                Ui.Button(head, editing ? "Done" : "Edit", () =>
                {
                    // Toggles edit mode for this rule: Remove returns false when it is not being
                    // edited, and then it is added.
                    if (!_editingOrders.Remove(r)) _editingOrders.Add(r);
                    Rebuild();
                }, 90, 36, editing ? Ui.Accent : Ui.Neutral, 16);
                bool confirm = _confirmDelete == r;
                Ui.Button(head, confirm ? "Really delete?" : "Delete", () =>
                {
                    // Delete takes two taps: the first marks this rule in _confirmDelete and
                    // redraws, the second removes it; tapping Delete on another rule moves the
                    // mark to that rule.
                    if (!confirm) { _confirmDelete = r; Rebuild(); return; }
                    _confirmDelete = null; _editingOrders.Remove(r);
                    AutoOrders.Rules.Remove(r); AutoOrders.Save(); Rebuild();
                }, confirm ? 150 : 100, 36, confirm ? Ui.Danger : Ui.Neutral, 16);

                OrderChecks(card, r);

                if (editing) OrderEditor(card, r);
                else Ui.Label(card, string.Join(",  ", r.Items.Select(i => $"{i.Qty}× {AutoOrders.ItemName(i.Id)}")), 15, Ui.TextDim, TextAnchor.MiddleLeft, false);

                var when = Ui.Row(card);
                Ui.Label(when, "Repeat", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 64f);
                Ui.Button(when, "Every day", () => { r.Mode = "Daily"; AutoOrders.Save(); Rebuild(); },
                    130, 36, r.Mode == "Daily" ? Ui.Accent : Ui.Neutral, 16);
                Ui.Button(when, "When low", () => { r.Mode = "LowStock"; AutoOrders.Save(); Rebuild(); },
                    130, 36, r.Mode == "LowStock" ? Ui.Accent : Ui.Neutral, 16);

                Ui.Spacer(when, 0.05f);
                // The hour wraps around the clock: stepping down from 0 gives (0 + 23) % 24 = 23,
                // and stepping up from 23 gives 0.
                if (r.Mode == "Daily")
                    Stepper(when, $"at {r.Hour:00}:00", () => r.Hour = (r.Hour + 23) % 24, () => r.Hour = (r.Hour + 1) % 24);
                else
                {
                    Ui.Label(when, "when", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, -1f);
                    Ui.Button(when, AutoOrders.ItemName(r.WatchItemId ?? "") + (r.Items.Count > 1 ? "  ⇄" : ""),
                        () => { int i = r.Items.FindIndex(x => x.Id == r.WatchItemId); r.WatchItemId = r.Items[(i + 1) % r.Items.Count].Id;
                            AutoOrders.Save(); Rebuild(); }, 200, 36, null, 16);
                    Stepper(when, $"below {r.Threshold}", () => r.Threshold = AutoOrders.StepDown(r.Threshold), () => r.Threshold = AutoOrders.StepUp(r.Threshold));
                }
                Ui.Spacer(when);

                if (!string.IsNullOrEmpty(r.LastResult))
                    Ui.Label(card, "Last: " + r.LastResult, 14, Ui.TextDim, TextAnchor.MiddleLeft, false);
            }
        }

        // Why this order is or isn't waiting to fire, read from the same live game states AutoOrders uses.
        void OrderChecks(Transform card, OrderRule r)
        {
            // Two rows of badges are built: the first for the rule's on/off state and any delivery
            // in progress, the second for the trigger condition and whether an order could be
            // placed now.
            var row = Ui.Row(card, 6);
            try
            {
                // The global switch takes precedence, so a rule that is enabled still shows as OFF
                // while auto orders are switched off.
                if (!Mod.EnableAutoOrders.Value) Ui.Badge(row, "Auto orders OFF", Ui.Danger);
                else if (!r.Enabled) Ui.Badge(row, "Paused", Ui.Neutral);
                else Ui.Badge(row, "Active", Ui.Accent);

                var active = AutoOrders.ActiveDelivery(r);
                if (active == null) Ui.Badge(row, "Nothing on the way", Ui.Neutral);
                else if (active.Status == EDeliveryStatus.InTransit)
                    Ui.Badge(row, active.TimeUntilArrival > 0 ? "On the way · " + Minutes(active.TimeUntilArrival) : "Arriving", Ui.Info);
                else if (active.Status == EDeliveryStatus.Waiting) Ui.Badge(row, "Waiting for a free dock", Ui.Warn);
                else if (active.Status == EDeliveryStatus.Arrived) Ui.Badge(row, "At the dock", Ui.Accent);

                row = Ui.Row(card, 6);
                if (r.Mode == "LowStock")
                {
                    var prop = Stock.FindProperty(r.DestinationCode);
                    if (prop == null) Ui.Badge(row, "Property not found", Ui.Danger);
                    else
                    {
                        int stock = Stock.CountItem(prop, r.WatchItemId);
                        Ui.Badge(row, $"Stock {stock} (order below {r.Threshold})",
                            stock < r.Threshold ? Ui.Danger : Ui.Accent);
                    }
                }
                else
                {
                    // A daily rule counts as sent today when its last fired day equals the game's
                    // elapsed day count.
                    int day = NetworkSingleton<TimeManager>.Instance.ElapsedDays;
                    Ui.Badge(row, r.LastFiredDay == day ? "Sent today" : $"Next at {r.Hour:00}:00",
                        r.LastFiredDay == day ? Ui.Accent : Ui.Neutral);
                }
                // CanOrderNow gives back a reason when ordering is not possible and the cost when
                // it is, and one badge shows whichever applies.
                bool canNow = AutoOrders.CanOrderNow(r, out string skip, out float cost);
                Ui.Badge(row, canNow ? "Can order · " + MoneyManager.FormatAmount(cost) : "Can't order: " + skip,
                    canNow ? Ui.Accent : Ui.Warn);
            }
            catch (Exception e) { Ui.Label(row, "Status unavailable: " + e.Message, 13, Ui.TextDim, TextAnchor.MiddleLeft, false); }
        }
    
}

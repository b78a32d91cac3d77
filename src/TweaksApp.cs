/*
 * Builds the phone app's Today, Deals and search views as cards and rows, reading live game state
 * and redrawing everything through Rebuild() after any button or field change. The Today view runs
 * a series of independent checks, and each one that finds something adds a card that links to the
 * relevant tab. The Deals view splits active deals into the player's own (no dealer) and those
 * handled by dealers. It plans packing for the player's own deals, and the resulting plan is
 * stored in _plan. DealCard reads that stored plan per item, so BuildDeals must compute it before
 * the cards are drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;

namespace ScheduleTweaks
{
    public abstract partial class TweaksApp : PhoneApp
    {
        /// <summary>A search box for a long list, blank when the list is short. Returns the trimmed text.</summary>
        string SearchBox(Transform parent, string key, int count, int minCount = 12)
        {
            // Each list keeps its own query under its key in _search, and a missing key counts as
            // an empty query.
            string q = _search.TryGetValue(key, out var s) ? s : "";
            // The box is hidden only when the list is short and no query is active. With 5 items
            // and an empty query nothing is drawn, but with 5 items and the query "ab" the box
            // stays so the query can still be cleared.
            if (count < minCount && q == "") return "";
            var row = Ui.Row(parent, 8);
            // The text is trimmed before it is stored, so the value returned on the next build is
            // already trimmed.
            Ui.TextField(row, q, "Search…", v => { _search[key] = v.Trim(); Rebuild(); }, 300, 34);
            // The Clear button appears only while a query is active, and it resets that list's
            // query to empty.
            if (q != "") Ui.Button(row, "Clear", () => { _search[key] = ""; Rebuild(); }, 90, 34, Ui.Neutral, 14);
            Ui.Spacer(row);
            return q;
        }

        /// <summary>
        /// An empty query matches everything; otherwise this is a case-insensitive substring test
        /// against any non-null field, so "ann" matches "Joanne".
        /// </summary>
        static bool Match(string q, params string[] fields) =>
            q == "" || fields.Any(f => f != null && f.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

        // ---------------- Today ----------------

        void BuildToday()
        {
            // Counts the cards added, so the quiet message at the end appears only when no check
            // produced anything.
            int lines = 0;
            // Draws one card with a headline, an optional action button and an optional dim detail
            // line, then bumps the card count.
            void Note(Color c, string headline, string detail, Tab jump, string button = null, Action act = null)
            {
                var card = Ui.Card(_content, c);
                var row = Ui.Row(card, 10);
                Ui.Label(row, headline, 20);
                if (button != null) Ui.Button(row, button, act, 150, 36, c, 15);
                if (!string.IsNullOrEmpty(detail)) Ui.Label(card, detail, 15, Ui.TextDim);
                lines++;
            }

            // A deal with no dealer is the player's own to deliver.
            var active = Deals.Active();
            var mine = active.Where(d => d.Dealer == null).ToList();

            if (RemoteDeals.On)
            {
                // This card appears only while remote completion is enabled and at least one deal
                // is ready.
                int ready = RemoteDeals.ReadyCount();
                if (ready > 0)
                    Note(Ui.Accent, $"{ready} deal{(ready == 1 ? "" : "s")} ready to complete",
                        "Customers are waiting at their spot and the product is there.",
                        Tab.Deals, "Complete all", () => RemoteDeals.CompleteAll());
            }

            // Already-expired deals (zero or fewer minutes left) are left out, and at most four
            // names are listed. The plain count-and-total card is used only when nothing is that
            // urgent.
            var soon = mine.Where(d => d.MinsUntilExpiry > 0 && d.MinsUntilExpiry <= 120).ToList();
            if (soon.Count > 0)
                Note(Ui.Danger, $"{soon.Count} deal{(soon.Count == 1 ? "" : "s")} expire within 2 hours",
                    string.Join(",  ", soon.Take(4).Select(d => d.Customer + " (" + Minutes(d.MinsUntilExpiry) + ")")),
                    Tab.Deals);
            else if (mine.Count > 0)
                Note(Ui.Info, $"{mine.Count} deal{(mine.Count == 1 ? "" : "s")} to deliver",
                    "Worth " + MoneyManager.FormatAmount(mine.Sum(d => d.Payment), false, false) + ".", Tab.Deals);

            var dealers = Dealers.Recruited();
            // The "Collect all" button is offered only when the RemoteDealers setting is on;
            // otherwise the card just links to the Dealers tab.
            float held = dealers.Sum(d => d.Cash);
            if (held > 0) Note(Ui.Accent, MoneyManager.FormatAmount(held, false, false) + " to collect from dealers", null,
                Tab.Dealers, Mod.RemoteDealers.Value ? "Collect all" : null, Mod.RemoteDealers.Value ? (Action)(() => Dealers.CollectAll(silent: true)) : null);

            // Dealers short of product for their own deals.
            var shortDealers = new List<string>();
            foreach (var d in dealers)
            {
                // Deals are tied to a dealer by comparing the dealer name string.
                var mineFor = active.Where(x => x.Dealer == d.Name);
                var need = new Dictionary<string, int>();
                // Adds up the units required per product id across this dealer's deals; for
                // example, two deals for 3 and 5 of the same product need 8.
                foreach (var dl in mineFor) foreach (var it in dl.Items) need[it.ProductId] = (need.TryGetValue(it.ProductId, out var a) ? a : 0) + it.Count;
                // A dealer is short if any product's need exceeds the total units they hold under
                // that id. Needing 8 while holding 6 flags them; quality is not compared.
                if (need.Any(kv => kv.Value > d.Product.Where(p => p.Id == kv.Key).Sum(p => p.Units))) shortDealers.Add(d.Name);
            }
            if (shortDealers.Count > 0)
                Note(Ui.Danger, $"{shortDealers.Count} dealer{(shortDealers.Count == 1 ? " is" : "s are")} short of product",
                    string.Join(", ", shortDealers), Tab.Dealers);

            // Unpaid workers: only the host can pay.
            if (Net.IsHost)
            {
                // Each worker not yet paid today counts, and their daily wages are summed for the
                // "due" figure.
                var unpaid = Staff.All().Where(e => !e.PaidForToday).ToList();
                if (unpaid.Count > 0)
                    Note(Ui.Warn, $"{unpaid.Count} unpaid worker{(unpaid.Count == 1 ? "" : "s")}  ·  " + MoneyManager.FormatAmount(unpaid.Sum(e => e.DailyWage), false, false) + " due",
                        (Mod.AutoPayEmployees.Value ? "Auto-pay is on and pays them within the hour." : "Unpaid workers stop working tomorrow."),
                        Tab.Staff, "Pay all", () => Staff.PayAllUnpaid());
            }

            // Laundering headroom.
            var laundering = Launder.Owned();
            if (laundering.Count > 0)
            {
                // Free capacity is summed across all owned laundering businesses.
                float free = laundering.Sum(l => l.Free);
                float keep = Mod.AutoLaunderKeep.Value;
                // Both free capacity and spare cash must clear the minimum, with cash going beyond
                // the kept reserve. With a reserve of 500 and a minimum of 100, cash of 650 shows
                // the card but 600 does not.
                if (free >= Launder.MinAmount() && Launder.Cash() > keep + Launder.MinAmount())
                    Note(Ui.Teal, MoneyManager.FormatAmount(free, false, false) + " laundering capacity free",
                        "You carry " + MoneyManager.FormatAmount(Launder.Cash(), false, false) + ".",
                        Tab.Laundering, Mod.RemoteLaunder.Value ? "Launder all cash" : null,
                        Mod.RemoteLaunder.Value ? (Action)(() => { int c = Launder.FillAll(Mod.AutoLaunderKeep.Value, "Launder all"); Ui.Toast(c > 0 ? "Laundering " + MoneyManager.FormatAmount(c, false, false) : "Nothing to launder"); }) : null);
            }

            // Automatic orders.
            if (Mod.EnableAutoOrders.Value && AutoOrders.Rules.Count > 0)
            {
                // SafeLow makes a rule whose low-stock check throws simply go unlisted instead of
                // breaking the view.
                var low = AutoOrders.Rules.Where(r => r.Enabled && r.Mode == "LowStock" && SafeLow(r)).ToList();
                if (low.Count > 0)
                    Note(Ui.Warn, $"{low.Count} watched item{(low.Count == 1 ? " is" : "s are")} low",
                        string.Join(",  ", low.Select(r => AutoOrders.ItemName(r.WatchItemId) + " at " + AutoOrders.PropertyName(r.DestinationCode))),
                        Tab.Orders);

                // A null result counts as empty, so only rules whose last result begins with
                // "skipped" are listed.
                var skipped = AutoOrders.Rules.Where(r => r.Enabled && (r.LastResult ?? "").StartsWith("skipped")).ToList();
                // The reason shown is the result text with its first nine characters dropped.
                if (skipped.Count > 0)
                    Note(Ui.Danger, $"{skipped.Count} auto order{(skipped.Count == 1 ? "" : "s")} couldn't run",
                        string.Join(",  ", skipped.Select(r => r.StoreName + ": " + r.LastResult.Substring(9))),
                        Tab.Orders);
            }

            // Deliveries.
            if (NetworkSingleton<DeliveryManager>.InstanceExists)
            {
                // The deliveries are copied to an array before filtering, and null and completed
                // deliveries are discarded.
                var open = NetworkSingleton<DeliveryManager>.Instance.Deliveries.ToArray()
                    .Where(d => d != null && d.Status != EDeliveryStatus.Completed).ToList();
                int blocked = open.Count(d => d.Status == EDeliveryStatus.Waiting);
                int arrived = open.Count(d => d.Status == EDeliveryStatus.Arrived);
                // Deliveries waiting for a dock take priority; the "on the way" card, with its
                // count of arrivals at the dock, shows only when none are waiting.
                if (blocked > 0)
                    Note(Ui.Warn, $"{blocked} deliver{(blocked == 1 ? "y is" : "ies are")} waiting for a free loading dock",
                        "Empty the dock so the van can park.", Tab.Deliveries);
                else if (open.Count > 0)
                    Note(Ui.Info, $"{open.Count} deliver{(open.Count == 1 ? "y" : "ies")} on the way"
                        + (arrived > 0 ? $", {arrived} at the dock" : ""), null, Tab.Deliveries);
            }

            // Shown only when none of the checks above added a card.
            if (lines == 0) Empty("All quiet. Nothing needs you right now.");
        }

        /// <summary>
        /// Any exception from the low-stock check is treated as "not low".
        /// </summary>
        static bool SafeLow(OrderRule r) { try { return AutoOrders.IsLow(r); } catch { return false; } }

        // ---------------- Deals ----------------

        void BuildDeals()
        {
            var active = Deals.Active();
            var mine = active.Where(d => d.Dealer == null).ToList();
            var theirs = active.Where(d => d.Dealer != null).ToList();

            var head = Ui.Card(_content);
            var row = Ui.Row(head, 10);
            Ui.Label(row, mine.Count == 0 ? "No deals waiting for you." : $"{mine.Count} deal{(mine.Count == 1 ? "" : "s")} to deliver",
                22, null, TextAnchor.MiddleLeft, true);
            // The total payment of the player's own deals sits on the right of the headline.
            if (mine.Count > 0) Ui.Label(row, MoneyManager.FormatAmount(mine.Sum(d => d.Payment), false, false),
                22, Ui.Accent, TextAnchor.MiddleRight, true, 0, 160);
            if (RemoteDeals.On)
            {
                int ready = RemoteDeals.ReadyCount();
                // This button completes every ready deal, then redraws so the finished deals drop
                // out.
                if (ready > 0)
                    Ui.Button(row, $"Complete all ({ready})", () => { RemoteDeals.CompleteAll(); Rebuild(); }, 190, 38, Ui.Accent, 15);
            }

            if (mine.Count > 0)
            {
                string mode = Mod.PlanMode.Value;
                // Any mode other than "Manual" or "Stock" is described as unlimited stock.
                string how = mode == "Manual" ? "counts typed in" : mode == "Stock" ? "counting my stock" : "unlimited stock";
                var packing = Ui.Row(head, 10);
                Ui.Label(packing, "Packing with " + string.Join(", ", Packing.Types().Where(Packing.IsEnabled).Select(t => t.Name))
                    + "  ·  " + (Mod.OverpackMax.Value == 0 ? "no rounding up" : "round up ≤" + Mod.OverpackMax.Value)
                    + "  ·  " + how, 14, Ui.TextDim);
                // Flips _planOpen and redraws, which shows or hides the option rows below.
                Ui.Button(packing, _planOpen ? "Hide options" : "Options", () => { _planOpen = !_planOpen; Rebuild(); }, 140, 34,
                    _planOpen ? Ui.Accent : Ui.Neutral, 14);

                if (_planOpen)
                {
                    var sizes = Ui.Row(head, 10);
                    Ui.Label(sizes, "Pack with:", 16, Ui.TextDim, TextAnchor.MiddleLeft, false, 0, 100);
                    foreach (var t in Packing.Types())
                    {
                        // One toggle per package type, highlighted while that type is enabled for
                        // packing.
                        Ui.Button(sizes, $"{t.Name} ({t.Size})", () => { Packing.Toggle(t); Rebuild(); }, 140, 34,
                            Packing.IsEnabled(t) ? Ui.Accent : Ui.Neutral, 14);
                    }
                    Ui.Spacer(sizes);

                    var over = Ui.Row(head, 10);
                    Ui.Label(over, "Round up:", 16, Ui.TextDim, TextAnchor.MiddleLeft, false, 0, 100);
                    // Round-up is kept between 0 and 10. Each change is saved to the preferences
                    // file before the redraw.
                    Ui.Button(over, "−", () => { Mod.OverpackMax.Value = Math.Max(0, Mod.OverpackMax.Value - 1); Mod.Prefs.SaveToFile(false); Rebuild(); }, 40, 34, null, 16);
                    Ui.Label(over, Mod.OverpackMax.Value == 0 ? "off" : $"up to {Mod.OverpackMax.Value} extra", 15, Ui.Accent, TextAnchor.MiddleCenter, true, 0, 110);
                    Ui.Button(over, "+", () => { Mod.OverpackMax.Value = Math.Min(10, Mod.OverpackMax.Value + 1); Mod.Prefs.SaveToFile(false); Rebuild(); }, 40, 34, null, 16);
                    Ui.Label(over, "use a bigger package if it gives away at most this many units (4 → 1 jar, 19 → 1 brick). Out of the smaller ones, it rounds up anyway.", 13, Ui.TextDim, TextAnchor.MiddleLeft, false);

                    var source = Ui.Row(head, 10);
                    Ui.Label(source, "I have:", 16, Ui.TextDim, TextAnchor.MiddleLeft, false, 0, 100);
                    // Each pair is the stored mode value and its button label.
                    foreach (var (m, label) in new (string, string)[] { ("Manual", "Typed in"), ("Stock", "From my stock"), ("Unlimited", "Unlimited") })
                    {
                        Ui.Button(source, label, () => { Mod.PlanMode.Value = m; Mod.Prefs.SaveToFile(false); Rebuild(); }, 150, 34,
                            mode == m ? Ui.Accent : Ui.Neutral, 14);
                    }
                    if (mode == "Manual")
                        Ui.Button(source, "Copy from stock", () => { ManualStock.SetAll(DealPlanner.CountPacked()); Rebuild(); }, 160, 34, Ui.Neutral, 14);
                    Ui.Spacer(source);
                }

                // Stock is typed-in counts, counted packed product, or null for unlimited. Null
                // also makes the descriptions below skip stock-based wording.
                var stock = mode == "Manual" ? ManualStock.AsDictionary()
                    : mode == "Stock" ? DealPlanner.CountPacked() : null;

                // Stored in the field because each DealCard later looks up its items' allocation
                // here; this must run before the card loop below.
                _plan = DealPlanner.Plan(mine, stock);

                Ui.Label(head, "Bring", 18);
                foreach (var p in _plan.totals)
                {
                    var r = Ui.Row(head);
                    Ui.Label(r, $"{p.Name}  ({p.Units} units)", 17, null, TextAnchor.MiddleLeft, false, 0, 260);
                    // Lines with a shortfall are drawn in the warning colour.
                    Ui.Label(r, DealPlanner.Describe(p.Bring.Values, p.Short, stock != null), 17, p.Short > 0 ? Ui.Warn : Ui.Accent, TextAnchor.MiddleLeft, true);
                    if (p.Lost > 0)
                        Ui.Label(head, $"      rounding up to bigger packages gives away {p.Lost} extra unit{(p.Lost == 1 ? "" : "s")}",
                            14, Ui.TextDim, TextAnchor.MiddleLeft, false);

                    if (mode == "Manual")
                    {
                        var own = Ui.Row(head);
                        Ui.Label(own, "      I have", 14, Ui.TextDim, TextAnchor.MiddleLeft, false, 0, 110);
                        foreach (var size in Packing.Types())
                        {
                            Ui.Label(own, size.Name, 14, Ui.TextDim, TextAnchor.MiddleRight, false, 0, 60);
                            // Editing a count saves it and redraws, so the plan is recomputed with
                            // the new stock.
                            Ui.NumberField(own, ManualStock.Get(p.Id, size.Id), v => { ManualStock.Set(p.Id, size.Id, v); Rebuild(); }, 70, 32);
                        }
                        Ui.Spacer(own);
                    }
                    else if (mode == "Stock")
                    {
                        Ui.Label(head, "      you have: " + (p.Have.Count == 0 ? "none packed" : DealPlanner.Describe(p.Have.Values, 0, true)),
                            14, Ui.TextDim, TextAnchor.MiddleLeft, false);
                    }
                }
                if (mode == "Manual") Ui.Label(head, "Type how many packages of each you have; press Enter or click away to update.", 13, Ui.TextDim, TextAnchor.MiddleLeft, false);
                else if (mode == "Stock") Ui.Label(head, "Counts packed product in your pockets and on shelves at your properties. Quality is not checked.", 13, Ui.TextDim, TextAnchor.MiddleLeft, false);
            }
            else _plan = default;

            // The player's own deals come first; dealer-handled ones follow under their own label.
            foreach (var d in mine) DealCard(d);

            if (theirs.Count > 0)
            {
                Ui.Label(_content, $"Handled by your dealers ({theirs.Count})", 18, Ui.TextDim);
                foreach (var d in theirs) DealCard(d);
            }
        }

        void DealCard(DealInfo d)
        {
            // Unlike the Today filter, deals with zero or negative minutes left also count as
            // urgent here.
            bool urgent = d.MinsUntilExpiry < 120;
            var card = Ui.Card(_content);
            var row = Ui.Row(card, 10);
            Ui.Label(row, d.Customer, 20);
            Ui.Label(row, MoneyManager.FormatAmount(d.Payment, false, false), 19, Ui.Accent, TextAnchor.MiddleRight, true, 0, 120);
            if (d.Dealer == null)
            {
                // Tracking can be toggled only on the player's own deals; each click flips the
                // contract's tracked state and redraws.
                Ui.Button(row, d.Tracked ? "Tracked" : "Track", () => { d.Contract.SetIsTracked(!d.Contract.IsTracked); Rebuild(); }, 110, 36, d.Tracked ? Ui.Accent : Ui.Neutral, 15);
            }

            for (int k = 0; k < d.Items.Count; k++)
            {
                var it = d.Items[k];
                var r = Ui.Row(card);
                Ui.Label(r, $"{it.Count}× {it.Name} ({it.MinQuality}+)", 17, null, TextAnchor.MiddleLeft, false, 0, 300);
                // Allocations are keyed by the deal and the item's index in it, and only the
                // player's own deals are looked up.
                if (d.Dealer == null && _plan.alloc != null && _plan.alloc.TryGetValue((d, k), out var a))
                    Ui.Label(r, "→ " + DealPlanner.Describe(a.Packs, a.Short, Mod.PlanMode.Value != "Unlimited")
                        + (a.Lost > 0 ? $"  ({a.Lost} extra)" : ""), 16, a.Short > 0 ? Ui.Warn : Ui.TextDim, TextAnchor.MiddleLeft, false);
            }

            var where = Ui.Row(card);
            // A missing location shows as "?", and the time window is added only when WindowEnd is
            // positive.
            Ui.Label(where, (d.Location ?? "?") + (d.WindowEnd > 0 ? "   ·   " + Deals.Time(d.WindowStart) + " – " + Deals.Time(d.WindowEnd) : ""),
                15, Ui.TextDim, TextAnchor.MiddleLeft, false);
            if (!string.IsNullOrEmpty(d.ExpiryText))
                Ui.Label(where, d.ExpiryText, 15, urgent ? Ui.Warn : Ui.TextDim, TextAnchor.MiddleRight, urgent, 0, 180);

            // Dealer-handled cards stop here with a dealer line and no completion controls.
            if (d.Dealer != null)
            {
                Ui.Label(card, "Dealer: " + d.Dealer, 14, Ui.TextDim, TextAnchor.MiddleLeft, false);
                return;
            }

            // Explain why a card has no Complete button, so you know whether it's you or the world.
            if (RemoteDeals.On)
            {
                // A null blocker means the deal can be completed now; otherwise the reason is
                // shown in place of the button.
                var why = RemoteDeals.Blocker(d.Contract, out _);
                var complete = Ui.Row(card);
                // The shelves are mentioned only when the RemoteDealsFromStorage setting is on.
                Ui.Label(complete, why == null ? "Waiting at the spot. Hands over the best quality from your pockets"
                    + (Mod.RemoteDealsFromStorage.Value ? " or property shelves." : ".") : why,
                    14, why == null ? Ui.Accent : Ui.TextDim, TextAnchor.MiddleLeft, false);
                if (why == null)
                    Ui.Button(complete, "Complete", () => { RemoteDeals.Complete(d.Contract); Rebuild(); }, 130, 36, Ui.Accent, 15);
            }
        }
    }
}

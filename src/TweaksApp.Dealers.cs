/*
 * Builds the dealers page of the phone app. For each recruited dealer it adds up the product units
 * promised by running, non-cancelled deals and compares them with what the dealer carries. It then
 * draws a summary card and one card per dealer. Buttons call into Dealers to collect cash,
 * restock, and assign or remove customers, and each follows with Rebuild to redraw the page.
 * Fields kept between rebuilds hold which dealer cards are expanded, the chosen source property,
 * the customer awaiting a removal confirmation and the area filter. Mod.RemoteDealers and
 * Mod.RemoteDealerCustomers gate the remote actions.
 */
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Stations;

namespace ScheduleTweaks;

/// <summary>
/// What each dealer still needs, what assigning customers by area would do,
/// and the handoff step that putting real stock in their hands allows.
/// </summary>
public abstract partial class TweaksApp : PhoneApp
{
    void BuildDealers()
    {
        var all = Dealers.Recruited();
        // With no recruited dealers the page shows only this message and none of the cards below
        // are built.
        if (all.Count == 0) { Empty("You haven't recruited any dealers yet."); return; }
        // Cancelled deals are dropped here, so they add nothing to any dealer's needed units,
        // counts or deal lists further down.
        var deals = Deals.Active().Where(d => !d.Cancelled).ToList();

        // units a dealer still needs, per item, summed over their running deals
        var stock = new Dictionary<string, List<(string id, string name, int have, int need)>>();
        // This is the total shortfall across all dealers, shown in the summary badge.
        int missingUnits = 0;
        foreach (var dealer in all)
        {
            var needed = new Dictionary<string, (string name, int have, int need)>();
            // Carried products are seeded first with a need of 0, so stock that no deal asks for
            // still shows up as a "spare" row.
            foreach (var (id, name, have) in dealer.Product) needed[id] = (name, have, 0);
            foreach (var d in deals.Where(d => d.Dealer == dealer.Name))
                foreach (var it in d.Items)
                {
                    // An item a deal asks for but the dealer does not carry starts at have 0,
                    // named from the deal item.
                    var cur = needed.TryGetValue(it.ProductId, out var c) ? c : (it.Name, 0, 0);
                    // For example, a dealer carrying 3 of an item with two deals wanting 2 and 4
                    // ends at have 3 and need 6.
                    needed[it.ProductId] = (cur.Item1, cur.Item2, cur.Item3 + it.Count);
                }
            // Rows with the largest need come first, and ties go to larger stock.
            var rows = needed.Select(kv => (kv.Key, kv.Value.name, kv.Value.have, kv.Value.need))
                             .OrderByDescending(r => r.need).ThenByDescending(r => r.have).ToList();
            stock[dealer.Name] = rows;
            // Clamping at zero stops a surplus of one item from hiding a shortage of another. Rows
            // of (5 have, 2 need) and (1 have, 4 need) add 0 + 3 = 3, not 0.
            missingUnits += rows.Sum(r => System.Math.Max(0, r.need - r.have));
        }

        float payout = all.Sum(d => d.Cash);
        var bar = Ui.Card(_content);
        var summary = Ui.Row(bar, 8f, 0);
        Ui.Badge(summary, $"{all.Count} dealer{(all.Count == 1 ? "" : "s")}", Ui.Neutral, 16);
        Ui.Badge(summary, $"{deals.Count} deal{(deals.Count == 1 ? "" : "s")} running", Ui.Info, 16);
        Ui.Badge(summary, MoneyManager.FormatAmount(payout, false, false) + " to collect", payout > 0 ? Ui.Accent : Ui.Neutral, 16);
        Ui.Badge(summary,
                 missingUnits <= 0 ? "All deals covered" : $"{missingUnits} units missing",
                 missingUnits <= 0 ? Ui.Accent : Ui.Danger, 16);

        // This lists dealers carrying no product items at all, whatever their deals need.
        var unstocked = all.Where(d => d.Product.Count == 0).Select(d => d.Name).ToList();
        if (unstocked.Count > 0)
            Ui.Label(bar, "Restock: " + string.Join(", ", unstocked),
                     15, Ui.Danger, TextAnchor.MiddleLeft, true, 1f, -1f);

        Ui.Label(bar, "Units: a baggie is 1, a jar 5, a brick 20. \"Needed\" is what their running deals promise.",
                 13, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
        if (!Mod.RemoteDealers.Value)
        {
            var leadRow = Ui.Row(bar, 10f, 0);
            Ui.Label(leadRow,
                     "Collect cash and hand out product from here: \"Manage dealers from the phone\" is off.",
                     14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            Ui.Button(leadRow, "Turn on", () => { Mod.RemoteDealers.Value = true; Mod.Prefs.SaveToFile(false); Rebuild(); }, 120f, 34f, Ui.Accent, 14);
        }

        if (Mod.RemoteDealerCustomers.Value)
        {
            // Called with true here only to get the counts for the label. The button below calls
            // it without the argument and then rebuilds.
            var (potential, unplaced) = Dealers.AssignByArea(true);
            var row = Ui.Row(bar, 8f, 0);
            Ui.Button(row, "Assign customers by area", () => { Dealers.AssignByArea(); Rebuild(); }, 260f, 38f,
                      potential > 0 ? Ui.Accent : Ui.Neutral, 16);
            // The second result counts unplaced customers by region; those regions are listed.
            string skipped = unplaced.Count == 0 ? ""
                : "  ·  no room or no dealer for " + string.Join(", ", unplaced.Select(kv => kv.Key));
            Ui.Label(row, (potential > 0 ? $"{potential} unassigned customer{(potential == 1 ? "" : "s")} can go to a dealer in their area" : "Nothing to assign") + skipped,
                     14, potential > 0 ? Ui.TextMain : Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
        }

        var controls = Ui.Row(bar, 8f, 0);
        // The bulk collect button appears only with remote management on and some cash waiting
        // across all dealers.
        if (Mod.RemoteDealers.Value && payout > 0)
            Ui.Button(controls, "Collect all cash", () => { Dealers.CollectAll(); Rebuild(); }, 200f, 34f, Ui.Accent, 16);
        Ui.Button(controls, "Expand all", () => { foreach (var d in all) _dealerOpen[d.Name] = true;  Rebuild(); }, 140f, 34f, null, 16);
        Ui.Button(controls, "Collapse all", () => { foreach (var d in all) _dealerOpen[d.Name] = false; Rebuild(); }, 140f, 34f, null, 16);

        // Dealers who still have work to do first.
        foreach (var d in all.OrderByDescending(d => stock[d.Name].Sum(r => r.need)).ThenBy(d => d.Name))
        {
            var rows = stock[d.Name];
            var running = deals.Where(x => x.Dealer == d.Name).ToList();
            int onHand  = rows.Sum(r => r.have);
            int unmet   = rows.Sum(r => r.need);
            // unmet is the raw promised total, while shortBy counts only units not covered by
            // stock on hand.
            int shortBy = rows.Sum(r => System.Math.Max(0, r.need - r.have));

            Color status; string statusText;
            // Checks run in order, so a shortage outranks everything else. A dealer with no stock
            // and no deals shows NO PRODUCT, not WAITING FOR DEALS.
            if (shortBy > 0)       { status = Ui.Danger;  statusText = $"{shortBy} MISSING"; }
            else if (onHand == 0)  { status = Ui.Warn;    statusText = "NO PRODUCT"; }
            else if (running.Count == 0) { status = Ui.Neutral; statusText = "WAITING FOR DEALS"; }
            else                   { status = Ui.Accent;  statusText = "STOCKED"; }

            // A card the user has never toggled starts open only when its dealer is short of
            // stock.
            bool open = _dealerOpen.TryGetValue(d.Name, out var o) ? o : shortBy > 0;
            var card = Ui.Card(_content);
            var head = Ui.Row(card, 8f, 0);
            // The lambda captures the open state at build time and stores its inverse, so each tap
            // flips the card and redraws.
            Ui.Button(head, open ? "Hide" : "Show", () => { _dealerOpen[d.Name] = !open; Rebuild(); }, 70f, 32f, null, 14);
            Ui.Label(head, d.Name, 20, null, TextAnchor.MiddleLeft, true, 0f, -1f);
            // Empty region or home parts are skipped, so no stray separator appears.
            string where = string.Join("  ·  ", new[] { d.Region, d.Home }.Where(s => !string.IsNullOrEmpty(s)));
            Ui.Label(head, where, 14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            Ui.Badge(head, statusText, status, 14);
            Ui.Badge(head, MoneyManager.FormatAmount(d.Cash, false, false), d.Cash > 0 ? Ui.Accent : Ui.Neutral, 14);
            if (Mod.RemoteDealers.Value && d.Cash > 0)
            {
                Ui.Button(head, "Collect", () => { Dealers.Collect(d.Dealer); Rebuild(); }, 100f, 32f, Ui.Accent, 14);
            }

            var stats = Ui.Row(card, 10f, 0);
            // A MaxCustomers of 0 or less is shown without a cap and without a progress bar, which
            // also keeps the division below away from zero.
            Ui.Label(stats, d.MaxCustomers > 0 ? $"Customers {d.Customers.Count}/{d.MaxCustomers}" : $"Customers {d.Customers.Count}",
                     15, Ui.TextMain, TextAnchor.MiddleLeft, false, 0f, 150f);
            if (d.MaxCustomers > 0)
                Ui.ProgressBar(stats, (float)d.Customers.Count / d.MaxCustomers, Ui.Info, 200f, 12f);
            Ui.Label(stats, $"{onHand} units on hand" + (unmet > 0 ? $"  ·  {unmet} needed" : ""),
                     15, shortBy > 0 ? Ui.Danger : Ui.TextDim, TextAnchor.MiddleRight, false, 1f, -1f);
            if (shortBy > 0 && Mod.RemoteDealers.Value) RestockButton(card, d, rows);

            // A collapsed card shows only the items that fall short, then moves on to the next
            // dealer.
            if (!open)
            {
                var missing = rows.Where(r => r.have < r.need).Select(r => $"{r.name} {r.have}/{r.need}").ToList();
                if (missing.Count > 0)
                    Ui.Label(card, "Missing: " + string.Join(",  ", missing), 14, Ui.Danger,
                             TextAnchor.MiddleLeft, true, 1f, -1f);
                continue;
            }

            if (rows.Count == 0) Ui.Label(card, "No product. Give them some to sell.", 15, Ui.Warn, TextAnchor.MiddleLeft, true, 1f, -1f);
            foreach (var (id, item, have, need) in rows)
            {
                var line = Ui.Row(card, 10f, 8);
                Ui.Label(line, item, 16, null, TextAnchor.MiddleLeft, false, 1f, -1f);

                Color col; string detail; float pct;
                // Worked cases: have 7, need 5 gives "+2 spare" and a full bar; have 2, need 5
                // gives "3 missing" and a bar at 0.4; need 0 always reads "spare".
                if (need == 0) { col = Ui.Info;   detail = "spare"; pct = 1f; }
                else if (have >= need) { col = Ui.Accent; detail = have == need ? "exactly enough" : $"+{have - need} spare"; pct = 1f; }
                else { col = Ui.Danger; detail = $"{need - have} missing"; pct = (float)have / need; }
                Ui.ProgressBar(line, pct, col, 160f, 12f);
                Ui.Label(line, need > 0 ? $"{have} / {need}" : $"{have}", 16, Ui.TextMain, TextAnchor.MiddleRight, true, 0f, 90f);
                // Spare rows use dim text, and only shortage rows are drawn bold.
                Ui.Label(line, detail, 15, col == Ui.Info ? Ui.TextDim : col, TextAnchor.MiddleRight,
                         col == Ui.Danger, 0f, 140f);
            }

            if (d.OtherItems > 0)
                Ui.Label(card, $"Plus {d.OtherItems} other item{(d.OtherItems == 1 ? "" : "s")} (not product).",
                         13, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);

            // What they are meant to be doing with it.
            if (running.Count > 0)
                Ui.Label(card, "Running deals", 14, Ui.TextDim, TextAnchor.MiddleLeft, true, 1f, -1f);
            foreach (var x in running)
            {
                var row = Ui.Row(card, 10f, 8);
                Ui.Label(row, x.Customer, 15, null, TextAnchor.MiddleLeft, true, 0f, 150f);
                Ui.Label(row, string.Join(", ", x.Items.Select(it => it.Name)), 15, null, TextAnchor.MiddleLeft, false, 1f, -1f);
                // A missing location shows as "?", and the time window is added only when
                // WindowEnd is positive.
                Ui.Label(row, (x.Location ?? "?") + (x.WindowEnd > 0 ? $"  {Deals.Time(x.WindowStart)}–{Deals.Time(x.WindowEnd)}" : ""),
                         14, Ui.TextDim, TextAnchor.MiddleRight, false, 0f, 260f);
            }

            // With customer management on, the editable list replaces the plain comma-separated
            // names.
            if (Mod.RemoteDealerCustomers.Value) DealerCustomers(card, d);
            else Ui.Label(card, "Customers: " + (d.Customers.Count == 0 ? "none assigned" : string.Join(",  ", d.Customers)),
                          13, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            if (Mod.RemoteDealers.Value) GiveProduct(card, d);
        }
    }

    /// <summary>
    /// Moves whatever the dealer needs out of a chosen stash, so it is a single
    /// step rather than leaving the room, finding the stash and typing quantities.
    /// </summary>
    void RestockButton(Transform card, DealerInfo d, List<(string id, string name, int have, int need)> rows)
    {
        var from = Stock.OwnedProperties();
        if (from.Count == 0) return;
        // The stored index is reset to the first property when the list has shrunk below it.
        if (_giveFrom >= from.Count) _giveFrom = 0;
        var src = from[_giveFrom];

        // The ids are unique because the rows came from a dictionary keyed by id. The amounts are
        // fixed when the card is built and captured by the button.
        var missing = rows.Where(r => r.need > r.have).ToDictionary(r => r.id, r => r.need - r.have);
        var row = Ui.Row(card, 8f, 0);
        var dealer = d.Dealer;
        Ui.Button(row, "Restock missing", () =>
        {
            // The toast reports the units moved. The shortfall text is appended as a note when
            // something moved, and becomes the error message when nothing moved.
            int moved = Dealers.Restock(dealer, src, missing, out var shortfall);
            Ui.Toast(moved > 0
                ? $"Gave {d.Name} {moved} units from {src.PropertyName}" + (shortfall != null ? $" ({shortfall})" : "")
                : "Couldn't restock: " + shortfall);
            Rebuild();
        }, 180f, 34f, Ui.Danger, 14);
        Ui.Label(row, $"from {src.PropertyName} (change below under \"Give product from\")",
                 14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
    }

    /// <summary>
    /// Who they sell to: remove assigned customers or assign free ones.
    /// </summary>
    void DealerCustomers(Transform card, DealerInfo d)
    {
        var dealer = d.Dealer;
        var mine = Dealers.Assigned(dealer);
        Ui.Label(card, $"Customers ({mine.Count}/{d.MaxCustomers})  ·  tap a name to remove",
                 14, Ui.TextDim, TextAnchor.MiddleLeft, true, 1f, -1f);

        if (mine.Count == 0) Ui.Label(card, "None assigned.", 14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
        // Customers still pending get no removal button. Removal takes two taps: the first arms
        // the confirmation for that customer and the second removes them.
        ButtonGrid(card, mine.Where(c => !Dealers.IsPending(c)).Select(c =>
        (
            _confirmCust == c.NPC.ID ? $"Remove {c.NPC.FirstName}?" : "− " + c.NPC.FullName,
            _confirmCust == c.NPC.ID,
            new System.Action(() =>
            {
                // Tapping a different customer moves the armed confirmation to them instead of
                // removing anyone.
                if (_confirmCust != c.NPC.ID) { _confirmCust = c.NPC.ID; return; }
                _confirmCust = null;
                Dealers.RemoveCustomer(dealer, c);
                Ui.Toast("Removed " + c.NPC.FullName + " from " + d.Name);
            })
        )).ToList(), 4, 210f);

        // Capacity counts customers still on the way too.
        int have = mine.Count + Dealers.PendingAdds(dealer);
        var unassigned = Dealers.Unassigned(dealer, _custAllAreas);
        // The search box is keyed per dealer. Its filter matches against the customer's full name
        // and region text.
        var cf = SearchBox(card, "cust:" + d.Name, unassigned.Count, 16);
        unassigned = unassigned.Where(c => Match(cf, new[] { c.NPC.FullName, c.NPC.Region.ToString() })).ToList();

        var addRow = Ui.Row(card, 10f, 0);
        Ui.Label(addRow,
                 have >= d.MaxCustomers ? "Dealer is full" : "Add customer  ·  tap a name to assign",
                 14, Ui.TextDim, TextAnchor.MiddleLeft, true, 1f, -1f);
        Ui.Button(addRow, _custAllAreas ? "All areas" : "Same area",
                  () => { _custAllAreas = !_custAllAreas; Rebuild(); }, 130f, 30f, _custAllAreas ? Ui.Purple : Ui.Neutral, 14);

        // A full dealer keeps the header and the area toggle but gets no list of customers to add.
        if (have >= d.MaxCustomers) return;

        if (unassigned.Count == 0)
        {
            Ui.Label(card, _custAllAreas ? "Every unlocked customer already has a dealer."
                                         : "No free customers in this area. Try All areas.",
                     14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            return;
        }

        ButtonGrid(card, unassigned.Select(c =>
        (
            "+ " + c.NPC.FullName + (c.NPC.Region != dealer.Region ? $" ({c.NPC.Region})" : ""),
            false,
            new System.Action(() => { Dealers.AddCustomer(dealer, c); Ui.Toast("Assigned " + c.NPC.FullName + " to " + d.Name); })
        )).ToList(), 4, 210f);
    }
}

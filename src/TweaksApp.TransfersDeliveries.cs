/*
 * Draws two phone app pages: one for moving stock between the player's own properties by van, and
 * one listing deliveries that are still under way. The transfer page keeps its choices in fields
 * (_transferFrom, _transferTo, _transferDock, _transferPick) that outlast each redraw. Every
 * button changes those fields and then calls Rebuild, which runs the builder again from the top.
 * So each redraw first clamps the indexes and the picks to the current properties and shelves,
 * then draws from them. The deliveries page reads the delivery manager's list and can copy an
 * ordinary delivery into a repeating order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;

namespace ScheduleTweaks;

public abstract partial class TweaksApp : PhoneApp
{
    // -------------------------------------------------------------------- Transfers

    void BuildTransfers()
    {
        var props = Stock.OwnedProperties();
        // Moving goods needs a separate source and destination, so with fewer than two properties
        // the page shows a message and stops.
        if (props.Count < 2) { Empty("You need at least two properties to move things between them."); return; }
        // Stored indexes can point past the end when the property list has shrunk since the last
        // redraw, so they are reset to valid values before use.
        if (_transferFrom >= props.Count) _transferFrom = 0;
        // Never leave From and To on the same property.
        if (_transferTo >= props.Count || _transferTo == _transferFrom) _transferTo = _transferFrom == 0 ? 1 : 0;
        // If To has no usable dock, it jumps to the first other property that has one. For
        // example, with From = 0 and To = 1 where 1 has no dock but 2 does, To becomes 2. If no
        // property qualifies, To stays where it is.
        if (!SafeDocks(props[_transferTo])) { int first = props.FindIndex(p => p != props[_transferFrom] && SafeDocks(p)); if (first >= 0) _transferTo = first; }

        var from = props[_transferFrom]; var to = props[_transferTo];
        DailyTransfers();

        // The skip index hides one property from the grid, and -1 hides none. Each button stores
        // its index through set and then redraws.
        void PropertyRow(string label, int current, int skip, Action<int> set, Func<Property, bool> greyOut = null)
        {
            Ui.Label(_content, label, 14, Ui.TextDim, TextAnchor.MiddleLeft, true);
            var grid = Ui.AutoGrid(_content, 220f);
            for (int k = 0; k < props.Count; k++)
            {
                // Copies the loop variable so that each click handler captures its own index.
                int i = k;
                if (i == skip) continue;
                bool off = greyOut != null && greyOut(props[i]);
                var btn = Ui.Button(grid,
                    props[i].PropertyName + (off ? "  (no dock)" : ""), () => { set(i); Rebuild(); },
                    220f, 40f, current == i ? Ui.Accent : Ui.Neutral, 16);
                if (off) btn.interactable = false;
            }
        }
        PropertyRow("From", _transferFrom, -1, i => _transferFrom = i);
        // The To grid skips the From index, so the user cannot pick the same property for both.
        // Properties without docks are greyed out and can't be clicked.
        PropertyRow("To (needs a loading dock; greyed out = none)", _transferTo, _transferFrom, i => _transferTo = i, p => !SafeDocks(p));
        int docks = AutoOrders.Docks(to.PropertyCode);
        // Wraps the chosen dock back to the first one when the new To property has fewer docks.
        if (_transferDock >= docks) _transferDock = 0;

        // Take a separate copy with only positive counts, capped at the stock still at From as the
        // list below shows them, so the Send and Repeat actions keep the picks as they are at this redraw.
        var stock = Stock.Count(from);
        var onShelf = stock.ToDictionary(l => l.Key, l => l.Quantity);
        // For example, picks {A: 10, B: 3} with 4 of A on the shelf and no B give {A: 4}. A
        // missing key counts as 0 and is dropped.
        var pick = _transferPick.Select(kv => (kv.Key, Value: Math.Min(kv.Value, onShelf.GetValueOrDefault(kv.Key))))
            .Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        int items = pick.Values.Sum();
        int slots = Transfers.SlotsNeeded(from, pick);
        int vanSlots = Transfers.VanSlots();

        // The van, summarised: how full, what's left.
        var vb = Ui.Card(_content);
        var vr = Ui.Row(vb, 8f, 0);
        Ui.Label(vr, "Van", 18, null, TextAnchor.MiddleLeft, true, 0f, -1f);
        // The fill ratio is slots divided by van capacity. The bar and its label turn red once the
        // picks need more slots than the van has.
        Ui.ProgressBar(vr, (float)slots / vanSlots, slots > vanSlots ? Ui.Danger : Ui.Info, 260f, 16f);
        Ui.Label(vr, $"{slots}/{vanSlots} slots  ·  {items} items", 15,
            slots > vanSlots ? Ui.Danger : Ui.TextMain, TextAnchor.MiddleLeft, false, 0f, -1f);
        Ui.Spacer(vr, 1f);

        if (to.LoadingDockCount <= 0) Ui.Label(vb, to.PropertyName + " has no loading dock, so a van can't deliver there.", 15, Ui.Danger, TextAnchor.MiddleLeft, true, 1f, -1f);
        else
        {
            if (docks > 1)
            {
                var dr = Ui.Row(vb, 10f, 0);
                Ui.Label(dr, "Loading dock", 15, null, TextAnchor.MiddleLeft, false, 0f, -1f);
                // Adding docks before subtracting keeps the modulo from going negative, so dock 0
                // of 3 steps back to (0 + 3 − 1) % 3 = 2.
                Ui.Button(dr, "−", () => { _transferDock = (_transferDock + docks - 1) % docks; Rebuild(); }, 44, 34, null, 16);
                Ui.Label(dr, $"dock {_transferDock + 1} of {docks}", 15, Ui.TextMain, TextAnchor.MiddleCenter, true, 0, 110f);
                Ui.Button(dr, "+", () => { _transferDock = (_transferDock + 1) % docks; Rebuild(); }, 44, 34, null, 16);
                Ui.Spacer(dr, 1f);
            }
            var tr = Ui.Row(vb, 8f, 0);
            if (items > 0)
            {
                int mins = Transfers.Minutes(items);
                float price = Transfers.Price(slots);
                Ui.Badge(tr, "Arrives in " + Minutes(mins), Ui.Info, 14);
                Ui.Badge(tr, MoneyManager.FormatAmount(price, false, false) + " from the bank", Ui.Neutral, 14);
                Ui.Spacer(tr, 1f);
                // The picks are cleared only when Send reports success, but its message is shown
                // either way. An overfull van only changes the button colour, and the button stays
                // clickable.
                Ui.Button(tr, "Send van", () => { if (Transfers.Send(from, to, _transferDock, pick, out var msg)) _transferPick.Clear(); Ui.Toast(msg); Rebuild(); }, 160, 40f, slots > vanSlots ? Ui.Neutral : Ui.Accent, 16);
                // The rule stores property codes rather than list indexes, along with the capped
                // pick snapshot, and is saved immediately.
                Ui.Button(tr, "Repeat daily",
                    () => { TransferRules.Rules.Add(new TransferRule { From = from.PropertyCode, To = to.PropertyCode, Items = pick, Dock = _transferDock }); TransferRules.Save(); Ui.Toast("Will move those from " + from.PropertyName + " to " + to.PropertyName + " every morning."); Rebuild(); }, 150, 40f, Ui.Info, 16);
            }
            else
            {
                Ui.Label(tr, "Pick what to load below. Price and time grow with how full the van is.", 14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            }
        }

        var at = Ui.Card(_content);
        var ar = Ui.Row(at, 10f, 0);
        Ui.Label(ar, "At " + from.PropertyName, 18, null, TextAnchor.MiddleLeft, true, 1f, -1f);
        if (_transferPick.Count > 0) Ui.Button(ar, "Clear", () => { _transferPick.Clear(); Rebuild(); }, 90, 32, null, 16);
        // With an empty shelf the page ends here, so no search box or item rows are drawn.
        if (stock.Count == 0) { Ui.Label(at, "Nothing on the shelves here.", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f); return; }
        var tq = SearchBox(at, "transfer", stock.Count, 12);

        foreach (var line in stock.Where(l => tq == null || Match(tq, l.Name, l.Key)))
        {
            int have = line.Quantity;
            // The displayed count and the +/− steps use the pick capped to the current stock. The
            // stored value stays as it is until one of these controls is used.
            int sel = _transferPick.TryGetValue(line.Key, out var old) ? Math.Min(old, have) : 0;
            var r = Ui.Row(at, 6f, 8);
            Ui.Label(r, line.Name, 16, sel > 0 ? Ui.Accent : Ui.TextMain, TextAnchor.MiddleLeft, sel > 0, 1f, -1f);
            Ui.Label(r, $"{have} here", 14, Ui.TextDim, TextAnchor.MiddleRight, false, 0f, 90f);
            // At 1, minus removes the entry instead of storing 0, so the pick dictionary never
            // holds zero counts from this control.
            Ui.Button(r, "−", () => { if (sel > 1) _transferPick[line.Key] = sel - 1; else _transferPick.Remove(line.Key); Rebuild(); }, 40, 32, null, 16);
            // A typed zero or negative value removes the pick, and larger values are capped at the
            // stock shown.
            Ui.NumberField(r, sel, n => { if (n > 0) _transferPick[line.Key] = Math.Min(n, have); else _transferPick.Remove(line.Key); Rebuild(); }, 70, 32, 6);
            Ui.Button(r, "+", () => { _transferPick[line.Key] = Math.Min(sel + 1, have); Rebuild(); }, 40, 32, null, 16);
            Ui.Button(r, "All", () => { _transferPick[line.Key] = have; Rebuild(); }, 60, 32, null, 16);
        }
    }

    void BuildDeliveries()
    {
        // Null entries and completed deliveries are left out. If no delivery manager exists, the
        // list stays empty.
        var list = new List<DeliveryInstance>();
        if (NetworkSingleton<DeliveryManager>.InstanceExists)
            foreach (var d in NetworkSingleton<DeliveryManager>.Instance.Deliveries)
                if (d != null && d.Status != EDeliveryStatus.Completed) list.Add(d);
        if (list.Count == 0) { Empty("No deliveries on the way."); return; }
        // Deliveries are sorted so that the one arriving soonest comes first.
        foreach (var d in list.OrderBy(x => x.TimeUntilArrival))
        {
            var card = Ui.Card(_content);
            var row = Ui.Row(card, 8f, 0);
            bool internalMove = Transfers.IsTransfer(d);
            // For transfers, the prefix is cut from the store name so that the origin shows
            // instead.
            string shop = internalMove ? d.StoreName.Substring(Transfers.Prefix.Length) : d.StoreName;
            Ui.Label(row, shop + "  →  " + AutoOrders.PropertyName(d.DestinationCode), 19, null, TextAnchor.MiddleLeft, true, 0f, -1f);
            Ui.Label(row, "dock " + (d.LoadingDockIndex + 1), 14, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            if (internalMove) Ui.Badge(row, "Transfer", Ui.Neutral, 14);
            // Each known status gets its own text and colour, and any other status is shown by its
            // enum name.
            var (status, clr) = d.Status switch
            {
                EDeliveryStatus.InTransit => (d.TimeUntilArrival > 0 ? "Arrives in " + Minutes(d.TimeUntilArrival) : "Arriving", Ui.Info),
                EDeliveryStatus.Waiting => ("Waiting for a free dock", Ui.Warn),
                EDeliveryStatus.Arrived => ("At the dock", Ui.Accent),
                _ => (d.Status.ToString(), Ui.Neutral),
            };
            Ui.Badge(row, status, clr, 14);
            var manifest = new List<string>();
            if (d.Items != null)
                foreach (var x in d.Items) manifest.Add(x.Int + "× " + AutoOrders.ItemName(x.String));
            Ui.Label(card, string.Join(",  ", manifest), 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 1f, -1f);
            // The repeat actions appear only on bought deliveries, only on the host, and only when
            // both settings are on.
            if (!internalMove && Mod.QuickActions.Value && Mod.EnableAutoOrders.Value && Net.IsHost)
            {
                var repeat = Ui.Row(card, 8f, 0);
                Ui.Button(repeat, "Repeat every day", () =>
                {
                    // A failure while reading the receipt or adding the order is shown as a toast
                    // instead of escaping the click handler.
                    try { Add(d.GetReceipt(), "Daily"); } catch (Exception e) { Ui.Toast("Couldn't copy: " + e.Message); }
                }, 190, 32f, Ui.Info, 14);
                Ui.Button(repeat, "Repeat when low", () =>
                {
                    try { Add(d.GetReceipt(), "LowStock"); } catch (Exception e) { Ui.Toast("Couldn't copy: " + e.Message); }
                }, 190, 32f, Ui.Info, 14);
                Ui.Spacer(repeat, 1f);
            }
        }
    }
}

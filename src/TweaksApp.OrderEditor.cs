/*
 * Draws the phone app's screens for editing and creating auto-order rules. OrderEditor fills a
 * rule's card with one line per item, an optional loading-dock stepper and buttons to add items
 * the rule lacks. Its controls, and those built by Stepper, change the rule, then call
 * AutoOrders.Save and Rebuild. BuildNewOrder either creates an empty rule from a chosen store and
 * destination, or turns a past delivery receipt into a rule through Add. Both paths turn on the
 * EnableAutoOrders preference if it is off, then switch to the Orders tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Delivery;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

public abstract partial class TweaksApp : PhoneApp
{
    private void OrderEditor(Transform card, OrderRule r)
    {
        var catalog = AutoOrders.Catalog(r.StoreName);
        float itemsValue = 0f;

        foreach (var it in r.Items.ToList())
        {
            // The running total is price times quantity per item, so an item at 5 with quantity 10
            // adds 50.
            float price = catalog.FirstOrDefault(c => c.Id == it.Id).Price;
            itemsValue += price * it.Qty;

            var line = Ui.Row(card, 10f, 8);
            // The per-unit price is shown only when it is above zero.
            Ui.Label(line, $"{AutoOrders.ItemName(it.Id)}" + (price > 0 ? $"   {Il2CppScheduleOne.Money.MoneyManager.FormatAmount(price, false, false)} each" : ""), 16, null, TextAnchor.MiddleLeft, false);
            Ui.Button(line, "−", () => { it.Qty = AutoOrders.StepDown(it.Qty); AutoOrders.Save(); Rebuild(); }, 44, 34, fontSize: 16);
            // Typed values below 1 are raised to 1.
            Ui.NumberField(line, it.Qty, v => { it.Qty = Math.Max(1, v); AutoOrders.Save(); Rebuild(); }, width: 80, height: 34);
            Ui.Button(line, "+", () => { it.Qty = AutoOrders.StepUp(it.Qty); AutoOrders.Save(); Rebuild(); }, 44, 34, fontSize: 16);
            // If the removed item was the watched one, watching moves to the first remaining item,
            // or to null once the list is empty.
            Ui.Button(line, "Remove", () => { r.Items.Remove(it); if (r.WatchItemId == it.Id) r.WatchItemId = r.Items.Count > 0 ? r.Items[0].Id : null; AutoOrders.Save(); Rebuild(); }, 100, 34, Ui.Danger, 16);
        }

        // The total line appears only when there are items and their summed value is positive.
        if (r.Items.Count == 0)
            Ui.Label(card, "No items. Add some below.", 15, Ui.Warn, TextAnchor.MiddleLeft, true);
        else if (itemsValue > 0)
            Ui.Label(card, $"Items {Il2CppScheduleOne.Money.MoneyManager.FormatAmount(itemsValue, false, false)} (plus the delivery fee)", 14, Ui.TextDim, TextAnchor.MiddleLeft, false);

        // Dock
        int docks = AutoOrders.Docks(r.DestinationCode);
        // The dock stepper is shown only when the destination has more than one dock.
        if (docks > 1)
        {
            var dk = Ui.Row(card, 10f, 8);
            Ui.Label(dk, "Loading dock", 16, null, TextAnchor.MiddleLeft, false);
            // Adding docks before subtracting keeps the index non-negative, so it wraps instead of
            // going below zero: with 3 docks, stepping down from 0 gives (0+3-1)%3 = 2, and
            // stepping up from 2 gives 0. The label is 1-based.
            Stepper(dk, $"dock {r.DockIndex + 1} of {docks}", () => r.DockIndex = (r.DockIndex + docks - 1) % docks, () => r.DockIndex = (r.DockIndex + 1) % docks);
        }

        // Add an item from this store's range
        var avail = catalog.Where(c => r.Items.All(i => i.Id != c.Id)).ToList();
        // Once every catalog item is already on the rule, no "Add from" section is drawn.
        if (avail.Count == 0) return;

        Ui.Label(card, $"Add from {r.StoreName}", 14, Ui.TextDim, TextAnchor.MiddleLeft, true);
        // Buttons are laid out three per row, so 7 available items give rows of 3, 3 and 1.
        for (int i = 0; i < avail.Count; i += 3)
        {
            var pick = Ui.Row(card, 6f, 8);
            foreach (var c in avail.Skip(i).Take(3))
            {
                Ui.Button(pick, "+ " + c.Name, () =>
                {
                    // A new item starts at quantity 10. The first item added also becomes the
                    // watched item if none is set.
                    r.Items.Add(new OrderItem { Id = c.Id, Qty = 10 });
                    if (string.IsNullOrEmpty(r.WatchItemId)) r.WatchItemId = c.Id;
                    AutoOrders.Save(); Rebuild();
                }, 230, 34, fontSize: 14);
            }
            Ui.Spacer(pick, 1f);
        }
    }

    /// <summary>
    /// The down and up actions only change the value. Stepper adds the save and the rebuild.
    /// </summary>
    private void Stepper(Transform row, string text, Action down, Action up)
    {
        Ui.Button(row, "−", () => { down(); AutoOrders.Save(); Rebuild(); }, 44, 36, fontSize: 16);
        Ui.Label(row, text, 17, Ui.TextMain, TextAnchor.MiddleCenter, true, 0f, 120f);
        Ui.Button(row, "+", () => { up(); AutoOrders.Save(); Rebuild(); }, 44, 36, fontSize: 16);
    }

    private void BuildNewOrder()
    {
        var past = AutoOrders.PastOrders();

        var back = Ui.Row(_content, 10f);
        Ui.Button(back, "← Back to auto orders", () => SwitchTab(Tab.Orders), 240, 38, fontSize: 16);
        Ui.Spacer(back, 1f);

        // Compose new: store -> property
        var stores = AutoOrders.Stores();
        var dests = AutoOrders.Destinations();
        var build = Ui.Card(_content);
        Ui.Label(build, "Build from scratch", 19, null, TextAnchor.MiddleLeft, true);
        if (stores.Count == 0 || dests.Count == 0)
        {
            Ui.Label(build, stores.Count == 0 ? "No delivery stores available yet." : "None of your properties has a loading dock.", 15, Ui.TextDim, TextAnchor.MiddleLeft, false);
        }
        else
        {
            // Stored selections reset to 0 if the store or destination list has shrunk since they
            // were chosen.
            if (_newStore >= stores.Count) _newStore = 0;
            if (_newDest >= dests.Count) _newDest = 0;

            Ui.Label(build, "Store", 14, Ui.TextDim, TextAnchor.MiddleLeft, true);
            // Each grid entry is a label, whether it is the current choice, and an action that
            // stores its index.
            ButtonGrid(build, stores.Select((s, i) => (s, i == _newStore, (Action)(() => _newStore = i))).ToList(), 3, 230);
            Ui.Label(build, "Deliver to", 14, Ui.TextDim, TextAnchor.MiddleLeft, true);
            ButtonGrid(build, dests.Select((p, i) => (p.PropertyName, i == _newDest, (Action)(() => _newDest = i))).ToList(), 3, 230);

            var ar = Ui.Row(build, 10f);
            Ui.Button(ar, "Create and add items", () =>
            {
                // The new rule starts with no items, dock 0 and daily mode. It is added to
                // _editingOrders so that it can be filled in on the Orders tab.
                var r = new OrderRule { StoreName = stores[_newStore], DestinationCode = dests[_newDest].PropertyCode, DockIndex = 0, Mode = "Daily" };
                AutoOrders.Rules.Add(r);
                AutoOrders.Save();
                _editingOrders.Add(r);
                // The global preference is turned on and written out only when it was off.
                if (!Mod.EnableAutoOrders.Value)
                {
                    Mod.EnableAutoOrders.Value = true;
                    Mod.Prefs.SaveToFile(false);
                }
                Ui.Toast("Auto order created. Add items, then press Done.");
                SwitchTab(Tab.Orders);
            }, 260, 40, Ui.Accent, 16);
            Ui.Spacer(ar, 1f);
        }

        // With no receipts, a message replaces the repeat section and the method ends.
        if (past.Count == 0)
        {
            Ui.Label(_content, "No past deliveries to repeat yet.", 15, Ui.TextDim, TextAnchor.MiddleLeft, false);
            return;
        }

        Ui.Label(_content, "Or repeat a past delivery", 18, Ui.TextDim, TextAnchor.MiddleLeft, true);
        foreach (var receipt in past)
        {
            var card = Ui.Card(_content);
            Ui.Label(card, $"{receipt.StoreName}  →  {AutoOrders.PropertyName(receipt.DestinationCode)}  (dock {receipt.LoadingDockIndex + 1})", 19, null, TextAnchor.MiddleLeft, true);
            var parts = new List<string>();
            // Each receipt entry is shown as its Int, a multiplication sign, and the item name
            // looked up from its String.
            foreach (var p in receipt.Items) parts.Add($"{p.Int}× {AutoOrders.ItemName(p.String)}");
            Ui.Label(card, string.Join(",  ", parts), 15, Ui.TextDim, TextAnchor.MiddleLeft, false);

            var r = Ui.Row(card, 10f);
            Ui.Button(r, "Repeat every day", () => Add(receipt, "Daily"), 200, 38, Ui.Accent, 16);
            Ui.Button(r, "Repeat when low", () => Add(receipt, "LowStock"), 200, 38, Ui.Accent, 16);
            Ui.Spacer(r, 1f);
        }
    }

    /// <summary>
    /// Builds a rule from the receipt with the given mode, saves it, enables auto orders as
    /// BuildNewOrder does, then shows a toast and returns to the Orders tab.
    /// </summary>
    private void Add(DeliveryReceipt r, string mode)
    {
        AutoOrders.Rules.Add(AutoOrders.FromReceipt(r, mode));
        AutoOrders.Save();
        if (!Mod.EnableAutoOrders.Value)
        {
            Mod.EnableAutoOrders.Value = true;
            Mod.Prefs.SaveToFile(false);
        }
        Ui.Toast("Auto order added");
        SwitchTab(Tab.Orders);
    }
}

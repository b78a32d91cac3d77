/*
 * Builds the phone app's Stock, Staff and Stations views, plus a daily-transfers card, by laying
 * out cards, rows, labels and buttons under _content. Button handlers change view state
 * (_propIndex, _moving, _stationHelp, _confirmTransferDelete) or saved settings and rules, and
 * most of them end by calling Rebuild. The Stock view combines per-property stock lines with
 * low-stock auto-order rules, and it can create a new rule and then switch to the Orders tab. The
 * Staff view groups employees by the property they are assigned to and offers pay and move
 * actions. The Stations view switches stations between packing and unpacking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

public abstract partial class TweaksApp : PhoneApp
{
    /// <summary>
    /// Shows one owned property at a time. Watched items come first, then the lines that pass the
    /// search filter, split across three category cards.
    /// </summary>
    private void BuildStock()
    {
        List<Property> owned = Stock.OwnedProperties();
        // Without any property there is nothing to pick, so the view shows only a message.
        if (owned.Count == 0)
        {
            Empty("You don't own any properties yet.");
            return;
        }

        // A stored index that no longer fits the list falls back to the first property. For
        // example, index 2 with two owned properties resets to 0, so owned[_propIndex] below stays
        // in range.
        if (_propIndex >= owned.Count)
        {
            _propIndex = 0;
        }
        // Picking another property stores its index and rebuilds, so the selection survives later
        // rebuilds.
        PropertyPicker(_content, owned, _propIndex, delegate(int i)
        {
            _propIndex = i;
            Rebuild();
        }, -1, 0, null);
        Property prop = owned[_propIndex];
        List<StockLine> lines = Stock.Count(prop);

        // Watched items are shown even when the property is out of them: a missing row is exactly
        // the case this exists for.
        Dictionary<string, int> thresholds = AutoOrders.Rules.Where(r => r.Mode == "LowStock" && r.DestinationCode == prop.PropertyCode && r.WatchItemId != null)
            .GroupBy(r => r.WatchItemId).ToDictionary(g => g.Key, g => g.Max(r => r.Threshold));

        // Header card with the property name and staff count. The search box is added to this same
        // card further down.
        Transform top = Ui.Card(_content);
        Transform head = Ui.Row(top);
        Ui.Label(head, prop.PropertyName, 22, null, TextAnchor.MiddleLeft, true);
        Ui.Label(head, $"{prop.Employees.Count} staff  ·  shelves & racks", 15, Ui.TextDim, TextAnchor.MiddleRight);
        // The view only stops here when there is no stock and no watched rule. A watched item with
        // zero stock still gets its row.
        if (lines.Count == 0 && thresholds.Count == 0)
        {
            Ui.Label(top, "Storage is empty.", 17, Ui.TextDim);
            return;
        }

        // When several LowStock rules for this property watch the same item, the largest threshold
        // is used. For example, rules at 10 and 25 give 25.
        if (thresholds.Count > 0)
        {
            Transform watch = Section("Watched", "Items with a low-stock auto order.");
            foreach (KeyValuePair<string, int> kv in thresholds)
            {
                // line is null when the property holds none of the item. The name then comes from
                // AutoOrders.ItemName instead.
                StockLine line = lines.FirstOrDefault(x => x.Id == kv.Key);
                // Quantity is summed over every line with the item's Id, so several lines of one
                // item are counted together.
                int here = lines.Where(x => x.Id == kv.Key).Sum(x => x.Quantity);
                // The comparison is strict. With a threshold of 20: 0 shows OUT in red, 12 shows
                // LOW in warning colour, and 20 shows ok in dim text.
                bool low = here < kv.Value;
                StockRow(watch, here, line?.Name ?? AutoOrders.ItemName(kv.Key),
                    here == 0 ? $"OUT  (reorder below {kv.Value})" : low
                        ? $"LOW  (reorder below {kv.Value})" : $"ok  (reorder below {kv.Value})",
                    here == 0 ? Ui.Danger : low ? Ui.Warn : Ui.TextDim);
            }
        }

        // The returned text filters lines by case-insensitive substring match on the name. A null
        // or empty search keeps every line.
        string search = SearchBox(top, "stock", lines.Count, 12);
        List<StockLine> rest = lines.Where(l =>
            string.IsNullOrEmpty(search) || l.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // The per-line reorder button needs quick actions and auto orders both switched on, host
        // status, at least one dock known to AutoOrders, and a property that reports a loading
        // dock.
        bool quick = Mod.QuickActions.Value && Mod.EnableAutoOrders.Value && Net.IsHost
            && AutoOrders.Docks(prop.PropertyCode) > 0 && SafeDocks(prop);
        // The "Nothing matches." message appears only when a search is typed and it filters
        // everything out.
        if (search != "" && rest.Count == 0)
        {
            Ui.Label(top, "Nothing matches.", 15, Ui.TextDim);
        }

        // Local helper that draws one category card from the filtered lines. A category with no
        // lines draws no card at all.
        void Category(string title, string help, Func<StockLine, bool> filter)
        {
            List<StockLine> shown = rest.Where(filter).ToList();
            if (shown.Count == 0)
            {
                return;
            }
            Transform card = Section(title, help);
            foreach (StockLine line in shown)
            {
                Action reorder = null;
                // Items that already have a low-stock rule get no button. A null from StoreFor
                // also means no button.
                string store = quick && !thresholds.ContainsKey(line.Id) ? AutoOrders.StoreFor(line.Id) : null;
                if (store != null)
                {
                    // The foreach variable is fresh each iteration, so each button keeps its own
                    // line and store.
                    reorder = delegate { ReorderWhenLow(prop, line, store); };
                }
                StockRow(card, line.Quantity, line.Name, null, null, reorder);
            }
        }

        // The three filters split the lines into Product, supply, and everything else. IsSupply
        // never matches Product, so each line lands in exactly one card.
        Category("Products", "Your product, loose or packed.",
            l => l.Category == EItemCategory.Product);
        Category("Supplies", "Things that get used up: packaging, seeds, soil, ingredients.",
            l => IsSupply(l.Category));
        Category("Equipment & furniture", "Stations, pots, racks, lights, tools.",
            l => l.Category != EItemCategory.Product && !IsSupply(l.Category));
    }

    /// <summary>
    /// Supply means exactly these four categories: packaging, growing, consumable and ingredient.
    /// </summary>
    private static bool IsSupply(EItemCategory c)
        => c == EItemCategory.Packaging
            || c == EItemCategory.Growing
            || c == EItemCategory.Consumable
            || c == EItemCategory.Ingredient;

    /// <summary>
    /// Adds a new card to _content with a bold title and dim help text, and returns the card so
    /// rows can be added under the heading.
    /// </summary>
    private Transform Section(string title, string help)
    {
        Transform card = Ui.Card(_content);
        Transform row = Ui.Row(card);
        Ui.Label(row, title, 19, null, TextAnchor.MiddleLeft, true, 0f);
        Ui.Label(row, help, 14, Ui.TextDim);
        return card;
    }

    /// <summary>
    /// The quantity sits in a fixed 80-wide column. flagColor tints both the quantity and the flag,
    /// and the quantity falls back to Accent when flagColor is null. The flag and the reorder
    /// button are each drawn only when given.
    /// </summary>
    private static void StockRow(Transform parent, int qty, string name, string flag, Color? flagColor, Action reorder = null)
    {
        Transform row = Ui.Row(parent);
        Ui.Label(row, qty.ToString(), 18, flagColor ?? Ui.Accent, TextAnchor.MiddleRight, true, 0f, 80f);
        Ui.Label(row, name, 18);
        if (flag != null)
        {
            Ui.Label(row, flag, 15, flagColor, TextAnchor.MiddleRight, true, 0f, 240f);
        }
        if (reorder != null)
        {
            Ui.Button(row, "Reorder when low", reorder, 190f, 32f, Ui.Info, 14);
        }
    }

    /// <summary>
    /// Reading LoadingDockCount can throw. Any exception counts as having no docks, which hides the
    /// quick reorder button.
    /// </summary>
    private static bool SafeDocks(Property p)
    {
        try
        {
            return p.LoadingDockCount > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a LowStock rule for this property at dock 0, saves it, marks it for editing and
    /// opens the Orders tab.
    /// </summary>
    private void ReorderWhenLow(Property prop, StockLine line, string store)
    {
        var rule = new OrderRule();
        rule.StoreName = store;
        rule.DestinationCode = prop.PropertyCode;
        rule.DockIndex = 0;
        rule.Mode = "LowStock";
        rule.WatchItemId = line.Id;
        // Integer halving with a floor of 5: 30 on hand gives a threshold of 15, and 6 on hand
        // gives 5 because 6/2 is 3.
        rule.Threshold = Math.Max(5, line.Quantity / 2);
        // The order size is the current quantity, with a floor of 10. So 30 on hand orders 30, and
        // 6 on hand orders 10.
        rule.Items.Add(new OrderItem { Id = line.Id, Qty = Math.Max(10, line.Quantity) });
        AutoOrders.Rules.Add(rule);
        AutoOrders.Save();
        // The rule is put into _editingOrders before the tab switch, which is what the toast's
        // "Adjust it here" refers to.
        _editingOrders.Add(rule);
        Ui.Toast($"Auto order: {line.Name} from {store} when below {rule.Threshold}. Adjust it here.");
        SwitchTab(Tab.Orders);
    }

    /// <summary>
    /// The role string comes from EmployeeType.ToString(). Any role not listed here gets a neutral
    /// grey.
    /// </summary>
    private static Color RoleColor(string role)
    {
        switch (role)
        {
            case "Botanist": return new Color(0.30f, 0.62f, 0.33f, 1f);
            case "Handler": return Ui.Info;
            case "Chemist": return Ui.Purple;
            case "Cleaner": return new Color(0.80f, 0.55f, 0.22f, 1f);
            default: return new Color(0.45f, 0.47f, 0.50f, 1f);
        }
    }

    private void BuildStaff()
    {
        List<Employee> all = Staff.All();
        if (all.Count == 0)
        {
            Empty("You have no employees.");
            return;
        }

        Transform head = Ui.Card(_content);
        Transform row0 = Ui.Row(head);
        // due totals DailyWage over employees not yet paid today. The header uses warning colour
        // while anyone is unpaid.
        float due = all.Where(e => !e.PaidForToday).Sum(e => e.DailyWage);
        int unpaid = all.Count(e => !e.PaidForToday);
        Ui.Label(row0, unpaid != 0 ? $"{unpaid} unpaid  ·  {MoneyManager.FormatAmount(due, false)} due" : "Everyone is paid for today.", 19, unpaid == 0 ? Ui.Accent : Ui.Warn, TextAnchor.MiddleLeft, true);
        // Global auto-pay switch. The new value is written to the preferences file before
        // rebuilding.
        Ui.Button(row0, (!Mod.AutoPayEmployees.Value) ? "Auto-pay: OFF" : "Auto-pay: ON", delegate
        {
            Mod.AutoPayEmployees.Value = !Mod.AutoPayEmployees.Value;
            Mod.Prefs.SaveToFile(false);
            Rebuild();
        }, 170f, 44f, Mod.AutoPayEmployees.Value ? Ui.Accent : Ui.Neutral, 16);
        Ui.Button(row0, "Pay all", delegate
        {
            Staff.PayAllUnpaid(false);
            Rebuild();
        }, 140f, 44f, unpaid > 0 ? Ui.Warn : Ui.Neutral, 16);

        Transform fromRow = Ui.Row(head, 6f);
        Ui.Label(fromRow, "Pay from", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 90f);
        // Three pay sources stored by id in Mod.PayFrom. The button whose id equals the current
        // value is highlighted.
        foreach ((string id, string label) in new (string, string)[]
        {
            ("Bank", "Bank"),
            ("Cash", "Cash on me"),
            ("CashThenBank", "Cash, then bank")
        })
        {
            Ui.Button(fromRow, label, delegate
            {
                Mod.PayFrom.Value = id;
                Mod.Prefs.SaveToFile(false);
                Rebuild();
            }, 160f, 34f, (Mod.PayFrom.Value == id) ? Ui.Accent : Ui.Neutral, 14);
        }

        Ui.Spacer(fromRow);
        Ui.Label(head, "Not from the lockers. " + (Mod.AutoPayEmployees.Value ? "Auto-pay runs every in-game hour; switch it off per building below." : "Auto-pay runs every in-game hour."), 14, Ui.TextDim);

        // Employees are grouped by the name of their assigned property. Employees with no property
        // share the "Unassigned" card.
        foreach (IGrouping<string, Employee> group in all.GroupBy(e => e.AssignedProperty != null ? e.AssignedProperty.PropertyName : "Unassigned"))
        {
            Transform card = Ui.Card(_content);
            Transform row = Ui.Row(card, 8f);
            Ui.Label(row, group.Key, 21, null, TextAnchor.MiddleLeft, true, 0f);
            List<Employee> members = group.ToList();
            Ui.Badge(row, $"{members.Count} staff", Ui.Info);
            Ui.Spacer(row);
            List<Employee> unpaidHere = members.Where(e => !e.PaidForToday).ToList();
            if (Mod.AutoPayEmployees.Value)
            {
                // Per-building auto-pay is read and set through the group's first employee.
                // GroupBy never yields an empty group, so members[0] exists. The button only
                // appears while global auto-pay is on.
                bool on = Staff.AutoPays(members[0]);
                Ui.Button(row, on ? "Auto-pay ON" : "Auto-pay OFF", delegate
                {
                    Staff.SetAutoPay(members[0], !on);
                    Rebuild();
                }, 150f, 34f, on ? Ui.Accent : Ui.Neutral, 14);
            }

            if (unpaidHere.Count > 0)
            {
                Ui.Badge(row, $"{unpaidHere.Count} unpaid  ·  {MoneyManager.FormatAmount(unpaidHere.Sum(e => e.DailyWage), false)}", Ui.Warn);
                Ui.Button(row, "Pay all here", delegate
                {
                    Staff.PayUnpaid(members, false);
                    Rebuild();
                }, 150f, 34f, Ui.Warn, 14);
            }
            else
            {
                Ui.Badge(row, "All paid", Ui.Accent);
            }

            // One row per employee. The name turns to warning colour while that employee is
            // unpaid.
            foreach (Employee emp in group)
            {
                Transform line = Ui.Row(card, 8f);
                Ui.Label(line, emp.FullName, 18, emp.PaidForToday ? Ui.TextMain : Ui.Warn, TextAnchor.MiddleLeft, false, 0f, 220f);
                string role = emp.EmployeeType.ToString();
                // The minimum width gives role badges a common column width across rows.
                Ui.Badge(line, role, RoleColor(role), 13).GetComponent<LayoutElement>().minWidth = 90f;
                Ui.Label(line, MoneyManager.FormatAmount(emp.DailyWage, false) + "/day", 16, Ui.TextDim);
                if (emp.PaidForToday)
                {
                    Ui.Badge(line, "Paid today", Ui.Accent);
                }
                else
                {
                    Ui.Button(line, "Pay " + MoneyManager.FormatAmount(emp.DailyWage, false), delegate
                    {
                        // Pay reports success. On failure its out reason is shown next to the
                        // employee's name.
                        Ui.Toast(Staff.Pay(emp, out string reason) ? $"Paid {emp.FullName}" : $"{emp.FullName}: {reason}");
                        Rebuild();
                    }, 120f, 34f, Ui.Warn, 15);
                }

                // _moving holds the Pointer of the one employee whose move panel is open. Clicking
                // Cancel resets it to IntPtr.Zero, and opening another employee's panel replaces
                // it.
                bool open = _moving == emp.Pointer;
                Ui.Button(line, open ? "Cancel" : "Move", delegate
                {
                    _moving = open ? IntPtr.Zero : emp.Pointer;
                    Rebuild();
                }, 100f, 38f, open ? Ui.Warn : Ui.Neutral);
                // Closed rows stop here, without the destination row.
                if (!open)
                {
                    continue;
                }

                Transform dest = Ui.Row(card, 10f, 12);
                Ui.Label(dest, "Move to:", 15, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 80f);
                foreach (Property other in Stock.OwnedProperties())
                {
                    // Offers every other owned property that has staff capacity. The free count is
                    // taken at build time and can be zero or less, in which case the button is
                    // drawn in the neutral colour.
                    if (other != emp.AssignedProperty && other.EmployeeCapacity > 0)
                    {
                        int free = other.EmployeeCapacity - other.Employees.Count;

                        // Goes through the game's own transfer.
                        Ui.Button(dest, $"{other.PropertyName} ({free} free)", delegate
                        {
                            // Host status and free capacity are checked again at click time,
                            // because the label's count may be out of date.
                            if (!Net.IsHost)
                            {
                                Ui.Toast("Only the host can move employees");
                                return;
                            }
                            if (other.EmployeeCapacity - other.Employees.Count <= 0)
                            {
                                Ui.Toast(other.PropertyName + " is full");
                                return;
                            }
                            emp.SendTransfer(other.PropertyCode);
                            Ui.Toast($"{emp.FullName} is moving to {other.PropertyName}");
                            // After a transfer is sent the move panel closes.
                            _moving = IntPtr.Zero;
                            Rebuild();
                        }, 190f, 36f, free > 0 ? Ui.Accent : Ui.Neutral, 14);
                    }
                }

                Ui.Spacer(dest);
            }
        }
    }

    /// <summary>
    /// Collects stations per owned property through BrickUnpack.Stations and keeps only properties
    /// that have at least one.
    /// </summary>
    private void BuildStations()
    {
        var discovered = new List<(Property p,
            List<BuildableItem> stations)>();
        List<Property> properties = Stock.OwnedProperties();
        for (int i = 0; i < properties.Count; i++)
        {
            discovered.Add((properties[i], BrickUnpack.Stations(properties[i])));
        }
        var withStations = discovered.FindAll(x => x.stations.Count > 0);
        if (withStations.Count == 0)
        {
            Empty("You have no packaging stations or brick presses.");
            return;
        }

        Transform help = Ui.Card(_content);
        Transform row = Ui.Row(help);
        Ui.Label(row, "Unpack turns packages back into loose product, done by the handler assigned to the station.", 16, null, TextAnchor.MiddleLeft, true);
        // Shows or hides the step-by-step help text below.
        Ui.Button(row, _stationHelp ? "Hide help" : "How it works", delegate
        {
            _stationHelp = !_stationHelp;
            Rebuild();
        }, 140f, 32f, Ui.Neutral, 14);
        if (_stationHelp)
        {
            Ui.Label(help,
                "1. Switch the station to Unpack.  2. Give the handler a route that brings packaged product "
                + "(jars, baggies, bricks) from a shelf into the station.  3. Set the station's destination to "
                + "where the loose product should go. An Unpack station has 20 output fields; it waits when "
                + "they are all full.",
                14, Ui.TextDim);
            Ui.Label(help,
                "Brick presses only take bricks apart. Packaging stations take anything packed and put the "
                + "empty bag or jar back in their packaging slot (thrown away when that slot is full).",
                13, Ui.TextDim);
        }

        // Each property gets a header row and one card listing its stations.
        foreach ((Property p, List<BuildableItem> stations) in withStations)
        {
            Transform head = Ui.Row(_content, 8f);
            Ui.Label(head, p.PropertyName, 22, Ui.Accent, TextAnchor.MiddleLeft, true, 0f);
            Ui.Spacer(head);
            Transform card = Ui.Card(_content);
            foreach (BuildableItem station in stations)
            {
                // unpack decides whether a status label is shown and which mode button is
                // highlighted. press chooses the fallback name and the wording.
                bool unpack = BrickUnpack.IsUnpack(station);
                bool press = station.TryCast<BrickPress>() != null;
                Transform line = Ui.Row(card, 8f);
                string name;
                try
                {
                    // A throwing GetManagementName falls back to a generic name based on the
                    // station type.
                    name = station.GetManagementName();
                }
                catch
                {
                    name = press ? "Brick press" : "Packaging station";
                }
                Ui.Label(line, name, 17, null, TextAnchor.MiddleLeft, true, 0f);
                Ui.Label(line, press ? "brick press" : "packaging station", 14, Ui.TextDim);
                if (unpack)
                {
                    string status;
                    // CanBegin maps to "ready to unpack" and OutputSlotFull to "output full". Any
                    // other state means the station is waiting for input. An exception leaves the
                    // label empty.
                    try
                    {
                        var s = BrickUnpack.State(station);
                        status = s == PackagingStation.EState.CanBegin ? "ready to unpack"
                            : s == PackagingStation.EState.OutputSlotFull ? "output full"
                            : press ? "waiting for bricks" : "waiting for packages";
                    }
                    catch
                    {
                        status = "";
                    }
                    Ui.Label(line, status, 14, Ui.TextMain, TextAnchor.MiddleRight, false, 0f, 170f);
                }
                // Pack and Unpack call TrySet with false and true. The active mode's button is
                // highlighted: Accent for Pack, Warn for Unpack.
                Ui.Button(line, "Pack", delegate { BrickUnpack.TrySet(station, false); Rebuild(); }, 100, 34f,
                    unpack ? Ui.Neutral : Ui.Accent);
                Ui.Button(line, "Unpack", delegate { BrickUnpack.TrySet(station, true); Rebuild(); }, 100, 34f,
                    unpack ? Ui.Warn : Ui.Neutral);
            }
        }
    }

    /// <summary>
    /// Draws nothing when there are no transfer rules. Otherwise it draws one control row and one
    /// description line per rule.
    /// </summary>
    private void DailyTransfers()
    {
        if (TransferRules.Rules.Count == 0)
        {
            return;
        }

        Transform card = Ui.Card(_content);
        Ui.Label(card, "Daily transfers", 19, null, TextAnchor.MiddleLeft, true);
        Ui.Label(card, "Sent once a day at the set hour (host only). Paid from the bank like a normal van.", 14, Ui.TextDim);
        // The loop runs over a copy, so the rule list can change without breaking the enumeration.
        foreach (TransferRule r in TransferRules.Rules.ToList())
        {
            Transform row = Ui.Row(card, 6f, 8);
            Ui.Button(row, r.Enabled ? "ON" : "OFF", delegate
            {
                r.Enabled = !r.Enabled;
                TransferRules.Save();
                Rebuild();
            }, 64f, 32f, r.Enabled ? Ui.Accent : Ui.Neutral, 14);
            Ui.Label(row, AutoOrders.PropertyName(r.From) + " → " + AutoOrders.PropertyName(r.To), 16, null, TextAnchor.MiddleLeft, true, 0f, 220f);
            Ui.Button(row, "−", delegate
            {
                // Adding 23 before the modulo wraps backwards: hour 0 becomes 23, while + turns 23
                // into 0.
                r.Hour = (r.Hour + 23) % 24;
                TransferRules.Save();
                Rebuild();
            }, 36f, 32f);
            Ui.Label(row, $"{r.Hour:00}:00", 15, Ui.TextMain, TextAnchor.MiddleCenter, true, 0f, 60f);
            Ui.Button(row, "+", delegate
            {
                r.Hour = (r.Hour + 1) % 24;
                TransferRules.Save();
                Rebuild();
            }, 36f, 32f);
            Ui.Button(row, r.Everything ? "Everything" : "Exact amounts", delegate
            {
                r.Everything = !r.Everything;
                TransferRules.Save();
                Rebuild();
            }, 150f, 32f, Ui.Neutral, 14);
            // Sends immediately. The result text is stored in LastResult, saved, shown as a toast
            // and repeated under the row.
            Ui.Button(row, "Send now", delegate
            {
                string result;
                TransferRules.Fire(r, out result);
                r.LastResult = result;
                TransferRules.Save();
                Ui.Toast(result);
                Rebuild();
            }, 110f, 32f, Ui.Info, 14);
            // Deleting takes two clicks. The first click arms this rule and shows "Really?", and
            // the second click removes it. Arming another rule replaces the armed one, and
            // ReferenceEquals matches by identity.
            bool confirm = ReferenceEquals(_confirmTransferDelete, r);
            Ui.Button(row, confirm ? "Really?" : "Delete", delegate
            {
                if (!confirm)
                {
                    _confirmTransferDelete = r;
                    Rebuild();
                    return;
                }
                _confirmTransferDelete = null;
                TransferRules.Rules.Remove(r);
                TransferRules.Save();
                Rebuild();
            }, 90f, 32f, confirm ? Ui.Danger : Ui.Neutral, 14);
            Ui.Spacer(row);
            // The last result is appended only when one has been recorded.
            Ui.Label(card, TransferRules.Describe(r) + (string.IsNullOrEmpty(r.LastResult) ? "" : "   ·   last: " + r.LastResult), 13, Ui.TextDim);
        }
    }
}

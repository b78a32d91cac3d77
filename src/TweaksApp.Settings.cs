/*
 * Builds the settings pages of the phone app for one tab at a time, as stacked cards of feature
 * toggles and numeric rows. Feature draws an ON/OFF button bound to a MelonPreferences bool entry
 * and returns whether its sub-settings should be drawn. SettingRow and LimitRow take minus and
 * plus callbacks that clamp each value to a fixed range. Every toggle and choice button saves the
 * prefs and calls Rebuild, so the page is redrawn from current values rather than patched in
 * place. On a guest session, host-only features show PAUSED and hide their sub-settings. The
 * Economy tab ends with a card comparing customer budgets to laundering capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

public abstract partial class TweaksApp : PhoneApp
{
    // ---- Settings pages ------------------------------------------------------------

    private void BuildSettings(Tab page)
    {
        // The guest warning comes before any tab-specific block, so it sits at the top of every
        // settings page.
        if (Guest.Active)
            Ui.Label(Ui.Card(_content, Ui.Warn * 0.6f),
                "You're a guest on another player's server. Features marked PAUSED only work in your own game (or clash with the host's normal rules), so they're paused. Your settings are kept.",
                15, null, TextAnchor.MiddleLeft);

        // The General tab is assembled from three separate blocks, and their order in this method
        // sets the card order: legend, then Map & movement, then Empire pages.
        if (page == Tab.SetGeneral)
        {
            // What a group header tells you about its settings.
            var legend = Ui.Card(_content);
            Ui.Label(legend, "How features are labelled", 20, null, TextAnchor.MiddleLeft, true);
            // The help texts are passed through LegendRow, which pairs each with the same badge
            // label and colour that Feature puts next to feature titles.
            LegendRow(legend, Kind.QoL, "Saves clicks, walking or looking things up. The game plays out the same.");
            LegendRow(legend, Kind.Convenience, "Does routine work for you at normal prices and rules. Saves time, no free money.");
            LegendRow(legend, Kind.Balance, "Makes you richer or faster than the game intends. This is the cheat-like part, keep it modest.");
            Ui.Label(legend, "Settings apply right away, no restart needed; each says when it takes effect.", 13,
                Ui.TextDim, TextAnchor.MiddleLeft);
        }

        if (page == Tab.SetGeneral)
        {
            // ---- General: navigation that helps with everything --------------
            var nav = Group("Map & movement");
            // Feature returns the entry's current value, or false when paused, so the minimap
            // sub-rows are drawn only while the minimap is on.
            if (Feature(nav, "Minimap", Kind.QoL,
                    "Round map in the top-right corner with the same markers as the Map app. Zoom with + and -.",
                    Mod.EnableMinimap))
            {
                Feature(nav, "Marker names", Kind.QoL,
                    "Names under minimap markers. With the phone or a menu open you can hover a marker for its full text.",
                    Mod.MinimapLabels, sub: true);
                // Size moves in 20px steps clamped to 120–480; from 130, minus gives 120 and a
                // second minus stays at 120.
                SettingRow(nav, "Size", "Applies right away.", $"{Mod.MinimapSize.Value}px",
                    () => Mod.MinimapSize.Value = Math.Max(120, Mod.MinimapSize.Value - 20),
                    () => Mod.MinimapSize.Value = Math.Min(480, Mod.MinimapSize.Value + 20), save: true);
                // Zoom is changed through Minimap.StepZoom rather than by writing the entry here,
                // so the limits come from that method.
                SettingRow(nav, "Zoom", "Bigger = closer. Also + and - in game.", $"×{Mod.MinimapZoom.Value:0.0#}",
                    () => Minimap.StepZoom(-1), () => Minimap.StepZoom(1), save: true);
            }

            // A QuestHudMax of 0 or below means Fit screen. Minus from 1 or 0 gives 0; plus from 0
            // gives 1, and plus stops at 30.
            if (Feature(nav, "Compact deal list on screen", Kind.QoL,
                    "The quest list on the left: one line per deal (customer, time left, product, place), open windows first, then soonest. Deals that don't fit on screen fold into \"+N more deals\". Story quests always show in full.",
                    Mod.CompactQuestHud))
                SettingRow(nav, "Deals shown", "Most deal lines at once. Fit screen = as many as fit above the hotbar.",
                    Mod.QuestHudMax.Value <= 0 ? "Fit screen" : $"{Mod.QuestHudMax.Value}",
                    () => Mod.QuestHudMax.Value = Mod.QuestHudMax.Value <= 1 ? 0 : Mod.QuestHudMax.Value - 1,
                    () => Mod.QuestHudMax.Value = Math.Min(30, Mod.QuestHudMax.Value + 1), save: true);

            Feature(nav, "Walk through employees", Kind.QoL,
                "You pass through your own workers instead of getting stuck. Everyone else stays solid.", Mod.GhostStaff);
        }

        if (page == Tab.SetAuto)
        {
            // ---- Automation: things the game does for you --------------------
            var auto = Group("Automation");
            // Auto orders has no sub-settings, so the returned flag is ignored.
            Feature(auto, "Auto orders", Kind.Convenience,
                "Runs your repeat deliveries at normal Deliveries prices. Each order also has its own switch.", Mod.EnableAutoOrders,
                hostOnly: true);

            // The deal-time picker and the two silencing options below are drawn only while
            // auto-accept is on and not paused.
            if (Feature(auto, "Auto-accept deals", Kind.Convenience,
                    "Accepts customer offers for you. You still have to deliver, and a missed deal still hurts.",
                    Mod.AutoAcceptDeals, hostOnly: true))
            {
                // When in the day the accepted deal is due; if the chosen window has
                // already passed, the earliest open one is used.
                var row = Ui.Row(auto, 10f, 24);
                Ui.Label(row, "Deal time", 16, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 100f);
                // Each pair is the stored window key and its button label; the stored key Evening
                // is shown as Night.
                foreach (var (window, name) in new[]
                {
                    ("Earliest", "Earliest"), ("Morning", "Morning"), ("Afternoon", "Afternoon"),
                    ("Evening", "Night"), ("LateNight", "Late night"),
                })
                {
                    // Each button stores its key, saves the prefs at once and rebuilds, so the
                    // Accent highlight moves to the chosen window.
                    Ui.Button(row, name, () => { Mod.AutoAcceptWindow.Value = window; Mod.Prefs.SaveToFile(false); Rebuild(); },
                        104, 36, Mod.AutoAcceptWindow.Value == window ? Ui.Accent : Ui.Neutral, 14);
                }
                Ui.Spacer(row);
                Note(auto, "If that window has already passed today, the earliest open one is used.", 13, Ui.TextDim);
                Feature(auto, "Silent offer texts", Kind.QoL,
                    "Offers still land in Messages, just without the phone notification, since auto-accept answers them.",
                    Mod.MuteOfferTexts, sub: true);
                Feature(auto, "Hide \"Deal accepted\" message", Kind.QoL,
                    "No message when auto-accept takes a deal. Accepted deals still show in Empire > Deals.",
                    Mod.MuteAcceptToast, sub: true);
            }

            // Keep on hand moves in steps of 500, clamped to 0–100000 and shown through the game's
            // money formatter.
            if (Feature(auto, "Auto-launder", Kind.Balance,
                    "Every in-game hour, cash you carry goes into any business with free laundering capacity. Same capacity and time as in person.",
                    Mod.AutoLaunder, hostOnly: true))
                SettingRow(auto, "Keep on hand", "Cash it never launders, for buying things.",
                    MoneyManager.FormatAmount(Mod.AutoLaunderKeep.Value, false, false),
                    () => Mod.AutoLaunderKeep.Value = Math.Max(0, Mod.AutoLaunderKeep.Value - 500),
                    () => Mod.AutoLaunderKeep.Value = Math.Min(100000, Mod.AutoLaunderKeep.Value + 500), save: true);

            // The three options below all act on remote completion, so they are shown only while
            // Complete deals remotely is on.
            if (Feature(auto, "Complete deals remotely", Kind.Balance,
                    "A Complete button on each deal in Empire > Deals once the customer waits at the spot. Uses product from your pockets, best quality first; pay and rewards are the same as in person.",
                    Mod.RemoteDeals))
            {
                Feature(auto, "Also use property storage", Kind.Balance,
                    "Take product from shelves and racks at your properties too, so you don't have to carry it. Pockets are used first when quality is equal.",
                    Mod.RemoteDealsFromStorage, sub: true);
                // The Hide Auto-completed message option sits inside this if, so it appears only
                // when automatic completion is also on.
                if (Feature(auto, "Complete automatically", Kind.Balance,
                        "Deals complete by themselves as soon as the customer waits at the spot and the product is there. No click needed.",
                        Mod.AutoCompleteDeals, sub: true, hostOnly: true))
                    Feature(auto, "Hide \"Auto-completed\" message", Kind.QoL,
                        "No message after auto-complete; the deals simply disappear from the list.",
                        Mod.MuteAutoCompleteToast, sub: true);
                Feature(auto, "Skip the deal-complete popup", Kind.QoL,
                    "No big payment popup for deals completed from the phone. The money still arrives.",
                    Mod.MuteRemoteCompletePopup, sub: true);
            }

            // Minus from Instant jumps back to 10, otherwise it drops by 0.5 with a floor of 1.
            // Plus at 10 or more sets InstantSpeed, otherwise it adds 0.5. Values are rounded to
            // two decimals; for example, 9.5 plus gives 10.0, and a further plus shows Instant.
            if (Feature(auto, "Faster deliveries", Kind.Balance,
                    "Supplier deliveries (phone and auto orders) arrive sooner. New orders only.", Mod.EnableDeliverySpeed,
                    hostOnly: true))
                SettingRow(auto, "Delivery speed", "2 = arrives in half the time. The last step is instant.",
                    DeliveryTimePatch.Instant ? "Instant" : $"×{Mod.DeliverySpeed.Value:0.0#}",
                    () => Mod.DeliverySpeed.Value = DeliveryTimePatch.Instant ? 10f : Math.Max(1f, (float)Math.Round(Mod.DeliverySpeed.Value - 0.5f, 2)),
                    () => Mod.DeliverySpeed.Value = Mod.DeliverySpeed.Value >= 10f ? DeliveryTimePatch.InstantSpeed : (float)Math.Round(Mod.DeliverySpeed.Value + 0.5f, 2),
                    save: true);

            // This Feature call ends with a semicolon, so the braced block after it is a plain
            // scope. The wage-source row is drawn whatever the auto-pay toggle says, which fits
            // its note that the Pay buttons use it too.
            Feature(auto, "Auto-pay employees", Kind.Convenience,
                "Pays unpaid staff their normal wage every in-game hour.", Mod.AutoPayEmployees, hostOnly: true);
            {
                var row = Ui.Row(auto, 10f, 24);
                Ui.Label(row, "Pay wages from", 16, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 150f);
                // The first element of each pair is the string stored in PayFrom; the second is
                // only the button label.
                foreach (var (key, name) in new[] { ("Bank", "Bank"), ("Cash", "Cash on me"), ("CashThenBank", "Cash, then bank") })
                {
                    Ui.Button(row, name, () => { Mod.PayFrom.Value = key; Mod.Prefs.SaveToFile(false); Rebuild(); },
                        150, 36, Mod.PayFrom.Value == key ? Ui.Accent : Ui.Neutral, 14);
                }
                Ui.Spacer(row);
                Note(auto, "Used by auto-pay and by the Pay buttons in Empire → Staff.", 13, Ui.TextDim);
            }
        }

        if (page == Tab.SetGeneral)
        {
            // Show, hide, or turn off individual Empire pages. Hiding only tidies the view;
            // hidden pages keep working when their features are on (auto orders still run).
            var tabs = Group("Empire pages");
            Ui.Label(tabs, "Pick which pages the Empire app shows. Hidden pages keep working (auto orders still run); they're just out of the way.", 14, Ui.TextDim, TextAnchor.MiddleLeft);
            // Pages are laid out three to a row, and Skip/Take leave the last row short; for
            // example, seven pages give rows of 3, 3 and 1.
            for (var i = 0; i < EmpirePages.Length; i += 3)
            {
                var row = Ui.Row(tabs, 8f, 8);
                foreach (var (_, label) in EmpirePages.Skip(i).Take(3))
                {
                    var shown = !PageHidden(label);
                    Ui.Label(row, label, 16, null, TextAnchor.MiddleLeft, false, 0f, 130f);
                    // The button passes the current shown flag as the new hidden state, so a shown
                    // page becomes hidden and a hidden page becomes shown.
                    Ui.Button(row, shown ? "Shown" : "Hidden", () => { SetPageHidden(label, shown); Rebuild(); }, 110, 34,
                        shown ? Ui.Accent : Ui.Neutral, 14);
                    Ui.Spacer(row, 0.2f);
                }
                Ui.Spacer(row);
            }
        }

        if (page == Tab.SetProd)
        {
            var prod = Group("Inventory & production");
            // Turning the feature on calls Stacks.Apply, and turning it off calls ApplyAndSplit.
            // Every lowering button below also uses ApplyAndSplit, and every raising button uses
            // Apply.
            if (Feature(prod, "Bigger stacks", Kind.Balance,
                    "More items per slot: fewer trips and more storage. Applies right away.", Mod.EnableStacks,
                    () => { if (Mod.EnableStacks.Value) Stacks.Apply(); else Stacks.ApplyAndSplit(); }, hostOnly: true))
            {
                // Stack size steps by 1 within 1–50, and Stack cap steps by 100 within 20–9999.
                SettingRow(prod, "Stack size", "Multiplies every stackable item.", $"×{Mod.StackMultiplier.Value}",
                    () => { Mod.StackMultiplier.Value = Math.Max(1, Mod.StackMultiplier.Value - 1); Stacks.ApplyAndSplit(); },
                    () => { Mod.StackMultiplier.Value = Math.Min(50, Mod.StackMultiplier.Value + 1); Stacks.Apply(); }, save: true);
                SettingRow(prod, "Stack cap", "Largest stack allowed after multiplying.", $"{Mod.StackCap.Value}",
                    () => { Mod.StackCap.Value = Math.Max(20, Mod.StackCap.Value - 100); Stacks.ApplyAndSplit(); },
                    () => { Mod.StackCap.Value = Math.Min(9999, Mod.StackCap.Value + 100); Stacks.Apply(); }, save: true);
                Note(prod, "Lowering splits stacks that are now too big into free slots (inventory, shelves, storage, vehicles, docks). Nothing is deleted.", 13, Ui.TextDim);
            }

            // The oversize warning is outside the feature's if, so a Split now button is offered
            // even with Bigger stacks off. Each entry is shown as its first tuple field, then
            // second/third.
            var big = Stacks.Oversize();
            if (big.Count > 0)
            {
                var row = Ui.Row(prod, 10f, 24);
                Ui.Label(row, "Too big right now: " + string.Join(",  ", big.Select(o => $"{o.Item1} {o.Item2}/{o.Item3}")),
                    13, Ui.Warn, TextAnchor.MiddleLeft);
                Ui.Button(row, "Split now", () => { Stacks.ApplyAndSplit(); Rebuild(); }, 120, 34, Ui.Neutral, 14);
            }

            // A MixMax of 0 means no override. The row then shows Mixing.GameMax when it is known,
            // or a dash. Values step by 20 within 0–1000, and every change calls
            // Mixing.Tick(force: true).
            if (Feature(prod, "Bigger mixing batches", Kind.Balance,
                    "Mixing stations mix more units at once; the \"start mixing at\" threshold goes up to the same amount.", Mod.EnableMixing,
                    () => Mixing.Tick(force: true), hostOnly: true))
                SettingRow(prod, "Max batch",
                    (Mixing.GameMax > 0 ? $"Game default {Mixing.GameMax}. " : "") + "Applies from the next mix.",
                    Mod.MixMax.Value <= 0 ? (Mixing.GameMax > 0 ? $"{Mixing.GameMax}" : "–") : $"{Mod.MixMax.Value}",
                    () => { Mod.MixMax.Value = Math.Max(0, Mod.MixMax.Value - 20); Mixing.Tick(force: true); },
                    () => { Mod.MixMax.Value = Math.Min(1000, Mod.MixMax.Value + 20); Mixing.Tick(force: true); }, save: true);
        }

        if (page == Tab.SetStaff)
        {
            // ---- Staff ---------------------------------------------------------------
            var staff = Group("Employees");
            if (Feature(staff, "Employee tweaks", Kind.Balance,
                    "Speed and how much each type of worker can handle. Host only, applies within a few seconds.", Mod.EnableEmployeeTweaks,
                    () => EmployeeTweaks.Tick(force: true), hostOnly: true))
            {
                // Every worker type in EmployeeTweaks.Types gets its own subheading. Work speed
                // runs 0.5–5 and walk speed 0.5–3, both in rounded steps of 0.25.
                foreach (var t in EmployeeTweaks.Types)
                {
                    SubHeading(staff, t.Name);
                    SettingRow(staff, "Work speed", "How fast they do each job.", $"×{t.Work.Value:0.0#}",
                        () => { t.Work.Value = Math.Max(0.5f, (float)Math.Round(t.Work.Value - 0.25f, 2)); EmployeeTweaks.Tick(force: true); },
                        () => { t.Work.Value = Math.Min(5f, (float)Math.Round(t.Work.Value + 0.25f, 2)); EmployeeTweaks.Tick(force: true); }, save: true);
                    SettingRow(staff, "Walk speed", "How fast they walk between jobs.", $"×{t.Walk.Value:0.0#}",
                        () => { t.Walk.Value = Math.Max(0.5f, (float)Math.Round(t.Walk.Value - 0.25f, 2)); EmployeeTweaks.Tick(force: true); },
                        () => { t.Walk.Value = Math.Min(3f, (float)Math.Round(t.Walk.Value + 0.25f, 2)); EmployeeTweaks.Tick(force: true); }, save: true);
                    LimitRow(staff, "Max " + t.CapacityName.ToLowerInvariant() + " per worker", t.MaxItems, t.GameItems);
                    // A route limit row appears only for types that carry a MaxRoutes entry.
                    if (t.MaxRoutes != null)
                        LimitRow(staff, "Max routes per worker", t.MaxRoutes, t.GameRoutes);
                }
                SubHeading(staff, "Workers per property");
                foreach (var p in Stock.OwnedProperties())
                {
                    var game = EmployeeTweaks.GamePropertyStaff(p);
                    var set = EmployeeTweaks.GetPropertyStaff(p.PropertyCode);
                    // A property is skipped when it has neither a positive game default nor a
                    // positive override.
                    if (game <= 0 && set <= 0) continue;
                    // A set of 0 means the game default is used. Minus resets to 0 once set-1
                    // would reach the default, and plus starts from the shown value, capped at the
                    // larger of the default and MaxPropertyStaff. Example: with default 4, a cap
                    // of 8 and set 0, plus gives 5, and minus from 5 gives 0, which shows 4 again.
                    SettingRow(staff, p.PropertyName,
                        $"Game default {game}, now {p.Employees.Count} working here.",
                        $"{(set > 0 ? set : game)}",
                        () => EmployeeTweaks.SetPropertyStaff(p.PropertyCode, set <= 0 ? 0 : set - 1 <= game ? 0 : set - 1),
                        () => EmployeeTweaks.SetPropertyStaff(p.PropertyCode,
                            Math.Min(Math.Max(game, EmployeeTweaks.MaxPropertyStaff(p.PropertyCode)), (set > 0 ? set : game) + 1)), save: true);
                }
                Note(staff, "Lowering a limit doesn't fire anyone or unassign anything you already set up; it only blocks adding more.", 13, Ui.TextDim);
            }

            // Switching this off calls SetWaitOutsidePatch.RestoreAll; switching it on only saves
            // the flag.
            Feature(staff, "Staff wait in place (experimental)", Kind.Balance,
                "Idle workers wait where they finished instead of walking outside, so they start the next job sooner. Turn off if a worker stops doing a job.",
                Mod.StaffWaitInPlace, () => { if (!Mod.StaffWaitInPlace.Value) SetWaitOutsidePatch.RestoreAll(); }, hostOnly: true);
        }

        if (page == Tab.SetEco)
        {
            // ---- Economy ---------------------------------------------------------------
            var eco = Group("Economy");
            // Base spending steps by 0.5 within 0.5–10.
            if (Feature(eco, "Customer spending boost", Kind.Balance,
                    "Bigger customer budgets and orders. New deals only.", Mod.EnableSpending, hostOnly: true))
            {
                SettingRow(eco, "Base spending", "Multiplies weekly customer budgets.", $"×{Mod.SpendMultiplier.Value:0.0#}",
                    () => Mod.SpendMultiplier.Value = Math.Max(0.5f, Mod.SpendMultiplier.Value - 0.5f),
                    () => Mod.SpendMultiplier.Value = Math.Min(10f, Mod.SpendMultiplier.Value + 0.5f), save: true);
                // The rank bonus is stored as a fraction within 0–1, in rounded steps of 0.05, and
                // shown as a percent; 0.15 shows +15%.
                SettingRow(eco, "Rank bonus",
                    $"Extra per rank. You are {Prices.RankName()}: total ×{Prices.Factor():0.0#}.", $"+{Mod.RankBonus.Value * 100f:0}%",
                    () => Mod.RankBonus.Value = Math.Max(0f, (float)Math.Round(Mod.RankBonus.Value - 0.05f, 2)),
                    () => Mod.RankBonus.Value = Math.Min(1f, (float)Math.Round(Mod.RankBonus.Value + 0.05f, 2)), save: true);
            }

            // Economy.ApplyLaunder is passed as the toggle callback and is also called after each
            // multiplier change (1–20 in steps of 0.5), so capacities update at once.
            if (Feature(eco, "Laundering boost", Kind.Balance,
                    "Businesses can launder more per day. Applies right away.", Mod.EnableLaunder, Economy.ApplyLaunder, hostOnly: true))
                SettingRow(eco, "Capacity", "Multiplies each business's daily limit.", $"×{Mod.LaunderMultiplier.Value:0.0#}",
                    () => { Mod.LaunderMultiplier.Value = Math.Max(1f, Mod.LaunderMultiplier.Value - 0.5f); Economy.ApplyLaunder(); },
                    () => { Mod.LaunderMultiplier.Value = Math.Min(20f, Mod.LaunderMultiplier.Value + 0.5f); Economy.ApplyLaunder(); }, save: true);

            Feature(eco, "Unlimited casino bets", Kind.Balance,
                "Blackjack and Ride the Bus: bet as much cash as you carry instead of the $1,000 table limit. " +
                "(The box to type your bet under the slider is always there.) Applies the next time you sit down.",
                Mod.UnlimitedCasino);

            // Lift the game's 10-customer cap per dealer. Host only.
            if (Feature(eco, "More customers per dealer", Kind.Balance,
                    "Dealers can take more customers than the game's 10. Assign them in the game's dealer app (it lists only the first 10) or in Empire → Dealers with \"Manage dealer customers\" on.",
                    Mod.EnableDealerLimit, hostOnly: true))
                SettingRow(eco, "Customers per dealer", "Game default 10.", $"{Mod.DealerLimit.Value}",
                    () => Mod.DealerLimit.Value = Math.Max(10, Mod.DealerLimit.Value - 5),
                    () => Mod.DealerLimit.Value = Math.Min(50, Mod.DealerLimit.Value + 5), save: true);
            // The Economy check card is built from live numbers and goes below the economy
            // settings on this tab only.
            BuildEconomy();
        }

        if (page == Tab.SetPhone)
        {
            var phone = Group("Phone shortcuts");
            Feature(phone, "Manage dealers from the phone", Kind.Balance,
                "Dealers tab: collect their cash into your pocket and give them product straight from a property's shelves, without visiting them.", Mod.RemoteDealers);
            Feature(phone, "Manage dealer customers", Kind.QoL,
                "Dealers tab: assign customers to a dealer or take them away, and \"Assign customers by area\", without the Dealers app.", Mod.RemoteDealerCustomers);
            Feature(phone, "Quick actions on lists", Kind.QoL,
                "Extra buttons: repeat a delivery as an auto order (Deliveries), reorder a stock item when it runs low (Stock).", Mod.QuickActions);
            Feature(phone, "Launder from the phone", Kind.Balance,
                "Start laundering from the Laundering tab without walking to the business. Uses the cash on you, same limits and time as in person.", Mod.RemoteLaunder);
        }
    }

    /// <summary>
    /// Draws an int limit in which 0 means the game default. Minus keeps 0 at 0, and resets to 0
    /// when the default is known and value-step would reach it; otherwise it floors at 0. Plus
    /// starts from the value, or from the default when the value is 0, and caps at max. Example:
    /// with default 6 and value 0, plus gives 7, and minus from 7 gives 0.
    /// </summary>
    private void LimitRow(Transform card, string title, MelonLoader.MelonPreferences_Entry<int> entry, int game, int step = 1, int max = 60)
    {
        var value = entry.Value; // 0 = game default
        // A game default of 0 or less is treated as unknown, and the row then shows a dash until
        // one is read.
        var note = game > 0 ? $"Game default {game}." : "Game default is read from your first worker of this type.";
        SettingRow(card, title, note,
            value > 0 ? $"{value}" : (game > 0 ? $"{game}" : "–"),
            () => { entry.Value = value <= 0 ? 0 : (game > 0 && value - step <= game ? 0 : Math.Max(0, value - step)); EmployeeTweaks.Tick(force: true); },
            () => { entry.Value = Math.Min(max, (value > 0 ? value : Math.Max(game, 0)) + step); EmployeeTweaks.Tick(force: true); }, save: true);
    }

    /// <summary>
    /// Group adds a card with an accented title and returns it, so callers hang their feature rows
    /// on that card.
    /// </summary>
    private Transform Group(string title)
    {
        var card = Ui.Card(_content);
        Ui.Label(card, title, 20, Ui.Accent, TextAnchor.MiddleLeft, true);
        return card;
    }

    /// <summary>
    /// Any kind other than QoL and Convenience, Balance included, falls to the Changes balance
    /// label in the warning colour.
    /// </summary>
    private static (string Label, Color Color) KindStyle(Kind k) => k switch
    {
        Kind.QoL => ("QoL", Ui.Accent),
        Kind.Convenience => ("Convenience", new Color(0.35f, 0.6f, 0.95f, 1)),
        _ => ("Changes balance", Ui.Warn),
    };

    /// <summary>
    /// The badge label has a fixed 160px width, so the descriptions in the legend line up in one
    /// column.
    /// </summary>
    private void LegendRow(Transform card, Kind k, string text)
    {
        var row = Ui.Row(card, 10f);
        var (label, color) = KindStyle(k);
        Ui.Label(row, label, 15, color, TextAnchor.MiddleLeft, true, 0f, 160f);
        Ui.Label(row, text, 15, Ui.TextDim, TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Builds one feature row, with a text column (title, badge and help) and a button on the
    /// right. It returns true only when the feature is on and not paused, and callers use that to
    /// decide whether to draw its sub-settings. Sub rows pass 24 instead of 0 to Ui.Row, use a
    /// smaller title and get no badge.
    /// </summary>
    private bool Feature(Transform card, string title, Kind kind, string help, MelonLoader.MelonPreferences_Entry<bool> entry,
                         Action onChanged = null, bool sub = false, bool hostOnly = false)
    {
        var paused = hostOnly && Guest.Active;
        var row = Ui.Row(card, 10f, sub ? 24 : 0);
        // The vertical layout stacks the help text under the title, and flexibleWidth 1 lets this
        // column take the spare width, so the button stays at the right edge.
        var text = new GameObject("Text");
        text.transform.SetParent(row, false);
        text.AddComponent<RectTransform>();
        var tv = text.AddComponent<VerticalLayoutGroup>();
        tv.childControlHeight = true;
        tv.childControlWidth = true;
        text.AddComponent<LayoutElement>().flexibleWidth = 1f;

        var head = Ui.Row(text.transform, 10f);
        Ui.Label(head, title, sub ? 17 : 19, null, TextAnchor.MiddleLeft, true, 0f, -1f);
        if (!sub)
        {
            var (badge, color) = KindStyle(kind);
            Ui.Label(head, badge, 13, color, TextAnchor.MiddleLeft, true);
        }

        Ui.Label(text.transform, help, 14, Ui.TextDim, TextAnchor.MiddleLeft);

        // A paused feature shows only a toast button and reports false, which hides its
        // sub-settings. The entry itself is left untouched, so the setting is kept for the
        // player's own game.
        if (paused)
        {
            Ui.Button(row, "PAUSED", () => Ui.Toast("Paused while you're a guest on another player's server"),
                110, 40, Ui.Neutral, 16);
            return false;
        }

        Ui.Button(row, entry.Value ? "ON" : "OFF", Toggle, 110, 40, entry.Value ? Ui.Accent : Ui.Neutral, 16);
        return entry.Value;

        // The value is flipped before onChanged runs, so callbacks such as the Stacks one read the
        // new state. The prefs are then saved and the page rebuilt so the button label and any
        // sub-rows follow.
        void Toggle()
        {
            entry.Value = !entry.Value;
            onChanged?.Invoke();
            Mod.Prefs.SaveToFile(false);
            Rebuild();
        }
    }

    /// <summary>
    /// Turns an Economy.Snapshot into a per-day summary, dividing the weekly customer spend, modded
    /// and vanilla, by 7.
    /// </summary>
    private void BuildEconomy()
    {
        var snap = Economy.Snapshot();
        var card = Ui.Card(_content);
        Ui.Label(card, "Economy check", 22, null, TextAnchor.MiddleLeft, true);

        var perDayBudget = snap.WeeklySpendModded / 7f;
        var perDayVanilla = snap.WeeklySpendVanilla / 7f;
        Row(card, "Customers", $"{snap.Customers} unlocked  ·  {snap.CustomersWithDealer} with a dealer");
        Row(card, "Customer budget / day", MoneyManager.FormatAmount(perDayBudget, false, false) +
            "   (vanilla " + MoneyManager.FormatAmount(perDayVanilla, false, false) + ")");
        // With no businesses owned, a text note replaces the laundering amounts.
        Row(card, "Laundering / day", snap.Businesses.Count == 0 ? "no businesses owned" :
            MoneyManager.FormatAmount(snap.LaunderPerDay, false, false) +
            "   (vanilla " + MoneyManager.FormatAmount(snap.LaunderPerDayVanilla, false, false) + ")");
        // The in-progress row is added only when some cash is actually being laundered.
        if (snap.LaunderInProgress > 0)
            Row(card, "Being laundered now", MoneyManager.FormatAmount(snap.LaunderInProgress, false, false));

        // The ratio is daily customer budget over daily laundering capacity. Example: a budget of
        // 3000 per day against 1000 laundered gives 3.0, above 1.5, so the verdict suggests the
        // current multiplier times 3; at ×2 that is ×6.0. Below 0.7, more spending is suggested,
        // and with no laundering the ratio is 0 and the first message is used.
        var ratio = snap.LaunderPerDay > 0 ? perDayBudget / snap.LaunderPerDay : 0f;
        var verdict = snap.LaunderPerDay <= 0 ? "Buy a business to launder cash."
            : ratio > 1.5f ? $"Customers can pay about {ratio:0.0}× what you can launder. Lower customer spending or raise laundering capacity to about ×{Mod.LaunderMultiplier.Value * ratio:0.0}."
            : ratio < 0.7f ? "You can launder more than customers will pay; spending could go up."
            : "Customer budgets and laundering are roughly in balance.";
        // Only the over-budget case, a ratio above 1.5, is drawn in the warning colour.
        Ui.Label(card, verdict, 15, ratio > 1.5f ? Ui.Warn : Ui.TextDim, TextAnchor.MiddleLeft);
        Ui.Label(card, "Budget is the most customers will spend if you supply every deal; dealers take their cut out of it.",
            13, Ui.TextDim, TextAnchor.MiddleLeft);
    }
}

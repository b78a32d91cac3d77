using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

namespace ScheduleTweaks
{
    public abstract partial class TweaksApp : PhoneApp
    {
        private static void Row(Transform card, string label, string value)
        {
            Transform r = Ui.Row(card);
            // The label has a fixed 240 width so every value starts in the same column.
            Ui.Label(r, label, 16, Ui.TextDim, TextAnchor.MiddleLeft, false, 0f, 240f);
            Ui.Label(r, value, 16, null, TextAnchor.MiddleLeft);
        }
        // A settings row with a −/value/+ stepper on the right. Each step saves the
        // preferences and redraws the page.
        private void SettingRow(Transform card, string title, string help, string value,
                                Action down, Action up, bool sub = false, bool save = true)
        {
            // Sub-settings get 24 of padding so they sit indented under their parent setting.
            Transform r = Ui.Row(card, 10f, sub ? 24 : 0);
            var text = new GameObject("Text");
            text.transform.SetParent(r, false);
            text.AddComponent<RectTransform>();
            var vl = text.AddComponent<VerticalLayoutGroup>();
            // The layout group sizes both labels, so long help text wraps inside the column
            // instead of overflowing it.
            vl.childControlHeight = vl.childControlWidth = true;
            // Flexible width lets the title and help take the leftover space, which pushes the
            // stepper to the right edge.
            text.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Ui.Label(text.transform, title, sub ? 17 : 19, null, TextAnchor.MiddleLeft);
            Ui.Label(text.transform, help, 14, Ui.TextDim, TextAnchor.MiddleLeft, false);
            Ui.Button(r, "−", () => { down(); if (save) Mod.Prefs.SaveToFile(false); Rebuild(); },
                48f, 40f, null, 16);
            // The fixed 90 width keeps the −/+ buttons in the same place on every row, however
            // long the value text is.
            Ui.Label(r, value, 19, Ui.Accent, TextAnchor.MiddleCenter, true, 0f, 90f);
            Ui.Button(r, "+", () => { up(); if (save) Mod.Prefs.SaveToFile(false); Rebuild(); },
                48f, 40f, null, 16);
        }
        // A muted line of help under a group of rows.
        private static void Note(Transform card, string text, int size = 13, Color? color = null)
        {
            // This uses the same 24 padding as sub-settings, so notes line up with the rows they
            // explain.
            Transform r = Ui.Row(card, 10f, 24);
            Ui.Label(r, text, size, color ?? Ui.TextDim, TextAnchor.MiddleLeft, false);
        }
        // The heading above a group of related rows.
        private static void SubHeading(Transform card, string text)
        {
            Transform r = Ui.Row(card, 10f, 12);
            Ui.Label(r, text, 18, Ui.TextMain, TextAnchor.MiddleLeft);
        }
        // One button per property, four to a row.
        private void PropertyPicker(Transform parent, List<Property> props, int selected,
                                    Action<int> pick, int disabled = -1, int padding = 0,
                                    Func<Property, bool> unavailable = null)
        {
            Transform row = null;
            for (int i = 0; i < props.Count; i++)
            {
                // A new row starts at every fourth property, so six properties give rows of four
                // and two. The first pass always sets row before any button is added.
                if (i % 4 == 0) row = Ui.Row(parent, 6f, padding);
                // Copy the index so each button's handler keeps its own property; the lambda would
                // otherwise capture the shared loop variable and see its final value.
                int idx = i;
                // && binds tighter than ||, so the unavailable check runs only when a callback was
                // given. The disabled index is always off, with or without it.
                bool off = idx == disabled || unavailable != null && unavailable(props[i]);
                // Clicking the selected or an off button does nothing. Only a real change calls
                // pick and redraws. The selected button is drawn in the accent colour even when it
                // is also off.
                Ui.Button(row, props[i].PropertyName, () => { if (!off && idx != selected) { pick(idx); Rebuild(); } },
                    180f, 38f, i == selected ? Ui.Accent : (off ? new Color(0.2f, 0.21f, 0.23f, 1f) : Ui.Neutral), 15);
            }
        }
        private void Empty(string msg)
        {
            // The message gets its own card, so an empty page still shows something in the content
            // area.
            Ui.Label(Ui.Card(_content), msg, 18, Ui.TextDim, TextAnchor.MiddleCenter, false);
        }

        // Tab bar buttons, and the tab they were built for.
        private readonly Dictionary<Tab, Button> _tabButtons = new Dictionary<Tab, Button>();
        /// <summary>
        /// (Tab)(-1) stands for "no tab built yet", so the first build never looks like the tab
        /// already on screen.
        /// </summary>
        private Tab _builtTab = (Tab)(-1);

        // Every live app.
        internal static readonly List<TweaksApp> Instances = new List<TweaksApp>();
        // Page -> { heading, description }.
        private static readonly Dictionary<Tab, (string Heading, string Sub)> Pages =
            new Dictionary<Tab, (string, string)>
        {
            [Tab.Today]      = ("Today", "What needs you right now. Only things you've switched on show up here."),
            [Tab.Deals]      = ("Deals", "Customer orders waiting for you, and what to bring."),
            [Tab.Dealers]    = ("Dealers", "Their stock, cash and customers at a glance."),
            [Tab.Stock]      = ("Stock", "What's on the shelves at each property."),
            [Tab.Staff]      = ("Staff", "Who works where, and who still needs paying today."),
            [Tab.Deliveries] = ("Deliveries", "Supplier orders and transfer vans on the road."),
            [Tab.Orders]     = ("Auto orders", "Repeat deliveries that order themselves."),
            [Tab.NewOrder]   = ("New auto order", "Build one from scratch, or repeat a past delivery."),
            [Tab.Transfers]  = ("Transfers", "Send a van with goods from one of your properties to another."),
            [Tab.Stations]   = ("Stations", "Packaging stations and brick presses: pack or unpack."),
            [Tab.Laundering] = ("Laundering", "Turn cash into clean bank money at your businesses."),
            [Tab.Recipes]    = ("Recipes", "Every mix you've found, in the order to mix it."),
            [Tab.SetGeneral] = ("General", "Minimap and moving around."),
            [Tab.SetAuto]    = ("Automation", "Things the mod can do for you at normal prices."),
            [Tab.SetProd]    = ("Production", "Stacks and mixing."),
            [Tab.SetStaff]   = ("Staff", "Worker speed, limits and staff per property."),
            [Tab.SetEco]     = ("Economy", "Customer spending, laundering, dealers and the casino."),
            [Tab.SetPhone]   = ("Phone shortcuts", "Do things from the phone instead of walking there.")
        };

        // The Empire pages and their pill labels.
        protected static readonly (Tab, string)[] EmpirePages =
        {
            (Tab.Today, "Today"), (Tab.Deals, "Deals"), (Tab.Dealers, "Dealers"),
            (Tab.Stock, "Stock"), (Tab.Deliveries, "Deliveries"), (Tab.Orders, "Auto orders"),
            (Tab.Transfers, "Transfers"), (Tab.Stations, "Stations"), (Tab.Recipes, "Recipes"),
            (Tab.Staff, "Staff"), (Tab.Laundering, "Laundering")
        };

        // Section headers by index, hidden when their section has nothing to show.
        private readonly Dictionary<int, GameObject> _headers = new Dictionary<int, GameObject>();
        // The search text next to each list, per page.
        private readonly Dictionary<string, string> _search = new Dictionary<string, string>();
        // Transfer destination, by index in the property list.
        private int _transferTo = 1;
        // What to send on the next transfer, item key -> amount.
        private readonly Dictionary<string, int> _transferPick = new Dictionary<string, int>();
        // Which dealers are open on the dealers page, by name.
        private readonly Dictionary<string, bool> _dealerOpen = new Dictionary<string, bool>();
        // How much of each item to give a dealer, keyed by dealer name and item key.
        private readonly Dictionary<string, int> _givePick = new Dictionary<string, int>();
        // Laundering amount per business, keyed by instance pointer.
        private readonly Dictionary<nint, int> _launderAmount = new Dictionary<nint, int>();
        private string _recipeType = "All";
        // How the recipe list and the finder are ordered, and which effects the finder looks for.
        private string _recipeSort = "Value";
        private string _finderSort = "Value";
        private readonly HashSet<string> _finderEffects = new HashSet<string>();
        // The most steps the Mix finder searches.
        private int _finderSteps = 4;
        // The mixers picked so far, in the order they go in.
        private readonly List<RecipeFinder.Mixer> _builderChain = new List<RecipeFinder.Mixer>();
        // Which order rules are open to edit.
        private readonly HashSet<OrderRule> _editingOrders = new HashSet<OrderRule>();
        protected TweaksApp() { }

        /// <summary>
        /// The new value is saved at once, and the page is redrawn so the toggle shows the flipped
        /// state.
        /// </summary>
        private void ToggleAutoPay()
        {
            Mod.AutoPayEmployees.Value = !Mod.AutoPayEmployees.Value;
            Mod.Prefs.SaveToFile(false);
            Rebuild();
        }
        /// <summary>
        /// Redraw so the staff who were just paid no longer show as unpaid.
        /// </summary>
        private void PayAllUnpaid() { Staff.PayAllUnpaid(false); Rebuild(); }
    }
}

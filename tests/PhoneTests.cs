// The phone apps as a player uses them: opening and closing, Empire's pages and hidden pages, watched
// pages refreshing, every Control row, guest mode, and a per-frame task switched off after an error.
using System.Linq;
using Example;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>
/// Drives the phone through a Host from Game.Start, clicking buttons by their label and reading
/// rendered text, then checks both the screen and the saved preferences text from Game.Cfg. The
/// helpers find widgets by walking the Unity transform tree from a visible label: Side is the
/// navigation column, Header is the current page title, and RowOf and Value give a setting's row
/// and the value it shows. Open exits any active app before opening the next one, so every page
/// switch starts from the home screen. The tests change static game state such as Phone.ActiveApp,
/// InstanceFinder.IsServer, Registry.Instance and Business.OwnedBusinesses, and each one calls
/// Game.Start before it begins.
/// </summary>
public class PhoneTests
{
    /// <summary>
    /// Every Empire tab label. The first test clicks each one and expects the page header to read
    /// the same text. The guest test uses the list to decide which pages must carry the host
    /// warning.
    /// </summary>
    static readonly string[] EmpireTabs = new[] { "Today", "Deals", "Dealers", "Stock", "Deliveries", "Auto orders", "Transfers", "Stations", "Recipes", "Staff", "Laundering" };
    /// <summary>
    /// Every Control page. The stepper and switch sweep and the guest-warning loop both visit all
    /// of them.
    /// </summary>
    static readonly string[] ControlPages = new[] { "General", "Automation", "Production", "Staff", "Economy", "Phone shortcuts" };

    /// <summary>
    /// Passing this subtree to Click keeps a page label from matching the same text somewhere in
    /// the page content, such as a "Staff" row on the Control page.
    /// </summary>
    static Transform Side(Host h) => h.Screen.Find("Container/Side");

    /// <summary>
    /// The first Text under PageHeader is the title of the page now shown.
    /// </summary>
    static string Header(Host h) => h.Screen.Find("Container/ContentArea/List/Viewport/Content/PageHeader").GetComponentInChildren<Text>().text;

    // The row of a setting by its title.
    static Transform RowOf(Host h, string title)
    {
        // Takes the first Text whose whole text equals the title, and First throws
        // InvalidOperationException if there is none. It then climbs to the ancestor named "Text"
        // and returns that ancestor's parent as the row. If no ancestor has that name, t becomes
        // null and the loop throws.
        var t = h.Screen.GetComponentsInChildren<Text>().First(x => x.text == title).transform;
        while (t.name != "Text") t = t.parent;
        return t.parent;
    }

    /// <summary>
    /// Takes the last Text in the row that is not inside a Button, so the stepper's − and + labels
    /// are skipped and the shown value, such as "×1.0", is what remains.
    /// </summary>
    static string Value(Host h, string title) => RowOf(h, title).GetComponentsInChildren<Text>().Last(t => t.GetComponentInParent<Button>() == null).text;

    static void Open(Host h, string app, string page)
    {
        // Closing the current app first means OpenApp always starts from the home screen.
        if (Phone.ActiveApp != null) h.PressExit();
        h.OpenApp(app);
        h.Click(page, Side(h));
    }

    [Fact]
    public void Apps_close_from_closeApps_and_the_home_button_and_opening_one_closes_the_other()
    {
        var h = Game.Start();
        h.OpenApp("Empire");
        var empire = Phone.ActiveApp;
        // Closing is only checked after h.Frame(), so the close may take effect on the next frame
        // rather than during the call.
        h.Phone.RequestCloseApp();
        h.Frame();
        Assert.False(empire.transform.Find("Container").gameObject.activeSelf);
        Assert.True(h.Home.gameObject.activeSelf);

        h.OpenApp("Control");
        // The Control app's object is named ScheduleTweaksControl, and its home-screen icon
        // carries the same name, which is how the icon is found later in this test.
        Assert.Equal("ScheduleTweaksControl", Phone.ActiveApp.name);
        h.PressHomeButton();
        Assert.Null(Phone.ActiveApp);
        Assert.True(h.Home.gameObject.activeSelf);

        h.OpenApp("Empire");
        // Tapping the Control icon while Empire is open must hide Empire's container and land on
        // Control's first page, General.
        h.Home.appIcons.Single(b => b.name == "ScheduleTweaksControl").onClick.Invoke();
        h.Frame();
        Assert.Equal("ScheduleTweaksControl", Phone.ActiveApp.name);
        Assert.False(empire.transform.Find("Container").gameObject.activeSelf);
        Assert.Equal("General", Header(h));
    }

    [Fact]
    public void Empire_tabs_show_their_pages_and_Control_hides_pages_and_empty_sections()
    {
        var h = Game.Start();
        h.OpenApp("Empire");
        foreach (var tab in EmpireTabs)
        {
            h.Click(tab, Side(h));
            Assert.Equal(tab, Header(h));
        }

        Open(h, "Control", "General");
        // The Shown/Hidden button beside a page's name.
        Transform Pill(string page)
        {
            // The label must be a direct child of an object named "Row". Its Shown or Hidden
            // button is the next sibling after it.
            var label = h.Screen.GetComponentsInChildren<Text>().First(t => t.text == page && t.transform.parent.name == "Row").transform;
            return label.parent.GetChild(label.GetSiblingIndex() + 1);
        }
        // The pages are hidden in this order, and the saved HiddenPages list keeps the click
        // order.
        foreach (var page in new[] { "Stock", "Deliveries", "Auto orders", "Transfers", "Laundering", "Today" })
            h.Click("Shown", Pill(page));
        Assert.Contains("HiddenPages = \"Stock,Deliveries,Auto orders,Transfers,Laundering,Today\"", Game.Cfg());
        // Clicking "Hidden" on Today shows it again, so five pages stay hidden.
        h.Click("Hidden", Pill("Today"));

        // Empire was on Laundering: hiding it moved Empire to Today, hiding Today moved it to Deals.
        h.PressExit();
        h.OpenApp("Empire");
        // A section header disappears from the side column once none of its pages are listed,
        // while a section that still lists a page keeps its header.
        var side = h.Render(Side(h));
        Assert.DoesNotContain("SUPPLY", side);
        Assert.DoesNotContain("[Stock]", side);
        Assert.DoesNotContain("[Laundering]", side);
        Assert.Contains("PRODUCTION & MONEY", side);
        Assert.Contains("[Today]", side);
        Assert.Equal("Deals", Header(h));
    }

    [Fact]
    public void Watched_pages_rebuild_when_stock_or_deals_change_but_not_while_a_field_is_typed_in()
    {
        Il2CppScheduleOne.Storage.StorageEntity shelf = null;
        var h = Game.Start(w =>
        {
            // The shelf has 16 slots. The twelve products take 12 of them at 3 units each, which
            // leaves room for the baggie stack added later.
            shelf = World.Shelf(World.Property("Barn"), 16);
            for (int i = 0; i < 12; i++)
            {
                World.Product("p" + i, "Weed " + i);
                World.Put(shelf.ItemSlots, World.Item("p" + i, 3));
            }
        });
        Open(h, "Empire", "Stock");
        // Twelve lines give the page a search box; the player clicks into it.
        var search = Assert.Single(h.Fields());
        // Marks the search box as focused, as if the player were typing. The page must not rebuild
        // while it is focused, so after 5 seconds the new baggie is still missing.
        search.isFocused = true;
        World.Put(shelf.ItemSlots, World.Item("baggie", 5));
        h.Wait(5);
        Assert.DoesNotContain("Baggie", h.Render());

        // After h.Type, the page may rebuild again, and 2.5 seconds is enough for the next refresh
        // to show the 5 baggies.
        h.Type(search, "");
        h.Wait(2.5f);
        Assert.Contains("5   Baggie", h.Render());

        h.Click("Deals", Side(h));
        // Ann gets an NPC so she has a first name. Accepting her contract gives the Deals page a
        // deal to show without the tab being clicked again.
        var ann = new GameObject("Ann").AddComponent<Customer>();
        ann.gameObject.AddComponent<NPC>().FirstName = "Ann";
        ann.OfferedContractInfo = new ContractInfo { Payment = 300 };
        ann.PlayerAcceptedContract(EDealWindow.Evening);
        h.Wait(2.5f);
        Assert.Contains("1 deal to deliver", h.Render());
    }

    [Fact]
    public void Every_Control_switch_and_stepper_saves_and_switches_flip_and_run_their_hooks()
    {
        var h = Game.Start();
        foreach (var page in ControlPages)
        {
            Open(h, "Control", page);
            // Each stepper's + changes its value and saves; then each switch flips and saves (switching
            // one on can add its sub-settings below it, which come next).
            for (int i = 0; i < h.Buttons().Count(b => Host.LabelOf(b) == "+"); i++)
            {
                string cfg = Game.Cfg();
                // The grandparent of the i-th "+" button is taken as its row and passed to Click
                // as the scope.
                h.Click("+", h.Buttons().Where(b => Host.LabelOf(b) == "+").ElementAt(i).transform.parent.parent);
                Assert.NotEqual(cfg, Game.Cfg());
            }
            // The switches are looked up again on every pass because switching one on can insert
            // sub-setting rows with more switches. The loop ends once the index passes the current
            // count.
            for (int i = 0; ; i++)
            {
                var toggles = h.Buttons().Where(b => Host.LabelOf(b) is "ON" or "OFF").ToList();
                if (i >= toggles.Count) break;
                var row = toggles[i].transform.parent.parent;
                string title = row.GetComponentInChildren<Text>().text, was = Host.LabelOf(toggles[i]), cfg = Game.Cfg();
                h.Click(was, row);
                // The row is found again by its title because the page rebuilds after a click, so
                // the old button reference is not reused.
                Assert.NotEqual(was, Host.LabelOf(RowOf(h, title).GetComponentInChildren<Button>()));
                Assert.NotEqual(cfg, Game.Cfg());
            }
        }
        // Bigger stacks went off: its hook put the game's stack limits back.
        Assert.Equal(20, Registry.GetItem("baggie").StackLimit);
    }

    [Fact]
    public void Auto_accept_with_deal_time_Night_accepts_an_offer_for_the_evening()
    {
        Customer ann = null;
        var h = Game.Start(w =>
        {
            new GameObject("Selector").AddComponent<DealWindowSelector>();
            ann = new GameObject("Ann").AddComponent<Customer>();
            ann.gameObject.AddComponent<NPC>().FirstName = "Ann";
        });
        Open(h, "Control", "Automation");
        // The Deal time row only appears once Auto-accept is switched on.
        Assert.DoesNotContain("Deal time", h.Render());
        h.Click("OFF", RowOf(h, "Auto-accept deals"));
        // Choosing "Night" stores the game's Evening window in the preferences.
        h.Click("Night");
        Assert.Contains("AutoAcceptWindow = \"Evening\"", Game.Cfg());

        // The offer arrives after the setting is saved. Within 2 seconds it is accepted for a
        // window that starts at 1800, and a toast names the customer, the pay and the window.
        ann.NotifyPlayerOfContract(new ContractInfo { Payment = 300 }, null, true);
        h.Wait(2);
        Assert.Equal(1800, ann.CurrentContract.DeliveryWindow.WindowStartTime);
        Assert.Contains("Deal accepted: Ann, $300, evening", h.Toasts);
    }

    [Fact]
    public void Economy_laundering_boost_steps_within_bounds_and_the_check_card_sums_it_up()
    {
        Business shop = null;
        var h = Game.Start(w =>
        {
            shop = (Business)World.Property("Laundromat", launderCapacity: 1000);
            var c = new GameObject("Bob").AddComponent<Customer>();
            // Equal minimum and maximum weekly spend of 700 give the customer a fixed spend, so
            // the check card's money lines have exact values.
            c.customerData = new CustomerData { MinWeeklySpend = 700, MaxWeeklySpend = 700 };
            Customer.UnlockedCustomers.Add(c);
        });
        Open(h, "Control", "Economy");
        // "−" at ×1.0 leaves the value at ×1.0, which is the lower bound.
        h.Click("−", RowOf(h, "Capacity"));
        Assert.Equal("×1.0", Value(h, "Capacity"));
        // Two "+" steps go from ×1.0 through ×1.5 to ×2, which doubles the 1000 capacity to 2000
        // and saves LaunderMultiplier = 2.
        h.Click("+", RowOf(h, "Capacity"));
        h.Click("+", RowOf(h, "Capacity"));
        Assert.Equal(2000, shop.LaunderCapacity);
        Assert.Contains("LaunderMultiplier = 2", Game.Cfg());
        var check = h.Render(h.Card("Economy check"));
        Assert.Contains("1 unlocked  ·  0 with a dealer", check);
        Assert.Contains("$200   (vanilla $100)", check);
        Assert.Contains("$2,000   (vanilla $1,000)", check);

        // The button reads "ON" while the boost is active. Turning it off puts the capacity back
        // to 1000 and removes the Capacity stepper.
        h.Click("ON", RowOf(h, "Laundering boost"));
        Assert.Equal(1000, shop.LaunderCapacity);
        Assert.DoesNotContain("Capacity", h.Render());

        // With no owned business, rebuilding the Economy page gives the check card its no-business
        // message.
        Business.OwnedBusinesses.Clear();
        h.Click("Economy", Side(h));
        Assert.Contains("Buy a business to launder cash.", h.Render(h.Card("Economy check")));
    }

    [Fact]
    public void Production_split_now_splits_an_oversized_stack_into_free_slots()
    {
        var h = Game.Start();
        var slots = h.Inventory.hotbarSlots;
        // 150 baggies in one hotbar slot is over the 100 limit that the page reports.
        World.Put(slots, World.Item("baggie", 150));
        Open(h, "Control", "Production");
        Assert.Contains("Too big right now: Baggie 150/100", h.Render());
        h.Click("Split now");
        // The split leaves 100 in the first slot and 50 in the next one, and the toast counts one
        // stack split.
        Assert.Equal(new[] { 100, 50 }, slots.ToArray().Take(2).Select(s => s.Quantity));
        Assert.Contains("Split 1 big stacks into free slots", h.Toasts);
    }

    [Fact]
    public void A_guest_gets_paused_rows_warnings_and_the_balance_features_taken_back()
    {
        Business shop = null;
        MixingStation mixer = null;
        var h = Game.Start(w =>
        {
            // The player's settings saved in an earlier session.
            Game.Prefs("LaunderMultiplier = 2", "MixMax = 40");
            shop = (Business)World.Property("Laundromat", launderCapacity: 1000);
            mixer = new GameObject("Mixer").AddComponent<MixingStation>();
            shop.BuildableItems.Add(mixer);
        });
        // As host, the saved preferences are applied: capacity 2000, mix maximum 40 and baggie
        // stacks of 100.
        Assert.Equal((2000f, 40, 100), (shop.LaunderCapacity, mixer.MaxMixQuantity, Registry.GetItem("baggie").StackLimit));

        // After switching to guest, a periodic pass within 3.5 seconds logs the pause and puts
        // back the game's values of 1000, 10 and 20.
        InstanceFinder.IsServer = false;
        h.Wait(3.5f);
        Assert.Contains(h.Log, l => l.Contains("Guest on another player's server: balance features paused."));
        Assert.Equal((1000f, 10, 20), (shop.LaunderCapacity, mixer.MaxMixQuantity, Registry.GetItem("baggie").StackLimit));

        const string warning = "You are not the host";
        Open(h, "Control", "Automation");
        // As a guest the Auto orders row shows PAUSED, and clicking it only gives an explanatory
        // toast.
        h.Click("PAUSED", RowOf(h, "Auto orders"));
        Assert.Contains("Paused while you're a guest on another player's server", h.Toasts);
        // As a guest the Complete deals remotely row shows OFF.
        Assert.True(h.HasButton("OFF", RowOf(h, "Complete deals remotely")));
        foreach (var page in ControlPages)
        {
            h.Click(page, Side(h));
            Assert.Contains(warning, h.Render());
        }
        Open(h, "Empire", "Today");
        foreach (var tab in EmpireTabs)
        {
            h.Click(tab, Side(h));
            // The host warning appears on exactly these five Empire pages and on no other tab.
            Assert.Equal(tab is "Deals" or "Auto orders" or "Transfers" or "Stations" or "Staff", h.Render().Contains(warning));
        }
    }

    [Fact]
    public void A_task_that_throws_is_switched_off_until_the_next_scene_and_the_others_go_on()
    {
        var h = Game.Start();
        // The registry is gone: the new item check throws.
        var registry = Registry.Instance;
        // With the registry gone, the check throws once. The message appears once after 6 seconds
        // and still once 6 seconds later, so the task is not retried.
        Registry.Instance = null;
        h.Wait(6);
        const string off = "'new item check' stopped after an error and is switched off until the next load";
        Assert.Single(h.Log, l => l.Contains(off));
        h.Wait(6);
        Assert.Single(h.Log, l => l.Contains(off));
        // The phone still opens and closes after the failure, so the per-frame work other than the
        // failed task keeps running.
        h.OpenApp("Empire");
        h.PressHomeButton();
        Assert.Null(Phone.ActiveApp);

        // The next scene gives it another chance.
        Registry.Instance = registry;
        // Runs one frame with the registry back after the scene load. Nulling the registry again
        // then makes the re-armed task fail and log a second time.
        h.Mod.OnSceneWasInitialized(1, "Main");
        h.Frame();
        Registry.Instance = null;
        h.Wait(6);
        Assert.Equal(2, h.Log.Count(l => l.Contains(off)));
    }
}

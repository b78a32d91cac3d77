// Stock, deliveries, auto orders (pages, editor, hourly runs), delivery speed and order quantity.
using System;
using System.IO;
using System.Linq;
using Example;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class SupplyTests
{
    /// <summary>
    /// Auto-order rules for the loaded save live here, beside the station files; tests seed the
    /// file before start and read it back to check what was saved.
    /// </summary>
    private static string RulesFile => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleTweaks", "Player_SaveGame_1", "AutoOrders.json");

    // A delivery shop in the phone's delivery app selling these registry items.
    private static void Shop(Host h, string name, params string[] ids)
    {
        var s = new GameObject(name).AddComponent<DeliveryShop>();
        // The ShopInterface sits on the same GameObject, and its ShopName is the store name the
        // pages show, such as Gas-Mart.
        s.MatchingShop = s.gameObject.AddComponent<ShopInterface>();
        s.MatchingShop.ShopName = name;
        // Each id must already be in the registry when the shop is made.
        foreach (var id in ids) s.MatchingShop.Listings.Add(new ShopListing { Item = (StorableItemDefinition)Registry.GetItem(id) });
        h.DeliveryApp.deliveryShops.Add(s);
    }

    private static StringIntPair[] Pairs(string id, int qty) => new[] { new StringIntPair(id, qty) };

    /// <summary>
    /// The id is a fresh GUID and mins is the time still to go; 90 renders as "Arrives in 1 h 30
    /// min".
    /// </summary>
    private static DeliveryInstance Delivery(string store, string dest, int mins, EDeliveryStatus status, string id, int qty) =>
        new DeliveryInstance(Guid.NewGuid().ToString(), store, dest, 0, Pairs(id, qty), status, mins);

    /// <summary>
    /// Trimmed, non-empty rendered lines, so rows compare exactly and can be filtered by their
    /// first character.
    /// </summary>
    private static string[] Lines(Host host, Transform within = null) =>
        host.Render(within).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

    // The row holding a text that starts so.
    private static Transform RowOf(Host host, string text) =>
        host.Screen.GetComponentsInChildren<Text>().First(t => t.text.StartsWith(text)).transform.parent;

    [Fact]
    public void Stock_counts_loose_and_packed_apart_and_reorder_when_low_makes_a_watched_rule()
    {
        ItemSlot baggies = null;
        var host = Game.Start(h =>
        {
            Game.Prefs("QuickActions = true");
            var shelf = World.Shelf(World.Property("Barn")).ItemSlots;
            World.Product("og", "OG Kush");
            // 10 loose og, 3 og in baggies and 5 empty baggies; the baggie slot is kept so it can
            // be drained later.
            World.Put(shelf, World.Item("og", 10));
            World.Put(shelf, World.Item("og", 3, "baggie"));
            baggies = World.Put(shelf, World.Item("baggie", 5));
            Shop(h, "Gas-Mart", "baggie");
            // switched to When low before an item was added: it watches nothing
            Directory.CreateDirectory(Path.GetDirectoryName(RulesFile));
            File.WriteAllText(RulesFile, """[{"StoreName":"Gas-Mart","DestinationCode":"barn","Mode":"LowStock","Threshold":2,"Items":[]}]""");
        });
        host.OpenApp("Empire");
        host.Click("Stock");
        // Packed and loose og are separate rows, and only the Baggie row offers Reorder when low.
        Assert.Equal(new[] { "3   OG Kush (baggie)", "10   OG Kush (loose)", "5   Baggie   [Reorder when low]" },
            Lines(host).Where(l => char.IsDigit(l[0])));

        host.Click("Reorder when low");
        // The threshold becomes 5, the current baggie count, not the 2 in the seeded rule.
        Assert.Contains("Auto order: Baggie from Gas-Mart when below 5. Adjust it here.", host.Toasts);
        Assert.Contains("Gas-Mart  (dock 1)   [Order now]   [Done]", host.Render());
        Assert.Contains("\"LowStock\"", File.ReadAllText(RulesFile));

        host.Click("Stock");
        // 5 is not below 5, so the row shows ok and the button is gone.
        Assert.Contains("5   Baggie   ok  (reorder below 5)", Lines(host));
        Assert.False(host.HasButton("Reorder when low"));
        host.Click("Auto orders");
        // + on the rule's row raises the threshold from 5 to 6.
        host.Click("+", RowOf(host, "below 5"));
        host.Click("Stock");
        // 5 < 6 shows LOW; after all 5 are drained the row shows 0 and OUT.
        Assert.Contains("5   Baggie   LOW  (reorder below 6)", Lines(host));
        baggies.ChangeQuantity(-5);
        host.Click("Stock");
        Assert.Contains("0   Baggie   OUT  (reorder below 6)", Lines(host));
    }

    [Fact]
    public void Stock_page_without_properties_with_empty_storage_and_with_a_search_box_from_12_lines()
    {
        var host = Game.Start();
        host.OpenApp("Empire");
        host.Click("Stock");
        Assert.Contains("You don't own any properties yet.", host.Render());

        var shelf = World.Shelf(World.Property("Barn"), 12).ItemSlots;
        host.Click("Stock");
        Assert.Contains("Storage is empty.", host.Render());

        // Each pass adds one product and reopens the page; the search field appears only at 12
        // lines, so 11 give none.
        for (int i = 1; i <= 12; i++)
        {
            World.Product("p" + i, "Kush " + i);
            World.Put(shelf, World.Item("p" + i, i));
            host.Click("Stock");
            Assert.Equal(i < 12 ? 0 : 1, host.Fields().Count);
        }
        // The search ignores case and matches substrings: "kush 1" finds Kush 1 and Kush 10 to 12,
        // but not Kush 2.
        host.Type(host.Fields()[0], "kush 1");
        Assert.Equal(new[] { "1   Kush 1 (loose)", "10   Kush 10 (loose)", "11   Kush 11 (loose)", "12   Kush 12 (loose)" },
            Lines(host).Where(l => char.IsDigit(l[0])));
    }

    [Fact]
    public void Deliveries_lists_open_ones_soonest_first_and_repeats_them_as_auto_orders_with_their_status()
    {
        var host = Game.Start(h =>
        {
            Game.Prefs("QuickActions = true");
            World.Property("Barn");
            World.Property("Shed");
        });
        host.OpenApp("Empire");
        host.Click("Deliveries");
        Assert.Contains("No deliveries on the way.", host.Render());

        host.Deliveries.SendDelivery(Delivery("Gas-Mart", "barn", 90, EDeliveryStatus.InTransit, "baggie", 10));
        host.Deliveries.SendDelivery(Delivery("Hardware", "shed", 0, EDeliveryStatus.Waiting, "jar", 4));
        host.Deliveries.SendDelivery(Delivery("Hardware", "barn", 0, EDeliveryStatus.Completed, "brick", 1));
        host.Click("Deliveries");
        // The Completed delivery is left out. Waiting with 0 minutes comes before InTransit with
        // 90, and the 90 renders as 1 h 30 min.
        Assert.Equal(new[] { "Hardware  →  Shed   dock 1   Waiting for a free dock", "4× Jar",
                "Gas-Mart  →  Barn   dock 1   Arrives in 1 h 30 min", "10× Baggie" },
            Lines(host).SkipWhile(l => !l.Contains("→")).Where(l => !l.StartsWith("[Repeat")));

        // Repeat every day on the Gas-Mart card makes a daily rule and Repeat when low on the
        // Hardware card makes a low-stock rule; the page is reopened in between.
        host.Click("Repeat every day", host.Card("Gas-Mart"));
        host.Click("Deliveries");
        host.Click("Repeat when low", host.Card("Hardware"));
        // Each rule card shows its delivery's status: the daily one runs at 07:00, and the low one
        // watches the delivered item, Jar.
        string daily = host.Render(host.Card("Gas-Mart  (dock 1)")), low = host.Render(host.Card("Hardware  (dock 1)"));
        Assert.Contains("On the way · 1 h 30 min", daily);
        Assert.Contains("at 07:00", daily);
        Assert.Contains("Waiting for a free dock", low);
        Assert.Contains("when   [Jar]", low);
    }

    [Fact]
    public void New_auto_order_is_built_in_the_editor_ordered_now_repeated_from_history_paused_and_deleted()
    {
        var host = Game.Start(h =>
        {
            World.Property("Barn", docks: 2);
            Shop(h, "Gas-Mart", "baggie");
            Shop(h, "Hardware", "brick", "jar");
            h.Money.onlineBalance = 1000;
            h.Deliveries.DisplayedDeliveryHistory.Add(new DeliveryReceipt("r1", "Gas-Mart", "barn", 0, Pairs("baggie", 7)));
        });
        host.OpenApp("Empire");
        host.Click("Auto orders");
        host.Click("+ New auto order");
        host.Click("Hardware");
        host.Click("Create and add items");
        host.Click("+ Brick");
        host.Click("+ Jar");
        // Typing 15 and then one + on the Brick row ends at 20, the quantity sent.
        host.Type(host.Fields()[0], "15");
        host.Click("+", RowOf(host, "Brick"));
        host.Click("Remove", RowOf(host, "Jar"));
        // The label says dock 1 of 2, while the delivery below has LoadingDockIndex 1, so the
        // label counts from 1 and the index from 0.
        host.Click("+", RowOf(host, "dock 1 of 2"));
        host.Click("Order now");

        var d = host.Deliveries.Deliveries.ToArray().Single();
        Assert.Equal(("Hardware", "barn", 1, "brick", 20), (d.StoreName, d.DestinationCode, d.LoadingDockIndex, d.Items[0].String, d.Items[0].Int));
        // 1000 - 200 - 20 × 20 leaves 400, so $600 is charged in all, as the toast and the card's
        // Last line say.
        Assert.Equal(1000f - 200f - 20 * 20f, host.Money.onlineBalance);
        Assert.Contains("sent day 1, $600", host.Toasts);
        Assert.Contains("Last: sent day 1, $600", host.Render());

        host.Click("+ New auto order");
        // From the new-order screen this repeats the history receipt, so the Gas-Mart card lists
        // its 7 baggies.
        host.Click("Repeat every day");
        Assert.Contains("7× Baggie", host.Render(host.Card("Gas-Mart  (dock 1)")));
        host.Click("ON", host.Card("Gas-Mart  (dock 1)"));
        Assert.Contains("Paused", host.Render(host.Card("Gas-Mart  (dock 1)")));
        // Delete asks first: the card stays until Really delete? is clicked, and then the saved
        // rules lose it too.
        host.Click("Delete", host.Card("Hardware  (dock 2)"));
        Assert.Contains("Hardware  (dock 2)", host.Render());
        host.Click("Really delete?");
        Assert.DoesNotContain("Hardware", host.Render());
        var saved = File.ReadAllText(RulesFile);
        Assert.Contains("\"baggie\"", saved);
        Assert.DoesNotContain("Hardware", saved);
    }

    [Fact]
    public void Hourly_run_orders_daily_rules_once_after_their_hour_and_low_rules_when_short_and_nothing_is_on_the_way()
    {
        var host = Game.Start(h =>
        {
            World.Property("Barn", docks: 2);
            World.Put(World.Shelf(World.Property("Shed")).ItemSlots, World.Item("brick", 3));
            Shop(h, "Gas-Mart", "baggie");
            Shop(h, "Hardware", "brick", "jar");
            h.Money.onlineBalance = 5000;
            h.Clock.CurrentTime = 600;
            Directory.CreateDirectory(Path.GetDirectoryName(RulesFile));
            // Rule 1 is daily baggies and rule 2 is daily with no items. Rules 3 and 4 watch the
            // shed's 3 bricks, with thresholds 3 and 5.
            File.WriteAllText(RulesFile, """
                [{"StoreName":"Gas-Mart","DestinationCode":"barn","Items":[{"Id":"baggie","Qty":10}]},
                 {"StoreName":"Gas-Mart","DestinationCode":"barn","DockIndex":1},
                 {"StoreName":"Hardware","DestinationCode":"shed","Mode":"LowStock","WatchItemId":"brick","Threshold":3,"Items":[{"Id":"brick","Qty":10}]},
                 {"StoreName":"Hardware","DestinationCode":"shed","Mode":"LowStock","WatchItemId":"brick","Threshold":5,"Items":[{"Id":"jar","Qty":2}]}]
                """);
        });
        // One "store>destination:first item" entry per open delivery, joined with " | ".
        string Sent() => string.Join(" | ", host.Deliveries.Deliveries.ToArray().Select(d => $"{d.StoreName}>{d.DestinationCode}:{d.Items[0].String}"));
        host.PassMinutes(59);
        Assert.Equal("", Sent());
        // The 60th minute reaches the daily hour. Baggies are sent, and so is the jar order, since
        // 3 bricks is below 5. The brick rule waits because 3 is not below 3, and the itemless
        // rule is skipped with its reason written to the file.
        host.PassMinutes(1);
        Assert.Equal("Gas-Mart>barn:baggie | Hardware>shed:jar", Sent());
        Assert.Contains("skipped: the order has no items", File.ReadAllText(RulesFile));
        // An hour later nothing more is sent: the daily rule already ran and the jar delivery is
        // still on the way.
        host.PassMinutes(60);
        Assert.Equal("Gas-Mart>barn:baggie | Hardware>shed:jar", Sent());
    }

    [Theory]
    [InlineData(2f, 30)]
    [InlineData(100f, 1)]
    public void Delivery_speed_divides_the_shops_delivery_time(float speed, int minutes)
    {
        var host = Game.Start(h =>
        {
            Game.Prefs("EnableDeliverySpeed = true", $"DeliverySpeed = {speed}");
            Shop(h, "Gas-Mart", "baggie");
        });
        // Time asked for 10 units: speed 2 gives 30 minutes and speed 100 gives 1.
        Assert.Equal(minutes, host.DeliveryApp.deliveryShops[0].GetDeliveryTime(10));
    }

    [Fact]
    public void A_listings_quantity_field_takes_1500()
    {
        var host = Game.Start(h => Shop(h, "Gas-Mart", "baggie"));
        var entry = new GameObject("ListingEntry").AddComponent<ListingEntry>();
        entry.QuantityInput = entry.gameObject.AddComponent<InputField>();
        // A 3-character limit, so the 4-digit "1500" can only be taken if the limit is raised.
        entry.QuantityInput.characterLimit = 3;
        entry.Initialize(host.DeliveryApp.deliveryShops[0].MatchingShop.Listings[0]);
        host.Type(entry.QuantityInput, "1500");
        Assert.Equal(1500, entry.SelectedQuantity);
        Assert.Equal("1500", entry.QuantityInput.text);
    }
}

// Transfers between own properties: the Transfers page, "Send van", daily rules and their hourly run,
// and the van's arrival and unloading.
using System.IO;
using System.Linq;
using Example;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class TransfersTests
{
    /// <summary>
    /// Slot holding the 20 loose OG Kush on the Barn shelf, kept so tests can change its stock
    /// behind the page's back or check what a send left behind.
    /// </summary>
    private ItemSlot _loose;

    // Barn (one dock) with 20 loose and 15 jarred OG Kush, Motel without a dock, Warehouse with two docks;
    // a shop van with that many slots when vanSlots is given.
    private Host Open(int loose = 20, float bank = 1000f, int vanSlots = 0)
    {
        // Stock and money are set inside the start callback, so the Transfers page sees them on
        // its first render.
        var host = Game.Start(h =>
        {
            h.Money.onlineBalance = bank;
            var barn = World.Property("Barn");
            World.Property("Motel", docks: 0);
            World.Property("Warehouse", docks: 2);
            World.Product("og", "OG Kush");
            var shelf = World.Shelf(barn);
            _loose = World.Put(shelf.ItemSlots, World.Item("og", loose));
            World.Put(shelf.ItemSlots, World.Item("og", 15, "jar"));
            // The shop van's slot count sets the transfer van's capacity: with one slot the page
            // shows "/1 slots" instead of "/16".
            if (vanSlots > 0) Van("Hardware", vanSlots);
        });
        host.OpenApp("Empire");
        host.Click("Transfers");
        return host;
    }

    /// <summary>
    /// Builds a shop whose delivery van starts inactive, with a storage of the given size, and adds
    /// it to AllShops. The arrival test then checks that the van was switched on and filled.
    /// </summary>
    private static StorageEntity Van(string shop, int slots)
    {
        var s = new GameObject(shop).AddComponent<ShopInterface>();
        s.ShopName = shop;
        s.DeliveryVehicle = new GameObject("Van").AddComponent<DeliveryVehicle>();
        // Starting inactive lets the arrival test tell a van that was used from one that was not.
        s.DeliveryVehicle.gameObject.SetActive(false);
        s.DeliveryVehicle.Vehicle = s.DeliveryVehicle.gameObject.AddComponent<LandVehicle>();
        var storage = s.DeliveryVehicle.Vehicle.Storage = s.DeliveryVehicle.gameObject.AddComponent<StorageEntity>();
        for (int i = 0; i < slots; i++) storage.ItemSlots.Add(new ItemSlot());
        ShopInterface.AllShops.Add(s);
        return storage;
    }

    // The row holding a text.
    private static Transform Row(Host h, string text) =>
        h.Screen.GetComponentsInChildren<Text>().First(t => t.text.Contains(text)).transform.parent;

    /// <summary>
    /// Reads a JSON file from the save's ScheduleTweaks folder, so tests can assert what was saved
    /// to disk.
    /// </summary>
    private static string Saved(string name) =>
        File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleTweaks", "Player_SaveGame_1", name + ".json"));

    /// <summary>
    /// Copies the current deliveries into an array so asserts don't depend on later changes to the
    /// list.
    /// </summary>
    private static DeliveryInstance[] Deliveries(Host h) => h.Deliveries.Deliveries.ToArray();

    [Fact]
    public void Page_shows_From_and_To_greys_a_dockless_To_steps_docks_and_sizes_the_van_by_the_picks()
    {
        var host = Open();
        Assert.True(host.Button("Barn").interactable);
        Assert.False(host.Button("Motel  (no dock)").interactable);
        Assert.Contains("dock 1 of 2", host.Render());
        host.Click("+", Row(host, "Loading dock"));
        Assert.Contains("dock 2 of 2", host.Render());
        Assert.Contains("Pick what to load below.", host.Render());
        Assert.False(host.HasButton("Send van"));

        host.Click("+", Row(host, "OG Kush (loose)"));
        host.Click("+", Row(host, "OG Kush (loose)"));
        host.Click("−", Row(host, "OG Kush (loose)"));
        // Typing 99 into the jar field is clamped to the 15 jars in stock.
        host.Type(host.Fields(Row(host, "OG Kush (jar)"))[0], "99");
        Assert.Equal("15", host.Fields(Row(host, "OG Kush (jar)"))[0].text);
        // 2 loose presses minus 1 leaves 1 loose, plus 15 jars, makes 16 items in 2 slots.
        Assert.Contains("2/16 slots  ·  16 items", host.Render());
        Assert.Contains("$95 from the bank", host.Render());
        Assert.Contains("Arrives in 1 h 01 min", host.Render());
        host.Click("All", Row(host, "OG Kush (loose)"));
        Assert.Contains("35 items", host.Render());
        // Stock sold off the shelf after the pick: the van is sized by what is still there.
        _loose.ChangeQuantity(-15);
        // The dock step only makes the page redraw, so the summary is worked out again from the
        // shelf.
        host.Click("+", Row(host, "Loading dock"));
        Assert.Contains("2/16 slots  ·  20 items", host.Render());

        host.Click("Clear");
        Assert.Contains("0/16 slots  ·  0 items", host.Render());
    }

    [Fact]
    public void Send_van_takes_the_picks_from_the_shelf_charges_the_bank_and_sends_a_transfer_to_the_chosen_dock()
    {
        var host = Open();
        host.Click("+", Row(host, "Loading dock"));
        host.Click("All", Row(host, "OG Kush (loose)"));
        host.Click("Send van");

        // "All" took the whole stack of 20, so the slot is left empty.
        Assert.Null(_loose.ItemInstance);
        Assert.Equal(1000f - 88f, host.Money.onlineBalance);
        var d = Assert.Single(Deliveries(host));
        // One press of the dock step showed "dock 2 of 2", and the delivery stores it as index 1.
        // The page counts docks from 1 and LoadingDockIndex counts from 0.
        Assert.Equal(("Transfer from Barn", "warehouse", 1, EDeliveryStatus.InTransit), (d.StoreName, d.DestinationCode, d.LoadingDockIndex, d.Status));
        Assert.Equal(("og", 20), (d.Items[0].String, d.Items[0].Int));
        Assert.Equal("van on its way to Warehouse, 1 h 02 min, $88", host.Toasts.Last());
        Assert.DoesNotContain("OG Kush (loose)", host.Render());
        Assert.Contains("0/16 slots  ·  0 items", host.Render());
    }

    [Fact]
    public void Send_van_refuses_more_than_a_van_holds_and_an_empty_bank_and_a_To_without_a_dock_gets_no_button()
    {
        // A bank of 50 and a one-slot van let one test reach both refusals.
        var host = Open(bank: 50f, vanSlots: 1);
        host.Click("All", Row(host, "OG Kush (loose)"));
        host.Click("All", Row(host, "OG Kush (jar)"));
        Assert.Contains("2/1 slots", host.Render());
        host.Click("Send van");
        Assert.Equal("too much for one van (2/1 slots)", host.Toasts.Last());
        // The refused send leaves the picks as they were.
        Assert.Contains("2/1 slots  ·  35 items", host.Render());

        host.Click("Clear");
        host.Click("All", Row(host, "OG Kush (jar)"));
        host.Click("Send van");
        // The $200 jar send costs more than the 50 in the bank, so nothing is charged or sent and
        // the jars stay on the shelf.
        Assert.Equal("not enough money in the bank ($200)", host.Toasts.Last());
        Assert.Empty(Deliveries(host));
        Assert.Equal(50f, host.Money.onlineBalance);
        Assert.Contains("15 here", host.Render());

        // With the third owned property removed, reopening the page leaves Motel as the only
        // destination, and it has no dock.
        Il2CppScheduleOne.Property.Property.OwnedProperties.RemoveAt(2);
        host.Click("Transfers");
        Assert.Contains("Motel has no loading dock, so a van can't deliver there.", host.Render());
        Assert.False(host.HasButton("Send van"));
    }

    [Fact]
    public void Repeat_daily_makes_a_saved_rule_that_the_list_switches_steps_sends_now_and_deletes_in_two_taps()
    {
        var host = Open();
        host.Type(host.Fields(Row(host, "OG Kush (loose)"))[0], "5");
        host.Click("Repeat daily");
        Assert.Contains("every morning", host.Toasts.Last());
        var daily = host.Card("Daily transfers");
        Assert.Contains("Barn → Warehouse", host.Render(daily));
        Assert.Contains("5× OG Kush", host.Render(daily));
        // The rule stores its source as the lowercase property code, not the display name.
        Assert.Contains("\"From\": \"barn\"", Saved("TransferRules"));

        host.Click("ON", daily);
        // The card is looked up again after each click, so the steps act on the redrawn card.
        host.Click("+", host.Card("Daily transfers"));
        host.Click("Exact amounts", host.Card("Daily transfers"));
        daily = host.Card("Daily transfers");
        Assert.Contains("[OFF]", host.Render(daily));
        Assert.Contains("07:00", host.Render(daily));
        Assert.Contains("all OG Kush", host.Render(daily));
        var json = Saved("TransferRules");
        Assert.Contains("\"Enabled\": false", json);
        Assert.Contains("\"Hour\": 7", json);
        Assert.Contains("\"Everything\": true", json);

        // "Send now" still sends while the rule is OFF. Because it is set to "Exact amounts" off,
        // it takes all 20 loose.
        host.Click("Send now", daily);
        Assert.StartsWith("sent day 1: van on its way to Warehouse", host.Toasts.Last());
        Assert.Equal(20, Deliveries(host).Single().Items[0].Int);
        Assert.Contains("last: sent day 1", host.Render(host.Card("Daily transfers")));

        host.Click("Delete", host.Card("Daily transfers"));
        // Delete needs a second "Really?" tap. After it, the saved list is an empty JSON array.
        host.Click("Really?", host.Card("Daily transfers"));
        Assert.DoesNotContain("Daily transfers", host.Render());
        Assert.Equal("[]", Saved("TransferRules"));
    }

    [Fact]
    public void Hourly_run_sends_a_rule_once_a_day_at_the_first_hour_on_or_after_its_hour()
    {
        var host = Open();
        host.Type(host.Fields(Row(host, "OG Kush (loose)"))[0], "5");
        host.Click("Repeat daily");
        // The first hourly tick after the rule is made sends its 5.
        host.PassMinutes(60);
        var d = Assert.Single(Deliveries(host));
        Assert.Equal(("Transfer from Barn", 5), (d.StoreName, d.Items[0].Int));
        Assert.Equal("Daily transfer: Barn → Warehouse", host.Toasts.Last());
        host.PassMinutes(60);
        Assert.Single(Deliveries(host));
        // Further ticks on the same day send nothing more. Only the tick after 22 hours in total
        // sends a second van.
        host.PassMinutes(19 * 60);
        Assert.Single(Deliveries(host));
        host.PassMinutes(60);
        Assert.Equal(2, Deliveries(host).Length);
        // Two sends of 5 leave 20 − 10 = 10 loose.
        Assert.Equal(10, _loose.Quantity);
    }

    [Fact]
    public void Hourly_run_scales_an_order_down_to_one_van_and_an_empty_source_marks_the_day_done()
    {
        // 150 loose and a one-slot van make the hourly run scale the order down to what one van
        // holds.
        var host = Open(loose: 150, vanSlots: 1);
        host.Click("All", Row(host, "OG Kush (loose)"));
        host.Click("Repeat daily");
        host.PassMinutes(60);
        // The "all" order of 150 is cut to 75 to fit the single slot.
        Assert.Equal(75, Deliveries(host).Single().Items[0].Int);

        // 150 − 75 sent − 75 sold leaves the shelf empty for the next day's run.
        _loose.ChangeQuantity(-75);
        host.PassMinutes(21 * 60);
        host.Click("Transfers");
        Assert.Contains("last: nothing to send today", host.Render());
        // The empty run is still recorded as done for the day, both on the card and in the saved
        // LastFiredDay.
        Assert.Contains("\"LastFiredDay\": 1", Saved("TransferRules"));
    }

    [Fact]
    public void Van_arrival_takes_a_free_shop_van_loads_the_stored_items_clears_them_when_completed_and_shows_no_card()
    {
        var host = Open();
        var busy = Van("Dealer", 4);
        var free = Van("Hardware", 4);
        // A delivery from the Dealer shop is already on its way, so the Dealer van counts as busy
        // and the transfer must use the Hardware van.
        host.Deliveries.SendDelivery(new DeliveryInstance("own", "Dealer", "barn", 0, null, EDeliveryStatus.InTransit, 60));
        host.Click("All", Row(host, "OG Kush (jar)"));
        host.Click("Send van");
        var d = Deliveries(host).Last();
        // The in-flight transfer is saved by its delivery ID so it can be found again on arrival.
        Assert.Contains(d.DeliveryID, Saved("Transfers"));

        // Asking the delivery app for a status card of a transfer adds none.
        host.DeliveryApp.CreateDeliveryStatusDisplay(d);
        Assert.Empty(host.DeliveryApp.StatusDisplays);
        d.SetStatus(EDeliveryStatus.Arrived);
        Assert.Equal(EDeliveryStatus.Arrived, d.Status);
        Assert.Equal("Transfer van arrived at Warehouse", host.Toasts.Last());
        Assert.True(free.gameObject.activeSelf);
        Assert.Empty(busy.GetAllItems());
        // The Hardware van holds exactly the 15 jarred OG Kush, with product ID and packaging
        // kept.
        var item = free.GetAllItems().ToArray().Single().Cast<Il2CppScheduleOne.Product.ProductItemInstance>();
        Assert.Equal(("og", "jar", 15), (item.ID, item.PackagingID, item.Quantity));

        d.SetStatus(EDeliveryStatus.Completed);
        Assert.Equal(EDeliveryStatus.Completed, d.Status);
        // Once the delivery is completed, its saved entry is removed, leaving an empty JSON
        // object.
        Assert.Equal("{}", Saved("Transfers"));
    }
}

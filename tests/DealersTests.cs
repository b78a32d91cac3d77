using System.Linq;
using Example;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class DealersTests
{
    // ---- world ----

    private static Dealer Dealer(string first, EMapRegion region, float cash = 0f, string home = null, int slots = 5)
    {
        var d = new GameObject(first).AddComponent<Dealer>();
        d.ID = first.ToLowerInvariant(); d.FirstName = first; d.LastName = "D"; d.Region = region;
        d.IsRecruited = true; d.Cash = cash;
        if (home != null) { d.Home = new GameObject(home).AddComponent<NPCEnterableBuilding>(); d.Home.BuildingName = home; }
        for (int i = 0; i < slots; i++) d.Slots.Add(new ItemSlot());
        Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers.Add(d);
        return d;
    }

    private static Customer Customer(string first, EMapRegion region, Dealer assigned = null)
    {
        var go = new GameObject(first);
        var npc = go.AddComponent<NPC>();
        npc.ID = first.ToLowerInvariant(); npc.FirstName = first; npc.LastName = "C"; npc.Region = region;
        var c = go.AddComponent<Customer>();
        Il2CppScheduleOne.Economy.Customer.UnlockedCustomers.Add(c);
        if (assigned != null) { assigned.AssignedCustomers.Add(c); c.AssignedDealer = assigned; }
        return c;
    }

    // A running deal the dealer handles: units of one product for a customer.
    private static void Deal(Dealer d, string customer, int units, string product = "og")
    {
        var k = new GameObject("Contract").AddComponent<Contract>();
        k.State = EQuestState.Active; k.Dealer = d; k.Title = "Deal";
        k.Customer = Customer(customer, d.Region).gameObject.AddComponent<NetworkObject>();
        k.ProductList = new ProductList();
        k.ProductList.entries.Add(new ProductList.Entry { ProductID = product, Quantity = units });
        Contract.Contracts.Add(k);
    }

    private static Host Open(System.Action<Host> world)
    {
        var host = Game.Start(h => { World.Product("og", "OG Kush"); world(h); });
        host.OpenApp("Empire");
        host.Click("Dealers");
        return host;
    }

    // The dealer's card, found by the name in its head.
    private static Transform Of(Host h, string dealer)
    {
        var t = h.Screen.GetComponentsInChildren<Text>().First(x => x.text == dealer).transform;
        while (t.name != "Card") t = t.parent;
        return t;
    }

    private static int Units(Dealer d) =>
        d.Slots.Where(s => s.ItemInstance != null).Sum(s => s.Quantity * ((ProductItemInstance)s.ItemInstance).Amount);

    // ---- tests ----

    [Fact]
    public void Page_shows_summary_and_a_card_per_dealer_toggles_cards_and_Turn_on_saves()
    {
        var host = Open(h =>
        {
            var benji = Dealer("Benji", EMapRegion.North, 120f, "Motel");
            Customer("Kyle", EMapRegion.North, benji);
            Deal(benji, "Kyle", 7);
            Dealer("Molly", EMapRegion.South);                         // no home building
            World.Put(Dealer("Otto", EMapRegion.West).Slots, World.Item("og", 2, "jar"));
            var pia = Dealer("Pia", EMapRegion.East);
            World.Put(pia.Slots, World.Item("og", 1, "jar"));
            Deal(pia, "Lou", 3);
            var stranger = Dealer("Zed", EMapRegion.East);
            stranger.IsRecruited = false;
        });
        string page = host.Render();
        Assert.Contains("4 dealers   2 deals running   $120 to collect   7 units missing", page);
        Assert.DoesNotContain("Zed", page);
        Assert.Contains("[Hide]   Benji D   North  ·  Motel   7 MISSING   $120", page);
        Assert.Contains("[Show]   Molly D   South   NO PRODUCT   $0", page);
        Assert.Contains("Otto D   West   WAITING FOR DEALS", page);
        Assert.Contains("Pia D   East   STOCKED", page);
        string benji = host.Render(Of(host, "Benji D"));
        Assert.Contains("Customers 1/10   0 units on hand  ·  7 needed", benji);
        Assert.Contains("OG Kush   0 / 7   7 missing", benji);
        Assert.Contains("Kyle C   OG Kush", benji);

        host.Click("Hide", Of(host, "Benji D"));
        Assert.Contains("Missing: OG Kush 0/7", host.Render(Of(host, "Benji D")));
        host.Click("Expand all");
        Assert.Contains("OG Kush   10   spare", host.Render(Of(host, "Otto D")));
        Assert.Contains("OG Kush   0 / 7", host.Render(Of(host, "Benji D")));
        host.Click("Collapse all");
        Assert.DoesNotContain("spare", host.Render());

        Assert.False(host.HasButton("Collect", Of(host, "Benji D")));
        host.Click("Turn on");
        Assert.True(host.HasButton("Collect", Of(host, "Benji D")));
        Assert.Contains("RemoteDealers = true", Game.Cfg());
    }

    [Fact]
    public void Collect_takes_one_dealers_cash_Collect_all_toasts_the_total_and_a_second_collect_within_5s_takes_nothing()
    {
        Dealer benji = null, molly = null;
        var host = Open(h =>
        {
            Game.Prefs("RemoteDealers = true");
            benji = Dealer("Benji", EMapRegion.North, 120f);
            molly = Dealer("Molly", EMapRegion.South, 30f);
        });
        host.Click("Collect", Of(host, "Benji D"));
        Assert.Equal(120f, host.Money.cashBalance);
        Assert.Equal(0f, benji.Cash);

        benji.Cash = 50f;                                  // the balance the game reports again
        host.Click("Collect all cash");
        Assert.Equal("Collected $30 from your dealers", host.Toasts.Last());
        Assert.Equal((150f, 0f, 50f), (host.Money.cashBalance, molly.Cash, benji.Cash));

        host.Wait(5f);
        host.Click("Collect all cash");
        Assert.Equal("Collected $50 from your dealers", host.Toasts.Last());
        Assert.Equal(200f, host.Money.cashBalance);
    }

    [Fact]
    public void Restock_moves_whole_packs_of_what_the_deals_need_and_says_when_full_or_short()
    {
        Dealer benji = null, molly = null, otto = null;
        Il2CppScheduleOne.Storage.StorageEntity shelf = null;
        var host = Open(h =>
        {
            Game.Prefs("RemoteDealers = true");
            shelf = World.Shelf(World.Property("Barn"));
            World.Put(shelf.ItemSlots, World.Item("og", 10));           // loose: not for dealers
            World.Put(shelf.ItemSlots, World.Item("og", 3, "jar"));
            Deal(benji = Dealer("Benji", EMapRegion.North), "Kyle", 7);
            Deal(molly = Dealer("Molly", EMapRegion.South, slots: 0), "Kim", 7);
            Deal(otto = Dealer("Otto", EMapRegion.West), "Lou", 12);
        });
        host.Click("Restock missing", Of(host, "Molly D"));
        Assert.Equal("Couldn't restock: their inventory is full", host.Toasts.Last());

        host.Click("Restock missing", Of(host, "Benji D"));
        Assert.Equal("Gave Benji D 10 units from Barn", host.Toasts.Last());
        Assert.Equal(10, Units(benji));
        Assert.Equal(1, shelf.ItemSlots[1].Quantity);

        host.Click("Restock missing", Of(host, "Otto D"));
        Assert.Equal("Gave Otto D 5 units from Barn (not enough packed product on the shelves)", host.Toasts.Last());
        Assert.Equal(5, Units(otto));
        Assert.Equal(10, shelf.ItemSlots[0].Quantity);
        Assert.Contains("STOCKED", host.Render(Of(host, "Benji D")));
    }

    [Fact]
    public void Give_moves_the_typed_count_or_All_from_the_picked_property()
    {
        Dealer benji = null;
        Il2CppScheduleOne.Storage.StorageEntity shed = null;
        var host = Open(h =>
        {
            Game.Prefs("RemoteDealers = true");
            World.Put(World.Shelf(World.Property("Barn")).ItemSlots, World.Item("og", 3, "jar"));
            shed = World.Shelf(World.Property("Shed"));
            World.Put(shed.ItemSlots, World.Item("og", 4, "jar"));
            benji = Dealer("Benji", EMapRegion.North);
        });
        host.Click("Show", Of(host, "Benji D"));
        host.Click("Give", Of(host, "Benji D"));
        Assert.Equal("Type how many to give, or press All", host.Toasts.Last());

        host.Click("Shed", Of(host, "Benji D"));
        Assert.Contains("OG Kush (jar)   4 there", host.Render(Of(host, "Benji D")));
        host.Type(host.Fields(Of(host, "Benji D")).Single(), "3");
        host.Click("Give", Of(host, "Benji D"));
        Assert.Equal("Gave 3× OG Kush (jar) to Benji D", host.Toasts.Last());
        Assert.Equal((15, 1), (Units(benji), shed.ItemSlots[0].Quantity));

        host.Click("All", Of(host, "Benji D"));
        host.Click("Give", Of(host, "Benji D"));
        Assert.Equal((20, 0), (Units(benji), shed.ItemSlots[0].Quantity));
    }

    [Fact]
    public void Tapping_a_name_assigns_a_customer_of_the_area_and_two_taps_remove_one()
    {
        Dealer benji = null;
        Customer jen = null;
        var host = Open(h =>
        {
            Game.Prefs("RemoteDealerCustomers = true");
            benji = Dealer("Benji", EMapRegion.North);
            for (int i = 0; i < 8; i++) Customer("N" + i, EMapRegion.North, benji);
            Dealer("Molly", EMapRegion.South);                         // no home building
            jen = Customer("Jen", EMapRegion.North);
            Customer("Lee", EMapRegion.North);
            Customer("Kim", EMapRegion.South);
        });
        host.Click("Expand all");
        Assert.False(host.HasButton("+ Kim C (South)", Of(host, "Benji D")));
        host.Click("+ Jen C", Of(host, "Benji D"));
        Assert.Same(benji, jen.AssignedDealer);
        Assert.Equal("Assigned Jen C to Benji D", host.Toasts.Last());
        // Jen has landed, so she is counted once: 9 of 10 leaves room for Lee.
        Assert.Contains("Customers (9/10)", host.Render(Of(host, "Benji D")));
        Assert.True(host.HasButton("+ Lee C", Of(host, "Benji D")));

        host.Click("Same area", Of(host, "Benji D"));
        Assert.True(host.HasButton("+ Kim C (South)", Of(host, "Benji D")));

        host.Wait(5f);                                         // the request has been confirmed
        host.Click("All areas", Of(host, "Benji D"));
        host.Click("− Jen C", Of(host, "Benji D"));
        Assert.Same(benji, jen.AssignedDealer);
        host.Click("Remove Jen?", Of(host, "Benji D"));
        Assert.Null(jen.AssignedDealer);
        Assert.Equal(8, benji.AssignedCustomers.Count);
    }

    [Fact]
    public void Assign_by_area_gives_each_free_customer_to_the_least_loaded_dealer_of_its_region_with_room()
    {
        Dealer benji = null, nina = null;
        Customer abe = null, cat = null, kim = null;
        var host = Open(h =>
        {
            Game.Prefs("RemoteDealerCustomers = true");
            benji = Dealer("Benji", EMapRegion.North);
            Customer("Kyle", EMapRegion.North, benji);
            nina = Dealer("Nina", EMapRegion.North);
            var molly = Dealer("Molly", EMapRegion.South);
            for (int i = 0; i < 10; i++) Customer("S" + i, EMapRegion.South, molly);   // full
            abe = Customer("Abe", EMapRegion.North);
            cat = Customer("Cat", EMapRegion.North);
            kim = Customer("Kim", EMapRegion.South);
            Customer("Lou", EMapRegion.East);                        // no dealer there
        });
        Assert.Contains("2 unassigned customers can go to a dealer in their area  ·  no room or no dealer for East, South", host.Render());
        host.Click("Assign customers by area");
        Assert.Equal("Assigned 2 customers by area  ·  no room or no dealer for East, South", host.Toasts.Last());
        Assert.Same(nina, abe.AssignedDealer);
        Assert.Same(benji, cat.AssignedDealer);                  // a tie goes to the first dealer
        Assert.Null(kim.AssignedDealer);
    }

    [Fact]
    public void With_the_dealer_limit_the_games_dealer_app_counts_against_it_and_hides_assign_at_the_cap()
    {
        Dealer benji = null;
        var host = Open(h =>
        {
            Game.Prefs("EnableDealerLimit = true");
            benji = Dealer("Benji", EMapRegion.North);
            for (int i = 0; i < 12; i++) Customer("N" + i, EMapRegion.North, benji);
        });
        var app = new GameObject("DealerManagementApp").AddComponent<DealerManagementApp>();
        app.AssignCustomerButton = new GameObject("Assign").AddComponent<Button>();
        app.CustomerTitleLabel = new GameObject("Title").AddComponent<TextMeshProUGUI>();
        app.SetDisplayedDealer(benji);
        Assert.Equal("Assigned Customers (12/20)", app.CustomerTitleLabel.text);
        Assert.True(app.AssignCustomerButton.gameObject.activeSelf);
        Assert.Contains("Customers 12/20", host.Render(Of(host, "Benji D")));

        for (int i = 12; i < 20; i++) Customer("N" + i, EMapRegion.North, benji);
        app.SetDisplayedDealer(benji);
        Assert.Equal("Assigned Customers (20/20)", app.CustomerTitleLabel.text);
        Assert.False(app.AssignCustomerButton.gameObject.activeSelf);
    }
}

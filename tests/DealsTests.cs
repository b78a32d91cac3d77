// Deals: the Today page, the Deals page and its pack plan, remote completion, auto-accept, quiet offer
// texts and the skipped popup, on stand-in customers, contracts and dealers.
using System.IO;
using System.Linq;
using Example;
using Il2CppFishNet;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace Tests;

public class DealsTests
{
    // The mod's files for the host's save.
    static string SaveFile(string name) =>
        Path.Combine(Directory.CreateDirectory(Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleTweaks", "Player_SaveGame_1")).FullName, name);

    // A customer standing at x (the deal spots are at 0), with a text conversation.
    static Customer Buyer(string name, float x = 0f)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, 0f);
        var npc = go.AddComponent<NPC>();
        npc.ID = name.ToLowerInvariant();
        npc.FirstName = name;
        npc.MSGConversation = new MSGConversation();
        var c = go.AddComponent<Customer>();
        Customer.UnlockedCustomers.Add(c);
        return c;
    }

    static ContractInfo Offer(string product, int qty, float pay = 100f)
    {
        var spot = new GameObject("Spot").AddComponent<DeliveryLocation>();
        spot.LocationName = "Docks";
        var list = new ProductList();
        list.entries.Add(new ProductList.Entry { ProductID = product, Quantity = qty, Quality = EQuality.Standard });
        return new ContractInfo { Payment = pay, Products = list, DeliveryLocation = spot };
    }

    // The player took the customer's offer for the morning window.
    static Contract Deal(Customer c, string product, int qty, float pay)
    {
        c.OfferedContractInfo = Offer(product, qty, pay);
        c.PlayerAcceptedContract(EDealWindow.Morning);
        return c.CurrentContract;
    }

    // Ann (at her spot) wants 23 OG Kush, Bob (not there yet) 4 Green Gas; Dee's deal for 5 OG Kush is
    // her dealer Benji's, who holds $300 and no product.
    static void TwoDeals(Host h)
    {
        World.Product("og", "OG Kush");
        World.Product("gg", "Green Gas");
        Deal(Buyer("Ann"), "og", 23, 230f);
        Deal(Buyer("Bob", 50f), "gg", 4, 40f);
        var benji = new GameObject("Benji").AddComponent<Dealer>();
        benji.FirstName = "Benji";
        benji.IsRecruited = true;
        benji.Cash = 300f;
        Dealer.AllPlayerDealers.Add(benji);
        var c = new GameObject("Contract").AddComponent<Contract>();
        c.State = EQuestState.Active;
        c.Dealer = benji;
        c.Customer = Buyer("Dee").gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>();
        c.ProductList = Offer("og", 5).Products;
        Contract.Contracts.Add(c);
    }

    static Customer Ann => Customer.UnlockedCustomers[0];
    static Customer Bob => Customer.UnlockedCustomers[1];

    static void Pocket(Host h, string id, int count, string pack) => World.Put(h.Inventory.hotbarSlots, World.Item(id, count, pack));

    [Fact]
    public void Today_shows_a_card_for_each_thing_that_needs_you_and_its_buttons_act()
    {
        Employee wes = null;
        var host = Game.Start(h =>
        {
            Game.Prefs("RemoteDeals = true", "RemoteDealers = true", "RemoteLaunder = true", "AutoLaunderKeep = 100");
            TwoDeals(h);
            Bob.CurrentContract.ExpiryTime = 900;
            Pocket(h, "og", 1, "brick");
            Pocket(h, "og", 3, "baggie");
            World.Property("Barn");
            World.Property("Laundromat", launderCapacity: 1000f);
            File.WriteAllText(SaveFile("AutoOrders.json"), "[{\"StoreName\":\"Gas-Mart\",\"DestinationCode\":\"barn\",\"Mode\":\"LowStock\","
                + "\"WatchItemId\":\"og\",\"Threshold\":5,\"Items\":[{\"Id\":\"og\",\"Qty\":10}]}]");
            h.Deliveries.SendDelivery(new DeliveryInstance("d1", "Gas-Mart", "laundromat", 0, null, EDeliveryStatus.Waiting, 0));
            h.Money.cashBalance = 1000f;
            h.Money.onlineBalance = 500f;
        });
        host.OpenApp("Empire");
        Assert.DoesNotContain("unpaid worker", host.Render());
        // Hired while Today is open: its card shows without switching pages.
        wes = new GameObject("Wes").AddComponent<Botanist>();
        wes.AssignProperty(Il2CppScheduleOne.Property.Property.OwnedProperties[0]);
        host.Employees.AllEmployees.Add(wes);
        host.Wait(2.5f);
        var screen = host.Render();
        foreach (var card in new[] { "1 deal ready to complete", "1 deal expire within 2 hours", "$300 to collect from dealers",
                     "1 dealer is short of product", "1 unpaid worker", "$1,000 laundering capacity free", "1 watched item is low",
                     "1 delivery is waiting for a free loading dock" })
            Assert.Contains(card, screen);

        host.Click("Complete all", host.Card("ready to complete"));
        Assert.Equal(2, Contract.Contracts.Count);
        host.Click("Collect all", host.Card("to collect from dealers"));
        Assert.Equal(1530f, host.Money.cashBalance);
        host.Click("Pay all", host.Card("unpaid worker"));
        Assert.True(wes.PaidForToday);
        host.Click("Launder all cash", host.Card("laundering capacity free"));
        Assert.Equal(530f, host.Money.cashBalance);
        Assert.Contains("Laundering $1,000", host.Toasts);
        host.Wait(2.5f);
        foreach (var done in new[] { "ready to complete", "to collect from dealers", "unpaid worker", "laundering capacity free" })
            Assert.DoesNotContain(done, host.Render());
    }

    [Fact]
    public void Today_reads_all_quiet_and_Deals_none_waiting_when_nothing_is_pending()
    {
        var host = Game.Start();
        host.OpenApp("Empire");
        Assert.Contains("All quiet. Nothing needs you right now.", host.Render());
        host.Click("Deals");
        Assert.Contains("No deals waiting for you.", host.Render());
    }

    [Fact]
    public void Deals_page_lists_deals_tracks_them_and_plans_the_packs_to_bring()
    {
        var host = Game.Start(h => { Game.Prefs("PlanMode = \"Unlimited\""); TwoDeals(h); });
        host.OpenApp("Empire");
        host.Click("Deals");
        var ann = host.Card("23× OG Kush");
        Assert.Equal("Ann   $230   [Track]", host.Render(ann).Split('\n')[0].Trim());
        Assert.Contains("Docks   ·   06:00 – 12:00   4h0m", host.Render(ann));
        Assert.Contains("Dealer: Benji", host.Render(host.Card("Dee")));
        Assert.Contains("OG Kush  (23 units)   1 brick, 3 baggies", host.Render());
        Assert.Contains("Green Gas  (4 units)   1 jar", host.Render());

        host.Click("Track", ann);
        Assert.True(Ann.CurrentContract.IsTracked);
        Assert.True(host.HasButton("Tracked", host.Card("23× OG Kush")));

        host.Click("Options");
        host.Click("−");
        host.Click("−");
        Assert.Contains("OverpackMax = 0", Game.Cfg());
        Assert.Contains("Green Gas  (4 units)   4 baggies", host.Render());
        for (int i = 0; i < 11; i++) host.Click("+");
        Assert.Contains("OverpackMax = 10", Game.Cfg());
        host.Click("Brick (20)");
        Assert.Contains("DisabledPackaging = \"brick\"", Game.Cfg());
        Assert.Contains("OG Kush  (23 units)   5 jars", host.Render());
    }

    [Fact]
    public void Bring_plan_counts_packed_stock_or_the_typed_in_counts_and_copies_stock_into_them()
    {
        var host = Game.Start(h =>
        {
            TwoDeals(h);
            File.WriteAllText(SaveFile("ManualStock.json"), "{\"og|brick\":1}");
            World.Put(World.Shelf(World.Property("Barn")).ItemSlots, World.Item("og", 3, "jar"));
            Pocket(h, "og", 4, "baggie");
        });
        host.OpenApp("Empire");
        host.Click("Deals");
        Assert.Contains("OG Kush  (23 units)   1 brick, short 3 units", host.Render());
        host.Type(host.Fields(host.Card("Bring"))[2], "3");
        Assert.Contains("OG Kush  (23 units)   1 brick, 3 baggies", host.Render());
        Assert.Equal("{\"og|brick\":1,\"og|baggie\":3}", File.ReadAllText(SaveFile("ManualStock.json")));

        host.Click("Options");
        host.Click("From my stock");
        Assert.Contains("OG Kush  (23 units)   3 jars, 4 baggies, short 4 units", host.Render());
        Assert.Contains("you have: 3 jars, 4 baggies", host.Render());

        host.Click("Typed in");
        host.Click("Copy from stock");
        Assert.Contains("OG Kush  (23 units)   3 jars, 4 baggies, short 4 units", host.Render());
        Assert.Equal("{\"og|baggie\":4,\"og|jar\":3}", File.ReadAllText(SaveFile("ManualStock.json")));
    }

    // Remote deals on, and what else is given.
    static Host RemoteGame(params string[] prefs) => Game.Start(h =>
    {
        Game.Prefs(prefs.Append("RemoteDeals = true").ToArray());
        TwoDeals(h);
    });

    [Fact]
    public void Complete_hands_over_packs_from_pockets_and_storage_and_pays_a_refusal_gives_them_back()
    {
        var host = RemoteGame("RemoteDealsFromStorage = true");
        var pocket = World.Put(host.Inventory.hotbarSlots, World.Item("og", 1, "brick"));
        var shelf = World.Put(World.Shelf(World.Property("Barn")).ItemSlots, World.Item("og", 3, "baggie"));
        host.OpenApp("Empire");
        host.Click("Deals");
        Assert.Contains("Bob isn't waiting at the deal spot yet.", host.Render(host.Card("Green Gas (")));
        Assert.False(host.HasButton("Complete", host.Card("Green Gas (")));
        Bob.transform.position = Vector3.zero;
        host.Wait(2.1f);
        Assert.Contains("Not enough packed: 4 Green Gas", host.Render(host.Card("Green Gas (")));

        var deal = Ann.CurrentContract;
        Ann.CurrentContract = null;
        host.Click("Complete", host.Card("23× OG Kush"));
        Assert.Contains("Ann refused the product", host.Toasts);
        Assert.Equal((1, 3), (pocket.Quantity, shelf.Quantity));

        Ann.CurrentContract = deal;
        host.Click("Complete", host.Card("23× OG Kush"));
        Assert.Null(pocket.ItemInstance);
        Assert.Null(shelf.ItemInstance);
        Assert.Equal(EQuestState.Completed, deal.State);
        Assert.Equal(230f, host.Money.cashBalance);
        Assert.Equal(1, host.Popup.PlayCount);
    }

    [Fact]
    public void Complete_all_completes_every_ready_own_deal()
    {
        var host = RemoteGame();
        Bob.transform.position = Vector3.zero;
        Pocket(host, "og", 1, "brick");
        Pocket(host, "og", 3, "baggie");
        Pocket(host, "gg", 1, "jar");
        host.OpenApp("Empire");
        host.Click("Deals");
        host.Click("Complete all (2)");
        Assert.Single(Contract.Contracts);
        Assert.Contains("Completed 2 deals, $270", host.Toasts);
        Assert.Equal(270f, host.Money.cashBalance);
    }

    [Fact]
    public void Auto_complete_runs_every_5_seconds_on_the_host_only()
    {
        var host = RemoteGame("AutoCompleteDeals = true");
        Pocket(host, "og", 1, "brick");
        Pocket(host, "og", 3, "baggie");
        host.Wait(4.5f);
        Assert.Equal(3, Contract.Contracts.Count);
        host.Wait(0.6f);
        Assert.Equal(2, Contract.Contracts.Count);
        Assert.Contains("Auto-completed 1 deal, $230", host.Toasts);

        InstanceFinder.IsServer = false;
        Bob.transform.position = Vector3.zero;
        Pocket(host, "gg", 1, "jar");
        host.Wait(6f);
        Assert.Equal(2, Contract.Contracts.Count);
    }

    // The game passes an offer the player can accept on to the player, with its texts.
    static void Offered(Customer c, bool counter = false)
    {
        var info = Offer("og", 2);
        info.IsCounterOffer = counter;
        var chain = new MessageChain();
        chain.Messages.Add("Got 2 OG for me?");
        c.NotifyPlayerOfContract(info, chain, true);
    }

    [Fact]
    public void Auto_accept_takes_an_offer_after_a_moment_for_the_set_window_or_the_earliest_open_one()
    {
        DealWindowSelector selector = null;
        var host = Game.Start(h =>
        {
            Game.Prefs("AutoAcceptDeals = true", "AutoAcceptWindow = \"Evening\"");
            World.Product("og", "OG Kush");
            selector = new GameObject("DealWindowSelector").AddComponent<DealWindowSelector>();
        });
        var ann = Buyer("Ann");
        Offered(ann);
        host.Wait(1f);
        Assert.Null(ann.CurrentContract);
        host.Wait(0.6f);
        Assert.Equal(1800, ann.CurrentContract.DeliveryWindow.WindowStartTime);
        Assert.Contains("Deal accepted: Ann, $100, evening", host.Toasts);

        selector.ClosedWindows.Add(EDealWindow.Evening);
        var bob = Buyer("Bob");
        Offered(bob);
        var cal = Buyer("Cal");
        Offered(cal, counter: true);
        host.Wait(2f);
        Assert.Equal(600, bob.CurrentContract.DeliveryWindow.WindowStartTime);
        Assert.Null(cal.CurrentContract);

        selector.ClosedWindows.AddRange(new[] { EDealWindow.Morning, EDealWindow.Afternoon, EDealWindow.LateNight });
        var dee = Buyer("Dee");
        Offered(dee);
        host.Wait(2f);
        Assert.Null(dee.CurrentContract);
        Assert.Contains("Dee wants a deal: answer it in Messages", host.Toasts);
    }

    [Fact]
    public void Muted_offer_texts_arrive_without_a_notification_and_a_phone_deal_skips_the_popup()
    {
        var host = RemoteGame("AutoAcceptDeals = true", "MuteOfferTexts = true", "MuteRemoteCompletePopup = true");
        var eve = Buyer("Eve");
        Offered(eve);
        Assert.Single(eve.NPC.MSGConversation.messageHistory);
        Assert.Empty(eve.NPC.MSGConversation.notifiedMessages);

        Pocket(host, "og", 2, "brick");
        host.OpenApp("Empire");
        host.Click("Deals");
        host.Click("Complete", host.Card("23× OG Kush"));
        Assert.Equal(2, Contract.Contracts.Count);
        Assert.Equal(0, host.Popup.PlayCount);

        var items = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        items.Add(World.Item("gg", 4));
        Bob.OfferDealItems(items, true, out _);
        Assert.Equal(1, host.Popup.PlayCount);
    }
}

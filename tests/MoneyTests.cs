/*
 * Covers the money features: the laundering page, "Launder all cash", hourly auto-laundering, the
 * laundering capacity multiplier, the spending boost and the casino bet box. Each test calls
 * Start, which writes the mod's preference lines and sets the player's cash inside the game start
 * callback, then runs optional world setup. Tests drive the phone apps through the host and check
 * toasts, cash, business operations and the saved config text. InstanceFinder.IsServer is switched
 * off to check that the host-only features stay inactive for a guest.
 */
using System;
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Casino.UI;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class MoneyTests
{
    // A new game with that much cash on the player and these lines in the mod's saved preferences.
    private static Example.Host Start(float cash, string prefs, Action<Example.Host> world = null) => Game.Start(h =>
    {
        // Preferences are written before anything else in the callback, so the mod reads them as
        // it loads.
        Game.Prefs(prefs);
        h.Money.cashBalance = cash;
        world?.Invoke(h);
    });

    /// <summary>
    /// World.Property makes the business with the given laundering capacity, and the cast lets
    /// tests read its operations.
    /// </summary>
    private static Business Biz(string name, float capacity) => (Business)World.Property(name, launderCapacity: capacity);

    // The settings row holding that title: the nearest object above it with a button.
    private static Transform Row(Example.Host host, string title)
    {
        // The same climb as HudTests.Row: from the label's Text up to the first ancestor holding a
        // Button.
        var t = host.Screen.GetComponentsInChildren<Text>().First(x => x.text == title).transform;
        while (t.GetComponentInChildren<Button>() == null) t = t.parent;
        return t;
    }

    [Fact]
    public void Laundering_page_shows_each_business_turns_on_and_starts_from_the_amount_field()
    {
        Business shop = null;
        // The Laundromat starts with $500 already laundering, so the card shows $500 of its $2,000
        // used.
        var host = Start(3000, "", h => (shop = Biz("Laundromat", 2000)).StartLaunderingOperation(500, 360));
        host.OpenApp("Empire");
        host.Click("Laundering");
        var card = host.Render(host.Card("Laundromat"));
        Assert.Contains("$500 / $2,000", card);
        Assert.Contains("done in 18 h 00 min", card);
        // With remote laundering still off, the page has no amount fields.
        Assert.Empty(host.Fields());

        host.Click("Turn on");
        Assert.Contains("RemoteLaunder = true", Game.Cfg());
        var field = host.Fields(host.Card("Laundromat")).Single();
        // The field starts at the most that can go in: min(cash 3000, free room 2000 − 500) =
        // 1500.
        Assert.Equal("1500", field.text);

        // $5 is below the $10 minimum; the toast says so and nothing starts.
        host.Type(field, "5");
        host.Click("Start", host.Card("Laundromat"));
        Assert.Equal("Laundromat: minimum is $10", host.Toasts.Last());
        host.Type(host.Fields(host.Card("Laundromat")).Single(), "400");
        host.Click("Start", host.Card("Laundromat"));
        Assert.Equal("Laundering $400 at Laundromat", host.Toasts.Last());
        // Cash falls by the amount started: 3000 − 400 = 2600.
        Assert.Equal(2600f, host.Money.cashBalance);

        host.Click("Max", host.Card("Laundromat"));
        // Max fills the remaining room, 2000 − 500 − 400 = 1100, which is less than the 2600 cash.
        Assert.Equal("1100", host.Fields(host.Card("Laundromat")).Single().text);
        host.Click("Start", host.Card("Laundromat"));
        Assert.Equal(1500f, host.Money.cashBalance);
        Assert.Equal(new[] { 500f, 400f, 1100f }, shop.LaunderingOperations.ToArray().Select(o => o.amount));
        // Operations are kept in start order, and the card now reads as full.
        Assert.Contains("Full: no room", host.Render(host.Card("Laundromat")));
    }

    [Fact]
    public void Launder_all_cash_fills_every_business_and_keeps_the_cash_to_keep()
    {
        Business a = null, b = null;
        var host = Start(5000, "RemoteLaunder = true\n", h => { a = Biz("Car Wash", 1000); b = Biz("Laundromat", 5000); });
        host.OpenApp("Empire");
        host.Click("Laundering");
        host.Click("Launder all cash");
        // Cash 5000 less the default $1,000 to keep is 4000: Car Wash takes its full 1000 and
        // Laundromat the remaining 3000.
        Assert.Equal("Laundering $4,000", host.Toasts.Last());
        Assert.Equal(1000f, host.Money.cashBalance);
        Assert.Equal(1000f, a.LaunderingOperations[0].amount);
        Assert.Equal(3000f, b.LaunderingOperations[0].amount);
    }

    [Fact]
    public void Auto_launder_on_the_hour_after_the_first_minute_on_the_host_keeps_the_cash_to_keep()
    {
        Business shop = null;
        var host = Start(5000, "AutoLaunder = true\nAutoLaunderKeep = 1000\n", h => shop = Biz("Laundromat", 3000));
        host.Wait(30);
        host.PassMinutes(30);
        // Within the first minute of play, no laundering happens, even when game time passes.
        Assert.Empty(shop.LaunderingOperations.ToArray());

        host.Wait(31);
        InstanceFinder.IsServer = false;
        // Advances exactly to the next full hour (at xx:30 that is 30 minutes); as a guest, still
        // nothing happens.
        host.PassMinutes(60 - host.Clock.CurrentTime % 100);
        Assert.Empty(shop.LaunderingOperations.ToArray());

        InstanceFinder.IsServer = true;
        host.PassMinutes(60);
        // On the host, the hour launders min(capacity 3000, 5000 − keep 1000) = 3000, leaving 2000
        // cash.
        Assert.Equal(3000f, shop.LaunderingOperations.ToArray().Single().amount);
        Assert.Equal(2000f, host.Money.cashBalance);
        Assert.Contains(host.Log, l => l.Contains("Auto-launder: $3,000 at Laundromat"));
    }

    [Fact]
    public void Launder_capacity_scales_from_the_first_value_at_start_each_hour_and_on_the_switch()
    {
        Business a = null;
        var host = Start(0, "LaunderMultiplier = 2\n", h => a = Biz("Car Wash", 1000));
        // The multiplier applies at start: 1000 × 2 = 2000.
        Assert.Equal(2000f, a.LaunderCapacity);

        var b = Biz("Laundromat", 500);
        host.PassMinutes(60);
        // Each hour scales from the first value seen, so Car Wash stays 2000 rather than doubling
        // again, while Laundromat, made after start, becomes 500 × 2.
        Assert.Equal(2000f, a.LaunderCapacity);
        Assert.Equal(1000f, b.LaunderCapacity);

        host.OpenApp("Control");
        host.Click("Economy");
        // The Capacity "+" moves the multiplier to 2.5, so 1000 becomes 2500.
        host.Click("+", Row(host, "Capacity"));
        Assert.Equal(2500f, a.LaunderCapacity);
        // Turning the boost off puts both capacities back to their first values and saves
        // EnableLaunder = false.
        host.Click("ON", Row(host, "Laundering boost"));
        Assert.Equal(1000f, a.LaunderCapacity);
        Assert.Equal(500f, b.LaunderCapacity);
        Assert.Contains("EnableLaunder = false", Game.Cfg());
    }

    [Fact]
    public void Spending_boost_scales_weekly_spend_and_order_limit_by_rank_and_not_on_a_guest()
    {
        var host = Start(0, "SpendMultiplier = 2\nRankBonus = 0.1\n");
        LevelManager.Instance.Rank = ERank.Runner;
        var data = new CustomerData { MinWeeklySpend = 100, MaxWeeklySpend = 200 };
        // A spend fraction of 0.5 between 100 and 200 is 150. At rank Runner the combined factor
        // is 2.4, and the same factor scales the order limit's 1.5.
        Assert.Equal(150f * 2.4f, data.GetAdjustedWeeklySpend(0.5f), 2);
        Assert.Equal(1.5f * 2.4f, LevelManager.Instance.GetOrderLimitMultiplier(), 3);

        InstanceFinder.IsServer = false;
        // After one frame as a guest, both values return to the game's unscaled figures.
        host.Frame();
        Assert.Equal(150f, data.GetAdjustedWeeklySpend(0.5f), 2);
        Assert.Equal(1.5f, LevelManager.Instance.GetOrderLimitMultiplier(), 3);
    }

    // A table game's bet panel as the game builds it: a slider wired to the panel, range 10..1000.
    private static CasinoGameBetPanel Panel(float bet)
    {
        var panel = new GameObject("BetPanel").AddComponent<CasinoGameBetPanel>();
        panel.gameObject.AddComponent<RectTransform>();
        panel._gameController = new GameObject("Table").AddComponent<CasinoGameController>();
        panel._gameController.LocalPlayerBet = bet;
        panel._betSlider = new GameObject("Slider").AddComponent<Slider>();
        panel._betSlider.gameObject.AddComponent<RectTransform>();
        panel._betSlider.transform.SetParent(panel.transform, false);
        panel._betSlider.minValue = 10;
        panel._betSlider.maxValue = 1000;
        // The slider feeds the panel's own change handler, as the game wires it; the panel starts
        // inactive so Open is what shows it.
        panel._betSlider.onValueChanged.AddListener(new Action<float>(panel.BetSliderChanged));
        panel.gameObject.SetActive(false);
        return panel;
    }

    [Fact]
    public void Casino_bet_panel_rises_to_the_cash_and_the_bet_box_drives_the_bet()
    {
        var host = Start(2500.75f, "UnlimitedCasino = true\n");
        var panel = Panel(50);
        panel.Open();
        // The slider's top rises to the cash in whole dollars: 2500.75 gives 2500.
        Assert.Equal(2500f, panel._betSlider.maxValue);
        var box = host.Fields(panel.transform).Single();
        Assert.Equal("50", box.text);

        host.Type(box, "2000");
        Assert.Equal(2000f, panel._betSlider.value);
        Assert.Equal(2000f, panel._gameController.LocalPlayerBet);
        Assert.Equal(2000f, panel.DisplayedBet);

        // 9000 is over the cash on hand, so the bet and the box are clamped to 2500 and a toast
        // explains why.
        host.Type(box, "9000");
        Assert.Equal(2500f, panel._gameController.LocalPlayerBet);
        Assert.Equal("2500", box.text);
        Assert.Equal("You don't have that much cash on you", host.Toasts.Last());

        // Moving the slider updates the box and the controller's bet in turn.
        panel._betSlider.value = 300;
        Assert.Equal("300", box.text);
        Assert.Equal(300f, panel._gameController.LocalPlayerBet);
    }

    [Fact]
    public void Casino_without_unlimited_bets_keeps_the_table_maximum_and_the_box_says_so()
    {
        var host = Start(3000, "");
        var panel = Panel(50);
        panel.Open();
        // Without UnlimitedCasino, the table's 1000 stays the maximum and typed bets are clamped
        // to it.
        Assert.Equal(1000f, panel._betSlider.maxValue);
        host.Type(host.Fields(panel.transform).Single(), "2000");
        Assert.Equal(1000f, panel._gameController.LocalPlayerBet);
        Assert.Equal("Max bet here is $1,000", host.Toasts.Last());
    }
}

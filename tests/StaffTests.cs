/*
 * Checks the Empire Staff page and the Control staff settings against employees made with
 * h.Employees.CreateEmployee_Server. Start writes the given preference lines before the world
 * callback runs, so settings load as if they were saved in an earlier session. Hire adds the
 * collider, movement, speed controller and wait-outside spot that the tweaks act on, and fixes the
 * game's idle point at x = 20. Staffed gives each test a Barn and a Shed with one botanist.
 * Results are read from money balances, PaidForToday, toasts, log lines and the saved preferences
 * text.
 */
using System;
using System.Linq;
using Example;
using Il2CppFishNet;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class StaffTests
{
    // A new game with these lines in the mod's saved preferences.
    private static Host Start(string prefs = "", Action<Host> world = null) => Game.Start(h =>
    {
        // prefs defaults to empty. world may be null, in which case the null-conditional call
        // skips it.
        Game.Prefs(prefs);
        world?.Invoke(h);
    });

    // The game hires a worker, who has a body, walks, and waits outside at the game's spot when idle.
    private static Employee Hire(Host h, Property p, string name, float wage = 100, EEmployeeType type = EEmployeeType.Botanist)
    {
        // The name is split on a space into first and last name, and a name without a space throws
        // IndexOutOfRangeException.
        var e = h.Employees.CreateEmployee_Server(p, type, name.Split(' ')[0], name.Split(' ')[1]);
        e.DailyWage = wage;
        e.gameObject.AddComponent<Collider>();
        e.Movement = e.gameObject.AddComponent<NPCMovement>();
        e.Movement._npc = e;
        e.Movement.SpeedController = e.gameObject.AddComponent<NPCSpeedController>();
        e.WaitOutside = e.gameObject.AddComponent<WaitOutsideBehaviour>();
        e.WaitOutside.IdlePoint = new GameObject("Outside").transform;
        // The game's outside spot sits at x = 20, which is where the wait-in-place test expects a
        // walk to go once the setting is off.
        e.WaitOutside.IdlePoint.position = new Vector3(20, 0, 0);
        return e;
    }

    // The row of a switch or setting: the nearest parent of its title that holds a button.
    private static Transform Row(Host h, string title)
    {
        // Unlike the Phone tests' row lookup, this one climbs from the title to the nearest
        // ancestor holding any Button. If the title's own object holds one, that object is
        // returned. With no such ancestor, t becomes null and the loop throws.
        var t = h.Screen.GetComponentsInChildren<Text>().First(x => x.text == title).transform;
        while (!t.GetComponentsInChildren<Button>().Any()) t = t.parent;
        return t;
    }

    private static Employee Staffed(Host h, out Property barn, out Property shed)
    {
        barn = World.Property("Barn");
        shed = World.Property("Shed");
        // Ann Lee is a $100-a-day botanist in Barn, and Shed starts empty.
        return Hire(h, barn, "Ann Lee");
    }

    [Fact]
    public void Staff_page_groups_by_property_and_pays_one_here_or_all_from_the_chosen_source()
    {
        var host = Start();
        var ann = Staffed(host, out var barn, out var shed);
        var bob = Hire(host, barn, "Bob Ray", 150, EEmployeeType.Chemist);
        var cy = Hire(host, shed, "Cy Po", 200, EEmployeeType.Cleaner);
        var dee = Hire(host, shed, "Dee Fox", 50);
        // Dee has no property, so she is listed on the Unassigned card.
        dee.AssignProperty(null);
        host.Money.onlineBalance = 500;
        host.Money.cashBalance = 300;
        host.OpenApp("Empire");
        host.Click("Staff");
        // Worked numbers: $500 due is 100 + 150 + 200 + 50. Barn's $250 is Ann's $100 plus Bob's
        // $150.
        Assert.Contains("4 unpaid  ·  $500 due", host.Render());
        Assert.Contains("Barn   2 staff   2 unpaid  ·  $250   [Pay all here]", host.Render(host.Card("Barn")));
        Assert.Contains("Bob Ray   Chemist   $150/day   [Pay $150]   [Move]", host.Render(host.Card("Barn")));
        Assert.Contains("Unassigned   1 staff", host.Render(host.Card("Unassigned")));

        // The default source is the bank, so Ann's $100 comes out of the 500 online, leaving 400.
        host.Click("Pay $100");
        Assert.Equal("Paid Ann Lee", host.Toasts.Last());
        Assert.True(ann.PaidForToday);
        Assert.Equal((400f, 300f), (host.Money.onlineBalance, host.Money.cashBalance));
        Assert.Contains("Ann Lee   Botanist   $100/day   Paid today", host.Render(host.Card("Barn")));

        // After choosing cash, Bob's $150 comes out of the 300 cash, leaving 150.
        host.Click("Cash on me");
        Assert.Contains("PayFrom = \"Cash\"", Game.Cfg());
        host.Click("Pay $150");
        Assert.Equal((400f, 150f), (host.Money.onlineBalance, host.Money.cashBalance));

        host.Click("Cash, then bank");
        // Under "Cash, then bank", Cy's $200 is more than the 150 cash, so all of it comes from
        // the bank: 400 becomes 200 and the cash stays at 150.
        host.Click("Pay all here", host.Card("Shed"));
        Assert.Equal("Paid 1 employee(s) $200", host.Toasts.Last());
        Assert.True(cy.PaidForToday);
        // Pay all here pays only the Shed's staff, so the unassigned Dee stays unpaid.
        Assert.False(dee.PaidForToday);
        Assert.Equal((200f, 150f), (host.Money.onlineBalance, host.Money.cashBalance));

        // Dee's $50 comes out of the cash, 150 becomes 100, and no one is left unpaid.
        host.Click("Pay all");
        Assert.Equal("Paid 1 employee(s) $50", host.Toasts.Last());
        Assert.Equal(100f, host.Money.cashBalance);
        Assert.Contains("Everyone is paid for today.", host.Render());
    }

    [Fact]
    public void Paying_fails_with_a_toast_when_money_is_short_someone_is_already_paid_or_a_guest_pays()
    {
        var host = Start("PayFrom = \"Cash\"\n");
        var ann = Staffed(host, out var barn, out _);
        Hire(host, barn, "Bob Ray", 150);
        // Both balances are 120, enough for Ann's $100 but not Bob's $150 from either source.
        host.Money.onlineBalance = host.Money.cashBalance = 120;
        host.OpenApp("Empire");
        host.Click("Staff");

        host.Click("Pay $150");
        Assert.Equal("Bob Ray: not enough cash on you", host.Toasts.Last());
        host.Click("Bank");
        host.Click("Pay $150");
        Assert.Equal("Bob Ray: not enough money in bank", host.Toasts.Last());
        host.Click("Cash, then bank");
        // Ann's $100 comes from cash (120 becomes 20). Bob's $150 is more than both the 20 cash
        // and the 120 bank, so the bank is left untouched.
        host.Click("Pay all");
        Assert.Equal(new[] { "Paid 1 employee(s) $100", "Could not pay Bob Ray: not enough cash or bank money" }, host.Toasts.TakeLast(2));
        Assert.Equal((120f, 20f), (host.Money.onlineBalance, host.Money.cashBalance));

        var cy = Hire(host, barn, "Cy Po", 10);
        // Waits for the page to refresh so Cy's pay button appears.
        host.Wait(2.5f);
        cy.SetIsPaid(); // paid at the lockers while the page still shows the button
        host.Click("Pay $10");
        Assert.Equal("Cy Po: already paid", host.Toasts.Last());

        // As a guest, paying is refused and both balances stay as they were.
        InstanceFinder.IsServer = false;
        host.Click("Pay $150");
        Assert.Equal("Bob Ray: only the host can pay", host.Toasts.Last());
        Assert.Equal((120f, 20f), (host.Money.onlineBalance, host.Money.cashBalance));
    }

    [Fact]
    public void Auto_pay_per_building_and_the_hourly_run_pays_the_rest_quietly()
    {
        var host = Start();
        var ann = Staffed(host, out var barn, out var shed);
        var bob = Hire(host, barn, "Bob Ray", 150);
        var cy = Hire(host, shed, "Cy Po", 20);
        var dee = Hire(host, shed, "Dee Fox", 30);
        dee.AssignProperty(null);
        host.Money.onlineBalance = 120;
        host.OpenApp("Empire");
        host.Click("Staff");
        // The per-building Auto-pay buttons only appear once the overall Auto-pay is switched on.
        Assert.False(host.HasButton("Auto-pay ON"));

        host.Click("Auto-pay: OFF");
        Assert.Contains("AutoPayEmployees = true", Game.Cfg());
        host.Click("Auto-pay ON", host.Card("Shed"));
        host.Click("Auto-pay ON", host.Card("Unassigned"));
        // The skip list holds lower-cased property names, with "unassigned" standing for staff who
        // have no property.
        Assert.Contains("AutoPaySkip = \"shed,unassigned\"", Game.Cfg());
        Assert.True(host.HasButton("Auto-pay OFF", host.Card("Unassigned")));

        // The hourly run pays Barn only. Ann's $100 leaves 20 in the bank, and Bob's $150 is
        // skipped without a "Could not pay" toast.
        host.PassMinutes(60);
        Assert.True(ann.PaidForToday);
        Assert.False(bob.PaidForToday || cy.PaidForToday || dee.PaidForToday);
        Assert.Equal(20f, host.Money.onlineBalance);
        Assert.Equal("Paid 1 employee(s) $100", host.Toasts.Last());
        Assert.DoesNotContain(host.Toasts, t => t.StartsWith("Could not pay"));

        host.Click("Auto-pay OFF", host.Card("Shed"));
        // With Shed back on, the next hour pays Cy's $20 from the last 20 in the bank, while Dee
        // stays skipped.
        host.PassMinutes(60);
        Assert.True(cy.PaidForToday);
        Assert.False(dee.PaidForToday);
    }

    [Fact]
    public void Move_sends_an_employee_to_a_property_with_room_and_refuses_a_full_one()
    {
        var host = Start();
        var ann = Staffed(host, out var barn, out var shed);
        // Capacity 1 with Cy hired gives Shed 0 free places. Barn, where Ann already works, is not
        // offered.
        shed.EmployeeCapacity = 1;
        Hire(host, shed, "Cy Po");
        var loft = World.Property("Loft");
        loft.EmployeeCapacity = 2;
        host.OpenApp("Empire");
        host.Click("Staff");

        host.Click("Move", host.Card("Ann Lee"));
        Assert.Contains("Move to:   [Shed (0 free)]   [Loft (2 free)]", host.Render(host.Card("Ann Lee")));
        host.Click("Shed (0 free)");
        Assert.Equal("Shed is full", host.Toasts.Last());
        // The refused move leaves Ann assigned to Barn.
        Assert.Same(barn, ann.AssignedProperty);

        host.Click("Loft (2 free)");
        Assert.Equal("Ann Lee is moving to Loft", host.Toasts.Last());
        Assert.Same(loft, ann.AssignedProperty);
        // After the move, Ann's card is grouped under Loft.
        Assert.Contains("Loft   1 staff", host.Render(host.Card("Ann Lee")));
    }

    [Fact]
    public void Wait_in_place_keeps_an_idle_employee_where_they_stopped_until_switched_off()
    {
        var host = Start("StaffWaitInPlace = true\n");
        var ann = Staffed(host, out var barn, out _);
        var bob = Hire(host, barn, "Bob Ray");
        var outside = ann.WaitOutside.IdlePoint;
        var bobOutside = bob.WaitOutside.IdlePoint;
        ann.transform.position = new Vector3(2, 0, 3);
        // Ann and Bob stand half a metre apart.
        bob.transform.position = new Vector3(2.5f, 0, 3);

        ann.SetIdle(true);
        ann.SetWaitOutside(true);
        // When Ann goes idle and waits outside, her idle point is replaced by a new transform at
        // her own position (2,0,3), checked to 3 decimal places.
        Assert.NotSame(outside, ann.WaitOutside.IdlePoint);
        Assert.Equal(0f, Vector3.Distance(new Vector3(2, 0, 3), ann.WaitOutside.IdlePoint.position), 3);
        bob.SetIdle(true);
        bob.SetWaitOutside(true);
        // Bob's spot is pushed at least 1.5 m away from Ann's, even though they stood 0.5 m apart.
        Assert.True(Vector3.Distance(ann.WaitOutside.IdlePoint.position, bob.WaitOutside.IdlePoint.position) >= 1.5f);

        // A walk to the game's outside point is redirected to her held spot, while any other
        // destination passes through unchanged.
        ann.Movement.Move(outside.position);
        Assert.Equal(0f, Vector3.Distance(new Vector3(2, 0, 3), ann.Movement.Destination), 3);
        ann.Movement.Move(new Vector3(9, 0, 9));
        Assert.Equal(9f, ann.Movement.Destination.z);

        host.OpenApp("Control");
        host.Click("Staff");
        // Switching the setting off restores both original idle points, and the outside walk goes
        // to x = 20 again.
        host.Click("ON", Row(host, "Staff wait in place (experimental)"));
        Assert.Contains("StaffWaitInPlace = false", Game.Cfg());
        Assert.Same(outside, ann.WaitOutside.IdlePoint);
        Assert.Same(bobOutside, bob.WaitOutside.IdlePoint);
        ann.Movement.Move(outside.position);
        Assert.Equal(20f, ann.Movement.Destination.x);
    }

    [Fact]
    public void Employee_tweaks_set_speeds_limits_and_staff_per_property_and_put_them_back()
    {
        // PropertyStaffCounts is JSON keyed by the lower-cased property name.
        var host = Start("""
            EnableEmployeeTweaks = true
            BotanistWorkSpeed = 2
            BotanistWalkSpeed = 1.5
            BotanistMaxPots = 9
            ChemistMaxStations = 6
            HandlerMaxStations = 5
            HandlerMaxRoutes = 4
            CleanerMaxBins = 7
            PropertyStaffCounts = "{\"bungalow\":15}"

            """);
        var ann = (Botanist)Staffed(host, out var barn, out _);
        var chem = (Chemist)Hire(host, barn, "Bob Ray", type: EEmployeeType.Chemist);
        var pack = (Packager)Hire(host, barn, "Cy Po", type: EEmployeeType.Handler);
        var clean = (Cleaner)Hire(host, barn, "Dee Fox", type: EEmployeeType.Cleaner);
        var bungalow = World.Property("Bungalow");
        bungalow.EmployeeCapacity = 1;
        Hire(host, bungalow, "Eve Orr");
        // Even with capacity set to 1 and Eve Orr already hired, a second hire succeeds, and the
        // capacity then reads 10.
        Assert.NotNull(host.Employees.CreateEmployee_Server(bungalow, EEmployeeType.Botanist, "Fay", "Kim"));
        Assert.Equal(10, bungalow.EmployeeCapacity);

        // A periodic pass applies the speeds and limits within 3.5 seconds. Each limit shows both
        // on the employee and in its configuration.
        host.Wait(3.5f);
        Assert.Equal((2f, 1.5f), (ann.CurrentWorkSpeed, ann.Movement.SpeedController.SpeedMultiplier));
        Assert.Equal((9, 9), (ann.MaxAssignedPots, ann.configuration.Assigns.MaxItems));
        Assert.Equal(6, chem.configuration.Stations.MaxItems);
        Assert.Equal((5, 5, 4), (pack.MaxAssignedStations, pack.configuration.Stations.MaxItems, pack.configuration.Routes.MaxRoutes));
        Assert.Equal(7, clean.configuration.Bins.MaxItems);

        host.OpenApp("Control");
        host.Click("Staff");
        // One "−" saves BotanistMaxPots = 0. The botanist then has 8 pots and an Assigns limit of
        // 1.
        host.Click("−", Row(host, "Max pots per worker"));
        Assert.Contains("BotanistMaxPots = 0", Game.Cfg());
        Assert.Equal((8, 1), (ann.MaxAssignedPots, ann.configuration.Assigns.MaxItems));

        // Turning the tweaks off sets the speeds back to 1 and the limits back to the values
        // asserted below: 1 station for the chemist, 3 stations and 1 route for the handler, 1 bin
        // for the cleaner. Bungalow's capacity returns to 1.
        host.Click("ON", Row(host, "Employee tweaks"));
        Assert.Equal((1f, 1f), (ann.CurrentWorkSpeed, ann.Movement.SpeedController.SpeedMultiplier));
        Assert.Equal((1, 3, 1, 1), (chem.configuration.Stations.MaxItems, pack.MaxAssignedStations, pack.configuration.Routes.MaxRoutes, clean.configuration.Bins.MaxItems));
        Assert.Equal(1, bungalow.EmployeeCapacity);
    }

    [Fact]
    public void Assigning_an_employee_gives_the_property_an_idle_spot_per_slot_near_the_games_own()
    {
        var host = Start();
        var bungalow = World.Property("Bungalow");
        // Two of the game's own idle spots under Bungalow, 6 m apart.
        var own = new[] { new Vector3(0, 0, 0), new Vector3(6, 0, 0) }.Select(v =>
        {
            var t = new GameObject("Spot").transform;
            t.SetParent(bungalow.transform, false);
            t.position = v;
            return t;
        }).ToArray();
        bungalow.EmployeeIdlePoints = own;

        Hire(host, bungalow, "Ann Lee");
        var spots = bungalow.EmployeeIdlePoints.ToArray();
        Assert.Equal(10, spots.Length);
        Assert.Equal(own, spots.Take(2));
        // The eight added spots each lie within 8 m of one of the game's spots. The count below is
        // 1 because each spot only counts itself within 1.5 m.
        Assert.All(spots.Skip(2), s => Assert.Contains(own, o => Vector3.Distance(o.position, s.position) <= 8f));
        Assert.All(spots, s => Assert.Equal(1, spots.Count(o => Vector3.Distance(o.position, s.position) < 1.5f)));
        Assert.Contains("Bungalow: 2 idle spots -> 10 (8 new)", host.Log.Last(l => l.Contains("idle spots")));
    }

    [Fact]
    public void Walk_through_employees_ignores_their_colliders_until_switched_off()
    {
        var host = Start();
        var ann = Staffed(host, out _, out _);
        var player = PlayerMovement.Instance.Controller;
        var body = ann.GetComponent<Collider>();
        host.Wait(2.5f);
        // After a 2.5-second pass, physics ignores collisions between the player's controller and
        // Ann's collider.
        Assert.True(Physics.GetIgnoreCollision(player, body));

        host.OpenApp("Control");
        host.Click("General");
        host.Click("ON", Row(host, "Walk through employees"));
        // After the switch is turned off, the next pass restores the collision.
        host.Wait(2.5f);
        Assert.Contains("GhostStaff = false", Game.Cfg());
        Assert.False(Physics.GetIgnoreCollision(player, body));
    }
}

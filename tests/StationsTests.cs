/*
 * Checks the station, stack-size and management-UI changes against the game host. Each test builds
 * a small world in Game.Start's setup callback, which runs before the save loads, and places
 * buildables on a property. It then drives canvases, worker behaviours or the Empire and Control
 * apps, and checks slot quantities, toasts, rendered text and the per-save JSON files. Unpack mode
 * comes either from a click on the Stations page or from UnpackPresses.json written before start,
 * followed by a wait past the 3 s pickup. Canvases are built by hand from bare GameObjects, with
 * only the slot and button fields the tests use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Example;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.UI;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class StationsTests
{
    /// <summary>
    /// Puts the buildable under the property's transform and also adds it to the property's
    /// BuildableItems list. The name becomes the GameObject name, which the Stations page shows as
    /// the row label, as in "Station A".
    /// </summary>
    private static T Place<T>(Property p, string name) where T : BuildableItem
    {
        var b = new GameObject(name).AddComponent<T>();
        b.transform.SetParent(p.transform, false);
        p.BuildableItems.Add(b);
        return b;
    }

    /// <summary>
    /// Adds the RectTransform before parenting, so every child is a UI rect. SetParent with false
    /// keeps the child's local position rather than its world position.
    /// </summary>
    private static T UiChild<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        // For T = RectTransform the component already exists from two lines up and is returned;
        // any other T is added fresh.
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// Path of a per-save JSON file in the user-data folder; SaveFile("UnpackPresses") ends in
    /// ScheduleTweaks/Player_SaveGame_1/UnpackPresses.json.
    /// </summary>
    private static string SaveFile(string name) =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleTweaks", "Player_SaveGame_1", name + ".json");

    // The stations saved in Unpack mode before the game loads; the mod takes them up within 3 s.
    private static void SavedUnpack(params BuildableItem[] stations)
    {
        // The folder may not exist on a fresh user-data directory, so it is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(SaveFile("UnpackPresses")));
        // Writes a JSON array with one GUID string per station and replaces any list an earlier
        // test left there.
        File.WriteAllText(SaveFile("UnpackPresses"), JsonSerializer.Serialize(stations.Select(s => s.GUID.ToString())));
    }

    // The nearest ancestor of the text that holds the button.
    private static Transform Near(Host host, string text, string button)
    {
        // Matches the label text exactly; First throws if no rendered Text carries it.
        var t = host.Screen.GetComponentsInChildren<Text>().First(x => x.text == text).transform;
        while (!host.HasButton(button, t)) t = t.parent;
        return t;
    }

    /// <summary>
    /// Builds a bare BrickPressCanvas with a Begin button labelled BEGIN, two product slot UIs, an
    /// output slot UI and an instruction label. Each call makes a new, unparented canvas.
    /// </summary>
    private static BrickPressCanvas PressCanvas()
    {
        var c = new GameObject("BrickPressCanvas").AddComponent<BrickPressCanvas>();
        c.gameObject.AddComponent<RectTransform>();
        c.BeginButton = UiChild<Button>(c.transform, "Begin");
        UiChild<TextMeshProUGUI>(c.BeginButton.transform, "Label").text = "BEGIN";
        // Two product slot UIs, matching ProductSlots[0] and ProductSlots[1] that the press tests
        // fill.
        c.ProductSlotUIs = new[] { UiChild<ItemSlotUI>(c.transform, "Input0"), UiChild<ItemSlotUI>(c.transform, "Input1") };
        c.OutputSlotUI = UiChild<ItemSlotUI>(c.transform, "Output");
        c.InstructionLabel = UiChild<TextMeshProUGUI>(c.transform, "Instruction");
        return c;
    }

    [Fact]
    public void Stations_page_lists_stations_switches_mode_saves_it_and_refuses_while_output_holds_items()
    {
        PackagingStation station = null;
        BrickPress press = null;
        // The setup callback runs before load, so both buildables already exist when the Stations
        // page is first built.
        var host = Game.Start(h =>
        {
            var p = World.Property("Barn");
            World.Product("og", "OG Kush");
            station = Place<PackagingStation>(p, "Station A");
            press = Place<BrickPress>(p, "Press B");
        });
        host.OpenApp("Empire");
        host.Click("Stations");
        var screen = host.Render();
        Assert.Contains("Barn", screen);
        // A station in its default Pack mode shows no status between its type and the buttons;
        // "waiting for bricks" appears only after the switch below.
        Assert.Contains("Station A   packaging station   [Pack]   [Unpack]", screen);

        // Scoped to Press B's row, because Station A's row has an Unpack button too.
        host.Click("Unpack", Near(host, "Press B", "Unpack"));
        Assert.Contains("Press B   brick press   waiting for bricks   [Pack]   [Unpack]", host.Render());
        // The switch is written to UnpackPresses.json at once, without any save call.
        Assert.Contains(press.GUID.ToString(), File.ReadAllText(SaveFile("UnpackPresses")));

        // With a jar in the output the switch is refused: a toast explains why and the station's
        // GUID never reaches the file.
        station.OutputSlot.SetStoredItem(World.Item("og", 1, "jar"));
        host.Click("Unpack", Near(host, "Station A", "Unpack"));
        Assert.Equal("Empty the output first, then switch Pack / Unpack", host.Toasts.Last());
        Assert.DoesNotContain(station.GUID.ToString(), File.ReadAllText(SaveFile("UnpackPresses")));

        host.Click("How it works");
        Assert.Contains("1. Switch the station to Unpack.", host.Render());
    }

    [Fact]
    public void Press_screen_gets_the_mode_button_and_Begin_unpacks_one_brick_into_loose_product()
    {
        BrickPress press = null;
        var host = Game.Start(h => press = Place<BrickPress>(World.Property("Barn"), "Press"));
        World.Product("og", "OG Kush");
        World.Product("gg", "Green");
        var canvas = PressCanvas();
        // The mode button starts as "Mode: PACK"; one click relabels it UNPACK, and with empty
        // product slots the press reports MissingItems.
        canvas.Open(press);
        host.Click("Mode: PACK", canvas.transform);
        Assert.True(host.HasButton("Mode: UNPACK", canvas.transform));
        Assert.Equal(PackagingStation.EState.MissingItems, press.GetState());

        // Two bricks in slot 0 give CanBegin; one Begin opens a single brick into 20 loose units,
        // so slot 0 drops from 2 to 1 and the output item has no packaging ID.
        press.ProductSlots[0].SetStoredItem(World.Item("og", 2, "brick"));
        Assert.Equal(PackagingStation.EState.CanBegin, press.GetState());
        canvas.BeginButtonPressed();
        var loose = press.OutputSlot.ItemInstance.Cast<ProductItemInstance>();
        Assert.Equal((20, null, 1), (loose.Quantity, loose.PackagingID, press.ProductSlots[0].Quantity));

        // The main output full and every extra output holding something else: no room for 20 more.
        press.OutputSlot.ChangeQuantity(80);
        // ToList copies the slot list before the loop sets items. The main output already holds
        // og, so the null filter skips it, and each empty extra output gets one gg so that og
        // cannot merge into it.
        foreach (var s in press.OutputSlots.ToList().Where(s => s.ItemInstance == null)) s.SetStoredItem(World.Item("gg", 1));
        Assert.Equal(PackagingStation.EState.OutputSlotFull, press.GetState());
    }

    [Fact]
    public void Packaging_station_in_unpack_opens_a_jar_and_gives_the_empty_jar_back()
    {
        PackagingStation station = null;
        var host = Game.Start(h =>
        {
            World.Product("og", "OG Kush");
            station = Place<PackagingStation>(World.Property("Barn"), "Station");
            // Marked Unpack through the file before load rather than by a click.
            SavedUnpack(station);
        });
        // 3.1 s passes the 3 s pickup, so the station is already in Unpack when the canvas opens.
        host.Wait(3.1f);
        // A packaging station has single product and packaging slot UIs, unlike the press's array,
        // so PressCanvas does not fit and the canvas is built here.
        var canvas = new GameObject("PackagingStationCanvas").AddComponent<PackagingStationCanvas>();
        canvas.gameObject.AddComponent<RectTransform>();
        canvas.BeginButton = UiChild<Button>(canvas.transform, "Begin");
        canvas.ProductSlotUI = UiChild<ItemSlotUI>(canvas.transform, "Product");
        canvas.PackagingSlotUI = UiChild<ItemSlotUI>(canvas.transform, "Packaging");
        canvas.OutputSlotUI = UiChild<ItemSlotUI>(canvas.transform, "Output");
        station.ProductSlot.SetStoredItem(World.Item("og", 1, "jar"));
        canvas.Open(station);
        Assert.True(host.HasButton("Mode: UNPACK", canvas.transform));

        canvas.BeginButtonPressed();
        // One jar of og becomes 5 loose units in the output, the empty jar goes to the packaging
        // slot and the product slot empties.
        Assert.Equal((5, "jar", 0), (station.OutputSlot.Quantity, station.PackagingSlot.ItemInstance?.ID, station.ProductSlot.Quantity));
        // With no jar left, the second press only produces a toast.
        canvas.BeginButtonPressed();
        Assert.Equal("Nothing to unpack, or no room in the output", host.Toasts.Last());
    }

    [Fact]
    public void A_press_in_pack_mode_with_a_brick_and_an_empty_output_switches_itself_to_unpack()
    {
        BrickPress press = null;
        var host = Game.Start(h => { World.Product("og", "OG Kush"); press = Place<BrickPress>(World.Property("Barn"), "Press"); });
        var canvas = PressCanvas();
        // There is a brick in slot 1, but the output also holds a brick, so this Open leaves the
        // press in Pack.
        press.ProductSlots[1].SetStoredItem(World.Item("og", 1, "brick"));
        press.OutputSlot.SetStoredItem(World.Item("og", 1, "brick"));
        canvas.Open(press);
        Assert.True(host.HasButton("Mode: PACK", canvas.transform));

        // Same brick, now with an empty output: the switch happens on the next Open and is
        // announced by a toast.
        canvas.Close();
        press.OutputSlot.ClearStoredInstance();
        canvas.Open(press);
        Assert.True(host.HasButton("Mode: UNPACK", canvas.transform));
        Assert.Equal("Brick press switched to Unpack", host.Toasts.Last());
    }

    [Fact]
    public void A_worker_at_an_unpack_press_unpacks_every_brick_after_the_wait()
    {
        BrickPress press = null;
        var host = Game.Start(h =>
        {
            World.Product("og", "OG Kush");
            press = Place<BrickPress>(World.Property("Barn"), "Press");
            SavedUnpack(press);
        });
        host.Wait(3.1f);
        // A BrickPressBehaviour on its own GameObject, pointed at the press and marked active,
        // acts as the worker.
        var worker = new GameObject("Handler").AddComponent<BrickPressBehaviour>();
        worker.Press = press;
        worker.Active = true;
        // Three bricks in all, split 2 and 1 over both product slots.
        press.ProductSlots[0].SetStoredItem(World.Item("og", 2, "brick"));
        press.ProductSlots[1].SetStoredItem(World.Item("og", 1, "brick"));

        // Starting sets PackagingInProgress but moves no stock yet; the output stays at 0 until
        // the wait.
        worker.StartPackaging();
        Assert.True(worker.PackagingInProgress);
        Assert.Equal(0, press.OutputSlot.Quantity);
        // After 1.6 s every brick is done: 3 × 20 = 60 units, both product slots empty, and the
        // in-progress flag cleared.
        host.Wait(1.6f);
        Assert.Equal(60, press.OutputSlot.Quantity);
        Assert.All(press.ProductSlots, s => Assert.Null(s.ItemInstance));
        Assert.False(worker.PackagingInProgress);
    }

    [Fact]
    public void Extra_outputs_fill_the_main_output_as_it_empties_and_are_saved_and_restored()
    {
        // A fresh folder per run, so the save and the reload see only this test's files.
        string dir = Path.Combine(Path.GetTempPath(), "st-tests", Guid.NewGuid().ToString("N"));
        var guid = Guid.NewGuid();
        BrickPress press = null;
        // Used for both starts; it rebuilds the press with the same fixed GUID, which ties the
        // saved extra outputs to the new press.
        void World_(Host h)
        {
            World.Product("og", "OG Kush");
            press = Place<BrickPress>(World.Property("Barn"), "Press");
            press.GUID = guid;
            SavedUnpack(press);
        }
        var host = Host.Start(dir, World_);
        var canvas = PressCanvas();
        canvas.Open(press);
        // The main output starts at 90, so it has room for only 10 more.
        press.OutputSlot.SetStoredItem(World.Item("og", 90));
        press.ProductSlots[0].SetStoredItem(World.Item("og", 2, "brick"));
        // Two Begins make 2 × 20 = 40 loose units: 10 fill the main output to 100 and the other 30
        // go to extra output 1.
        canvas.BeginButtonPressed();
        canvas.BeginButtonPressed();
        Assert.Equal(100, press.OutputSlot.Quantity);
        Assert.Equal(30, press.OutputSlots[1].Quantity);
        // Saved while the main output holds 100 and extra output 1 holds 30.
        Il2CppScheduleOne.Persistence.SaveManager.Instance.Save(Path.Combine(dir, "Saves"));

        // Taking 20 leaves 80; within 0.6 s the extra output refills the main one to 100 and drops
        // from 30 to 10.
        press.OutputSlot.ChangeQuantity(-20);
        host.Wait(0.6f);
        Assert.Equal((100, 10), (press.OutputSlot.Quantity, press.OutputSlots[1].Quantity));

        // press now refers to the newly placed press. Its main output starts empty, and after the
        // 3 s pickup it holds the 30 that the save kept in the extra output.
        host = Host.Start(dir, World_);
        host.Wait(3.1f);
        Assert.Equal(30, press.OutputSlot.Quantity);
    }

    [Fact]
    public void Bigger_stacks_raise_every_limit_up_to_the_cap_leave_cash_alone_and_reach_new_items()
    {
        var host = Game.Start(h =>
        {
            World.Product("og", "OG Kush");
            h.Registry.Items.Add(new ItemDefinition { ID = "cash", Name = "Cash", StackLimit = 1000, Category = EItemCategory.Consumable });
            h.Registry.Items.Add(new ItemDefinition { ID = "soil", Name = "Soil", StackLimit = 300, Category = EItemCategory.Growing });
            h.Registry.Items.Add(new ItemDefinition { ID = "pot", Name = "Pot", StackLimit = 1, Category = EItemCategory.Growing });
        });
        // og ends at 100 and soil rises from 300 to 999, while cash keeps 1000 and pot keeps 1.
        Assert.Equal(new[] { 100, 1000, 999, 1 }, new[] { "og", "cash", "soil", "pot" }.Select(id => Registry.GetItem(id).StackLimit));

        // Registered after start, so only a later pass, within 5.1 s, can raise its limit.
        var late = World.Product("late", "Late Haze");
        host.Wait(5.1f);
        Assert.Equal(100, late.StackLimit);
    }

    [Fact]
    public void Split_now_splits_an_oversized_stack_into_free_slots()
    {
        var host = Game.Start(h => World.Product("og", "OG Kush"));
        // 150 is over og's 100 limit, which is what makes the Production page list it.
        host.Inventory.hotbarSlots[0].SetStoredItem(World.Item("og", 150));
        host.OpenApp("Control");
        host.Click("Production");
        Assert.Contains("Too big right now: OG Kush 150/100", host.Render());
        // The 50 above the limit move to the next free slot, slot 1, leaving 100 in slot 0; the
        // toast counts one stack split.
        host.Click("Split now");
        Assert.Equal((100, 50), (host.Inventory.hotbarSlots[0].Quantity, host.Inventory.hotbarSlots[1].Quantity));
        Assert.Equal("Split 1 big stacks into free slots", host.Toasts.Last());
    }

    [Fact]
    public void Mixing_batch_follows_MixMax_and_goes_back_to_the_station_value_when_off()
    {
        MixingStation mixer = null;
        var host = Game.Start(h => mixer = Place<MixingStation>(World.Property("Barn"), "Mixer"));
        // The field is named StartThrehold as it stands.
        var threshold = mixer.stationConfiguration.StartThrehold;
        // Configured with 1, 10 and true; the 10 comes back below as the station value restored
        // when the option is off.
        threshold.Configure(1, 10, true);
        host.OpenApp("Control");
        host.Click("Production");
        // + on the Max batch row raises MaxMixQuantity and the threshold's MaxValue together, to
        // 20.
        host.Click("+", Near(host, "Max batch", "+"));
        Assert.Equal((20, 20f), (mixer.MaxMixQuantity, threshold.MaxValue));

        // The value is set to 20 first, so turning the option off must also pull Value down to 10,
        // not only MaxValue.
        threshold.SetValue(20, true);
        // The button reads ON while the option is on; clicking it turns the option off.
        host.Click("ON", Near(host, "Bigger mixing batches", "ON"));
        Assert.Equal((10, 10f, 10f), (mixer.MaxMixQuantity, threshold.MaxValue, threshold.Value));
    }

    [Fact]
    public void Visuals_stay_within_a_vanilla_stack_and_the_station_alignments()
    {
        var host = Game.Start(h => World.Product("og", "OG Kush"));
        var shelf = new GameObject("Shelf").AddComponent<StorageVisualizer>();
        var item = (StorableItemInstance)World.Item("og", 100);
        // Asking the shelf for 100 items gives 20 visuals, not 100.
        shelf.EnsureSufficientStoredItems(item, 100);
        Assert.Equal(20, shelf.Visuals[item]);

        var station = new GameObject("Station").AddComponent<PackagingStation>();
        station.PackagingAlignments = Enumerable.Range(0, 3).Select(i => new GameObject("A" + i).transform).ToArray();
        station.ProductAlignments = Enumerable.Range(0, 2).Select(i => new GameObject("P" + i).transform).ToArray();
        // 10 is more than either alignment array holds (3 and 2), so both updates must stop at the
        // last alignment; the test passes only if they do not throw and every alignment is shown.
        station.UpdatePackagingVisuals(10);
        station.UpdateProductVisuals(10);
        Assert.All(station.PackagingAlignments.Concat(station.ProductAlignments), t => Assert.True(t.gameObject.activeSelf));
    }

    [Fact]
    public void Handler_deliveries_fill_stacks_first_and_skip_slots_locked_by_others()
    {
        var host = Game.Start(h => World.Product("og", "OG Kush"));
        var rack = new GameObject("Rack").AddComponent<ITransitEntity>();
        for (int i = 0; i < 3; i++) rack.InputSlots.Add(new ItemSlot());
        // Slot 0 is empty, slot 1 holds a partial stack of 90 and slot 2 holds 50 under another
        // owner's lock.
        var (empty, stack, taken) = (rack.InputSlots[0], rack.InputSlots[1], rack.InputSlots[2]);
        stack.SetStoredItem(World.Item("og", 90));
        taken.SetStoredItem(World.Item("og", 50));
        var other = new GameObject("Other").AddComponent<NetworkObject>();
        taken.ApplyLock(other, "theirs");
        var handler = new GameObject("Handler").AddComponent<NPC>();
        var me = handler.gameObject.AddComponent<NetworkObject>();

        // Reserving 30 og returns the partial stack before the empty slot and leaves out the
        // locked slot, whose lock stays with its owner.
        var reserved = rack.ReserveInputSlotsForItem(World.Item("og", 30), me);
        Assert.Equal(new[] { stack, empty }, reserved.ToList());
        Assert.Same(other, taken.ActiveLock.LockOwner);

        // Inserting 30 puts 10 on the 90 stack to reach 100 and the other 20 into the empty slot;
        // the locked 50 is untouched.
        rack.InsertItemIntoInput(World.Item("og", 30), handler);
        Assert.Equal((20, 100, 50), (empty.Quantity, stack.Quantity, taken.Quantity));
    }

    [Fact]
    public void Route_and_object_lists_get_rows_up_to_their_maximum_each_removing_its_own_entry()
    {
        var host = Game.Start();
        var routes = new GameObject("Routes").AddComponent<RouteListFieldUI>();
        var field = new RouteListField { MaxRoutes = 4 };
        routes.Fields.Add(field);
        // Only two entry UIs exist while the field allows 4 routes.
        routes.RouteEntries = new[] { UiChild<RouteEntryUI>(routes.transform, "Entry"), UiChild<RouteEntryUI>(routes.transform, "Entry") };
        routes.Start();
        // Four adds give four routes, and every entry in RouteEntries, including any added for the
        // extra routes, is active.
        for (int i = 0; i < 4; i++) routes.AddClicked();
        Assert.Equal(4, field.Routes.Count);
        Assert.All(routes.RouteEntries, e => Assert.True(e.gameObject.activeSelf));
        var third = field.Routes[2];
        // Deleting from entry 2 removes that entry's own route, the third, and leaves the other
        // three.
        routes.RouteEntries[2].onDeleteClicked.Invoke();
        Assert.Equal(3, field.Routes.Count);
        Assert.DoesNotContain(third, field.Routes.ToList());

        var objects = new GameObject("Objects").AddComponent<ObjectListFieldUI>();
        var list = new ObjectListField { MaxItems = 3 };
        objects.Fields.Add(list);
        // One prepared row with a Remove button, against three selected objects.
        var row = UiChild<RectTransform>(objects.transform, "Entry");
        UiChild<Text>(UiChild<Button>(row, "Remove").transform, "Label").text = "Remove";
        objects.Entries = new[] { row };
        var picked = Enumerable.Range(0, 3).Select(i => new GameObject("Pot" + i).AddComponent<BuildableItem>()).ToList();
        foreach (var b in picked) list.SelectedObjects.Add(b);
        objects.Refresh(list.SelectedObjects);
        Assert.All(objects.Entries, e => Assert.True(e.gameObject.activeSelf));
        // Remove in row 1 drops picked[1] only and keeps the other two in their order.
        host.Click("Remove", objects.Entries[1]);
        Assert.Equal(new[] { picked[0], picked[2] }, list.SelectedObjects.ToList());
    }

    [Fact]
    public void Clipboard_panel_is_wrapped_in_a_scroll_view_that_reaches_its_lowest_child()
    {
        var host = Game.Start();
        var clipboard = new GameObject("Clipboard").AddComponent<ManagementInterface>();
        clipboard.PanelContainer = UiChild<RectTransform>(clipboard.transform, "Container");
        var prefab = new GameObject("Panel");
        // The prefab is 600 tall, but its Low child sits at -900, below that height.
        prefab.AddComponent<RectTransform>().sizeDelta = new Vector2(400, 600);
        clipboard.PanelPrefab = prefab.AddComponent<ConfigPanel>();
        UiChild<RectTransform>(prefab.transform, "Low").anchoredPosition = new Vector2(0, -900);

        // Loading the panel places it inside a ScrollRect parent.
        clipboard.InitializeConfigPanel();
        var panel = clipboard.loadedPanel.GetComponent<RectTransform>();
        Assert.NotNull(panel.parent.GetComponent<ScrollRect>());
        host.Wait(0.3f);
        // After 0.3 s the panel is 970 tall, within 1: deep enough to reach the child at -900,
        // with 70 to spare.
        Assert.Equal(970f, panel.sizeDelta.y, 1f);

        // Destroying the panel also takes the scroll wrapper; Unity's Destroy takes effect at the
        // end of the frame, so the container is empty only after host.Frame.
        clipboard.DestroyConfigPanel();
        host.Frame();
        Assert.Equal(0, clipboard.PanelContainer.childCount);
    }
}

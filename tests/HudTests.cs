// On-screen and per-save features: the compact quest list, the minimap, the per-save data files and
// the screenshot tour.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class HudTests
{
    // The row (or card) around a label that holds its buttons.
    private static Transform Row(Host h, string text)
    {
        // Takes the first Text whose string equals the label exactly (First throws if none does),
        // then climbs parents until one holds a Button in its subtree, so the "+" or "ON" clicked
        // next is the one beside that label.
        var t = h.Screen.GetComponentsInChildren<Text>().First(x => x.text == text).transform;
        while (t.GetComponentInChildren<Button>() == null) t = t.parent;
        return t;
    }

    private static void Control(Host h, string page)
    {
        // Opening the app comes first because the page tab being clicked is only on screen once
        // the app is open.
        h.OpenApp("Control");
        h.Click(page);
    }

    // ---- quest list ----------------------------------------------------------------

    // A deal as the game puts it on the HUD.
    private static QuestHUDUI Deal(string customer, int start, int end, int expiry, params string[] entries)
    {
        // The contract lives on a fresh GameObject. Start and end set the window when the deal is
        // open, and the expiry drives the "(2h0m)" countdown, all as hhmm clock values.
        var c = new GameObject("Contract").AddComponent<Contract>();
        c.DeliveryWindow = new QuestWindowConfig { WindowStartTime = start, WindowEndTime = end };
        c.ExpiryTime = expiry;
        return Panel(c, "Deal for " + customer, entries);
    }

    // The quest's panel, made in the quest list and initialized as the game does.
    private static QuestHUDUI Panel(Quest q, string title, params string[] entries)
    {
        // Title, state and entries are set before the panel exists, because Initialize reads the
        // quest as it is at that moment.
        q.Title = title;
        q.State = EQuestState.Active;
        foreach (var e in entries) q.Entries.Add(new QuestEntry { Title = e, State = EQuestState.Active });
        // The panel is parented under the HUD's quest entry container, where the mod looks for
        // quest rows and where QuestLines reads them back.
        var panel = new GameObject("QuestHUDUI").AddComponent<RectTransform>();
        panel.SetParent(HUD.Instance.QuestEntryContainer, false);
        var ui = panel.gameObject.AddComponent<QuestHUDUI>();
        // MainLabel and EntryContainer are the two fields Initialize is given to fill, so both are
        // assigned before it runs.
        ui.MainLabel = new GameObject("Title").AddComponent<TextMeshProUGUI>();
        ui.MainLabel.transform.SetParent(panel, false);
        ui.EntryContainer = new GameObject("Entries").AddComponent<RectTransform>();
        ui.EntryContainer.SetParent(panel, false);
        ui.Initialize(q);
        return ui;
    }

    // The quest list's lines as drawn, top to bottom (folded rows are scaled to nothing).
    private static List<string> QuestLines() =>
        HUD.Instance.QuestEntryContainer.GetComponentsInChildren<TMP_Text>()
            .Where(t => t.text.Length > 0 && Up(t.transform).All(p => p.localScale.x > 0.5f))
            .Select(t => t.text).ToList();

    /// <summary>
    /// Uses the game's own expiry text for the contract, so the expected default-HUD titles follow
    /// whatever format the game uses rather than a fixed string.
    /// </summary>
    private static string Left(QuestHUDUI ui) => ((Contract)ui.Quest).GetExpiryText();

    private static IEnumerable<Transform> Up(Transform t)
    {
        // Yields the transform and each ancestor up to, but not including, the quest entry
        // container. A row counts as folded if any of these has an x scale of 0.5 or less.
        for (; t != null && t != HUD.Instance.QuestEntryContainer; t = t.parent) yield return t;
    }

    [Fact]
    public void Quest_list_puts_each_deal_on_one_line_most_urgent_first_folds_the_rest_and_off_gives_the_game_entries_back()
    {
        // The container is placed high on the screen, so all three deals fit and none are folded
        // for lack of room.
        var host = Game.Start(h => HUD.Instance.QuestEntryContainer.position = new Vector3(40f, 900f, 0f));
        var benji = Deal("Benji", 600, 1200, 1200, "Bring 4x OG Kush", "Meet at the docks");
        var kyle = Deal("Kyle", 700, 1000, 1000, "Bring 2x OG Kush");
        var mara = Deal("Mara", 1800, 2200, 2200, "Bring 1x Meth");
        // One second lets the mod rebuild the list before it is read.
        host.Wait(1f);
        // Ordered by time left. The expiries 1000, 1200 and 2200 give 2h, 4h and 14h, which fits a
        // clock at 08:00. Each deal's entries follow its name, joined by " · ".
        Assert.Equal(new[]
        {
            "Kyle (2h0m)  ·  Bring 2x OG Kush",
            "Benji (4h0m)  ·  Bring 4x OG Kush  ·  Meet at the docks",
            "Mara (14h0m)  ·  Bring 1x Meth",
        }, QuestLines());

        Control(host, "General");
        // After this click only one deal line stays. The summary counts the two folded deals, and
        // "1 open now" is Benji, whose 6:00–12:00 window holds 08:00, while Mara's window opens at
        // 18:00.
        host.Click("+", Row(host, "Deals shown"));
        host.Wait(1f);
        Assert.Equal(new[] { "Kyle (2h0m)  ·  Bring 2x OG Kush", "+2 more deals  ·  <color=#5EE65E>1 open now</color>" }, QuestLines());

        // Clicking the ON button turns the compact list off.
        host.Click("ON", Row(host, "Compact deal list on screen"));
        host.Wait(1f);
        foreach (var d in new[] { kyle, benji, mara }) d.UpdateUI();   // the game's refresh keeps its own label now
        // With the list off, the game's layout comes back: a title with "Expires in", then each
        // entry on its own line.
        Assert.Equal(new[]
        {
            $"Deal for Kyle (Expires in {Left(kyle)})", "Bring 2x OG Kush",
            $"Deal for Benji (Expires in {Left(benji)})", "Bring 4x OG Kush", "Meet at the docks",
            $"Deal for Mara (Expires in {Left(mara)})", "Bring 1x Meth",
        }, QuestLines());
    }

    [Fact]
    public void Quest_list_on_Fit_screen_folds_the_deals_below_the_prompt_line_and_leaves_a_story_quest_whole_in_its_place()
    {
        // The list's top at 650 px; the prompt keeps the bottom 22% (238 px) clear; panels are 100 high.
        var host = Game.Start(h => HUD.Instance.QuestEntryContainer.position = new Vector3(40f, 600f, 0f));
        // A plain Quest rather than a Contract; it must keep its title and entry lines and stay at
        // the top.
        Panel(new GameObject("Quest").AddComponent<Quest>(), "Unpack the van", "Go to the Barn");
        // Deal Ci expires at 1300 − 100·i, so at 08:00 C4 has 1h left and C3 has 2h. All five
        // windows (6:00 to at least 9:00) are open, which gives "3 open now" for the folded C2, C1
        // and C0.
        for (int i = 0; i < 5; i++) Deal("C" + i, 600, 1300 - i * 100, 1300 - i * 100);
        host.Wait(1f);
        Assert.Equal(new[] { "Unpack the van", "Go to the Barn", "C4 (1h0m)", "C3 (2h0m)",
            "+3 more deals  ·  <color=#5EE65E>3 open now</color>" }, QuestLines());
    }

    // ---- minimap -------------------------------------------------------------------

    // The Map app with its 2000 x 2000 map (markers placed by the map position utility, world x/z = map
    // x/y) and three POIs: Home near the player's start, Shop and Docks far off.
    private static void Map()
    {
        // The map app's singleton is assigned first, because Poi parents each marker under
        // MapApp.Instance.BackgroundImage.
        var app = MapApp.Instance = new GameObject("MapApp").AddComponent<MapApp>();
        app.MainMapSprite = Sprite.Create(new Texture2D(2048, 2048), new Rect(0f, 0f, 2048f, 2048f), new Vector2(0.5f, 0.5f));
        app.BackgroundImage = new GameObject("Background").AddComponent<Image>();
        app.BackgroundImage.rectTransform.sizeDelta = new Vector2(2000f, 2000f);
        app.BackgroundImage.transform.SetParent(app.transform, false);
        // The map position utility singleton is set before any POI, since Poi calls UpdatePosition
        // on each one.
        MapPositionUtility.Instance = new GameObject("MapPositionUtility").AddComponent<MapPositionUtility>();
        Poi("Home", 50f, 30f);
        Poi("Shop", 400f, 0f);
        Poi("Docks", 0f, -600f);
    }

    private static POI Poi(string name, float x, float z)
    {
        var poi = new GameObject(name).AddComponent<POI>();
        poi.MainText = name;
        poi.transform.position = new Vector3(x, 0f, z);
        poi.UI = new GameObject("POIUI").AddComponent<RectTransform>();
        poi.UI.SetParent(MapApp.Instance.BackgroundImage.transform, false);
        poi.IconContainer = new GameObject("Icon").AddComponent<RectTransform>();
        poi.IconContainer.SetParent(poi.UI, false);
        poi.IconContainer.gameObject.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(30, 30), new Rect(0f, 0f, 30f, 30f), new Vector2(0.5f, 0.5f));
        // Places the POI's marker on the background map from its world position, as the game does.
        poi.UpdatePosition();
        return poi;
    }

    /// <summary>
    /// Finds the mod's minimap root by name; before the minimap exists Find returns null, so
    /// callers check for null directly, as the first minimap test does.
    /// </summary>
    private static Transform Minimap(string path) => GameObject.Find("TweaksMinimap").transform.Find(path);

    // Each shown marker's place on the minimap, rounded, in the order the POIs were made.
    private static string Markers() => string.Join(" ", Minimap("Frame/Markers").GetComponentsInChildren<CanvasGroup>()
        .Select(g => At(g.transform)));

    /// <summary>
    /// Rounds a marker's anchored position to whole pixels, giving strings such as "(45,27)".
    /// </summary>
    private static string At(Transform t) => $"({((RectTransform)t).anchoredPosition.x:0},{((RectTransform)t).anchoredPosition.y:0})";

    [Fact]
    public void Minimap_appears_with_the_map_calibrates_follows_the_player_turns_with_the_camera_and_tracks_POIs()
    {
        // Camera yaw 90° (facing east) is set before start, so the first frame of the minimap
        // already sees it.
        var host = Game.Start(h => PlayerCamera.Instance.transform.rotation = Quaternion.Euler(0f, 90f, 0f));
        host.Wait(1f);
        // Without a Map app there is nothing to calibrate from, so no minimap is built.
        Assert.Null(GameObject.Find("TweaksMinimap"));

        Map();
        host.Wait(1.2f);
        Assert.Contains(host.Log, l => l.Contains("Minimap calibrated from 3 map markers"));
        // Home in view; Shop (east) and Docks (south) off the map are pinned to the 100 px rim, dimmed.
        Assert.Equal("(45,27) (100,0) (0,-100)", Markers());
        // Index 1 is Shop, in POI creation order; an off-map marker drops to alpha 0.7.
        Assert.Equal(0.7f, Minimap("Frame/Markers").GetComponentsInChildren<CanvasGroup>()[1].alpha, 3);
        // The map stays north-up while the player arrow turns: a yaw of 90° shows as 360 − 90 =
        // 270° about z.
        Assert.Equal(270f, Minimap("Frame/Mask/Player").localEulerAngles.z, 1);
        int t = host.Clock.CurrentTime;
        // The clock is the hhmm integer split into hours and minutes: 800 becomes "08:00".
        Assert.Equal($"Monday  {t / 100:00}:{t % 100:00}", Minimap("Frame/Clock").GetComponent<Text>().text);

        // Moving the player onto Home shifts the map by −0.9 × (50, 30) = (−45, −27), so Home sits
        // at the centre.
        host.PlayerBody.position = new Vector3(50f, 0f, 30f);
        host.Frame();
        Assert.Equal("(-45,-27)", At(Minimap("Frame/Mask/Map")));
        Assert.StartsWith("(0,0)", Markers());

        // The game enables a new POI and later disables it: its marker comes and goes. With no icon
        // container to copy, the marker draws the POI's own sprite.
        var van = Poi("Van", 0f, 0f);
        // With no icon container to copy, the marker has to take the POI's own sprite.
        van.IconContainer = null;
        // OnEnable is called by hand, the way the game notifies the mod of a new POI; the marker
        // appears on the next refresh.
        van.OnEnable();
        host.Wait(1.1f);
        // Shop is now (350, −30) × 0.9 = (315, −27) from the player, pinned along that direction
        // to radius 100: (100, −9). Docks is (−45, −567), pinned to (−8, −100).
        Assert.Equal("(0,0) (100,-9) (-8,-100) (-45,-27)", Markers());
        // Index 3 is the Van marker, which is in view and drawn at full opacity.
        Assert.Equal(1f, Minimap("Frame/Markers").GetComponentsInChildren<CanvasGroup>()[3].GetComponent<Image>().color.a);
        van.gameObject.SetActive(false);
        // Deactivating the object and calling OnDisable mirrors the game; after the next refresh
        // the marker is gone and three remain.
        van.OnDisable();
        host.Wait(1.1f);
        Assert.Equal(3, Minimap("Frame/Markers").GetComponentsInChildren<CanvasGroup>().Length);
    }

    [Fact]
    public void Minimap_zoom_steps_by_keys_wheel_and_Control_and_size_and_marker_names_apply()
    {
        // The Map is built inside the start callback, so the minimap exists as soon as the game
        // starts.
        var host = Game.Start(_ => Map());
        var map = (RectTransform)Minimap("Frame/Mask/Map");
        // Map width is 1800 × zoom. One press of "=" steps zoom 1.0 → 1.25, giving 2250; "−" steps
        // it back to 1800.
        Keyboard.current.equalsKey.wasPressedThisFrame = true;
        host.Frame();
        Assert.Equal(2250f, map.sizeDelta.x, 1);
        Keyboard.current.minusKey.wasPressedThisFrame = true;
        host.Frame();
        Assert.Equal(1800f, map.sizeDelta.x, 1);

        // The wheel over the minimap, with the cursor free; not while it is elsewhere.
        var frame = (RectTransform)Minimap("Frame");
        // The wheel only zooms with the cursor unlocked and over the frame. Two frames allow the
        // scroll to be read and applied.
        Cursor.lockState = CursorLockMode.None;
        Mouse.current.position.value = frame.TransformPoint(frame.rect.center);
        Mouse.current.scroll.value = new Vector2(0f, 1f);
        host.Frame(2);
        Assert.Equal(2250f, map.sizeDelta.x, 1);
        // A point far off the frame leaves the zoom at 2250.
        Mouse.current.position.value = new Vector2(5000f, 5000f);
        Mouse.current.scroll.value = new Vector2(0f, 1f);
        host.Frame(2);
        Assert.Equal(2250f, map.sizeDelta.x, 1);

        Control(host, "General");
        // The Zoom "+" steps 1.25 → 1.5 (2700 px, saved as MinimapZoom = 1.5). The Size "+" makes
        // the frame 240 px wide.
        host.Click("+", Row(host, "Zoom"));
        host.Click("+", Row(host, "Size"));
        host.Click("OFF", Row(host, "Marker names"));
        Assert.Equal(2700f, map.sizeDelta.x, 1);
        Assert.Equal(240f, frame.sizeDelta.x, 1);
        Assert.Equal(new[] { "Home", "", "" }, Minimap("Frame/Markers").GetComponentsInChildren<Text>().Select(x => x.text));
        // All three settings are expected in the saved config text right after the clicks.
        string cfg = Game.Cfg();
        Assert.Contains("MinimapZoom = 1.5", cfg);
        Assert.Contains("MinimapSize = 240", cfg);
        Assert.Contains("MinimapLabelsV2 = true", cfg);
    }

    // ---- per-save files ------------------------------------------------------------

    private static string UserData(string path) => Path.Combine(MelonEnvironment.UserDataDirectory, path);

    /// <summary>
    /// The per-save folder, relative to UserData, expected for the default test save.
    /// </summary>
    private const string SaveDir = "ScheduleTweaks/Player_SaveGame_1/";

    // Barn with a packaging station, Warehouse, and OG Kush.
    private static PackagingStation Barn()
    {
        // Warehouse is the transfer target and "og" is the product ID the JSON files name.
        var barn = World.Property("Barn");
        World.Property("Warehouse");
        World.Product("og", "OG Kush");
        var station = new GameObject("Station A").AddComponent<PackagingStation>();
        station.transform.SetParent(barn.transform, false);
        // Listing the station among the Barn's buildable items lets the mod match the GUID stored
        // in UnpackPresses.json.
        barn.BuildableItems.Add(station);
        return station;
    }

    [Fact]
    public void A_save_reads_its_own_files_and_moves_an_old_shared_file_in_once()
    {
        var host = Game.Start(_ =>
        {
            var station = Barn();
            // All files are written before start, so the mod reads them, and moves the old file,
            // while loading.
            Directory.CreateDirectory(UserData(SaveDir));
            File.WriteAllText(UserData(SaveDir + "TransferRules.json"), """[{"From":"barn","To":"warehouse","Hour":9,"Items":{"og":5}}]""");
            File.WriteAllText(UserData(SaveDir + "UnpackPresses.json"), $"[\"{station.GUID}\"]");
            File.WriteAllText(UserData(SaveDir + "Transfers.json"), """{"t1":["{\"ID\":\"og\",\"Quantity\":7}"]}""");
            // An old shared file at the UserData root. It has no per-save copy yet, so it is the
            // one to move.
            File.WriteAllText(UserData("ScheduleTweaks.AutoOrders.json"), """[{"StoreName":"Hardware","DestinationCode":"barn","Items":[{"Id":"og","Qty":3}]}]""");
        });
        Assert.Contains(host.Log, l => l.EndsWith("Mod data for this save: " + UserData(SaveDir.TrimEnd('/'))));
        // Moved, not copied: the root file is gone and the per-save file exists.
        Assert.False(File.Exists(UserData("ScheduleTweaks.AutoOrders.json")));
        Assert.True(File.Exists(UserData(SaveDir + "AutoOrders.json")));

        host.OpenApp("Empire");
        host.Click("Auto orders");
        Assert.Contains("Hardware  (dock 1)", host.Render());
        Assert.Contains("3× OG Kush", host.Render());
        host.Click("Transfers");
        Assert.Contains("Barn → Warehouse", host.Render());
        // Hour 9 in the rule is shown as "09:00".
        Assert.Contains("09:00", host.Render());
        host.Click("Stations");
        Assert.Contains("waiting for packages", host.Render());

        // A transfer van on its way when the game was saved loads the items kept for it.
        var van = new GameObject("Van").AddComponent<DeliveryVehicle>();
        van.Vehicle = van.gameObject.AddComponent<LandVehicle>();
        var storage = van.Vehicle.Storage = van.gameObject.AddComponent<StorageEntity>();
        storage.ItemSlots.Add(new ItemSlot());
        // The ID "t1" matches the key in Transfers.json, so loading the van draws on the items
        // kept under that ID: one og stack of 7.
        new DeliveryInstance("t1", "Transfer from Barn", "warehouse", 0, new Il2CppReferenceArray<Il2CppScheduleOne.DevUtilities.StringIntPair>(0),
            EDeliveryStatus.Arrived, 0) { ActiveVehicle = van }.AddItemsToDeliveryVehicle();
        Assert.Equal(("og", 7), (storage.ItemSlots[0].ItemInstance.ID, storage.ItemSlots[0].Quantity));
    }

    [Fact]
    public void Without_a_save_path_nothing_is_written_and_the_old_file_stays()
    {
        var host = Game.Start(h =>
        {
            // An empty folder path stands for a game with no save folder.
            h.Loader.LoadedGameFolderPath = "";
            Barn();
            File.WriteAllText(UserData("ScheduleTweaks.UnpackPresses.json"), "[]");
        });
        Assert.Contains(host.Log, l => l.EndsWith("No save folder (guest?): mod data for this game is not stored."));
        host.OpenApp("Empire");
        host.Click("Stations");
        // Toggling Unpack still works in memory; the page shows the station waiting.
        host.Click("Unpack");
        Assert.Contains("waiting for packages", host.Render());
        // Nothing is written: no mod folder is made and the old file keeps its content.
        Assert.False(Directory.Exists(UserData("ScheduleTweaks")));
        Assert.Equal("[]", File.ReadAllText(UserData("ScheduleTweaks.UnpackPresses.json")));
    }

    // ---- tour ----------------------------------------------------------------------

    [Fact]
    public void Tour_starts_the_last_save_from_the_menu_shoots_every_page_puts_the_switches_back_and_quits()
    {
        // QuitCalled is static, so it is cleared before the run that should set it.
        Application.QuitCalled = false;
        var host = Game.Start(h =>
        {
            // An empty marker file in UserData starts the tour; the mod deletes it at start, so
            // one file gives one run.
            File.WriteAllText(UserData("ScheduleTweaks.tour"), "");
            // Menu scene with no game loaded and an empty path: the tour has to load
            // LastPlayedGame itself.
            SceneManager.SetActiveScene(new Scene { name = "Menu" });
            h.Loader.IsGameLoaded = false;
            h.Loader.LoadedGameFolderPath = "";
            LoadManager.LastPlayedGame = new SaveInfo { SavePath = UserData("Saves/Player/SaveGame_2") };
        });
        Assert.False(File.Exists(UserData("ScheduleTweaks.tour")));
        host.Wait(8f);
        // Eight seconds is enough for the tour to start loading the last save's path.
        Assert.Equal(UserData("Saves/Player/SaveGame_2"), host.Loader.LoadedGameFolderPath);

        // The game switches to the save's scene.
        SceneManager.SetActiveScene(new Scene { name = "Main" });
        // The mod is told about the scene by hand, then the phone home screen is started, as when
        // a save finishes loading.
        host.Mod.OnSceneWasInitialized(1, "Main");
        host.Home.Start();
        // 300 seconds covers every page and the quit at the end.
        host.Wait(300f);
        Assert.True(Application.QuitCalled);
        // Sorting by file name keeps page order, because each shot starts with a two-digit number.
        var shots = Directory.GetFiles(UserData("ScheduleTweaksShots")).Select(Path.GetFileName).OrderBy(x => x);
        Assert.Equal(new[]
        {
            "01-Empire-Today.png", "02-Empire-Deals.png", "03-Empire-Dealers.png", "04-Empire-Stock.png",
            "05-Empire-Deliveries.png", "06-Empire-Auto_orders.png", "07-Empire-Transfers.png", "08-Empire-Stations.png",
            "09-Empire-Recipes.png", "10-Empire-Staff.png", "11-Empire-Laundering.png", "12-Empire-Mix_finder.png",
            "13-Empire-Mix_finder_results.png", "14-Empire-Mix_builder.png", "15-Control-General.png",
            "16-Control-Automation.png", "17-Control-Production.png", "18-Control-Staff.png", "19-Control-Economy.png",
            "20-Control-Phone_shortcuts.png", "21-HUD.png",
        }, shots);

        Control(host, "Phone shortcuts");
        // After the tour, all four phone shortcut switches read OFF again.
        Assert.Equal(new[] { "OFF", "OFF", "OFF", "OFF" }, host.Buttons().Select(Host.LabelOf).Where(l => l is "ON" or "OFF"));
    }
}

/*
 * Adds custom apps to the in-game phone. Each PhoneApp subclass supplies its names, an icon file
 * and its UI, and Spawn builds a full-size panel under the phone's AppsCanvas and a home-screen
 * icon that opens it. Spawn also hooks the phone's close-apps event and the exit input so the app
 * can be closed. Opening and closing go through SetOpen, which swaps the apps canvas and home
 * screen and claims or releases Phone.ActiveApp. HomeScreenStartPatch rebuilds the apps whenever
 * the home screen starts in the Main scene, and the static Tick closes the open app when the
 * overlay object named Button is clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ScheduleTweaks;

public abstract class PhoneApp
{
    /// <summary>
    /// Holds every spawned app. HomeScreenStartPatch unhooks and empties it before spawning a new
    /// set, and Tick drops entries whose panel was destroyed.
    /// </summary>
    internal static readonly List<PhoneApp> Live = new List<PhoneApp>();
    /// <summary>
    /// Sprites keyed by icon file name, kept across respawns so each embedded image is decoded once
    /// while its sprite lives.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

    private GameObject _panel;
    private GameObject _container;
    /// <summary>
    /// Kept so the same delegate instance can be passed to DeregisterExitListener in Unhook.
    /// </summary>
    private GameInput.ExitDelegate _exit;

    protected abstract string AppName { get; }
    protected abstract string AppTitle { get; }
    protected abstract string IconLabel { get; }
    protected abstract string IconFileName { get; }
    protected abstract void OnCreatedUI(GameObject container);

    public bool IsOpen()
    {
        // All three must hold: the panel exists, is active in the hierarchy, and is the phone's
        // active app.
        return _panel != null && _panel.activeInHierarchy && Phone.ActiveApp == _panel;
    }

    internal void Spawn(HomeScreen home)
    {
        Transform appsCanvas = home.transform.parent.Find("AppsCanvas");
        if (appsCanvas == null)
        {
            Mod.Warn("Phone: AppsCanvas not found");
            return;
        }
        Transform existing = appsCanvas.Find(AppName);
        // A panel with this app's name left from an earlier spawn is destroyed, so respawning does
        // not stack duplicates.
        if (existing != null)
        {
            Object.Destroy(existing.gameObject);
        }

        _panel = Stretch(new GameObject(AppName), appsCanvas);
        _container = Stretch(new GameObject("Container"), _panel.transform);
        OnCreatedUI(_container);
        // The panel itself stays active; only the container is shown or hidden, and SetOpen
        // toggles it.
        _container.SetActive(false);
        _panel.SetActive(true);

        SpawnIcon(home);
        Phone phone = PlayerSingleton<Phone>.Instance;
        if (phone != null)
        {
            phone.closeApps += (Il2CppSystem.Action)new Action(CloseApp);
            _exit = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<GameInput.ExitDelegate>(
                new Action<ExitAction>(OnExit));
            GameInput.RegisterExitListener(_exit, 1);
        }
        Live.Add(this);
    }

    private void SpawnIcon(HomeScreen home)
    {
        Transform iconsParent = Find(home.transform, "AppIcons");
        GameObject prefab = home.appIconPrefab;
        if (iconsParent == null || prefab == null)
        {
            Mod.Warn("Phone: app icon prefab not found");
            return;
        }
        GameObject icon = Object.Instantiate(prefab, iconsParent);
        icon.name = AppName;
        icon.transform.Find("Notifications")?.gameObject.SetActive(false);
        Text label = icon.transform.Find("Label")?.GetComponent<Text>();
        if (label != null)
        {
            label.text = IconLabel;
        }
        Image art = icon.transform.Find("Mask/Image")?.GetComponent<Image>();
        Sprite sprite = LoadIcon(IconFileName);
        if (art != null && sprite != null)
        {
            art.sprite = sprite;
        }
        Button button = icon.GetComponent<Button>();
        UISelectable selectable = icon.GetComponent<UISelectable>();
        if (button != null)
        {
            // Clears whatever the prefab's button already did, so a click only opens this app.
            // Registering the button and selectable with the home screen includes the icon in the
            // home screen's own icon list and selection handling.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener((Action)OpenApp);
            home.appIcons?.Add(button);
        }
        if (selectable != null)
        {
            home.uiPanel?.AddSelectable(selectable);
        }
    }

    private void OnExit(ExitAction exit)
    {
        Phone phone = PlayerSingleton<Phone>.Instance;
        // Leaves an exit that another listener already consumed alone, and ignores exits while
        // this app or the phone is closed. Marking the exit used stops later listeners that check
        // Used.
        if (exit == null || exit.Used || !IsOpen() || phone == null || !phone.IsOpen)
        {
            return;
        }
        exit.Used = true;
        CloseApp();
    }

    public void OpenApp()
    {
        try
        {
            // Another app holding the phone is asked to close first. If ActiveApp still points at
            // that app when SetOpen runs, SetOpen does nothing and this app stays closed.
            if (Phone.ActiveApp != null && Phone.ActiveApp != _panel)
            {
                PlayerSingleton<Phone>.Instance.RequestCloseApp();
            }
            SetOpen(true);
        }
        catch (Exception ex)
        {
            Mod.Warn("Couldn't open " + AppTitle + ": " + ex.Message);
        }
    }

    public void CloseApp()
    {
        try
        {
            // Wider than IsOpen, so a partly open state is also torn down, such as a visible
            // container under an inactive parent or a panel still recorded as the active app.
            if (IsOpen() || (_panel != null && Phone.ActiveApp == _panel) ||
                (_container != null && _container.activeSelf))
            {
                SetOpen(false);
            }
        }
        catch (Exception ex)
        {
            Mod.Warn("Couldn't close " + AppTitle + ": " + ex.Message);
        }
    }

    private void SetOpen(bool open)
    {
        if (open && Phone.ActiveApp != null && Phone.ActiveApp != _panel)
        {
            return;
        }
        if (AppsCanvas.InstanceExists)
        {
            AppsCanvas.Instance.SetIsOpen(open);
        }
        if (HomeScreen.InstanceExists)
        {
            HomeScreen.Instance.SetIsOpen(!open);
        }
        Phone phone = Phone.InstanceExists ? Phone.Instance : null;
        phone?.SetIsHorizontal(open);
        if (phone != null)
        {
            // The open app is shown with the phone turned horizontal and a look offset of 0.6;
            // closing restores 1.
            phone.SetLookOffsetMultiplier(open ? 0.6f : 1f);
        }
        if (open)
        {
            Phone.ActiveApp = _panel;
        }
        else if (_panel != null && Phone.ActiveApp == _panel)
        {
            Phone.ActiveApp = null;
        }
        _container?.SetActive(open);
    }

    internal void Unhook()
    {
        if (_exit != null)
        {
            try
            {
                // Exceptions from deregistration are swallowed, so unhooking old apps cannot stop
                // the respawn in HomeScreenStartPatch.
                GameInput.DeregisterExitListener(_exit);
            }
            catch
            {
            }
        }
        _exit = null;
    }

    internal static void Tick()
    {
        if (Live.Count == 0)
        {
            return;
        }
        // A destroyed panel compares equal to null in Unity, so apps from an unloaded scene are
        // dropped here.
        Live.RemoveAll(a => a._panel == null);
        PhoneApp open = null;
        foreach (PhoneApp app in Live)
        {
            if (app.IsOpen())
            {
                open = app;
                break;
            }
        }
        // Only the first open app is handled, and only on the frame the primary click goes down.
        if (open == null || !GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick))
        {
            return;
        }
        Phone phone = Phone.InstanceExists ? Phone.Instance : null;
        if (phone == null || !phone.IsOpen || !Singleton<GameplayMenu>.InstanceExists)
        {
            return;
        }
        Camera overlay = Singleton<GameplayMenu>.Instance.OverlayCamera;
        if (overlay == null)
        {
            return;
        }
        int mask = 1 << LayerMask.NameToLayer("Overlay");
        // Casts a ray from the overlay camera through the mouse position, up to 2 units and only
        // against the Overlay layer. A hit on an object named exactly Button closes the app.
        if (Physics.Raycast(overlay.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 2f, mask) &&
            hit.collider.gameObject.name == "Button")
        {
            open.CloseApp();
        }
    }

    private static GameObject Stretch(GameObject go, Transform parent)
    {
        // Anchors span the whole parent with zero offsets, so the object fills its parent at any
        // size. The layer is copied so the object sits on the same layer as its parent.
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        go.layer = parent.gameObject.layer;
        return go;
    }

    private static Transform Find(Transform root, string name)
    {
        // Searches depth-first and checks each node before its children, so it returns the first
        // match in pre-order, or null if there is none.
        if (root.name == name)
        {
            return root;
        }
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = Find(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    internal static Sprite LoadIcon(string file)
    {
        // A cached sprite that has been destroyed compares equal to null and is loaded again.
        if (Icons.TryGetValue(file, out Sprite cached) && cached != null)
        {
            return cached;
        }
        try
        {
            using Stream s = typeof(PhoneApp).Assembly.GetManifestResourceStream("ScheduleTweaks." + file);
            if (s == null)
            {
                return null;
            }
            using MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            // LoadImage replaces the 2x2 size with the decoded image's own size.
            Texture2D tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, ms.ToArray()))
            {
                return null;
            }
            // The flags on both texture and sprite keep them from being released by unused-asset
            // cleanup while only the cache refers to them.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Icons[file] = sprite;
            return sprite;
        }
        catch (Exception ex)
        {
            Mod.Warn("Couldn't load icon " + file + ": " + ex.Message);
            return null;
        }
    }
}

[HarmonyPatch(typeof(HomeScreen), nameof(HomeScreen.Start))]
internal static class HomeScreenStartPatch
{
    private static void Postfix(HomeScreen __instance)
    {
        // Runs only in the Main scene and only when there is an instance.
        if (__instance == null || SceneManager.GetActiveScene().name != "Main")
        {
            return;
        }
        TweaksApp.Instances.Clear();
        foreach (PhoneApp old in PhoneApp.Live)
        {
            old.Unhook();
        }
        PhoneApp.Live.Clear();
        // A failure spawning one app is logged, and the other app still spawns.
        PhoneApp[] apps = { new EmpireApp(), new ControlApp() };
        foreach (PhoneApp app in apps)
        {
            try
            {
                app.Spawn(__instance);
            }
            catch (Exception ex)
            {
                Mod.Warn("Phone app failed: " + ex);
            }
        }
    }
}

internal static class ButtonUtils
{
    internal static void AddListener(Button button, Action action)
    {
        // A null button or action is ignored rather than throwing.
        if (button != null && action != null)
        {
            button.onClick.AddListener(action);
        }
    }
}

// The loader's and the game's part, on the stand-ins: a new game in the scene "Main" with the phone and
// the game's singletons, the mod found through its [assembly: MelonInfo] and patched with Harmony, and
// frames run with game time advancing (one game minute per second). It also plays the player: clicks a
// button found by its label, types into a field, presses the exit key or the phone's home button, and
// prints a screen as indented text of the active objects' labels (the stand-in renderer). The example
// program and the tests start the mod through this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

public sealed class Host
{
    /// <summary>Real seconds per frame.</summary>
    public const float Dt = 0.1f;

    private static bool _patched;
    private static Tee _console;
    private float _secondsIntoMinute;

    public MelonMod Mod { get; private set; }
    public Registry Registry { get; private set; }
    public TimeManager Clock { get; private set; }
    public MoneyManager Money { get; private set; }
    public PlayerInventory Inventory { get; private set; }
    public Phone Phone { get; private set; }
    public HomeScreen Home { get; private set; }
    public NotificationsManager Notifications { get; private set; }
    public GameplayMenu Menu { get; private set; }
    public LoadManager Loader { get; private set; }
    public DeliveryManager Deliveries { get; private set; }
    public DeliveryApp DeliveryApp { get; private set; }
    public ProductManager Products { get; private set; }
    public EmployeeManager Employees { get; private set; }
    public DealCompletionPopup Popup { get; private set; }
    public Transform PlayerBody { get; private set; }
    /// <summary>The phone's home button: a collider named "Button" seen by the overlay camera.</summary>
    public Transform HomeButton { get; private set; }

    /// <summary>What the loader printed since this game started.</summary>
    public List<string> Log => _console.Lines;

    /// <summary>The texts of the notifications the game showed, oldest first.</summary>
    public List<string> Toasts => Notifications.Sent.Select(n => n.Subtitle).ToList();

    /// <summary>
    /// A new game with its user data in userData: the scene is built, then world (if given) adds to
    /// it, then the mod is loaded, initialized and one frame runs.
    /// </summary>
    public static Host Start(string userData, Action<Host> world = null)
    {
        NewGame();
        MelonEnvironment.UserDataDirectory = Path.GetFullPath(userData);
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        if (_console == null) Console.SetOut(_console = new Tee(Console.Out));
        _console.Lines.Clear();
        var host = new Host();
        host.BuildScene();
        world?.Invoke(host);
        host.LoadMod();
        return host;
    }

    // A freshly loaded scene: the last game's objects are gone and the game's static lists are empty.
    private static void NewGame()
    {
        foreach (var t in Object.FindObjectsOfType<Transform>(true))
            if (t != null && t.parent == null) Object.DestroyImmediate(t.gameObject);
        foreach (var type in typeof(Registry).Assembly.GetTypes())
        {
            if (type.Namespace == null || !type.Namespace.StartsWith("Il2CppScheduleOne") || type.ContainsGenericParameters) continue;
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                f.FieldType.GetMethod("Clear", System.Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
        }
        InstanceFinder.IsServer = InstanceFinder.IsClient = true;
        Input.MouseButtonsHeld.Clear();
        Time.timeSinceLevelLoad = 0f;
    }

    private static T Make<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    private void BuildScene()
    {
        SceneManager.SetActiveScene(new Scene { name = "Main" });
        Registry = Registry.Instance = Make<Registry>("Registry");
        foreach (var (id, name, size) in new[] { ("baggie", "Baggie", 1), ("jar", "Jar", 5), ("brick", "Brick", 20) })
            Registry.Items.Add(new PackagingDefinition
            {
                ID = id, Name = name, Quantity = size, StackLimit = 20, BasePurchasePrice = size,
                Category = Il2CppScheduleOne.Core.Items.Framework.EItemCategory.Packaging,
            });
        Clock = TimeManager.Instance = Make<TimeManager>("TimeManager");
        Clock.CurrentTime = 800;
        Money = MoneyManager.Instance = Make<MoneyManager>("MoneyManager");
        LevelManager.Instance = Make<LevelManager>("LevelManager");
        Products = ProductManager.Instance = Make<ProductManager>("ProductManager");
        Deliveries = DeliveryManager.Instance = Make<DeliveryManager>("DeliveryManager");
        Employees = EmployeeManager.Instance = Make<EmployeeManager>("EmployeeManager");
        Notifications = NotificationsManager.Instance = Make<NotificationsManager>("NotificationsManager");
        Popup = DealCompletionPopup.Instance = Make<DealCompletionPopup>("DealCompletionPopup");
        Loader = LoadManager.Instance = Make<LoadManager>("LoadManager");
        Loader.LoadedGameFolderPath = Path.Combine(MelonEnvironment.UserDataDirectory, "Saves", "Player", "SaveGame_1");
        Loader.IsGameLoaded = true;
        SaveManager.Instance = Make<SaveManager>("SaveManager");
        HUD.Instance = Make<HUD>("HUD");
        HUD.Instance.QuestEntryContainer = new GameObject("QuestEntries").AddComponent<RectTransform>();
        HUD.Instance.QuestEntryContainer.SetParent(HUD.Instance.transform, false);

        var player = Make<Player>("Player");
        Player.Local = player;
        PlayerBody = player.transform;
        Inventory = PlayerInventory.Instance = player.gameObject.AddComponent<PlayerInventory>();
        for (int i = 0; i < 8; i++) Inventory.hotbarSlots.Add(new ItemSlot());
        PlayerMovement.Instance = player.gameObject.AddComponent<PlayerMovement>();
        PlayerMovement.Instance.Controller = player.gameObject.AddComponent<CharacterController>();
        PlayerCamera.Instance = Make<PlayerCamera>("PlayerCamera", PlayerBody);
        DeliveryApp = DeliveryApp.Instance = Make<DeliveryApp>("DeliveryApp");

        // The phone: the home screen with its app icons, and the canvas the apps open on beside it.
        Phone = Phone.Instance = Make<Phone>("Phone");
        Phone.IsOpen = true;
        var screen = new GameObject("Screen").AddComponent<RectTransform>();
        screen.SetParent(Phone.transform, false);
        Home = HomeScreen.Instance = Make<HomeScreen>("HomeScreen", screen);
        Home.gameObject.AddComponent<RectTransform>();
        Make<RectTransform>("AppIcons", Home.transform);
        Home.uiPanel = Home.gameObject.AddComponent<UIPanel>();
        Home.timeText = Make<Text>("Time", Home.transform);
        Home.timeText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        AppsCanvas.Instance = Make<AppsCanvas>("AppsCanvas", screen);
        AppsCanvas.Instance.gameObject.AddComponent<RectTransform>();
        AppsCanvas.Instance.SetIsOpen(false);
        Home.appIconPrefab = IconPrefab();

        Menu = GameplayMenu.Instance = Make<GameplayMenu>("GameplayMenu");
        Menu.OverlayCamera = Make<Camera>("OverlayCamera", Menu.transform);
        var button = Make<Collider>("Button", Phone.transform);
        button.gameObject.layer = LayerMask.NameToLayer("Overlay");
        button.transform.position = new Vector3(0f, -0.3f, 1f);
        button.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
        HomeButton = button.transform;
    }

    // The game's app icon: a button with its label, its art under Mask/Image and a notification badge.
    private static GameObject IconPrefab()
    {
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var icon = Make<RectTransform>("AppIcon", prefabs.transform).gameObject;
        icon.AddComponent<Image>();
        icon.AddComponent<Button>();
        icon.AddComponent<UISelectable>();
        Make<RectTransform>("Notifications", icon.transform);
        Make<Text>("Label", icon.transform).text = "App";
        Make<Image>("Image", Make<RectTransform>("Mask", icon.transform));
        return icon;
    }

    private void LoadMod()
    {
        var assembly = Assembly.Load("ScheduleTweaks");
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        if (!_patched)
        {
            new Harmony(info.Name).PatchAll(assembly);
            _patched = true;
        }
        Mod.OnInitializeMelon();
        Mod.OnSceneWasInitialized(1, SceneManager.GetActiveScene().name);
        Home.Start();
        Frame();
    }

    /// <summary>Runs frames: the mod's update, coroutines, late update, then what was destroyed goes.</summary>
    public void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Time.deltaTime = Time.unscaledDeltaTime = Dt;
            Time.time += Dt;
            Time.unscaledTime += Dt;
            Time.realtimeSinceStartup += Dt;
            Time.timeSinceLevelLoad += Dt;
            Time.frameCount++;
            _secondsIntoMinute += Dt;
            if (_secondsIntoMinute >= 1f - 1e-4f) { _secondsIntoMinute = 0f; Advance(1); }
            Mod.OnUpdate();
            MelonCoroutines.Process();
            Mod.OnLateUpdate();
            Object.EndFrame();
            GameInput.ButtonsDown.Clear();
            foreach (var key in new[] { Keyboard.current.equalsKey, Keyboard.current.minusKey, Keyboard.current.numpadPlusKey, Keyboard.current.numpadMinusKey })
                key.wasPressedThisFrame = false;
            Mouse.current.scroll.value = Vector2.zero;
        }
    }

    /// <summary>Frames for about that many real seconds.</summary>
    public void Wait(float seconds) => Frame(Math.Max(1, (int)Math.Ceiling(seconds / Dt - 1e-4f)));

    /// <summary>The game's clock moves on by that many minutes (past midnight into the next day), then a frame runs.</summary>
    public void PassMinutes(int minutes)
    {
        Advance(minutes);
        Frame();
    }

    private void Advance(int minutes)
    {
        int total = TimeManager.GetMinSumFrom24HourTime(Clock.CurrentTime) + minutes;
        Clock.ElapsedDays += total / 1440;
        total %= 1440;
        Clock.CurrentTime = total / 60 * 100 + total % 60;
    }

    // ---- the player ---------------------------------------------------------------

    /// <summary>The open app's panel, or the home screen when no app is open.</summary>
    public Transform Screen => Phone.ActiveApp != null ? Phone.ActiveApp.transform : Home.transform;

    public static string LabelOf(Button b) => b.GetComponentInChildren<Text>()?.text;

    public IEnumerable<Button> Buttons(Transform within = null) => (within ?? Screen).GetComponentsInChildren<Button>();

    public Button Button(string label, Transform within = null) =>
        Buttons(within).FirstOrDefault(b => LabelOf(b) == label)
        ?? throw new InvalidOperationException($"No button \"{label}\" on screen:\n{Render(within)}");

    public bool HasButton(string label, Transform within = null) => Buttons(within).Any(b => LabelOf(b) == label);

    /// <summary>Clicks the button with that label (refused when it can't be clicked), then a frame runs.</summary>
    public void Click(string label, Transform within = null)
    {
        var b = Button(label, within);
        if (!b.interactable) throw new InvalidOperationException($"\"{label}\" can't be clicked");
        b.onClick.Invoke();
        Frame();
    }

    /// <summary>Taps the app's icon on the home screen.</summary>
    public void OpenApp(string label) => Click(label, Home.transform);

    /// <summary>The card (or, failing that, the row) holding a text that contains what is given.</summary>
    public Transform Card(string text, Transform within = null)
    {
        var t = (within ?? Screen).GetComponentsInChildren<Text>().FirstOrDefault(x => x.text.Contains(text))
            ?? throw new InvalidOperationException($"No \"{text}\" on screen:\n{Render(within)}");
        for (var p = t.transform; p != null; p = p.parent)
            if (p.name == "Card") return p;
        return t.transform.parent;
    }

    public List<InputField> Fields(Transform within = null) => (within ?? Screen).GetComponentsInChildren<InputField>().ToList();

    /// <summary>Types text into the field and ends the edit, as a player pressing Enter; then a frame runs.</summary>
    public void Type(InputField field, string text)
    {
        field.isFocused = true;
        field.text = text;
        field.isFocused = false;
        field.onEndEdit.Invoke(field.text);
        Frame();
    }

    /// <summary>The exit key (Escape): one exit action goes round the listeners; then a frame runs.</summary>
    public void PressExit()
    {
        GameInput.Exit();
        Frame();
    }

    /// <summary>A primary click on the phone's home button, aimed through the overlay camera.</summary>
    public void PressHomeButton()
    {
        Input.mousePosition = Menu.OverlayCamera.WorldToScreenPoint(HomeButton.position);
        GameInput.ButtonsDown.Add(GameInput.ButtonCode.PrimaryClick);
        Frame();
    }

    /// <summary>
    /// The screen as indented text: each active object's label on a line (buttons in brackets, fields
    /// as [text_]), a row on one line, a card's contents indented under it.
    /// </summary>
    public string Render(Transform root = null)
    {
        var sb = new StringBuilder();
        Walk(root ?? Screen, 0, sb);
        return sb.ToString();
    }

    private static void Walk(Transform t, int depth, StringBuilder sb)
    {
        if (!t.gameObject.activeSelf) return;
        if (t.GetComponent<HorizontalLayoutGroup>() != null)
        {
            var parts = new List<string>();
            Collect(t, parts);
            if (parts.Count > 0) sb.Append(' ', depth * 2).AppendLine(string.Join("   ", parts));
            return;
        }
        string line = Describe(t);
        if (line != null)
        {
            sb.Append(' ', depth * 2).AppendLine(line);
            if (t.GetComponent<Selectable>() != null) return;
        }
        if (t.name == "Card") depth++;
        foreach (Transform child in t) Walk(child, depth, sb);
    }

    private static void Collect(Transform t, List<string> parts)
    {
        if (!t.gameObject.activeSelf) return;
        string line = Describe(t);
        if (line != null) parts.Add(line);
        if (t.GetComponent<Selectable>() != null) return;
        foreach (Transform child in t) Collect(child, parts);
    }

    private static string Describe(Transform t)
    {
        var button = t.GetComponent<Button>();
        if (button != null) return "[" + LabelOf(button) + "]" + (button.interactable ? "" : "(off)");
        var field = t.GetComponent<InputField>();
        if (field != null) return "[" + field.text + "_]";
        var text = t.GetComponent<Text>();
        if (text != null && text.enabled && text.text.Length > 0) return text.text;
        var tmp = t.GetComponent<Il2CppTMPro.TMP_Text>();
        return tmp != null && !string.IsNullOrEmpty(tmp.text) ? tmp.text : null;
    }

    // Console output passes through and is kept line by line.
    private sealed class Tee : TextWriter
    {
        private readonly TextWriter _out;
        private readonly StringBuilder _line = new StringBuilder();
        public readonly List<string> Lines = new List<string>();

        public Tee(TextWriter @out) => _out = @out;
        public override Encoding Encoding => _out.Encoding;

        public override void Write(char value)
        {
            _out.Write(value);
            if (value == '\n') { Lines.Add(_line.ToString().TrimEnd('\r')); _line.Clear(); }
            else _line.Append(value);
        }
    }
}

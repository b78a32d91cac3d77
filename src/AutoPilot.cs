/*
 * Entry point for a MelonLoader mod. Mod registers every setting at load and clears per-scene
 * state when a scene initializes. In the scene named Main, it runs a one-time setup as soon as the
 * game's Registry and TimeManager exist, then runs the feature ticks each frame through Perf.Run
 * and starts host-only jobs when the in-game hour changes. Perf times each task, logs the slow
 * ones and switches off any task that throws until the next scene. Mixing applies a chosen
 * mixing-station batch size and remembers each station's own value, and Packing splits a quantity
 * across the largest enabled packaging types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product.Packaging;
using UnityEngine;

// What the loader reads to start the mod: Mod is its entry class; it runs in any game.
[assembly: MelonLoader.MelonInfo(typeof(ScheduleTweaks.Mod), "ScheduleTweaks", "1.0.0", "ScheduleTweaks")]
[assembly: MelonLoader.MelonGame]

namespace ScheduleTweaks
{
    /// <summary>
    /// Sets a batch size on each owned mixing station and puts back the station's own value when no
    /// override applies.
    /// </summary>
    internal static class Mixing
    {
        /// <summary>
        /// Real-time moment before which a normal Tick does nothing. Reset sets it to 0, so the
        /// first Tick after a reset runs at once.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Highest original batch size recorded so far, or 0 while no station has been seen.
        /// </summary>
        internal static int GameMax
        {
            get { int best = 0; foreach (var v in Original.Values) best = Math.Max(best, v); return best; }
        }

        /// <summary>
        /// Runs at most once every 5 real seconds unless force is true. Each station's first seen
        /// MaxMixQuantity is kept as its original value, keyed by its native pointer. If the
        /// override is off or MixMax is 0 or negative, forced is 0 and the original value is
        /// restored. For example, with MixMax 40 a station with original 20 gets 40, and after
        /// MixMax goes back to 0 it gets 20 again.
        /// </summary>
        internal static void Tick(bool force = false)
        {
            if (!force && Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 5f;
            int forced = Guest.On(Mod.EnableMixing) ? Mod.MixMax.Value : 0;
            foreach (var b in SceneCache.OwnedBuildables())
            {
                var m = b.TryCast<MixingStation>();
                if (m == null) continue;
                // The original is recorded before the first write, so a value this code set is
                // never recorded as the original.
                if (!Original.TryGetValue(m.Pointer, out int vanilla)) vanilla = Original[m.Pointer] = m.MaxMixQuantity;
                int want = forced > 0 ? forced : vanilla;
                // Writes only on a change, so stations that already match are left alone.
                if (m.MaxMixQuantity != want) m.MaxMixQuantity = want;
                // The start-threshold slider of the station's configuration is given the same
                // maximum, so the setting in the UI cannot go above the batch size.
                var field = m.stationConfiguration?.StartThrehold;
                if (field != null && !Mathf.Approximately(field.MaxValue, want))
                {
                    field.Configure(field.MinValue, want, field.WholeNumbers);
                    // A saved threshold above the new maximum is lowered to it. A lower threshold
                    // is kept.
                    if (field.Value > want) field.SetValue(want, true);
                }
            }
        }

        /// <summary>
        /// Called on every scene load, so pointers from the last scene are dropped and the next
        /// Tick runs without waiting.
        /// </summary>
        internal static void Reset() { Original.Clear(); _next = 0; }

        /// <summary>
        /// Each station's own batch size, keyed by the native object pointer.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> Original = new Dictionary<IntPtr, int>();
    }

    // ---- Mod ---------------------------------------------------------------
    //
    // Everything lives in one MelonPreferences category.

    public class Mod : MelonLoader.MelonMod
    {
        /// <summary>
        /// Set first in OnInitializeMelon. Log and Warn go through it.
        /// </summary>
        internal static Mod Instance;

        internal static MelonLoader.MelonPreferences_Category Prefs;

        /// <summary>
        /// Stack limit = vanilla × StackMultiplier, capped at StackCap, going by the entry
        /// descriptions.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<int> StackMultiplier, StackCap;
        internal static MelonLoader.MelonPreferences_Entry<float> SpendMultiplier;
        internal static MelonLoader.MelonPreferences_Entry<bool> AutoPayEmployees;
        internal static MelonLoader.MelonPreferences_Entry<string> AutoPaySkip;
        internal static MelonLoader.MelonPreferences_Entry<string> PayFrom;
        internal static MelonLoader.MelonPreferences_Entry<float> RankBonus;
        internal static MelonLoader.MelonPreferences_Entry<bool> AutoAcceptDeals;
        internal static MelonLoader.MelonPreferences_Entry<string> AutoAcceptWindow;
        internal static MelonLoader.MelonPreferences_Entry<bool> RemoteDeals, RemoteDealsFromStorage, AutoCompleteDeals;
        internal static MelonLoader.MelonPreferences_Entry<bool> MuteOfferTexts, MuteAcceptToast, MuteRemoteCompletePopup, MuteAutoCompleteToast;
        internal static MelonLoader.MelonPreferences_Entry<bool> StaffWaitInPlace;
        internal static MelonLoader.MelonPreferences_Entry<bool> EnableStacks, EnableDeliverySpeed;
        internal static MelonLoader.MelonPreferences_Entry<float> DeliverySpeed;
        internal static MelonLoader.MelonPreferences_Entry<bool> EnableEmployeeTweaks;

        internal static MelonLoader.MelonPreferences_Entry<bool> EnableMinimap;
        internal static MelonLoader.MelonPreferences_Entry<int> MinimapSize;
        internal static MelonLoader.MelonPreferences_Entry<float> MinimapZoom;
        internal static MelonLoader.MelonPreferences_Entry<bool> MinimapLabels;
        internal static MelonLoader.MelonPreferences_Entry<bool> EnableMixing;
        internal static MelonLoader.MelonPreferences_Entry<int> MixMax;
        internal static MelonLoader.MelonPreferences_Entry<bool> GhostStaff;
        internal static MelonLoader.MelonPreferences_Entry<bool> EnableLaunder;
        internal static MelonLoader.MelonPreferences_Entry<float> LaunderMultiplier;
        internal static MelonLoader.MelonPreferences_Entry<bool> RemoteLaunder, AutoLaunder;
        internal static MelonLoader.MelonPreferences_Entry<int> AutoLaunderKeep;
        internal static MelonLoader.MelonPreferences_Entry<bool> RemoteDealers, UnlimitedCasino;
        internal static MelonLoader.MelonPreferences_Entry<int> OverpackMax;
        internal static MelonLoader.MelonPreferences_Entry<bool> EnableDealerLimit;
        internal static MelonLoader.MelonPreferences_Entry<int> DealerLimit;
        internal static MelonLoader.MelonPreferences_Entry<string> DisabledPackaging;
        internal static MelonLoader.MelonPreferences_Entry<string> PlanMode;
        internal static MelonLoader.MelonPreferences_Entry<bool> EnableSpending, EnableAutoOrders;
        internal static MelonLoader.MelonPreferences_Entry<string> HiddenPages;
        internal static MelonLoader.MelonPreferences_Entry<bool> CompactQuestHud;
        internal static MelonLoader.MelonPreferences_Entry<int> QuestHudMax;
        internal static MelonLoader.MelonPreferences_Entry<bool> RemoteDealerCustomers, QuickActions;

        /// <summary>
        /// Creates each entry with its default value and description. An entry keeps any value
        /// already saved under its key, so a changed default only affects players who have no saved
        /// value.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;
            Prefs = MelonLoader.MelonPreferences.CreateCategory("ScheduleTweaks");
            StackMultiplier = Prefs.CreateEntry("StackMultiplier", 5,
                "Multiplies every stackable item's stack limit (1 = vanilla).");
            StackCap = Prefs.CreateEntry("StackCap", 999,
                "Upper bound for any stack after multiplying.");
            SpendMultiplier = Prefs.CreateEntry("SpendMultiplier", 2f,
                "Multiplies how much customers spend per week (bigger, pricier deals). Host only.");
            AutoPayEmployees = Prefs.CreateEntry("AutoPayEmployees", false,
                "Pay unpaid employees automatically every in-game hour (from PayFrom). Host only.");
            AutoPaySkip = Prefs.CreateEntry("AutoPaySkip", "",
                "Property codes auto-pay leaves out (comma separated). Set per building on the Empire Staff page.");
            PayFrom = Prefs.CreateEntry("PayFrom", "Bank",
                "Where remote wages come from: Bank, Cash (cash you carry) or CashThenBank.");
            RankBonus = Prefs.CreateEntry("RankBonus", 0.1f,
                "Extra customer spending per player rank (0.10 = +10% per rank above Street Rat). Host only.");
            AutoAcceptDeals = Prefs.CreateEntry("AutoAcceptDeals", false,
                "Accept customer deal offers automatically for the earliest open deal window.");
            AutoAcceptWindow = Prefs.CreateEntry("AutoAcceptWindow", "Earliest",
                "Deal time picked by auto-accept: Earliest, Morning, Afternoon, Evening or LateNight. Falls back to the earliest open window if that one has passed.");
            RemoteDeals = Prefs.CreateEntry("RemoteDeals", false,
                "Complete a deal from the Empire app's Deals page once the customer waits at the deal spot, using product from your pockets.");
            RemoteDealsFromStorage = Prefs.CreateEntry("RemoteDealsFromStorage", false,
                "Remote deals may also take product from storage at your properties, not only your pockets.");
            AutoCompleteDeals = Prefs.CreateEntry("AutoCompleteDeals", false,
                "Complete remote deals by themselves as soon as the customer waits at the spot.");
            MuteOfferTexts = Prefs.CreateEntry("MuteOfferTexts", false,
                "With auto-accept on, deal offer texts arrive in Messages without a phone notification.");
            MuteAcceptToast = Prefs.CreateEntry("MuteAcceptToast", false,
                "Hide the 'Deal accepted' message auto-accept shows.");
            MuteRemoteCompletePopup = Prefs.CreateEntry("MuteRemoteCompletePopup", false,
                "Skip the big deal-complete popup for deals completed from the phone.");
            MuteAutoCompleteToast = Prefs.CreateEntry("MuteAutoCompleteToast", false,
                "Hide the 'Auto-completed N deals' message.");
            StaffWaitInPlace = Prefs.CreateEntry("StaffWaitInPlace", false,
                "Employees with no work wait where they stand instead of walking outside. Host only.");
            EnableStacks = Prefs.CreateEntry("EnableStacks", true,
                "Bigger stacks on/off.");
            EnableSpending = Prefs.CreateEntry("EnableSpending", true,
                "Customer spending boost on/off. Host only.");
            CompactQuestHud = Prefs.CreateEntry("CompactQuestHud", true,
                "On-screen quest list: one line per deal, most urgent first; what doesn't fit on screen becomes '+N more deals'.");
            QuestHudMax = Prefs.CreateEntry("QuestHudMax", 0,
                "Compact deal list: most deal lines shown at once; the rest fold into '+N more deals'. 0 = as many as fit on screen; a set number ignores the screen size.");
            HiddenPages = Prefs.CreateEntry("HiddenPages", "",
                "Empire pages hidden from the sidebar, comma separated (set in Control > General).");
            RemoteDealerCustomers = Prefs.CreateEntry("RemoteDealerCustomers", false,
                "Assign and remove dealer customers from the Dealers tab.");
            QuickActions = Prefs.CreateEntry("QuickActions", false,
                "Shortcut buttons on lists: repeat a delivery as an auto order, reorder a stock item when low.");
            EnableAutoOrders = Prefs.CreateEntry("EnableAutoOrders", true,
                "Run auto orders on/off (each order also has its own switch). Host only.");
            DisabledPackaging = Prefs.CreateEntry("DisabledPackaging", "",
                "Packaging IDs the Deals tab should not plan with (comma separated), e.g. brick.");
            PlanMode = Prefs.CreateEntry("PlanMode", "Manual",
                "Where the Deals tab gets your package counts: Manual (typed in), Stock (counted from pockets + property storage) or Unlimited.");
            EnableLaunder = Prefs.CreateEntry("EnableLaunder", true,
                "Laundering capacity boost on/off.");
            LaunderMultiplier = Prefs.CreateEntry("LaunderMultiplier", 1f,
                "Multiplies each business's daily laundering capacity.");
            RemoteDealers = Prefs.CreateEntry("RemoteDealers", false,
                "Collect dealer cash and give dealers product from your property shelves via the phone (Dealers tab).");
            AutoLaunder = Prefs.CreateEntry("AutoLaunder", false,
                "Every in-game hour, put cash you carry into any business with free laundering capacity. Host only.");
            AutoLaunderKeep = Prefs.CreateEntry("AutoLaunderKeep", 1000,
                "Cash auto-launder always leaves on you.");
            RemoteLaunder = Prefs.CreateEntry("RemoteLaunder", false,
                "Start laundering from the phone (Laundering tab) without going to the business. Uses cash on hand.");
            UnlimitedCasino = Prefs.CreateEntry("UnlimitedCasino", false,
                "Blackjack and Ride the Bus: no table maximum (up to the cash you carry), and a box to type your bet.");
            EnableDealerLimit = Prefs.CreateEntry("EnableDealerLimit", false,
                "Dealers can take more customers than the game's 10.");
            DealerLimit = Prefs.CreateEntry("DealerLimit", 20,
                "Most customers per dealer when EnableDealerLimit is on.");
            OverpackMax = Prefs.CreateEntry("OverpackMax", 1,
                "Deals tab: a deal may give away up to this many extra units to use one bigger package (e.g. 4 units as 1 jar). 0 = only when out of smaller packages.");
            GhostStaff = Prefs.CreateEntry("GhostStaff", true,
                "Walk through your own employees.");
            EnableMixing = Prefs.CreateEntry("EnableMixing", true,
                "Bigger mixing station batches on/off.");
            MixMax = Prefs.CreateEntry("MixMax", 0,
                "Max units a mixing station mixes at once (0 = game default).");
            EnableMinimap = Prefs.CreateEntry("EnableMinimap", true,
                "Show a minimap in the top-right corner.");
            MinimapSize = Prefs.CreateEntry("MinimapSize", 220,
                "Minimap size in pixels at 1080p.");
            MinimapZoom = Prefs.CreateEntry("MinimapZoom", 1f,
                "Minimap zoom (bigger = closer).");
            // Stored under the key MinimapLabelsV2, not the field name. A different key string
            // would start again from the default.
            MinimapLabels = Prefs.CreateEntry("MinimapLabelsV2", false,
                "Show marker names under minimap icons (off = icons only; hover with the phone out for details).");
            EnableEmployeeTweaks = Prefs.CreateEntry("EnableEmployeeTweaks", false,
                "Per worker-type speed and station/route limits, and workers per property. Host only.");
            // Gives EmployeeTweaks the same category for its entries.
            EmployeeTweaks.CreatePrefs(Prefs);
            EnableDeliverySpeed = Prefs.CreateEntry("EnableDeliverySpeed", false,
                "Faster supplier deliveries on/off.");
            DeliverySpeed = Prefs.CreateEntry("DeliverySpeed", 1f,
                "Delivery speed multiplier (2 = arrives in half the time, 100 or more = instant). New orders only.");
            // Tour is set up after all entries exist.
            Tour.Init();
            LoggerInstance.Msg("ScheduleTweaks loaded. Open the Empire and Control apps on your phone.");
        }

        /// <summary>
        /// Runs for every scene. Per-scene state is cleared here so that nothing keyed to objects
        /// of the last scene is reused.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            _inMain = sceneName == "Main";
            if (_inMain) SaveFiles.OnMainScene();
            Tour.OnScene(sceneName);
            // A false flag makes the next OnUpdate in Main repeat the one-time setup for the newly
            // loaded save.
            _initialized = false;
            // -1 marks that no hour has been read yet, so the first hour seen is stored and does
            // not count as an hour passing.
            _lastHour = -1;
            StaffIdle.Reset();
            QuestHud.Reset();
            Economy.Reset();
            Mixing.Reset();
            Guest.Reset();
            // Tasks that Perf switched off after an error run again in the new scene.
            Perf.ResetBroken();
            SceneCache.Reset();
            EmployeeTweaks.Reset();
            Minimap.Reset();
            _minimapBroken = false;
            ScheduleTweaks.GhostStaff.Reset();
        }

        /// <summary>
        /// Does nothing outside Main. Setup waits for the Registry and the TimeManager, and until
        /// both exist, nothing else in this method runs.
        /// </summary>
        public override void OnUpdate()
        {
            if (!_inMain) return;
            try
            {
                if (!_initialized)
                {
                    if (!Registry.InstanceExists || !TimeManager.InstanceExists) return;
                    Stacks.Apply(quiet: false);
                    Economy.ApplyLaunder();
                    Prices.LogVanillaCurve();
                    _initialized = true;
                    // ExtraOutputs is reset after _initialized is set, so a throw before that
                    // point repeats the whole setup on the next frame.
                    ExtraOutputs.Reset();
                    LoggerInstance.Msg("ScheduleTweaks active in save.");
                }

                // Each task runs under its own name, so a task that throws is switched off alone
                // while the others keep running.
                Perf.Run("guest check", Guest.Tick);
                Perf.Run("phone home button", PhoneApp.Tick);
                foreach (var app in TweaksApp.Instances)
                    Perf.Run("phone app " + app.Title, app.Tick);
                Perf.Run("auto-accept", AutoAccept.Tick);
                Perf.Run("quest list", QuestHud.Tick);
                Perf.Run("auto-complete deals", ScheduleTweaks.RemoteDeals.Tick);
                Perf.Run("walk through employees", ScheduleTweaks.GhostStaff.Tick);
                Perf.Run("mixing stations", () => Mixing.Tick(false));
                Perf.Run("employee tweaks", () => EmployeeTweaks.Tick(false));
                Perf.Run("new item check", Stacks.WatchNewItems);
                Perf.Run("clipboard scroll", ClipboardScroll.Tick);
                Perf.Run("unpack presses", BrickUnpack.Tick);
                Perf.Run("unpack outputs", ExtraOutputs.Refill);

                if (!TimeManager.InstanceExists) return;
                // The hour is the time divided by 100, so a CurrentTime of 1430 gives 14. Any
                // change, including 23 to 0, counts as an hour passing. A jump of several hours
                // between frames still gives only one call.
                int hour = TimeManager.Instance.CurrentTime / 100;
                if (hour != _lastHour)
                {
                    // The first reading after a load only records the hour. Without this check,
                    // loading a save would start the hourly jobs at once.
                    bool first = _lastHour == -1;
                    _lastHour = hour;
                    if (!first) OnHourPass(hour);
                }
            }
            catch (Exception e)
            {
                // Perf.Run catches errors from the tasks themselves, so this catch handles errors
                // in setup, in the app enumeration or in reading the time.
                LoggerInstance.Error(e.ToString());
                _inMain = false;     // stays off until the next scene loads
            }
        }

        public override void OnLateUpdate()
        {
            // Flushed every frame before any check, even outside Main.
            VisualBatch.Flush();
            // The minimap waits until setup in Main is done.
            if (!_inMain || !_initialized) return;
            // Once set, this flag skips the minimap until OnSceneWasInitialized clears it.
            if (_minimapBroken) return;
            try { Perf.Run("minimap", Minimap.Tick); }
            catch (Exception e) { _minimapBroken = true; LoggerInstance.Error("Minimap stopped: " + e); }
        }

        /// <summary>
        /// The hourly jobs run only on the host, and each one runs as its own Perf task. The
        /// launder capacity is applied again every hour after the optional auto-launder.
        /// </summary>
        private void OnHourPass(int hour)
        {
            if (!Net.IsHost) return;
            // Pays only the staff that Staff.AutoPays accepts. The auto flag marks the payment as
            // automatic.
            if (AutoPayEmployees.Value) Perf.Run("auto-pay", () => Staff.PayUnpaid(Staff.All().Where(Staff.AutoPays), auto: true));
            Perf.Run("auto orders", () => AutoOrders.OnHour(hour));
            Perf.Run("daily transfers", () => TransferRules.OnHour(hour));
            if (AutoLaunder.Value) Perf.Run("auto-launder", Launder.AutoRun);
            Perf.Run("launder capacity", Economy.ApplyLaunder);
        }

        internal static void Log(string msg) => Instance.LoggerInstance.Msg(msg);
        internal static void Warn(string msg) => Instance.LoggerInstance.Warning(msg);
        private bool _inMain, _initialized, _minimapBroken;
        private int _lastHour = -1;
    }

    // ---- Net ---------------------------------------------------------------

    internal static class Net
    {
        /// <summary>
        /// True on the instance that runs the FishNet server, which is the host.
        /// </summary>
        internal static bool IsHost => Il2CppFishNet.InstanceFinder.IsServer;
    }

    // ---- Bulk packaging ----------------------------------------------------

    internal static class Packing
    {
        /// <summary>
        /// Cached packaging types, largest first. An empty list counts as not built.
        /// </summary>
        private static List<PackType> _types;

        /// <summary>
        /// Builds the list from every registry item that is a packaging definition with a Quantity
        /// above 0. If the list comes out empty, for example because the registry read failed, it
        /// is built again on the next call.
        /// </summary>
        internal static List<PackType> Types()
        {
            if (_types != null && _types.Count > 0) return _types;
            _types = new List<PackType>();
            try
            {
                foreach (var item in Registry.Instance.GetAllItems())
                {
                    var p = item?.TryCast<PackagingDefinition>();
                    if (p == null || p.Quantity <= 0) continue;
                    _types.Add(new PackType { Id = p.ID, Name = p.Name, Size = p.Quantity });
                }
            }
            catch (Exception e) { Mod.Warn("Could not read packaging types: " + e.Message); }
            // Sorting largest first is what lets Split fill the biggest packages first.
            _types = _types.OrderByDescending(t => t.Size).ToList();
            return _types;
        }

        /// <summary>
        /// Parsed again from the setting on each call, so a change takes effect at once. Empty
        /// pieces from doubled or trailing commas are dropped. Entries are compared exactly as
        /// written, with no trimming.
        /// </summary>
        private static HashSet<string> Disabled() =>
            new HashSet<string>((Mod.DisabledPackaging.Value ?? "").Split(',').Where(s => s.Length > 0));

        internal static bool IsEnabled(PackType t) => !Disabled().Contains(t.Id);

        /// <summary>
        /// Turns a type off if it is listed and on if it is not, then saves the preferences file
        /// right away so the choice persists.
        /// </summary>
        internal static void Toggle(PackType t)
        {
            var ids = Disabled();
            if (!ids.Remove(t.Id)) ids.Add(t.Id);
            Mod.DisabledPackaging.Value = string.Join(",", ids);
            Mod.Prefs.SaveToFile(false);
        }

        /// <summary>
        /// Greedy split, largest enabled size first. With enabled sizes 20 and 5, 47 gives 2×20 (7
        /// left), then 1×5, and 2 are left loose. A qty of 0 or less gives no packs, and loose
        /// equals qty.
        /// </summary>
        internal static (List<(PackType type, int qty)> packs, int loose) Split(int qty)
        {
            var packs = new List<(PackType, int)>();
            int left = qty;
            foreach (var t in Types().Where(IsEnabled))
            {
                int n = left / t.Size;
                if (n <= 0) continue;
                packs.Add((t, n));
                left -= n * t.Size;
            }
            return (packs, left);
        }

        /// <summary>
        /// Packed counts are listed first and any loose units last. An empty result reads
        /// "nothing".
        /// </summary>
        internal static string Describe(List<(PackType type, int qty)> packs, int loose)
        {
            var parts = packs.Select(p => $"{p.qty} {Plural(p.type.Name, p.qty)}").ToList();
            if (loose > 0) parts.Add($"{loose} can't be packed");
            return parts.Count == 0 ? "nothing" : string.Join(", ", parts);
        }

        /// <summary>
        /// Lower-cases the name and adds "s" unless n is 1, so a type named Jar with 3 gives "3
        /// jars".
        /// </summary>
        private static string Plural(string name, int n)
        {
            name = name.ToLowerInvariant();
            return n == 1 ? name : name + "s";
        }
    }

    /// <summary>
    /// Times named tasks, logs the slow ones and keeps a list of names switched off after an error.
    /// </summary>
    internal static class Perf
    {
        private static readonly Stopwatch Sw = new Stopwatch();
        private static readonly Dictionary<string, float> NextLog = new Dictionary<string, float>();
        private static readonly HashSet<string> Broken = new HashSet<string>();
        /// <summary>
        /// Runs shorter than this many milliseconds are never logged.
        /// </summary>
        private const double ThresholdMs = 4;

        /// <summary>
        /// A name in Broken is skipped until ResetBroken is called. If the action throws, the name
        /// is added to Broken, a warning is logged and nothing is reported. The Restart on the next
        /// call resets the stopwatch.
        /// </summary>
        internal static void Run(string name, System.Action action)
        {
            if (Broken.Contains(name)) return;
            Sw.Restart();
            try { action(); }
            catch (Exception e) { Broken.Add(name); Mod.Warn($"'{name}' stopped after an error and is switched off until the next load: {e}"); return; }
            Sw.Stop();
            Report(name, Sw.Elapsed.TotalMilliseconds);
        }

        internal static void ResetBroken() => Broken.Clear();

        /// <summary>
        /// Logs at most once every 10 seconds per name. A 6.2 ms run logs "took 6.2 ms", and slow
        /// runs of that name during the next 10 seconds are not logged.
        /// </summary>
        internal static void Report(string name, double ms)
        {
            if (ms < ThresholdMs) return;
            float now = Time.realtimeSinceStartup;
            if (NextLog.TryGetValue(name, out float next) && now < next) return;
            NextLog[name] = now + 10f;
            Mod.Log($"[perf] {name} took {ms:0.0} ms");
        }
    }
}

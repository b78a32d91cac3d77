/*
 * Stores per-type work and walk multipliers, per-worker task caps and per-property staff counts in
 * preferences, and pushes them onto live employees and owned properties from a throttled Tick that
 * acts only on the host. Every cap goes through Limit, which remembers the game's value the first
 * time it sees an (object pointer, field) pair and writes either the configured value or that
 * remembered one, so switching the feature off restores game values. WorkApplied and WalkApplied
 * remember the last multiplier per employee, so controllers are only touched when the target
 * changes. CreatePrefs must run before Tick or the property-staff accessors, since they read the
 * entries it creates, and Reset clears remembered state for a new game.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tools;
using MelonLoader;
using UnityEngine;

namespace ScheduleTweaks;

/// <summary>
/// Staff limits and work/walk rates per employee type: speed multipliers
/// applied as stack entries on work speed and walk speed, task capacities
/// (pots, stations, bins, routes, assigns), and per-property hiring slots.
/// </summary>
internal static class EmployeeTweaks
{
    /// <summary>
    /// One employee type's preference entries; MaxRoutes is null unless the type was added with
    /// routes, which only Handler is.
    /// </summary>
    internal class TypeSettings
    {
        public string Key, Name, CapacityName;
        public MelonPreferences_Entry<float> Work, Walk;
        public MelonPreferences_Entry<int> MaxItems, MaxRoutes;
        /// <summary>Game's own value, captured on first sight (-1 = unknown).</summary>
        public int GameItems = -1, GameRoutes = -1;
    }

    /// <summary>
    /// Filled by CreatePrefs; TypeOf and the switch in Tick find entries by Key, so the key strings
    /// must match in all three places.
    /// </summary>
    internal static readonly List<TypeSettings> Types = new();
    /// <summary>
    /// Stack entry id: Tick removes any entry with this id before adding one, so the work
    /// controller never holds more than one entry from this code.
    /// </summary>
    const string Label = "ScheduleTweaks";

    private static MelonPreferences_Entry<string> _propertyStaffJson;
    /// <summary>
    /// Parsed lazily from the JSON entry; null means not parsed yet.
    /// </summary>
    private static Dictionary<string, int> _propertyStaff;
    /// <summary>
    /// Realtime second before which an unforced Tick does nothing.
    /// </summary>
    private static float _next;

    internal static void CreatePrefs(MelonPreferences_Category c)
    {
        // A new category gets new entries: the old ones and the map read from them go.
        Types.Clear();
        _propertyStaff = null;
        void Add(string key, string name, string capName, bool routes)
        {
            Types.Add(new TypeSettings
            {
                Key = key,
                Name = name,
                CapacityName = capName,
                Work = c.CreateEntry(key + "WorkSpeed", 1.0f, null, $"{name} work speed multiplier."),
                Walk = c.CreateEntry(key + "WalkSpeed", 1.0f, null, $"{name} walk speed multiplier."),
                MaxItems = c.CreateEntry(key + "Max" + capName, 0, null, $"{name}: max {capName.ToLowerInvariant()} per worker (0 = game default)."),
                MaxRoutes = routes ? c.CreateEntry(key + "MaxRoutes", 0, null, $"{name}: max routes per worker (0 = game default).") : null,
            });
        }

        // Entry keys join key, setting and capacity name, e.g. BotanistWorkSpeed,
        // BotanistWalkSpeed and BotanistMaxPots.
        Add("Botanist", "Botanists", "Pots", false);
        Add("Chemist", "Chemists", "Stations", false);
        Add("Handler", "Handlers", "Stations", true);
        Add("Cleaner", "Cleaners", "Bins", false);
        // Per-property limits: workers per property, per property code.
        _propertyStaffJson = c.CreateEntry("PropertyStaffCounts", "{}", null,
            "Workers per property, by property code (missing or 0 = game default).");
    }

    static Dictionary<string, int> PropertyStaff
    {
        get
        {
            if (_propertyStaff != null)
                return _propertyStaff;
            try
            {
                // An unparsable string throws and is swallowed; a JSON null leaves the field null;
                // both fall through to the empty map below.
                _propertyStaff = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(_propertyStaffJson.Value);
            }
            catch
            {
            }

            // The fallback map is cached, so later reads skip parsing until CreatePrefs clears it.
            return _propertyStaff ??= new Dictionary<string, int>();
        }
    }

    /// <summary>
    /// Natural per-property cap: player-owned properties host
    /// limited staff (sweatshop 5, storage 8, bungalow 10), not a flat cap.
    /// </summary>
    internal static int MaxPropertyStaff(string code)
    {
        // Codes not listed get 20.
        int natural = code switch
        {
            "sweatshop" => 5,
            "storageunit" => 8,
            "bungalow" => 10,
            _ => 20,
        };
        return natural;
    }

    /// <summary>
    /// Stored counts are clamped on read, e.g. sweatshop set to 7 returns 5; a missing code returns
    /// 0, which Limit treats as "keep the game value".
    /// </summary>
    internal static int GetPropertyStaff(string code)
        => PropertyStaff.TryGetValue(code, out var v) ? Math.Min(v, MaxPropertyStaff(code)) : 0;

    /// <summary>
    /// Values at or below zero drop the code; the whole map is written back as JSON, saved, and
    /// applied at once by a forced Tick instead of waiting out the throttle.
    /// </summary>
    internal static void SetPropertyStaff(string code, int value)
    {
        if (value <= 0) PropertyStaff.Remove(code);
        else PropertyStaff[code] = value;
        _propertyStaffJson.Value = System.Text.Json.JsonSerializer.Serialize(PropertyStaff);
        Mod.Prefs.SaveToFile(false);
        Tick(force: true);
    }

    /// <summary>The game's own employee capacity for a property, as first seen.</summary>
    internal static int GamePropertyStaff(Property p)
        => OriginalLimits.TryGetValue((p.Pointer, "capacity"), out int orig) ? orig : p.EmployeeCapacity;

    private static readonly Dictionary<(nint, string), int> OriginalLimits = new();
    private static readonly Dictionary<nint, float> WorkApplied = new();
    private static readonly Dictionary<nint, float> WalkApplied = new();

    /// <summary>
    /// Example: first call with current 2, wanted 4, on true records 2 and returns 4; later calls
    /// see current 4 but the stored original stays 2, and with on false or wanted 0 they return 2.
    /// learn runs only when the original is first recorded.
    /// </summary>
    private static int Limit(nint key, string name, int current, int wanted, bool on, Action<int> learn = null)
    {
        if (!OriginalLimits.TryGetValue((key, name), out int orig))
        {
            orig = OriginalLimits[(key, name)] = current;
            learn?.Invoke(orig);
        }
        return on && wanted > 0 ? wanted : orig;
    }

    internal static void Tick(bool force = false)
    {
        // Runs at most every 3 seconds of real time unless forced.
        if (!force && Time.realtimeSinceStartup < _next)
            return;
        _next = Time.realtimeSinceStartup + 3f;

        // Limits live on the host's manager fields; clients don't carry them.
        if (!Net.IsHost)
            return;

        bool on = Guest.On(Mod.EnableEmployeeTweaks);
        foreach (var e in Staff.All())
        {
            nint key = e.Pointer;
            var t = TypeOf(e);
            if (t == null)
                continue;
            // When the feature is off both multipliers fall back to 1, which clears the work entry
            // and resets walk speed.
            float work = on ? t.Work.Value : 1f;
            float walk = on ? t.Walk.Value : 1f;
            int max = t.MaxItems.Value;
            int routes = t.MaxRoutes?.Value ?? 0;
            // The first employee of a type to be recorded supplies the game's default shown for
            // that type; later ones don't overwrite it.
            Action<int> learnItems = v => { if (t.GameItems < 0) t.GameItems = v; };
            Action<int> learnRoutes = v => { if (t.GameRoutes < 0) t.GameRoutes = v; };
            if (e.WorkSpeedController != null)
            {
                // Rewrites only when the applied value differs, compared with Mathf.Approximately.
                if (!WorkApplied.TryGetValue(key, out float wa) || !Mathf.Approximately(wa, work))
                {
                    e.WorkSpeedController.Remove(Label);
                    // A multiplier of 1 needs no entry, so removal alone restores normal speed.
                    if (!Mathf.Approximately(work, 1f))
                        e.WorkSpeedController.Add(new FloatStack.StackEntry(Label, work, FloatStack.EStackMode.Override, 100));
                    WorkApplied[key] = work;
                }
            }
            if (!WalkApplied.TryGetValue(e.Pointer, out float wka) || !Mathf.Approximately(wka, walk))
            {
                e.Movement?.SpeedController?.SetSpeedMultiplier(walk);
                WalkApplied[e.Pointer] = walk;
            }

            switch (t.Key)
            {
                case "Botanist":
                    var b = e.TryCast<Botanist>();
                    if (b == null)
                        continue;
                    // Pots and assigns share the MaxItems setting; only the pots value teaches the
                    // type's game default.
                    b.MaxAssignedPots = Limit(key, "pots", b.MaxAssignedPots, max, on, learnItems);
                    if (b.configuration?.Assigns != null)
                        b.configuration.Assigns.MaxItems = Limit(key, "assigns", b.configuration.Assigns.MaxItems, max, on);
                    break;
                case "Chemist":
                    var ch = e.TryCast<Chemist>();
                    if (ch == null)
                        continue;
                    if (ch.configuration?.Stations != null)
                        ch.configuration.Stations.MaxItems = Limit(key, "stations", ch.configuration.Stations.MaxItems, max, on, learnItems);
                    break;
                case "Handler":
                    var p = e.TryCast<Packager>();
                    if (p == null)
                        continue;
                    // Both the packager's own station cap and its configuration's station list
                    // follow MaxItems, while routes follow MaxRoutes.
                    p.MaxAssignedStations = Limit(key, "maxstations", p.MaxAssignedStations, max, on, learnItems);
                    if (p.configuration?.Stations != null)
                        p.configuration.Stations.MaxItems = Limit(key, "stations", p.configuration.Stations.MaxItems, max, on);
                    if (p.configuration?.Routes != null)
                        p.configuration.Routes.MaxRoutes = Limit(key, "routes", p.configuration.Routes.MaxRoutes, routes, on, learnRoutes);
                    break;
                case "Cleaner":
                    var cl = e.TryCast<Cleaner>();
                    if (cl == null)
                        continue;
                    if (cl.configuration?.Bins != null)
                        cl.configuration.Bins.MaxItems = Limit(key, "bins", cl.configuration.Bins.MaxItems, max, on, learnItems);
                    break;
            }
        }
        // Property capacities are re-applied after employees on every tick that gets this far.
        foreach (var p in Stock.OwnedProperties())
            ApplyCapacity(p, on);
    }

    /// <summary>Sets a property's employee capacity to the configured count,
    /// or back to the game's own value.</summary>
    private static void ApplyCapacity(Property p, bool on)
    {
        if (p == null)
            return;
        // A configured count of 0 makes Limit write the remembered game capacity back.
        p.EmployeeCapacity = Limit(p.Pointer, "capacity", p.EmployeeCapacity,
            GetPropertyStaff(p.PropertyCode), on);
    }

    static TypeSettings TypeOf(Employee e)
    {
        // First matching cast wins, so the order decides the type of any employee that casts to
        // more than one.
        string key = e.TryCast<Botanist>() != null ? "Botanist"
            : e.TryCast<Chemist>() != null ? "Chemist"
            : e.TryCast<Packager>() != null ? "Handler"
            : e.TryCast<Cleaner>() != null ? "Cleaner"
            : null;
        return key == null ? null : Types.Find(t => t.Key == key);
    }

    /// <summary>ApplyCapacity before an employee is created.</summary>
    [HarmonyPatch(typeof(EmployeeManager), nameof(EmployeeManager.CreateEmployee_Server))]
    internal static class CreateEmployeePatch
    {
        static void Prefix(Il2CppScheduleOne.Property.Property property)
        {
            // The property's capacity is set from the preferences before the game creates the
            // employee.
            ApplyCapacity(property, Guest.On(Mod.EnableEmployeeTweaks));
            try
            {
                // While a game is still loading, make sure the property has room
                // for the employee being created.
                var loadMgr = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
                // Example: 5 employees and capacity 5 during loading raises capacity to 6; a later
                // ApplyCapacity writes the configured or remembered value back over this.
                if (property != null && loadMgr != null && !loadMgr.IsGameLoaded
                    && property.Employees != null
                    && property.EmployeeCapacity <= property.Employees.Count)
                    property.EmployeeCapacity = property.Employees.Count + 1;
            }
            catch
            {
            }
        }
    }

    /// <summary>Back to game values; call when a new game loads.</summary>
    internal static void Reset()
    {
        // Remembered values are keyed by native pointers from the previous game, so they are
        // dropped.
        OriginalLimits.Clear();
        WorkApplied.Clear();
        WalkApplied.Clear();
        foreach (var t in Types)
        {
            t.GameItems = -1;
            t.GameRoutes = -1;
        }
        // Lets the next Tick run immediately.
        _next = 0f;
    }
}

/*
 * Lets the management route and object lists show as many rows as their fields allow. Before each
 * Refresh, and before a route Add, the row arrays grow to the largest MaxRoutes or MaxItems among
 * the bound fields by cloning the last existing row. Route lists only grow once their Start has
 * run, which the Started set records. A Start that adds rows refreshes right away so the new rows
 * are filled. Errors are logged as warnings rather than thrown.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.UI.Management;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>Route and object lists hold however many rows they were built with. Spare rows
/// are clones of the last one: parented, named, placed after it and wired like the built
/// ones.</summary>
internal static class ListSlots
{
    /// <summary>Route lists whose Start has run.</summary>
    private static readonly HashSet<IntPtr> Started = [];

    /// <summary>Marks the list started, and refreshes it with the first field's routes when
    /// rows were added.</summary>
    [HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.Start))]
    internal static class RoutesStartPatch
    {
        private static void Postfix(RouteListFieldUI __instance)
        {
            try
            {
                Started.Add(__instance.Pointer);
                // Refreshes only when rows were actually added and a first field exists; with
                // several fields, the first one's routes are shown.
                if (EnsureRouteRows(__instance) && __instance.Fields.Count > 0 && __instance.Fields[0] != null)
                    __instance.Refresh(__instance.Fields[0].Routes);
            }
            catch (Exception e) { Mod.Warn("Route rows: " + e.Message); }
        }
    }

    /// <summary>Grows the rows before the game fills them.</summary>
    [HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.Refresh))]
    internal static class RoutesRefreshPatch
    {
        private static void Prefix(RouteListFieldUI __instance)
        {
            try { EnsureRouteRows(__instance); }
            catch (Exception e) { Mod.Warn("Route rows: " + e.Message); }
        }
    }

    /// <summary>Adding needs the row before the game uses it - hence Prefix.</summary>
    [HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.AddClicked))]
    internal static class RoutesAddPatch
    {
        private static void Prefix(RouteListFieldUI __instance)
        {
            try { EnsureRouteRows(__instance); }
            catch (Exception e) { Mod.Warn("Route rows: " + e.Message); }
        }
    }

    /// <summary>
    /// Returns true only if the array grew, so callers know a refresh is due. It returns false
    /// without changes for a null list, one whose Start has not run, or one with no fields. The
    /// target is the largest MaxRoutes among non-null fields: fields allowing 4 and 8 routes give
    /// 8.
    /// </summary>
    private static bool EnsureRouteRows(RouteListFieldUI ui)
    {
        if (ui == null || !Started.Contains(ui.Pointer) || ui.Fields == null) return false;
        int target = 0;
        foreach (var field in ui.Fields)
            if (field != null) target = Math.Max(target, field.MaxRoutes);
        int before = ui.RouteEntries?.Length ?? 0;
        ui.RouteEntries = Grow(ui.RouteEntries, target, (row, _) =>
        {
            // Each cloned route row starts empty, and its delete listener is bound to that row
            // object rather than to an index.
            row.ClearRoute();
            row.onDeleteClicked.AddListener((UnityEngine.Events.UnityAction)(() => ui.EntryDeleteClicked(row)));
        });
        return (ui.RouteEntries?.Length ?? 0) > before;
    }

    /// <summary>Each added row's remove button fires the index it was created with.</summary>
    [HarmonyPatch(typeof(ObjectListFieldUI), nameof(ObjectListFieldUI.Refresh))]
    internal static class ObjectsRefreshPatch
    {
        private static void Prefix(ObjectListFieldUI __instance)
        {
            try
            {
                var ui = __instance;
                if (ui.Fields == null) return;
                int target = 0;
                foreach (var field in ui.Fields)
                    if (field != null) target = Math.Max(target, field.MaxItems);
                // Each clone's Remove button is bound to the index it was created at, so the clone
                // in slot 5 calls RemoveEntryClicked(5); a row with no Remove child holding a
                // Button is left unwired.
                ui.Entries = Grow(ui.Entries, target, (row, index) =>
                {
                    var btn = row.Find("Remove")?.GetComponent<Button>();
                    if (btn == null) return;
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener((UnityEngine.Events.UnityAction)(() => ui.RemoveEntryClicked(index)));
                });
            }
            catch (Exception e) { Mod.Warn("List rows: " + e.Message); }
        }
    }

    /// <summary>
    /// Returns the same array when it is null, empty, already at least target long, or its last row
    /// is null; otherwise returns a new array of exactly target length that starts with the
    /// original rows.
    /// </summary>
    private static Il2CppReferenceArray<T> Grow<T>(Il2CppReferenceArray<T> rows, int target, Action<T, int> wire)
        where T : Component
    {
        if (rows == null || rows.Length == 0 || rows.Length >= target) return rows;
        var template = rows[rows.Length - 1];
        if (template == null) return rows;
        var grown = new Il2CppReferenceArray<T>(target);
        for (int i = 0; i < rows.Length; i++) grown[i] = rows[i];
        // Clones sit right after the template in the parent's order: with 3 rows, target 5 and the
        // template at sibling 7, clones suffixed _3 and _4 go to siblings 8 and 9, both inactive.
        int sibling = template.transform.GetSiblingIndex();
        for (int i = rows.Length; i < target; i++)
        {
            var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false);
            clone.name = template.gameObject.name + "_" + i;
            clone.transform.SetSiblingIndex(++sibling);
            clone.SetActive(false);
            var row = clone.GetComponent<T>();
            grown[i] = row;
            wire?.Invoke(row, i);
        }
        return grown;
    }
}

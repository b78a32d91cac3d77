using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace ScheduleTweaks;

/// <summary>
/// Makes staff stand where they finished instead of snapping back to WaitOutside.
/// The anchor is captured the moment Employee.SetIdle(true) runs, which happens at
/// the end of their shift while they are standing where they stopped.
/// </summary>
internal static partial class StaffIdle
{
    /// <summary>
    /// This is the minimum spacing between staff, the radius of the first ring, and how close a
    /// destination must be to count as the anchor.
    /// </summary>
    private const float Gap = 1.5f;
    /// <summary>
    /// Keyed by native pointer. An entry exists only while the employee is idle.
    /// </summary>
    internal static readonly Dictionary<nint, Vector3> IdleAnchor = new();
    // The game's own WaitOutside spot per employee, remembered the first time it is seen.
    private static readonly Dictionary<nint, Vector3> WaitOutsidePoint = new();
    /// <summary>
    /// At most 30 wait-in-place lines are logged; Reset restores the budget.
    /// </summary>
    private static int _logBudget = 30;

    // Watch the build for a while: repeated logs show whether this path runs at all,
    // which tells us if the game restores the spot some other way afterwards.
    internal static void Log(string msg) { if (_logBudget-- > 0) Mod.Log("[wait-in-place] " + msg); }

    /// <summary>
    /// Also destroys the patch's anchor objects.
    /// </summary>
    internal static void Reset() { IdleAnchor.Clear(); WaitOutsidePoint.Clear(); SetWaitOutsidePatch.Reset(); _logBudget = 30; }
    /// <summary>
    /// Preferred directions relative to forward: the sides first, then the diagonals, then the
    /// front, then behind.
    /// </summary>
    private static readonly float[] Angles = { 90, 270, 45, 315, 135, 225, 0, 180 };

    // Rings of spots around the origin, nearest first, skipping any behind a wall
    internal static Vector3? FreeSpotNear(Vector3 origin, Vector3 forward, ICollection<Vector3> taken,
        Predicate<Vector3> allowed = null)
    {
        // The origin must be within 1 unit of the navmesh, or no spot is offered.
        if (!NavMesh.SamplePosition(origin, out var hit, 1f, NavMesh.AllAreas)) return null;
        forward.y = 0;
        // Flattened to the ground plane. A near-vertical or zero forward (length under 0.1) falls
        // back to world forward.
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        // Four rings of 8 angles give at most 32 candidates, nearest ring first.
        foreach (var radius in new[] { Gap, 2.0f, 2.5f, 3.0f })
            foreach (var a in Angles)
            {
                var dir = Quaternion.Euler(0, a, 0) * forward.normalized;
                // Each candidate is snapped to the navmesh within 0.3 units.
                if (!NavMesh.SamplePosition(hit.position + dir * radius, out var spot, 0.3f, NavMesh.AllAreas)) continue;
                // More than 0.5 units of height difference means another floor or a step, so the
                // spot is skipped.
                if (Mathf.Abs(spot.position.y - hit.position.y) > 0.5f) continue;
                if (allowed != null && !allowed(spot.position)) continue;
                // Raycast returns true when the straight path is blocked.
                if (NavMesh.Raycast(hit.position, spot.position, out _, NavMesh.AllAreas)) continue; // wall between
                bool crowded = false;
                foreach (var t in taken)
                    if (Vector3.Distance(t, spot.position) < Gap) { crowded = true; break; }
                if (!crowded) return spot.position;
            }
        // Null when every candidate is off the mesh, walled off, disallowed or crowded.
        return null;
    }

    /// <summary>
    /// Where this employee should stand from now on, away from anyone already there,
    /// so a second employee does not walk to the exact same point.
    /// </summary>
    internal static Vector3 Anchor(Il2CppScheduleOne.Employees.Employee e, Vector3 pos)
        => IdleAnchor[e.Pointer] = Spread(e, pos);

    // Remember the game's own WaitOutside spot the first time it is seen.
    internal static void RememberWaitOutside(Il2CppScheduleOne.Employees.Employee e)
    {
        var wo = e.WaitOutside?.IdlePoint;
        // Only the first sighting is kept, and it is taken before the patches repoint IdlePoint,
        // so this stays the game's own spot.
        if (wo != null && !WaitOutsidePoint.ContainsKey(e.Pointer))
            WaitOutsidePoint[e.Pointer] = wo.position;
    }

    // True when a position is one of the game's own spots for this employee, either
    // outside (WaitOutside) or beside their desk/counter (AssignedProperty points).
    internal static bool IsIdleSpot(Il2CppScheduleOne.Employees.Employee e, Vector3 pos)
    {
        // Anything within 4 units of a game idle point counts as that spot.
        if (WaitOutsidePoint.TryGetValue(e.Pointer, out var wo) && Vector3.Distance(wo, pos) < 4f) return true;
        var points = e.AssignedProperty?.EmployeeIdlePoints;
        if (points != null)
            foreach (var t in points)
                if (t != null && Vector3.Distance(t.position, pos) < 4f) return true;
        return false;
    }

    // NPCMovement.Move is the single chokepoint the game uses to walk anywhere.
    // Whenever an employee's destination is one of the game's own idle points,
    // and they are not already heading to their anchor, send them to the anchor
    // instead. Their movement loop calls Move every few frames, so once they
    // arrive this stops firing and they idle there.
    internal static void Redirect(NPCMovement movement, ref Vector3 pos)
    {
        if (!Mod.StaffWaitInPlace.Value || movement == null) return;
        var e = movement._npc?.TryCast<Il2CppScheduleOne.Employees.Employee>();
        if (e == null || !IdleAnchor.TryGetValue(e.Pointer, out var anchor)) return;
        // Destinations within Gap of the anchor pass unchanged, so a walk already heading there is
        // not rewritten every time Move is called.
        if (Vector3.Distance(pos, anchor) < Gap) return;      // already travelling/idling there
        // Only walks to game idle points are rewritten. Work trips keep their destination.
        if (IsIdleSpot(e, pos))
        {
            Log($"{e.FullName}: idle walk to {pos} redirected to {anchor}");
            // pos is passed by ref, so the caller moves to the anchor instead.
            pos = anchor;
        }
        else
        {
            Log($"{e.FullName}: idle but walking to {pos} (not an idle spot, left alone)");
        }
    }
}

// Captures where staff stand the moment they go idle, and drops it when they stop idling.
[HarmonyPatch(typeof(Il2CppScheduleOne.Employees.Employee), nameof(Il2CppScheduleOne.Employees.Employee.SetIdle))]
internal static class SetIdlePatch
{
    // Capture the spot when they go idle; it is cleared when they stop idling.
    private static void Prefix(Il2CppScheduleOne.Employees.Employee __instance, bool idle)
    {
        try
        {
            // Runs for both true and false, so the game's spot is known before any repointing.
            StaffIdle.RememberWaitOutside(__instance);
            var key = __instance.Pointer;
            // Leaving idle drops the anchor, so the next shift end captures a fresh spot.
            if (!idle) { StaffIdle.IdleAnchor.Remove(key); return; }
            // Repeated SetIdle(true) calls keep the first anchor instead of following the employee
            // as they walk.
            if (StaffIdle.IdleAnchor.ContainsKey(key)) return; // already anchored, leave it alone
            // Uses FootPosition when movement exists, otherwise the transform.
            var pos = __instance.Movement != null ? __instance.Movement.FootPosition : __instance.transform.position;
            pos = StaffIdle.Anchor(__instance, pos);
            StaffIdle.Log($"{__instance.FullName} went idle at {pos}");
        }
        catch (Exception e) { Mod.Warn("Wait-in-place (SetIdle) failed: " + e.Message); }
    }
}

// Every walk starts in NPCMovement.Move: an idle employee's walk to a game idle spot goes to their anchor.
[HarmonyPatch(typeof(NPCMovement), nameof(NPCMovement.Move))]
internal static class MovePatch
{
    private static void Prefix(NPCMovement __instance, ref Vector3 pos)
    {
        try { StaffIdle.Redirect(__instance, ref pos); }
        catch (Exception e) { Mod.Warn("Wait-in-place (Move) failed: " + e.Message); }
    }
}

// Cheap belt-and-braces: point WaitOutside at a transform placed on the anchor
// for as long as they are idle, which covers every call path generically.
[HarmonyPatch(typeof(Il2CppScheduleOne.Employees.Employee), nameof(Il2CppScheduleOne.Employees.Employee.SetWaitOutside))]
internal static class SetWaitOutsidePatch
{
    // One anchor transform per employee, kept across scene loads until Reset.
    private static readonly Dictionary<nint, UnityEngine.Transform> Anchors = new();
    /// <summary>
    /// The game's own IdlePoint transform per employee, used to give it back.
    /// </summary>
    private static readonly Dictionary<nint, UnityEngine.Transform> GameSpot = new();
    private static readonly HashSet<nint> Logged = new();

    // Removing the tweaks must give back the game's own spots, not just stop the
    // redirect: otherwise WaitOutside.IdlePoint stays pointed at our anchor.
    internal static void RestoreAll()
    {
        // Only employees whose game spot was learned are restored. Clearing the anchors stops
        // Redirect for everyone.
        foreach (var e in Staff.All())
        {
            if (e.WaitOutside != null && GameSpot.TryGetValue(e.Pointer, out var original) && original != null)
                e.WaitOutside.IdlePoint = original;
        }
        StaffIdle.IdleAnchor.Clear();
    }

    internal static void Reset()
    {
        // Anchor objects survive scene loads, so they are destroyed here.
        foreach (var t in Anchors.Values)
            if (t != null) UnityEngine.Object.Destroy(t.gameObject);
        Anchors.Clear(); GameSpot.Clear(); Logged.Clear();
    }

    private static void Prefix(Il2CppScheduleOne.Employees.Employee __instance, bool wait)
    {
        try
        {
            StaffIdle.RememberWaitOutside(__instance);
            if (__instance.WaitOutside == null) return;
            var key = __instance.Pointer;

            // Learn the game's own spot the first time it is seen (unless it is already ours).
            var current = __instance.WaitOutside.IdlePoint;
            // Our own anchor transform is never learned as the game's spot.
            if (current != null && !GameSpot.ContainsKey(key) &&
                (!Anchors.TryGetValue(key, out var mine) || mine != current))
                GameSpot[key] = current;

            // Wait-in-place off: they go back to the game's own spot whatever they last did.
            if (!Mod.StaffWaitInPlace.Value)
            {
                if (GameSpot.TryGetValue(key, out var gs) && gs != null && current != gs)
                    __instance.WaitOutside.IdlePoint = gs;
                return;
            }

            // Only relevant while idling; leave every other call untouched.
            if (!wait) return;

            if (!StaffIdle.IdleAnchor.TryGetValue(key, out var anchor))
            {
                // Never went idle this session: point the spot back at the game's own one.
                if (GameSpot.TryGetValue(key, out var gs2) && gs2 != null && current != gs2)
                    __instance.WaitOutside.IdlePoint = gs2;
                var live = __instance.WaitOutside.IdlePoint;
                // Logged.Add is true only the first time, so this logs once per employee.
                if (live != null && Logged.Add(key))
                    Mod.Log($"[wait-in-place] {__instance.FullName} waits at the property's idle spot {live.position}");
                return;
            }

            // A destroyed anchor object compares equal to null, so a new one is made.
            if (!Anchors.TryGetValue(key, out var anchorT) || anchorT == null)
            {
                var go = new UnityEngine.GameObject("TweaksIdle");
                // Kept across scene loads; only Reset destroys it.
                UnityEngine.Object.DontDestroyOnLoad(go);
                anchorT = Anchors[key] = go.transform;
            }
            // Read before assigning, so the log fires only when the point actually changes.
            bool corrected = __instance.WaitOutside.IdlePoint != anchorT;
            // Moved on every call because a new idle spell can give a new anchor.
            anchorT.position = anchor;
            __instance.WaitOutside.IdlePoint = anchorT;
            if (corrected) StaffIdle.Log($"{__instance.FullName} waits outside -> kept at {anchorT.position}");
        }
        catch (Exception e) { Mod.Warn("Wait-in-place (SetWaitOutside) failed: " + e.Message); }
    }
}

/*
 * Makes the player controller pass through every collider under each employee while the GhostStaff
 * setting is on, and undoes this when the setting turns off. Tick is meant to be called repeatedly
 * but does its work at most once every two seconds of real time. Ignored holds the colliders
 * currently excluded from collision and Done holds the employees already handled in the current
 * mode, both keyed by native pointer. Reset empties both sets.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ScheduleTweaks;

/// <summary>
/// Lets the player walk through employees: every collider on an employee gets
/// ignore-collision with the player controller. The set is rescanned every couple
/// of seconds while enabled; toggling off restores normal collisions.
/// </summary>
internal static class GhostStaff
{
    private static readonly HashSet<nint> Ignored = new HashSet<nint>();
    /// <summary>
    /// Cleared after a mode change, so the tick after a switch walks every employee once more;
    /// after that, only employees not yet seen are scanned.
    /// </summary>
    private static readonly HashSet<nint> Done = new HashSet<nint>();
    private static float _next;
    private static bool _applied;

    internal static void Tick()
    {
        if (Time.realtimeSinceStartup < _next)
        {
            return;
        }
        _next = Time.realtimeSinceStartup + 2f;
        if (!PlayerSingleton<PlayerMovement>.InstanceExists)
        {
            return;
        }
        CharacterController player = PlayerSingleton<PlayerMovement>.Instance.Controller;
        if (player == null)
        {
            return;
        }
        bool enabled = Mod.GhostStaff.Value;
        // Once off has been applied there is nothing left to undo, so idle ticks return here.
        if (!enabled && !_applied)
        {
            return;
        }
        foreach (Il2CppScheduleOne.Employees.Employee employee in Staff.All())
        {
            // On the tick where the mode changes, enabled differs from _applied, so every employee
            // is revisited to add or remove exclusions.
            if (enabled == _applied && Done.Contains(employee.Pointer))
            {
                continue;
            }
            Done.Add(employee.Pointer);
            Collider[] cols = employee.GetComponentsInChildren<Collider>(true);
            foreach (Collider col in cols)
            {
                if (col == null || col.Pointer == player.Pointer)
                {
                    continue;
                }
                bool known = Ignored.Contains(col.Pointer);
                if (enabled && !known)
                {
                    Physics.IgnoreCollision(player, col, true);
                    Ignored.Add(col.Pointer);
                }
                else if (!enabled && known)
                {
                    Physics.IgnoreCollision(player, col, false);
                    Ignored.Remove(col.Pointer);
                }
            }
        }
        if (enabled != _applied)
        {
            Done.Clear();
        }
        _applied = enabled;
    }

    internal static void Reset()
    {
        Ignored.Clear();
        Done.Clear();
        _applied = false;
        _next = 0f;
    }
}

using Il2CppScheduleOne.Employees;
using UnityEngine;

namespace ScheduleTweaks;

internal static partial class StaffIdle
{
    /// <summary>
    /// pos itself when no other idle employee stands within Gap of it; otherwise the nearest free
    /// spot around it (FreeSpotNear), or pos when none is free.
    /// </summary>
    internal static Vector3 Spread(Employee e, Vector3 pos)
    {
        var taken = new List<Vector3>();
        foreach (var kv in IdleAnchor)
            if (kv.Key != e.Pointer) taken.Add(kv.Value);
        if (taken.TrueForAll(t => Vector3.Distance(t, pos) >= Gap)) return pos;
        return FreeSpotNear(pos, e.transform.forward, taken) ?? pos;
    }
}

using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet.Object;
using MelonLoader;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;


namespace ScheduleTweaks;

/// <summary>
/// Unpack toggle for brick presses and packaging stations. A station in Unpack
/// mode takes packaged product from its input slots and puts loose product into
/// its output slots (the main output first, then the extra outputs). A brick
/// press only unpacks bricks; a packaging station gets the empty packaging back
/// into its packaging slot. The chosen stations are saved by GUID.
/// Workers do it too: their packaging step waits, then unpacks everything that fits.
/// </summary>
internal static class BrickUnpack
{
    /// <summary>
    /// Base work time in seconds for both station kinds; Work divides it by the employee's work
    /// speed.
    /// </summary>
    private const float Seconds = 1.5f;
    private static HashSet<string> _guids = new();

    /// <summary>
    /// Clears every per-station record before reading, so nothing carries over from a previous
    /// load. With no saved file no station is in unpack mode, and a read or parse error only warns
    /// and leaves the set empty.
    /// </summary>
    internal static void Load() { _guids = new HashSet<string>(); RemovedFilters.Clear(); OpenByPlayer.Clear();
        try { var j = SaveFiles.Read("UnpackPresses"); if (j != null) _guids = System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(j) ?? new();} catch (System.Exception e) { Mod.Warn("Could not read unpack stations: " + e.Message); }
    }
    /// <summary>
    /// Writes the whole set on every change. A failed write only warns, so the choice then lives in
    /// memory alone.
    /// </summary>
    private static void Save() { try { SaveFiles.Write("UnpackPresses", System.Text.Json.JsonSerializer.Serialize(_guids)); } catch (System.Exception e) { Mod.Warn("Could not save unpack stations: " + e.Message); } }
    private static string Id(BuildableItem b) => b.GUID.ToString();
    /// <summary>
    /// A null station counts as packing; the Count check skips building the GUID string when
    /// nothing is saved.
    /// </summary>
    internal static bool IsUnpack(BuildableItem b) => b != null && _guids.Count > 0 && _guids.Contains(Id(b));
    /// <summary>
    /// Order matters: ApplyFilters reads IsUnpack, so the set has to change before filters are
    /// applied.
    /// </summary>
    internal static void Set(BuildableItem b, bool unpack)
    {
        if (unpack) _guids.Add(Id(b)); else _guids.Remove(Id(b));
        Save();
        ApplyFilters(b);
        ExtraOutputs.Ensure(b);
    }

    /// <summary>
    /// Each UnpackOne consumes one package, and the cap of 500 bounds the loop. Returns how many
    /// were unpacked: 0 when there is no package or the loose product has no room.
    /// </summary>
    internal static int UnpackAll(BuildableItem b) { int n = 0; while (n < 500 && UnpackOne(b)) n++; return n; }

    /// <summary>
    /// A null property or item list gives an empty list; null entries are skipped.
    /// </summary>
    internal static List<BuildableItem> Stations(Property p)
    {
        var o = new List<BuildableItem>();
        if (p?.BuildableItems == null) return o;
        var e = p.BuildableItems.GetEnumerator();
        while (e.MoveNext()) { var b = e.Current; if (b == null) continue; if (b.TryCast<BrickPress>() != null || b.TryCast<PackagingStation>() != null) o.Add(b); }
        return o;
    }

    // ========= items =========

    // Input slots: the press's product slots, or the station's product slot.
    private static IEnumerable<ItemSlot> Inputs(BuildableItem b)
    {
        if (b.TryCast<BrickPress>() is { } pr) { if (pr.ProductSlots != null) foreach (var s in pr.ProductSlots) if (s != null) yield return s; }
        else if (b.TryCast<PackagingStation>() is { ProductSlot: not null } ps) yield return ps.ProductSlot;
    }

    private static ItemSlot Output(BuildableItem b)
        => b.TryCast<BrickPress>()?.OutputSlot ?? b.TryCast<PackagingStation>()?.OutputSlot;

    /// <summary>
    /// Host only, brick press only. While a player has the press open, ApplyFilters treats it as
    /// unpack even if it isn't saved as unpack.
    /// </summary>
    internal static void SetPlayerOpen(BuildableItem b, bool open)
    {
        if (!Net.IsHost || b?.TryCast<BrickPress>() == null) return;
        if (open) OpenByPlayer.Add(b.Pointer); else OpenByPlayer.Remove(b.Pointer);
        ApplyFilters(b);
    }

    /// <summary>
    /// A missing main output, or no extra outputs at all, counts as empty.
    /// </summary>
    internal static bool OutputEmpty(BuildableItem b)
        => (Output(b) is not { Quantity: > 0 })
           && (ExtraOutputs.Get(b)?.All(s => s.Quantity <= 0) ?? true);

    /// <summary>
    /// Asking for the current mode succeeds without saving. Switching is refused while any output
    /// holds items; the player gets a toast and false.
    /// </summary>
    internal static bool TrySet(BuildableItem b, bool unpack)
    {
        if (IsUnpack(b) == unpack) return true;
        if (!OutputEmpty(b)) { Ui.Toast("Empty the output first, then switch Pack / Unpack"); return false; }
        Set(b, unpack);
        return true;
    }

    /// <summary>
    /// Host only: a brick press holding bricks with an empty output switches
    /// itself to Unpack.
    /// </summary>
    internal static bool AutoSwitch(BuildableItem b)
    {
        // All must hold: host, brick press, not already unpack, a brick in the inputs, and every
        // output empty.
        if (!Net.IsHost || b?.TryCast<BrickPress>() == null || IsUnpack(b) || PackageSlot(b, out _) == null || !OutputEmpty(b)) return false;
        Set(b, true);
        Ui.Toast("Brick press switched to Unpack");
        return true;
    }

    /// <summary>
    /// Unpack, saved or opened by a player, removes packaged and unpackaged hard filters from
    /// inputs and main output, keeping them per slot pointer. Otherwise the kept filters go back.
    /// The kept list is dropped once restored, so later calls in pack mode do nothing.
    /// </summary>
    internal static void ApplyFilters(BuildableItem b)
    {
        bool unpack = IsUnpack(b) || OpenByPlayer.Contains(b.Pointer);
        var slots = Inputs(b).ToList();
        var output = Output(b);
        if (output != null) slots.Add(output);
        foreach (var slot in slots)
        {
            if (slot?.HardFilters == null) continue;
            if (unpack)
            {
                // Runs backwards so RemoveAt doesn't shift entries not yet visited.
                for (int i = slot.HardFilters.Count - 1; i >= 0; i--)
                {
                    var f = slot.HardFilters[i];
                    if (f != null && (f.TryCast<ItemFilter_UnpackagedProduct>() != null || f.TryCast<ItemFilter_PackagedProduct>() != null))
                    {
                        if (!RemovedFilters.TryGetValue(slot.Pointer, out var removed))
                            RemovedFilters[slot.Pointer] = removed = new List<ItemFilter>();
                        removed.Add(f);
                        slot.HardFilters.RemoveAt(i);
                    }
                }
            }
            else if (RemovedFilters.TryGetValue(slot.Pointer, out var removed))
            {
                foreach (var f in removed) slot.HardFilters.Add(f);
                RemovedFilters.Remove(slot.Pointer);
            }
        }
    }

    /// <summary>
    /// Every few seconds: re-apply the filters of unpack stations on owned
    /// properties and make sure their extra outputs exist.
    /// </summary>
    internal static void Tick()
    {
        // Runs at most every 3 seconds of real time; _next starts at 0, so the first call runs.
        if (Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 3f;

        foreach (var p in Stock.OwnedProperties())
        {
            foreach (var b in Stations(p))
            {
                // Pack stations keep their filters untouched, but still get their extra outputs.
                if (IsUnpack(b)) ApplyFilters(b);
                ExtraOutputs.Ensure(b);
            }
        }
    }

    // ========= split logic =========

    // First input slot holding packaged product; a press only takes bricks.
    private static ItemSlot PackageSlot(BuildableItem b, out ProductItemInstance pack)
    {
        // Skips empty slots and items that aren't product or carry no packaging. Returns the first
        // match, so earlier input slots empty first.
        pack = null;
        bool press = b.TryCast<BrickPress>() != null;
        foreach (var s in Inputs(b))
        {
            if (s.Quantity <= 0) continue;
            var pi = s.ItemInstance?.TryCast<ProductItemInstance>();
            if (pi == null || string.IsNullOrEmpty(pi.PackagingID)) continue;
            if (press && pi.PackagingID != "brick") continue;
            pack = pi; return s;
        }
        return null;
    }

    /// <summary>
    /// The copy's quantity is the package's Amount, never below 1, with packaging removed. A
    /// package with Amount 0 still yields 1 loose unit.
    /// </summary>
    private static ProductItemInstance Loose(ProductItemInstance pack)
    {
        int amount = System.Math.Max(1, pack.Amount);
        var loose = pack.GetCopy(amount).Cast<ProductItemInstance>();
        loose.SetPackaging(null);
        return loose;
    }

    /// <summary>
    /// Uses the same checks as UnpackOne, so the reported state matches whether a step would
    /// succeed.
    /// </summary>
    internal static PackagingStation.EState State(BuildableItem b)
    {
        if (PackageSlot(b, out var pack) == null) return PackagingStation.EState.MissingItems;
        var loose = Loose(pack);
        if (Room(b, loose) < loose.Quantity) return PackagingStation.EState.OutputSlotFull;
        return PackagingStation.EState.CanBegin;
    }

    // Main output slot first, then the extra output slots.
    private static List<ItemSlot> Targets(BuildableItem b)
    {
        var list = new List<ItemSlot>();
        var main = Output(b);
        if (main != null) list.Add(main);
        var extras = ExtraOutputs.Get(b);
        if (extras != null) list.AddRange(extras);
        return list;
    }

    /// <summary>
    /// Sums the free capacity of all targets, counting negative capacity as 0. Main 10 plus extra 5
    /// gives 15, so 20 loose units don't fit.
    /// </summary>
    private static int Room(BuildableItem b, ItemInstance item)
    { int room = 0; foreach (var s in Targets(b)) room += System.Math.Max(0, s.GetCapacityForItem(item, false)); return room; }

    /// <summary>
    /// Fills targets in order. Callers check Room first; Put itself inserts only what fits.
    /// </summary>
    private static void Put(BuildableItem b, ProductItemInstance loose)
    {
        int left = loose.Quantity;
        foreach (var s in Targets(b))
        {
            if (left <= 0) return;
            int take = System.Math.Min(left, s.GetCapacityForItem(loose, false));
            if (take > 0) { s.InsertItem(loose.GetCopy(take)); left -= take; }
        }
    }

    internal static bool UnpackOne(BuildableItem b)
    {
        var slot = PackageSlot(b, out var pack);
        if (slot == null) return false;
        var loose = Loose(pack);
        // Checked before the package is removed, so a full output never consumes a package.
        if (Room(b, loose) < loose.Quantity) return false;
        // Taken before the slot loses the package.
        var definition = pack.AppliedPackaging;
        slot.ChangeQuantity(-1, false);
        Put(b, loose);
        // Empty packaging goes back only on a packaging station, never for bricks, and only if the
        // packaging slot has room. Errors here are ignored so the unpack still counts.
        if (b.TryCast<PackagingStation>() is { PackagingSlot: not null } ps && definition != null && pack.PackagingID != "brick")
        {
            try
            {
                var item = definition.GetDefaultInstance(1);
                if (ps.PackagingSlot.GetCapacityForItem(item, false) >= 1) ps.PackagingSlot.InsertItem(item);
            }
            catch { }
        }
        return true;
    }

    // ========= worker behaviour =========

    internal static float BrickTime => Seconds;
    internal static float PackTime() => Seconds;

    /// <summary>
    /// Both collections are keyed by native pointers and cleared in Load.
    /// </summary>
    private static readonly Dictionary<nint, List<ItemFilter>> RemovedFilters = new();
    private static readonly HashSet<nint> OpenByPlayer = new();
    private static float _next;

    // Waits the work time (scaled by the employee's work speed), then unpacks.
    internal static IEnumerator Work(Il2CppScheduleOne.NPCs.Behaviour.Behaviour beh, BuildableItem b, float seconds, System.Action<bool> setBusy)
    {
        // Marked busy before the wait, so no second begin starts another run meanwhile.
        setBusy(true);
        float speed = 1f;
        // Speed has a floor of 0.1, so the wait is at most ten times the base. 1.5 s at speed 0.5
        // waits 3 s. If the speed can't be read it stays 1.
        try { speed = System.Math.Max(0.1f, beh.Npc.Cast<Il2CppScheduleOne.Employees.Employee>().CurrentWorkSpeed); } catch { }
        yield return new WaitForSeconds(seconds / speed);
        try
        {
            // Rechecked after the wait: the behaviour may have stopped or the station switched to
            // pack.
            if (beh != null && beh.Active && IsUnpack(b))
            {
                int n = UnpackAll(b);
                if (n > 0) Mod.Log($"Handler unpacked {n} package(s)");
            }
        }
        catch (System.Exception e) { Mod.Warn("Unpack failed: " + e.Message); }
        // Runs even when unpacking threw, so the station is always released and busy cleared.
        Release(b);
        setBusy(false);
    }

    /// <summary>
    /// A null user clears it; errors are ignored.
    /// </summary>
    internal static void SetNpcUser(BuildableItem b, NetworkObject npc)
    {
        try
        {
            if (b.TryCast<BrickPress>() is { } bp) bp.SetNPCUser(npc);
            else if (b.TryCast<PackagingStation>() is { } ps) ps.SetNPCUser(npc);
        }
        catch { }
    }

    internal static void Release(BuildableItem b) => SetNpcUser(b, null);

    internal static bool PlayerUsing(BuildableItem b)
    {
        NetworkObject u = b.TryCast<BrickPress>()?.PlayerUserObject;
        u ??= b.TryCast<PackagingStation>()?.PlayerUserObject;
        return u != null;
    }
}

// ========= station state =========

/// <summary>
/// In unpack mode the press reports the unpack state: MissingItems without
/// packaged input, OutputSlotFull when the loose product doesn't fit.
/// </summary>
[HarmonyPatch(typeof(BrickPress), nameof(BrickPress.GetState))]
internal static class BrickPressStatePatch
{
    /// <summary>
    /// In unpack mode the original is skipped. An error reports MissingItems, so a worker doesn't
    /// start.
    /// </summary>
    private static bool Prefix(BrickPress __instance, ref PackagingStation.EState __result)
    {
        if (!BrickUnpack.IsUnpack(__instance)) return true;
        try { __result = BrickUnpack.State(__instance); }
        catch { __result = PackagingStation.EState.MissingItems; }
        return false;
    }
}

/// <summary>See BrickPressStatePatch: same for the packaging station.</summary>
[HarmonyPatch(typeof(PackagingStation), nameof(PackagingStation.GetState))]
internal static class PackagingStationStatePatch
{
    private static bool Prefix(PackagingStation __instance, ref PackagingStation.EState __result)
    {
        if (!BrickUnpack.IsUnpack(__instance)) return true;
        try { __result = BrickUnpack.State(__instance); }
        catch { __result = PackagingStation.EState.MissingItems; }
        return false;
    }
}

// ========= the worker opens an unpack station =========

/// <summary>
/// Brick press: a worker doesn't start while a player uses the press. He is set
/// as the NPC user; in unpack mode the press animation plays and the worker's
/// own unpack work runs instead of the vanilla packaging.
/// </summary>
[HarmonyPatch(typeof(BrickPressBehaviour), nameof(BrickPressBehaviour.RpcLogic___BeginPackaging_2166136261))]
internal static class BrickPressBeginPatch
{
    /// <summary>
    /// A player at the press blocks the worker and the original entirely. In pack mode the original
    /// runs after the NPC user is set.
    /// </summary>
    private static bool Prefix(BrickPressBehaviour __instance)
    {
        var b = __instance.Press;
        if (b == null) return true;
        if (BrickUnpack.PlayerUsing(b)) return false;
        BrickUnpack.SetNpcUser(b, __instance.Npc?.NetworkObject);   // NPC user = station looks occupied while he's here, like the vanilla flow
        if (!BrickUnpack.IsUnpack(b)) return true;
        // Stops a second begin from starting another run while one is waiting.
        if (__instance.PackagingInProgress) return false;
        try { b.PlayPressAnim(); } catch { }
        MelonCoroutines.Start(BrickUnpack.Work(__instance, b, BrickUnpack.BrickTime, busy => { if (__instance != null) __instance.PackagingInProgress = busy; }));
        return false;
    }
}

/// <summary>Same for the packaging station.</summary>
[HarmonyPatch(typeof(PackagingStationBehaviour), nameof(PackagingStationBehaviour.RpcLogic___BeginPackaging_2166136261))]
internal static class PackagingStationBeginPatch
{
    /// <summary>
    /// As for the press, but with no animation.
    /// </summary>
    private static bool Prefix(PackagingStationBehaviour __instance)
    {
        var b = __instance.Station;
        if (b == null) return true;
        if (BrickUnpack.PlayerUsing(b)) return false;
        BrickUnpack.SetNpcUser(b, __instance.Npc?.NetworkObject);
        if (!BrickUnpack.IsUnpack(b)) return true;
        if (__instance.PackagingInProgress) return false;
        MelonCoroutines.Start(BrickUnpack.Work(__instance, b, BrickUnpack.PackTime(), busy => { if (__instance != null) __instance.PackagingInProgress = busy; }));
        return false;
    }
}

// ========= keeping the station free for the player =========

// When the worker isn't packaging, the NPC user is cleared.

[HarmonyPatch(typeof(BrickPressBehaviour), nameof(BrickPressBehaviour.StartPackaging))]
internal static class BrickPressStartPatch
{
    /// <summary>
    /// Clears the NPC user when StartPackaging left no packaging in progress.
    /// </summary>
    private static void Postfix(BrickPressBehaviour __instance)
    {
        var b = __instance.Press;
        if (b != null && !__instance.PackagingInProgress) BrickUnpack.Release(b);
    }
}

[HarmonyPatch(typeof(PackagingStationBehaviour), nameof(PackagingStationBehaviour.StartPackaging))]
internal static class PackagingStationStartPatch
{
    private static void Postfix(PackagingStationBehaviour __instance)
    {
        var b = __instance.Station;
        if (b != null && !__instance.PackagingInProgress) BrickUnpack.Release(b);
    }
}

// ========= unpack steps =========

// In unpack mode, with no player using the station, the step unpacks instead.

/// <summary>The press step unpacks in unpack mode. Pack is untouched.</summary>
[HarmonyPatch(typeof(BrickPress), nameof(BrickPress.CompletePress))]
internal static class BrickPressCompletePatch
{
    /// <summary>
    /// With a player at the press, or in pack mode, the original step runs. Otherwise it unpacks
    /// everything and the original is skipped.
    /// </summary>
    private static bool Prefix(BrickPress __instance)
    {
        if (!BrickUnpack.IsUnpack(__instance) || __instance.PlayerUserObject != null) return true;
        try { BrickUnpack.UnpackAll(__instance); } catch (System.Exception e) { Mod.Warn("Unpack (press step) failed: " + e.Message); }
        return false;
    }
}

/// <summary>The packaging station's pack step unpacks in unpack mode.</summary>
[HarmonyPatch(typeof(PackagingStation), nameof(PackagingStation.PackSingleInstance))]
internal static class PackagingStationPackPatch
{
    private static bool Prefix(PackagingStation __instance)
    {
        if (!BrickUnpack.IsUnpack(__instance) || __instance.PlayerUserObject != null) return true;
        try { BrickUnpack.UnpackAll(__instance); } catch (System.Exception e) { Mod.Warn("Unpack (pack step) failed: " + e.Message); }
        return false;
    }
}

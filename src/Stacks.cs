/*
 * Raises item stack limits across the registry and then breaks up stacks that exceed their type's
 * limit. Apply records each item's vanilla limit once, then sets StackLimit from that value, the
 * multiplier and the cap. WatchNewItems reruns Apply quietly when the registry's item count
 * changes. SplitOversize runs on the host only: it walks the hotbar, stash and dock slots and
 * moves overflow into empty compatible slots. Oversize, built on BiggestStacks, reports types
 * still holding stacks above their limit, and ApplyAndSplit chains Apply and then SplitOversize
 * for the menus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace ScheduleTweaks;

/// <summary>Stacking math + scene scans that fix item amounts once instead of every frame.</summary>
internal static class Stacks
{
    /// <summary>
    /// Each ID is written once and never overwritten, so every later Apply scales from the recorded
    /// value instead of compounding the multiplier onto an already raised limit.
    /// </summary>
    private static readonly Dictionary<string, int> Original = new();
    private static bool _firstApplyDone;
    /// <summary>
    /// The most common product limit seen in the first pass; products recorded in later passes use
    /// it as their vanilla value.
    /// </summary>
    private static int _vanillaProductLimit;
    /// <summary>
    /// Starts at -1 so the first WatchNewItems check never matches a real count and always triggers
    /// an Apply.
    /// </summary>
    private static int _knownItems = -1;
    /// <summary>
    /// A realtime threshold that limits WatchNewItems to one registry count every 5 seconds.
    /// </summary>
    private static float _nextWatch;

    /// <summary>
    /// Returns 0 for a null ID or an ID that Apply has never recorded.
    /// </summary>
    internal static int VanillaLimit(string id)
        => id != null && Original.TryGetValue(id, out var v) ? v : 0;

    // Late-registered items (Addons' Expanded Product Pool, etc.) weren't in the first Apply
    internal static void WatchNewItems()
    {
        if (Time.realtimeSinceStartup < _nextWatch) return;
        _nextWatch = Time.realtimeSinceStartup + 5f;
        var n = Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems().Count;
        // Only a change in the total count is noticed; an unchanged count skips Apply.
        if (n == _knownItems) return;
        _knownItems = n;
        Apply(quiet: true);
    }

    internal static void Apply(bool quiet = false)
    {
        // Turning stacks off resolves to a multiplier of 1, and configured values below 1 are
        // raised to 1, so limits fall back to their recorded vanilla values.
        var mult = Guest.On(Mod.EnableStacks) ? Math.Max(1, Mod.StackMultiplier.Value) : 1;
        var cap = Math.Max(1, Mod.StackCap.Value);
        var applied = 0;
        var firstPassLimits = new List<int>();
        var all = Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
        foreach (var item in all)
        {
            // Cash is neither recorded nor scaled.
            if (item == null || item.ID == "cash") continue;
            if (!Original.TryGetValue(item.ID, out var vanilla))
            {
                vanilla = item.StackLimit;
                // Products without a PackagingStackLimit fall back to someone else's
                // StackLimit (reading back as 20); use the vanilla product limit instead.
                if (_firstApplyDone && item.Category == Il2CppScheduleOne.Core.Items.Framework.EItemCategory.Product && _vanillaProductLimit > 0)
                    vanilla = _vanillaProductLimit;
                Original[item.ID] = vanilla;
            }
            // Only the first pass collects product limits, including limits of 1 or less, because
            // the collection happens before the skip below.
            if (!_firstApplyDone && item.Category == Il2CppScheduleOne.Core.Items.Framework.EItemCategory.Product)
                firstPassLimits.Add(vanilla);
            // Items with a vanilla limit of 1 or less stay unstackable and are never changed.
            if (vanilla <= 1) continue;
            // Example: vanilla 20, multiplier 10, cap 100 gives min(200, max(100, 20)) = 100. With
            // cap 10 the max keeps 20, so a cap never pushes a limit below its vanilla value.
            var target = mult == 1 ? vanilla : Math.Min(vanilla * mult, Math.Max(cap, vanilla));
            // Only types whose limit actually changes are counted, so repeating Apply with the
            // same settings reports 0.
            if (item.StackLimit != target) { item.StackLimit = target; applied++; }
        }
        if (!_firstApplyDone)
        {
            _firstApplyDone = true;
            if (firstPassLimits.Count > 0)
                _vanillaProductLimit = firstPassLimits.GroupBy(v => v).OrderByDescending(g => g.Count()).First().Key;
            Mod.Log($"Vanilla product stack limit: {_vanillaProductLimit} (from {firstPassLimits.Count} base products).");
        }
        if (!quiet || applied > 0)
            Mod.Log($"Stacks: x{mult} (cap {cap}) applied to {applied} item types.");
    }

    internal static List<(string Name, int Quantity, int Limit)> Oversize()
    {
        var result = new List<(string, int, int)>();
        var max = BiggestStacks();
        foreach (var item in Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems())
        {
            if (item == null) continue;
            // Types with no stack in the scanned slots are skipped.
            if (max.TryGetValue(item.ID, out var q) && q > item.StackLimit)
                result.Add((item.Name, q, item.StackLimit));
        }
        return result;
    }

    // Splits stacks above the type's StackLimit into several slots up front.
    // Without this, every time a stack is clicked it is pulled down to StackLimit
    // and the single slot left over is lost, so the pile slowly halves away.
    // Host only (splitting fires per-slot syncs; clients get corrected by the next one).
    internal static (int Split, int Leftover) SplitOversize()
    {
        int split = 0, leftover = 0;
        void Fix(Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
        {
            if (slots == null) return;
            foreach (var slot in slots)
            {
                var item = slot?.ItemInstance;
                if (item == null || slot.IsLocked) continue;
                // Re-read every time: earlier moves in this pass may have changed it.
                var limit = item.StackLimit;
                // With a limit of 0, the move size below would be 0 and every empty slot would
                // receive an empty copy.
                if (limit < 1 || item.Quantity <= limit) continue;
                int extra = item.Quantity - limit;
                // Destinations come from the same list, so overflow stays in the container it came
                // from. Part-filled slots are never topped up.
                foreach (var dest in slots)
                {
                    if (extra <= 0) break;
                    if (dest == null || dest.ItemInstance != null || dest.IsLocked || dest.IsAddLocked) continue;
                    // InsertItem asserts the instance is allowed in that slot type
                    if (!dest.DoesItemMatchHardFilters(item) || !dest.DoesItemMatchPlayerFilters(item)) continue;
                    // Example: quantity 250 and limit 100 give extra 150. The first free slot gets
                    // 100, the next gets 50, and extra reaches 0.
                    int move = Math.Min(extra, limit);
                    dest.InsertItem(item.GetCopy(move));
                    extra -= move;
                }
                // This relies on item.Quantity still holding the pre-split amount. With 250, 100
                // and 0 left, moved is 150, and the source is reduced once by that total.
                int moved = item.Quantity - limit - extra;
                if (moved > 0) { slot.ChangeQuantity(-moved); split++; }
                // Counts slots, not units, that still hold more than the limit.
                if (extra > 0) leftover++;
            }
        }
        // Clients return zeros without scanning anything.
        if (!Net.IsHost) return (0, 0);
        try
        {
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
            {
                // Copies the hotbar into an Il2Cpp list so that Fix can treat it like any
                // container; hotbar overflow can only land in other hotbar slots.
                var mine = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
                foreach (var h in PlayerSingleton<PlayerInventory>.Instance.hotbarSlots) mine.Add(h);
                Fix(mine);
            }
            var (stash, docks) = SceneCache.Rare();
            foreach (var st in stash)
                if (st != null) Fix(st.ItemSlots);
            foreach (var d in docks)
                Fix(d?.TryCast<IItemSlotOwner>()?.ItemSlots);
        }
        catch (Exception e) { Mod.Warn("Splitting stacks stopped early: " + e.Message); }
        if (split > 0 || leftover > 0)
            Mod.Log($"Split {split} oversized stacks; {leftover} still too big (no free slot).");
        return (split, leftover);
    }

    // Click handler shared by every menu: apply the limits, then re-split whatever is oversized
    internal static void ApplyAndSplit()
    {
        // Apply runs first so the split measures against the new limits; lowering the multiplier
        // makes more stacks oversized.
        Apply();
        var (split, left) = SplitOversize();
        if (split > 0 || left > 0)
            Ui.Toast(left > 0
                ? $"Split {split} big stacks; {left} need a free slot, split them by hand"
                : $"Split {split} big stacks into free slots");
    }

    // Largest stack anywhere we can see: this is what blows the data limit
    private static Dictionary<string, int> BiggestStacks()
    {
        // The largest quantity seen per item ID across every scanned slot.
        var max = new Dictionary<string, int>();
        void Slot(ItemSlot s)
        {
            var item = s?.ItemInstance;
            if (item == null) return;
            if (!max.TryGetValue(item.ID, out var cur) || item.Quantity > cur)
                max[item.ID] = item.Quantity;
        }
        void Owner(Il2CppSystem.Object o)
        {
            var owner = o?.TryCast<IItemSlotOwner>();
            if (owner?.ItemSlots == null) return;
            foreach (var s in owner.ItemSlots) Slot(s);
        }
        try
        {
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                foreach (var h in PlayerSingleton<PlayerInventory>.Instance.hotbarSlots) Slot(h);
            var (stash, docks) = SceneCache.Rare();
            foreach (var st in stash)
                if (st != null) foreach (var s in st.ItemSlots) Slot(s);
            foreach (var d in docks)
                if (d != null) Owner(d);
            // Owned buildables are only scanned here, not split by SplitOversize.
            foreach (var c in SceneCache.OwnedBuildables()) Owner(c);
        }
        catch (Exception e) { Mod.Warn("Stack scan incomplete: " + e.Message); }
        // If the scan throws partway through, the counts gathered so far are still returned.
        return max;
    }

}

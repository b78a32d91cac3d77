using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine.Events;

namespace ScheduleTweaks
{
    // Before Employee.AssignProperty runs, the property's EmployeeIdlePoints array is grown so
    // that every employee it may hold gets a spot of their own. The extra spots are never
    // removed, so they live for the whole session.
    [HarmonyPatch(typeof(Employee), nameof(Employee.AssignProperty))]
    static class IdlePointsPatch
    {
        const float MaxSpread = 8f; // metres a new spot may lie from one of the game's own spots
        const string SpotName = "ScheduleTweaks_IdlePoint";

        static void Prefix(Property prop)
        {
            var points = prop?.EmployeeIdlePoints;
            if (points == null || points.Length == 0) return;
            // The +1 leaves room for the employee being assigned right now. With 3 employees,
            // capacity 5 and a staff limit of 10, needed is max(4, max(5, 10)) = 10.
            var needed = Math.Max((prop.Employees?.Count ?? 0) + 1,
                Math.Max(prop.EmployeeCapacity, EmployeeTweaks.MaxPropertyStaff(prop.PropertyCode)));
            // The array is only ever grown here, never shrunk, so a second call for the same
            // property returns early.
            if (points.Length >= needed) return;
            var original = points.Length;
            var used = new List<Vector3>();
            foreach (var p in points)
                if (p != null && p.name != SpotName) used.Add(p.position);
            // Fallback anchor when no game spot is found, so the distance check below has
            // something to measure against.
            if (used.Count == 0) used.Add(points[0].position); // no spot of the game's own at all
            var expanded = new Il2CppReferenceArray<Transform>(needed);
            var taken = new List<Vector3>();
            for (var i = 0; i < original; i++) { expanded[i] = points[i]; taken.Add(points[i].position); }
            var created = 0;
            for (var i = original; i < needed; i++)
            {
                Transform spot = null;
                // keep each new spot close to an existing one rather than wherever it lands in the
                // array, and facing the same way, so staff do not end up nose to nose
                for (var j = 0; j < i && spot == null; j++)
                {
                    var near = expanded[j];
                    var free = StaffIdle.FreeSpotNear(near.position, near.forward, taken,
                        p => used.Exists(g => Vector3.Distance(g, p) <= MaxSpread && Mathf.Abs(g.y - p.y) < 1f));
                    if (free != null)
                    {
                        var go = new GameObject(SpotName);
                        go.transform.SetParent(prop.transform, false);
                        go.transform.SetPositionAndRotation(free.Value, near.rotation);
                        spot = go.transform;
                    }
                }
                if (spot != null) created++;
                // no free floor space: a second person on a spot beats nobody going off duty
                expanded[i] = spot ?? points[i % original];
                // Shared and new spots are both marked taken, so later free spots keep clear of
                // them.
                taken.Add(expanded[i].position);
            }
            prop.EmployeeIdlePoints = expanded;
            Mod.Log($"{prop.PropertyName}: {original} idle spots -> {needed} ({created} new" +
                (created < needed - original ? $", {needed - original - created} share a spot: no more free space" : "") + ")");
        }
    }
    // An unpack station gets extra output slots, added to the station's own output slot list.
    // Their contents are moved into the station's output slot as room frees up, and they are
    // saved apart from the game's save.
    static class ExtraOutputs
    {
        internal const int Count = 19;
        static readonly Dictionary<string, List<ItemSlot>> Slots = new Dictionary<string, List<ItemSlot>>();
        static readonly Dictionary<string, BuildableItem> Owners = new Dictionary<string, BuildableItem>();
        /// <summary>
        /// Saved contents keyed by station GUID. An entry stays here until its station registers
        /// this session, so stations not yet seen keep their contents.
        /// </summary>
        static Dictionary<string, List<string>> _saved = new Dictionary<string, List<string>>();
        static float _nextRefill, _nextOrphanToast;

        internal static void Load()
        {
            try
            {
                _saved = new Dictionary<string, List<string>>();
                var json = SaveFiles.Read("UnpackOutputs");
                if (json != null) _saved = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json) ?? new Dictionary<string, List<string>>();
            }
            catch (Exception ex) { Mod.Warn("Could not read unpack outputs: " + ex.Message); }
        }

        static string Id(BuildableItem b) => b.GUID.ToString();

        static Il2CppSystem.Collections.Generic.List<ItemSlot> StationOutputs(BuildableItem b)
        {
            var outputs = b.TryCast<BrickPress>()?.OutputSlots;
            if (outputs != null) return outputs;
            var pkg = b.TryCast<PackagingStation>();
            return pkg != null ? pkg.OutputSlots : null;
        }

        internal static List<ItemSlot> Get(BuildableItem b)
        {
            return b != null && Slots.TryGetValue(Id(b), out var list) ? list : null;
        }

        // Gives an unpack station its extra outputs and restores their saved contents; drops the
        // extras again once the station no longer unpacks and they are empty.
        internal static void Ensure(BuildableItem b)
        {
            // Only the host keeps extra slots; guests never create them.
            if (!Net.IsHost) return;
            var id = Id(b);
            var unpack = BrickUnpack.IsUnpack(b);
            var saved = _saved.ContainsKey(id);
            if (Slots.TryGetValue(id, out var existing))
            {
                // Extras are dropped only when the station no longer unpacks, nothing is waiting
                // to be restored and every slot is empty, so no items are thrown away here.
                if (!unpack && !saved && !existing.Any(s => s.Quantity > 0))
                {
                    var real = StationOutputs(b);
                    if (real != null) foreach (var s in existing) real.Remove(s);
                    Slots.Remove(id);
                    Owners.Remove(id);
                }
                return;
            }
            // A station that no longer unpacks still gets slots while saved contents wait for it,
            // so they can be restored and drained.
            if (!unpack && !saved) return;
            var list = new List<ItemSlot>();
            var outputs = StationOutputs(b);
            for (var i = 0; i < Count; i++)
            {
                var s = new ItemSlot();
                list.Add(s);
                if (outputs != null) outputs.Add(s);
            }
            if (_saved.TryGetValue(id, out var stored))
            {
                foreach (var json in stored)
                {
                    try
                    {
                        var item = ItemDeserializer.LoadItem(json);
                        if (item == null) continue;
                        // An empty slot is preferred; otherwise the first slot that takes the
                        // whole stack. A stack is never split across slots.
                        var dest = list.FirstOrDefault(s => s.ItemInstance == null)
                            ?? list.FirstOrDefault(s => s.GetCapacityForItem(item) >= item.Quantity);
                        if (dest == null) { Mod.Warn("Unpack outputs: no room to restore " + item.Name); continue; }
                        if (dest.ItemInstance == null) dest.SetStoredItem(item);
                        else dest.InsertItem(item);
                    }
                    catch (Exception ex) { Mod.Warn("Unpack output restore failed: " + ex.Message); }
                }
                // Restored once only; from now on SaveAll writes this station's contents from the
                // live slots.
                _saved.Remove(id);
            }
            Slots[id] = list;
            Owners[id] = b;
        }

        // moves the extra outputs into the station's output slot as far as it has room
        internal static void Refill()
        {
            if (!Net.IsHost || Slots.Count == 0) return;
            if (Time.realtimeSinceStartup < _nextRefill) return;
            // Runs at most every half second of real time.
            _nextRefill = Time.realtimeSinceStartup + 0.5f;
            RescueOrphans();
            foreach (var kv in Slots)
            {
                // A station whose owner is gone is handled by RescueOrphans instead.
                if (!Owners.TryGetValue(kv.Key, out var owner) || owner == null) continue;
                var dest = owner.TryCast<BrickPress>()?.OutputSlot ?? owner.TryCast<PackagingStation>()?.OutputSlot;
                if (dest == null || dest.IsLocked) continue;
                foreach (var extra in kv.Value)
                {
                    var stack = extra.ItemInstance;
                    if (stack == null || extra.Quantity <= 0 || extra.IsLocked) continue;
                    // Only as much as fits is moved. An extra slot with 12 and room for 5 moves 5
                    // and keeps 7.
                    var move = Math.Min(extra.Quantity, dest.GetCapacityForItem(stack));
                    if (move <= 0) continue;
                    dest.InsertItem(stack.GetCopy(move));
                    extra.ChangeQuantity(-move);
                }
            }
        }

        // a removed unpack station's outputs are otherwise unreachable; put them back in the player's pockets
        static void RescueOrphans()
        {
            // A 15 s grace after load, so stations that have not registered yet are not taken for
            // removed ones.
            if (Time.timeSinceLevelLoad < 15f) return; // stations register after load
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return;
            // Copied to a list first because Slots and Owners are changed inside the loop.
            foreach (var id in Owners.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
            {
                var slots = Slots[id];
                var lost = 0;
                foreach (var s in slots.Where(x => x.ItemInstance != null && x.Quantity > 0))
                {
                    // A stack that does not fit whole stays put and is tried again on a later
                    // refill.
                    if (!inv.CanItemFitInInventory(s.ItemInstance, s.Quantity)) { lost += s.Quantity; continue; }
                    inv.AddItemToInventory(s.ItemInstance.GetCopy(s.Quantity));
                    s.ClearStoredInstance();
                }
                // Entries are dropped only once every stack has reached the pockets.
                if (lost == 0)
                {
                    Slots.Remove(id);
                    Owners.Remove(id);
                    _saved.Remove(id);
                    Ui.Toast("Unpack output from a removed station moved to your pockets");
                }
                else if (Time.realtimeSinceStartup > _nextOrphanToast)
                {
                    // The reminder is shown at most once every 30 s.
                    _nextOrphanToast = Time.realtimeSinceStartup + 30f;
                    Ui.Toast($"{lost} packages from a removed station's unpack output are waiting: free some pocket space");
                }
            }
        }

        // the extra output slots are not part of the game's own save, so they are saved apart
        internal static void SaveAll()
        {
            // Starts from pending saved entries, so contents of stations not loaded this session
            // are written again.
            var toSave = new Dictionary<string, List<string>>(_saved);
            foreach (var kv in Slots)
            {
                var jsons = kv.Value.Where(s => s.ItemInstance != null && s.Quantity > 0)
                    .Select(s => s.ItemInstance.GetCopy(s.Quantity).GetItemData().GetJson(false)).ToList();
                if (jsons.Count > 0) toSave[kv.Key] = jsons;
                else toSave.Remove(kv.Key);
            }
            try { SaveFiles.Write("UnpackOutputs", JsonSerializer.Serialize(toSave)); }
            catch (Exception ex) { Mod.Warn("Could not save unpack outputs: " + ex.Message); }
        }

        /// <summary>
        /// Drops all live slots and reloads from the file, so anything not yet saved is discarded.
        /// </summary>
        internal static void Reset()
        {
            Slots.Clear();
            Owners.Clear();
            Load();
        }
    }

    // save the extra outputs whenever the game saves
    [HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.SaveManager), nameof(Il2CppScheduleOne.Persistence.SaveManager.Save), new Type[] { typeof(string) })]
    static class ExtraOutputsSavePatch
    {
        // Runs before the game's own save. A failure is only logged and never stops the game save.
        static void Prefix()
        {
            try { ExtraOutputs.SaveAll(); }
            catch (Exception ex) { Mod.Warn("Unpack outputs save failed: " + ex.Message); }
        }
    }
    // Some features are balance rules rather than help, and running them while someone else's
    // server is the source of truth would desync their money and stock. While this game is a
    // guest on another player's server, those features stand down on this client, and they
    // switch on again when this game is hosting.
    static class Guest
    {
        static bool _last;
        static float _next;

        internal static bool Active
        {
            // A host is both client and server, so only a pure client counts as a guest. If the
            // check throws, this counts as not a guest.
            get { try { return InstanceFinder.IsClient && !InstanceFinder.IsServer; } catch { return false; } }
        }

        internal static bool On(MelonPreferences_Entry<bool> entry) => entry.Value && !Active;

        internal static void Tick()
        {
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 3f;
            var now = Active;
            // Features are reapplied only when guest status changes, checked every 3 s.
            if (now == _last) return;
            _last = now;
            Mod.Log(now ? "Guest on another player's server: balance features paused." : "Hosting: balance features active.");
            Stacks.Apply(false);
            Economy.ApplyLaunder();
            Mixing.Tick(true);
        }

        internal static void Reset()
        {
            // Starts as not a guest, so a game that begins as a guest flips on the first tick and
            // applies the pause.
            _last = false;
            _next = 0;
        }
    }
    // Deliveries into a transit entity are planned across all of its input slots at once;
    // an insert that does not fit whole is left to the game.
    static partial class HandlerStacking
    {
        static List<ItemSlot> Slots(ITransitEntity e)
        {
            var list = new List<ItemSlot>();
            var slots = e.InputSlots;
            if (slots != null) foreach (var s in slots) list.Add(s);
            return list;
        }

        // Where a delivery goes, slot by slot; null when an insert would not fit whole.
        internal static List<(ItemSlot slot, int qty)> Plan(ITransitEntity e, ItemInstance item, bool forInsert, NetworkObject owner)
        {
            if (item == null || item.Quantity <= 0) return null;
            var slots = Slots(e);
            var fill = SlotFill.Plan(slots.Select(s => (
                s == null ? 0 : ((s.IsAddLocked || LockedForOthers(s, owner)) ? 0 : s.GetCapacityForItem(item, forInsert)),
                s?.ItemInstance != null)).ToList(), item.Quantity);
            // An insert must fit whole, otherwise the game's own handling runs. A reservation may
            // cover only part of the quantity.
            if (forInsert && fill.Sum(p => p.qty) < item.Quantity) return null;
            // p.slot is an index into the slot list built above.
            return fill.Select(p => (slots[p.slot], p.qty)).ToList();
        }
    }
    [HarmonyPatch(typeof(ITransitEntity), nameof(ITransitEntity.InsertItemIntoInput))]
    static class HandlerInsertPatch
    {
        static bool Prefix(ITransitEntity __instance, ItemInstance item, NPC inserter)
        {
            List<(ItemSlot slot, int qty)> plan;
            try { plan = HandlerStacking.Plan(__instance, item, true, inserter?.NetworkObject); }
            catch (Exception ex) { Mod.Warn("Handler stacking: " + ex.Message); return true; }
            if (plan == null) return true;
            try { foreach (var (slot, qty) in plan) slot.InsertItem(item.GetCopy(qty)); }
            catch (Exception ex) { Mod.Warn("Handler stacking insert failed: " + ex.Message); }
            // The game's own insert is skipped once the plan has been applied.
            return false;
        }
    }

    [HarmonyPatch(typeof(ITransitEntity), nameof(ITransitEntity.ReserveInputSlotsForItem))]
    static class HandlerReservePatch
    {
        static bool Prefix(ITransitEntity __instance, ItemInstance item, NetworkObject locker, ref Il2CppSystem.Collections.Generic.List<ItemSlot> __result)
        {
            List<(ItemSlot slot, int qty)> plan;
            try { plan = HandlerStacking.Plan(__instance, item, false, locker); }
            catch (Exception ex) { Mod.Warn("Handler stacking reserve: " + ex.Message); return true; }
            if (plan == null) return true;
            var reserved = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            foreach (var (slot, _) in plan)
            {
                // Every planned slot is locked to the locker until the delivery arrives.
                slot.ApplyLock(locker, "Employee is about to place an item here");
                reserved.Add(slot);
            }
            __result = reserved;
            return false;
        }
    }
    // A running laundering job.
    internal class LaunderJob
    {
        public float Amount;
        public int MinsLeft, MinsTotal;
    }
    // A business's laundering capacity and its running jobs.
    internal class LaunderInfo
    {
        public Business Business;
        public string Name;
        public float Capacity, InProgress;
        /// <summary>
        /// Clamped at zero when running jobs exceed capacity.
        /// </summary>
        public float Free => Math.Max(0, Capacity - InProgress);
        public List<LaunderJob> Jobs = new List<LaunderJob>();
    }
}

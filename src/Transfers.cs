/*
 * Moves stock between the player's properties by pulling items out of the source's storage,
 * serializing each piece, charging the bank and sending a delivery whose store name starts with a
 * fixed prefix through the game's delivery manager. The serialized items are kept in a map keyed
 * by delivery id and written to a mod save file, so they outlast reloads. Harmony prefixes catch
 * those deliveries at van loading, at status changes and in the phone app. FillVan loads the
 * stored items into a van, Arrive activates a van at the dock, and Done clears every record once
 * the game marks the delivery completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Framework = Il2CppScheduleOne.Core.Items.Framework;

namespace ScheduleTweaks;

// Transfers between the player's properties. A transfer is a delivery put
// through the game's own delivery system; the patches below only act on
// these deliveries.
internal static class Transfers
{
    /// <summary>
    /// Send builds each transfer's store name as this prefix plus the source property name, and
    /// IsTransfer recognises transfers only by that start.
    /// </summary>
    internal const string Prefix = "Transfer from ";

    /// <summary>
    /// Clears the in-session van and loaded records, then rebuilds the pending map from the
    /// "Transfers" save file, or leaves it empty when no file exists.
    /// </summary>
    internal static void Load()
    {
        Filled.Clear();
        Vans.Clear();
        try
        {
            // Reset before reading, so a read or parse failure leaves an empty map and not the
            // entries of a previously loaded save.
            _pending = new Dictionary<string, System.Collections.Generic.List<string>>();
            string text = SaveFiles.Read("Transfers");
            if (text != null)
            {
                // JSON that deserializes to null also falls back to an empty map.
                _pending = JsonSerializer.Deserialize<Dictionary<string, System.Collections.Generic.List<string>>>(text)
                           ?? new Dictionary<string, System.Collections.Generic.List<string>>();
            }
        }
        catch (Exception e)
        {
            Mod.Warn("Could not read transfers: " + e.Message);
        }
    }

    /// <summary>
    /// Rewrites the whole pending map; a failed write is only logged and the in-memory map stays as
    /// it is.
    /// </summary>
    private static void Save()
    {
        try
        {
            SaveFiles.Write("Transfers", JsonSerializer.Serialize(_pending));
        }
        catch (Exception e)
        {
            Mod.Warn("Could not save transfers: " + e.Message);
        }
    }

    internal static bool IsTransfer(DeliveryInstance d) => d != null && d.StoreName != null && d.StoreName.StartsWith(Prefix);

    /// <summary>
    /// Maps a delivery id to the JSON of every item piece taken for it; the only one of these three
    /// maps that is saved.
    /// </summary>
    private static Dictionary<string, System.Collections.Generic.List<string>> _pending = new Dictionary<string, System.Collections.Generic.List<string>>();
    /// <summary>
    /// Delivery id to the van chosen for it. FreeVan treats these vans as busy.
    /// </summary>
    private static readonly Dictionary<string, DeliveryVehicle> Vans = new Dictionary<string, DeliveryVehicle>();
    /// <summary>
    /// Ids whose van has already received its items in this session; it is cleared on Load and not
    /// saved.
    /// </summary>
    private static readonly HashSet<string> Filled = new HashSet<string>();

    // ---- van size ----

    internal static int VanSlots()
    {
        try
        {
            foreach (ShopInterface shop in ShopInterface.AllShops.ToArray())
            {
                var vs = shop?.DeliveryVehicle?.Vehicle?.Storage;
                // Uses the first shop van that has storage; 16 is returned when none is found or
                // the lookup throws.
                if (vs != null) return vs.SlotCount;
            }
        }
        catch { }
        return 16;
    }

    private static int StackLimit(ItemInstance i)
    {
        // Clamped to at least 1 so the division in SlotsNeeded never divides by zero.
        try { return Math.Max(1, i.Definition.StackLimit); }
        catch { return 20; }
    }

    // Slots the selected units need when repacked into full stacks, one pile
    // per product.
    internal static int SlotsNeeded(Property from, Dictionary<string, int> pick)
    {
        var slots = 0;
        foreach (var kv in pick)
        {
            if (kv.Value <= 0) continue;
            // The stack limit comes from the first matching pile in the source, or 20 if none is
            // left. For 45 units with a limit of 20, (45 + 19) / 20 gives 3 slots.
            var limit = Slots(from).Select(s => s.ItemInstance).FirstOrDefault(i => Key(i) == kv.Key) is { } pile ? StackLimit(pile) : 20;
            slots += (kv.Value + limit - 1) / limit;
        }
        return slots;
    }

    // ---- price and time ----

    // Time and fee come from the game's delivery shops; the fee is scaled by
    // how much of the van is used.
    private static DeliveryShop AnyShop()
    {
        var app = PlayerSingleton<DeliveryApp>.Instance;
        if (app?.deliveryShops == null) return null;
        foreach (var s in app.deliveryShops.ToArray())
            if (s != null) return s;
        return null;
    }

    internal static int Minutes(int units)
    {
        try
        {
            var shop = AnyShop();
            // The game's time is raised to at least 30 minutes. The fallback below gives 250 units
            // 60 + 25 = 85 minutes.
            if (shop != null) return Math.Max(30, shop.GetDeliveryTime(units));
        }
        catch { }
        return 60 + units / 10;
    }

    internal static float Price(int slots)
    {
        float fee = 200f;
        try
        {
            var shop = AnyShop();
            if (shop != null) fee = shop.GetDeliveryFee();
        }
        catch { }
        // The share of van slots used is capped at 1. With a fee of 200 and 4 of 16 slots, share
        // is 0.25 and the price is 200 × 0.55 = 110. A full van costs the whole fee and the floor
        // is 40% of it.
        var share = Math.Min(1f, (float)slots / Math.Max(1, VanSlots()));
        return (float)Math.Round(fee * (0.4f + 0.6f * share));
    }

    // ---- stock ----

    // Same product: same definition and packaging.
    internal static string Key(ItemInstance i)
    {
        if (i == null) return null;
        var p = i.TryCast<ProductItemInstance>();
        // Products with packaging get "ID/PackagingID", so packaged and loose stock count as
        // different products. A null item gives a null key, which no pick entry can match.
        return string.IsNullOrEmpty(p?.PackagingID) ? i.ID : i.ID + "/" + p.PackagingID;
    }

    internal static IEnumerable<ItemSlot> Slots(Property p)
    {
        // Yields lazily only unlocked slots with a positive quantity in placeable storage
        // entities.
        if (p?.BuildableItems == null) yield break;
        foreach (var b in p.BuildableItems)
        {
            var s = b?.TryCast<PlaceableStorageEntity>()?.StorageEntity;
            if (s?.ItemSlots == null) continue;
            foreach (var slot in s.ItemSlots)
                if (slot != null && slot.ItemInstance != null && slot.Quantity > 0 && !slot.IsLocked)
                    yield return slot;
        }
    }

    // ---- books and sends ----

    internal static bool Send(Property from, Property to, int dock, Dictionary<string, int> pick, out string msg)
    {
        msg = null;
        // Checks run in order and stop at the first failure, with msg saying why. Nothing is taken
        // or charged before all of them pass.
        if (!Net.IsHost)
        {
            msg = "only the host can send transfers";
            return false;
        }
        if (from == null || to == null || from == to)
        {
            msg = "pick two different properties";
            return false;
        }
        if (to.LoadingDockCount <= 0)
        {
            msg = to.PropertyName + " has no loading dock";
            return false;
        }
        var units = pick.Values.Where(v => v > 0).Sum();
        if (units == 0)
        {
            msg = "nothing selected";
            return false;
        }
        var need = SlotsNeeded(from, pick);
        if (need > VanSlots())
        {
            msg = $"too much for one van ({need}/{VanSlots()} slots)";
            return false;
        }
        var cost = Price(need);
        var bank = NetworkSingleton<MoneyManager>.Instance;
        if (bank.onlineBalance < cost)
        {
            msg = "not enough money in the bank (" + MoneyManager.FormatAmount(cost, false, false) + ")";
            return false;
        }

        // Take the stock out of the source before charging, keeping each
        // piece so the van can be loaded with it later.
        var inserted = new System.Collections.Generic.List<string>();
        var gone = new Dictionary<string, int>();
        foreach (var kv in pick)
        {
            var left = kv.Value;
            // Snapshot taken because quantities change inside the loop and Slots skips emptied
            // slots.
            foreach (var slot in Slots(from).ToList())
            {
                if (left <= 0) break;
                if (Key(slot.ItemInstance) != kv.Key) continue;
                var take = Math.Min(left, slot.Quantity);
                // Each slot drawn from becomes its own JSON entry, holding exactly the units
                // taken, and is serialized before the slot is reduced.
                var copy = slot.ItemInstance.GetCopy(take);
                inserted.Add(copy.GetItemData().GetJson(false));
                // Totals are keyed by item ID, not by Key, so packaging variants of one item merge
                // into a single line of the delivery.
                gone[copy.ID] = (gone.TryGetValue(copy.ID, out var q) ? q : 0) + take;
                slot.ChangeQuantity(-take, false);
                left -= take;
            }
        }
        // No matching stock was found, so the transfer fails before any money is taken.
        if (inserted.Count == 0)
        {
            msg = "those items are gone";
            return false;
        }

        // The negative amount debits the online balance.
        bank.CreateOnlineTransaction("Transfer " + from.PropertyName + " → " + to.PropertyName, -cost, 1f, "Van between your properties (ScheduleTweaks)");

        var arr = new Il2CppReferenceArray<StringIntPair>(gone.Count);
        var x = 0;
        foreach (var kv in gone) arr[x++] = new StringIntPair(kv.Key, kv.Value);

        var id = Guid.NewGuid().ToString();
        var mins = Minutes(units);
        // The items are saved before the delivery is sent, so they are already on disk while the
        // van is in transit.
        _pending[id] = inserted;
        Save();
        // The destination is given by property code, and the delivery starts in transit with the
        // computed time.
        var inst = new DeliveryInstance(id, Prefix + from.PropertyName, to.PropertyCode, dock, arr, EDeliveryStatus.InTransit, mins);
        NetworkSingleton<DeliveryManager>.Instance.SendDelivery(inst);
        // 85 minutes displays as "1 h 25 min".
        msg = $"van on its way to {to.PropertyName}, {mins / 60} h {mins % 60:00} min, {MoneyManager.FormatAmount(cost, false, false)}";
        Mod.Log($"Transfer {from.PropertyName} -> {to.PropertyName}: {units} units, {need} slots, {mins} min, ${cost}");
        return true;
    }

    // A van to use: one that is not driving a delivery or another transfer,
    // preferring the van of a shop with no deliveries of its own.
    private static DeliveryVehicle FreeVan()
    {
        // Vans are compared by native pointer. A van is busy if it serves an active delivery or is
        // already recorded for a transfer.
        var busy = new System.Collections.Generic.HashSet<IntPtr>();
        foreach (var d in NetworkSingleton<DeliveryManager>.Instance.Deliveries.ToArray())
            if (d?.ActiveVehicle != null) busy.Add(d.ActiveVehicle.Pointer);
        foreach (var v in Vans.Values)
            if (v != null) busy.Add(v.Pointer);
        DeliveryVehicle external = null;
        foreach (var shop in ShopInterface.AllShops.ToArray())
        {
            var v = shop?.DeliveryVehicle;
            if (v == null || busy.Contains(v.Pointer)) continue;
            var mine = NetworkSingleton<DeliveryManager>.Instance.Deliveries.ToArray()
                        .Any(d => d != null && d.StoreName == shop.ShopName);
            // A free van from a shop with no deliveries of its own is taken at once. Otherwise the
            // first free van of a busy shop is used, or null if every van is busy.
            if (!mine) return v;
            external ??= v;
        }
        return external;
    }

    // Loads the transfer's stored items into its van, once per transfer.
    // Runs in place of the game's own loading.
    internal static void FillVan(DeliveryInstance d)
    {
        if (Filled.Contains(d.DeliveryID)) return;
        // Uses the van recorded for this transfer first, then the delivery's active vehicle, then
        // a free van.
        if (!Vans.TryGetValue(d.DeliveryID, out var vehicle) || vehicle == null) vehicle = d.ActiveVehicle ?? FreeVan();
        if (vehicle == null) { Mod.Warn("Transfer: no free van"); return; }
        Vans[d.DeliveryID] = vehicle;

        var storage = vehicle.Vehicle.Storage;
        if (_pending.TryGetValue(d.DeliveryID, out var items))
        {
            foreach (var json in items)
            {
                try
                {
                    var it = ItemDeserializer.LoadItem(json);
                    // An item that fails to load is logged and skipped, so the remaining items
                    // still go in.
                    if (it != null) storage.InsertItem(it, true);
                }
                catch (Exception e) { Mod.Warn("Transfer item failed: " + e.Message); }
            }
            // Marked loaded even if some items failed, which stops repeat calls from inserting
            // duplicates.
            Filled.Add(d.DeliveryID);
            return;
        }
        // No pending entry means nothing is marked loaded, so a later call tries again.
        Mod.Warn("Transfer arrived but its items were not found (was the mod data deleted?)");
    }

    internal static void Arrive(DeliveryInstance d)
    {
        if (!Vans.TryGetValue(d.DeliveryID, out var vehicle) || vehicle == null)
        {
            vehicle = FreeVan();
            if (vehicle != null) Vans[d.DeliveryID] = vehicle;
        }
        // The game's SetStatus is skipped for this status, so the status has to be set here. It is
        // set even when no van is available.
        d.Status = EDeliveryStatus.Arrived;
        if (vehicle == null) return;
        d.ActiveVehicle = vehicle;
        vehicle.Activate(d);
        Ui.Toast("Transfer van arrived at " + d.Destination?.PropertyName);
    }

    internal static void Done(DeliveryInstance d)
    {
        Vans.Remove(d.DeliveryID);
        Filled.Remove(d.DeliveryID);
        // The file is rewritten only when a pending entry was actually removed.
        if (_pending.Remove(d.DeliveryID)) Save();
    }
}

// Transfers load their own items, pick their own van on arrival and show no
// cards in the phone's delivery app.
[HarmonyPatch(typeof(DeliveryInstance), nameof(DeliveryInstance.AddItemsToDeliveryVehicle))]
internal static class TransferFillPatch
{
    /// <summary>
    /// Returning false skips the game's own loading for transfers. Errors are caught, so the game's
    /// loading still stays skipped.
    /// </summary>
    private static bool Prefix(DeliveryInstance __instance)
    {
        if (!Transfers.IsTransfer(__instance)) return true;
        try { Transfers.FillVan(__instance); }
        catch (Exception e) { Mod.Warn("Transfer van fill failed: " + e); }
        return false;
    }
}

[HarmonyPatch(typeof(DeliveryInstance), nameof(DeliveryInstance.SetStatus))]
internal static class TransferStatusPatch
{
    private static bool Prefix(DeliveryInstance __instance, EDeliveryStatus status)
    {
        if (!Transfers.IsTransfer(__instance)) return true;
        // Completion clears the transfer's records, then returns true so the game's own completion
        // still runs.
        if (status == EDeliveryStatus.Completed) Transfers.Done(__instance);
        if (status != EDeliveryStatus.Arrived) return true;
        try { Transfers.Arrive(__instance); }
        catch (Exception e) { Mod.Warn("Transfer arrival failed: " + e); }
        // Arrival is handled by Arrive and the game's version is skipped, even if Arrive throws.
        return false;
    }
}

[HarmonyPatch(typeof(DeliveryApp), nameof(DeliveryApp.CreateDeliveryStatusDisplay))]
internal static class TransferStatusCardPatch
{
    /// <summary>
    /// Returning false for a transfer skips the game's method entirely.
    /// </summary>
    private static bool Prefix(DeliveryInstance instance) => !Transfers.IsTransfer(instance);
}

[HarmonyPatch(typeof(DeliveryApp), nameof(DeliveryApp.DeliveryCompleted))]
internal static class TransferCompletedCardPatch
{
    /// <summary>
    /// The game's completion handler in the app runs only for ordinary deliveries.
    /// </summary>
    private static bool Prefix(DeliveryInstance instance) => !Transfers.IsTransfer(instance);
}

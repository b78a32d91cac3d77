/*
 * Manages the player's recruited dealers: it reads snapshots of their customers, cash and stock,
 * assigns and removes customers, collects cash and moves items from a property. Customer add and
 * remove requests are recorded in PendingCust for 5 seconds. During that time AssignByArea,
 * Unassigned and the per-customer calls skip or count them, so a customer is not requested twice
 * before the server confirms. Collected blocks repeat cash collection from the same dealer for 5
 * seconds. MaxCustomers feeds both the assignment pass and the dealer app patch.
 */
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.UI.Phone.Messages;       // DealerManagementApp
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>
/// A read-only snapshot of one recruited dealer, built by Dealers.Recruited and not kept in sync
/// afterward.
/// </summary>
internal class DealerInfo
{
    public Dealer Dealer;
    public string Name, Home, Region;
    public float Cash;
    public int MaxCustomers, OtherItems;
    public List<string> Customers = new();
    /// <summary>
    /// Units are slot quantity times the product's per-item amount, so packaged product counts its
    /// contents.
    /// </summary>
    public List<(string Id, string Name, int Units)> Product = new();
}

internal static class Dealers
{
    internal static List<DealerInfo> Recruited()
    {
        var list = new List<DealerInfo>();
        if (Dealer.AllPlayerDealers == null) return list;
        int max = MaxCustomers();
        foreach (Dealer d in Dealer.AllPlayerDealers)
        {
            if (d == null || !d.IsRecruited) continue;
            var info = new DealerInfo { Dealer = d, Name = d.FullName, Cash = d.Cash, MaxCustomers = max };
            // If reading the home or region throws, those fields stay null instead of dropping the
            // dealer.
            try { info.Home = d.Home != null ? d.Home.BuildingName : null; } catch { }
            try { info.Region = d.Region.ToString(); } catch { }
            if (d.AssignedCustomers != null)
                foreach (Customer c in d.AssignedCustomers)
                    if (c != null && c.NPC != null) info.Customers.Add(c.NPC.FullName);
            info.Customers.Sort();

            var counts = new Dictionary<string, (string Name, int Units)>();
            try
            {
                foreach (Il2CppScheduleOne.ItemFramework.ItemSlot slot in d.GetAllSlots())
                {
                    var item = slot?.ItemInstance;
                    if (item == null || slot.Quantity <= 0) continue;
                    var product = item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                    if (product == null) { info.OtherItems += slot.Quantity; continue; }
                    // Example: 4 items of a product packed 5 per item count as 20 units. An Amount
                    // of 0 or less counts as 1.
                    int perUnit = Math.Max(1, product.Amount);
                    counts.TryGetValue(product.ID, out var cur);
                    counts[product.ID] = (product.Name, cur.Units + slot.Quantity * perUnit);
                }
            }
            catch (Exception ex) { Mod.Warn($"Could not read dealer inventory: {ex.Message}"); }
            // Products are sorted by unit count, highest first. The dealer list itself is returned
            // sorted by name.
            info.Product = counts.OrderByDescending(kv => kv.Value.Units)
                                 .Select(kv => (kv.Key, kv.Value.Name, kv.Value.Units)).ToList();
            list.Add(info);
        }
        return list.OrderBy(x => x.Name).ToList();
    }

    internal static int MaxCustomers()
    {
        // 10 is used only if the game's constant cannot be read.
        int game = 10;
        try { game = Dealer.MAX_CUSTOMERS; } catch { }
        if (!Mod.EnableDealerLimit.Value) return game;
        // The setting can raise the limit but never lower it: with a game limit of 10, a setting
        // of 8 gives 10 and 15 gives 15.
        return Math.Max(game, Mod.DealerLimit.Value);
    }

    // region-greedy least-loaded; undeliverable counts are reported by region
    internal static (int Assigned, SortedDictionary<string, int> Skipped) AssignByArea(bool dryRun = false)
    {
        // Each unassigned, non-pending customer goes to the same-region dealer with the fewest
        // customers below the limit. Ties go to the dealer that comes first in AllPlayerDealers.
        // In a dry run nothing is sent or toasted, but the counts still advance, so the result
        // shows what a real pass would do.
        var skipped = new SortedDictionary<string, int>();
        int assigned = 0;
        if (Dealer.AllPlayerDealers == null || Customer.UnlockedCustomers == null) return (0, skipped);

        int max = MaxCustomers();
        var dealers = new List<Dealer>();
        var counts = new Dictionary<nint, int>();
        foreach (Dealer d in Dealer.AllPlayerDealers)
        {
            if (d == null || !d.IsRecruited) continue;
            dealers.Add(d);
            // count the results of our own requests made during this pass, so one pass can fill a dealer
            counts[d.Pointer] = (d.AssignedCustomers?.Count ?? 0) + PendingAdds(d);
        }
        foreach (Customer c in Customer.UnlockedCustomers)
        {
            // Customers with a request still in flight are skipped so they are not requested a
            // second time.
            if (c == null || c.NPC == null || c.AssignedDealer != null || IsPending(c)) continue;
            var region = c.NPC.Region;
            Dealer best = null;
            foreach (Dealer d in dealers)
                if (d.Region == region && counts[d.Pointer] < max)
                    if (best == null || counts[d.Pointer] < counts[best.Pointer]) best = d;
            // Customers with no dealer in their region, or only full ones, are tallied under their
            // region name.
            if (best == null) { skipped[region.ToString()] = skipped.TryGetValue(region.ToString(), out int n) ? n + 1 : 1; continue; }
            if (!dryRun) AddCustomer(best, c);
            // The local count is raised even in a dry run, so later customers in the same pass see
            // the dealer as fuller. Example: with A at 3 and B at 2, one customer goes to B, and
            // the next goes to A on the tie.
            counts[best.Pointer]++; assigned++;
        }
        if (!dryRun) Ui.Toast($"Assigned {assigned} customer{(assigned == 1 ? "" : "s")} by area"
            + (skipped.Count == 0 ? "" : "  ·  no room or no dealer for " + string.Join(", ", skipped.Keys)));
        return (assigned, skipped);
    }

    internal static List<Customer> Unassigned(Dealer d, bool allRegions)
    {
        var list = new List<Customer>();
        if (Customer.UnlockedCustomers == null) return list;
        foreach (Customer c in Customer.UnlockedCustomers)
            if (c != null && c.NPC != null && c.AssignedDealer == null && !IsPending(c))
                if (allRegions || c.NPC.Region == d.Region) list.Add(c);
        // Same-region customers sort first, because false orders before true, and then customers
        // are sorted by name.
        return list.OrderBy(c => c.NPC.Region != d.Region).ThenBy(c => c.NPC.FullName).ToList();
    }

    internal static List<Customer> Assigned(Dealer d)
    {
        var list = new List<Customer>();
        if (d.AssignedCustomers != null)
            foreach (Customer c in d.AssignedCustomers)
                if (c != null && c.NPC != null) list.Add(c);
        return list.OrderBy(c => c.NPC.FullName).ToList();
    }

    // requests we already sent that the server has not confirmed yet
    static readonly Dictionary<string, (nint Dealer, bool Add, float Until)> PendingCust = new();
    /// <summary>
    /// Dealer pointer mapped to the time until which Collect returns 0 for that dealer.
    /// </summary>
    static readonly Dictionary<nint, float> Collected = new();

    internal static int PendingAdds(Dealer d)
    {
        int n = 0; float now = Time.realtimeSinceStartup;
        // Expired entries stay in the dictionary but stop counting, and so do customers already assigned.
        foreach (var (id, p) in PendingCust)
            if (p.Dealer == d.Pointer && p.Add && now < p.Until && !Assigned(d).Any(c => c.NPC.ID == id)) n++;
        return n;
    }

    internal static bool IsPending(Customer c)
    {
        return PendingCust.TryGetValue(c.NPC.ID, out var p) && Time.realtimeSinceStartup < p.Until;
    }

    internal static void AddCustomer(Dealer d, Customer c)
    {
        if (IsPending(c) || c.AssignedDealer != null) return;
        // The request is recorded before it is sent, and it blocks further add or remove calls for
        // this customer for 5 seconds.
        PendingCust[c.NPC.ID] = (d.Pointer, true, Time.realtimeSinceStartup + 5f);
        d.AddCustomer_Server(c.NPC.ID);
    }

    internal static void RemoveCustomer(Dealer d, Customer c)
    {
        // Only the pending check applies here; the customer's current dealer is not checked.
        if (IsPending(c)) return;
        PendingCust[c.NPC.ID] = (d.Pointer, false, Time.realtimeSinceStartup + 5f);
        d.SendRemoveCustomer(c.NPC.ID);
    }

    // collects the dealer's cash, zeroes the balance and returns the amount taken
    internal static float Collect(Dealer d)
    {
        if (d == null || d.Cash <= 0) return 0;
        // A second call within 5 seconds of a collection returns 0 without touching the dealer.
        if (Collected.TryGetValue(d.Pointer, out float lastTake) && Time.realtimeSinceStartup < lastTake) return 0;
        Collected[d.Pointer] = Time.realtimeSinceStartup + 5f;
        // The amount is read before collecting, because the balance is expected to be 0 afterward.
        float taken = d.Cash;
        d.CollectCash();
        // Any balance above one cent left after CollectCash is forced to zero.
        if (d.Cash > 0.01f) d.SetCash(0f);
        return taken;
    }

    // collects from every recruited dealer; the total is toasted unless silent
    internal static float CollectAll(bool silent = false)
    {
        float total = 0;
        // Recruited builds a fresh snapshot of every dealer. Dealers inside their 5-second window
        // add 0 to the total.
        foreach (var d in Recruited()) total += Collect(d.Dealer);
        if (!silent) Ui.Toast("Collected " + Il2CppScheduleOne.Money.MoneyManager.FormatAmount(total, false, false) + " from your dealers");
        return total;
    }

    // how many of this item the dealer's unlocked slots can still take
    static int Room(Dealer d, Il2CppScheduleOne.ItemFramework.ItemInstance item)
    {
        int room = 0;
        foreach (Il2CppScheduleOne.ItemFramework.ItemSlot s in d.GetAllSlots())
            if (s != null && !s.IsLocked) room += Math.Max(0, s.GetCapacityForItem(item, false));
        return room;
    }

    // moves packed product from the property to cover what the dealer is missing
    internal static int Restock(Dealer d, Il2CppScheduleOne.Property.Property from,
                                Dictionary<string, int> missing, out string msg)
    {
        // missing maps a product ID to the units needed. Only packaged items with that ID are
        // moved. Example: 12 units needed at 5 per item means 3 items, so 15 units move and left
        // ends at -3. msg keeps the first problem found, and a full inventory moves on to the next
        // product.
        msg = null; int moved = 0;
        foreach (var need in missing)
        {
            int left = need.Value;
            // Loops over a copy of the slot list, because slot quantities change during the loop.
            foreach (Il2CppScheduleOne.ItemFramework.ItemSlot slot in Transfers.Slots(from).ToList())
            {
                if (left <= 0) break;
                var item = slot.ItemInstance;
                var p = item?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (p == null || p.ID != need.Key || string.IsNullOrEmpty(p.PackagingID)) continue;
                if (slot.Quantity <= 0) continue;
                int per = Math.Max(1, p.Amount);
                int room = Room(d, slot.ItemInstance);
                if (room <= 0) { msg = "their inventory is full"; break; }
                int take = Math.Min(Math.Min((left + per - 1) / per, slot.Quantity), room);
                // The dealer receives a copy of the stack, and then the same count is taken off
                // the property's slot.
                d.AddItemToInventory(slot.ItemInstance.GetCopy(take));
                slot.ChangeQuantity(-take, false);
                left -= take * per; moved += take * per;
            }
            if (left > 0 && msg == null) msg = "not enough packed product on the shelves";
        }
        return moved;
    }

    // moves up to qty items of one kind from the property to the dealer
    internal static int Give(Dealer d, Il2CppScheduleOne.Property.Property from, string key, int qty, out string msg)
    {
        // Counts whole items, not product units, and matches slots by Transfers.Key. A partial
        // move leaves msg null unless the inventory filled up.
        msg = null; int moved = 0;
        foreach (Il2CppScheduleOne.ItemFramework.ItemSlot slot in Transfers.Slots(from).ToList())
        {
            if (moved >= qty) break;
            if (Transfers.Key(slot.ItemInstance) != key) continue;
            int room = Room(d, slot.ItemInstance);
            if (room <= 0) { msg = "their inventory is full"; break; }
            int take = Math.Min(Math.Min(qty - moved, slot.Quantity), room);
            d.AddItemToInventory(slot.ItemInstance.GetCopy(take));
            slot.ChangeQuantity(-take, false);
            moved += take;
        }
        if (moved == 0 && msg == null) msg = "none left on the shelves";
        return moved;
    }
}

// Shows the configured customer limit in the phone's dealer app and hides the assign button once it is reached.
[HarmonyPatch(typeof(DealerManagementApp), nameof(DealerManagementApp.SetDisplayedDealer))]
internal static class DealerAppLimitPatch
{
    /// <summary>
    /// Does nothing unless the custom limit is on. The assign button is hidden once the count
    /// reaches the limit, and the title shows the count out of the limit.
    /// </summary>
    private static void Postfix(DealerManagementApp __instance, Dealer dealer)
    {
        try
        {
            if (!Mod.EnableDealerLimit.Value || dealer == null) return;
            int count = dealer.AssignedCustomers?.Count ?? 0;
            int max = Dealers.MaxCustomers();
            if (__instance.AssignCustomerButton != null) __instance.AssignCustomerButton.gameObject.SetActive(count < max);
            if (__instance.CustomerTitleLabel != null) __instance.CustomerTitleLabel.text = $"Assigned Customers ({count}/{max})";
        }
        catch (Exception ex) { Mod.Warn($"Dealer app limit failed: {ex.Message}"); }
    }
}

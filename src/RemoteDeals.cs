/*
 * Completes customer contracts without visiting the NPC. Blocker decides whether a contract may
 * go. PickProduct plans which packed stacks to draw from the hotbar and, if the storage setting is
 * on, from owned properties. Complete removes those quantities, hands them to the customer's
 * OfferDealItems with DealNotifications.CompletingRemotely raised, and puts the items back if the
 * customer refuses. CompleteAll and ReadyCount apply the same checks to every active non-dealer
 * deal. Tick calls CompleteAll every five seconds on the host when auto-completion is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;

namespace ScheduleTweaks
{
    // Customer deals that can be completed from anywhere, without walking to the NPC.
    // The product is taken from the player's slots and handed over through the
    // customer's own OfferDealItems.
    internal static partial class RemoteDeals
    {
        /// <summary>
        /// Real time before which Tick does nothing.
        /// </summary>
        private static float _next;
        // Contracts completed here, with the time until which they are held back.
        private static readonly Dictionary<nint, float> Done = new Dictionary<nint, float>();

        internal static bool On => Mod.RemoteDeals.Value;

        /// <summary>
        /// Returns null when the contract or its Customer is null, or when the lookup throws.
        /// </summary>
        private static Customer CustomerOf(Contract c)
        {
            try { return c?.Customer != null ? c.Customer.GetComponent<Customer>() : null; }
            catch { return null; }
        }

        /// <summary>
        /// Take holds the slots and quantities to remove. Missing stays null when every product
        /// line can be covered.
        /// </summary>
        private class Pick { public readonly List<(ItemSlot slot, int qty)> Take = new List<(ItemSlot, int)>(); public string Missing; }

        /// <summary>
        /// Builds the removal plan for every product line in the contract. Nothing is removed here.
        /// </summary>
        private static Pick PickProduct(Contract c)
        {
            var pick = new Pick();
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) { pick.Missing = "No inventory"; return pick; }

            // Packed product in the hotbar.
            var slots = new List<(ItemSlot slot, ProductItemInstance item, int order)>();
            foreach (var s in inv.hotbarSlots)
            {
                var pi = s?.ItemInstance?.TryCast<ProductItemInstance>();
                // Only packaged stacks with a positive quantity are candidates.
                if (pi != null && !string.IsNullOrEmpty(pi.PackagingID) && pi.Quantity > 0)
                    slots.Add((s, pi, 0));
            }
            // Packed product sitting in a property too, if the player
            // explicitly allows taking from storage for deals.
            if (Mod.RemoteDealsFromStorage.Value)
            foreach (var p in Stock.OwnedProperties())
                foreach (var s in Transfers.Slots(p))
                {
                    var pi = s?.ItemInstance?.TryCast<ProductItemInstance>();
                    if (pi != null && !string.IsNullOrEmpty(pi.PackagingID) && pi.Quantity > 0)
                        slots.Add((s, pi, 1));
                }
            // Best quality first, then storage last.
            slots = slots.OrderByDescending(x => (int)x.item.Quality).ThenBy(x => x.order).ToList();

            // A slot can match several product lines, so what is taken from it is shared.
            var used = new Dictionary<nint, int>();
            // Remaining quantity in a slot after earlier lines have claimed from it, keyed by the
            // slot's Pointer.
            int avail((ItemSlot slot, ProductItemInstance item, int order) x) { int u; return x.item.Quantity - (used.TryGetValue(x.slot.Pointer, out u) ? u : 0); }

            var packs = Packing.Types();
            var missing = new List<string>();
            foreach (var entry in c.ProductList.entries)
            {
                var pool = slots.Where(x => x.item.ID == entry.ProductID).ToList();
                // What is available of this product per packaging type.
                var have = new Dictionary<(string, string), int>();
                foreach (var pt in packs)
                    have[(entry.ProductID, pt.Id)] = pool.Where(x => x.item.PackagingID == pt.Id).Sum(avail);
                // A positive Short means the line cannot be covered. It is listed as missing and
                // nothing more is claimed for it.
                var plan = DealPlanner.Best(entry.ProductID, entry.Quantity, packs, have);
                if (plan.Short > 0) { missing.Add($"{plan.Short} {AutoOrders.ItemName(entry.ProductID)}"); continue; }

                foreach (var packLine in plan.Packs)
                {
                var pack = packLine.Item1;
                int need = packLine.Item2;
                foreach (var sl in pool.Where(x => x.item.PackagingID == pack.Id))
                {
                    // Draws from slots in quality order. For example, with need 3 and slots
                    // holding 2 and 5, it gives 2 then 1 and stops.
                    int give = Math.Min(need, avail(sl));
                    if (give <= 0) continue;
                    used[sl.slot.Pointer] = (used.TryGetValue(sl.slot.Pointer, out int u) ? u : 0) + give;
                    pick.Take.Add((sl.slot, give));
                    need -= give;
                    if (need == 0) break;
                }
                }
            }
            // The message wording depends on whether storage is also searched.
            if (missing.Count > 0) pick.Missing = (Mod.RemoteDealsFromStorage.Value ? "Not enough packed: " : "Need in pockets: ") + string.Join(", ", missing);
            return pick;
        }

        /// <summary>
        /// quiet only silences the blocked message. The refusal and failure toasts still show.
        /// </summary>
        internal static bool Complete(Contract c, bool quiet = false)
        {
            var blocked = Blocker(c, out var cust);
            if (blocked != null) { if (!quiet) Ui.Toast(blocked); return false; }

            // Read before the handover and used only in the log line.
            float payment = c.Payment;
            Pick pick = PickProduct(c);

            // Take the stacks out of the slots.
            var taken = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
            var parked = new List<(ItemSlot, ItemInstance)>();
            bool removed = false;
            try
            {
                foreach (var t in pick.Take)
                {
                    var slot = t.slot;
                    int q = t.qty;
                    // The copy carries the quantity taken, so the customer receives exactly the
                    // planned amounts.
                    var copy = slot.ItemInstance.GetCopy(q);
                    slot.ChangeQuantity(-q);
                    taken.Add(copy);
                    // parked keeps each slot with what left it, so GiveBack can return it there.
                    parked.Add((slot, copy));
                }
                removed = true;

                // Flag the handover as remote while the customer receives it.
                DealNotifications.CompletingRemotely = true;
                bool accepted;
                // The finally clears the flag even when OfferDealItems throws.
                try { cust.OfferDealItems(taken, true, out accepted); }
                finally { DealNotifications.CompletingRemotely = false; }

                // On refusal, every removed stack goes back to its slot.
                if (!accepted)
                {
                    GiveBack(parked);
                    Ui.Toast($"{cust.NPC.FullName} refused the product");
                    return false;
                }

                // Records the contract with a time 10 seconds ahead, until which it is held back.
                Done[c.Pointer] = UnityEngine.Time.realtimeSinceStartup + 10f;
                Mod.Log($"Remote deal completed: {cust.NPC.FullName}, {parked.Count} stack(s), {payment}");
                return true;
            }
            catch (Exception e)
            {
                // If the exception came during removal, parked holds only the stacks already taken
                // out, and those are returned.
                if (!removed) GiveBack(parked);
                Mod.Warn("Remote deal failed: " + e);
                Ui.Toast("Couldn't complete the deal");
                return false;
            }
        }

        // Complete every customer deal that can go through right now.
        internal static (int ok, float money) CompleteAll(bool quiet = false)
        {
            int ok = 0;
            float money = 0;
            foreach (var info in Deals.Active())
            {
                // Dealer deals are skipped.
                if (info.Dealer != null) continue;
                // Blocked deals are skipped here, so no message is shown for them.
                if (Blocker(info.Contract, out _) != null) continue;
                // Payment is read before Complete, and only added to the total if completion
                // succeeds.
                float pay = info.Payment;
                if (Complete(info.Contract, true)) { ok++; money += pay; }
            }
            if (ok > 0 && !quiet)
                Ui.Toast($"Completed {ok} deal{(ok == 1 ? "" : "s")}, {Il2CppScheduleOne.Money.MoneyManager.FormatAmount(money)}");
            return (ok, money);
        }

        internal static int ReadyCount()
        {
            int n = 0;
            foreach (var info in Deals.Active())
            {
                if (info.Dealer != null) continue;
                // Uses the same filter as CompleteAll, without removing anything.
                if (Blocker(info.Contract, out _) == null) n++;
            }
            return n;
        }

        internal static void Tick()
        {
            if (!On || !Mod.AutoCompleteDeals.Value) return;
            // Only the host auto-completes.
            if (!Net.IsHost) return;
            if (UnityEngine.Time.realtimeSinceStartup < _next) return;
            // Poll every five seconds.
            _next = UnityEngine.Time.realtimeSinceStartup + 5f;
            var (ok, money) = CompleteAll(true);
            if (ok > 0 && !Mod.MuteAutoCompleteToast.Value)
                Ui.Toast($"Auto-completed {ok} deal{(ok == 1 ? "" : "s")}, {Il2CppScheduleOne.Money.MoneyManager.FormatAmount(money)}");
        }

        /// <summary>
        /// Returns each copy to its original slot where possible, otherwise to the player's
        /// inventory. A failure on one item is logged and the rest are still tried.
        /// </summary>
        private static void GiveBack(List<(ItemSlot, ItemInstance)> items)
        {
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory>.Instance;
            foreach (var t in items)
            {
                var slot = t.Item1;
                var copy = t.Item2;
                try
                {
                    var held = slot?.ItemInstance;
                    // An empty slot simply takes the copy back.
                    if (slot != null && held == null) { slot.SetStoredItem(copy); continue; }
                    // Merges only when the stack fits. For example, 15 held plus 5 returned with a
                    // limit of 20 merges, but with a limit of 18 it does not.
                    if (held != null && held.CanStackWith(copy, false) && held.Quantity + copy.Quantity <= held.StackLimit)
                    { slot.ChangeQuantity(copy.Quantity); continue; }
                    // Slot taken by something else in the meantime: back to the inventory.
                    inv.AddItemToInventory(copy);
                }
                catch (Exception e) { Mod.Warn("Could not return item: " + e.Message); }
            }
        }
    }
}

/*
 * Runs scheduled orders through the game's delivery app. Rules are kept as indented JSON through
 * SaveFiles, and OnHour checks each enabled rule. A Daily rule fires once per elapsed day at or
 * after its hour. A LowStock rule fires when the watched item at the destination is under the
 * threshold and no delivery for that property exists. Firing builds a new DeliveryReceipt and
 * passes it to the app's CanReorder and Reorder, so cost and availability are the app's checks.
 * The other helpers list stores, catalogs, past receipts and docked properties for building rules.
 */
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace ScheduleTweaks
{
    /// <summary>
    /// Hooks the game's own delivery app on a schedule. A rule fires once a
    /// day after a set hour, or when an item runs low. World stock is never
    /// touched: the app's reorder path runs, like any player order.
    /// </summary>
    public class OrderItem
    {
        public string Id { get; set; }
        public int Qty { get; set; }
    }

    public class OrderRule
    {
        public string StoreName { get; set; }
        public string DestinationCode { get; set; }
        public int DockIndex { get; set; }
        public List<OrderItem> Items { get; set; } = new();
        /// <summary>
        /// OnHour compares this to "Daily" exactly; any other string, including a misspelled one,
        /// is treated as LowStock.
        /// </summary>
        public string Mode { get; set; } = "Daily";   // Daily | LowStock
        /// <summary>
        /// Compared with &gt;= against the hour passed to OnHour, so a missed hour is caught up on
        /// the next call that same day.
        /// </summary>
        public int Hour { get; set; } = 7;
        public string WatchItemId { get; set; }        // LowStock: item to watch
        public int Threshold { get; set; } = 20;       // LowStock: fire below this on hand
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// -1 means never fired. It is set to TimeManager.ElapsedDays only when TryFire succeeds,
        /// so a refused Daily order is tried again on later hours of the same day.
        /// </summary>
        public int LastFiredDay { get; set; } = -1;
        /// <summary>
        /// Either a skip reason or the "sent day ..., $cost" text from TryFire, saved so the
        /// outcome survives a reload.
        /// </summary>
        public string LastResult { get; set; } = "";
    }

    internal static class AutoOrders
    {
        /// <summary>
        /// Load replaces this list, OnHour writes LastFiredDay and LastResult into its items, and
        /// Save persists it.
        /// </summary>
        internal static List<OrderRule> Rules = new();

        internal static void Load()
        {
            try
            {
                // Reset first, so a missing file or a parse error leaves an empty list instead of
                // the previous rules.
                Rules = new List<OrderRule>();
                string json = SaveFiles.Read("AutoOrders");
                if (json != null)
                    Rules = JsonSerializer.Deserialize<List<OrderRule>>(json) ?? new List<OrderRule>();
            }
            catch (Exception e) { Mod.Warn("Could not read auto orders: " + e.Message); }
        }

        internal static void Save()
        {
            try
            {
                SaveFiles.Write("AutoOrders", JsonSerializer.Serialize(Rules, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { Mod.Warn("Could not save auto orders: " + e.Message); }
        }

        /// <summary>Receipts the game already keeps, newest first, for rule templates.</summary>
        internal static List<DeliveryReceipt> PastOrders()
        {
            var list = new List<DeliveryReceipt>();
            if (!NetworkSingleton<DeliveryManager>.InstanceExists) return list;
            Il2CppSystem.Collections.Generic.List<DeliveryReceipt> src =
                NetworkSingleton<DeliveryManager>.Instance.DisplayedDeliveryHistory;
            if (src == null) return list;
            foreach (DeliveryReceipt r in src)
                if (r != null) list.Add(r);
            // DisplayedDeliveryHistory is copied in stored order, then reversed to give newest
            // first.
            list.Reverse();
            return list;
        }

        internal static OrderRule FromReceipt(DeliveryReceipt r, string mode)
        {
            var rule = new OrderRule
            {
                StoreName = r.StoreName,
                DestinationCode = r.DestinationCode,
                DockIndex = r.LoadingDockIndex,
                Mode = mode,
            };
            foreach (StringIntPair p in r.Items)
                rule.Items.Add(new OrderItem { Id = p.String, Qty = p.Int });
            // The first item becomes the watched item, so a LowStock rule made from a receipt
            // works at once with the default threshold of 20.
            if (rule.Items.Count > 0) rule.WatchItemId = rule.Items[0].Id;
            return rule;
        }

        internal static void OnHour(int hour)
        {
            if (Rules.Count == 0 || !Mod.EnableAutoOrders.Value) return;
            int day = NetworkSingleton<TimeManager>.Instance.ElapsedDays;
            bool changed = false;
            foreach (OrderRule rule in Rules)
            {
                if (!rule.Enabled) continue;
                try
                {
                    // Example: Hour 7, LastFiredDay 2, OnHour(9) on day 3 is due; after a
                    // successful send LastFiredDay is 3 and later hours skip. LowStock ignores
                    // LastFiredDay and is held back only by IsLow's pending-delivery check.
                    bool due = rule.Mode == "Daily" ? hour >= rule.Hour && rule.LastFiredDay != day : IsLow(rule);
                    if (!due) continue;

                    if (TryFire(rule, out string result)) rule.LastFiredDay = day;
                    rule.LastResult = result;
                    // Set even when the send was refused, so the new LastResult is saved too.
                    changed = true;
                }
                catch (Exception e) { Mod.Warn($"Auto order {rule.StoreName} -> {rule.DestinationCode} failed: {e.Message}"); }
            }
            if (changed) Save();
        }

        /// <summary>
        /// Below the threshold of the watched item, with nothing already on the way.
        /// </summary>
        internal static bool IsLow(OrderRule rule)
        {
            if (string.IsNullOrEmpty(rule.WatchItemId)) return false;
            var p = Stock.FindProperty(rule.DestinationCode);
            if (p == null || !NetworkSingleton<DeliveryManager>.InstanceExists) return false;
            // Any delivery already tied to this property blocks the rule, so stock that is on its
            // way does not trigger a second order.
            if (NetworkSingleton<DeliveryManager>.Instance.GetDelivery(p) != null) return false;
            return Stock.CountItem(p, rule.WatchItemId) < rule.Threshold;
        }

        /// <summary>
        /// Sends the order through the app's own path. CanReorder is the gate the
        /// game itself checks.
        /// </summary>
        internal static bool TryFire(OrderRule rule, out string msg)
        {
            // On a client this returns false with a message, and OnHour leaves LastFiredDay
            // unchanged.
            if (!Net.IsHost) { msg = "only the host can send auto orders"; return false; }
            DeliveryApp app = PlayerSingleton<DeliveryApp>.Instance;
            if (app == null) { msg = "delivery app not ready"; return false; }
            if (rule.Items.Count == 0) { msg = "skipped: the order has no items"; return false; }

            DeliveryReceipt order = Receipt(rule);
            // The app's own refusal text becomes the rule's LastResult.
            if (!app.CanReorder(order, out string why)) { msg = "skipped: " + why; Mod.Log($"Auto order {rule.StoreName} -> {rule.DestinationCode} {msg}"); return false; }

            // The cost is read before Reorder, from the same receipt that is sent.
            float cost = app.GetDeliveryCost(order);
            app.Reorder(order);
            msg = $"sent day {NetworkSingleton<TimeManager>.Instance.ElapsedDays + 1}, ${cost:0}";
            Ui.Toast($"Auto order sent: {rule.StoreName} -> {PropertyName(rule.DestinationCode)} (${cost:0})");
            Mod.Log($"Auto order {rule.StoreName} -> {rule.DestinationCode} {msg}");
            return true;
        }

        /// <summary>A fresh receipt for this rule's items.</summary>
        private static DeliveryReceipt Receipt(OrderRule rule)
        {
            // Each rule item is copied into a new Il2Cpp array of StringIntPair, in rule order.
            var items = new Il2CppReferenceArray<StringIntPair>(rule.Items.Count);
            for (int i = 0; i < rule.Items.Count; i++)
                items[i] = new StringIntPair(rule.Items[i].Id, rule.Items[i].Qty);
            // A new Guid for each call gives every attempt its own receipt id.
            return new DeliveryReceipt(Guid.NewGuid().ToString(), rule.StoreName, rule.DestinationCode, rule.DockIndex, items);
        }

        /// <summary>
        /// Uses the same checks as TryFire but has no host check and sends nothing. The cost is
        /// filled in even when CanReorder refuses.
        /// </summary>
        internal static bool CanOrderNow(OrderRule rule, out string reason, out float cost)
        {
            reason = null;
            cost = 0f;
            DeliveryApp app = PlayerSingleton<DeliveryApp>.Instance;
            if (app == null) { reason = "delivery app not ready"; return false; }
            if (rule.Items.Count == 0) { reason = "no items"; return false; }
            DeliveryReceipt order = Receipt(rule);
            cost = app.GetDeliveryCost(order);
            return app.CanReorder(order, out reason);
        }

        /// <summary>The open delivery this rule would stack into, if there is one.</summary>
        internal static DeliveryInstance ActiveDelivery(OrderRule rule)
        {
            if (!NetworkSingleton<DeliveryManager>.InstanceExists) return null;
            // Returns the first delivery that is not Completed and has the same store and
            // destination. The dock index is not compared.
            foreach (DeliveryInstance d in NetworkSingleton<DeliveryManager>.Instance.Deliveries)
                if (d != null && d.Status != EDeliveryStatus.Completed
                    && d.StoreName == rule.StoreName && d.DestinationCode == rule.DestinationCode) return d;
            return null;
        }

        /// <summary>The named store's items, deliverable ones only.</summary>
        internal static List<(string Id, string Name, float Price)> Catalog(string storeName)
        {
            var list = new List<(string, string, float)>();
            DeliveryApp app = PlayerSingleton<DeliveryApp>.Instance;
            if (app == null || app.deliveryShops == null) return list;
            foreach (DeliveryShop deliveryShop in app.deliveryShops)
            {
                ShopInterface shop = deliveryShop?.MatchingShop;
                // Shops are matched by exact ShopName. Any entry whose MatchingShop, name or
                // listings are missing is skipped.
                if (shop == null || shop.ShopName != storeName || shop.Listings == null) continue;
                foreach (ShopListing l in shop.Listings)
                {
                    // Listings that cannot be delivered are left out, so rule editors only offer
                    // orderable items.
                    if (l == null || l.Item == null || !l.CanBeDelivered) continue;
                    list.Add((l.Item.ID, l.Item.Name, l.Price));
                }
            }
            return list;
        }

        internal static List<string> Stores()
        {
            var list = new List<string>();
            DeliveryApp app = PlayerSingleton<DeliveryApp>.Instance;
            if (app == null || app.deliveryShops == null) return list;
            foreach (DeliveryShop deliveryShop in app.deliveryShops)
            {
                string n = deliveryShop?.MatchingShop?.ShopName;
                // Names are de-duplicated and kept in the order first seen in deliveryShops.
                if (!string.IsNullOrEmpty(n) && !list.Contains(n)) list.Add(n);
            }
            return list;
        }

        internal static string StoreFor(string itemId)
        {
            // Rebuilds each store's catalog in turn. The first store with a deliverable listing of
            // the item wins, and null is returned if none has one.
            foreach (string store in Stores())
                if (Catalog(store).Any(c => c.Id == itemId)) return store;
            return null;
        }

        /// <summary>Owned properties that have a loading dock.</summary>
        internal static List<Property> Destinations()
        {
            var list = new List<Property>();
            foreach (Property p in Stock.OwnedProperties())
            {
                // A property whose dock count throws is skipped silently instead of aborting the
                // list.
                try { if (p.LoadingDockCount > 0) list.Add(p); } catch { }
            }
            return list;
        }

        internal static int Docks(string code)
        {
            // Never below 1: an unknown code, zero docks or an exception all give 1.
            try { return Math.Max(1, Stock.FindProperty(code)?.LoadingDockCount ?? 1); }
            catch { return 1; }
        }

        /// <summary>
        /// Steps by one below 10 and to the next multiple of ten from 10 up. Examples: 9→10, 10→20,
        /// 25→30.
        /// </summary>
        internal static int StepUp(int v) => v >= 10 ? (v / 10 + 1) * 10 : v + 1;
        /// <summary>
        /// Mirrors StepUp with a floor of 1. Examples: 25→20, 20→10, 11→10, 10→9, 1→1.
        /// </summary>
        internal static int StepDown(int v) => v > 10 ? (v - 1) / 10 * 10 : Math.Max(1, v - 1);

        /// <summary>
        /// An unknown code is shown as the raw code.
        /// </summary>
        internal static string PropertyName(string code) => Stock.FindProperty(code)?.PropertyName ?? code;

        internal static string ItemName(string id)
        {
            ItemDefinition def = Il2CppScheduleOne.Registry.GetItem(id);
            // Falls back to the raw id when the registry has no definition.
            return def != null ? def.Name : id;
        }
    }
}

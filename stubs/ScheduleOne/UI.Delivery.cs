// Stand-in for the game's Il2CppScheduleOne.UI.Phone.Delivery and .UI.Shop: the phone's delivery app,
// its shops and their listings, and the shops themselves. Plain rules: an order costs its items' listing
// prices times quantities plus the shop's delivery fee, paid from the bank; it takes the shop's delivery
// time; it needs a known shop selling every item for delivery, an existing dock that no other open
// delivery uses, and the money. A listing's quantity input takes 0 to 999 (the game's own cap).
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    public class DeliveryApp : PlayerSingleton<DeliveryApp>
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryShop> deliveryShops = new Il2CppSystem.Collections.Generic.List<DeliveryShop>();
        /// <summary>The deliveries the app shows a status card for.</summary>
        public Il2CppSystem.Collections.Generic.List<DeliveryInstance> StatusDisplays = new Il2CppSystem.Collections.Generic.List<DeliveryInstance>();

        private DeliveryShop ShopFor(string storeName)
        {
            foreach (var shop in deliveryShops)
                if (shop?.MatchingShop != null && shop.MatchingShop.ShopName == storeName) return shop;
            return null;
        }

        private static ShopListing Listing(DeliveryShop shop, string itemID)
        {
            foreach (var listing in shop.MatchingShop.Listings)
                if (listing?.Item != null && listing.Item.ID == itemID && listing.CanBeDelivered) return listing;
            return null;
        }

        public float GetDeliveryCost(DeliveryReceipt receipt)
        {
            var shop = ShopFor(receipt.StoreName);
            if (shop == null) return 0f;
            float cost = shop.GetDeliveryFee();
            foreach (var pair in receipt.Items)
                cost += (Listing(shop, pair.String)?.Price ?? 0f) * pair.Int;
            return cost;
        }

        public bool CanReorder(DeliveryReceipt receipt, out string reason)
        {
            var shop = ShopFor(receipt.StoreName);
            Property.Property destination = null;
            foreach (var p in Property.Property.Properties)
                if (p != null && p.PropertyCode == receipt.DestinationCode) destination = p;
            reason = shop == null ? "the shop isn't available"
                : destination == null ? "the destination doesn't exist"
                : receipt.LoadingDockIndex < 0 || receipt.LoadingDockIndex >= destination.LoadingDockCount ? "the loading dock doesn't exist"
                : null;
            if (reason == null)
                foreach (var pair in receipt.Items)
                    if (Listing(shop, pair.String) == null) { reason = pair.String + " can't be delivered from " + receipt.StoreName; break; }
            if (reason == null)
                foreach (var d in NetworkSingleton<DeliveryManager>.Instance.Deliveries)
                    if (d != null && d.Status != EDeliveryStatus.Completed && d.DestinationCode == receipt.DestinationCode && d.LoadingDockIndex == receipt.LoadingDockIndex)
                    { reason = "the loading dock is in use"; break; }
            if (reason == null && NetworkSingleton<MoneyManager>.Instance.onlineBalance < GetDeliveryCost(receipt))
                reason = "not enough money in the bank";
            return reason == null;
        }

        /// <summary>Orders the receipt's items again: pays from the bank and sends a new delivery.</summary>
        public void Reorder(DeliveryReceipt receipt)
        {
            var shop = ShopFor(receipt.StoreName);
            int units = 0;
            foreach (var pair in receipt.Items) units += pair.Int;
            NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Delivery from " + receipt.StoreName, -GetDeliveryCost(receipt), 1f, string.Empty);
            NetworkSingleton<DeliveryManager>.Instance.SendDelivery(new DeliveryInstance(System.Guid.NewGuid().ToString(), receipt.StoreName,
                receipt.DestinationCode, receipt.LoadingDockIndex, receipt.Items, EDeliveryStatus.InTransit, shop.GetDeliveryTime(units)));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CreateDeliveryStatusDisplay(DeliveryInstance instance) => StatusDisplays.Add(instance);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DeliveryCompleted(DeliveryInstance instance) => StatusDisplays.Remove(instance);
    }

    public class DeliveryShop : MonoBehaviour
    {
        public ShopInterface MatchingShop;
        public float DeliveryFee = 200f;
        /// <summary>Game minutes a delivery takes, whatever its size.</summary>
        public int DeliveryTime = 60;

        public float GetDeliveryFee() => DeliveryFee;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetDeliveryTime(int itemCount) => DeliveryTime;
    }

    /// <summary>A listing row in a delivery shop: how many of the item to order.</summary>
    public class ListingEntry : MonoBehaviour
    {
        public ShopListing MatchingListing;
        public InputField QuantityInput;
        public UnityEvent onQuantityChanged = new UnityEvent();
        public int _SelectedQuantity_k__BackingField;

        public int SelectedQuantity => _SelectedQuantity_k__BackingField;

        /// <summary>Shows the listing; a typed quantity is checked as it changes and taken when editing ends.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Initialize(ShopListing match)
        {
            MatchingListing = match;
            if (QuantityInput != null)
            {
                QuantityInput.onValueChanged.AddListener((UnityAction<string>)(_ => ValidateInput()));
                QuantityInput.onEndEdit.AddListener((UnityAction<string>)(text => SetQuantity(int.TryParse(text, out int q) ? q : 0)));
            }
            SetQuantity(0, false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetQuantity(int quant, bool notify = true)
        {
            _SelectedQuantity_k__BackingField = Mathf.Clamp(quant, 0, 999);
            QuantityInput?.SetTextWithoutNotify(SelectedQuantity.ToString());
            if (notify) onQuantityChanged.Invoke();
        }

        /// <summary>Keeps the typed text within 0 to 999.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ValidateInput()
        {
            if (QuantityInput == null || !int.TryParse(QuantityInput.text, out int quant)) return;
            if (quant < 0 || quant > 999) QuantityInput.SetTextWithoutNotify(Mathf.Clamp(quant, 0, 999).ToString());
        }
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing : Il2CppSystem.Object
    {
        public StorableItemDefinition Item;
        public bool CanBeDelivered = true;

        /// <summary>The item's purchase price.</summary>
        public float Price => Item?.BasePurchasePrice ?? 0f;
    }

    public class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new Il2CppSystem.Collections.Generic.List<ShopInterface>();

        public string ShopName;
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new Il2CppSystem.Collections.Generic.List<ShopListing>();
        public DeliveryVehicle DeliveryVehicle;
    }
}

// Stand-in for the game's Il2CppScheduleOne.Delivery and .Vehicles: supplier deliveries (sent, on the
// road, at a loading dock, completed), their receipts, the vans that bring them and the docks they park
// at. The host moves deliveries along (TimeUntilArrival, SetStatus) as game time passes; a van that is
// activated for a delivery gets the delivery's items loaded into its storage.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.Delivery
{
    public enum EDeliveryStatus
    {
        InTransit,
        Waiting,
        Arrived,
        Completed,
    }

    public class DeliveryReceipt : Il2CppSystem.Object
    {
        public string DeliveryID;
        public string StoreName;
        public string DestinationCode;
        public int LoadingDockIndex;
        public Il2CppReferenceArray<StringIntPair> Items;

        public DeliveryReceipt(string deliveryID, string storeName, string destinationCode, int loadingDockIndex, Il2CppReferenceArray<StringIntPair> items)
        {
            DeliveryID = deliveryID;
            StoreName = storeName;
            DestinationCode = destinationCode;
            LoadingDockIndex = loadingDockIndex;
            Items = items;
        }
    }

    public class DeliveryInstance : Il2CppSystem.Object
    {
        public string DeliveryID;
        public string StoreName;
        public string DestinationCode;
        public int LoadingDockIndex;
        public Il2CppReferenceArray<StringIntPair> Items;
        public EDeliveryStatus Status;
        public int TimeUntilArrival;
        public DeliveryVehicle ActiveVehicle;

        public DeliveryInstance(string deliveryID, string storeName, string destinationCode, int loadingDockIndex,
            Il2CppReferenceArray<StringIntPair> items, EDeliveryStatus status, int timeUntilArrival)
        {
            DeliveryID = deliveryID;
            StoreName = storeName;
            DestinationCode = destinationCode;
            LoadingDockIndex = loadingDockIndex;
            Items = items;
            Status = status;
            TimeUntilArrival = timeUntilArrival;
        }

        public Property.Property Destination
        {
            get
            {
                foreach (var p in Property.Property.Properties)
                    if (p != null && p.PropertyCode == DestinationCode) return p;
                return null;
            }
        }

        public DeliveryReceipt GetReceipt() => new DeliveryReceipt(DeliveryID, StoreName, DestinationCode, LoadingDockIndex, Items);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetStatus(EDeliveryStatus status) => Status = status;

        /// <summary>Loads the ordered items into the active van's storage.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddItemsToDeliveryVehicle()
        {
            var storage = ActiveVehicle?.Vehicle?.Storage;
            if (storage == null || Items == null) return;
            foreach (var pair in Items)
            {
                var definition = Registry.GetItem(pair.String);
                if (definition != null) storage.InsertItem(definition.GetDefaultInstance(pair.Int));
            }
        }
    }

    public class DeliveryManager : NetworkSingleton<DeliveryManager>
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryInstance> Deliveries = new Il2CppSystem.Collections.Generic.List<DeliveryInstance>();
        public Il2CppSystem.Collections.Generic.List<DeliveryReceipt> DisplayedDeliveryHistory = new Il2CppSystem.Collections.Generic.List<DeliveryReceipt>();

        public void SendDelivery(DeliveryInstance delivery) => Deliveries.Add(delivery);

        /// <summary>The first delivery to the property that is not completed.</summary>
        public DeliveryInstance GetDelivery(Property.Property destination)
        {
            foreach (var d in Deliveries)
                if (d != null && d.Status != EDeliveryStatus.Completed && d.DestinationCode == destination?.PropertyCode) return d;
            return null;
        }
    }

    public class DeliveryVehicle : MonoBehaviour
    {
        public LandVehicle Vehicle;
        public DeliveryInstance ActiveDelivery;

        /// <summary>The van shows up for the delivery, loaded with its items.</summary>
        public void Activate(DeliveryInstance instance)
        {
            ActiveDelivery = instance;
            gameObject.SetActive(true);
            instance.AddItemsToDeliveryVehicle();
        }
    }

    public class LoadingDock : ITransitEntity
    {
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public StorageEntity Storage;
    }
}

// Stand-in for the game's Il2CppScheduleOne.ObjectScripts: placed stations and storage. Plain rules: a
// packaging station packs one packaging's Quantity of loose product from its product slot into one
// package (using one packaging item) in its output; a brick press packs a brick's Quantity (the "brick"
// packaging from the Registry) of one loose product from its product slots into one brick. Product slots
// take only unpackaged product, the packaging slot only packaging, outputs only packaged product (hard
// filters). The state says whether a step can begin, computed from the slots.
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts
{
    public class PlaceableStorageEntity : BuildableItem
    {
        public StorageEntity StorageEntity;
    }

    public class MixingStation : BuildableItem
    {
        public int MaxMixQuantity = 10;
        public MixingStationConfiguration stationConfiguration = new MixingStationConfiguration();
    }

    public class PackagingStation : BuildableItem
    {
        public enum EState
        {
            CanBegin,
            MissingItems,
            OutputSlotFull,
        }

        public ItemSlot ProductSlot = Slot(new ItemFilter_UnpackagedProduct());
        public ItemSlot PackagingSlot = Slot(new ItemFilter_Category { AcceptedCategories = { EItemCategory.Packaging } });
        public ItemSlot OutputSlot = Slot(new ItemFilter_PackagedProduct());
        public Il2CppReferenceArray<Transform> PackagingAlignments = new Il2CppReferenceArray<Transform>(0);
        public Il2CppReferenceArray<Transform> ProductAlignments = new Il2CppReferenceArray<Transform>(0);
        public NetworkObject PlayerUserObject { get; set; }
        public NetworkObject NPCUserObject { get; set; }

        public PackagingStation()
        {
            InputSlots.Add(PackagingSlot);
            InputSlots.Add(ProductSlot);
            OutputSlots.Add(OutputSlot);
            foreach (var slot in new[] { PackagingSlot, ProductSlot, OutputSlot }) ItemSlots.Add(slot);
        }

        internal static ItemSlot Slot(ItemFilter filter)
        {
            var slot = new ItemSlot();
            slot.HardFilters.Add(filter);
            return slot;
        }

        public void SetNPCUser(NetworkObject npcObject) => NPCUserObject = npcObject;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EState GetState()
        {
            var packaging = PackagingSlot.ItemInstance?.Definition?.TryCast<PackagingDefinition>();
            var product = ProductSlot.ItemInstance?.TryCast<ProductItemInstance>();
            if (packaging == null || product == null || ProductSlot.Quantity < packaging.Quantity) return EState.MissingItems;
            return OutputSlot.GetCapacityForItem(Packed(product, packaging)) < 1 ? EState.OutputSlotFull : EState.CanBegin;
        }

        internal static ProductItemInstance Packed(ProductItemInstance product, PackagingDefinition packaging)
        {
            var packed = product.GetCopy(1).Cast<ProductItemInstance>();
            packed.SetPackaging(packaging);
            return packed;
        }

        /// <summary>Packs one package, when the state allows it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PackSingleInstance()
        {
            if (GetState() != EState.CanBegin) return;
            var packaging = PackagingSlot.ItemInstance.Definition.Cast<PackagingDefinition>();
            var packed = Packed(ProductSlot.ItemInstance.Cast<ProductItemInstance>(), packaging);
            ProductSlot.ChangeQuantity(-packaging.Quantity);
            PackagingSlot.ChangeQuantity(-1);
            OutputSlot.InsertItem(packed);
        }

        /// <summary>Shows one packaging visual per unit, each on its own alignment, and hides the rest.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdatePackagingVisuals(int quantity) => ShowVisuals(PackagingAlignments, quantity);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateProductVisuals(int quantity) => ShowVisuals(ProductAlignments, quantity);

        private static void ShowVisuals(Il2CppReferenceArray<Transform> alignments, int quantity)
        {
            for (int i = 0; i < quantity; i++) alignments[i].gameObject.SetActive(true);
            for (int i = quantity; i < alignments.Length; i++) alignments[i].gameObject.SetActive(false);
        }
    }

    public class BrickPress : BuildableItem
    {
        public Il2CppReferenceArray<ItemSlot> ProductSlots = new[]
        {
            PackagingStation.Slot(new ItemFilter_UnpackagedProduct()),
            PackagingStation.Slot(new ItemFilter_UnpackagedProduct()),
        };
        public ItemSlot OutputSlot = PackagingStation.Slot(new ItemFilter_PackagedProduct());
        public NetworkObject PlayerUserObject { get; set; }
        public NetworkObject NPCUserObject { get; set; }

        public BrickPress()
        {
            foreach (var slot in ProductSlots)
            {
                InputSlots.Add(slot);
                ItemSlots.Add(slot);
            }
            OutputSlots.Add(OutputSlot);
            ItemSlots.Add(OutputSlot);
        }

        public void SetNPCUser(NetworkObject npcObject) => NPCUserObject = npcObject;

        /// <summary>The press animation (nothing to show here).</summary>
        public void PlayPressAnim() { }

        private static PackagingDefinition Brick => Registry.GetItem("brick")?.TryCast<PackagingDefinition>();

        /// <summary>The loose product the product slots hold most of, and how much of it.</summary>
        private (ProductItemInstance product, int quantity) MainProduct()
        {
            ProductItemInstance best = null;
            int bestQuantity = 0;
            foreach (var slot in ProductSlots)
            {
                var product = slot.ItemInstance?.TryCast<ProductItemInstance>();
                if (product == null) continue;
                int quantity = 0;
                foreach (var other in ProductSlots)
                    if (other.ItemInstance != null && other.ItemInstance.CanStackWith(product, false)) quantity += other.Quantity;
                if (quantity > bestQuantity) { best = product; bestQuantity = quantity; }
            }
            return (best, bestQuantity);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public PackagingStation.EState GetState()
        {
            var brick = Brick;
            var (product, quantity) = MainProduct();
            if (brick == null || product == null || quantity < brick.Quantity) return PackagingStation.EState.MissingItems;
            return OutputSlot.GetCapacityForItem(PackagingStation.Packed(product, brick)) < 1
                ? PackagingStation.EState.OutputSlotFull : PackagingStation.EState.CanBegin;
        }

        /// <summary>Presses one brick, when the state allows it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CompletePress()
        {
            if (GetState() != PackagingStation.EState.CanBegin) return;
            var brick = Brick;
            var (product, _) = MainProduct();
            var packed = PackagingStation.Packed(product, brick);
            int left = brick.Quantity;
            foreach (var slot in ProductSlots)
            {
                if (left <= 0) break;
                if (slot.ItemInstance == null || !slot.ItemInstance.CanStackWith(product, false)) continue;
                int take = System.Math.Min(left, slot.Quantity);
                slot.ChangeQuantity(-take);
                left -= take;
            }
            OutputSlot.InsertItem(packed);
        }
    }
}

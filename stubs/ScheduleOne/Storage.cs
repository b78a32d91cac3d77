// Stand-in for the game's Il2CppScheduleOne.Storage: storable items, storage entities holding item
// slots, and the visualizer that shows stored items (here it counts the visuals it holds per item).
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class StorableItemInstance : ItemInstance
    {
        public StorableItemInstance() { }
        public StorableItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
    }

    public class StorageEntity : IItemSlotOwner
    {
        public int SlotCount => ItemSlots.Count;

        public Il2CppSystem.Collections.Generic.List<ItemInstance> GetAllItems()
        {
            var items = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
            foreach (var slot in ItemSlots)
                if (slot?.ItemInstance != null) items.Add(slot.ItemInstance);
            return items;
        }

        /// <summary>Puts the item in, first-fit: each slot takes what it has room for.</summary>
        public void InsertItem(ItemInstance item, bool network = true) => ItemFramework.Slots.Fill(ItemSlots, item);
    }

    public class StorageVisualizer : MonoBehaviour
    {
        /// <summary>Visuals shown per stored item.</summary>
        public Dictionary<StorableItemInstance, int> Visuals = new Dictionary<StorableItemInstance, int>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void EnsureSufficientStoredItems(StorableItemInstance item, int quantityRequirement)
        {
            if (!Visuals.TryGetValue(item, out int shown) || shown < quantityRequirement) Visuals[item] = quantityRequirement;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DestroyExcessStoredItems(StorableItemInstance item, int quantityRequirement)
        {
            if (Visuals.TryGetValue(item, out int shown) && shown > quantityRequirement) Visuals[item] = quantityRequirement;
        }
    }
}

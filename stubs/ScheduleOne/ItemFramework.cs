// Stand-in for the game's Il2CppScheduleOne.ItemFramework and Il2CppScheduleOne.Core.Items.Framework:
// item definitions, item instances, item slots with quantity, locks and filters, and item loading.
// Plain rules: an instance's stack limit is its definition's; two instances stack when they are of the
// same kind with the same ID and the same saved state (quantity aside); an item's data is its kind, ID,
// quantity and its other public fields and settable properties (definitions by ID), as JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum EItemCategory
    {
        Product,
        Packaging,
        Growing,
        Consumable,
        Ingredient,
    }

    public class BaseItemDefinition : Il2CppSystem.Object
    {
        public string ID;
        public string Name;
        public EItemCategory Category;
        public int StackLimit = 10;
    }

    public class BaseItemInstance : Il2CppSystem.Object
    {
        public virtual string ID => null;
        public virtual string Name => null;
        public virtual EItemCategory Category => default;
        public int Quantity { get; set; } = 1;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : BaseItemDefinition
    {
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new Storage.StorableItemInstance(this, quantity);
    }

    public class ItemInstance : BaseItemInstance
    {
        public ItemDefinition Definition;

        public ItemInstance() { }

        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public override string ID => Definition?.ID;
        public override string Name => Definition?.Name;
        public override EItemCategory Category => Definition?.Category ?? default;
        public int StackLimit => Definition?.StackLimit ?? 1;

        public virtual ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)MemberwiseClone();
            copy.RenewPointer();
            if (overrideQuantity != -1) copy.Quantity = overrideQuantity;
            return copy;
        }

        public virtual bool CanStackWith(ItemInstance other, bool checkQuantities = true)
        {
            if (other == null || other.GetType() != GetType() || other.ID != ID) return false;
            if (checkQuantities && Quantity + other.Quantity > StackLimit) return false;
            return ItemDeserializer.State(this) == ItemDeserializer.State(other);
        }

        public virtual ItemData GetItemData() =>
            new ItemData(ID, Quantity) { DataType = GetType().FullName, State = ItemDeserializer.State(this) };
    }

    public class ItemFilter : Il2CppSystem.Object
    {
        public virtual bool DoesItemMatchFilter(ItemInstance instance) => true;
    }

    public class ItemFilter_Category : ItemFilter
    {
        public Il2CppSystem.Collections.Generic.List<EItemCategory> AcceptedCategories = new Il2CppSystem.Collections.Generic.List<EItemCategory>();

        public override bool DoesItemMatchFilter(ItemInstance instance) => AcceptedCategories.Contains(instance.Category);
    }

    public class ItemFilter_UnpackagedProduct : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) =>
            instance.TryCast<ProductItemInstance>() is { } p && string.IsNullOrEmpty(p.PackagingID);
    }

    public class ItemFilter_PackagedProduct : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) =>
            instance.TryCast<ProductItemInstance>() is { } p && !string.IsNullOrEmpty(p.PackagingID);
    }

    public class ItemSlotLock : Il2CppSystem.Object
    {
        public NetworkObject LockOwner;
        public string LockReason;
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; set; }
        public ItemSlotLock ActiveLock { get; set; }
        public bool IsAddLocked { get; set; }
        public Il2CppSystem.Collections.Generic.List<ItemFilter> HardFilters = new Il2CppSystem.Collections.Generic.List<ItemFilter>();
        public Il2CppSystem.Collections.Generic.List<ItemFilter> PlayerFilters = new Il2CppSystem.Collections.Generic.List<ItemFilter>();

        public int Quantity => ItemInstance?.Quantity ?? 0;
        public bool IsLocked => ActiveLock != null;

        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;

        public void ClearStoredInstance(bool _internal = false) => ItemInstance = null;

        /// <summary>Puts the item in: into an empty slot as it is, onto a stack by adding its quantity.</summary>
        public void InsertItem(ItemInstance item)
        {
            if (ItemInstance == null) SetStoredItem(item);
            else ChangeQuantity(item.Quantity);
        }

        /// <summary>Changes the quantity; the slot empties at 0.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }

        public void ApplyLock(NetworkObject lockOwner, string lockReason, bool _internal = false) =>
            ActiveLock = new ItemSlotLock { LockOwner = lockOwner, LockReason = lockReason };

        public bool DoesItemMatchHardFilters(ItemInstance item) => HardFilters.All(f => f == null || f.DoesItemMatchFilter(item));

        public bool DoesItemMatchPlayerFilters(ItemInstance item) => PlayerFilters.All(f => f == null || f.DoesItemMatchFilter(item));

        /// <summary>How many of the item fit: a stack limit into an empty slot, the rest of the stack onto a
        /// matching one, none onto another item or past a filter.</summary>
        public int GetCapacityForItem(ItemInstance item, bool checkPlayerFilters = false)
        {
            if (item == null || !DoesItemMatchHardFilters(item)) return 0;
            if (checkPlayerFilters && !DoesItemMatchPlayerFilters(item)) return 0;
            if (ItemInstance == null) return item.StackLimit;
            return ItemInstance.CanStackWith(item, false) ? Math.Max(0, ItemInstance.StackLimit - Quantity) : 0;
        }
    }

    /// <summary>In the game an interface; Il2CppInterop makes it a class (here, the base of slot holders).</summary>
    public class IItemSlotOwner : UnityEngine.MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    }

    /// <summary>Slots in order each take as much of an item as they have room for.</summary>
    internal static class Slots
    {
        internal static void Fill(IEnumerable<ItemSlot> slots, ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var slot in slots)
            {
                if (left <= 0) return;
                int take = Math.Min(left, slot.GetCapacityForItem(item, false));
                if (take > 0) { slot.InsertItem(item.GetCopy(take)); left -= take; }
            }
        }
    }

    public static class ItemDeserializer
    {
        /// <summary>The item saved by ItemData.GetJson, made again (its kind from DataType, its definition from
        /// the Registry by ID); null when the ID is unknown.</summary>
        public static ItemInstance LoadItem(string itemString)
        {
            var data = JsonSerializer.Deserialize<ItemData>(itemString);
            var definition = Registry.GetItem(data?.ID);
            if (definition == null) return null;
            var type = Type.GetType(data.DataType ?? "") ?? typeof(ItemInstance);
            var item = definition.GetDefaultInstance(data.Quantity);
            if (item.GetType() != type && typeof(ItemInstance).IsAssignableFrom(type))
            {
                item = (ItemInstance)Activator.CreateInstance(type, true);
                item.Definition = definition;
                item.Quantity = data.Quantity;
            }
            if (data.State != null)
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(data.State))
                    Set(item, kv.Key, kv.Value);
            return item;
        }

        private static IEnumerable<MemberInfo> Members(Type type) =>
            type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => (m is FieldInfo f && !f.IsInitOnly) || (m is PropertyInfo p && p.CanWrite && p.CanRead && p.GetIndexParameters().Length == 0))
                .Where(m => m.DeclaringType != typeof(BaseItemInstance) && m.DeclaringType != typeof(ItemInstance)
                            && m.DeclaringType.IsSubclassOf(typeof(ItemInstance)))
                .Where(m => IsSaved(TypeOf(m)))
                .OrderBy(m => m.Name);

        private static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        private static bool IsSaved(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(ItemDefinition).IsAssignableFrom(t);

        private static object Get(object o, MemberInfo m)
        {
            var v = m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
            return v is ItemDefinition d ? d.ID : v;
        }

        private static void Set(ItemInstance item, string name, JsonElement value)
        {
            var m = Members(item.GetType()).FirstOrDefault(x => x.Name == name);
            if (m == null) return;
            var t = TypeOf(m);
            object v = typeof(ItemDefinition).IsAssignableFrom(t)
                ? Registry.GetItem(value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                : value.Deserialize(t);
            if (m is FieldInfo f) f.SetValue(item, v); else ((PropertyInfo)m).SetValue(item, v);
        }

        /// <summary>An item's saved state beyond ID and quantity (its kind's own public fields), as JSON.</summary>
        internal static string State(ItemInstance item) =>
            JsonSerializer.Serialize(Members(item.GetType()).ToDictionary(m => m.Name, m => Get(item, m)));
    }
}

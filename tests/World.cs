// Stand-in game content for the tests: owned properties with shelves and loading docks, products and
// items, as the game would hold them.
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Tests;

public static class World
{
    /// <summary>An owned property (a business when capacity is given) with that many loading docks.</summary>
    public static Property Property(string name, int docks = 1, float? launderCapacity = null)
    {
        var go = new GameObject(name);
        Property p;
        if (launderCapacity is float cap)
        {
            var b = go.AddComponent<Business>();
            b.LaunderCapacity = cap;
            Business.Businesses.Add(b);
            Business.OwnedBusinesses.Add(b);
            p = b;
        }
        else p = go.AddComponent<Property>();
        p.PropertyName = name;
        p.PropertyCode = name.ToLowerInvariant().Replace(" ", "");
        var list = new LoadingDock[docks];
        for (int i = 0; i < docks; i++)
        {
            list[i] = new GameObject("Dock" + i).AddComponent<LoadingDock>();
            list[i].transform.SetParent(p.transform, false);
        }
        p.LoadingDocks = list;
        Il2CppScheduleOne.Property.Property.Properties.Add(p);
        Il2CppScheduleOne.Property.Property.OwnedProperties.Add(p);
        return p;
    }

    /// <summary>A shelf (placed storage) at the property with empty slots.</summary>
    public static StorageEntity Shelf(Property p, int slots = 8)
    {
        var shelf = new GameObject("Shelf").AddComponent<PlaceableStorageEntity>();
        shelf.transform.SetParent(p.transform, false);
        shelf.StorageEntity = shelf.gameObject.AddComponent<StorageEntity>();
        for (int i = 0; i < slots; i++) shelf.StorageEntity.ItemSlots.Add(new ItemSlot());
        p.BuildableItems.Add(shelf);
        return shelf.StorageEntity;
    }

    /// <summary>A product known to the registry.</summary>
    public static ProductDefinition Product(string id, string name, float price = 50f)
    {
        var def = new ProductDefinition { ID = id, Name = name, BasePrice = price, StackLimit = 20, Category = EItemCategory.Product };
        Il2CppScheduleOne.Registry.Instance.Items.Add(def);
        return def;
    }

    /// <summary>An item of the registry's kind by id: loose product, packed product (pack given) or a plain item.</summary>
    public static ItemInstance Item(string id, int quantity, string pack = null)
    {
        var def = Il2CppScheduleOne.Registry.GetItem(id);
        var item = def.GetDefaultInstance(quantity);
        if (pack != null) ((ProductItemInstance)item).SetPackaging((PackagingDefinition)Il2CppScheduleOne.Registry.GetItem(pack));
        return item;
    }

    /// <summary>Puts the item into the first empty slot.</summary>
    public static ItemSlot Put(Il2CppSystem.Collections.Generic.List<ItemSlot> slots, ItemInstance item)
    {
        foreach (var s in slots)
            if (s.ItemInstance == null) { s.SetStoredItem(item); return s; }
        throw new System.InvalidOperationException("no empty slot");
    }
}

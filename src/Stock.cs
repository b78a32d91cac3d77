/*
 * Reads what a property holds by walking its buildables and collecting the non-null items inside
 * each placeable storage entity. Count folds those items into StockLine totals, one line per item
 * id, or per id and packaging id for packaged products, and sorts them by name. LineName builds
 * each line's label from the packaging catalogue, and CountItem adds the lines of one id back
 * together.
 */
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;

namespace ScheduleTweaks;

// What is physically in a property: loose stock in storage, plus bagged products
// (bagged items carry their own PackagingID so two sizes of weed count separately).
internal static class Stock
{
    internal static List<Property> OwnedProperties()
    {
        // Returns an empty list, not null, when the game has no owned-property collection.
        var list = new List<Property>();
        if (Property.OwnedProperties == null) return list;
        var e = Property.OwnedProperties.GetEnumerator();
        while (e.MoveNext())
        {
            var p = e.Current;
            if (p != null) list.Add(p);
        }
        return list;
    }

    internal static Property? FindProperty(string code)
    {
        if (Property.Properties == null) return null;
        var e = Property.Properties.GetEnumerator();
        while (e.MoveNext())
        {
            var p = e.Current;
            if (p != null && p.PropertyCode == code) return p;
        }
        return null;
    }

    internal static IEnumerable<ItemInstance> Items(Property property)
    {
        // Lazy iterator: buildables are read only as the caller enumerates, and non-storage
        // buildables or storage without a StorageEntity add nothing.
        var buildables = property.BuildableItems.GetEnumerator();
        while (buildables.MoveNext())
        {
            var buildable = buildables.Current;
            if (buildable == null) continue;
            var storage = buildable.TryCast<PlaceableStorageEntity>();
            if (storage == null || storage.StorageEntity == null) continue;
            var contents = storage.StorageEntity.GetAllItems().GetEnumerator();
            while (contents.MoveNext())
            {
                var item = contents.Current;
                if (item != null) yield return item;
            }
        }
    }

    internal static List<StockLine> Count(Property property)
    {
        var lines = new Dictionary<string, StockLine>();
        foreach (var item in Items(property))
        {
            var id = item.ID;
            var product = item.TryCast<ProductItemInstance>();
            var pack = product?.PackagingID;
            // Loose products and non-products key by id alone, while an id x in packaging p keys
            // as "x/p", so loose and packed stock of one id become separate lines.
            var key = string.IsNullOrEmpty(pack) ? id : $"{id}/{pack}";
            if (!lines.TryGetValue(key, out var line))
                lines[key] = line = new StockLine
                {
                    Id = id, Key = key, Name = LineName(item, pack),
                    Category = item.Category
                };
            line.Quantity += item.Quantity;
        }
        var list = new List<StockLine>(lines.Values);
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    private static string LineName(ItemInstance item, string pack)
    {
        if (item.Category != EItemCategory.Product)
            return item.Name;
        if (string.IsNullOrEmpty(pack)) return item.Name + " (loose)";
        // An unknown packaging id falls back to the raw id, and either name is lower-cased inside
        // the brackets.
        var type = Packing.Types().Find(p => p.Id == pack);
        return item.Name + " (" + (type?.Name ?? pack).ToLowerInvariant() + ")";
    }

    internal static int CountItem(Property property, string itemId)
    {
        int total = 0;
        // Adds every line with this id, so loose stock and each packaged size count together.
        foreach (var line in Count(property))
            if (line.Id == itemId) total += line.Quantity;
        return total;
    }
}

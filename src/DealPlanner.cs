using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;

namespace ScheduleTweaks;

/// <summary>
/// Pack planner for the whole list of active deals. Every line draws from
/// one shared pool of packed stock, so two lines never count the same
/// packs; per product the plan sums what to bring, what's short and what
/// can't be packed.
/// </summary>
internal static class DealPlanner
{
    /// <summary>
    /// Plans every deal line against one shared pool of usable stock.
    /// Lines come back keyed by deal and item index, since one deal can
    /// carry a product twice.
    /// </summary>
    internal static (Dictionary<(DealInfo, int), LinePlan> lines, List<ProductPlan> prods) Plan(
        List<DealInfo> deals, Dictionary<(string, string), int> have)
    {
        var res = new Dictionary<(DealInfo, int), LinePlan>();
        var bag = new Dictionary<string, ProductPlan>();
        // A copy, so drawing packs down never changes the caller's counts. With no counts at all,
        // the pool stays null and Best is passed null.
        var pool = have != null ? new Dictionary<(string, string), int>(have) : null;
        var types = Packing.Types().Where(Packing.IsEnabled).ToList();

        foreach (var deal in deals)
        for (int i = 0; i < deal.Items.Count; i++)
        {
            var (id, name, qty, _) = deal.Items[i];
            if (!bag.TryGetValue(id, out var f))
            {
                bag[id] = f = new ProductPlan { Id = id, Name = name };
                // Holdings come from the untouched counts and cover every packaging type, enabled
                // or not. Planning only uses enabled types.
                if (have != null)
                    foreach (var pt in Packing.Types())
                        if (have.TryGetValue((id, pt.Id), out int held) && held > 0)
                            f.Have[pt.Id] = (pt, held);
            }
            f.Units += qty;
            // Best sees the pool after earlier lines have drawn from it, so deals earlier in the
            // list get first claim on the stock.
            var line = Best(id, qty, types, pool);
            foreach (var (pt, count) in line.Packs)
            {
                if (pool != null)
                    pool[(id, pt.Id)] = (pool.TryGetValue((id, pt.Id), out int left) ? left : 0) - count;
                f.Bring[pt.Id] = (pt, (f.Bring.TryGetValue(pt.Id, out var b) ? b.Item2 : 0) + count);
            }
            f.Short += line.Short;
            f.Lost += line.Lost;
            // Keyed by item index too, because one deal can list the same product twice.
            res[(deal, i)] = line;
        }
        return (res, bag.Values.ToList());
    }

    /// <summary>The best pack plan for one line, given the packs still left.</summary>
    internal static LinePlan Best(string id, int qty, List<PackType> types, Dictionary<(string, string), int> left)
        => DealMath.BestPacks(id, qty, types, left, Mod.OverpackMax.Value);

    /// <summary>
    /// Packed product on hand, by (product id, packaging id): the player's
    /// hotbar plus every owned property's storage.
    /// </summary>
    internal static Dictionary<(string, string), int> CountPacked()
    {
        var counts = new Dictionary<(string, string), int>();
        void Add(ItemInstance item)
        {
            var prod = item?.TryCast<ProductItemInstance>();
            // Non-product items and product with no packaging are not counted.
            if (prod == null || string.IsNullOrEmpty(prod.PackagingID))
                return;
            var key = (prod.ID, prod.PackagingID);
            // Stacks add up across slots and properties: 3 in the hotbar plus 5 in storage, same
            // product and packaging, give 8.
            counts[key] = (counts.TryGetValue(key, out int n) ? n : 0) + prod.Quantity;
        }
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv != null)
                foreach (var slot in inv.hotbarSlots)
                    if (slot != null)
                        Add(slot.ItemInstance);
            foreach (var p in Stock.OwnedProperties())
                foreach (var item in Stock.Items(p))
                    Add(item);
        }
        catch (Exception e)
        {
            // On a failure, the counts gathered so far are still returned.
            Mod.Warn("Could not count packed product: " + e.Message);
        }
        return counts;
    }

    /// <summary>Human-readable pack list, largest packs first, plus any shortfall.</summary>
    internal static string Describe(IEnumerable<(PackType, int)> packs, int shortUnits, bool shortIsStock)
    {
        // Zero counts are dropped and names are pluralised by adding "s": (2, Jar) gives "2 jars",
        // and (1, Jar) gives "1 jar".
        var parts = packs.Where(p => p.Item2 > 0)
            .OrderByDescending(p => p.Item1.Size)
            .Select(p => $"{p.Item2} {(p.Item2 == 1 ? p.Item1.Name.ToLowerInvariant() : p.Item1.Name.ToLowerInvariant() + "s")}")
            .ToList();
        if (shortUnits > 0)
            parts.Add(shortIsStock ? $"short {shortUnits} units" : $"{shortUnits} can't be packed");
        // An empty list with no shortfall reads "nothing".
        return parts.Count != 0 ? string.Join(", ", parts) : "nothing";
    }
}

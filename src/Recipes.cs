/*
 * Collects every discovered product that has at least one recipe into a RecipeInfo with its name,
 * market value, addictiveness, drug type and effect names, then walks its recipe chain back to a
 * base product. At each step only the first recipe is followed: the product ingredient becomes the
 * next link and the other ingredient is recorded as a mixer with its purchase price. A product
 * whose data throws is logged and left out. The result is sorted by market value, highest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleTweaks
{
    internal static class Recipes
    {
        internal static List<RecipeInfo> All()
        {
            var list = new List<RecipeInfo>();
            if (Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts == null)
                return list;

            foreach (var drug in Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts)
            {
                // Products without recipes are skipped.
                if (drug == null || drug.Recipes == null || drug.Recipes.Count == 0)
                    continue;
                try
                {
                    var info = new RecipeInfo
                    {
                        Name = drug.Name,
                        Value = drug.MarketValue,
                        Addiction = drug.GetAddictiveness(),
                        Type = drug.DrugType.ToString(),
                    };

                    // Effects.
                    if (drug.Properties != null)
                        foreach (var e in drug.Properties)
                            if (e != null)
                                info.Effects.Add(e.Name);

                    // Recipe chain, following the first recipe.
                    var steps = new List<(string, float)>();
                    var seen = new HashSet<string>();
                    var product = drug;
                    // The walk stops at a product with no recipes, which is the base, or at an ID
                    // already visited, so a cycle cannot loop. It also stops after 30 steps.
                    while (product != null && product.Recipes != null && product.Recipes.Count > 0 && seen.Add(product.ID) && steps.Count < 30)
                    {
                        Il2CppScheduleOne.Product.ProductDefinition next = null;
                        Il2CppScheduleOne.ItemFramework.ItemDefinition plain = null;
                        foreach (var ing in product.Recipes[0].Ingredients)
                        {
                            var item = ing?.Item;
                            if (item == null) continue;
                            var p = item.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                            // If a recipe lists several items of one kind, the last one seen is
                            // kept.
                            if (p != null) next = p; else plain = item;
                        }
                        if (plain != null)
                        {
                            // Items that are not StorableItemDefinition count as costing 0.
                            float price = plain.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>()?.BasePurchasePrice ?? 0;
                            steps.Add((plain.Name, price));
                        }
                        // If a recipe has no product ingredient, next stays null and the base is
                        // reported as "?".
                        product = next;
                    }
                    // Steps were gathered from the final product backwards. For example, C = B + X
                    // and B = A + Y gives [X, Y]; reversing gives [Y, X] with base A, in mixing
                    // order.
                    steps.Reverse();
                    info.Steps = steps;
                    info.Base = product != null ? product.Name : "?";
                    info.MixerCost = steps.Sum(s => s.Item2);

                    list.Add(info);
                }
                catch (Exception e)
                {
                    Mod.Warn($"Recipe for {drug.Name} unreadable: {e.Message}");
                }
            }
            return list.OrderByDescending(r => r.Value).ToList();
        }
    }
}

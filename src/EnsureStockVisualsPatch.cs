/*
 * Harmony prefixes that lower the counts passed into the game's storage and packaging-station
 * visual methods before those methods run. Because each count is a ref parameter, the original
 * method sees only the clamped value. The packaging patches need no other state: they compare
 * against the station's own alignment arrays.
 */
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;

namespace ScheduleTweaks
{
    // Caps how many stored items a storage visualizer shows, and keeps a
    // packaging station's visual count within the alignment slots it has.
    [HarmonyPatch(typeof(StorageVisualizer), "EnsureSufficientStoredItems")]
    internal static class EnsureStoredItemsPatch
    {
        /// <summary>
        /// Whatever VisualCap.Clamp returns for this item replaces the requested count.
        /// </summary>
        static void Prefix(StorableItemInstance item, ref int quantityRequirement)
        {
            quantityRequirement = VisualCap.Clamp(item, quantityRequirement);
        }
    }

    /// <summary>
    /// The same clamp as the ensure patch, so creating and trimming visuals work toward one count
    /// for a given item.
    /// </summary>
    [HarmonyPatch(typeof(StorageVisualizer), "DestroyExcessStoredItems")]
    internal static class DestroyExcessStoredItemsPatch
    {
        static void Prefix(StorableItemInstance item, ref int quantityRequirement)
        {
            quantityRequirement = VisualCap.Clamp(item, quantityRequirement);
        }
    }

    /// <summary>
    /// The Type array picks the overload that takes a single int.
    /// </summary>
    [HarmonyPatch(typeof(PackagingStation), "UpdatePackagingVisuals", new System.Type[] { typeof(int) })]
    internal static class PackagingVisualsPatch
    {
        static void Prefix(PackagingStation __instance, ref int quantity)
        {
            var slots = __instance.PackagingAlignments;
            // A null alignment array leaves the count unchanged. Otherwise a request for 20 with
            // 10 slots becomes 10.
            if (slots != null && quantity > slots.Length) quantity = slots.Length;
        }
    }

    [HarmonyPatch(typeof(PackagingStation), "UpdateProductVisuals", new System.Type[] { typeof(int) })]
    internal static class ProductVisualsPatch
    {
        static void Prefix(PackagingStation __instance, ref int quantity)
        {
            var slots = __instance.ProductAlignments;
            if (slots != null && quantity > slots.Length) quantity = slots.Length;
        }
    }
}

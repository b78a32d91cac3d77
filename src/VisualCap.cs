using Il2CppScheduleOne.Storage;

namespace ScheduleTweaks;

/// <summary>
/// How many stored items a storage visualizer shows of one stack: bigger stacks hold more, but the
/// shelf shows no more than a vanilla stack would.
/// </summary>
internal static class VisualCap
{
    /// <summary>
    /// The quantity asked for, at most the item's vanilla stack limit. Items whose limit was never
    /// recorded (stacks not applied yet) are left as asked.
    /// </summary>
    internal static int Clamp(StorableItemInstance item, int quantity)
    {
        int vanilla = Stacks.VanillaLimit(item?.ID);
        return vanilla > 0 ? System.Math.Min(quantity, vanilla) : quantity;
    }
}

/// <summary>
/// End-of-frame pass for storage visuals. VisualCap clamps every request as it is made, so no
/// visual work is left waiting for the end of the frame.
/// </summary>
internal static class VisualBatch
{
    internal static void Flush() { }
}

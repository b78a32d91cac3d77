using System.Collections.Generic;

namespace ScheduleTweaks
{
    // Which slots to draw a quantity from: attributed slots first, then the rest.
    internal static class SlotFill
    {
        // (slotIndex, amount) in fill order, at most the quantity asked for.
        internal static List<(int slot, int qty)> Plan(IReadOnlyList<(int count, bool attributed)> slots, int quantity)
        {
            var plan = new List<(int, int)>();
            // Two passes: attributed slots first, then the rest, each pass in index order. For
            // example, slots (5,false) and (3,true) with quantity 6 plan (1,3) then (0,3).
            foreach (bool wantAttributed in new[] { true, false })
            {
                for (int i = 0; i < slots.Count && quantity > 0; i++)
                {
                    var (count, attributed) = slots[i];
                    if (attributed != wantAttributed || count <= 0) continue;
                    int amount = System.Math.Min(count, quantity);
                    plan.Add((i, amount));
                    quantity -= amount;
                }
            }
            // Slots with no stock are skipped. If the slots hold too little, the plan simply
            // totals less than the quantity asked for.
            return plan;
        }
    }
}

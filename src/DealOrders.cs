namespace ScheduleTweaks;

// One packaging type the buyer will take, with its case size.
internal class PackType
{
    public string Id, Name;
    public int Size;
}

// What a quantity of one product needs: the packs, and what is left over or missing.
internal class ProductPlan
{
    public string Id, Name;
    public int Units, Short, Lost;
    public Dictionary<string, (PackType, int)> Bring = new();
    public Dictionary<string, (PackType, int)> Have = new();
}

// How one quantity is split into cases, and what is short or overpacked.
internal class LinePlan
{
    public List<(PackType, int)> Packs = new();
    public int Short, Lost;
}

internal static class DealMath
{
    // Split one quantity into case sizes, limited to the cases on hand. Prefers the smallest shortfall,
    // then an overpack within the allowance, then the fewest cases, then the least overpack.
    internal static LinePlan BestPacks(string id, int qty, List<PackType> types,
                                       Dictionary<(string, string), int> left, int overpackMax)
    {
        int allow = Math.Max(0, overpackMax);
        var counts = new int[types.Count];
        int[] best = null;
        var bestKey = (int.MaxValue, 0, 0, 0);

        void Try(int i, int rem, int packs)
        {
            // Stopping once covered leaves the later counts at 0.
            if (i == types.Count || rem <= 0)
            {
                int remainder = Math.Max(0, rem), lost = Math.Max(0, -rem);
                var key = (remainder, lost > allow ? 1 : 0, packs, lost);
                if (best == null || key.CompareTo(bestKey) < 0) { best = (int[])counts.Clone(); bestKey = key; }
                return;
            }
            var t = types[i];
            int max = (rem + t.Size - 1) / t.Size;
            // With a stock table, sizes that have no entry get 0 cases. A null table means
            // unlimited.
            if (left != null) max = Math.Min(max, left.TryGetValue((id, t.Id), out int have) ? Math.Max(0, have) : 0);
            // Forcing the last size to its maximum means every leaf covers as much as stock
            // allows.
            int min = (i == types.Count - 1) ? max : 0;       // the last size always has to cover it
            for (int k = max; k >= min; k--) { counts[i] = k; Try(i + 1, rem - k * t.Size, packs + k); }
            counts[i] = 0;
        }

        Try(0, qty, 0);
        var plan = new LinePlan { Short = bestKey.Item1, Lost = bestKey.Item4 };
        // best is never null, because every call reaches at least one leaf.
        for (int i = 0; i < types.Count; i++) if (best[i] > 0) plan.Packs.Add((types[i], best[i]));
        return plan;
    }

    // Which acceptance window to ask for. Keeps the buyer's own pick if it is available, otherwise the one
    // that opens soonest. Windows are start,end in minutes since midnight; end < start wraps midnight.
    internal static int PickWindow(int now, IReadOnlyList<(int, int, bool)> windows, int preferred)
    {
        // The buyer's pick is used only if it is in range and available.
        if (preferred >= 0 && preferred < windows.Count && windows[preferred].Item3) return preferred;
        int best = -1, wait = int.MaxValue;
        for (int i = 0; i < windows.Count; i++)
        {
            var (s, e, _) = windows[i];
            if (!windows[i].Item3) continue;
            bool open = s <= e ? now >= s && now < e : now >= s || now < e;
            // Wraps across midnight. At 1380 (23:00), a window starting at 60 is (60 - 1380 +
            // 1440) % 1440 = 120 minutes away. Returns -1 if no window is available.
            int gap = open ? 0 : (s - now + 1440) % 1440;
            if (gap < wait) { wait = gap; best = i; }
        }
        return best;
    }
}

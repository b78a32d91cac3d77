/*
 * Predicts mixing outcomes by passing effect lists through the game's EffectMixCalculator and
 * pricing the results with ProductManager.CalculateProductValue. Mixers() builds and caches the
 * ingredient pool, Bases() gathers candidate base products, and Simulate scores one given chain.
 * Start bumps a generation counter and launches the Search coroutine, which adds one mixer per
 * round, keeps at most BeamWidth states and yields between frames. A newer Start makes any older
 * coroutine stop at its next yield. Search publishes Results, Running and Progress as shared
 * static state and calls Done after each round and at the end.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;

namespace ScheduleTweaks;

/// <summary>
/// Finds mixing recipes for products in the game. Mixer chains are simulated with the game's own mix calculator,
/// so the predictions match actual results.
///
/// Search is a beam search over mixer sequences, which keeps the strongest partial mixes each round instead of
/// expanding every branch.
/// </summary>
internal static class RecipeFinder
{
    /// <summary>
    /// One mix ingredient: its definition, the first entry of its Properties as the effect it adds,
    /// and its base purchase price, which is 0 when the definition is not a StorableItemDefinition.
    /// </summary>
    internal class Mixer
    {
        public ItemDefinition Def;
        public Effect Effect;
        public float Price;
        public string Name;
    }

    /// <summary>
    /// A search node holding the effect list reached, the mixer names applied in order and the
    /// total mixer cost. Value is filled in after the round that created the node.
    /// </summary>
    private class State
    {
        public List<Effect> Effects;
        public List<string> Steps;
        public float Cost;
        public float Value;
    }

    private static List<Mixer> _mixers;

    internal static List<Mixer> Mixers()
    {
        // The cache is reused only when non-empty, so a failed or empty read, such as one made
        // before ProductManager exists, is retried on the next call.
        if (_mixers != null && _mixers.Count > 0) return _mixers;
        _mixers = new List<Mixer>();
        try
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm?.ValidMixIngredients != null)
                foreach (var def in pm.ValidMixIngredients)
                {
                    if (def == null || def.Properties == null || def.Properties.Count == 0) continue;
                    float price = def.TryCast<StorableItemDefinition>()?.BasePurchasePrice ?? 0f;
                    _mixers.Add(new Mixer { Def = def, Effect = def.Properties[0], Price = price, Name = def.Name });
                }
        }
        catch (Exception ex) { Mod.Warn("Could not read mixers: " + ex.Message); }

        // Name order fixes the order in which Search tries mixers, which decides ties when two
        // mixers reach the same effect set at the same cost.
        _mixers = _mixers.OrderBy(m => m.Name).ToList();
        return _mixers;
    }

    // Collects products that have a drug type and no recipe of their own, each ID only once.
    private struct BaseCollector { public List<ProductDefinition> list; public HashSet<string> seen; }
    /// <summary>
    /// The seen set travels in the shared collector across every source list, so a product found in
    /// several lists is added once, from the first list that has it.
    /// </summary>
    private static void Collect(Il2CppSystem.Collections.Generic.List<ProductDefinition> src, ref BaseCollector bases)
    {
        if (src == null) return;
        foreach (var p in src)
            if (p != null && HasType(p) &&
                (p.Recipes == null || p.Recipes.Count == 0) &&
                bases.seen.Add(p.ID)) bases.list.Add(p);
    }

    // Bases are products that have a drug type and no recipe of their own.
    internal static List<ProductDefinition> Bases()
    {
        var bases = new BaseCollector { list = new List<ProductDefinition>(), seen = new HashSet<string>() };
        var pm = NetworkSingleton<ProductManager>.Instance;
        if (pm != null) { Collect(pm.AllProducts, ref bases); Collect(pm.DefaultKnownProducts, ref bases); }
        Collect(ProductManager.DiscoveredProducts, ref bases);
        try
        {
            // The full item registry is scanned last to catch products missing from the manager's
            // lists; if it throws, what was already collected is kept.
            foreach (var raw in Singleton<Registry>.Instance.GetAllItems())
            {
                var p = raw?.TryCast<ProductDefinition>();
                if (p != null && HasType(p) && (p.Recipes == null || p.Recipes.Count == 0) && bases.seen.Add(p.ID))
                    bases.list.Add(p);
            }
        }
        catch (Exception ex) { Mod.Warn("Could not read products: " + ex.Message); }
        bases.list = bases.list.OrderBy(p => p.DrugType.ToString()).ThenBy(p => p.Name).ToList();
        // Logs the base list only when its count differs from the last call, so repeated calls do
        // not flood the log; new contents with the same count go unlogged.
        if (bases.list.Count != _loggedBases)
        {
            _loggedBases = bases.list.Count;
            Mod.Log("Mix finder bases: " + string.Join(", ", bases.list.Select(p => p.Name)));
        }
        return bases.list;
    }

    // Drug type access is wrapped because some base products have no entry.
    internal static bool HasType(ProductDefinition p)
    {
        try { return p.DrugTypes != null && p.DrugTypes.Count > 0; } catch { return false; }
    }

    private static int _loggedBases;

    /// <summary>
    /// Adds each non-null effect's Addictiveness to the base and clamps to 0..1; base 0.3 with
    /// effects 0.5 and 0.4 sums to 1.2 and returns 1.
    /// </summary>
    internal static float Addiction(float baseAddictiveness, IEnumerable<Effect> effects)
    {
        float sum = baseAddictiveness;
        foreach (var e in effects)
            if (e != null) sum += e.Addictiveness;
        return Math.Clamp(sum, 0f, 1f);
    }

    /// All effect names from the mixer pool plus those on discovered products.
    internal static List<string> AllEffects()
    {
        // The sorted set removes duplicate names and returns them alphabetically.
        var set = new SortedSet<string>();
        foreach (var m in Mixers()) if (m.Effect != null) set.Add(m.Effect.Name);
        if (ProductManager.DiscoveredProducts != null)
            foreach (var p in ProductManager.DiscoveredProducts)
                if (p?.Properties != null)
                    foreach (var e in p.Properties)
                        if (e != null) set.Add(e.Name);
        return set.ToList();
    }

    /// <summary>
    /// Gives an order-independent identity for an effect set by sorting the IDs and joining them
    /// with "|", so [B, A] and [A, B] both give "A|B".
    /// </summary>
    private static string Key(IEnumerable<Effect> effects)
        => string.Join("|", effects.Select(e => e.ID).OrderBy(s => s));

    /// Applies a mixer chain and returns the predicted effect list, product value, cost and addictiveness.
    internal static FoundMix Simulate(ProductDefinition baseProduct, IList<Mixer> chain)
    {
        var effects = baseProduct.Properties != null
            ? baseProduct.Properties.ToArray().Where(e => e != null).ToList()
            : new List<Effect>();

        float cost = 0f, value = 0f;
        foreach (var m in chain)
        {
            // Each step copies the current effects into a fresh Il2Cpp list, the list type the
            // calculator takes.
            var list = new Il2CppSystem.Collections.Generic.List<Effect>();
            foreach (var e in effects) list.Add(e);
            try
            {
                var mixed = EffectMixCalculator.MixProperties(list, m.Effect, baseProduct.DrugType);
                // If the calculator returns null or throws, the effects stay unchanged, but the
                // mixer's price is still added below.
                if (mixed != null) effects = mixed.ToArray().Where(e => e != null).ToList();
            }
            catch { }
            cost += m.Price;
        }

        var final = new Il2CppSystem.Collections.Generic.List<Effect>();
        foreach (var e in effects) final.Add(e);
        // If valuing fails, the base price stands in as the value.
        try { value = ProductManager.CalculateProductValue(baseProduct.BasePrice, final); }
        catch { value = baseProduct.BasePrice; }

        // Known is set when a discovered product of the same drug type has exactly this effect
        // set, compared through Key.
        string key = Key(effects);
        bool known = false;
        if (ProductManager.DiscoveredProducts != null)
            foreach (var p in ProductManager.DiscoveredProducts)
                if (p?.Properties != null && HasType(p) &&
                    p.DrugType == baseProduct.DrugType &&
                    Key(p.Properties.ToArray()) == key) { known = true; break; }

        return new FoundMix
        {
            Steps = chain.Select(m => m.Name).ToList(),
            Effects = effects.Select(e => e.Name).ToList(),
            Value = value,
            Cost = cost,
            Addiction = Addiction(baseProduct.BaseAddictiveness, effects),
            Known = known
        };
    }

    /// Results of the last search; cleared when a search starts.
    internal static List<FoundMix> Results = new List<FoundMix>();

    internal static string ResultFor;

    /// <summary>
    /// A null base is ignored and a null wanted collection means no target effects. sort selects
    /// "Addiction", "Profit" or plain value, and it is lowercased for ResultFor, so it must not be
    /// null.
    /// </summary>
    internal static void Start(ProductDefinition baseProduct, int maxSteps, ICollection<string> wanted, string sort)
    {
        if (baseProduct == null) return;
        var targets = new HashSet<string>(wanted ?? new List<string>());
        // Remember what this search was for.
        ResultFor = baseProduct.Name + (targets.Count > 0 ? " with " + string.Join(" + ", targets.OrderBy(t => t)) : "")
                    + $", up to {maxSteps} steps, by " + sort.ToLowerInvariant();
        // Incrementing before starting makes any still-running search exit at its next yield, so
        // only the latest search publishes final Results.
        int gen = ++_generation;
        MelonLoader.MelonCoroutines.Start(Search(baseProduct, maxSteps, targets, sort, gen));
    }

    internal static bool Running { get; private set; }
    internal static float Progress { get; private set; }
    internal static System.Action Done;

    private static int _generation;

    // Beam search to maximise the chosen sort within the step budget. Each round keeps the best states,
    // and work is spread over frames so the game keeps running.
    const int BeamWidth = 400;

    /// <summary>
    /// Milliseconds of expansion allowed per frame. The clock is checked only after each frontier
    /// state, so one state's full mixer loop can overrun it.
    /// </summary>
    const float FrameBudgetMs = 4;

    private static System.Collections.IEnumerator Search(ProductDefinition baseProduct, int maxSteps,
                                                         HashSet<string> targets, string sort, int gen)
    {
        var pool = Mixers();
        float basePrice = baseProduct.BasePrice;
        float baseAdd = baseProduct.BaseAddictiveness;
        Running = true; Progress = 0; Results = new List<FoundMix>();

        // Effect-set keys of discovered products of the same drug type, used at the end to mark
        // results as Known.
        var known = new HashSet<string>();
        if (ProductManager.DiscoveredProducts != null)
            foreach (var p in ProductManager.DiscoveredProducts)
                if (p?.Properties != null && HasType(p) && p.DrugType == baseProduct.DrugType)
                    known.Add(Key(p.Properties.ToArray()));

        // For Addiction the clamped addictiveness is scaled by 10000 so it dominates, with profit
        // breaking ties: addictiveness 0.5, value 80 and cost 20 give 5060. Any sort other than
        // Addiction or Profit uses value alone.
        float Target(State s) => sort switch
        {
            "Addiction" => Addiction(baseAdd, s.Effects) * 10000 + s.Value - s.Cost,
            "Profit"    => s.Value - s.Cost,
            _           => s.Value,
        };
        // Counts the state's effects whose names are among the targets.
        int Hits(State s) => s.Effects.Count(e => targets.Contains(e.Name));

        var start = new State
        {
            Effects = baseProduct.Properties != null
                ? baseProduct.Properties.ToArray().Where(e => e != null).ToList()
                : new List<Effect>(),
            Steps = new List<string>(),
            Cost = 0f
        };
        // Best state found for each effect set across all rounds. Results are drawn from here
        // rather than from the last frontier, so shorter chains stay eligible.
        var visited = new Dictionary<string, State>();
        var frontier = new List<State> { start };

        for (int step = 1; step <= maxSteps && frontier.Count > 0; step++)
        {
            var next = new Dictionary<string, State>();
            var frameClock = System.Diagnostics.Stopwatch.StartNew();
            int ix = 0;

            foreach (var s in frontier)
            {
                // Built once per frontier state and passed to every mixer call for that state.
                var sCopy = new Il2CppSystem.Collections.Generic.List<Effect>();
                foreach (var e in s.Effects) sCopy.Add(e);
                foreach (var m in pool)
                {
                    if (m.Effect == null) continue;
                    var mixed = (List<Effect>)null;
                    try
                    {
                        var r = EffectMixCalculator.MixProperties(sCopy, m.Effect, baseProduct.DrugType);
                        if (r != null) mixed = r.ToArray().Where(e => e != null).ToList();
                    }
                    catch { }
                    if (mixed == null) continue;
                    string k = Key(mixed);
                    float cost = s.Cost + m.Price;
                    // Within a round, a queued chain to the same effect set is replaced only by a
                    // strictly cheaper one, so the earlier mixer wins ties.
                    if (next.TryGetValue(k, out var queued) && queued.Cost <= cost) continue;
                    // An effect set reached in an earlier round with fewer steps and no higher
                    // cost is not queued again.
                    if (visited.TryGetValue(k, out var v) && v.Steps.Count < step && v.Cost <= cost) continue;
                    next[k] = new State { Effects = mixed, Steps = new List<string>(s.Steps) { m.Name }, Cost = cost };
                }

                ix++;
                if (frameClock.Elapsed.TotalMilliseconds > FrameBudgetMs)
                {
                    // Step 2 of 4 with 100 of 400 frontier states done gives (1 + 0.25) / 4 =
                    // 0.3125.
                    Progress = (step - 1 + (float)ix / frontier.Count) / maxSteps;
                    yield return null;
                    if (gen != _generation) yield break;
                    frameClock.Restart();
                }
            }

            // Re-price with the correct product formula.
            foreach (var kv in next)
            {
                var fl = new Il2CppSystem.Collections.Generic.List<Effect>();
                foreach (var e in kv.Value.Effects) fl.Add(e);
                // A failed valuation scores 0, which ranks the state low under every sort.
                try { kv.Value.Value = ProductManager.CalculateProductValue(basePrice, fl); }
                catch { kv.Value.Value = 0; }
                // visited keeps the cheaper chain for each effect set, and at equal cost the one
                // with fewer steps.
                if (!visited.TryGetValue(kv.Key, out var h) || h.Cost > kv.Value.Cost ||
                    (h.Cost == kv.Value.Cost && h.Steps.Count > kv.Value.Steps.Count))
                    visited[kv.Key] = kv.Value;
            }

            // States with more target effects rank first regardless of score, then by Target; only
            // the top BeamWidth go on to the next round.
            frontier = next.Values
                .OrderByDescending(Hits)
                .ThenByDescending(Target)
                .Take(BeamWidth)
                .ToList();

            Progress = (float)step / maxSteps;
            // Listener exceptions are swallowed so they cannot stop the search.
            try { Done?.Invoke(); } catch { }

            yield return null;
            if (gen != _generation) yield break;
        }

        var states = visited.Values.Where(s => s.Steps.Count > 0);
        // With targets, a state must carry every target effect by name, unlike the beam, which
        // also keeps partial matches.
        if (targets.Count > 0)
            states = states.Where(s => targets.All(t => s.Effects.Any(e => e.Name == t)));
        // Keeps the top 10 by score, breaking ties by fewer steps, then lower cost.
        Results = states.OrderByDescending(Target)
            .ThenBy(s => s.Steps.Count)
            .ThenBy(s => s.Cost)
            .Take(10)
            .Select(s => new FoundMix
            {
                Steps = s.Steps,
                Value = s.Value,
                Cost = s.Cost,
                Addiction = Addiction(baseAdd, s.Effects),
                Effects = s.Effects.Select(e => e.Name).ToList(),
                Known = known.Contains(Key(s.Effects))
            })
            .ToList();

        Running = false;
        Progress = 1;
        try { Done?.Invoke(); } catch { }
    }
}

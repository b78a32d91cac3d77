// Recipes: My mixes (discovered mixes with their chains, filters, sorts and search), the Mix finder's
// search over frames, and the Mix builder, on two base products and four one-effect mixers.
using System.Collections.Generic;
using System.Linq;
using Example;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Product;
using Xunit;

namespace Tests;

/// <summary>
/// Builds a small product catalogue inside Game.Start and checks Empire's Recipes page: My mixes,
/// the Mix finder and the Mix builder. Base registers a base product with its price, addictiveness,
/// drug type and effects. Open adds four mixers with one effect each to ValidMixIngredients, then
/// calls Discover, which creates each mix from its parent's effects, its mixer's effect and a
/// two-ingredient StationRecipe, and appends it to DiscoveredProducts. Products and mixers are kept
/// by display name so a mix can look up an earlier mix as its parent. For that reason Mixes lists
/// every parent before any mix made from it. Names reads the card titles back from the rendered
/// screen so the tests can check order.
/// </summary>
public class RecipesTests
{
    /// <summary>
    /// Holds both base products and mixes, keyed by display name. Discover reads parents from here,
    /// so a parent that is not yet registered throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, ProductDefinition> _products = new();
    /// <summary>
    /// Each mixer holds exactly one effect, at Properties[0].
    /// </summary>
    private readonly Dictionary<string, PropertyItemDefinition> _mixers = new();

    // What the game has discovered, in this order: name, made from, mixer.
    private static readonly (string, string, string)[] Mixes =
    {
        ("Sour Kush", "OG Kush", "Cuke"), ("Donut Kush", "OG Kush", "Donut"), ("Sour Banana", "Sour Kush", "Banana"),
        ("Ice", "Meth", "Paracetamol"), ("Candy", "Meth", "Banana"), ("Banana Kush", "OG Kush", "Banana"),
        ("Sneaky Kush", "OG Kush", "Paracetamol"), ("Sour Donut", "Sour Kush", "Donut"), ("Triple Kush", "Sour Banana", "Donut"),
        ("Blue", "Meth", "Cuke"), ("Rock", "Meth", "Donut"), ("Sneaky Ice", "Ice", "Cuke"),
    };

    /// <summary>
    /// The ID is the lower-cased name. Discover compares effects by ID to avoid listing one twice.
    /// </summary>
    private static Effect Fx(string name, float add, float mult) =>
        new Effect { ID = name.ToLowerInvariant(), Name = name, Addictiveness = add, ValueMultiplier = mult };

    private void Base(Host h, string name, float price, float add, EDrugType type, params Effect[] fx)
    {
        // The ID is the lower-cased name, for example "OG Kush" becomes "og kush". The same
        // definition is kept under its display name.
        var p = _products[name] = World.Product(name.ToLowerInvariant(), name, price);
        p.BaseAddictiveness = add;
        p.DrugTypes.Add(new DrugTypeContainer { DrugType = type });
        foreach (var e in fx) p.Properties.Add(e);
        // Listed in AllProducts so the finder and builder offer it as a base. Meth's 0.4 base
        // addictiveness shows on its button as "Meth (40%)".
        h.Products.AllProducts.Add(p);
    }

    // OG Kush (weed, $35, Calming) and Meth ($70); the mixers; the first `discovered` mixes; the Recipes page.
    private Host Open(int discovered = 0)
    {
        var host = Game.Start(h =>
        {
            Base(h, "OG Kush", 35f, 0.05f, EDrugType.Marijuana, Fx("Calming", 0.1f, 0.1f));
            Base(h, "Meth", 70f, 0.4f, EDrugType.Methamphetamine);
            foreach (var (name, price, fx) in new[] { ("Cuke", 2f, Fx("Energizing", 0.4f, 0.22f)), ("Banana", 2f, Fx("Gingeritis", 0f, 0.2f)),
                         ("Donut", 8f, Fx("Calorie-Dense", 0.1f, 0.28f)), ("Paracetamol", 3f, Fx("Sneaky", 0.3f, 0.24f)) })
            {
                var m = _mixers[name] = new PropertyItemDefinition { ID = name.ToLowerInvariant(), Name = name, BasePurchasePrice = price };
                m.Properties.Add(fx);
                h.Products.ValidMixIngredients.Add(m);
            }
            // Runs inside the start callback so the mixes exist before the page is first built. A
            // test can also call Discover later and click the tab again to refresh.
            Discover(discovered);
        });
        host.OpenApp("Empire");
        host.Click("Recipes");
        return host;
    }

    // Each mix as the game records it: its parent's effects plus the mixer's, and the recipe (parent + mixer).
    private void Discover(int count)
    {
        foreach (var (name, from, mixer) in Mixes.Take(count))
        {
            var parent = _products[from];
            // A mix's ID is its display name, not lower-cased. It copies the parent's price,
            // addictiveness and drug type.
            var p = _products[name] = new ProductDefinition { ID = name, Name = name, BasePrice = parent.BasePrice, BaseAddictiveness = parent.BaseAddictiveness };
            p.DrugTypes.Add(new DrugTypeContainer { DrugType = parent.DrugType });
            var fx = _mixers[mixer].Properties[0];
            foreach (var e in parent.Properties) p.Properties.Add(e);
            // The mixer's effect is added only if the parent lacks it by ID. For example, Sneaky
            // Ice keeps Ice's Sneaky and gains Energizing from Cuke.
            if (!parent.Properties.ToArray().Any(e => e.ID == fx.ID)) p.Properties.Add(fx);
            var r = new StationRecipe();
            // The first ingredient is the parent and the second is the mixer. The chain "OG Kush →
            // 1. Cuke → 2. Banana" is rebuilt by following the parents back to a base.
            r.Ingredients.Add(new StationRecipe.IngredientQuantity { Item = parent });
            r.Ingredients.Add(new StationRecipe.IngredientQuantity { Item = _mixers[mixer] });
            p.Recipes.Add(r);
            ProductManager.DiscoveredProducts.Add(p);
        }
    }

    // The names of the mix cards on screen, top to bottom.
    private static string[] Names(Host h) => h.Render().Split('\n').Where(l => l.EndsWith("/ unit"))
        .Select(l => l.Trim().Split("   ")[0]).ToArray();

    [Fact]
    public void My_mixes_lists_each_mix_with_its_chain_and_numbers_and_filters_by_type_steps_and_search()
    {
        var host = Open();
        Assert.Contains("No mixes yet.", host.Render());

        // The mixes are added after the page has been built, so clicking My mixes again is what
        // brings them in.
        Discover(Mixes.Length);
        host.Click("My mixes");
        var card = host.Render(host.Card("Sour Banana"));
        Assert.Contains("OG Kush  →  1. Cuke  →  2. Banana", card);
        Assert.Contains("$53 / unit", card);
        // Worked numbers: mixers $4 is Cuke $2 plus Banana $2, and profit $49 is $53 minus $4.
        // Addiction 55% is OG Kush 5% plus Calming 10%, Energizing 40% and Gingeritis 0%.
        Assert.Contains("2 steps  ·  mixers $4  ·  profit $49 per unit  ·  addiction 55%  ·  Calming, Energizing, Gingeritis", card);
        // Triple Kush takes three steps and is hidden at first, and one "+" raises the step filter
        // enough to list it.
        Assert.DoesNotContain("Triple Kush", Names(host));

        host.Click("+");
        Assert.Contains("OG Kush  →  1. Cuke  →  2. Banana  →  3. Donut", host.Render(host.Card("Triple Kush")));

        host.Click("Methamphetamine");
        Assert.Equal(new[] { "Sneaky Ice", "Rock", "Ice", "Blue", "Candy" }, Names(host));

        host.Type(host.Fields()[0], "banana");
        // No Meth mix has "banana" in its name, so the search matches the chain's mixers as well
        // and finds Candy (Meth with Banana). The Methamphetamine filter is still on, so Sour
        // Banana stays out.
        Assert.Equal(new[] { "Candy" }, Names(host));
        host.Type(host.Fields()[0], "zzz");
        Assert.Contains("No mixes match these filters.", host.Render());
    }

    [Fact]
    public void My_mixes_sorts_by_value_profit_addiction_steps_cost_and_name()
    {
        var host = Open(discovered: 5);
        // With five mixes discovered, Cheapest follows the mixer cost: Candy and Sour Kush at $2,
        // Ice at $3 (Paracetamol), Sour Banana at $4 and Donut Kush at $8.
        foreach (var (sort, order) in new[]
        {
            ("Best profit", "Ice Candy Sour_Banana Sour_Kush Donut_Kush"),
            ("Most addictive", "Ice Sour_Banana Sour_Kush Candy Donut_Kush"),
            ("Fewest steps", "Ice Candy Donut_Kush Sour_Kush Sour_Banana"),
            ("Cheapest", "Candy Sour_Kush Ice Sour_Banana Donut_Kush"),
            ("Name", "Candy Donut_Kush Ice Sour_Banana Sour_Kush"),
            ("Best value", "Ice Candy Sour_Banana Donut_Kush Sour_Kush"),
        })
        {
            host.Click(sort);
            // Spaces become underscores so each name counts as one token in the joined order
            // string.
            Assert.Equal(order, string.Join(" ", Names(host).Select(n => n.Replace(' ', '_'))));
        }
    }

    [Fact]
    public void Mix_finder_searches_over_frames_for_the_wanted_effects_ranks_marks_known_mixes_and_opens_one_in_the_builder()
    {
        var host = Open(discovered: 5);
        host.Click("Mix finder");
        // Two "−" clicks bring the step limit to 2, which the results header confirms, so the
        // limit starts at 4.
        host.Click("Meth (40%)");
        host.Click("−");
        host.Click("−");
        host.Click("Sneaky");
        host.Click("Best profit");
        // Right after a ranking is chosen, the search is still spread over frames: the screen
        // shows "Searching…" and no results yet.
        Assert.Contains("Searching… ", host.Render());
        Assert.DoesNotContain("Best mixes", host.Render());

        host.Wait(1f);
        var screen = host.Render();
        Assert.DoesNotContain("Searching", screen);
        Assert.Contains("Best mixes: Meth with Sneaky, up to 2 steps, by profit", screen);
        // Worked numbers: the builder shows this chain at $102 per unit, with mixers costing $3
        // plus $2, which gives the $97 profit.
        Assert.Contains("1. Paracetamol  →  2. Cuke", host.Render(host.Card("#1")));
        Assert.Contains("profit $97 per unit", host.Render(host.Card("#1")));
        Assert.Contains("1. Paracetamol  →  2. Banana", host.Render(host.Card("#2")));
        Assert.Contains("1. Paracetamol  →  2. Donut", host.Render(host.Card("#3")));
        // The fourth result is Meth with Paracetamol alone, which is the discovered Ice, so it is
        // marked as already owned.
        Assert.Contains("#4  (you have this one)", screen);
        // Exactly four result lines, each listing Sneaky among its effects.
        Assert.Equal(4, screen.Split('\n').Count(l => l.Contains("mixers $") && l.Contains("Sneaky")));

        host.Click("Open in builder", host.Card("#1"));
        screen = host.Render();
        Assert.Contains("Meth + 2 mixers", screen);
        Assert.Contains("Meth  →  1. Paracetamol  →  2. Cuke", screen);
        Assert.Contains("$102 / unit", screen);
    }

    [Fact]
    public void Mix_finder_ranks_by_value_or_addiction_too()
    {
        var host = Open();
        host.Click("Mix finder");
        host.Click("Meth (40%)");
        // Three "−" clicks leave one step, so each ranking picks a single mixer. Donut's
        // Calorie-Dense has the highest value multiplier (0.28) and Cuke's Energizing the highest
        // addictiveness (0.4).
        for (int i = 0; i < 3; i++) host.Click("−");
        foreach (var (rank, best) in new[] { ("Best value", "1. Donut"), ("Most addictive", "1. Cuke"), ("Best profit", "1. Paracetamol") })
        {
            host.Click(rank);
            host.Wait(1f);
            Assert.Equal(best, host.Render(host.Card("#1")).Split('\n')[1].Trim());
        }
    }

    [Fact]
    public void A_new_search_replaces_a_running_one_and_nothing_found_says_so()
    {
        var host = Open();
        host.Click("Mix finder");
        host.Click("Meth (40%)");
        // The searches for OG Kush and for any Meth mix are still running: none of their results show.
        host.Click("Sneaky");
        // Waits at most 50 frames, so a search that never finishes cannot hang the test.
        for (int i = 0; i < 50 && host.Render().Contains("Searching"); i++) host.Frame();
        var results = host.Render().Split('\n').Where(l => l.Contains("mixers $")).ToList();
        // All eight lines hold Sneaky, so only the last search produced results.
        Assert.Equal(8, results.Count);
        Assert.All(results, l => Assert.Contains("Sneaky", l));

        host.Click("Energizing");
        for (int i = 0; i < 3; i++) host.Click("−");
        host.Wait(1f);
        var screen = host.Render();
        // With no ranking clicked, results are ranked by value. Energizing and Sneaky come from
        // different mixers, so one step cannot reach both and nothing is found.
        Assert.Contains("Best mixes: Meth with Energizing + Sneaky, up to 1 steps, by value", screen);
        Assert.Contains("Nothing found. Try more steps or fewer effects.", screen);
        Assert.DoesNotContain("#1", screen);
    }

    [Fact]
    public void Mix_builder_adds_mixers_up_to_16_undoes_clears_and_shows_the_simulated_mix()
    {
        var host = Open(discovered: 5);
        host.Click("Mix builder");
        host.Click("Meth (40%)");
        host.Click("Paracetamol ($3)");
        // Meth with Paracetamol is the discovered Ice, so the builder marks it as owned.
        Assert.Contains("Meth + 1 mixer  (you have this one)", host.Render());
        host.Click("Banana ($2)");
        var screen = host.Render();
        Assert.Contains("Meth + 2 mixers   $101 / unit", screen);
        Assert.Contains("Meth  →  1. Paracetamol  →  2. Banana", screen);
        // Worked numbers: mixers $5 is $3 plus $2, and profit $96 is $101 minus $5. Addiction 70%
        // is Meth 40% plus Sneaky 30% plus Gingeritis 0%.
        Assert.Contains("mixers $5  ·  profit $96 per unit  ·  addiction 70%", screen);
        Assert.Contains("Effects: Sneaky, Gingeritis", screen);

        host.Click("Undo last");
        Assert.Contains("Meth + 1 mixer  (you have this one)", host.Render());
        host.Click("Clear");
        Assert.Contains("Tap mixers below to add them in order.", host.Render());

        // The 17th click goes past the 16-mixer cap and adds nothing, so the cost is 16 × $2 =
        // $32. Repeating Cuke adds Energizing only once.
        for (int i = 0; i < 17; i++) host.Click("Cuke ($2)");
        screen = host.Render();
        Assert.Contains("Meth + 16 mixers", screen);
        Assert.Contains("mixers $32", screen);
        Assert.Contains("Effects: Energizing", screen);
    }
}

// Best chain recipe, Chain uses all recipes and Craftable frames: the forge and
// replicator patches that Awake applied, called as the game calls them; then the chain planner's rules.
using System;
using System.Collections.Generic;
using System.Linq;
using BasicModPack;
using UnityEngine.UI;
using Xunit;

public class ChainTests
{
    static RecipeProto R(int id, int result, int made, int[] items, int[] counts, int grid = 0) =>
        new RecipeProto { ID = id, name = "Recipe " + id, GridIndex = grid, Items = items, ItemCounts = counts, Results = new[] { result }, ResultCounts = new[] { made } };

    // An ingot (1101) from 1 iron ore (1001, the game's choice), from 3 copper ore (1002) making 2, or
    // from 1 Dark Fog drop (5201); a circuit (1301) from 2 ingots (the game's choice) or from 1 drop
    // making 2; a product (2001) from 1 circuit.
    static readonly RecipeProto IngotOre = R(1, 1101, 1, new[] { 1001 }, new[] { 1 }),
        IngotCopper = R(2, 1101, 2, new[] { 1002 }, new[] { 3 }),
        Circuit = R(3, 1301, 1, new[] { 1101 }, new[] { 2 }),
        CircuitFog = R(4, 1301, 2, new[] { 5201 }, new[] { 1 }),
        Product = R(5, 2001, 1, new[] { 1301 }, new[] { 1 }),
        IngotFog = R(6, 1101, 1, new[] { 5201 }, new[] { 1 });

    static ItemProto Item(int id, string name, EItemType type, RecipeProto handcraft = null)
    {
        var item = World.Item(id, name);
        item.Type = type;
        item.handcraft = handcraft;
        item.handcraftProductCount = handcraft == null ? 0 : 1;
        return item;
    }

    // A game holding the recipes above, all unlocked, with the game's own hand recipes and the carried stock.
    static MechaForge NewGame(int copper, int fog, params RecipeProto[] recipes)
    {
        LDB.recipes = new ProtoSet<RecipeProto>(recipes);
        World.NewGame(Item(1001, "Iron ore", EItemType.Resource), Item(1002, "Copper ore", EItemType.Resource),
            Item(5201, "Dark Fog drop", EItemType.DarkFog), Item(1101, "Iron ingot", EItemType.Material, IngotOre),
            Item(1301, "Circuit", EItemType.Component, Circuit), Item(2001, "Product", EItemType.Product, Product));
        foreach (var r in recipes) World.Data.history.recipeUnlocked.Add(r.ID);
        if (copper > 0) World.Player.package.AddItem(1002, copper, 0, out _);
        if (fog > 0) World.Player.package.AddItem(5201, fog, 0, out _);
        return World.Player.mecha.forge;
    }

    static string Queue(MechaForge forge) => string.Join(" ", forge.tasks.Select(t => t.recipeId + "x" + t.count + ">" + t.parentTaskIndex));

    [Fact]
    public void BestChainRecipeSwapsInputsRaisesAnswersQueuesTheChainAndIsUndoneWhenOff()
    {
        var forge = NewGame(10, 10, IngotOre, IngotCopper, Circuit, Product);
        var ingot = LDB.items.Select(1101);
        var enabled = World.Feature("Best chain recipe").Enabled;
        int errors = World.Errors.Count();
        try
        {
            // 10 copper make 6 ingots, so 3 circuits; the native forge sees no ingot at all.
            Assert.Equal(3, forge.PredictTaskCount(3, 10, false));
            Assert.Same(IngotCopper, ingot.handcraft);
            Assert.Equal(2, ingot.handcraftProductCount);
            Assert.True(forge.TryAddTask(3, 3, true));
            Assert.Empty(forge.bottleneckItems);
            Assert.False(forge.TryAddTask(3, 4, false));
            // 6 copper and 6 drops gone, two equal counts before and after: 4 copper make one circuit.
            World.Player.package.TakeItem(1002, 6, out _);
            World.Player.package.TakeItem(5201, 6, out _);
            for (int i = 0; i < 12; i++) Host.Frame();
            Assert.Equal(1, forge.PredictTaskCount(3, 10, false));
            World.Player.package.AddItem(1002, 6, 0, out _);
            var test = new StorageComponent(4);
            test.AddItem(1002, 4, 0, out _);
            Assert.True(forge.TryTaskWithTestPackage(3, 1, test));
            Assert.False(forge.TryTaskWithTestPackage(3, 2, test));

            // Two circuits need 4 ingots: 2 crafts of copper ingots, queued before their parent.
            var root = forge.AddTask(3, 2);
            Assert.Equal("2x2>1 3x2>-1", Queue(forge));
            Assert.Same(forge.tasks[1], root);
            Assert.Equal(4, World.Player.package.GetItemCount(1002));
            Assert.Equal(new[] { 6, 0 }, forge.tasks[0].served.Concat(forge.tasks[1].served));

            enabled.Value = false;
            Host.Frame();
            Assert.Same(IngotOre, ingot.handcraft);
            Assert.Equal(1, ingot.handcraftProductCount);
            Assert.Null(forge.AddTask(3, 1));
            Assert.Equal(errors, World.Errors.Count());
        }
        finally
        {
            enabled.Value = true;
        }
    }

    // OFF drops the circuit's Dark Fog recipe; the ingot is basic, so its Dark Fog recipe stays.
    [Theory]
    [InlineData(true, 6, 4, 1)]
    [InlineData(false, 1, 3, 6)]
    public void ChainUsesAllRecipesOffDropsDarkFogRecipesOfItemsThatAreNotBasic(bool all, int products, int circuitRecipe, int ingotRecipe)
    {
        var forge = NewGame(0, 3, IngotOre, IngotCopper, Circuit, CircuitFog, Product, IngotFog);
        var include = World.Feature("Chain uses all recipes").Enabled;
        try
        {
            include.Value = all;
            Assert.Equal(products, forge.PredictTaskCount(5, 10, false));
            Assert.Equal(circuitRecipe, LDB.items.Select(1301).handcraft.ID);
            Assert.Equal(ingotRecipe, LDB.items.Select(1101).handcraft.ID);
        }
        finally
        {
            include.Value = true;
        }
    }

    [Fact]
    public void CraftableFramesMarkCraftableCellsAndTabsFollowTheQueueAndHideWhenOff()
    {
        // 30 recipes on tab 1 (cells 0 to 29) each from 1 ore; on tab 2 one from an ingot made of
        // ore, on tab 3 one from 2 ingots. One ore is carried.
        var recipes = Enumerable.Range(0, 30).Select(i => R(10 + i, 3000 + i, 1, new[] { 1001 }, new[] { 1 }, 1101 + i / 14 * 100 + i % 14))
            .Concat(new[] { IngotOre, R(40, 4000, 1, new[] { 1101 }, new[] { 1 }, 2101), R(41, 4001, 1, new[] { 1101 }, new[] { 2 }, 3101) }).ToArray();
        var forge = NewGame(0, 0, recipes);
        World.Player.package.AddItem(1001, 1, 0, out _);
        GameMain.iconSet = new IconSet { recipeIconIndex = Enumerable.Range(100, 50).Select(i => (uint)i).ToArray() };
        var rep = Host.UI.replicator;
        var enabled = World.Feature("Craftable frames").Enabled;
        IEnumerable<int> Framed() => rep.recipeGroup.GetComponentsInChildren<Image>(true).Where(i => i.name == "BUG craftable frame")
            .Select((f, cell) => f.gameObject.activeSelf ? cell : -1).Where(cell => cell >= 0);
        IEnumerable<string> Dotted() => rep.GetComponentsInChildren<Image>(true).Where(i => i.name == "BUG craftable tab mark" && i.gameObject.activeSelf)
            .Select(i => i.transform.parent.name == "button" ? i.transform.parent.parent.name : i.transform.parent.name).OrderBy(n => n);
        try
        {
            rep.gameObject.SetActive(true);
            Host.Frame();
            Host.Frame();
            Assert.Equal(Enumerable.Range(0, 30), Framed());
            Assert.Equal(new[] { "type-btn-1", "type-btn-2" }, Dotted());

            // A queue change lifts the per-frame limit: one frame updates every cell.
            forge.AddTask(10, 1);
            Host.Frame();
            Assert.Empty(Framed());
            Assert.Empty(Dotted());
            forge.CancelTask(0);
            Host.Frame();
            Assert.Equal(Enumerable.Range(0, 30), Framed());

            enabled.Value = false;
            Host.Frame();
            Assert.Empty(Framed());
            Assert.Empty(Dotted());
        }
        finally
        {
            enabled.Value = true;
            rep.gameObject.SetActive(false);
        }
    }

    // The planner, on plain stock: X (10) from a (20) or from b (21); Y (11) from X; the top (30)
    // takes 10 X.
    static readonly RecipeProto XFromA = R(51, 10, 1, new[] { 20 }, new[] { 1 }), XFromB = R(52, 10, 1, new[] { 21 }, new[] { 1 }),
        XFromY = R(53, 10, 1, new[] { 11 }, new[] { 1 }), YFromX = R(54, 11, 1, new[] { 10 }, new[] { 1 }),
        XFromTop = R(55, 10, 1, new[] { 30 }, new[] { 1 }), Top = R(50, 30, 1, new[] { 10 }, new[] { 10 });

    static Func<int, List<RecipeProto>> Makers(params RecipeProto[] recipes) =>
        id => recipes.Where(r => r.Results[0] == id).ToList();

    static Dictionary<int, long> Stock(params long[] idCount)
    {
        var stock = new Dictionary<int, long>();
        for (int i = 0; i < idCount.Length; i += 2) stock[(int)idCount[i]] = idCount[i + 1];
        return stock;
    }

    static readonly Func<int, bool> All = id => true;

    [Fact]
    public void CanPlanLeavesTheStockAsItWasAndRefusesWhatCannotBePlanned()
    {
        var stock = Stock(20, 12, 10, 3);
        Assert.True(ChainPlanner.CanPlan(Top, 1, stock, All, Makers(XFromA), id => null));
        Assert.Equal(Stock(20, 12, 10, 3), stock);
        Assert.False(ChainPlanner.CanPlan(Top, 2, stock, All, Makers(XFromA), id => null));
        Assert.False(ChainPlanner.CanPlan(Top, 0, stock, All, Makers(XFromA), id => null));
        Assert.False(ChainPlanner.CanPlan(R(56, 30, 1, new[] { 10 }, new[] { 0 }), 1, stock, All, Makers(XFromA), id => null));
        Assert.False(ChainPlanner.CanPlan(Top, 1, stock, id => id != XFromA.ID, Makers(XFromA), id => null));
        // The fallback (the game's own hand recipe) is used when no candidate is offered.
        Assert.True(ChainPlanner.CanPlan(Top, 1, stock, All, id => null, id => id == 10 ? XFromA : null));
        // A route that eats the top's own product is never taken.
        Assert.False(ChainPlanner.CanPlan(Top, 1, Stock(30, 50), All, Makers(XFromTop), id => null));
    }

    [Theory]
    [InlineData(100, 47, 1000, 5)]  // 3 X carried and 47 made from a: 50 X, 5 batches of 10
    [InlineData(4, 47, 1000, 4)]    // up to the cap
    [InlineData(100, 6, 1000, 0)]   // 9 X: not one batch
    [InlineData(100, 80, 5, 2)]     // two nodes a trial: the shared budget ends after 2 batches, the last count confirmed
    public void MaxBatchesFindsTheLargestCountWithinCapAndBudget(int cap, int a, int totalBudget, int expected)
    {
        Assert.Equal(expected, ChainPlanner.PlanMaxBatches(Top, cap, Stock(10, 3, 20, a), All, Makers(XFromA), id => null, 640, totalBudget));
    }

    [Fact]
    public void ARecipeCycleEndsAndCountsEachCarriedUnitOnce()
    {
        var cycle = Makers(XFromY, YFromX);
        Assert.False(ChainPlanner.CanPlan(Top, 1, Stock(), All, cycle, id => null));
        Assert.True(ChainPlanner.CanPlan(Top, 1, Stock(11, 10), All, cycle, id => null));
        Assert.Equal(3, ChainPlanner.PlanMaxBatches(Top, 100, Stock(10, 5, 11, 25), All, cycle, id => null));
        // Scoring: a route through an item on the path scores 0; otherwise batches times made.
        Assert.Equal(new long[] { 0, 6 }, ChainRecipes.Scores(new List<RecipeProto> { XFromY, R(57, 10, 2, new[] { 20 }, new[] { 2 }) }, 10, new[] { 11 }, id => id == 20 ? 7 : 9, id => new List<RecipeProto>()));
        Assert.Equal(2, ChainRecipes.Best(new long[] { 5, 8, 8 }, 2));
        Assert.Equal(1, ChainRecipes.Best(new long[] { 5, 8, 8 }, 0));
    }

    [Fact]
    public void AShortageSplitsOverTwoRecipesAndIsQueuedChildrenFirst()
    {
        var makers = Makers(XFromA, XFromB);
        Assert.False(ChainPlanner.CanPlan(Top, 2, Stock(20, 6, 21, 4), All, makers, id => null));
        var plan = ChainPlanner.BuildPlan(Top, 1, Stock(20, 6, 21, 4), All, makers, id => null);
        Assert.Equal(new[] { "51x6", "52x4" }, plan.Children.Select(c => c.Recipe.ID + "x" + c.Count));

        var recipes = LDB.recipes;
        LDB.recipes = new ProtoSet<RecipeProto>(Top, XFromA, XFromB);
        try
        {
            var tasks = new List<ForgeTask> { new ForgeTask(52, 1) };
            var taken = new List<string>();
            var refunded = new List<string>();
            var top = ChainPlanner.EmitToQueue(tasks, new Dictionary<int, long>(), plan, (id, n) => new ForgeTask(id, n),
                (id, n) => { taken.Add(id + ":" + n); return n; }, (id, n) => refunded.Add(id + ":" + n));
            Assert.Equal("52x1>-1 51x6>3 52x4>3 50x1>-1", string.Join(" ", tasks.Select(t => t.recipeId + "x" + t.count + ">" + t.parentTaskIndex)));
            Assert.Same(tasks[3], top);
            Assert.Equal(new[] { "20:6", "21:4" }, taken);
            Assert.Empty(refunded);

            // The player gives less than planned: nothing stays queued and every take goes back.
            taken.Clear();
            Assert.Null(ChainPlanner.EmitToQueue(tasks, new Dictionary<int, long>(), plan, (id, n) => new ForgeTask(id, n),
                (id, n) => { taken.Add(id + ":" + n); return id == 21 ? n - 1 : n; }, (id, n) => refunded.Add(id + ":" + n)));
            Assert.Equal(4, tasks.Count);
            Assert.Equal(new[] { "20:6", "21:3" }, refunded);

            // A root with nothing to craft first joins a queue tail of its recipe.
            var direct = ChainPlanner.BuildPlan(Top, 1, Stock(10, 10), All, makers, id => null);
            Assert.Same(tasks[3], ChainPlanner.EmitToQueue(tasks, new Dictionary<int, long>(), direct, (id, n) => new ForgeTask(id, n), (id, n) => n, null));
            Assert.Equal(2, tasks[3].count);
        }
        finally
        {
            LDB.recipes = recipes;
        }
    }

    [Fact]
    public void TheNodeBudgetBoundsTheSearch()
    {
        // A chain five crafts deep under the top: six nodes.
        var chain = Enumerable.Range(0, 5).Select(i => R(60 + i, 100 + i, 1, new[] { 101 + i }, new[] { 1 })).ToArray();
        var top = R(59, 99, 1, new[] { 100 }, new[] { 1 });
        Assert.False(ChainPlanner.CanPlan(top, 1, Stock(105, 1), All, Makers(chain), id => null, 5));
        Assert.True(ChainPlanner.CanPlan(top, 1, Stock(105, 1), All, Makers(chain), id => null, 6));
        Assert.Null(ChainPlanner.BuildPlan(top, 1, Stock(105, 1), All, Makers(chain), id => null, 5));
    }
}

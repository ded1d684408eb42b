// Pump side outputs and the session reset and unload, through the loaded plug-in.
using System.Linq;
using System.Reflection;
using BasicModPack;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PumpAndSessionTests
{
    static int Pump(PlanetFactory f, int model = 808, int period = 10000)
    {
        int e = f.AddEntityData(new EntityData { protoId = 2306, modelIndex = model });
        f.factorySystem.NewMinerComponent(e, EMinerType.Water, 1000, period);
        return e;
    }

    static int Belt(PlanetFactory f)
    {
        var t = f.cargoTraffic;
        var b = t.beltPool[t.beltCursor] = new BeltComponent { id = t.beltCursor++ };
        return b.entityId = f.AddEntityData(new EntityData { protoId = 2001, beltId = b.id });
    }

    // As the game joins a belt to a building's port: the connection, then the insert target.
    static void Connect(PlanetFactory f, int pump, int slot, int belt)
    {
        f.WriteObjectConn(pump, slot, true, belt, 1);
        f.ApplyInsertTarget(pump, belt, slot, 0);
    }

    static ref MinerComponent Miner(PlanetFactory f, int entity) => ref f.factorySystem.minerPool[f.entityPool[entity].minerId];

    // Runs game frames and returns how many items each belt holds.
    static int[] Feed(int frames, params int[] belts)
    {
        for (int i = 0; i < frames; i++) Host.Frame();
        var f = World.Factory;
        return belts.Select(b => f.cargoTraffic.beltPool[f.entityPool[b].beltId].count).ToArray();
    }

    // The large water pump (808) with the given ports, and model 119 with three, the first at the origin.
    static PrefabDesc Models(EMinerType type, int ports, float offset)
    {
        Pose At(float x) => new Pose(new Vector3(x, 0f, 1f));
        var pump = new PrefabDesc { minerType = type, portPoses = Enumerable.Range(0, ports).Select(i => At(i == 0 ? offset : 5f + i)).ToArray() };
        var source = new PrefabDesc { portPoses = new[] { At(0f), At(1f), At(2f) } };
        LDB.models = new ProtoSet<ModelProto>(new ModelProto { ID = 808, prefabDesc = pump }, new ModelProto { ID = 119, prefabDesc = source });
        // The copy is made once per run; a test laying out the models starts from before it.
        typeof(PumpOutputs).GetField("portsRestored", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        return pump;
    }

    [Fact]
    public void ALoadedPumpGetsSidePortsAndFeedsItsBeltsInTurn()
    {
        try
        {
            var desc = Models(EMinerType.Water, 2, 0f);
            var data = World.NewGame();
            var f = World.Factory;
            int pump = Pump(f), main = Belt(f), b1 = Belt(f), b2 = Belt(f);
            f.WriteObjectConn(pump, 0, true, main, 1);
            f.WriteObjectConn(pump, 1, true, b1, 1);
            f.WriteObjectConn(pump, 2, true, b2, 1);
            Miner(f, pump).insertTarget = b2;
            // The save with this pump is loaded: Begin gives the model its ports and reads the belts back.
            Host.StartGame(data);
            Assert.Equal(new[] { 0f, 1f, 2f }, desc.portPoses.Select(p => p.position.x));
            Assert.Equal(main, Miner(f, pump).insertTarget);
            Assert.Equal(new[] { 2, 2, 2 }, Feed(6, main, b1, b2));
        }
        finally { LDB.models = new ProtoSet<ModelProto>(); }
    }

    [Theory]
    [InlineData(EMinerType.Water, 2, 0f, true, false)]
    [InlineData(EMinerType.Water, 2, 0.02f, false, false)]
    [InlineData(EMinerType.Water, 3, 0f, false, false)]
    [InlineData(EMinerType.Water, 0, 0f, false, false)]
    [InlineData(EMinerType.Vein, 2, 0f, false, true)]
    public void PortsAreCopiedOnceOntoAWaterPumpWithFewerPortsAndTheSameFirstPort(EMinerType type, int ports, float offset, bool copied, bool later)
    {
        try
        {
            var desc = Models(type, ports, offset);
            var before = desc.portPoses;
            var source = LDB.models.Select(119).prefabDesc.portPoses;
            int lines = UnityEngine.Debug.Lines.Count;
            World.NewGame();
            Assert.Equal(copied ? source : before, desc.portPoses);
            Assert.NotSame(source, desc.portPoses);
            Assert.Equal(offset == 0.02f, UnityEngine.Debug.Lines.Skip(lines).Any(l => l.Contains("left as it is")));
            // A later game start copies only when this one stopped before the checks.
            desc = LDB.models.Select(808).prefabDesc;
            desc.minerType = EMinerType.Water;
            desc.portPoses = new[] { source[0] };
            World.NewGame();
            Assert.Equal(later ? 3 : 1, desc.portPoses.Length);
        }
        finally { LDB.models = new ProtoSet<ModelProto>(); }
    }

    [Fact]
    public void OnlyBeltsOnAPumpsSidePortsAreRecordedUntilDisconnectedOrThePumpIsRemoved()
    {
        World.NewGame();
        var f = World.Factory;
        int pump = Pump(f), main = Belt(f), b1 = Belt(f), b2 = Belt(f);
        int miner = f.entityPool[pump].minerId;
        Connect(f, pump, 0, main);
        Connect(f, pump, 1, b1);
        f.WriteObjectConn(pump, 2, true, b2, 1);
        f.factorySystem.SetMinerInsertTarget(miner, b2);
        Assert.Equal(main, Miner(f, pump).insertTarget);
        Assert.Equal(new[] { 1, 1, 1 }, Feed(3, main, b1, b2));
        // A belt taken off slot 1 drops out; the turns go to the main belt and slot 2.
        f.ApplyEntityDisconnection(pump, b1, 1, 1);
        Assert.Equal(new[] { 2, 1, 3 }, Feed(3, main, b1, b2));
        // A side slot set to no target is cleared: all to the main belt.
        f.ApplyInsertTarget(pump, 0, 2, 0);
        Assert.Equal(new[] { 5, 1, 3 }, Feed(3, main, b1, b2));
        Assert.Equal(main, Miner(f, pump).insertTarget);
        // Another building's slot 1 is its insert target, as the game sets it.
        int other = Pump(f, 119), b3 = Belt(f);
        Connect(f, other, 1, b3);
        Assert.Equal(b3, Miner(f, other).insertTarget);
        // A removed pump's side belt is not fed by the next pump given its miner id.
        Connect(f, pump, 2, b2);
        f.factorySystem.RemoveMinerComponent(miner);
        int next = Pump(f), main2 = Belt(f);
        Assert.Equal(miner, f.entityPool[next].minerId);
        Connect(f, next, 0, main2);
        Assert.Equal(new[] { 3, 3 }, Feed(3, main2, b2));
    }

    [Fact]
    public void BeginReadsBackOnlyOutputBeltsOnAPumpsSidePorts()
    {
        var data = World.NewGame();
        var f = World.Factory;
        int pump = Pump(f), b1 = Belt(f), into = Belt(f);
        f.WriteObjectConn(pump, 1, true, b1, 1);
        f.WriteObjectConn(pump, 2, false, into, 0);
        Miner(f, pump).insertTarget = b1;
        int other = Pump(f, 119), main = Belt(f), side = Belt(f);
        f.WriteObjectConn(other, 0, true, main, 1);
        f.WriteObjectConn(other, 1, true, side, 1);
        Miner(f, other).insertTarget = side;
        Host.StartGame(data);
        // No main belt: the pump's insert target is dropped and its side belt takes every turn.
        Assert.Equal(0, Miner(f, pump).insertTarget);
        Assert.Equal(side, Miner(f, other).insertTarget);
        Assert.Equal(new[] { 3, 0, 0, 3 }, Feed(3, b1, into, main, side));
    }

    [Fact]
    public void TheTurnPassesOverEmptySlotsAndFullBelts()
    {
        World.NewGame();
        var f = World.Factory;
        int pump = Pump(f), main = Belt(f), b2 = Belt(f);
        Connect(f, pump, 0, main);
        Connect(f, pump, 2, b2);
        // Slot 1 is empty: the turns go main, b2, b2.
        Assert.Equal(new[] { 1, 2 }, Feed(3, main, b2));
        // A full belt refuses; its share goes on to the next belt in the same update.
        f.cargoTraffic.beltPool[f.entityPool[main].beltId].count = 8;
        Assert.Equal(new[] { 8, 5 }, Feed(3, main, b2));
        // With every belt full the output waits in the pump.
        f.cargoTraffic.beltPool[f.entityPool[b2].beltId].count = 8;
        Assert.Equal(new[] { 8, 8 }, Feed(2, main, b2));
        Assert.Equal(2, Miner(f, pump).productCount);
    }

    [Theory]
    [InlineData(20000, 1)]
    [InlineData(10000, 2)]
    [InlineData(1000, 4)]
    public void EachBeltTakesAtMostTheCapPerUpdate(int period, int cap)
    {
        World.NewGame();
        var f = World.Factory;
        int pump = Pump(f, period: period), main = Belt(f), b1 = Belt(f), b2 = Belt(f);
        Connect(f, pump, 0, main);
        Connect(f, pump, 1, b1);
        Connect(f, pump, 2, b2);
        Miner(f, pump).productCount = 30;
        Assert.Equal(new[] { cap, cap, cap }, Feed(1, main, b1, b2));
        Assert.Equal(30 + 10000 / period - 3 * cap, Miner(f, pump).productCount);
    }

    // A game where the best chain recipe has swapped B's own recipe (from C) for the one from D, carried.
    static ItemProto Swapped(out RecipeProto own)
    {
        var a = World.Item(1, "A");
        var b = World.Item(2, "B");
        RecipeProto R(int id, int item, int result) => new RecipeProto { ID = id, name = "r" + id, Items = new[] { item }, ItemCounts = new[] { 1 }, Results = new[] { result }, ResultCounts = new[] { 1 } };
        own = b.handcraft = R(11, 3, 2);
        var better = R(12, 4, 2);
        a.handcraft = R(13, 2, 1);
        a.handcraftProductCount = b.handcraftProductCount = 1;
        LDB.recipes = new ProtoSet<RecipeProto>(own, better, a.handcraft);
        World.NewGame(a, b, World.Item(3, "C"), World.Item(4, "D"));
        World.Data.history.recipeUnlocked.UnionWith(new[] { 11, 12, 13 });
        World.Player.package.AddItem(4, 10, 0, out _);
        World.Player.mecha.forge.PredictTaskCount(13, 99, false);
        Assert.Same(better, b.handcraft);
        return b;
    }

    // Half the power needed on the planet, for a second of frames (the warning looks once a second).
    static void LowPower()
    {
        var power = World.Factory.powerSystem;
        power.netPool[1] = new PowerNetwork { id = 1, energyRequired = 100, consumerRatio = 0.5 };
        power.netCursor = 2;
        Feed(61);
    }

    [Theory]
    [InlineData("no player")]
    [InlineData("another save")]
    public void LeavingOrLoadingAnotherGamePutsRecipesBackAndResetsTheAlerts(string how)
    {
        try
        {
            var b = Swapped(out var own);
            LowPower();
            int tips = UIRealtimeTip.Tips.Count;
            Assert.StartsWith("Low power", UIRealtimeTip.Tips.Last());
            var player = World.Player;
            if (how == "another save") World.NewGame(LDB.items.dataArray);
            else
            {
                World.Data.mainPlayer = null;
                Host.Frame();
                Assert.Same(own, b.handcraft);
                World.Data.mainPlayer = player;
            }
            Assert.Same(own, b.handcraft);
            LowPower();
            Assert.Equal(tips + 1, UIRealtimeTip.Tips.Count);
        }
        finally { LDB.recipes = new ProtoSet<RecipeProto>(); }
    }

    [Fact]
    public void UnloadingRemovesEveryPatchPutsRecipesBackAndKeepsThePanelPlace()
    {
        var b = Swapped(out var own);
        World.OpenPanel();
        string old = World.Field<ConfigEntry<string>>("panelPosition").Value;
        ((RectTransform)World.Panel.transform).anchoredPosition = new Vector2(300f, -200f);
        var patched = Harmony.GetAllPatchedMethods().ToList();
        int lines = UnityEngine.Debug.Lines.Count;
        Assert.Contains(typeof(GameMain).GetMethod("Begin"), patched);
        try
        {
            Object.Destroy(World.Plugin.gameObject);
            Assert.All(patched, m => Assert.Empty(Harmony.GetPatchInfo(m).Owners));
            Assert.Same(own, b.handcraft);
            // The game's own ways: slot 1's belt becomes the pump's insert target, and Begin copies no ports.
            var f = World.Factory;
            int pump = Pump(f), side = Belt(f);
            Connect(f, pump, 1, side);
            Assert.Equal(side, Miner(f, pump).insertTarget);
            var desc = Models(EMinerType.Water, 2, 0f);
            Host.StartGame(World.Data);
            Assert.Equal(2, desc.portPoses.Length);
        }
        finally
        {
            LDB.models = new ProtoSet<ModelProto>();
            LDB.recipes = new ProtoSet<RecipeProto>();
            Plugin.Features.Clear();
            World.Plugin = Host.LoadPlugin<Plugin>();
        }
        var place = World.Field<ConfigEntry<string>>("panelPosition");
        Assert.Equal("300,-200", place.Value);
        place.Value = old;
        Assert.DoesNotContain(UnityEngine.Debug.Lines.Skip(lines), l => l.StartsWith("[Error"));
    }
}

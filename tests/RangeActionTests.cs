// The one-time actions in range (Upgrade, Fill stations, Fuel generators, Clear ruins, Storage
// limit), each run from its panel row on a planet set up here, then the rules they rest on.
using System;
using BasicModPack;
using UnityEngine;
using Xunit;

public class RangeActionTests
{
    /// <summary>
    /// Near lies 50 units from the origin and counts as in range; Far lies 100 away and does not.
    /// The storage test puts the edge of the range between 80 and 80.5.
    /// </summary>
    static readonly Vector3 Near = new Vector3(0f, 0f, 50f), Far = new Vector3(100f, 0f, 0f);

    // A new game with the panel already open, so no frame runs between the set-up and Apply.
    static PlanetFactory NewGame(params ItemProto[] items)
    {
        World.NewGame(items);
        World.OpenPanel();
        return World.Factory;
    }

    static int Carried(int item) => World.Player.package.GetItemCount(item);
    static void Carry(int item, int count) => World.Player.package.AddItem(item, count, 0, out _);

    /// <summary>
    /// Upgrades lists the whole family, the tier itself included, and Grade ranks the tiers within
    /// it. An entity is only raised to a tier that is both unlocked and carried.
    /// </summary>
    static ItemProto Tier(int id, int grade, params int[] upgrades) =>
        new ItemProto { ID = id, name = "T" + id, Grade = grade, Upgrades = upgrades, canUpgrade = true };

    /// <summary>
    /// The entity only counts as a belt or a sorter once beltId or inserterId is non-zero. An
    /// entity made with World.Entity alone keeps neither and is left alone by Upgrade.
    /// </summary>
    static int Belt(int protoId, Vector3 pos, bool sorter = false)
    {
        int e = World.Entity(protoId, pos);
        if (sorter) World.Factory.entityPool[e].inserterId = 1; else World.Factory.entityPool[e].beltId = 1;
        return e;
    }

    /// <summary>
    /// Every station here is entity 2103. A stellar one takes drones, vessels and warpers, while a
    /// planetary one took only drones. A collector station is given nothing.
    /// </summary>
    static StationComponent Station(Vector3 pos, bool stellar, bool collector = false) =>
        World.Factory.transport.NewStationComponent(World.Entity(2103, pos), new PrefabDesc { isStellarStation = stellar, isCollectStation = collector });

    /// <summary>
    /// Returns the pool index, not the entity id; later checks read genPool through it. fuelMask
    /// selects the fuelNeeds row that lists the fuels the generator takes. baseRuinId links a ruin
    /// to the generator.
    /// </summary>
    static int Generator(Vector3 pos, short mask, int fuel = 0, short count = 0, bool wind = false, bool geothermal = false, int baseRuin = 0)
    {
        var p = World.Factory.powerSystem;
        int id = p.genCursor++;
        p.genPool[id] = new PowerGeneratorComponent { id = id, entityId = World.Entity(2201, pos), fuelMask = mask, fuelId = fuel, fuelCount = count, wind = wind, geothermal = geothermal, baseRuinId = baseRuin };
        return id;
    }

    /// <summary>
    /// The ruin's id equals its pool slot, so a cleared ruin shows up as id 0 in the assertions.
    /// Model 406 marks the ruins that a base can hold.
    /// </summary>
    static int Ruin(Vector3 pos, int model = 1)
    {
        var f = World.Factory;
        int id = f.ruinCursor++;
        f.ruinPool[id] = new RuinData { id = id, modelIndex = model, pos = pos };
        return id;
    }

    /// <summary>
    /// The tests later change unitCount through the returned object and expect the next clear to
    /// see it. A base with units left keeps its ruin.
    /// </summary>
    static DFGBaseComponent Base(int ruinId, int units)
    {
        var bases = World.Factory.enemySystem.bases;
        var b = new DFGBaseComponent { id = bases.cursor++, ruinId = ruinId, unitCount = units };
        bases.buffer[b.id] = b;
        return b;
    }

    /// <summary>
    /// For a geothermal model, the first parameter names the ruin the prebuild stands on.
    /// Non-geothermal models link nothing through it.
    /// </summary>
    static int Prebuild(int modelIndex, int ruinId, params int[] parameters)
    {
        var f = World.Factory;
        int id = f.prebuildCursor++;
        f.prebuildPool[id] = new PrebuildData { id = id, modelIndex = modelIndex, ruinId = ruinId, parameters = parameters };
        return id;
    }

    /// <summary>
    /// A 30-slot storage. A non-zero battleBaseId keeps it out of Storage limit, as the battle
    /// storage near the player ends with 0 bans.
    /// </summary>
    static StorageComponent Storage(Vector3 pos, int battleBase = 0)
    {
        var f = World.Factory;
        int e = World.Entity(2101, pos);
        var s = new StorageComponent(30) { id = f.factoryStorage.storageCursor++, entityId = e };
        f.factoryStorage.storagePool[s.id] = s;
        f.entityPool[e].storageId = s.id;
        f.entityPool[e].battleBaseId = battleBase;
        return s;
    }

    /// <summary>
    /// The typed value lives in the feature's config entry. It is put back in finally so later
    /// tests start from the same text.
    /// </summary>
    static string Limit(string value)
    {
        var entry = World.Feature("Storage limit in range").Value;
        string old = entry.Value;
        try { entry.Value = value; return World.Apply("Storage limit in range"); }
        finally { entry.Value = old; }
    }

    [Fact]
    public void UpgradeTurnsBeltsAndSortersInRangeIntoTheBestUnlockedTierCarried()
    {
        var f = NewGame(Tier(2001, 1, 2001, 2002, 2003), Tier(2002, 2, 2001, 2002, 2003), Tier(2003, 3, 2001, 2002, 2003),
            Tier(2011, 1, 2011, 2012), Tier(2012, 2, 2011, 2012));
        // 2003 is carried but never unlocked, so grade 2 is the best reachable tier for the belt
        // family.
        World.Data.history.itemUnlocked.UnionWith(new[] { 2001, 2002, 2011, 2012 });
        Carry(2002, 5); Carry(2003, 5); Carry(2012, 5);
        // Only belt (at the origin) and sorter (at Near) can be raised; the summary counts 2. far
        // is out of range, mk2 has nowhere to go, and notBelt is no belt.
        int belt = Belt(2001, Vector3.zero), sorter = Belt(2011, Near, sorter: true), far = Belt(2001, Far);
        int mk2 = Belt(2002, Near), notBelt = World.Entity(2001, Vector3.zero);

        Assert.Equal("Upgrade: 2 upgraded.", World.Apply("Upgrade in range"));
        Assert.Equal(2002, f.entityPool[belt].protoId);
        Assert.Equal(2012, f.entityPool[sorter].protoId);
        Assert.Equal(2001, f.entityPool[far].protoId);
        Assert.Equal(2002, f.entityPool[mk2].protoId);   // mk3 is carried but not unlocked
        Assert.Equal(2001, f.entityPool[notBelt].protoId);
        // Each upgrade spends one new item and returns the old one: 2002 goes 5 to 4 with one 2001
        // back, and 2012 goes 5 to 4 with one 2011 back.
        Assert.Equal((4, 1, 4, 1, 5), (Carried(2002), Carried(2001), Carried(2012), Carried(2011), Carried(2003)));
    }

    [Fact]
    public void UpgradeStopsWhenTheOldItemHasNoRoomInTheInventory()
    {
        var mk1 = Tier(2001, 1, 2001, 2002);
        // With a stack of 1, each returned mk1 belt needs a whole free slot.
        mk1.StackSize = 1;
        var f = NewGame(mk1, Tier(2002, 2, 2001, 2002), Tier(2011, 1, 2011, 2012), Tier(2012, 2, 2011, 2012), World.Item(9, "filler"));
        World.Data.history.itemUnlocked.UnionWith(new[] { 2002, 2012 });
        // The filler takes up the rest of the inventory, so the first belt's old item finds no
        // room.
        Carry(2002, 10); Carry(2011, 1); Carry(2012, 10); Carry(9, 57 * 100);
        // The sorter's old item would fit beside the one carried, but the scan has stopped before it.
        int a = Belt(2001, Vector3.zero), b = Belt(2001, Near), s = Belt(2011, Near, sorter: true);

        Assert.Equal("Upgrade: 0 upgraded; stopped, inventory full.", World.Apply("Upgrade in range"));
        Assert.Equal((2001, 2001, 2011, 10), (f.entityPool[a].protoId, f.entityPool[b].protoId, f.entityPool[s].protoId, Carried(2002)));

        World.Player.package.TakeItem(9, 100, out _);   // one slot free: the first belt fits, then the scan stops
        // Freeing one 100-stack slot of filler lets the first belt's 2001 in, at a stack of 1. The
        // second belt then finds no room and the scan stops, so 2002 drops from 10 to 9.
        Assert.Equal("Upgrade: 1 upgraded; stopped, inventory full.", World.Apply("Upgrade in range"));
        Assert.Equal((2002, 2001, 2011, 9, 1), (f.entityPool[a].protoId, f.entityPool[b].protoId, f.entityPool[s].protoId, Carried(2002), Carried(2001)));
    }

    [Fact]
    public void FillStationsPutsDronesVesselsAndWarpersIntoStationsInRange()
    {
        NewGame(World.Item(5001, "drone", 50), World.Item(5002, "vessel", 20), World.Item(1210, "warper", 20));
        // With the warp drive researched, stations take warpers; without it, the next test gives
        // none.
        World.Data.history.logisticShipWarpDrive = true;
        Carry(5001, 120); Carry(5002, 30); Carry(1210, 80);
        var stellar = Station(Vector3.zero, true);
        stellar.idleDroneCount = 10;
        var planetary = Station(Near, false);
        var collector = Station(Near, true, collector: true);
        var far = Station(Far, true);

        // Drones: 40 raise the stellar station from 10 to 50 and 50 fill the planetary one, so 90
        // of 120 go. Vessels: 10 of 30. Warpers: 50 of 80. The leftovers, 30, 20 and 30, are
        // checked below.
        Assert.Equal("Stations: 2 filled with 90 drones, 10 vessels, 50 warpers.", World.Apply("Fill stations in range"));
        Assert.Equal((50, 10, 50), (stellar.idleDroneCount, stellar.idleShipCount, stellar.warperCount));
        Assert.Equal((50, 0, 0), (planetary.idleDroneCount, planetary.idleShipCount, planetary.warperCount));
        Assert.Equal((0, 0, 0, 0), (collector.idleDroneCount, collector.warperCount, far.idleDroneCount, far.warperCount));
        Assert.Equal((30, 20, 30), (Carried(5001), Carried(5002), Carried(1210)));
    }

    [Fact]
    public void FillStationsGivesWarpersOnlyWithWarpDriveAndFillsUpToTheRoomLeft()
    {
        NewGame(World.Item(5001, "drone", 50), World.Item(5002, "vessel", 20), World.Item(1210, "warper", 20));
        Carry(5001, 45); Carry(5002, 80); Carry(1210, 80);
        // Vessels stop at 64, however many places the station has.
        var s = World.Factory.transport.NewStationComponent(World.Entity(2103, Vector3.zero), new PrefabDesc { isStellarStation = true, stationMaxShipCount = 70 });
        // Working drones and ships take places too. Drone room is 50 − 3 = 47, so all 45 carried
        // fit. Vessel room is 64 − 4 − 2 = 58, which leaves 60 idle.
        s.workDroneCount = 3; s.workShipCount = 4; s.idleShipCount = 2;

        Assert.Equal("Stations: 1 filled with 45 drones, 58 vessels, 0 warpers.", World.Apply("Fill stations in range"));
        Assert.Equal((45, 60, 0, 80), (s.idleDroneCount, s.idleShipCount, s.warperCount, Carried(1210)));

        Carry(5001, 10);   // 2 places left for drones, 0 for vessels
        Assert.Equal("Stations: 1 filled with 2 drones, 0 vessels, 0 warpers.", World.Apply("Fill stations in range"));
        Assert.Equal("Stations: nothing to fill (full, or none in your inventory).", World.Apply("Fill stations in range"));
        Assert.Equal((47, 8), (s.idleDroneCount, Carried(5001)));
    }

    [Fact]
    public void FuelGeneratorsTopsUpBurningOnesAndGivesEmptyOnesTheFuelCarriedMost()
    {
        var f = NewGame(World.Item(1006, "coal", 50), World.Item(1007, "oil", 50), World.Item(1011, "gas", 50), World.Item(1802, "rod", 20));
        var old = ItemProto.fuelNeeds;
        try
        {
            // fuelNeeds is indexed by fuel mask: mask 1 takes coal, oil or gas, and mask 2 takes
            // rods.
            ItemProto.fuelNeeds = new[] { null, new[] { 1006, 1007, 1011 }, new[] { 1802 } };
            Carry(1006, 30); Carry(1007, 120); Carry(1011, 10); Carry(1802, 5);
            int burning = Generator(Vector3.zero, 1, 1006, 10), empty = Generator(Near, 1), fusion = Generator(Near, 2);
            int wind = Generator(Near, 1, wind: true), far = Generator(Far, 1);

            // The burning generator gets the 30 coal carried (10 to 40). The empty one gets oil,
            // the most carried, up to its 50 stack. The fusion one gets 5 rods: 30 + 50 + 5 = 85
            // in three generators. Wind and far are skipped.
            Assert.Equal("Generators: 3 fuelled with 85 items.", World.Apply("Fuel generators in range"));
            var g = f.powerSystem.genPool;
            Assert.Equal((1006, 40), (g[burning].fuelId, (int)g[burning].fuelCount));
            Assert.Equal((1007, 50), (g[empty].fuelId, (int)g[empty].fuelCount));
            Assert.Equal((1802, 5), (g[fusion].fuelId, (int)g[fusion].fuelCount));
            Assert.Equal((0, 0), ((int)g[wind].fuelCount, (int)g[far].fuelCount));
            Assert.Equal((0, 70, 10, 0), (Carried(1006), Carried(1007), Carried(1011), Carried(1802)));

            // A burning generator keeps its own fuel: no coal left, so it isn't given oil.
            Assert.Equal("Generators: nothing to fuel (full, or no fitting fuel carried).", World.Apply("Fuel generators in range"));
            Carry(1006, 50);
            // The burning generator holds 40 of a 50 stack, so 10 of the 50 new coal go in and 40
            // stay carried.
            Assert.Equal("Generators: 1 fuelled with 10 items.", World.Apply("Fuel generators in range"));
            Assert.Equal((1006, 50, 40, 70), (g[burning].fuelId, (int)g[burning].fuelCount, Carried(1006), Carried(1007)));
        }
        finally { ItemProto.fuelNeeds = old; }
    }

    [Fact]
    public void ClearRuinsRemovesRuinsInRangeAndUnlinksPrebuilds()
    {
        var f = NewGame();
        // guarded keeps a base with 3 units. free's base has none, so free is cleared along with
        // near.
        int near = Ruin(Vector3.zero), far = Ruin(Far), guarded = Ruin(Near, 406), free = Ruin(Near, 406);
        Base(guarded, 3); Base(free, 0);
        int onNear = Prebuild(0, near), onFar = Prebuild(0, far);

        Assert.Equal("Ruins: 2 cleared.", World.Apply("Clear ruins in range"));
        Assert.Equal((0, far, guarded, 0), (f.ruinPool[near].id, f.ruinPool[far].id, f.ruinPool[guarded].id, f.ruinPool[free].id));
        // Clearing a ruin sets the ruinId of a prebuild on it to 0; the prebuild on the far ruin
        // keeps its link.
        Assert.Equal((0, far), (f.prebuildPool[onNear].ruinId, f.prebuildPool[onFar].ruinId));
    }

    [Fact]
    public void BaseRuinsStayWhileTheirBaseStandsOrAGeothermalBuildingLinksThem()
    {
        var f = NewGame();
        var old = PlanetFactory.PrefabDescByModelIndex;
        try
        {
            // Index 2 is the only geothermal model, so only prebuilds made with model 2 link their
            // ruin.
            PlanetFactory.PrefabDescByModelIndex = new[] { null, new PrefabDesc(), new PrefabDesc { geothermal = true } };
            int byBase = Ruin(Near, 406), byGenerator = Ruin(Near, 406), byPrebuild = Ruin(Near, 406), byPlain = Ruin(Near, 406), alone = Ruin(Near, 406);
            var b = Base(byBase, 2);
            // The generator is far away, yet its link still holds a ruin that is in range; only a
            // geothermal generator links.
            Generator(Far, 0, geothermal: true, baseRuin: byGenerator);
            Generator(Far, 0, baseRuin: byPlain);   // not geothermal: no link
            int geo = Prebuild(2, 0, byPrebuild);
            Prebuild(1, 0, alone);   // not geothermal: no link

            // byPlain and alone have nothing holding them, so 2 are cleared.
            Assert.Equal("Ruins: 2 cleared.", World.Apply("Clear ruins in range"));
            Assert.Equal((byBase, byGenerator, byPrebuild, 0, 0),
                (f.ruinPool[byBase].id, f.ruinPool[byGenerator].id, f.ruinPool[byPrebuild].id, f.ruinPool[byPlain].id, f.ruinPool[alone].id));

            b.unitCount = 0;
            // genPool[1] is the first generator made here, the one linked to byGenerator. Dropping
            // the base units, this flag and the prebuild's parameter frees the other 3 ruins.
            f.powerSystem.genPool[1].geothermal = false;
            f.prebuildPool[geo].parameters[0] = 0;
            Assert.Equal("Ruins: 3 cleared.", World.Apply("Clear ruins in range"));
            Assert.Equal("Ruins: none in range.", World.Apply("Clear ruins in range"));
        }
        finally { PlanetFactory.PrefabDescByModelIndex = old; }
    }

    [Fact]
    public void StorageLimitBansAllButTheOpenSlotsOnStoragesInRangeAndZeroRemovesThem()
    {
        NewGame(World.Item(1, "iron"));
        var edge = Storage(new Vector3(80f, 0f, 0f));
        var battle = Storage(Near, battleBase: 1);
        var far = Storage(new Vector3(80.5f, 0f, 0f));

        // The text is trimmed before it is read. Opening 10 of 30 slots bans 20.
        Assert.Equal("Storage limit: 1 storages open 10 slots each.", Limit(" 10 "));
        Assert.Equal((20, 0, 0), (edge.bans, battle.bans, far.bans));
        // 3000 iron offered, at a stack of 100, only 1000 fits: 10 slots.
        Assert.Equal(10, edge.AddItem(1, 100 * 30, 0, out _) / 100);   // only the open slots take items

        Assert.Equal("Storage limit: removed on 1 storages.", Limit("0"));
        Assert.Equal(0, edge.bans);
    }

    [Theory]
    [InlineData("ten")]
    [InlineData("-3")]
    public void StorageLimitAsksForANumberOfOpenSlots(string value)
    {
        NewGame();
        var s = Storage(Vector3.zero);
        s.SetBans(5);
        // A value that is not a number, or is negative, is refused and the storage keeps its 5
        // bans.
        Assert.Equal("Storage limit: type the number of open slots first (0 removes the limit).", Limit(value));
        Assert.Equal(5, s.bans);
    }

    [Theory]
    [InlineData("Upgrade in range", "Upgrade: nothing to upgrade in range.")]
    [InlineData("Fill stations in range", "Stations: nothing to fill (full, or none in your inventory).")]
    [InlineData("Fuel generators in range", "Generators: nothing to fuel (full, or no fitting fuel carried).")]
    [InlineData("Clear ruins in range", "Ruins: none in range.")]
    [InlineData("Storage limit in range", "Storage limit: no storage in range.")]
    public void EachActionSaysWhenNothingIsInRangeAndAsksToLandOffThePlanet(string action, string nothing)
    {
        NewGame(Tier(2001, 1, 2001, 2002), Tier(2002, 2, 2001, 2002), World.Item(5001, "drone"), World.Item(1006, "coal"));
        var old = ItemProto.fuelNeeds;
        var limit = World.Feature("Storage limit in range").Value;
        string typed = limit.Value;
        try
        {
            ItemProto.fuelNeeds = new[] { null, new[] { 1006 } };
            limit.Value = "4";
            World.Data.history.itemUnlocked.Add(2002);
            Carry(2002, 5); Carry(5001, 50); Carry(1006, 50);
            // Every target sits at Far, out of range, so each action finds nothing.
            Belt(2001, Far); Station(Far, true); Generator(Far, 1); Ruin(Far); Storage(Far);
            Assert.Equal(nothing, World.Apply(action));

            // At Far everything would be in range. The refusal therefore comes from the player
            // being on another planet than the factory.
            World.Player.position = Far;
            World.Player.planetData = World.Data.AddPlanet(104, "Other Planet");
            Assert.Equal("Land on a planet first.", World.Apply(action));
        }
        finally { ItemProto.fuelNeeds = old; limit.Value = typed; }
    }

    /// <summary>
    /// held gives the counts for ids 11, 12 and 13 in order. In the first row grade 1 with 12 and
    /// 13 held reaches 3.
    /// </summary>
    [Theory]
    [InlineData(1, new[] { 11, 12, 13 }, new[] { 0, 1, 1 }, 3)]   // the highest held
    [InlineData(1, new[] { 11, 0, 13 }, new[] { 0, 0, 0 }, 1)]    // nothing held: stays, the empty entry skipped
    [InlineData(3, new[] { 11, 12, 13 }, new[] { 5, 5, 5 }, 3)]   // never down
    [InlineData(1, new[] { 11, 12, 13 }, new[] { 9, 0, 0 }, 1)]   // its own tier doesn't count
    public void BestGradeIsTheHighestHeldTierAboveTheCurrentOne(int grade, int[] upgrades, int[] held, int best)
    {
        // An empty entry would count as held if it weren't skipped.
        Assert.Equal(best, AutoUpgrade.BestGrade(grade, upgrades, id => id == 0 ? 1 : held[id - 11]));
    }

    [Fact]
    public void HasRoomForAddsFreeSpaceSlotBySlot()
    {
        World.NewGame(World.Item(7, "seven", 40));
        var pkg = new StorageComponent(3);
        pkg.AddItem(7, 20, 0, out _);            // 20 free in slot 0 (stack 40)
        pkg.grids[1].filter = 8;                 // kept for another item
        // Slot 0 has 20 free of its 40. Slot 1 is filtered to item 8, and slot 2 is empty, adding
        // 40, so 60 fits and 61 does not.
        Assert.True(RangeActions.HasRoomFor(pkg, 7, 60));        // 20 + 40 from slot 2
        Assert.False(RangeActions.HasRoomFor(pkg, 7, 61));
        // The fourth argument sets the stack for empty slots: 20 + 100 covers 120.
        Assert.True(RangeActions.HasRoomFor(pkg, 7, 120, 100)); // the stack given for an empty slot
        Assert.True(RangeActions.HasRoomFor(pkg, 8, 80, 40));   // its own filter slot and the open one
        // A null package still has room for a count of 0, but not for the default count.
        Assert.True(RangeActions.HasRoomFor(null, 7, 0));
        Assert.False(RangeActions.HasRoomFor(null, 7));
        Assert.False(RangeActions.HasRoomFor(pkg, 0));
        // After shrinking, only slot 0 counts, with 20 free.
        pkg.size = 2;                                            // slot 2 no longer counts
        Assert.False(RangeActions.HasRoomFor(pkg, 7, 21));
        pkg.AddItem(7, 20, 0, out _);
        Assert.False(RangeActions.HasRoomFor(pkg, 7));
    }

    [Theory]
    [InlineData(100, 30, 0, 1, 70)]
    [InlineData(100, 120, 0, 1, 0)]          // never below 0
    [InlineData(2000, 0, 0, 32, 1000)]       // fuel mask 32 holds at most 1000
    [InlineData(100, 0, 32000, 1, 76)]
    [InlineData(0, 0, 0, 1, 0)]
    public void SafeFuelTakeKeepsCountAndIncWithinTheirLimits(int stack, int count, int inc, int mask, int take)
    {
        Assert.Equal(take, RangeActions.SafeFuelTake(stack, count, inc, mask));
    }

    [Fact]
    public void ThermalFuelRuleAndMostCarried()
    {
        Assert.True(RangeActions.ThermalFuelAllowed(1006, false, false));
        Assert.True(RangeActions.ThermalFuelAllowed(1006, true, true));
        Assert.True(RangeActions.ThermalFuelAllowed(1801, true, false));
        // With the second flag set and the third clear, 1801 is allowed and 1006 is not. Either
        // other pattern allows 1006.
        Assert.False(RangeActions.ThermalFuelAllowed(1006, true, false));

        Func<int, int> count = id => id switch { 1 => 5, 2 => 9, 3 => 9, _ => 0 };
        Assert.Equal(2, RangeActions.Most(new[] { 1, 2, 3 }, count));   // ties keep the first
        Assert.Equal(3, RangeActions.Most(new[] { 3, 2 }, count));
        // An id with no count is never picked; if none is held the result is 0.
        Assert.Equal(0, RangeActions.Most(new[] { 4, 5 }, count));
    }
}

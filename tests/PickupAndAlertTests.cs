// Drop pickup and its item filter row, the power and station stock warnings and the build counter,
// run from their start in the loaded plug-in (panel buttons, Plugin.Update through Host.Frame),
// then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using BasicModPack;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PickupAndAlertTests
{
    /// <summary>
    /// Used both as the switch's feature name and as the action name passed to World.Apply.
    /// </summary>
    const string Pickup = "Pick up drops in range";

    /// <summary>
    /// Adds a drop to the trash container and returns its index for Expire; land and near default
    /// to planet 103, the test planet, and land 0 is the case the pickup reports as still falling.
    /// </summary>
    static int Drop(int item, int count, Vector3 pos, int land = 103, int near = 103) =>
        World.Data.trashSystem.container.NewTrash(new TrashObject { item = item, count = count, rPos = pos },
            new TrashData { landPlanetId = land, nearPlanetId = near });

    /// <summary>
    /// The tests read 35 as a drop picked up and on its way to the player, and -1 as a drop left
    /// alone.
    /// </summary>
    static int Expire(int drop) => World.Data.trashSystem.container.trashObjPool[drop].expire;

    /// <summary>
    /// Opens the panel first so the button exists, then matches it by its visible label; First
    /// throws if no button has that text.
    /// </summary>
    static UIButton Button(string label)
    {
        World.OpenPanel();
        return World.Panel.GetComponentsInChildren<UIButton>().First(b => b.GetComponentInChildren<Text>()?.text == label);
    }

    /// <summary>
    /// Each button click must pop exactly one tip; that tip is returned.
    /// </summary>
    static string Click(string label)
    {
        int tips = UIRealtimeTip.Tips.Count;
        Host.Click(Button(label));
        Assert.Equal(tips + 1, UIRealtimeTip.Tips.Count);
        return UIRealtimeTip.Tips.Last();
    }

    // The tips popped by frames of the given length.
    static List<string> Frames(params float[] seconds)
    {
        // Each value runs one frame of that many seconds; only the tips popped by these frames are
        // returned.
        int tips = UIRealtimeTip.Tips.Count;
        foreach (var s in seconds) Host.Frame(s);
        return UIRealtimeTip.Tips.Skip(tips).ToList();
    }

    /// <summary>
    /// The old value is restored even if the body throws, so a switch left on or off can't leak
    /// into another test.
    /// </summary>
    static void WithSwitch(string feature, bool on, Action body)
    {
        var entry = World.Feature(feature).Enabled;
        bool was = entry.Value;
        entry.Value = on;
        try { body(); }
        finally { entry.Value = was; }
    }

    // ---- Pick up drops in range, by Apply and by itself ----

    [Fact]
    public void ApplyPicksUpWantedDropsInRangeAndCountsTheRest()
    {
        World.NewGame(World.Item(1001, "Iron ore"), World.Item(1002, "Copper ore"));
        // Filter 0 on copper keeps it. The five drops: one in range, one 200 away, one filtered,
        // one with land planet 0, and one on planet 104. The last isn't counted in the tip at all,
        // so "Left" names only three.
        World.Player.controller.actionPick.pickFilters[1002] = 0;
        int near = Drop(1001, 10, new Vector3(10f, 0f, 0f));
        int far = Drop(1001, 10, new Vector3(200f, 0f, 0f));
        int kept = Drop(1002, 10, new Vector3(5f, 0f, 0f));
        int falling = Drop(1001, 10, new Vector3(5f, 0f, 0f), land: 0);
        int elsewhere = Drop(1001, 10, new Vector3(5f, 0f, 0f), land: 104, near: 104);
        // One Apply plays exactly one pickup sound, however many drops it takes.
        int sounds = VFAudio.Played.Count;

        Assert.Equal("Pickup: 1 items on their way. Left: 1 out of range, 1 kept by the item filter, 1 still falling.", World.Apply(Pickup));
        Assert.Equal(35, Expire(near));
        Assert.All(new[] { far, kept, falling, elsewhere }, d => Assert.Equal(-1, Expire(d)));
        Assert.Equal("knock-1", VFAudio.Played.Skip(sounds).Single());
        // A drop already on its way is neither taken nor counted again.
        World.Data.trashSystem.container.trashCursor = 1;
        Assert.Equal("Pickup: nothing to pick up in range.", World.Apply(Pickup));
    }

    [Fact]
    public void SwitchOnPicksUpByItselfEveryHalfSecondAsTheFilterAllows()
    {
        World.NewGame(World.Item(1001, "Iron ore"), World.Item(1002, "Copper ore"), World.Item(1099, "Dark fog matter"));
        // By itself the pickup takes only items whose filter is 1, plus item 1099 with no filter
        // set; copper with no filter set stays.
        World.Player.controller.actionPick.pickFilters[1001] = 1;
        WithSwitch(Pickup, true, () =>
        {
            int wanted = Drop(1001, 5, new Vector3(3f, 0f, 0f));
            int unset = Drop(1002, 5, new Vector3(3f, 0f, 0f));
            int fog = Drop(1099, 5, new Vector3(3f, 0f, 0f));
            Host.Frame();
            Assert.Equal(35, Expire(wanted));
            Assert.Equal(35, Expire(fog));
            Assert.Equal(-1, Expire(unset));

            int later = Drop(1001, 5, new Vector3(3f, 0f, 0f));
            // A 0.2 s frame is too soon for the next automatic pick; after a further 0.31 s, past
            // half a second, the later drop is taken.
            Host.Frame(0.2f);
            Assert.Equal(-1, Expire(later));
            Host.Frame(0.31f);
            Assert.Equal(35, Expire(later));
        });
    }

    // ---- The item filter row ----

    [Fact]
    public void FilterRowButtonsSetEveryItemsPickFilter()
    {
        // Forty items; 1001 starts at 1, 1002 at 0 and the rest unset. Invert gives 1001 a 0 and
        // every other item a 1, unset ones included.
        var items = Enumerable.Range(1001, 40).Select(id => World.Item(id, "Item " + id)).ToArray();
        World.NewGame(items);
        var picks = World.Player.controller.actionPick.pickFilters;
        picks[1001] = 1;
        picks[1002] = 0;
        var window = UIRoot.instance.uiGame.lootFilter;
        window.gameObject.SetActive(true);
        try
        {
            Assert.Equal("Item filter: inverted; the rest is picked up automatically.", Click("Invert"));
            Assert.Equal(0, picks[1001]);
            Assert.All(items.Skip(1), it => Assert.Equal(1, picks[it.ID]));
            // The open filter window must show the new values, not the ones it had when opened.
            Assert.Equal(picks, window.shown);

            Assert.Equal("Item filter: no item is picked up.", Click("Pick none"));
            Assert.All(items, it => Assert.Equal(0, picks[it.ID]));
            Assert.Equal("Item filter: every item is picked up automatically.", Click("Pick all"));
            Assert.All(items, it => Assert.Equal(1, picks[it.ID]));

            Assert.Equal("Item filter: each item set at random.", Click("Random"));
            // With 40 items the check expects both 0 and 1 to occur.
            Assert.Equal(new[] { 0, 1 }, items.Select(it => picks[it.ID]).Distinct().OrderBy(v => v));
            Assert.Equal(picks, window.shown);
        }
        finally { window.gameObject.SetActive(false); }
    }

    // ---- Power warning ----

    static PowerNetwork Net(PlanetFactory factory, int id, double ratio, long demand = 1000)
    {
        var power = factory.powerSystem;
        // The network is stored at index id and netCursor is raised to id + 1 so that a scan of
        // the pool up to netCursor reaches it.
        var net = power.netPool[id] = new PowerNetwork { id = id, energyRequired = demand, consumerRatio = ratio };
        power.netCursor = Math.Max(power.netCursor, id + 1);
        return net;
    }

    [Fact]
    public void PowerWarningPopsOnceBelowNinetyAndAgainOnlyAfterRecovery()
    {
        World.NewGame();
        // Only the 87.4% network pops a tip. The 95% one is fine and the idle one has no demand.
        // Later ratios: 0.92 and 0.8 add nothing while warned, 0.95 clears the warning, and 0.5
        // pops again.
        var weak = Net(World.Factory, 1, 0.874);
        Net(World.Factory, 2, 0.95);
        Net(World.Factory, 3, 0.1, demand: 0);   // idle: no demand, no warning
        Assert.Equal(new[] { "Low power on Test Planet: 87% of demand met." }, Frames(1f));
        Assert.Empty(Frames(1f, 1f));
        weak.consumerRatio = 0.92;
        Assert.Empty(Frames(1f));
        weak.consumerRatio = 0.8;
        Assert.Empty(Frames(1f));
        weak.consumerRatio = 0.95;
        Assert.Empty(Frames(1f));
        weak.consumerRatio = 0.5;
        Assert.Equal(new[] { "Low power on Test Planet: 50% of demand met." }, Frames(1f));

        // Another planet starts over, though the warning was on.
        var other = World.Data.AddPlanet(104, "Other Planet");
        Net(other.factory, 1, 0.6);
        World.Data.localPlanet = World.Player.planetData = other;
        Assert.Equal(new[] { "Low power on Other Planet: 60% of demand met." }, Frames(1f));

        WithSwitch("Power warning", false, () =>
        {
            // Back on the test planet with its network still at 0.5, the switch being off stops
            // any tip.
            World.Data.localPlanet = World.Player.planetData = World.Data.galaxy.PlanetById(103);
            Assert.Empty(Frames(1f, 1f));
        });
    }

    [Theory]
    [InlineData(false, null, false)]
    [InlineData(false, 0.9, false)]
    [InlineData(false, 0.8999, true)]
    [InlineData(true, 0.92, true)]
    [InlineData(true, 0.95, false)]
    public void PowerAlertNextHasHysteresisBetweenNinetyAndNinetyFive(bool warned, double? ratio, bool expected)
    {
        // A null ratio never warns. Unwarned, it warns only below 0.9 (0.8999 yes, 0.9 no). Once
        // warned, it stays warned at 0.92 and clears at 0.95.
        Assert.Equal(expected, PowerAlert.Next(warned, ratio));
    }

    // ---- Station stock warning ----

    static StationComponent Station(PlanetFactory factory, int ships, int warpers, bool stellar = true, bool collector = false)
    {
        // Each call adds an entity and a station to the factory; numbering in the tips follows
        // this order of creation.
        int entity = factory.AddEntityData(new EntityData { protoId = 2104 });
        var s = factory.transport.NewStationComponent(entity, new PrefabDesc { isStellarStation = stellar, isCollectStation = collector });
        s.idleShipCount = ships;
        s.warperCount = warpers;
        return s;
    }

    [Fact]
    public void StationWarningNamesStationsNewlyOutOfVesselsOrWarpers()
    {
        World.NewGame();
        // Warp drive on, so warpers count. Stations in order: #1 with nothing, #2 named Iron hub
        // with ships but no warpers, a collector, a planetary one, #5 fully stocked, and #6 with
        // one ship out.
        World.Data.history.logisticShipWarpDrive = true;
        var f = World.Factory;
        var empty = Station(f, 0, 0);
        var hub = Station(f, 2, 0);
        f.WriteExtraInfoOnEntity(hub.entityId, "Iron hub");
        Station(f, 0, 0, collector: true);
        Station(f, 0, 0, stellar: false);
        Station(f, 1, 10);
        var busy = Station(f, 0, 10);
        busy.workShipCount = 1;   // vessels on their way count

        // #1, short of both, is named for vessels; the hub is named by its written name. The
        // collector and the planetary station are not named, and #6 isn't short while its ship is
        // working.
        Assert.Equal(new[] { "Out of stock: Test Planet #1 (vessels), Iron hub (warpers)." }, Frames(5f));
        Assert.Empty(Frames(5f, 5f));
        // Vessels arrive: the same station is now short of warpers only.
        empty.idleShipCount = 3;
        Assert.Equal(new[] { "Out of stock: Test Planet #1 (warpers)." }, Frames(5f));
        // Without warp drive warpers don't matter; a station that recovers and runs out again is new.
        World.Data.history.logisticShipWarpDrive = false;
        busy.workShipCount = 0;
        Assert.Equal(new[] { "Out of stock: Test Planet #6 (vessels)." }, Frames(5f));
        busy.idleShipCount = 1;
        Assert.Empty(Frames(5f));
        busy.idleShipCount = 0;
        Assert.Equal(new[] { "Out of stock: Test Planet #6 (vessels)." }, Frames(5f));

        WithSwitch("Station stock warning", false, () =>
        {
            // With the switch off, even a new empty station pops nothing.
            Station(f, 0, 0);
            Assert.Empty(Frames(5f, 5f));
        });
    }

    [Fact]
    public void StationShortageKeyKeepsPlanetsApartAndTheTipNamesThreeAndMore()
    {
        World.NewGame();
        // Both planets have a station #1, and they are tracked apart. The other planet's #1
        // recovering and running short again pops, while this planet's #1, still short, does not.
        var second = World.Data.AddPlanet(104, "Other Planet").factory;
        Station(World.Factory, 0, 0);
        var theirs = Station(second, 0, 0);
        Assert.Equal(new[] { "Out of stock: Test Planet #1 (vessels), Other Planet #1 (vessels)." }, Frames(5f));
        // Station #1 of the other planet recovers and runs out again while #1 here stays short.
        theirs.idleShipCount = 1;
        Assert.Empty(Frames(5f));
        theirs.idleShipCount = 0;
        Assert.Equal(new[] { "Out of stock: Other Planet #1 (vessels)." }, Frames(5f));

        for (int i = 0; i < 3; i++) Station(second, 0, 0);
        // The tip names up to three stations; with four new ones the fourth becomes "and 1 more".
        Assert.Equal(new[] { "Out of stock: Other Planet #2 (vessels), Other Planet #3 (vessels), Other Planet #4 (vessels)." }, Frames(5f));
        for (int i = 0; i < 4; i++) Station(second, 0, 0);
        Assert.Equal(new[] { "Out of stock: Other Planet #5 (vessels), Other Planet #6 (vessels), Other Planet #7 (vessels) and 1 more." }, Frames(5f));
    }

    // ---- Build counter ----

    static Text Counter => UIRoot.instance.uiGame.generatorWindow.transform.parent.Find("bug-build-counter")?.GetComponent<Text>();

    static bool Shown => Counter != null && Counter.gameObject.activeSelf;

    [Fact]
    public void BuildCounterShowsBeltsToPlaceAndCarriedByTheCursor()
    {
        var belt = World.Item(2001, "Conveyor belt MK.I", 300);
        var other = World.Item(2002, "Sorter");
        World.NewGame(belt, other);
        // Closes the panel if an earlier test left it open, so the cursor isn't over UI, where the
        // counter hides.
        if (World.Panel != null && World.Panel.activeSelf) Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        var p = World.Player;
        // 30 in the package plus 7 in hand make 37 carried. The 40 belt previews count as 40 to
        // place; the one over an existing belt and the sorter don't count, so 3 are short.
        p.package.AddItem(2001, 30, 0, out _);
        p.inhandItemId = 2001;
        p.inhandItemCount = 7;
        p.controller.cmd = new CommandState { mode = 1, refId = 2001 };
        var path = new BuildTool_Path();
        for (int i = 0; i < 40; i++) path.buildPreviews.Add(new BuildPreview { item = belt });
        path.buildPreviews.Add(new BuildPreview { item = belt, coverObjId = 5 });   // over a belt already there
        path.buildPreviews.Add(new BuildPreview { item = other });
        p.controller.actionBuild.activeTool = path;
        Host.MouseAt(new Vector2(300f, 500f));
        Host.Frame();

        Assert.True(Shown);
        Assert.Equal("Conveyor belt MK.I: 40 to place, 37 carried (3 short)", Counter.text);
        // The canvas is 1920x1080 from the bottom left; the label sits 24 right of and below the cursor.
        Assert.Equal(new Vector3(324f, 500f - 1080f - 24f, 0f), Counter.rectTransform.localPosition);
        // Kept 8 inside the screen at its bottom right corner.
        Host.MouseAt(new Vector2(1915f, 2f));
        Host.Frame();
        Assert.Equal(new Vector3(1920f - 8f - Counter.preferredWidth, -1080f + 22f + 8f, 0f), Counter.rectTransform.localPosition);

        // Without a build tool and with nothing in hand, only the package's 30 are shown and the
        // placing part is dropped.
        p.controller.actionBuild.activeTool = null;
        p.inhandItemCount = 0;
        Host.Frame();
        Assert.Equal("Conveyor belt MK.I: 30 carried", Counter.text);

        // Off hides the label. Once the switch is back on, one frame shows it again, and build
        // mode 0 hides it.
        WithSwitch("Build counter", false, () => { Host.Frame(); Assert.False(Shown); });
        Host.Frame();
        Assert.True(Shown);
        p.controller.cmd.mode = 0;
        Host.Frame();
        Assert.False(Shown);
    }

    [Fact]
    public void BuildCounterHidesOverUiAndWithoutASelectedItem()
    {
        World.NewGame(World.Item(2001, "Conveyor belt MK.I", 300));
        // Build mode 1 with a belt item selected shows the counter even with none carried.
        var cmd = World.Player.controller;
        cmd.cmd = new CommandState { mode = 1, refId = 2001 };
        Host.MouseAt(new Vector2(10f, 10f));
        if (World.Panel != null && World.Panel.activeSelf) Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        Host.Frame();
        Assert.True(Shown);
        Assert.Equal("Conveyor belt MK.I: 0 carried", Counter.text);

        World.OpenPanel();
        var rt = (RectTransform)World.Panel.transform;
        // A cursor inside the panel hides the counter, and it shows again once the cursor is
        // elsewhere and the panel closed.
        Host.MouseAt(rt.position + new Vector3(rt.rect.width / 2f, -rt.rect.height / 2f, 0f));
        Host.Frame();
        Assert.False(Shown);
        Host.MouseAt(new Vector2(1f, 1f));
        Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        Assert.True(Shown);

        // A selected id that is not an item hides the counter.
        cmd.cmd.refId = 9999;   // no such item
        Host.Frame();
        Assert.False(Shown);
    }

    [Theory]
    [InlineData(37, 40, "Belt: 40 to place, 37 carried (3 short)")]
    [InlineData(40, 40, "Belt: 40 to place, 40 carried")]
    [InlineData(5, 0, "Belt: 5 carried")]
    public void BuildCounterLineAddsTheShortfallOnlyWhenPlacingMoreThanCarried(int carried, int placing, string expected)
    {
        // With placing 0, only the carried count is shown; the shortfall appears only when placing
        // exceeds carried (40 - 37 = 3).
        Assert.Equal(expected, BeltCounter.Line("Belt", carried, placing));
    }

    // ---- The pickup rules ----

    [Theory]
    [InlineData(LootPickup.FilterMode.All, 0, 1)]
    [InlineData(LootPickup.FilterMode.None, 1, 0)]
    [InlineData(LootPickup.FilterMode.Invert, 1, 0)]
    [InlineData(LootPickup.FilterMode.Invert, null, 1)]
    public void FilterNextSetsTheNamedValue(LootPickup.FilterMode mode, int? current, int expected)
    {
        // All sets 1 and None sets 0; Invert flips the value and treats an unset filter as 0,
        // giving 1.
        Assert.Equal(expected, LootPickup.Next(mode, current, new Random(1)));
    }

    [Theory]
    [InlineData(1001, null, true, true)]
    [InlineData(1001, 0, true, false)]
    [InlineData(1001, 1, false, true)]
    [InlineData(1001, null, false, false)]
    [InlineData(1099, null, false, true)]
    [InlineData(1099, 0, false, false)]
    public void WantedByHandIsAllButZeroAndByItselfOnlyOneOrDarkFogMatter(int item, int? filter, bool manual, bool expected)
    {
        // By hand, anything is taken unless its filter is 0. By itself, only filter 1, or item
        // 1099 with no filter set.
        Assert.Equal(expected, LootPickup.Wanted(item, filter, manual));
    }

    [Fact]
    public void RoomIsReservedDropByDropFromStacksFilteredAndFreeSlots()
    {
        // A four-slot package: iron with room for 10, an empty slot kept for copper, a free slot,
        // and a full stone stack.
        World.NewGame(World.Item(1001, "Iron ore"), World.Item(1002, "Copper ore", 50), World.Item(1003, "Stone"), World.Item(1099, "Dark fog matter"));
        var pak = World.Player.package = new StorageComponent(4);
        pak.AddItem(1001, 90, 0, out _);            // room for 10 more iron
        pak.grids[1].filter = 1002;                  // an empty slot kept for copper: 50
        pak.grids[3] = new StorageComponent.GRID { itemId = 1003, count = 100, stackSize = 100 };   // full
        var at = new Vector3(1f, 0f, 0f);
        int a = Drop(1001, 8, at);                   // from the stack: 2 left
        int b = Drop(1001, 8, at);                   // 2 from the stack, the free slot for 6: 94 left
        int c = Drop(1001, 100, at);                 // 94 < 100 and no free slot
        int d = Drop(1003, 1, at);                   // its stack is full
        int e = Drop(1002, 50, at);                  // the filtered slot
        int f = Drop(1099, 999, at);                 // always taken
        int g = Drop(1001, 90, at);                  // fits in what is left: 4 more

        // Room is reserved drop by drop in order, so c, at 100, is refused against the 94 left,
        // while g, at 90, fits after it: five of the seven go.
        Assert.Equal("Pickup: 5 items on their way.", World.Apply(Pickup));
        Assert.Equal(new[] { 35, 35, -1, -1, 35, 35, 35 }, new[] { a, b, c, d, e, f, g }.Select(Expire));
        // Room is counted afresh from the package on each pick: the free slot takes c now.
        Assert.Equal("Pickup: 1 items on their way.", World.Apply(Pickup));
        Assert.Equal(35, Expire(c));
        // Nothing fits any more: 12 iron against room for 10 in the stack, no free slot.
        pak.grids[2] = new StorageComponent.GRID { itemId = 1003, count = 100, stackSize = 100 };
        int h = Drop(1001, 12, at);
        // With no drop fitting, the tip reports a full inventory, and the earlier refused drops
        // stay where they are.
        Assert.Equal("Pickup: inventory full.", World.Apply(Pickup));
        Assert.Equal(-1, Expire(d));
        Assert.Equal(-1, Expire(h));
    }

    [Fact]
    public void PickupNeedsALivePlayerOnAPlanet()
    {
        // A dead player and one with no local planet both get the same refusal tip.
        World.NewGame(World.Item(1001, "Iron ore"));
        Drop(1001, 1, Vector3.zero);
        World.Player.isAlive = false;
        Assert.Equal("Land on a planet first.", World.Apply(Pickup));
        World.Player.isAlive = true;
        World.Data.localPlanet = null;
        Assert.Equal("Land on a planet first.", World.Apply(Pickup));
    }
}

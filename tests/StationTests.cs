// Station templates, auto replenish, distributor item from depot and control panel copy/paste,
// through the loaded plug-in, then the rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BasicModPack;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StationTests : IDisposable
{
    /// <summary>
    /// Control panel rows made by Row during a test, destroyed in Dispose so they do not carry over
    /// into the next test.
    /// </summary>
    readonly List<GameObject> rows = new List<GameObject>();

    // The station window closed and the control panel rows made here gone, for the next test.
    public void Dispose()
    {
        // Hiding the station window and running a frame lets the templates window follow it closed
        // before the rows are destroyed.
        Host.UI.stationWindow.gameObject.SetActive(false);
        Host.Frame();
        foreach (var r in rows) UnityEngine.Object.Destroy(r);
    }

    /// <summary>
    /// Proto and item ids used throughout; Game names each of them, which is what tips such as
    /// "Copied: Logistics Station" show.
    /// </summary>
    const int StationProto = 2103, DistributorProto = 2107, MinerProto = 2316, Iron = 1101, Copper = 1102, Coal = 1006, Drone = 5001, Courier = 5003;

    /// <summary>
    /// Starts a new game that knows these eight items by name and returns its GameData, so a test
    /// can add planets to it.
    /// </summary>
    static GameData Game() => World.NewGame(World.Item(StationProto, "Logistics Station"), World.Item(DistributorProto, "Logistics Distributor"),
        World.Item(MinerProto, "Advanced Mining Machine"), World.Item(Iron, "Iron Ore"), World.Item(Copper, "Copper Ore"), World.Item(Coal, "Coal"),
        World.Item(Drone, "Logistics Drone"), World.Item(Courier, "Logistics Bot"));

    /// <summary>
    /// Adds an entity of the given proto at (10, 0, 0) to the factory, the world's own by default,
    /// then builds its station; veinCollector gives the kind used for the advanced miner row.
    /// </summary>
    static StationComponent NewStation(PlanetFactory f = null, int proto = StationProto, bool veinCollector = false)
    {
        f ??= World.Factory;
        int e = f.AddEntityData(new EntityData { protoId = proto, pos = new Vector3(10f, 0f, 0f) });
        // The room for 10 drones is why a full top-up later reads 10 idle drones.
        return f.transport.NewStationComponent(e, new PrefabDesc { isVeinCollector = veinCollector, stationMaxDroneCount = 10 });
    }

    /// <summary>
    /// Builds a distributor at the origin and returns its component from the pool, using the id
    /// NewDispenserComponent returned.
    /// </summary>
    static DispenserComponent NewDistributor()
    {
        int e = World.Entity(DistributorProto, Vector3.zero);
        return World.Factory.transport.dispenserPool[World.Factory.transport.NewDispenserComponent(e, new PrefabDesc())];
    }

    /// <summary>
    /// Every slot made here is local supply and remote demand, which a saved template writes as 1
    /// and 2 after the item id.
    /// </summary>
    static void Slot(StationComponent s, int i, int item, int count = 0, int max = 100) =>
        s.storage[i] = new StationStore { itemId = item, count = count, max = max, localLogic = ELogisticStorage.Supply, remoteLogic = ELogisticStorage.Demand };

    /// <summary>
    /// Reads a private static field by name, for plug-in state not otherwise reachable, such as the
    /// templates window.
    /// </summary>
    static T Static<T>(Type type, string name) => (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// Each line of this file holds one template: name, tab, station proto, tab, then
    /// comma-separated numbers.
    /// </summary>
    static string TemplateFile => Path.Combine(BepInEx.Paths.ConfigPath, "BUG_BasicModPack.templates.txt");

    // As a fresh start: no templates file, and nothing read from one yet.
    static void NoTemplates(string lines = null)
    {
        File.Delete(TemplateFile);
        if (lines != null) File.WriteAllText(TemplateFile, lines);
        // Clearing the cached templates makes the next use read the file again, rather than reuse
        // what an earlier test loaded.
        typeof(StationTemplates).GetField("templates", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // The game opens its station window on a station; a frame lets the templates window follow.
    static GameObject Open(StationComponent s)
    {
        var w = Host.UI.stationWindow;
        // Setting factory and stationId before activating mirrors the game opening its window; the
        // frame is when the templates window notices and fills in.
        w.factory = World.Factory;
        w.stationId = s.id;
        w.gameObject.SetActive(true);
        Host.Frame();
        return Static<GameObject>(typeof(StationTemplates), "win");
    }

    static void CloseStationWindow() { Host.UI.stationWindow.gameObject.SetActive(false); Host.Frame(); }

    /// <summary>
    /// Takes the first button whose text matches the label exactly, and throws if there is none, so
    /// a missing button fails the test.
    /// </summary>
    static UIButton Button(GameObject win, string label) =>
        win.GetComponentsInChildren<UIButton>().First(b => b.GetComponentInChildren<Text>()?.text == label);

    /// <summary>
    /// The newest realtime tip if the click added one, else null, so a click that shows no tip,
    /// like a plain paste, reads as null.
    /// </summary>
    static string Click(UIButton b, bool right = false)
    {
        int tips = UIRealtimeTip.Tips.Count;
        Host.Click(b, right);
        return UIRealtimeTip.Tips.Count > tips ? UIRealtimeTip.Tips.Last() : null;
    }

    [Fact]
    public void TemplatesSaveApplyAndDeleteFromTheStationWindow()
    {
        Game();
        NoTemplates();
        var a = NewStation();
        Slot(a, 0, Iron, 0, 200);
        Slot(a, 1, Copper, 0, 300);
        // Range and delivery drones are set so the template can be seen carrying them over to b.
        a.tripRangeDrones = 0.5;
        a.deliveryDrones = 40;
        var win = Open(a);
        Assert.True(win.activeSelf);
        // With no templates saved yet, the fold button is hidden; the next test shows it with
        // three.
        Assert.False(win.transform.Find("panel-bg/btn-box/menu-wnd-btn").gameObject.activeSelf);
        // Every text, inactive ones included, must use the game's font.
        Assert.All(win.GetComponentsInChildren<Text>(true), t => Assert.Same(Host.GameFont, t.font));
        var name = win.GetComponentInChildren<InputField>();
        Assert.Equal("Template 1", name.textComponent.text);
        // Activating, editing and deactivating the field imitates typing, so the name is committed
        // as a player would commit it.
        name.ActivateInputField();
        name.text = "Mine";
        name.DeactivateInputField();
        Assert.Equal("Template saved: Mine", Click(Button(win, "Save")));
        var line = Assert.Single(File.ReadAllLines(TemplateFile));
        // Per slot the line holds item, local logic 1, remote logic 2, max, then two more values;
        // here slot 0 is 1101,1,2,200,0,0.
        Assert.StartsWith("Mine\t2103\t1101,1,2,200,0,0,1102,1,2,300", line);

        var b = NewStation();
        // Station b has copper in slot 0, 40 coal in slot 2 and replenish off, to show what
        // applying replaces and where cleared items go.
        Slot(b, 0, Copper, 10);
        Slot(b, 2, Coal, 40);
        b.droneAutoReplenish = false;
        win = Open(b);
        // Opening another station resets the name field to the default.
        Assert.Equal("Template 1", win.GetComponentInChildren<InputField>().text);
        Assert.Equal("Template applied: Mine", Click(Button(win, "Mine")));
        // Applying replaces b's slots with the template's, clearing slot 2, and the station window
        // shows the new items.
        Assert.Equal(new[] { Iron, Copper, 0, 0, 0 }, b.storage.Select(x => x.itemId));
        Assert.Equal(new[] { 200, 300 }, b.storage.Take(2).Select(x => x.max));
        Assert.Equal(new[] { Iron, Copper, 0, 0, 0 }, Host.UI.stationWindow.shownItems);
        Assert.Equal((0.5, 40), (b.tripRangeDrones, b.deliveryDrones));
        // The 40 coal from the cleared slot ends up in the player's package.
        Assert.Equal(40, World.Player.package.GetItemCount(Coal));
        // The template does not turn replenish back on.
        Assert.False(b.droneAutoReplenish);

        // The × button deletes the template; a frame later the list no longer shows it and the
        // file is empty.
        Click(Button(win, "×"));
        Host.Frame();
        Assert.Empty(File.ReadAllLines(TemplateFile));
        Assert.DoesNotContain(win.GetComponentsInChildren<UIButton>(), x => x.GetComponentInChildren<Text>()?.text == "Mine");
    }

    [Fact]
    public void TemplatesWindowOpensBesideOrWhereLeftFoldsFromThreeAndCloses()
    {
        Game();
        // Four lines, one for proto 2104, so station type 2103 has three templates.
        NoTemplates("A\t2103\t0\nOther\t2104\t0\nB\t2103\t0\nC\t2103\t0\n");
        var folded = Static<BepInEx.Configuration.ConfigEntry<bool>>(typeof(StationTemplates), "folded");
        var position = Static<BepInEx.Configuration.ConfigEntry<string>>(typeof(StationTemplates), "position");
        // These config values outlive the test, so they are put back in finally.
        var (wasFolded, wasAt, wasOn) = (folded.Value, position.Value, StationTemplates.Enabled.Value);
        try
        {
            folded.Value = false;
            StationTemplates.Rebuild();
            // An empty position means no spot was left, so the window opens beside the station
            // window at (1008, -150).
            position.Value = "";
            var win = Open(NewStation());
            var root = (RectTransform)win.transform;
            Assert.Equal(new Vector2(1008f, -150f), root.anchoredPosition);
            // A window moved by the player keeps its place across a rebuild and a reopening.
            root.anchoredPosition = new Vector2(500f, -300f);
            StationTemplates.Rebuild();
            root = (RectTransform)Open(NewStation()).transform;
            Assert.Equal(new Vector2(500f, -300f), root.anchoredPosition);

            Assert.Contains("3 templates for this station type", World.Texts(root.gameObject));
            // The 2104 template is not listed for a 2103 station.
            Assert.DoesNotContain("Other", World.Texts(root.gameObject));
            var fold = root.Find("panel-bg/btn-box/menu-wnd-btn");
            Assert.True(fold.gameObject.activeSelf);
            // Unfolded, the height comes from Height for three rows; folded, it drops to 118 + 30
            // + 24 = 172 while the position stays.
            Assert.Equal(StationTemplates.Height(3, false), root.sizeDelta.y);
            Click(fold.GetComponent<UIButton>());
            Assert.True(folded.Value);
            Assert.Equal(118f + 30f + 24f, root.sizeDelta.y);
            Assert.Equal(new Vector2(500f, -300f), root.anchoredPosition);

            // Closing the templates window hides it, yet after the station window closes and
            // another station opens it shows again.
            Click(root.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<UIButton>());
            Host.Frame();
            Assert.False(root.gameObject.activeSelf);
            CloseStationWindow();
            Assert.True(Open(NewStation()).activeSelf);
            // Turning the feature off hides the window on the next frame.
            StationTemplates.Enabled.Value = false;
            Host.Frame();
            Assert.False(root.gameObject.activeSelf);
        }
        finally { (folded.Value, position.Value, StationTemplates.Enabled.Value) = (wasFolded, wasAt, wasOn); }
    }

    [Fact]
    public void AnUnreadableTemplateFilePausesSavingWithItsTip()
    {
        Game();
        NoTemplates("Old\t2103\t1101\n");
        var a = NewStation();
        // Holding the file with no sharing makes it unreadable when the window loads templates, so
        // Save refuses rather than write a file without Old.
        using (var hold = new FileStream(TemplateFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var win = Open(a);
            Assert.Equal("Template file could not be read; saving is paused to avoid overwriting it.", Click(Button(win, "Save")));
        }
        // The file still holds Old exactly as written.
        Assert.Equal(new[] { "Old\t2103\t1101" }, File.ReadAllLines(TemplateFile));
        // Once the hold is released, saving reads the file, rewrites Old with its params padded
        // with zeros, and adds the new template after it.
        Assert.Equal("Template saved: Template 1", Click(Button(Static<GameObject>(typeof(StationTemplates), "win"), "Save")));
        var lines = File.ReadAllLines(TemplateFile);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("Old\t2103\t1101,0,0", lines[0]);
    }

    [Fact]
    public void TemplateFormatParseAndCleanRoundTrip()
    {
        // Params run from -5 upward, so negative values and the place of each one are checked.
        var p = new int[StationTemplates.GameLength];
        for (int i = 0; i < p.Length; i++) p[i] = i - 5;
        // Tabs, line breaks and outer spaces are taken out of the name so it cannot split the
        // line; only the two field separators remain.
        var line = StationTemplates.Format(new StationTemplates.Template { Name = " A\tb\r\n ", ProtoId = 2104, Params = p });
        Assert.Equal(2, line.Count(c => c == '\t'));
        var t = StationTemplates.Parse(line);
        Assert.Equal(("Ab", 2104), (t.Name, t.ProtoId));
        // Only the first Stored values are kept; the rest read back as zero, and a line with fewer
        // values is padded to GameLength.
        Assert.Equal(p.Take(StationTemplates.Stored), t.Params.Take(StationTemplates.Stored));
        Assert.All(t.Params.Skip(StationTemplates.Stored), v => Assert.Equal(0, v));
        Assert.Equal(StationTemplates.GameLength, StationTemplates.Parse("x\t1\t7").Params.Length);
        // Rejected in turn: two fields, four fields, an empty name, a non-numeric proto, empty
        // params and a non-numeric param.
        foreach (var bad in new[] { "x\t1", "x\t1\t2\t3", "\t1\t2", "x\ty\t2", "x\t1\t", "x\t1\t2,z" })
            Assert.Null(StationTemplates.Parse(bad));
        // Clean gives an empty name for whitespace only and for null.
        Assert.Equal("", StationTemplates.Clean("\t \r\n"));
        Assert.Equal("", StationTemplates.Clean(null));
    }

    [Fact]
    public void AutoReplenishTurnsOnNewLoadedAndPastedBuildings()
    {
        Game();
        var s = NewStation();
        var d = NewDistributor();
        // New stations and distributors start with replenish on.
        Assert.True(s.droneAutoReplenish && s.shipAutoReplenish && d.courierAutoReplenish);

        s.droneAutoReplenish = s.shipAutoReplenish = d.courierAutoReplenish = false;
        var saved = new MemoryStream();
        // Exporting the transport and importing it again turns replenish back on for the loaded
        // buildings.
        World.Factory.transport.Export(new BinaryWriter(saved));
        var t = World.Factory.transport;
        t.Import(new BinaryReader(new MemoryStream(saved.ToArray())));
        s = t.stationPool[s.id];
        Assert.True(s.droneAutoReplenish && s.shipAutoReplenish && t.dispenserPool[d.id].courierAutoReplenish);

        s.droneAutoReplenish = s.shipAutoReplenish = false;
        // Copying a station's parameters and applying them back, as pasting does, also turns
        // replenish back on.
        var c = new BuildingParameters();
        Assert.True(c.CopyFromFactoryObject(s.entityId, World.Factory, false, false));
        BuildingParameters.ApplyPrebuildParametersToEntity(s.entityId, 0, 0, c.parameters, null, World.Factory);
        Assert.True(s.droneAutoReplenish && s.shipAutoReplenish);
        // A vein collector station is built with replenish off.
        Assert.False(NewStation(veinCollector: true).droneAutoReplenish);
    }

    [Fact]
    public void AutoReplenishTopsUpOneLocalBuildingEverySixthTickAndNoOtherPlanet()
    {
        var data = Game();
        var far = data.AddPlanet(104, "Far Planet").factory;
        var away = NewStation(far);
        var s1 = NewStation();
        var s2 = NewStation();
        var d = NewDistributor();
        // The player holds 100 drones and 100 bots for the top-ups.
        World.Player.package.AddItem(Drone, 100, 0, out _);
        World.Player.package.AddItem(Courier, 100, 0, out _);
        int frames = 0;
        // Frames run until s1 fills, at most ten; it takes all 10 drones at once while s2 still
        // has none.
        while (s1.idleDroneCount == 0 && frames < 10) { Host.Frame(); frames++; }
        Assert.Equal(10, s1.idleDroneCount);
        Assert.Equal(0, s2.idleDroneCount);
        // Five frames later s2 is still empty and on the sixth it fills, so one building is served
        // every sixth frame.
        for (int i = 0; i < 5; i++) Host.Frame();
        Assert.Equal(0, s2.idleDroneCount);
        Host.Frame();
        Assert.Equal(10, s2.idleDroneCount);
        for (int i = 0; i < 6; i++) Host.Frame();
        // Six frames after s2 the distributor gets its 10 couriers.
        Assert.Equal(10, d.idleCourierCount);
        // Two stations took 10 drones each: 100 - 20 = 80, with none going to the far planet.
        Assert.Equal(80, World.Player.package.GetItemCount(Drone));
        for (int i = 0; i < 60; i++) Host.Frame();
        // Sixty more frames still leave the far planet's station empty.
        Assert.Equal(0, away.idleDroneCount);
    }

    [Theory]
    [InlineData(3, 2, 0, new[] { 1, 2, 4, 1 })]
    [InlineData(1, 3, 0, new[] { 2, 3, 2 })]
    [InlineData(3, 1, 0, new[] { 1, 2, 1 })]
    [InlineData(1, 1, 0, new[] { 0, 0 })]
    [InlineData(3, 2, 40, new[] { 1 })]
    public void NextSlotCyclesStationsThenDistributorsSkippingTheGaps(int stations, int dispensers, int cursor, int[] expected)
    {
        // Cursor values 1 to stations - 1 are station ids and stations + k is distributor k, slot
        // 0 of each pool being unused; for 3 and 2 the cycle is 1, 2, 4, then 1 again, with
        // nothing to visit it stays 0, and a cursor out of range restarts at 1.
        foreach (var want in expected) Assert.Equal(want, cursor = GameTweaks.NextSlot(cursor, stations, dispensers));
    }

    [Fact]
    public void ADistributorOnADepotTakesTheDepotsItemOverACopiedOne()
    {
        Game();
        var d = NewDistributor();
        var bottom = new StorageComponent(4);
        bottom.AddItem(Copper, 10, 0, out _);
        // The distributor sits on a depot holding copper while its filter says iron.
        d.storage = new StorageComponent(4) { previousStorage = bottom, bottomStorage = bottom };
        d.filter = Iron;
        // When built on the depot, the distributor takes copper, the depot's item.
        World.Factory.OnAddonBuilt(d.entityId);
        Assert.Equal(Copper, d.filter);
    }

    [Fact]
    public void DepotItemsWalkTheStackDownToItsBottomAndRepickOnlyForAnotherItem()
    {
        // Stack from the top down: top with 1 copper, bottom with 5 copper and an iron grid of
        // count 0, then below with 5 coal.
        var below = new StorageComponent(2);
        below.AddItem(Coal, 5, 0, out _);
        var bottom = new StorageComponent(3) { previousStorage = below };
        bottom.AddItem(Copper, 5, 0, out _);
        bottom.grids[1] = new StorageComponent.GRID { itemId = Iron, count = 0 };
        var top = new StorageComponent(2) { previousStorage = bottom, bottomStorage = bottom };
        top.AddItem(Copper, 1, 0, out _);
        List<int> DepotItems(StorageComponent s) =>
            (List<int>)typeof(GameTweaks).GetMethod("DepotItems", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { s });
        var items = DepotItems(top);
        // From top only copper counts: the iron grid holds nothing and below's coal is not
        // included.
        Assert.Equal(new[] { Copper }, items);
        // A repick is due only for a set item that the depot does not hold while it holds
        // something.
        Assert.True(GameTweaks.ShouldRepick(Iron, items));
        Assert.False(GameTweaks.ShouldRepick(Copper, items));
        Assert.False(GameTweaks.ShouldRepick(0, items));
        Assert.False(GameTweaks.ShouldRepick(Iron, new List<int>()));
        // Without a bottomStorage, a store resting on below reports below's coal.
        Assert.Equal(new[] { Coal }, DepotItems(new StorageComponent(1) { previousStorage = below }));
    }

    // A control panel row taken from the pool for a building, as the game's panel does.
    T Row<T>(int entity) where T : UIControlPanelObjectEntry
    {
        // The row is parented under the UI, then InitFromPool and one update show it as the panel
        // would.
        var row = new GameObject("row", typeof(RectTransform)).AddComponent<T>();
        rows.Add(row.gameObject);
        row.transform.SetParent(Host.UI.transform, false);
        row.InitFromPool(103, entity);
        row._OnUpdate();
        return row;
    }

    /// <summary>
    /// The copy/paste button the plug-in adds to a row, or null if the row has none.
    /// </summary>
    static UIButton CopyButton(UIControlPanelObjectEntry row) => row.transform.Find("bug-copy-paste")?.GetComponent<UIButton>();

    [Fact]
    public void ControlPanelRowsCopyPasteAndCancel()
    {
        Game();
        var a = NewStation();
        Slot(a, 0, Iron, 0, 200);
        Slot(a, 1, Copper, 0, 300);
        a.deliveryDrones = 40;
        var b = NewStation();
        var ra = Row<UIControlPanelStationEntry>(a.entityId);
        var rb = Row<UIControlPanelStationEntry>(b.entityId);
        var rd = Row<UIControlPanelDispenserEntry>(NewDistributor().entityId);
        var rm = Row<UIControlPanelAdvancedMinerEntry>(NewStation(proto: MinerProto, veinCollector: true).entityId);
        // Station, distributor and advanced miner rows all show the button; a station built as a
        // collect station hides it.
        Assert.All(new UIControlPanelObjectEntry[] { ra, rb, rd, rm }, r => Assert.True(CopyButton(r).gameObject.activeSelf));
        int collector = World.Entity(StationProto, Vector3.zero);
        World.Factory.transport.NewStationComponent(collector, new PrefabDesc { isCollectStation = true });
        Assert.False(CopyButton(Row<UIControlPanelStationEntry>(collector)).gameObject.activeSelf);

        // Copying from a highlights its button, and pasting into b shows no tip while it brings
        // over the slots and delivery drones.
        Assert.Equal("Copied: Logistics Station", Click(CopyButton(ra)));
        ra._OnUpdate();
        Assert.True(CopyButton(ra).highlighted);
        Assert.Null(Click(CopyButton(rb)));
        Assert.Equal(new[] { Iron, Copper }, b.storage.Take(2).Select(x => x.itemId));
        Assert.Equal(40, b.deliveryDrones);
        // A distributor refuses a station's copy, and a right-click cancels the copy.
        Assert.Equal("Cannot paste here: copied from Logistics Station", Click(CopyButton(rd)));
        Assert.Equal("Copy cancelled", Click(CopyButton(rd), right: true));
        // With nothing held, clicking b copies from it.
        Assert.Equal("Copied: Logistics Station", Click(CopyButton(rb)));
        // With shift held, clicking a while b's copy is held copies from a; clicking a again after
        // a frame cancels that copy.
        Host.Press(KeyCode.LeftShift);
        Assert.Equal("Copied: Logistics Station", Click(CopyButton(ra)));
        Host.Frame();
        Assert.Equal("Copy cancelled", Click(CopyButton(ra)));
    }

    [Fact]
    public void PasteKeepsSlotsStillHoldingAnotherItem()
    {
        Game();
        var a = NewStation();
        Slot(a, 0, Iron);
        Slot(a, 1, Coal);
        Slot(a, 2, Copper);
        var b = NewStation();
        // Station b's slot 0 still holds 50 coal and its slot 2 holds iron with none stored.
        Slot(b, 0, Coal, 50);
        Slot(b, 2, Iron, 0);
        var ra = Row<UIControlPanelStationEntry>(a.entityId);
        var rb = Row<UIControlPanelStationEntry>(b.entityId);
        Click(CopyButton(ra));
        // Slot 0 keeps its 50 coal, slot 1 stays empty so coal is not in the station twice, and
        // slot 2 takes copper.
        Assert.Equal("2 slot(s) kept: they still hold another item", Click(CopyButton(rb)));
        Assert.Equal(new[] { Coal, 0, Copper }, b.storage.Take(3).Select(x => x.itemId));
        Assert.Equal(50, b.storage[0].count);
    }
}

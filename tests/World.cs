// The host's part for the tests: the plug-in is loaded once per run, and each test starts a game
// of its own on one planet, with the items and recipes it needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BasicModPack;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    public static Plugin Plugin { get; internal set; }

    static World()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "bug-basicmodpack-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        Host.CreateUI();
        Plugin = Host.LoadPlugin<Plugin>();
    }

    // Unloads the plug-in and loads it again, as a restart of the game does.
    public static void Reload()
    {
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Plugin.Features.Clear();
        Plugin = Host.LoadPlugin<Plugin>();
    }

    public static GameData Data => GameMain.data;
    public static Player Player => GameMain.mainPlayer;
    public static PlanetFactory Factory => GameMain.localPlanet.factory;

    // A new game on planet 103 with the player standing at the origin; a frame lets the plug-in see it.
    public static GameData NewGame(params ItemProto[] items)
    {
        LDB.items = new ProtoSet<ItemProto>(items);
        var data = new GameData();
        var planet = data.AddPlanet(103, "Test Planet");
        data.mainPlayer = new Player { planetData = planet };
        data.localPlanet = planet;
        Host.StartGame(data);
        Host.Frame();
        return data;
    }

    public static ItemProto Item(int id, string name, int stack = 100) => new ItemProto { ID = id, name = name, StackSize = stack };

    public static Feature Feature(string name) => Plugin.Features.First(f => f.Name == name);

    public static T Field<T>(string name) => (T)typeof(Plugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    public static GameObject Panel => Field<GameObject>("win");

    // Opens the panel with its hotkey when it is closed.
    public static void OpenPanel()
    {
        if (Panel == null || !Panel.activeSelf) Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
    }

    // Clicks the Apply of a feature's panel row and returns the tip it pops.
    public static string Apply(string feature)
    {
        OpenPanel();
        int tips = UIRealtimeTip.Tips.Count;
        Host.Click(Field<Dictionary<Feature, UIButton>>("applies")[Feature(feature)]);
        Assert.Equal(tips + 1, UIRealtimeTip.Tips.Count);
        return UIRealtimeTip.Tips.Last();
    }

    public static int Entity(int protoId, Vector3 pos, int modelIndex = 0) =>
        Factory.AddEntityData(new EntityData { protoId = protoId, modelIndex = modelIndex, pos = pos });

    public static IEnumerable<string> Texts(GameObject root) => root.GetComponentsInChildren<Text>().Select(t => t.text);

    public static IEnumerable<string> Errors => UnityEngine.Debug.Lines.Where(l => l.StartsWith("[Error"));
}

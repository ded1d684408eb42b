// The host's part in short: a game on one planet, the plug-in loaded as BepInEx loads it, a few
// frames, Ctrl+Shift+B once, then the open panel's texts, every tip and the log.
using System;
using System.IO;
using BasicModPack;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "bug-basicmodpack-example");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        Host.CreateUI();
        var data = new GameData();
        var planet = data.AddPlanet(103, "Sol - Planet II");
        data.mainPlayer = new Player { planetData = planet };
        data.localPlanet = planet;
        data.mainPlayer.package.AddItem(5001, 20, 0, out _);
        Host.LoadPlugin<Plugin>();
        Host.StartGame(data);
        for (int i = 0; i < 3; i++) Host.Frame();
        Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        Host.Frame();

        Console.WriteLine("== Panel ==");
        var panel = UIRoot.instance.uiGame.generatorWindow.transform.parent.Find("bug-window");
        foreach (var text in panel.GetComponentsInChildren<Text>()) Console.WriteLine(text.text);
        Console.WriteLine("== Tips ==");
        foreach (var tip in UIRealtimeTip.Tips) Console.WriteLine(tip);
        Console.WriteLine("== Log ==");
        foreach (var line in UnityEngine.Debug.Lines) Console.WriteLine(line);
    }
}

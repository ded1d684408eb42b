using BepInEx.Configuration;
using UnityEngine;

namespace BasicModPack;

/// <summary>Warns when a planet's power network cannot feed its loads.</summary>
public static class PowerAlert
{
    public static ConfigEntry<bool> Enabled;

    public const double Low = 0.9;        // consumerRatio below this raises the warning
    public const double Recovered = 0.95; // and above this it is withdrawn

    private static bool warned;
    private static int planet;

    /// <summary>The two thresholds form a band, so a network hovering at 90% does not keep re-announcing.</summary>
    public static bool Next(bool warned, double? ratio) =>
        ratio is double r && r < (warned ? Recovered : Low);

    /// <summary>Worst supplied ratio among the networks with demand on the player's current planet.</summary>
    public static void Tick()
    {
        // Checked once every 60 frames.
        if (!Enabled.Value || Time.frameCount % 60 != 0) return;

        var factory = GameMain.localPlanet?.factory;
        if (factory == null) { warned = false; return; }

        // A new planet starts unwarned.
        if (factory.planetId != planet) { planet = factory.planetId; warned = false; }

        var system = factory.powerSystem;
        double? worst = null;
        for (var i = 1; i < system.netCursor; i++)
        {
            var net = system.netPool[i];
            // Free slots hold an id other than their index; networks without demand are left out.
            if (net == null || net.id != i || net.energyRequired <= 0) continue;
            if (worst == null || net.consumerRatio < worst) worst = net.consumerRatio;
        }

        // A null worst withdraws the warning. At 0.92 a warned planet stays warned and an unwarned
        // one stays quiet.
        var now = warned
            ? Next(true, worst)
            : Next(false, worst);
        // Only the step into the warned state pops up; worst is not null whenever now is true.
        if (now && !warned)
            UIRealtimeTip.Popup(Lang.F("Low power on {0}: {1}% of demand met.", factory.planet.displayName, (int)(worst.Value * 100)), "ui-error");
        warned = now;
    }
}

/*
 * Every 300 frames while switched on, checks the stellar stations of every factory and pops up one
 * warning for those newly out of vessels, or out of warpers while logisticShipWarpDrive is set.
 * Keys of planet id, station index and shortage kind carry over between scans, so each shortage is
 * announced once until it clears.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BasicModPack;

/// <summary>Warns when an interstellar (stellar) station can no longer dispatch its ships.</summary>
public static class StationAlert
{
    public static ConfigEntry<bool> Enabled;
    private static GameData data;
    /// <summary>
    /// Replaced by each scan's set, so a station that recovers is announced again if it runs short
    /// later.
    /// </summary>
    private static HashSet<string> short_ = new HashSet<string>();

    /// <summary>
    /// Keeps what was already short and announces only the newly short.
    /// Orbital collectors and mining stations are skipped.
    /// </summary>
    public static void Tick()
    {
        if (!Enabled.Value || Time.frameCount % 300 != 0) return;

        // A different GameData instance starts with no remembered shortages.
        if (!ReferenceEquals(GameMain.data, data)) { data = GameMain.data; short_.Clear(); }

        var warper = GameMain.history.logisticShipWarpDrive;
        var now = new HashSet<string>();
        var gone = new List<string>();

        for (var f = 0; f < data.factoryCount; f++)
        {
            var factory = data.factories[f];
            var stations = factory?.transport?.stationPool;
            if (stations == null) continue;
            for (var s = 1; s < factory.transport.stationCursor; s++)
            {
                var st = stations[s];
                if (st == null || st.id != s || !st.isStellar || st.isCollector || st.isVeinCollector) continue;
                // A station with no vessels reports vessels; only one with vessels can report
                // warpers.
                var kind = st.idleShipCount + st.workShipCount == 0 ? "vessels"
                    : warper && st.warperCount == 0 ? "warpers" : null;
                if (kind == null) continue;
                var key = factory.planetId + "/" + s + "/" + kind;
                now.Add(key);
                if (!short_.Contains(key)) gone.Add(Name(factory, st) + " (" + Lang.T(kind) + ")");
            }
        }

        short_ = now;
        var list = string.Join(", ", gone.Take(3).ToArray());
        // With five newly short stations, three are named, followed by "and 2 more".
        if (gone.Count > 3) list = Lang.F("{0} and {1} more", list, gone.Count - 3);
        if (gone.Count > 0) UIRealtimeTip.Popup(Lang.F("Out of stock: {0}.", list), "ui-error");
    }

    private static string Name(PlanetFactory factory, StationComponent s)
    {
        var extra = factory.ReadExtraInfoOnEntity(s.entityId);
        // The entity's extra-info text when set, otherwise the planet name and station id.
        return string.IsNullOrEmpty(extra) ? factory.planet.displayName + " #" + s.id : extra;
    }
}

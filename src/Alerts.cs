/*
 * Two polled alerts, each run from a Tick that works only on every 60th or 300th frame. PowerAlert
 * takes the weakest power net that has demand on the local planet and warns once as it drops below
 * the low bar. Next acts as a two-threshold latch, so the warning stays quiet until power
 * recovers. StationAlert sweeps every factory's interstellar stations and keys each shortage by
 * planet, station and kind. It reports only keys that were absent from the previous sweep.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BasicModPack
{
    /// <summary>Warns once when a planet's power net can't meet demand. Nets with no demand are skipped.</summary>
    public static class PowerAlert
    {
        /// <summary>Warn below this; stay silent until back up to the higher bar.</summary>
        public const double Low = 0.9;
        public const double Recovered = 0.95;

        /// <summary>When on, warn as power drops below 90%.</summary>
        public static ConfigEntry<bool> Enabled;
        static bool warned;
        static int planet;

        /// <summary>Decide this check's state from where it was: below low to warn, it stays until back above recovered.</summary>
        public static bool Next(bool warned, double? ratio) => ratio.HasValue && ratio < (warned ? Recovered : Low);

        /// <summary>Checks the local planet's power nets every 60 frames; the state starts over on a different planet.</summary>
        public static void Tick()
        {
            if (!Enabled.Value || Time.frameCount % 60 != 0) return;
            var player = GameMain.localPlanet?.factory;
            // With no factory here the state is reset, so the next planet can warn at once.
            if (player == null) { warned = false; return; }
            if (player.planetId != planet) { planet = player.planetId; warned = false; }

            double? worst = null;
            var power = player.powerSystem;
            // Slot 0 is never read, and a slot whose id differs from its index is treated as
            // empty.
            for (var n = 1; n < power.netCursor; n++)
            {
                var net = power.netPool[n];
                if (net == null || net.id != n || net.energyRequired <= 0) continue;
                // worst ends as the lowest consumerRatio, so one starved net is enough to warn.
                if (worst == null || net.consumerRatio < worst) worst = net.consumerRatio;
            }
            var low = Next(warned, worst);
            // The tip pops only on the change into low. The percent is truncated, so 0.857 shows
            // as 85.
            if (low && !warned) UIRealtimeTip.Popup(Lang.F("Low power on {0}: {1}% of demand met.", player.planet.displayName, (int)(worst.Value * 100)), "ui-error", 0);
            warned = low;
        }
    }

    /// <summary>Says, once per station, when one runs out of the ship or warper it needs.</summary>
    public static class StationAlert
    {
        /// <summary>When on, warn when a station has nothing to ship goods.</summary>
        public static ConfigEntry<bool> Enabled;
        static HashSet<string> short_ = new HashSet<string>();
        static GameData data;

        public static void Tick()
        {
            if (!Enabled.Value || Time.frameCount % 300 != 0) return;
            // a new game is a new set of factories and station ids -- don't keep what the other one already said, or we stay silent
            if (!ReferenceEquals(GameMain.data, data)) { data = GameMain.data; short_.Clear(); }
            var warper = GameMain.history.logisticShipWarpDrive;
            var now = new HashSet<string>();
            var names = new List<string>();
            for (var i = 0; i < data.factoryCount; i++)
            {
                var factory = data.factories[i];
                var pool = factory?.transport?.stationPool;
                if (pool == null) continue;
                for (var n = 1; n < factory.transport.stationCursor; n++)
                {
                    var station = pool[n];
                    if (station == null || station.id != n || !station.isStellar || station.isCollector || station.isVeinCollector) continue;
                    // Having no ships at all wins over having no warpers. Warpers count only once
                    // the warp-drive flag in history is set.
                    var missing = station.idleShipCount + station.workShipCount == 0 ? "vessels" : warper && station.warperCount == 0 ? "warpers" : null;
                    if (missing == null) continue;
                    var key = factory.planetId + "/" + n + "/" + missing;
                    now.Add(key);
                    // Only keys that were not already short in the last sweep are named.
                    if (!short_.Contains(key)) names.Add(Name(factory, station) + " (" + Lang.T(missing) + ")");
                }
            }
            // The set is replaced rather than added to, so a station that recovers and then runs
            // short again is reported again.
            short_ = now;
            var text = string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(names, 3)));
            // Example: five names show the first three followed by "and 2 more".
            if (names.Count > 3) text = Lang.F("{0} and {1} more", text, names.Count - 3);
            if (names.Count > 0) UIRealtimeTip.Popup(Lang.F("Out of stock: {0}.", text), "ui-error", 0);
        }

        static string Name(PlanetFactory factory, StationComponent s)
        {
            var label = factory.ReadExtraInfoOnEntity(s.entityId);
            // The entity's extra-info text wins; without it, the label is the planet name and the
            // station id.
            return string.IsNullOrEmpty(label) ? factory.planet.displayName + " #" + s.id : label;
        }
    }
}

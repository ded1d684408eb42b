/*
 * Carries out the one-time actions on buildings of the current planet within the player's
 * construction range. Each public action first calls Here, which fails unless the player's factory
 * is the local planet's, and otherwise supplies a squared-distance range test. The action then
 * walks its pool from id 1 below the cursor, skipping slots whose id differs from their index, and
 * returns a localized summary for a popup. Items come out of the player's package through Take.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BasicModPack
{
    // actions on what lies within the player's construction range
    public static class RangeActions
    {
        public const string NotLanded = "Land on a planet first.";
        /// <summary>
        /// Range is the mecha's buildArea around the player's position at call time, compared
        /// squared to avoid a root. Example: buildArea 80 gives 6400, so a building 60 away (3600)
        /// is in range.
        /// </summary>
        private static bool Here(out Player player, out PlanetFactory factory, out Func<Vector3, bool> inRange)
        {
            player = GameMain.mainPlayer;
            factory = player?.factory;
            inRange = null;
            if (factory == null || GameMain.localPlanet?.factory != factory || player.package == null) return false;
            var range2 = player.mecha.buildArea * player.mecha.buildArea;
            var at = player.position;
            inRange = pos => (pos - at).sqrMagnitude <= range2;
            return true;
        }

        // moves up to want from the player's package; returns how many were taken
        private static int Take(Player player, int item, int want, out int inc)
        {
            // After TakeTailItems, id and count are read as what was taken; if id no longer equals
            // the requested item, nothing counts and 0 is returned.
            inc = 0;
            // A zero or negative want, as for a full building, takes nothing.
            if (want <= 0) return 0;
            var id = item;
            var count = want;
            player.package.TakeTailItems(ref id, ref count, out inc);
            return id == item ? count : 0;
        }

        public static string FillStations()
        {
            Player player;
            PlanetFactory factory;
            Func<Vector3, bool> inRange;
            if (!Here(out player, out factory, out inRange)) return Lang.T(NotLanded);
            // Warpers are loaded only while logisticShipWarpDrive is set in the game history.
            var interstellar = GameMain.history.logisticShipWarpDrive;
            int drones = 0, ships = 0, warpers = 0, stations = 0;
            var pool = factory.transport.stationPool;
            for (var id = 1; id < factory.transport.stationCursor; id++)
            {
                var s = pool[id];
                // Collector stations are skipped; range is tested at the station entity's
                // position.
                if (s == null || s.id != id || s.isCollector || s.isVeinCollector || !inRange(factory.entityPool[s.entityId].pos)) continue;
                var before = drones + ships + warpers;
                int inc;
                int n;
                // Asks for capacity minus working and idle counts and adds what it gets as idle.
                // Example: 10 slots, 2 working and 3 idle ask for 5.
                n = Take(player, 5001, s.workDroneDatas.Length - s.workDroneCount - s.idleDroneCount, out inc);
                s.idleDroneCount += n;
                drones += n;
                if (s.isStellar)
                {
                    n = Take(player, 5002, s.workShipDatas.Length - s.workShipCount - s.idleShipCount, out inc);
                    s.idleShipCount += n;
                    ships += n;
                    if (interstellar)
                    {
                        n = Take(player, 1210, s.warperMaxCount - s.warperCount, out inc);
                        s.warperCount += n;
                        warpers += n;
                    }
                }
                // A station counts as filled only if this pass added something to it.
                if (drones + ships + warpers > before) stations++;
            }
            return stations > 0
                ? Lang.F("Stations: {0} filled with {1} drones, {2} vessels, {3} warpers.", stations, drones, ships, warpers)
                : Lang.T("Stations: nothing to fill (full, or none in your inventory).");
        }

        // tops up burning generators; an empty one gets the fitting fuel carried most
        public static string FuelGenerators()
        {
            Player player;
            PlanetFactory factory;
            Func<Vector3, bool> inRange;
            if (!Here(out player, out factory, out inRange)) return Lang.T(NotLanded);
            var pool = factory.powerSystem.genPool;
            int generators = 0, items = 0;
            for (var id = 1; id < factory.powerSystem.genCursor; id++)
            {
                ref var g = ref pool[id];
                // Skips generators without a fuel mask and those flagged gamma, wind or
                // photovoltaic.
                if (g.id != id || g.fuelMask == 0 || g.gamma || g.wind || g.photovoltaic || !inRange(factory.entityPool[g.entityId].pos)) continue;
                var fuelId = g.fuelId;
                // An empty generator gets whichever fuel listed for its mask the player carries
                // most of; a loaded one only gets more of its current fuel.
                if (fuelId == 0)
                {
                    var fuels = ItemProto.fuelNeeds[g.fuelMask];
                    if (fuels == null) continue;
                    fuelId = Most(fuels, player.package.GetItemCount);
                    if (fuelId == 0) continue;
                }
                var fuel = LDB.items.Select(fuelId);
                int inc;
                // Tops up to one stack: stack 100 with 30 loaded asks for 70; an item LDB does not
                // know asks for a negative amount and takes nothing.
                var took = Take(player, fuelId, (fuel?.StackSize ?? 0) - g.fuelCount, out inc);
                if (took == 0) continue;
                if (g.fuelId == 0)
                    g.SetNewFuel(fuelId, (short)took, (short)inc);
                else
                {
                    g.fuelCount += (short)took;
                    g.fuelInc += (short)inc;
                }
                generators++;
                items += took;
            }
            return generators > 0
                ? Lang.F("Generators: {0} fuelled with {1} items.", generators, items)
                : Lang.T("Generators: nothing to fuel (full, or no fitting fuel carried).");
        }

        /// <summary>
        /// Returns the id with the highest positive count, keeping the first on ties, or 0 when
        /// nothing is carried. Example: counts 0, 12, 12 give the second id.
        /// </summary>
        public static int Most(int[] ids, Func<int, int> count)
        {
            var best = 0;
            var bestCount = 0;
            foreach (var id in ids)
            {
                var n = count(id);
                if (n <= bestCount) continue;
                bestCount = n;
                best = id;
            }
            return best;
        }

        // the destroyed buildings' remains and the fog bases the game allows to remove (the others are left where they are)
        public static string ClearRuins()
        {
            PlanetFactory factory;
            Func<Vector3, bool> inRange;
            Player player;
            if (!Here(out player, out factory, out inRange)) return Lang.T(NotLanded);
            var removable = factory.GetRemovableDFGBaseRuinIds();
            int count = 0;
            for (var id = 1; id < factory.ruinCursor; id++)
            {
                var r = factory.ruinPool[id];
                // Ruins of model 406 are removed only when GetRemovableDFGBaseRuinIds lists them;
                // every other ruin in range is removed.
                if (r.id != id || !inRange(r.pos) || (r.modelIndex == 406 && !removable.Contains(id))) continue;
                factory.RemoveRuinWithComponet(id);
                count++;
            }
            return count > 0 ? Lang.F("Ruins: {0} cleared.", count) : Lang.T("Ruins: none in range.");
        }

        // 0 removes the limit
        public static string StorageLimit(string value)
        {
            PlanetFactory factory;
            Func<Vector3, bool> inRange;
            Player player;
            if (!Here(out player, out factory, out inRange)) return Lang.T(NotLanded);
            int open;
            // Blank, non-numeric or negative input returns a hint instead of acting.
            if (!int.TryParse(value?.Trim(), out open) || open < 0) return Lang.T("Storage limit: type the number of open slots first (0 removes the limit).");
            var pool = factory.factoryStorage.storagePool;
            int count = 0;
            for (var id = 1; id < factory.factoryStorage.storageCursor; id++)
            {
                var s = pool[id];
                // Storages whose entity has a nonzero battleBaseId are left alone.
                if (s == null || s.id != id || factory.entityPool[s.entityId].battleBaseId != 0 || !inRange(factory.entityPool[s.entityId].pos)) continue;
                // SetBans gets the number of slots to ban, size minus open: a 30-slot box with 5
                // typed bans 25; 0 lifts the ban.
                s.SetBans(open == 0 ? 0 : s.size - open);
                count++;
            }
            return count > 0
                ? Lang.F(open == 0 ? "Storage limit: removed on {0} storages." : "Storage limit: {0} storages open {1} slots each.", open == 0 ? (object)count : count, open)
                : Lang.T("Storage limit: no storage in range.");
        }
    }
}

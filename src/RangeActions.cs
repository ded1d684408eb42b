/*
 * Runs actions on buildings near the player, using the player's inventory. Each action first calls
 * Here, which confirms the player is in the local planet's factory and builds a range test from
 * the mecha's build area. It then walks one of the factory's pools and returns a message through
 * Lang. Items are removed from the inventory with Take. The fuel helpers keep generator counts
 * within short limits and filter fuels when a certain plugin is loaded. The ruin action consults
 * RemovableBaseRuins so that linked base ruins are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BasicModPack
{
    public static class RangeActions
    {
        /// <summary>
        /// Returned by every action when Here fails; it is passed to Lang.T like the other
        /// messages.
        /// </summary>
        public const string NotLanded = "Land on a planet first.";
        /// <summary>
        /// Stays null until the first check and then holds its result.
        /// </summary>
        static bool? hasGenesisBook;
        static readonly int[] AirlessThermalFuels = { 1801, 5206, 6216, 6217 };
        /// <summary>
        /// Checks the plugin table for one key a single time; later calls reuse the stored value.
        /// </summary>
        static bool HasGenesisBook() => hasGenesisBook ?? (hasGenesisBook = Chainloader.PluginInfos?.ContainsKey("org.LoShin.GenesisBook") == true).Value;
        /// <summary>
        /// Adds up room over the first min(size, grids.Length) slots and returns true as soon as
        /// the total reaches need. A partial stack of the item adds its free space. An empty slot
        /// with no filter, or this item's filter, adds a full stack: the slot's stackSize, else the
        /// stackSize argument, else the item's StackSize, at least 1. Example: need 100, a slot
        /// holding 80 of 100 and an empty 100-slot give 20, then 120, so true. long keeps the sum
        /// from overflowing.
        /// </summary>
        public static bool HasRoomFor(StorageComponent pkg, int itemId, int need = 1, int stackSize = 0)
        {
            if (need <= 0) return true;
            if (pkg?.grids == null || itemId <= 0) return false;
            int gridCount = Math.Min(pkg.size, pkg.grids.Length); long room = 0;
            for (int i = 0; i < gridCount; i++)
            {
                var grid = pkg.grids[i];
                if (grid.itemId == itemId) { if (grid.count < grid.stackSize && (room += grid.stackSize - grid.count) >= need) return true; }
                else if (grid.itemId == 0 && (grid.filter == 0 || grid.filter == itemId)
                        && (room += grid.stackSize > 0
                            ? grid.stackSize
                            : stackSize > 0 ? stackSize : Math.Max(1, LDB.items?.Select(itemId)?.StackSize ?? 1)) >= need) return true;
            }
            return false;
        }
        /// <summary>
        /// Works out how many fuel items can be added without breaking short limits. The count
        /// stays within min(stackSize, 32767), and fuelMask 32 is further capped at 1000. The inc
        /// stays low enough that ten per item still fits under 32767. Example: stack 100, count 30,
        /// inc 0 gives min(70, 3276) = 70. A full generator gives 0.
        /// </summary>
        public static int SafeFuelTake(int stackSize, int fuelCount, int fuelInc, int fuelMask)
        {
            if (stackSize <= 0) return 0;
            int stackLimit = fuelMask == 32 ? Math.Min(stackSize, 1000) : stackSize;
            int countLimit = Math.Min(stackLimit, 32767) - Math.Max(0, fuelCount), incLimit = (32767 - Math.Max(0, fuelInc)) / 10;
            return Math.Max(0, Math.Min(countLimit, incLimit));
        }
        /// <summary>
        /// True when the plugin is absent, when hasOxygen holds, or when the fuel is listed in
        /// AirlessThermalFuels.
        /// </summary>
        public static bool ThermalFuelAllowed(int fuelId, bool genesisBook, bool hasOxygen)
            => !genesisBook || hasOxygen || Array.IndexOf(AirlessThermalFuels, fuelId) >= 0;
        /// <summary>
        /// Fails unless the player's factory is the local planet's factory and the player has a
        /// package and a mecha. inRange compares squared distance with buildArea squared, measured
        /// from the position at this call, so later movement does not change it.
        /// </summary>
        static bool Here(out Player player, out PlanetFactory factory, out Func<Vector3, bool> inRange)
        {
            player = GameMain.mainPlayer; factory = player?.factory; inRange = null;
            if (factory == null || GameMain.localPlanet?.factory != factory || player.package == null || player.mecha == null) return false;
            float range2 = player.mecha.buildArea * player.mecha.buildArea; Vector3 at = player.position;
            inRange = position => (position - at).sqrMagnitude <= range2; return true;
        }
        /// <summary>
        /// Takes items from the end of the inventory and returns the count only if the taken id
        /// still matches item; otherwise it returns 0. A want of 0 or less takes nothing, so
        /// callers may pass a negative shortfall.
        /// </summary>
        static int Take(Player player, int item, int want, out int inc)
        {
            inc = 0; if (want <= 0) return 0; int id = item, count = want;
            player.package.TakeTailItems(ref id, ref count, out inc);
            return id == item ? count : 0;
        }

        public static string FillStations()
        {
            if (!Here(out var player, out var factory, out var inRange)) return Lang.T(NotLanded);
            var stations = factory.transport?.stationPool;
            if (stations == null || factory.entityPool == null || GameMain.history == null) return Lang.T("Stations: nothing to fill (full, or none in your inventory).");
            // Warpers are added only when the history flag logisticShipWarpDrive is set.
            bool warp = GameMain.history.logisticShipWarpDrive; int drones = 0, vessels = 0, warpers = 0, changed = 0;
            int count = Math.Min(factory.transport.stationCursor, stations.Length);
            for (int id = 1; id < count; id++)
            {
                // Skips collectors, vein collectors, and stations whose entity is missing or out
                // of range.
                var s = stations[id]; if (s == null || s.id != id || s.isCollector || s.isVeinCollector
                    || s.entityId <= 0 || s.entityId >= factory.entityPool.Length || !inRange(factory.entityPool[s.entityId].pos)) continue;
                int before = drones + vessels + warpers;
                // Item 5001 fills each free drone place: the length of workDroneDatas minus
                // working and idle drones.
                if (s.workDroneDatas != null) { int took = Take(player, 5001, s.workDroneDatas.Length - s.workDroneCount - s.idleDroneCount, out _); s.idleDroneCount += took; drones += took; }
                if (s.isStellar)
                {
                    // Vessels and warpers go only to stellar stations. Vessel capacity is the
                    // length of workShipDatas, capped at 64.
                    if (s.workShipDatas != null) { int cap = Math.Min(64, s.workShipDatas.Length); int took = Take(player, 5002, cap - s.workShipCount - s.idleShipCount, out _); s.idleShipCount += took; vessels += took; }
                    if (warp) { int took = Take(player, 1210, s.warperMaxCount - s.warperCount, out _); s.warperCount += took; warpers += took; }
                }
                // A station counts once, however many kinds of item it received.
                if (drones + vessels + warpers > before) changed++;
            }
            return changed > 0 ? Lang.F("Stations: {0} filled with {1} drones, {2} vessels, {3} warpers.", changed, drones, vessels, warpers)
                               : Lang.T("Stations: nothing to fill (full, or none in your inventory).");
        }

        public static string FuelGenerators()
        {
            if (!Here(out var player, out var factory, out var inRange)) return Lang.T(NotLanded);
            var generators = factory.powerSystem?.genPool;
            if (generators == null || factory.entityPool == null || ItemProto.fuelNeeds == null) return Lang.T("Generators: nothing to fuel (full, or no fitting fuel carried).");
            bool genesisBook = HasGenesisBook();
            var gas = factory.planet?.gasItems; bool hasOxygen = gas != null && Array.IndexOf(gas, 7019) >= 0;
            int fuelled = 0, items = 0;
            int count = Math.Min(factory.powerSystem.genCursor, generators.Length);
            for (int id = 1; id < count; id++)
            {
                // Skips generators whose mask does not index fuelNeeds, wind, gamma and
                // photovoltaic generators, and any out of range.
                ref var g = ref generators[id]; if (g.id != id || g.fuelMask <= 0 || g.fuelMask >= ItemProto.fuelNeeds.Length || g.gamma || g.wind || g.photovoltaic
                    || g.entityId <= 0 || g.entityId >= factory.entityPool.Length || !inRange(factory.entityPool[g.entityId].pos)) continue;
                // A generator with count 0 or no fuel id is treated as empty and gets a newly
                // chosen fuel. Any other generator is only topped up with its current fuel, which
                // is never swapped.
                bool empty = g.fuelCount <= 0 || g.fuelId == 0; int fuel = empty ? 0 : g.fuelId; short mask = g.fuelMask;
                if (fuel == 0)
                {
                    var set = ItemProto.fuelNeeds[mask]; if (set == null) continue;
                    // Picks the fitting fuel the player carries the most of. For mask 1, a fuel
                    // rejected by ThermalFuelAllowed counts as 0 and so is never picked.
                    fuel = Most(set, i => mask == 1 && !ThermalFuelAllowed(i, genesisBook, hasOxygen) ? 0 : player.package.GetItemCount(i)); if (fuel == 0) continue;
                }
                else if (mask == 1 && !ThermalFuelAllowed(fuel, genesisBook, hasOxygen)) continue;
                if (fuel <= 0 || fuel > 32767) continue;
                // want is 0 when the item has no known StackSize, so Take returns 0 and the
                // generator is skipped.
                int stack = LDB.items.Select(fuel)?.StackSize ?? 0, want = SafeFuelTake(stack, g.fuelCount, g.fuelInc, g.fuelMask);
                // took is the number of items taken, and inc is their combined inc value.
                int took = Take(player, fuel, want, out int inc); if (took == 0) continue;
                int incToAdd = Math.Max(0, Math.Min(32767, inc));
                // An empty generator gets the fuel set anew. Other generators have count and inc
                // added, each clamped to 32767 so it fits in a short.
                if (empty) g.SetNewFuel(fuel, (short)Math.Min(32767, took), (short)incToAdd);
                else { g.fuelCount = (short)Math.Min(32767, Math.Max(0, (int)g.fuelCount) + took); g.fuelInc = (short)Math.Min(32767, Math.Max(0, (int)g.fuelInc) + incToAdd); }
                fuelled++; items += took;
            }
            return fuelled > 0 ? Lang.F("Generators: {0} fuelled with {1} items.", fuelled, items)
                             : Lang.T("Generators: nothing to fuel (full, or no fitting fuel carried).");
        }

        /// <summary>
        /// Returns the id with the highest positive count, keeping the earlier id on ties. Returns
        /// 0 when no count is positive.
        /// </summary>
        public static int Most(int[] ids, Func<int, int> count) { int best = 0, most = 0; foreach (int id in ids) { int n = count(id); if (n > most) { most = n; best = id; } } return best; }
        /// <summary>
        /// Returns the model-406 ruins that may be cleared. It starts with all of them and drops
        /// any ruin still linked to a base whose CheckBaseCanRemoved returns a positive value. It
        /// also drops ruins linked through a geothermal generator's baseRuinId or a geothermal
        /// prebuild's first parameter.
        /// </summary>
        static HashSet<int> RemovableBaseRuins(PlanetFactory factory)
        {
            var ids = new HashSet<int>();
            int ruins = factory.ruinPool != null ? Math.Min(factory.ruinCursor, factory.ruinPool.Length) : 0;
            for (int id = 1; id < ruins; id++) if (factory.ruinPool[id].id == id && factory.ruinPool[id].modelIndex == 406) ids.Add(id);
            // With no model-406 ruins, the base, generator and prebuild scans are skipped.
            if (ids.Count == 0) return ids;
            var bases = factory.enemySystem?.bases;
            if (bases?.buffer != null)
            {
                int n = Math.Min(bases.cursor, bases.buffer.Length);
                for (int id = 1; id < n; id++)
                {
                    var b = bases.buffer[id];
                    if (b != null && b.id == id && b.ruinId > 0 && factory.enemySystem.CheckBaseCanRemoved(id) > 0) ids.Remove(b.ruinId);
                }
            }
            var generators = factory.powerSystem?.genPool;
            if (generators != null)
            {
                int n = Math.Min(factory.powerSystem.genCursor, generators.Length);
                for (int id = 1; id < n; id++) { ref var g = ref generators[id]; if (g.id == id && g.geothermal && g.baseRuinId != 0) ids.Remove(g.baseRuinId); }
            }
            var prebuilds = factory.prebuildPool; var descs = PlanetFactory.PrefabDescByModelIndex;
            if (prebuilds != null && descs != null)
            {
                int n = Math.Min(factory.prebuildCursor, prebuilds.Length);
                for (int id = 1; id < n; id++)
                {
                    ref var p = ref prebuilds[id];
                    if (p.id == id && p.modelIndex > 0 && p.modelIndex < descs.Length && descs[p.modelIndex] != null && descs[p.modelIndex].geothermal && p.parameters != null && p.parameters.Length > 0 && p.parameters[0] != 0) ids.Remove(p.parameters[0]);
                }
            }
            return ids;
        }
        public static string ClearRuins()
        {
            if (!Here(out var player, out var factory, out var inRange)) return Lang.T(NotLanded);
            if (factory.ruinPool == null) return Lang.T("Ruins: none in range.");
            var removableBaseRuins = RemovableBaseRuins(factory); HashSet<int> cleared = null; int count = 0;
            for (int id = 1, n = Math.Min(factory.ruinCursor, factory.ruinPool.Length); id < n; id++)
            { var d = factory.ruinPool[id]; if (d.id != id || !inRange(d.pos)) continue;
                // Geothermal vents spawn a base ruin. Keep it if its defence remains without the power source.
                if (d.modelIndex == 406 && !removableBaseRuins.Contains(id)) continue;
                // Cleared ids are collected so prebuilds can be unlinked afterwards.
                factory.RemoveRuinWithComponet(id); (cleared ?? (cleared = new HashSet<int>())).Add(id); count++; }
            // Prebuilds whose ruinId points at a cleared ruin are set to ruinId 0, so none keeps a
            // removed ruin's id.
            if (cleared != null && factory.prebuildPool != null)
                for (int id = 1, n = Math.Min(factory.prebuildCursor, factory.prebuildPool.Length); id < n; id++)
                    if (factory.prebuildPool[id].id == id && factory.prebuildPool[id].ruinId > 0 && cleared.Contains(factory.prebuildPool[id].ruinId))
                        factory.prebuildPool[id].ruinId = 0;
            return count > 0 ? Lang.F("Ruins: {0} cleared.", count) : Lang.T("Ruins: none in range.");
        }
        public static string StorageLimit(string value)
        {
            if (!Here(out var player, out var factory, out var inRange)) return Lang.T(NotLanded);
            // The input must be a whole number of 0 or more, parsed with the invariant culture.
            if (!int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int open) || open < 0) return Lang.T("Storage limit: type the number of open slots first (0 removes the limit).");
            var storages = factory.factoryStorage?.storagePool;
            if (storages == null || factory.entityPool == null) return Lang.T("Storage limit: no storage in range.");
            int count = 0;
            // Skips storages on battle bases and storages out of range. The number of banned slots
            // is size minus open, so a 30-slot storage with 10 open gets 20 bans; 0 clears the
            // bans. NotifyStorageChange follows each change.
            for (int id = 1, n = Math.Min(factory.factoryStorage.storageCursor, storages.Length); id < n; id++)
            { var s = storages[id]; if (s == null || s.id != id || s.entityId <= 0 || s.entityId >= factory.entityPool.Length || factory.entityPool[s.entityId].battleBaseId != 0 || !inRange(factory.entityPool[s.entityId].pos)) continue; s.SetBans(open == 0 ? 0 : s.size - open); s.NotifyStorageChange(); count++; }
            return count > 0 ? (open == 0 ? Lang.F("Storage limit: removed on {0} storages.", count) : Lang.F("Storage limit: {0} storages open {1} slots each.", count, open)) : Lang.T("Storage limit: no storage in range.");
        }
    }
}

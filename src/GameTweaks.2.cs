/*
 * Harmony patches that keep auto-replenish on for stations and distributors as they are created,
 * copied or loaded, and that stop the game's own replenish away from the local planet. A
 * round-robin in FixedUpdate tops up one local station or distributor from the player's inventory
 * every sixth tick. The shared cursor walks a single slot space in which stations come first and
 * distributors follow. A prefix on addon building clears a distributor's filter when the depot
 * below holds other items.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace BasicModPack
{
    /// <summary>Game tweaks: auto-replenish of drones, ships and couriers from the inventory on the local planet, and a distributor filter reset when its depot is built.</summary>
    public static class GameTweaks
    {
        internal static ConfigEntry<bool> AutoReplenish;
        internal static ConfigEntry<bool> DepotItem;
        internal static ConfigEntry<bool> PanelCopyPaste;

        public const int TicksPerBuilding = 6;
        /// <summary>
        /// tick counts fixed updates toward the next building, and cursor is the slot served last.
        /// </summary>
        static int tick, cursor;

        internal static void Apply()
        {
            var harmony = new Harmony("bug.dsp.basicmodpack.Game");
            harmony.PatchAll(typeof(GameTweaks));
            // PanelCopy is patched through the same Harmony instance.
            harmony.PatchAll(typeof(PanelCopy));
            Plugin.Log.LogInfo("Game tweaks patched (auto replenish " + AutoReplenish.Value + ", distributor item from depot " + DepotItem.Value + ", control panel copy/paste " + PanelCopyPaste.Value + ")");
        }

        // stationId 0 / dispenserId 0 just skip that part
        static void TurnOn(PlanetTransport t, int stationId, int dispenserId)
        {
            if (stationId > 0)
            {
                var st = t.stationPool[stationId];
                // Slots whose id does not match the index are skipped as empty, and collectors
                // never get the flags.
                if (st != null && st.id == stationId && !st.isCollector && !st.isVeinCollector)
                {
                    st.droneAutoReplenish = true;
                    st.shipAutoReplenish = true;
                }
            }
            if (dispenserId > 0)
            {
                var d = t.dispenserPool[dispenserId];
                if (d != null && d.id == dispenserId) d.courierAutoReplenish = true;
            }
        }

        // new stations and distributors start with auto-replenish on
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewStationComponent))]
        static void NewStation(PlanetTransport __instance, StationComponent __result)
        {
            if (AutoReplenish.Value && __result != null) TurnOn(__instance, __result.id, 0);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewDispenserComponent))]
        static void NewDispenser(PlanetTransport __instance, int __result)
        {
            // __result is the new distributor's id; a result of 0 skips it.
            if (AutoReplenish.Value) TurnOn(__instance, 0, __result);
        }

        // copied building parameters would overwrite the flags: turn them on again
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildingParameters), nameof(BuildingParameters.ApplyPrebuildParametersToEntity))]
        static void Copied(int entityId, PlanetFactory factory)
        {
            if (!AutoReplenish.Value || factory?.entityPool == null) return;
            // The entity's station and dispenser ids decide which part is turned on; an id of 0
            // skips that part.
            TurnOn(factory.transport, factory.entityPool[entityId].stationId, factory.entityPool[entityId].dispenserId);
        }

        // loaded stations and distributors get the flags too
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.Import))]
        static void Loaded(PlanetTransport __instance)
        {
            if (!AutoReplenish.Value) return;
            // Slot 0 is never touched in either pool.
            for (var i = 1; i < __instance.stationCursor; i++) TurnOn(__instance, i, 0);
            for (var i = 1; i < __instance.dispenserCursor; i++) TurnOn(__instance, 0, i);
        }

        // with the tweak on, the game's own replenish runs only for the local planet
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.EntityAutoReplenishIfNeeded))]
        static bool EntityFill(PlanetFactory __instance) => !AutoReplenish.Value || IsLocal(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.StationAutoReplenishIfNeeded))]
        static bool StationFill(PlanetFactory __instance) => !AutoReplenish.Value || IsLocal(__instance);

        static bool IsLocal(PlanetFactory f) => f != null && f.planet != null && f.planet == GameMain.localPlanet;

        // one station or distributor every few ticks, round-robin
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameMain), nameof(GameMain.FixedUpdate))]
        static void Step()
        {
            // ++tick runs only while the tweak is on and the game runs unpaused, so paused time
            // does not count toward the six ticks.
            if (!AutoReplenish.Value || !GameMain.isRunning || GameMain.isPaused || ++tick < TicksPerBuilding) return;
            tick = 0;
            var data = GameMain.data;
            var factory = data?.localPlanet?.factory;
            var package = data?.mainPlayer?.package;
            // Nothing runs while the guide is running.
            if (factory?.transport == null || package == null || data.guideRunning) return;
            var pt = factory.transport;
            cursor = NextSlot(cursor, pt.stationCursor, pt.dispenserCursor);
            if (cursor < pt.stationCursor)
            {
                var st = pt.stationPool[cursor];
                if (st == null || st.id != cursor || st.isCollector || st.isVeinCollector) return;
                // The missing count is capacity, the length of the work data array, minus idle and
                // working units. Only what is actually taken is added to idle.
                if (st.droneAutoReplenish) st.idleDroneCount += Take(package, 5001, st.workDroneDatas.Length - st.idleDroneCount - st.workDroneCount);
                if (st.isStellar && st.shipAutoReplenish) st.idleShipCount += Take(package, 5002, st.workShipDatas.Length - st.idleShipCount - st.workShipCount);
            }
            else
            {
                // Slots from the station count upward map to distributor index cursor minus
                // stations; NextSlot never yields distributor index 0.
                var i = cursor - pt.stationCursor;
                var d = pt.dispenserPool[i];
                if (d == null || d.id != i || !d.courierAutoReplenish) return;
                d.idleCourierCount += Take(package, 5003, d.workCourierDatas.Length - d.idleCourierCount - d.workCourierCount);
            }
        }

        /// <summary>Next slot over stations, then distributors: starts at 1 and skips the slot of distributor 0.</summary>
        public static int NextSlot(int cursor, int stations, int dispensers)
        {
            var slots = stations + dispensers;
            if (++cursor >= slots) cursor = 1;
            // Example: 3 stations and 2 distributors give slots 1 to 4. After 2 comes 3, which is
            // distributor 0, so 4 is returned; after 4 comes 5, which wraps to 1.
            if (cursor == stations) cursor = cursor + 1 < slots ? cursor + 1 : 1;
            return cursor;
        }

        /// <summary>Takes up to `missing` of the item from the inventory; returns how many were taken.</summary>
        static int Take(StorageComponent package, int item, int missing)
        {
            // Nothing is asked of the package when none are missing or none are carried.
            if (missing <= 0 || package.GetItemCount(item) <= 0) return 0;
            var id = item;
            var n = missing;
            var inc = 0;
            package.TakeTailItems(ref id, ref n, ref inc, false);
            // After the call, n is read as the count taken, and it is counted only when id still
            // names the item.
            return id == item && n > 0 ? n : 0;
        }

        // a distributor built on a depot that doesn't hold its filter item gets its filter cleared
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.OnAddonBuilt))]
        static void AddonBuilt(PlanetFactory __instance, int entityId)
        {
            if (!DepotItem.Value) return;
            // As a prefix, this clears the filter before the game's own handling of the built
            // addon.
            var dId = __instance.entityPool[entityId].dispenserId;
            var d = dId > 0 ? __instance.transport.dispenserPool[dId] : null;
            if (d == null || d.id != dId || d.storage == null) return;
            // Example: a filter naming item X over a depot that holds only Y is cleared to 0. An
            // empty depot, or a filter of 0, leaves it as it is.
            if (ShouldRepick(d.filter, DepotItems(d.storage))) d.filter = 0;
        }

        /// <summary>Repick when the filter names an item the depot doesn't hold while it holds others.</summary>
        public static bool ShouldRepick(int filter, List<int> depot) => filter > 0 && depot.Count > 0 && !depot.Contains(filter);

        static List<int> DepotItems(StorageComponent top)
        {
            var items = new List<int>();
            var bottom = top.bottomStorage;
            // Walks from the top storage down through previousStorage, stopping after
            // bottomStorage or at null.
            for (var s = top; s != null; s = ReferenceEquals(s, bottom) ? null : s.previousStorage)
                for (var i = 0; i < s.size; i++)
                {
                    var id = s.grids[i].itemId;
                    // Each item is listed once, in order of first appearance.
                    if (id > 0 && s.grids[i].count > 0 && !items.Contains(id)) items.Add(id);
                }
            return items;
        }
    }
}

/*
 * Keeps the auto-replenish switches on for logistics stations and distributors, tops them up from
 * the player's inventory, and clears a copied distributor item that the depot below lacks. Harmony
 * postfixes on station creation, distributor creation, parameter pasting and transport import turn
 * the drone, ship and courier switches on. Prefixes let the game's own replenish methods run only
 * for the planet being shown. A FixedUpdate postfix advances the shared tick and cursor to fill
 * one building per TicksPerBuilding updates. The OnAddonBuilt prefix compares a new distributor's
 * filter with the items found by walking its storage stack.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace BasicModPack
{
    public static class GameTweaks
    {
        /// <summary>
        /// Every patch reads .Value on each call, so changing a switch at runtime changes behaviour
        /// at once without repatching.
        /// </summary>
        internal static ConfigEntry<bool> AutoReplenish;
        internal static ConfigEntry<bool> DepotItem;
        internal static ConfigEntry<bool> PanelCopyPaste;

        /// <summary>
        /// While this is true, Copied returns early and the replenish switches of the pasted
        /// building are left as the paste set them; Reset clears it.
        /// </summary>
        internal static bool ApplyingTemplate;

        /// <summary>
        /// Held so Unapply removes exactly the patches made under this instance; stays null until
        /// Apply runs.
        /// </summary>
        private static Harmony harmony;

        /// <summary>
        /// Step acts only on every sixth counted FixedUpdate, so with many buildings a full pass
        /// takes about six updates per building.
        /// </summary>
        public const int TicksPerBuilding = 6;
        /// <summary>
        /// Both counters persist across frames and across planets, which is why Reset zeroes them
        /// and NextSlot restarts a cursor that has run past the current planet's range.
        /// </summary>
        private static int tick;
        private static int cursor;

        internal static void Apply()
        {
            // PatchAll(Type) applies the attributed patch methods declared in the given class, so
            // both GameTweaks and PanelCopy patches are owned by this one instance.
            harmony = new Harmony("bug.dsp.basicmodpack.Game");
            harmony.PatchAll(typeof(GameTweaks));
            harmony.PatchAll(typeof(PanelCopy));
            Plugin.Log.LogInfo("Game tweaks patched (auto replenish " + AutoReplenish.Value
                + ", distributor item from depot " + DepotItem.Value
                + ", control panel copy/paste " + PanelCopyPaste.Value + ")");
        }

        internal static void Unapply()
        {
            // The null-conditional makes Unapply harmless before Apply or when it is called twice.
            harmony?.UnpatchSelf();
            harmony = null;
        }

        // called when a run starts so one planet's cursor means nothing on the next
        public static void Reset()
        {
            tick = 0;
            cursor = 0;
            ApplyingTemplate = false;
        }

        // Turns auto replenish on for every building that is created or loaded: built,
        // dragged out with ctrl, or strung by a blueprint alike.
        private static void TurnOn(PlanetTransport t, int stationId, int dispenserId)
        {
            if (t == null)
            {
                return;
            }

            if (stationId > 0 && t.stationPool != null && stationId < t.stationPool.Length)
            {
                StationComponent station = t.stationPool[stationId];
                // The id check skips pool slots whose component does not carry that index, and
                // collector stations are excluded so their switches are never touched.
                if (station != null && station.id == stationId && !station.isCollector && !station.isVeinCollector)
                {
                    station.droneAutoReplenish = true;
                    station.shipAutoReplenish = true;
                }
            }

            if (dispenserId > 0 && t.dispenserPool != null && dispenserId < t.dispenserPool.Length)
            {
                DispenserComponent dispenser = t.dispenserPool[dispenserId];
                if (dispenser != null && dispenser.id == dispenserId)
                {
                    dispenser.courierAutoReplenish = true;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewStationComponent))]
        private static void NewStation(PlanetTransport __instance, StationComponent __result)
        {
            if (AutoReplenish.Value && __result != null)
            {
                // A dispenser id of 0 fails the dispenserId > 0 test in TurnOn, so only the
                // station branch runs.
                TurnOn(__instance, __result.id, 0);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewDispenserComponent))]
        private static void NewDispenser(PlanetTransport __instance, int __result)
        {
            if (AutoReplenish.Value)
            {
                TurnOn(__instance, 0, __result);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildingParameters), nameof(BuildingParameters.ApplyPrebuildParametersToEntity))]
        private static void Copied(int entityId, PlanetFactory factory)
        {
            // Rejects ids outside entityPool before it is indexed, and returns while
            // ApplyingTemplate is set.
            if (!AutoReplenish.Value || ApplyingTemplate || factory?.entityPool == null
                || entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                return;
            }

            // An entity that is neither a station nor a distributor has both ids 0, so TurnOn
            // changes nothing for it.
            TurnOn(factory.transport, factory.entityPool[entityId].stationId, factory.entityPool[entityId].dispenserId);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.Import))]
        private static void Loaded(PlanetTransport __instance)
        {
            if (!AutoReplenish.Value || __instance == null)
            {
                return;
            }

            // Index 0 of each pool is never used, so both loops start at 1 and stop below the
            // cursor; TurnOn's id check skips empty or freed slots.
            for (int i = 1; i < __instance.stationCursor; i++)
            {
                TurnOn(__instance, i, 0);
            }
            for (int i = 1; i < __instance.dispenserCursor; i++)
            {
                TurnOn(__instance, 0, i);
            }
        }

        // The game's own fill runs only for the planet being shown; elsewhere it is skipped.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.EntityAutoReplenishIfNeeded))]
        private static bool EntityFill(PlanetFactory __instance) => !AutoReplenish.Value || IsLocal(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.StationAutoReplenishIfNeeded))]
        private static bool StationFill(PlanetFactory __instance) => !AutoReplenish.Value || IsLocal(__instance);

        private static bool IsLocal(PlanetFactory f)
        {
            // Compares the planet reference with the shown planet, so a factory whose planet is
            // unset never counts as local.
            return f != null && f.planet != null && f.planet == GameMain.localPlanet;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameMain), nameof(GameMain.FixedUpdate))]
        private static void Step()
        {
            // Because of short-circuiting, ++tick runs only when every earlier test passes, so
            // paused or stopped time is not counted toward the next building.
            if (!AutoReplenish.Value || !GameMain.isRunning || GameMain.isPaused || DSPGame.IsMenuDemo
                || ++tick < TicksPerBuilding)
            {
                return;
            }
            tick = 0;

            GameData data = GameMain.data;
            Player player = data?.mainPlayer;
            PlanetFactory f = data?.localPlanet?.factory;
            StorageComponent package = player?.package;
            if (f?.transport == null || package == null || !player.isAlive || data.guideRunning)
            {
                return;
            }

            PlanetTransport t = f.transport;
            // Cursors of 1 or less mean only the unused slot 0 exists; returning here leaves the
            // cursor as it was.
            if (t.stationCursor <= 1 && t.dispenserCursor <= 1)
            {
                return;
            }

            // One building every few ticks, cycling through the stations and then the distributors.
            cursor = NextSlot(cursor, t.stationCursor, t.dispenserCursor);
            // NextSlot returns 0 only when there is nothing to visit, which the check above
            // already mostly excludes.
            if (cursor <= 0)
            {
                return;
            }

            if (cursor < t.stationCursor)
            {
                if (t.stationPool == null || cursor >= t.stationPool.Length)
                {
                    return;
                }
                StationComponent station = t.stationPool[cursor];
                if (station == null || station.id != cursor || station.isCollector || station.isVeinCollector)
                {
                    return;
                }

                if (station.droneAutoReplenish && station.workDroneDatas != null)
                {
                    // Missing drones are capacity minus idle minus working; with 10 slots, 3 idle
                    // and 2 working, up to 5 are taken and added to the idle count.
                    station.idleDroneCount += Take(package, 5001,
                        station.workDroneDatas.Length - station.idleDroneCount - station.workDroneCount);
                }
                if (station.isStellar && station.shipAutoReplenish && station.workShipDatas != null)
                {
                    // Ship capacity is capped at 64 before subtracting; with 10 slots, 4 idle and
                    // 1 working, 5 are requested, and with 100 slots the cap of 64 applies
                    // instead.
                    station.idleShipCount += Take(package, 5002,
                        Math.Min(64, station.workShipDatas.Length) - station.idleShipCount - station.workShipCount);
                }
            }
            else
            {
                // Distributor slots follow the station slots after a one-index gap; with
                // stationCursor 3, cursor 4 gives distributor 1.
                int i = cursor - t.stationCursor;
                if (t.dispenserPool == null || i <= 0 || i >= t.dispenserCursor || i >= t.dispenserPool.Length)
                {
                    return;
                }
                DispenserComponent dispenser = t.dispenserPool[i];
                if (dispenser == null || dispenser.id != i || !dispenser.courierAutoReplenish
                    || dispenser.workCourierDatas == null)
                {
                    return;
                }

                // Same capacity arithmetic as the drones: slots minus idle minus working couriers.
                dispenser.idleCourierCount += Take(package, 5003,
                    dispenser.workCourierDatas.Length - dispenser.idleCourierCount - dispenser.workCourierCount);
            }
        }

        // Cycles 1..stations-1 (stations), then stations+1..stations+dispensers-1
        // (distributors), skipping the unused index 0 in both ranges. 0 means nothing to do.
        public static int NextSlot(int cursor, int stations, int dispensers)
        {
            // Example with stations 3 and dispensers 2 (total 5): from 0 the calls return 1, 2,
            // then 3 hits the gap and moves to 4, then 5 wraps to 1.
            if (stations <= 1 && dispensers <= 1)
            {
                return 0;
            }

            int total = stations + dispensers;
            // A cursor left over from a planet with more buildings is out of range here and
            // restarts from the beginning.
            if (cursor < 0 || cursor >= total)
            {
                cursor = 0;
            }

            cursor++;
            if (cursor >= total)
            {
                cursor = 1;
            }
            // Index stations stands for distributor 0, which is never used, so it is skipped,
            // wrapping to 1 when the gap is the last index.
            if (cursor == stations)
            {
                cursor = cursor + 1 >= total ? 1 : cursor + 1;
            }

            // Landing on the gap after the skip only happens when there is nothing else to visit,
            // and 0 tells the caller to do nothing.
            return cursor == stations ? 0 : cursor;
        }

        private static int Take(StorageComponent package, int item, int missing)
        {
            // A zero or negative count, which happens when a building is full or over capacity,
            // and an empty inventory both add nothing.
            if (missing <= 0 || package.GetItemCount(item) <= 0)
            {
                return 0;
            }

            int id = item;
            int want = missing;
            package.TakeTailItems(ref id, ref want, out _);
            // After the call, id and want are read as the item and count actually taken; if the
            // item differs or nothing came out, the building's counts stay unchanged, and the
            // returned inc value is discarded.
            return id == item && want > 0 ? want : 0;
        }

        // A copied item that the depot below does not hold is cleared, so the
        // distributor picks its item from the depot.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.OnAddonBuilt))]
        private static void AddonBuilt(PlanetFactory __instance, int entityId)
        {
            // As a prefix this runs before OnAddonBuilt itself, so a cleared filter is what the
            // game sees when it finishes placing the building.
            if (!DepotItem.Value || __instance?.entityPool == null || __instance.transport?.dispenserPool == null
                || entityId <= 0 || entityId >= __instance.entityPool.Length)
            {
                return;
            }

            int id = __instance.entityPool[entityId].dispenserId;
            DispenserComponent dispenser = id > 0 && id < __instance.transport.dispenserPool.Length
                ? __instance.transport.dispenserPool[id] : null;
            if (dispenser == null || dispenser.id != id || dispenser.storage == null)
            {
                return;
            }

            // Example: filter 7 on a depot holding items 3 and 9 is cleared, but filter 9 is kept;
            // an empty depot or an unset filter leaves the filter alone.
            if (ShouldRepick(dispenser.filter, DepotItems(dispenser.storage)))
            {
                dispenser.filter = 0;
            }
        }

        private static List<int> DepotItems(StorageComponent top)
        {
            var items = new List<int>();
            StorageComponent bottom = top.bottomStorage;
            // Walks down from the top storage through previousStorage and stops after the bottom
            // storage; if bottomStorage is null, it walks until previousStorage is null.
            for (StorageComponent s = top; s != null; s = s == bottom ? null : s.previousStorage)
            {
                // Reads at most size grids and never past the grids array, so a short or missing
                // array ends the scan of that storage early.
                for (int i = 0; i < s.size && s.grids != null && i < s.grids.Length; i++)
                {
                    int id = s.grids[i].itemId;
                    if (id > 0 && s.grids[i].count > 0 && !items.Contains(id))
                    {
                        items.Add(id);
                    }
                }
            }
            return items;
        }

        public static bool ShouldRepick(int filter, List<int> depot)
        {
            // An empty depot list returns false, so a copied item is kept when there is nothing in
            // the stack to pick from.
            return filter > 0 && depot.Count > 0 && !depot.Contains(filter);
        }
    }
}

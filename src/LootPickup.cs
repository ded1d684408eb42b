/*
 * Collects nearby dropped loot by marking drops in the trash container, either on demand through
 * Run or every half second through Tick when enabled. Both go through Pick, which rebuilds
 * roomByItem from the player's package and reserves room from it drop by drop. It then walks the
 * trash pools, counting drops that are falling, filtered out or out of range. Wanted reads the
 * pick filters that SetFilter writes through Next. Reset clears the timer and the shared room
 * table.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace BasicModPack
{
    // Ground loot near the player is collected by marking each drop to expire (expire = 35). A drop is only
    // marked when it lies on the local planet, within build range, is wanted by the item filter and still
    // fits into the inventory.
    public static class LootPickup
    {
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Maps item ID to how many more units the package can take. It is reused between calls and
        /// rebuilt at the start of every Pick.
        /// </summary>
        static readonly Dictionary<int, long> roomByItem = new Dictionary<int, long>();
        /// <summary>
        /// Compared with Time.unscaledTime, so the half-second period ignores Time.timeScale.
        /// </summary>
        static float nextTick;

        public static void Reset()
        {
            // With 0, the next Tick passes its time check and scans at once.
            nextTick = 0;
            roomByItem.Clear();
        }

        // Runs a hand pick and reports what was taken and what was left.
        public static string Run()
        {
            // A null filter counts as wanted here, because null != 0 is true for a nullable int.
            var n = Pick(true, out var why, out var far, out var kept, out var falling);
            // why is set only when the player or planet is missing, or when the inventory was full
            // and nothing was marked.
            if (why != null) return why;
            var s = n == 0 ? Lang.T("Pickup: nothing to pick up in range.") : Lang.F("Pickup: {0} items on their way.", n);
            // These are counts of drops, not of item units, and they are added only when one of
            // them is non-zero.
            if (far + kept + falling > 0) s += " " + Lang.F("Left: {0} out of range, {1} kept by the item filter, {2} still falling.", far, kept, falling);
            return s;
        }

        public static void Tick()
        {
            if (Enabled.Value && Time.unscaledTime >= nextTick)
            {
                // Setting the next time before the scan limits automatic pickup to one scan per
                // half second.
                nextTick = Time.unscaledTime + 0.5f;
                Pick(false, out _, out _, out _, out _);
            }
        }

        public enum FilterMode { All, None, Invert, Random }

        /// <summary>
        /// Invert maps 1 to 0 and anything else, null included, to 1. Random and any other value
        /// fall through to a fair 0 or 1.
        /// </summary>
        public static int Next(FilterMode mode, Nullable<int> current, System.Random random)
        {
            switch (mode)
            {
                case FilterMode.Invert: return current == 1 ? 0 : 1;
                case FilterMode.None: return 0;
                case FilterMode.All: return 1;
            }
            return random.Next(2);
        }

        // Writes the pick filter for every known item. If the loot filter window is open, it is refreshed too.
        public static string SetFilter(FilterMode mode)
        {
            var picks = GameMain.mainPlayer?.controller?.actionPick?.pickFilters;
            var items = LDB.items?.dataArray;
            if (picks == null || items == null) return Lang.T("Land on a planet first.");
            // A single Random serves the whole loop, so each item draws its own value.
            var r = new System.Random();
            foreach (var it in items) if (it != null)
            {
                // An item with no entry is passed as null, so Invert sets it to 1.
                var current = picks.TryGetValue(it.ID, out var v) ? (Nullable<int>)v : null;
                picks[it.ID] = Next(mode, current, r);
            }
            var w = UIRoot.instance?.uiGame?.lootFilter;
            if (w != null && w.active)
            {
                var t = Traverse.Create(w);
                foreach (var name in new string[] { "GetFilterSettings", "RefreshIcons", "SetBufferData", "SetMaterialProps" })
                    t.Method(name).GetValue();
            }
            return Lang.T(mode == FilterMode.Invert ? "Item filter: inverted; the rest is picked up automatically." :
                          mode == FilterMode.None ? "Item filter: no item is picked up." :
                          mode == FilterMode.All ? "Item filter: every item is picked up automatically." :
                          "Item filter: each item set at random.");
        }

        // A hand pick takes any item whose filter is not 0. Automatic pickup takes items whose filter is 1,
        // and item 1099 unless its filter is 0.
        public static bool Wanted(int item, Nullable<int> filter, bool manual)
        {
            // && binds before ||. With a null filter, a hand pick takes the item, and automatic
            // pickup takes only item 1099.
            return manual ? filter != 0 : filter == 1 || item == 1099 && filter != 0;
        }

        static int Pick(bool manual, out string why, out int far, out int kept, out int falling)
        {
            why = null; far = kept = falling = 0;
            var p = GameMain.mainPlayer;
            var planet = GameMain.localPlanet;
            var ts = GameMain.data?.trashSystem?.container;
            // A dead player or a missing package or mecha gets the same message as being
            // off-planet.
            if (p == null || planet == null || ts == null || p.package?.grids == null || p.mecha == null || !p.isAlive)
            {
                why = Lang.T("Land on a planet first.");
                return 0;
            }
            var objs = ts.trashObjPool;
            var data = ts.trashDataPool;
            // Bounding by the cursor and both pool lengths keeps every index below valid for objs
            // and data alike.
            var last = objs == null || data == null ? 0 : Math.Min(ts.trashCursor, Math.Min(objs.Length, data.Length));
            if (last <= 0) return 0;

            // How much of each item the package can still take. Partly filled stacks and empty filtered slots
            // give room for their item; empty unfiltered slots are shared by all items.
            var room = roomByItem;
            var freeUnfiltered = 0;
            // Item 1099 is always accepted without using room. Example: need 250, room 30, stack
            // 100 gives a shortage of 220, so 3 free slots are taken and room becomes 300 - 220 =
            // 80.
            bool TryReserve(int itemId, int count)
            {
                if (itemId == 1099) return true;
                var need = Math.Max(1, count);
                var got = room.TryGetValue(itemId, out var v) ? v : 0L;
                if (got >= need)
                {
                    room[itemId] = got - need;
                    return true;
                }
                // Falls back to a stack size of 1 when the lookup fails, so the slot division
                // never divides by zero.
                var size = Math.Max(1, LDB.items?.Select(itemId)?.StackSize ?? 1);
                var shortage = need - got;
                var slots = (shortage + size - 1) / size;
                if (slots > freeUnfiltered) return false;
                freeUnfiltered -= (int)slots;
                room[itemId] = slots * size - shortage;
                return true;
            }

            // Clearing here keeps reservations from an earlier Pick from reducing this one.
            room.Clear();
            var pak = p.package;
            var gridCount = Math.Min(pak.size, pak.grids.Length);
            for (var i = 0; i < gridCount; i++)
            {
                var g = pak.grids[i];
                // Full stacks add nothing. An empty slot with a filter adds a whole stack of its
                // filtered item.
                if (g.itemId > 0 && g.count < g.stackSize) room[g.itemId] = (room.TryGetValue(g.itemId, out var v) ? v : 0L) + (g.stackSize - g.count);
                else if (g.itemId == 0)
                {
                    if (g.filter == 0) freeUnfiltered++;
                    else
                    {
                        // An empty slot can report a stack size of 0, so the item table's stack
                        // size is used instead.
                        var size = g.stackSize > 0 ? g.stackSize : Math.Max(1, LDB.items?.Select(g.filter)?.StackSize ?? 1);
                        room[g.filter] = (room.TryGetValue(g.filter, out var have) ? have : 0L) + size;
                    }
                }
            }

            var filters = p.controller?.actionPick?.pickFilters;
            // The squared build range is compared with sqrMagnitude, which avoids a square root
            // per drop.
            var range2 = p.mecha.buildArea * p.mecha.buildArea;
            var origin = p.position;
            var count = 0;
            var blocked = false;
            for (var i = 0; i < last; i++)
            {
                var item = objs[i].item;
                // Only drops with a negative expire are taken, so a drop marked by an earlier scan
                // is neither marked nor reserved again.
                if (item <= 0 || objs[i].expire >= 0) continue;
                if (data[i].landPlanetId != planet.astroId) { if (data[i].landPlanetId == 0 && data[i].nearPlanetId == planet.id) falling++; continue; }
                var filter = filters != null && filters.TryGetValue(item, out var v) ? (int?)v : null;
                // The filter is checked before distance, so a far drop that is filtered out counts
                // as kept, not far.
                if (!Wanted(item, filter, manual)) { kept++; continue; }
                if ((objs[i].rPos - origin).sqrMagnitude > range2) { far++; continue; }
                // A drop that does not fit does not stop the loop: a later drop of another item
                // may still have room.
                if (!TryReserve(item, objs[i].count)) { blocked = true; continue; }
                objs[i].expire = 35;
                count++;
            }
            // Full is reported only when nothing at all was marked.
            if (count == 0 && blocked)
            {
                why = Lang.T("Pickup: inventory full.");
                return 0;
            }
            if (count > 0 && p.transform != null) VFAudio.Create("knock-1", p.transform, Vector3.zero, true, 3, -1, -1);
            return count;
        }
    }
}

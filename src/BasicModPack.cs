/*
 * Each static class exposes Tick or Run as its entry point and keeps its own static state.
 * PowerAlert and StationAlert poll the loaded game on unscaled-time throttles and raise one tip
 * per newly found shortfall. AutoUpgrade makes a single pass over nearby belts and sorters and
 * returns a status message. BeltCounter builds, refreshes and positions a cursor label each time
 * it ticks. The alerts and the counter read their ConfigEntry on every Tick, so those entries must
 * be bound before the first call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;

namespace BasicModPack
{
    /// <summary>
    /// Warns once when the weakest power network on the local planet falls short of demand, checked
    /// once per second.
    /// </summary>
    public static class PowerAlert
    {
        public static ConfigEntry<bool> Enabled;
        public const  double Low = 0.9, Recovered = 0.95;   // hysteresis: no flicker on the point
        static bool warned; static int planet; static float nextTick;

        /// <summary>
        /// Returns whether the warning should be on after this reading: off with no reading,
        /// otherwise the threshold depends on the current state. From off, 0.92 stays off because
        /// it is not below 0.9; from on, 0.92 stays on because it is below 0.95, and only 0.95 or
        /// more clears it.
        /// </summary>
        public static bool Next(bool warned, double? ratio)
            => ratio is double r ? warned ? r < Recovered : r < Low : false;

        public static void Reset()
        {
            warned    = false;
            planet    = 0;
            nextTick  = 0;
        }

        public static void Tick()
        {
            // Unscaled time keeps the one-second poll running whatever the time scale is.
            if (!Enabled.Value || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            PlanetFactory factory = GameMain.localPlanet?.factory;
            PowerSystem power = factory?.powerSystem;
            if (power?.netPool == null) { warned = false; return; }       // landing screen etc
            if (factory.planetId != planet)                               // another planet: start over
            { planet = factory.planetId; warned = false; }

            // Ends up as the lowest consumerRatio among networks with demand; it stays null when
            // there are none, which Next treats as no warning.
            double? bad = null;
            int last = Math.Min(power.netCursor, power.netPool.Length);   // net 0 is the "no network"
            for (int n = 1; n < last; n++)                                // placeholder: never scan 0
            {
                PowerNetwork net = power.netPool[n];
                // Skips freed slots whose id does not match and networks with no demand, so an
                // idle network never triggers a warning.
                if (net == null || net.id != n || net.energyRequired <= 0) continue;
                // Keeps the first ratio, then only strictly smaller ones.
                if (bad != null && !(net.consumerRatio < bad)) continue;
                bad = net.consumerRatio;
            }
            bool low = Next(warned, bad);
            // Pops only on the off-to-on transition, so a lasting shortage warns once; the
            // percentage truncates, so 0.874 shows as 87.
            if (low && !warned && factory.planet != null)
                UIRealtimeTip.Popup(Lang.F("Low power on {0}: {1}% of demand met.",
                    factory.planet.displayName, (int)(bad.Value * 100)), "ui-error");
            // Stored even when no popup fires, so the hysteresis state carries into the next tick.
            warned = low;
        }
    }

    // An interstellar station with no vessels, or with no warpers once warp drive is known:
    // say so, once per shortfall. Polled every 5 seconds; vessels in transit count as present.
    public static class StationAlert
    {
        public static ConfigEntry<bool> Enabled;
        static GameData data;
        static float nextTick;
        /// <summary>
        /// Keys of the shortfalls seen on the previous poll; scratch collects this poll's keys, and
        /// the two sets are swapped afterwards.
        /// </summary>
        static HashSet<long> shortfalls = new HashSet<long>();
        static HashSet<long> scratch = new HashSet<long>();
        static readonly List<string> news = new List<string>();

        public static void Reset() { data = null; shortfalls.Clear(); scratch.Clear(); news.Clear(); nextTick = 0; }

        public static void Tick()
        {
            if (!Enabled.Value || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 5f;
            GameData g = GameMain.data;
            // With no game loaded, all state is dropped, so a later load starts with nothing
            // remembered.
            if (g?.factories == null || GameMain.history == null) { Reset(); return; }
            if (!ReferenceEquals(g, data)) { data = g; shortfalls.Clear(); }   // rebuilt data means a fresh save
            // When false, the warper count is ignored and only vessels matter.
            bool canWarp = GameMain.history.logisticShipWarpDrive;
            scratch.Clear(); news.Clear();
            int last = Math.Min(g.factoryCount, g.factories.Length);
            for (int f = 0; f < last; f++)
            {
                PlanetFactory factory = g.factories[f];
                StationComponent[] pool = factory?.transport?.stationPool;
                if (pool == null) continue;
                int stations = Math.Min(factory.transport.stationCursor, pool.Length);
                for (int i = 1; i < stations; i++)                          // pool[0] is junk
                {
                    StationComponent s = pool[i];
                    // Checks only interstellar stations that are not collectors; freed slots fail
                    // the id check.
                    if (s == null || s.id != i || !s.isStellar || s.isCollector || s.isVeinCollector) continue;
                    // Missing vessels take precedence over missing warpers, so a station lacking
                    // both reports vessels. Once vessels arrive, the key changes to reason 2 and
                    // warpers get their own alert.
                    int reason = (s.idleShipCount + s.workShipCount) == 0 ? 1
                               : (canWarp && s.warperCount == 0) ? 2 : 0;
                    if (reason == 0) continue;
                    // Packs planet id, station index and reason into one key: planet 103, station
                    // 5, reason 2 gives (103 << 24) | 20 | 2. The fields stay apart while the
                    // index is below 2^22.
                    long key = ((long)factory.planetId << 24) | ((uint)i << 2) | (uint)reason;
                    scratch.Add(key);
                    if (!shortfalls.Contains(key)) news.Add(Name(factory, s) + " (" + Lang.T(reason == 1 ? "vessels" : "warpers") + ")");
                }
            }
            HashSet<long> was = shortfalls;
            shortfalls = scratch; scratch = was;                               // whatever did not recompute is recovered
            if (news.Count == 0) return;                                   // only new shortfalls interrupt
            // Lists at most three names; with five new shortfalls, the first three are joined and
            // "and 2 more" is appended.
            int n = Math.Min(3, news.Count);
            string names = string.Join(", ", news.GetRange(0, n).ToArray());
            if (news.Count > 3) names = Lang.F("{0} and {1} more", names, news.Count - 3);
            UIRealtimeTip.Popup(Lang.F("Out of stock: {0}.", names), "ui-error");
        }

        // "Sol - Planet II #3", or the user's own name when they gave the station one
        static string Name(PlanetFactory factory, StationComponent s)
        {
            // A non-empty custom name wins. Otherwise the name is the planet's display name, or
            // "#" plus the planet id when planet is null, followed by the station id.
            string custom = factory.ReadExtraInfoOnEntity(s.entityId);
            return custom != null && custom.Length > 0 ? custom
                : ((factory.planet?.displayName) ?? "#" + factory.planetId) + " #" + s.id;
        }
    }

    /// <summary>
    /// Replaces in-range belts and sorters with the highest grade the player has both unlocked and
    /// holds.
    /// </summary>
    public static class AutoUpgrade
    {
        public static string Run()
        {
            Player player = GameMain.mainPlayer;
            PlanetFactory factory = player?.factory;
            PlayerAction_Build action = player?.controller?.actionBuild;
            if (factory == null || GameMain.localPlanet?.factory != factory || player.package == null || action == null)
                return Lang.T("Land on a planet first.");
            GameHistoryData history = GameMain.history;
            if (history == null || factory.entityPool == null || player.mecha == null) return Lang.T("Land on a planet first.");
            float area = player.mecha.buildArea;
            // Squared so it can be compared with sqrMagnitude without a square root; a build area
            // of 80 gives 6400.
            float reach = area * area;
            Vector3 at = player.position;
            EntityData[] entities = factory.entityPool;
            int count = 0;
            bool full = false;
            int last = Math.Min(factory.entityCursor, entities.Length);
            for (int id = 1; id < last; id++)
                {
                    // Skips freed slots and anything that is neither a belt nor an inserter.
                    if (entities[id].id != id || (entities[id].beltId == 0 && entities[id].inserterId == 0)) continue;
                    if ((entities[id].pos - at).sqrMagnitude > reach) continue;
                    ItemProto proto = LDB.items.Select((int)entities[id].protoId);
                    if (proto == null || !proto.canUpgrade || proto.Upgrades == null) continue;
                    int best = BestGrade(proto.Grade, proto.Upgrades,
                        i => history.ItemUnlocked(i) ? player.package.GetItemCount(i) : 0);
                    if (best == proto.Grade) continue;
                    // The first time there is no room, the whole scan stops and the remaining
                    // entities are left as they are.
                    if (!RangeActions.HasRoomFor(player.package, proto.ID, 1, proto.StackSize)) { full = true; break; }   // refund has nowhere to go
                    // Only calls that report success are counted.
                    if (action.DoUpgradeObject(id, best, 0, out _)) count++;
                }
            // When the inventory fills up, the message reports the count even if it is zero.
            return count > 0 || full ? Lang.F(full ? "Upgrade: {0} upgraded; stopped, inventory full." : "Upgrade: {0} upgraded.", count)
                : Lang.T("Upgrade: nothing to upgrade in range.");
        }

        // Best grade you actually hold.
        public static int BestGrade(int grade, int[] upgrades, Func<int, int> count)
        {
            // Entry i-1 holds the item for grade i, and scanning down from the top returns the
            // highest held grade above the current one. With grade 1, three entries and only the
            // second held, i=3 fails and i=2 returns 2. Zero entries are skipped, and the current
            // grade comes back when nothing higher is held.
            for (int i = upgrades.Length; i > grade; i--)
                if (upgrades[i - 1] != 0 && count(upgrades[i - 1]) > 0) return i;
            return grade;
        }
    }

    // Total of what is carried, plus what the running drag will place, so overbuilding costs a glance.
    public static class BeltCounter
    {
        public static ConfigEntry<bool> Enabled;
        static Text label;
        /// <summary>
        /// The values last written to the label; its text is rebuilt only when one of them changes.
        /// </summary>
        static int lastItem = -1, lastCarried = -1, lastPlacing = -1;
        /// <summary>
        /// Starts as an impossible language so that the first comparison always differs.
        /// </summary>
        static Language lastLang = (Language)(-1);

        // "Belt mk.III: 12 to place, 37 carried (3 short)"
        public static string Line(string item, int carried, int placing)
            => placing <= 0 ? Lang.F("{0}: {1} carried", item, carried)
                : Lang.F("{0}: {1} to place, {2} carried", item, placing, carried)
                  + (placing > carried ? Lang.F(" ({0} short)", placing - carried) : "");

        public static void Tick()
        {
            // Hidden while disabled, while the pointer is over UI, or when no build item is
            // selected.
            if (!Enabled.Value || EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()
                || !TryCurrent(out ItemProto item, out int carried, out int placing))
            { Hide(); return; }
            if (label == null) Build();
            if (item.ID != lastItem || carried != lastCarried || placing != lastPlacing || Lang.Current != lastLang)
            { lastItem = item.ID; lastCarried = carried; lastPlacing = placing; lastLang = Lang.Current; label.text = Line(item.name, carried, placing); }
            // Moved to the end of its parent's children when shown, so it draws over its siblings.
            if (!label.gameObject.activeSelf) { label.gameObject.SetActive(true); label.transform.SetAsLastSibling(); }

            // Follow the cursor, kept inside the parent's rect.
            RectTransform panel = (RectTransform)label.transform.parent;
            // Falls back to a null camera when there is no overlay canvas.
            Camera cam = UIRoot.instance?.overlayCanvas != null ? UIRoot.instance.overlayCanvas.worldCamera : null;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(panel, Input.mousePosition, cam, out Vector2 local))
            {
                float w = Mathf.Max(80f, label.preferredWidth), h = Mathf.Max(22f, label.preferredHeight);
                Rect r = panel.rect;
                // Placed 24 units right of and below the cursor and kept 8 units inside the panel.
                // The Max stops the bounds from crossing when the label is wider than the panel;
                // for example, a 200-wide label allows x from xMin+8 to xMax-208.
                float x = Mathf.Clamp(local.x + 24f, r.xMin + 8f, Mathf.Max(r.xMin + 8f, r.xMax - w - 8f));
                // The lower bound keeps the label's height plus 8 above the panel's bottom edge.
                float y = Mathf.Clamp(local.y - 24f, r.yMin + h + 8f, r.yMax - 8f);
                label.rectTransform.localPosition = new Vector3(x, y, 0f);
            }
        }

        public static void Hide() { if (label != null && label.gameObject.activeSelf) label.gameObject.SetActive(false); }

        static bool TryCurrent(out ItemProto item, out int carried, out int placing)
        {
            item = null;
            carried = placing = 0;
            Player player = GameMain.mainPlayer;
            PlayerAction_Build action = player?.controller?.actionBuild;
            // Requires command mode 1 and a selected item; the carried count also includes the
            // stack held in hand.
            if (action == null || player.controller.cmd.mode != 1 || player.package == null) return false;
            item = LDB.items?.Select(player.controller.cmd.refId);
            if (item == null) return false;
            carried = player.package.GetItemCount(item.ID)
                    + (player.inhandItemId == item.ID ? player.inhandItemCount : 0);
            // Only a path tool yields a placing count; other tools leave it at 0, which Line shows
            // as carried only.
            if (action.activeTool is BuildTool_Path path && path.buildPreviews != null)
            {
                // Counts previews of the same item whose coverObjId is 0.
                foreach (BuildPreview q in path.buildPreviews)
                    if (q.item == item && q.coverObjId == 0)
                        placing++;
            }
            return true;
        }

        static void Build()
        {
            // Parented beside the generator window, under the same transform.
            Transform ui = UIRoot.instance.uiGame.generatorWindow.transform.parent;
            label = Ui.NewText(Ui.ValueTpl, ui, Vector2.zero, new Vector2(320f, 22f), TextAnchor.UpperLeft, "");
            label.name = "bug-build-counter";
            label.transform.SetAsLastSibling();
            label.color = Ui.Ink;
            label.fontSize = 14;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            // Forces the new label's empty text to be filled on this Tick even when the values
            // match the previous ones.
            lastItem = -1;
        }
    }
}

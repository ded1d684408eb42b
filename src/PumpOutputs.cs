/*
 * Lets a water pump feed belts on its side ports as well as its main port. On game start it copies
 * port poses onto the pump prefab and rebuilds, for each factory, a table of which side port feeds
 * which belt. Prefix patches catch the game's attempts to set a pump's insert target on a side
 * slot and store that target in the table instead, so the miner's own insertTarget only ever
 * serves the main port. Around each water miner update the insert target is hidden, and the
 * postfix then hands output to the main belt and the recorded side belts in turn.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BasicModPack
{
    public static class PumpOutputs
    {
        /// <summary>
        /// IsPump and RestorePorts test against PumpModel; SourceModel only lends its port poses.
        /// </summary>
        private const int PumpModel = 808, SourceModel = 119;
        private static Harmony harmony;
        /// <summary>
        /// Set once both prefabs are found and pass the checks. Later game starts then skip the
        /// port work, even when the copy was declined.
        /// </summary>
        private static bool portsRestored;
        /// <summary>
        /// For each factory, byMiner[minerId][port] holds the belt entity fed from that side port,
        /// and cursor[minerId] is where the next update starts. Index 0 of a row is unused, and a
        /// null row means no side port is set. Weak keys release an entry once its factory is no
        /// longer referenced.
        /// </summary>
        private static ConditionalWeakTable<PlanetFactory, Targets> targets = new ConditionalWeakTable<PlanetFactory, Targets>();
        private sealed class Targets { public int[][] byMiner = new int[0][]; public int[] cursor = new int[0]; }
        public static void Apply() { harmony = new Harmony("bug.dsp.basicmodpack.Pump"); harmony.PatchAll(typeof(PumpOutputs)); }
        public static void Unapply() { harmony?.UnpatchSelf(); harmony = null; }
        private static void RestorePorts()
        {
            if (portsRestored) return; PrefabDesc pump = LDB.models?.Select(PumpModel)?.prefabDesc, source = LDB.models?.Select(SourceModel)?.prefabDesc;
            if (pump == null || source == null || pump.minerType != EMinerType.Water || source.portPoses == null || pump.portPoses == null) return;
            // Poses are copied only when the pump has at least one port and fewer ports than the
            // source.
            portsRestored = true; if (pump.portPoses.Length >= source.portPoses.Length || pump.portPoses.Length == 0) return;
            // The first ports must sit at the same spot, within 0.01 units, since 0.0001 is a
            // squared distance. This way the main port keeps its position after the copy.
            if ((pump.portPoses[0].position - source.portPoses[0].position).sqrMagnitude > 0.0001f) { Plugin.Log.LogWarning("Pump side outputs: the large pump's main port is not the fractionator's first port; left as it is."); return; }
            // Cloning gives the pump its own array instead of sharing the source's array.
            pump.portPoses = (Pose[])source.portPoses.Clone();
            Plugin.Log.LogInfo("Pump side outputs: large water pump has " + pump.portPoses.Length + " belt outputs");
        }
        /// <summary>
        /// A pump is a live entity of PumpModel that is not a station and has a miner component.
        /// minerId is 0 whenever the method returns false.
        /// </summary>
        private static bool IsPump(PlanetFactory f, int entityId, out int minerId)
        { minerId = 0; if (f?.entityPool == null || entityId <= 0 || entityId >= f.entityCursor) return false; ref var e = ref f.entityPool[entityId]; if (e.id != entityId || e.modelIndex != PumpModel || e.stationId != 0) return false; minerId = e.minerId; return minerId > 0; }
        private static void Set(PlanetFactory f, int minerId, int port, int belt)
        {
            // Ports outside 1..15 are ignored. Clearing a port (belt 0) on a miner beyond the
            // table does nothing. Otherwise the outer array grows to the larger of minerId+1 and
            // double its length.
            if (port < 1 || port >= 16) return; var t = targets.GetOrCreateValue(f); var rows = t.byMiner; if (minerId >= rows.Length) { if (belt == 0) return; var c = new int[System.Math.Max(minerId + 1, rows.Length * 2)][]; Array.Copy(rows, c, rows.Length); rows = c; }
            // Each row is rebuilt as a new array long enough for the port, so a row read earlier
            // never changes. A row that ends up all zeros is stored as null, which BeforeUpdate
            // reads as unpatched. Example: an empty row with port 2 and belt 57 becomes [0,0,57].
            var row = rows[minerId]; var newRow = new int[System.Math.Max(port + 1, row?.Length ?? 0)]; if (row != null) Array.Copy(row, newRow, row.Length); newRow[port] = belt; rows[minerId] = Array.Exists(newRow, b => b != 0) ? newRow : null;
            // cursor is kept at least as long as byMiner, so AfterUpdate can index it by miner id.
            if (t.cursor.Length < rows.Length) { int[] c = new int[rows.Length]; Array.Copy(t.cursor, c, t.cursor.Length); t.cursor = c; }
            t.byMiner = rows;
        }

        /// <summary>
        /// Drops every old table and rebuilds the tables from the connections stored in the loaded
        /// factories.
        /// </summary>
        [HarmonyPatch(typeof(GameMain), nameof(GameMain.Begin)), HarmonyPrefix]
        private static void OnBegin()
        {
            try
            {
                RestorePorts(); targets = new ConditionalWeakTable<PlanetFactory, Targets>(); var data = GameMain.data; if (data?.factories == null) return;
                for (int n = 0; n < data.factoryCount; n++) { var f = data.factories[n]; var miners = f?.factorySystem?.minerPool; if (miners == null) continue;
                    for (int id = 1; id < f.factorySystem.minerCursor; id++) { if (miners[id].id != id || !IsPump(f, miners[id].entityId, out int _)) continue;
                        // Side slots 1 and 2 are read, and any belt found there is recorded. onSideBelt
                        // notes whether the miner's insertTarget currently points at one of those
                        // belts.
                        bool onSideBelt = false; for (int p = 1; p < 3; p++) { f.ReadObjectConn(miners[id].entityId, p, out var isOutput, out int b, out _); if (isOutput && b > 0 && f.entityPool[b].beltId > 0) { Set(f, id, p, b); onSideBelt |= miners[id].insertTarget == b; } }
                        f.ReadObjectConn(miners[id].entityId, 0, out var mainIsOutput, out int mainBelt, out _); if (!mainIsOutput || mainBelt <= 0 || f.entityPool[mainBelt].beltId <= 0) mainBelt = 0;
                        // insertTarget is reset to the main-port belt, or to 0 if there is none.
                        // This happens when it differs and either a main belt exists or it pointed
                        // at a side belt.
                        if (miners[id].insertTarget != mainBelt && (mainBelt > 0 || onSideBelt)) miners[id].insertTarget = mainBelt; } }
            }
            catch (Exception e) { Plugin.Log.LogError("Pump side outputs: " + e); }
        }
        /// <summary>
        /// Returning false skips the game's method, so a pump's side slot goes into the table
        /// instead of replacing insertTarget. A target of 0 or less clears the slot. Slot 0 and
        /// non-pumps pass through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), "ApplyInsertTarget"), HarmonyPrefix]
        private static bool OnInsertTarget(PlanetFactory __instance, int entityId, int insertTarget, int slotId)
        { if (slotId < 1 || !IsPump(__instance, entityId, out int id)) return true; Set(__instance, id, slotId, insertTarget > 0 ? insertTarget : 0); return false; }
        /// <summary>
        /// A positive target is diverted into the table only when it matches the belt connected on
        /// slot 1 or 2. Any other target, including the main belt, reaches the game's method.
        /// </summary>
        [HarmonyPatch(typeof(FactorySystem), "SetMinerInsertTarget"), HarmonyPrefix]
        private static bool OnMinerTarget(FactorySystem __instance, int minerId, int insertTarget)
        { var f = __instance.factory; if (insertTarget <= 0 || minerId <= 0 || minerId >= __instance.minerCursor) return true; int e = __instance.minerPool[minerId].entityId; if (!IsPump(f, e, out _)) return true; for (int p = 1; p < 3; p++) { f.ReadObjectConn(e, p, out _, out int b, out _); if (b == insertTarget) { Set(f, minerId, p, insertTarget); return false; } } return true; }
        /// <summary>
        /// The slot is cleared only when the removed entity is the belt recorded there. A slot
        /// already pointing at another belt stays as it is.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), "ApplyEntityDisconnection"), HarmonyPostfix]
        private static void OnDisconnect(PlanetFactory __instance, int otherEntityId, int removingEntityId, int otherSlotId)
        { if (otherSlotId < 1 || !IsPump(__instance, otherEntityId, out int id)) return; var rows = targets.GetOrCreateValue(__instance).byMiner; var row = id < rows.Length ? rows[id] : null; if (row != null && otherSlotId < row.Length && row[otherSlotId] == removingEntityId) Set(__instance, id, otherSlotId, 0); }
        /// <summary>
        /// The outer array is replaced by a copy with this entry nulled, instead of being written
        /// in place. A rows reference taken earlier therefore keeps its old contents.
        /// </summary>
        [HarmonyPatch(typeof(FactorySystem), "RemoveMinerComponent"), HarmonyPrefix]
        private static void OnRemoveMiner(FactorySystem __instance, int id) { var f = __instance.factory; if (f == null || !targets.TryGetValue(f, out var t) || id <= 0 || id >= t.byMiner.Length || t.byMiner[id] == null) return; var r = (int[][])t.byMiner.Clone(); r[id] = null; t.byMiner = r; }
        /// <summary>
        /// __state passes the hidden insertTarget to the postfix; -1 means nothing was changed.
        /// </summary>
        [HarmonyPatch(typeof(MinerComponent), "InternalUpdate"), HarmonyPrefix]
        private static void BeforeUpdate(ref MinerComponent __instance, PlanetFactory factory, out int __state)
        {
            __state = -1; if (__instance.type != EMinerType.Water || factory == null || !targets.TryGetValue(factory, out var t)) return;
            var rows = t.byMiner; if (__instance.id <= 0 || __instance.id >= rows.Length || rows[__instance.id] == null) return;
            // With insertTarget at 0, the game's update runs with no output target for this miner,
            // and the postfix handles the output.
            __state = __instance.insertTarget; __instance.insertTarget = 0;
        }
        [HarmonyPatch(typeof(MinerComponent), "InternalUpdate"), HarmonyPostfix]
        private static void AfterUpdate(ref MinerComponent __instance, PlanetFactory factory, float miningSpeed, int __state)
        {
            // The saved target is restored before any early return.
            if (__state < 0) return; __instance.insertTarget = __state; if (__instance.productCount <= 0 || __instance.productId <= 0 || __instance.period <= 0 || !targets.TryGetValue(factory, out var t)) return;
            var rows = t.byMiner; var cursors = t.cursor; int id = __instance.id; var row = id < rows.Length ? rows[id] : null; if (row == null || id >= cursors.Length) return;
            // cap is the most items one belt receives per update. It takes
            // (int)(36000000/period*miningSpeed - 0.01), divides by 1800, adds 1 and clamps to
            // 1..4. A value of 1800 gives 1799/1800+1 = 1, 3600 gives 2, and 9000 gives 5, clamped
            // to 4.
            int cap = Mathf.Clamp((int)((36000000.0 / __instance.period * miningSpeed) - 0.01f) / 1800 + 1, 1, 4); var pool = factory.entityPool; int n = row.Length, start = cursors[id] % n;
            // Each slot is tried once, starting at start. Slot 0 uses the restored main target and
            // the other slots use their recorded belts. Example: a row of length 3 with cursor 4
            // gives start 1 and the order 1, 2, 0.
            for (int p = 0; p < n && __instance.productCount > 0; p++) { int s = (start + p) % n, to = s == 0 ? __state : row[s];
                // Only a live entity with a belt receives items. InsertInto returns how many it
                // accepted, so anything refused stays in productCount.
                if (to > 0 && to < pool.Length && pool[to].id == to && pool[to].beltId > 0) { int amount = Math.Min(__instance.productCount, cap); __instance.productCount -= factory.InsertInto(to, 0, __instance.productId, (byte)amount, 0, out _); } }
            // The start moves one slot every update, even when nothing was inserted, so each belt
            // takes the first turn in rotation.
            cursors[id] = (start + 1) % n;
        }
    }
}

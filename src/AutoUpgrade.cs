/*
 * Scans every belt and sorter entity inside the mecha's build area. It asks the build action to
 * upgrade each one to the highest grade whose item is unlocked and carried, and counts successes
 * for the returned message. BestGrade is the pure choice the scan relies on.
 */
using System;
using UnityEngine;

namespace BasicModPack
{
    /// <summary>Upgrades belts and sorters within build range to the best grade carried.</summary>
    public static class AutoUpgrade
    {
        /// <summary>Build the upgrades now. Returns the result message.</summary>
        public static string Run()
        {
            var player = GameMain.mainPlayer;
            var factory = player?.factory;
            var action = player?.controller?.actionBuild;
            // Both the player's factory and the local planet's factory must exist and match, so
            // nothing runs away from a planet.
            if (factory == null || GameMain.localPlanet?.factory != factory || player.package == null || action == null) return Lang.T("Land on a planet first.");
            var history = GameMain.history;
            var range = player.mecha.buildArea;
            // Comparing squared distances avoids a square root per entity.
            var r2 = range * range;
            var center = player.position;
            var entities = factory.entityPool;
            var done = 0;
            var blocked = false;
            var result = 0;
            for (var id = 1; id < factory.entityCursor; id++)
            {
                if (entities[id].id != id || (entities[id].beltId == 0 && entities[id].inserterId == 0)) continue;
                if ((entities[id].pos - center).sqrMagnitude > r2) continue;
                var proto = LDB.items.Select(entities[id].protoId);
                if (proto == null || !proto.canUpgrade) continue;
                // Locked items read as zero carried, so they are never chosen.
                var want = BestGrade(proto.Grade, proto.Upgrades, item => history.ItemUnlocked(item) ? player.package.GetItemCount(item) : 0);
                if (want == proto.Grade) continue;
                // The scan stops at the first upgrade found while the package is full, and the
                // remaining entities are left untouched.
                if (player.package.isFull) { blocked = true; break; }
                if (action.DoUpgradeObject(id, want, 0, ref result)) done++;
            }
            if (done == 0 && !blocked) return Lang.T("Upgrade: nothing to upgrade in range.");
            return Lang.F(blocked ? "Upgrade: {0} upgraded; stopped, inventory full." : "Upgrade: {0} upgraded.", done);
        }

        /// <summary>The highest grade above the current one whose item is available; otherwise the current grade.</summary>
        public static int BestGrade(int grade, int[] upgrades, Func<int, int> count)
        {
            // Grade g uses upgrades[g - 1], searched from the top down to grade + 1, and zero
            // entries are skipped. Example: grade 1 with three upgrades, where only the second is
            // carried, returns 2.
            for (var g = upgrades.Length; g > grade; g--) if (upgrades[g - 1] != 0 && count(upgrades[g - 1]) > 0) return g;
            return grade;
        }
    }
}

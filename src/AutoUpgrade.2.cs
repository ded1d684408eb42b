using System.Linq;
using UnityEngine;

namespace BasicModPack;

/// <summary>Raises every upgradable belt and sorter in build range to the best tier you carry.</summary>
public static class AutoUpgrade
{
    /// <summary>Works within the construction range and stops once the inventory is full.</summary>
    public static string Run()
    {
        var player = GameMain.mainPlayer;
        var factory = player?.factory;
        if (factory == null || GameMain.localPlanet?.factory != factory || player.package == null || player.controller?.actionBuild is not PlayerAction_Build build)
            return Lang.T("Land on a planet first.");

        var history = GameMain.history;
        var area = player.mecha.buildArea;
        // Squared so it can be compared with sqrMagnitude.
        var radius = area * area;
        var center = player.position;
        var entities = factory.entityPool;
        var done = 0;
        var full = false;

        for (var id = 1; id < factory.entityCursor; id++)
        {
            if (entities[id].id != id || (entities[id].beltId == 0 && entities[id].inserterId == 0) || (entities[id].pos - center).sqrMagnitude > radius) continue;
            var item = LDB.items.Select(entities[id].protoId);
            if (item == null || !item.canUpgrade) continue;
            // Locked items count as none, so a locked tier is never picked.
            var grade = BestGrade(item.Grade, item.Upgrades, i => history.ItemUnlocked(i) ? player.package.GetItemCount(i) : 0);
            if (grade == item.Grade) continue;
            // A full inventory stops the pass, and the result reports the count so far.
            if (player.package.isFull) { full = true; break; }
            if (build.DoUpgradeObject(id, grade, 0, out _)) done++;
        }

        return done > 0 || full
            ? Lang.F(full ? "Upgrade: {0} upgraded; stopped, inventory full." : "Upgrade: {0} upgraded.", done)
            : Lang.T("Upgrade: nothing to upgrade in range.");
    }

    /// <summary>Highest upgrade grade above the current one for which the count finds an item.</summary>
    public static int BestGrade(int grade, int[] upgrades, System.Func<int, int> count)
    {
        // Grade g is upgrades[g - 1], and zeros are skipped. Nothing at or below the current grade
        // is returned. Example: grade 1 with upgrades {a, b, c} and only b carried gives 2.
        for (var g = upgrades.Length; g > grade; g--)
            if (upgrades[g - 1] != 0 && count(upgrades[g - 1]) > 0) return g;
        return grade;
    }
}

using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BasicModPack;

/// <summary>
/// Pulls dropped items inside the construction range toward the player.
/// </summary>
public static class LootPickup
{
    public static BepInEx.Configuration.ConfigEntry<bool> Enabled;

    /// <summary>
    /// How <see cref="SetFilter"/> fills the item filter: every item on, every item off,
    /// each item flipped, or each item set at random.
    /// </summary>
    public enum FilterMode { All, None, Invert, Random }

    public static string Run()
    {
        var picked = Pick(true, out var alert, out var far, out var kept, out var falling);
        // A message here means nothing was attempted, and it replaces the summary.
        if (alert != null) return alert;

        // Saying how many items are in range that are not being picked up keeps an empty click from looking broken.
        var msg = picked == 0 ? Lang.T("Pickup: nothing to pick up in range.") : Lang.F("Pickup: {0} items on their way.", picked);
        if (far + kept + falling > 0)
            msg += " " + Lang.F("Left: {0} out of range, {1} kept by the item filter, {2} still falling.", far, kept, falling);
        return msg;
    }

    /// <summary>
    /// While switched on, picks up on its own every 30 frames, as the item filter allows.
    /// </summary>
    public static void Tick()
    {
        // The automatic pass runs once every 30 frames.
        if (Enabled.Value && Time.frameCount % 30 == 0) Pick(false, out _, out _, out _, out _);
    }

    /// <summary>The filter value for one item under the given mode.</summary>
    public static int Next(FilterMode mode, int? current, System.Random random) => mode switch
    {
        FilterMode.Invert => current == 1 ? 0 : 1,
        FilterMode.None => 0,
        FilterMode.All => 1,
        _ => random.Next(2),
    };

    /// <summary>Sets the item filter of every item by the given mode.</summary>
    public static string SetFilter(FilterMode mode)
    {
        var filters = GameMain.mainPlayer?.controller?.actionPick?.pickFilters;
        if (filters == null) return Lang.T("Land on a planet first.");

        // One generator per call serves every item in the Random mode.
        var random = new System.Random();
        foreach (var item in LDB.items.dataArray)
            if (item != null)
            {
                // An item without an entry passes null, which Invert turns on.
                var current = filters.TryGetValue(item.ID, out var v) ? v : (int?)null;
                filters[item.ID] = Next(mode, current, random);
            }

        // An open filter window is refreshed to show the new settings.
        var window = UIRoot.instance.uiGame.lootFilter;
        if (window != null && window.active)
        {
            // The window's own refresh methods are called by name, in this order.
            var t = Traverse.Create(window);
            foreach (var method in new[] { "GetFilterSettings", "RefreshIcons", "SetBufferData", "SetMaterialProps" })
                t.Method(method).GetValue();
        }

        return Lang.T(mode switch
        {
            FilterMode.Invert => "Item filter: inverted; the rest is picked up automatically.",
            FilterMode.None => "Item filter: no item is picked up.",
            FilterMode.All => "Item filter: every item is picked up automatically.",
            _ => "Item filter: each item set at random.",
        });
    }

    /// <summary>Whether an item is to be picked up.</summary>
    public static bool Wanted(int item, int? filter, bool manual)
    {
        // The automatic pickup takes item 1099 and what the filter turns on.
        if (!manual) return item == 1099 || filter == 1;
        // Apply takes everything the filter does not turn off.
        return filter != 0;
    }

    /// <summary>Marks every loose trash object inside the build radius to fly to the player.</summary>
    private static int Pick(bool manual, out string why, out int far, out int kept, out int falling)
    {
        why = null;
        far = kept = falling = 0;
        var player = GameMain.mainPlayer;
        var planet = GameMain.localPlanet;
        var container = GameMain.data?.trashSystem?.container;
        if (player == null || planet == null || container == null || player.package == null || !player.isAlive)
        { why = Lang.T("Land on a planet first."); return 0; }

        // A full inventory takes nothing.
        if (player.package.isFull) { why = Lang.T("Pickup: inventory full."); return 0; }

        // The player's item filter; may be absent.
        var filters = player.controller?.actionPick?.pickFilters;

        var area = player.mecha.buildArea;
        var radius = area * area;
        var center = player.position;
        var pool = container.trashObjPool;
        var dataPool = container.trashDataPool;
        var picked = 0;

        for (var i = 0; i < container.trashCursor; i++)
        {
            var item = pool[i].item;
            // Empty slots are skipped. So are objects whose expire is already set, so an object
            // marked by an earlier pass is not marked or counted again.
            if (item <= 0 || pool[i].expire >= 0) continue;
            // Only items landed on this planet; those still falling toward it are counted.
            if (dataPool[i].landPlanetId != planet.astroId)
            {
                // A drop that has not landed yet and is near this planet counts as falling; all
                // other drops are ignored.
                if (dataPool[i].landPlanetId == 0 && dataPool[i].nearPlanetId == planet.id) falling++;
                continue;
            }
            // The filter is checked before distance, so an unwanted far item counts as kept, not
            // far.
            if (!Wanted(item, filters != null && filters.TryGetValue(item, out var f) ? f : (int?)null, manual)) { kept++; continue; }
            // Squared radius, compared without a square root.
            if ((pool[i].rPos - center).sqrMagnitude > radius) { far++; continue; }
            // Setting expire marks the object to fly to the player.
            pool[i].expire = 35;
            picked++;
        }

        // The sound plays only when something was marked, so an empty automatic pass stays silent.
        if (picked > 0) VFAudio.Create("knock-1", player.transform, Vector3.zero, true, 3, -1, -1L);
        return picked;
    }
}

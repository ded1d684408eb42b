/*
 * Stand-in for the game's player side: the player with its package, mecha, build and pick
 * actions, the replicator (MechaForge) and its task queue, and the dropped-item container. The
 * package stores, counts, takes and adds items slot by slot; the forge queues a task when the
 * package holds its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public StorageComponent package = new StorageComponent(60);
    public DeliveryPackage deliveryPackage = new DeliveryPackage();
    public PlayerPackageUtility packageUtility;
    public Mecha mecha = new Mecha();
    public PlayerController controller = new PlayerController();
    public PlanetData planetData;
    public Vector3 position;
    public bool isAlive = true;
    public int inhandItemId, inhandItemCount;
    public Transform transform = new GameObject("Player").transform;

    public Player()
    {
        mecha.forge = new MechaForge { player = this };
        controller.actionBuild = new PlayerAction_Build { player = this };
        packageUtility = new PlayerPackageUtility { player = this };
    }

    public PlanetFactory factory { get { return planetData?.factory; } }

    // Adds what fits into the package and returns how many went in.
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash)
    {
        return package.AddItem(itemId, count, inc, out _);
    }
}

public class Mecha
{
    public float buildArea = 80f;
    public MechaForge forge;
}

public struct CommandState
{
    public int mode, refId;
}

public class PlayerController
{
    public CommandState cmd;
    public PlayerAction_Build actionBuild;
    public PlayerAction_Pick actionPick = new PlayerAction_Pick();
}

public class PlayerAction_Pick
{
    // Item id to its loot filter: 1 picked up automatically, 0 never.
    public Dictionary<int, int> pickFilters = new Dictionary<int, int>();
}

public class BuildTool { }

public class BuildTool_Path : BuildTool
{
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
}

public class BuildPreview
{
    public ItemProto item;
    public int coverObjId;
}

public class PlayerAction_Build
{
    public Player player;
    public BuildTool activeTool;

    // The entity becomes the item of the given grade; one of it leaves the package and the old
    // item goes back in.
    public bool DoUpgradeObject(int objId, int grade, int upgrade, out int upgradeItemId)
    {
        upgradeItemId = 0;
        var f = player.factory;
        if (f == null || objId <= 0 || objId >= f.entityCursor || f.entityPool[objId].id != objId) return false;
        var old = LDB.items.Select(f.entityPool[objId].protoId);
        if (old?.Upgrades == null || grade < 1 || grade > old.Upgrades.Length) return false;
        int next = old.Upgrades[grade - 1];
        if (next == 0 || next == old.ID || player.package.TakeItem(next, 1, out _) < 1) return false;
        f.entityPool[objId].protoId = next;
        player.package.AddItem(old.ID, 1, 0, out _);
        upgradeItemId = next;
        return true;
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId, filter, count, inc, stackSize;
    }

    public int id, entityId, size, bans;
    public GRID[] grids;
    public StorageComponent previousStorage, bottomStorage;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    private static int StackOf(int itemId) { return Math.Max(1, LDB.items.Select(itemId)?.StackSize ?? 1); }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }

    // Fills stacks of the item first, then empty open slots that no filter keeps for another item.
    public int AddItem(int itemId, int count, int inc, out int remainInc)
    {
        remainInc = 0;
        int left = count, open = size - bans;
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < open && left > 0; i++)
            {
                ref var g = ref grids[i];
                bool fits = pass == 0 ? g.itemId == itemId : g.itemId == 0 && (g.filter == 0 || g.filter == itemId);
                if (!fits) continue;
                if (g.itemId == 0) { g.itemId = itemId; g.stackSize = StackOf(itemId); }
                int n = Math.Min(left, g.stackSize - g.count);
                g.count += n;
                left -= n;
            }
        return count - left;
    }

    // Takes from the last slots first; returns how many were taken.
    public int TakeItem(int itemId, int count, out int inc)
    {
        int id = itemId, n = count;
        TakeTailItems(ref id, ref n, out inc);
        return id == itemId ? n : 0;
    }

    // itemId 0 takes the item of the last filled slot. On return itemId and count are what was
    // taken (0 and 0 for nothing).
    public void TakeTailItems(ref int itemId, ref int count, out int inc)
    {
        inc = 0;
        int want = count, got = 0;
        for (int i = size - 1; i >= 0 && got < want; i--)
        {
            ref var g = ref grids[i];
            if (g.itemId == 0 || g.count == 0 || itemId != 0 && g.itemId != itemId) continue;
            itemId = g.itemId;
            int n = Math.Min(want - got, g.count);
            g.count -= n;
            got += n;
            if (g.count == 0) { g.itemId = 0; g.stackSize = 0; }
        }
        if (got == 0) itemId = 0;
        count = got;
    }

    // The last n slots are banned: nothing is added to them.
    public void SetBans(int n) { bans = Math.Max(0, Math.Min(size, n)); }

    public event Action onStorageChange;
    public void NotifyStorageChange() { onStorageChange?.Invoke(); }
}

public class DeliveryPackage
{
    public bool unlocked;
    public StorageComponent.GRID[] grids = new StorageComponent.GRID[0];
    public int activeCount;
    public bool IsGridActive(int index) { return index < activeCount; }
}

public class PlayerPackageUtility
{
    public Player player;

    // Takes from one delivery slot; count becomes what was taken.
    public void TakeItemFromAllPackages(int index, ref int itemId, ref int count, ref int inc, bool deliveryFirst)
    {
        ref var g = ref player.deliveryPackage.grids[index];
        if (g.itemId != itemId) { count = 0; return; }
        count = Math.Min(count, g.count);
        g.count -= count;
        if (g.count == 0) g.itemId = 0;
    }
}

public class ForgeTask
{
    public int recipeId, count, parentTaskIndex = -1;
    public int[] itemIds, itemCounts, served, productIds, productCounts;

    public ForgeTask(int recipeId, int count)
    {
        var r = LDB.recipes.Select(recipeId);
        this.recipeId = recipeId;
        this.count = count;
        itemIds = (int[])r.Items.Clone();
        itemCounts = (int[])r.ItemCounts.Clone();
        productIds = (int[])r.Results.Clone();
        productCounts = (int[])r.ResultCounts.Clone();
        served = new int[itemIds.Length];
    }
}

public class ForgeExtraItems
{
    // Items the queued child tasks make beyond what their parents take.
    public Dictionary<int, int> items = new Dictionary<int, int>();
}

// The replicator. It crafts a recipe from what the package holds: a task is queued with its inputs
// taken, or refused.
public class MechaForge
{
    public Player player;
    public List<ForgeTask> tasks = new List<ForgeTask>();
    public ForgeExtraItems extraItems = new ForgeExtraItems();
    public HashSet<int> bottleneckItems = new HashSet<int>();

    private static int Batches(RecipeProto r, StorageComponent package, HashSet<int> short_, int count)
    {
        int batches = int.MaxValue;
        for (int i = 0; i < r.Items.Length; i++)
        {
            if (r.ItemCounts[i] <= 0) continue;
            int n = package.GetItemCount(r.Items[i]) / r.ItemCounts[i];
            if (n < count) short_?.Add(r.Items[i]);
            batches = Math.Min(batches, n);
        }
        return batches;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ForgeTask AddTask(int recipeId, int count)
    {
        var r = LDB.recipes.Select(recipeId);
        if (r == null || count <= 0 || Batches(r, player.package, null, count) < count) return null;
        var task = new ForgeTask(recipeId, count);
        for (int i = 0; i < r.Items.Length; i++) if (r.ItemCounts[i] > 0) task.served[i] = player.package.TakeItem(r.Items[i], r.ItemCounts[i] * count, out _);
        tasks.Add(task);
        return task;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddTask(int recipeId, int count, bool predictBottleneckItems)
    {
        var r = LDB.recipes.Select(recipeId);
        if (predictBottleneckItems) bottleneckItems.Clear();
        return r != null && Batches(r, player.package, predictBottleneckItems ? bottleneckItems : null, count) >= count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PredictTaskCount(int recipeId, int maxShowing, bool predictBottleneckItems)
    {
        var r = LDB.recipes.Select(recipeId);
        if (predictBottleneckItems) bottleneckItems.Clear();
        return r == null ? 0 : Math.Min(maxShowing, Batches(r, player.package, predictBottleneckItems ? bottleneckItems : null, 1));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTaskWithTestPackage(int recipeId, int count, StorageComponent test)
    {
        var r = LDB.recipes.Select(recipeId);
        return r != null && Batches(r, test, null, count) >= count;
    }

    // The task leaves the queue and what it was served goes back to the package.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelTask(int index)
    {
        var task = tasks[index];
        tasks.RemoveAt(index);
        for (int i = 0; i < task.itemIds.Length; i++) if (task.served[i] > 0) player.package.AddItem(task.itemIds[i], task.served[i], 0, out _);
        CalculateExtra();
    }

    public void CalculateExtra()
    {
        var made = new Dictionary<int, long>();
        foreach (var t in tasks.Where(t => t.parentTaskIndex >= 0))
            for (int i = 0; i < t.productIds.Length; i++) made[t.productIds[i]] = made.GetValueOrDefault(t.productIds[i]) + (long)t.count * t.productCounts[i];
        foreach (var t in tasks)
            for (int i = 0; i < t.itemIds.Length; i++)
                if (made.ContainsKey(t.itemIds[i])) made[t.itemIds[i]] -= (long)t.count * t.itemCounts[i] - t.served[i];
        extraItems.items.Clear();
        foreach (var kv in made) if (kv.Value > 0) extraItems.items[kv.Key] = (int)kv.Value;
    }
}

public struct TrashObject
{
    public int item, count, expire;
    public Vector3 rPos;
}

public struct TrashData
{
    public int landPlanetId, nearPlanetId;
}

public class TrashContainer
{
    public TrashObject[] trashObjPool = new TrashObject[64];
    public TrashData[] trashDataPool = new TrashData[64];
    public int trashCursor;

    // A drop of count items lying on a planet (landPlanetId 0 while still falling); expire -1 until picked.
    public int NewTrash(TrashObject obj, TrashData data)
    {
        obj.expire = -1;
        trashObjPool[trashCursor] = obj;
        trashDataPool[trashCursor] = data;
        return trashCursor++;
    }
}

public class TrashSystem
{
    public TrashContainer container = new TrashContainer();
}

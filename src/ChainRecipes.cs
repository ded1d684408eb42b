/*
 * Swaps each intermediate item's hand-craft recipe for the route that scores best against the
 * carried stock, before the game checks, predicts, tests or queues a forge craft. Harmony prefixes
 * run Choose, which walks the target's input tree through Visit and RefineDirectInputs and writes
 * choices into ItemProto.handcraft through Set. The original recipes are kept in swaps so Restore
 * and RestoreAll can undo them. Postfixes then raise failed or low native answers by dry-running
 * stock consumption (TryConsume, MaxBatchesForChosen and the multi-round simulators) or by calling
 * ChainPlanner. All state is static and shared: a depth counter blocks re-entry, and stamps,
 * hashes and generation counters decide when cached stock, candidates and results must be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BasicModPack
{
    public static class ChainRecipes
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// A null entry counts as enabled, through AllRecipesActive; when off, recipes with
        /// dark-fog inputs are dropped from candidate lists unless the item is Basic.
        /// </summary>
        public static ConfigEntry<bool> IncludeAllRecipes;
        /// <summary>
        /// Upper bound on rounds for the multi-round simulators, so a stock that keeps yielding a
        /// little more each round still ends.
        /// </summary>
        public const int MaxSimulationRounds = 64;
        /// <summary>
        /// Bumped after every handled AddTask and by RestoreAll; it is folded into QueueStamp, so
        /// any stamp-keyed cache goes stale whenever it changes.
        /// </summary>
        public static int QueueChangeSeq;
        /// <summary>
        /// Set while Scores is using the shared score* dictionaries; a nested Scores call that sees
        /// it true allocates private dictionaries instead of clearing the ones in use.
        /// </summary>
        static bool scoreScratchInUse;
        /// <summary>
        /// Item id to every recipe with positive input that produces it, built by Index; Candidates
        /// filters this down to researched hand-craft recipes.
        /// </summary>
        static Dictionary<int, List<MakerEntry>> makers;
        /// <summary>
        /// The recipe array that makers was built from; a different array reference from LDB means
        /// the recipe set was replaced and the index is rebuilt.
        /// </summary>
        static RecipeProto[] indexed;
        /// <summary>
        /// depth counts active forge hooks (0 or 1 in practice, because EnterCore refuses to nest).
        /// pass is bumped once per Choose walk so chosenIn can tell which items were already
        /// decided in this walk. lastRecipeId and refinedRecipeId guard repeated walks and
        /// refinements of the same target.
        /// </summary>
        static int depth, pass, lastRecipeId, refinedRecipeId;
        /// <summary>
        /// Hash of the stock last read into have by Carried; compared against several cached copies
        /// to detect inventory changes.
        /// </summary>
        static long stockHash;
        /// <summary>
        /// simBaseIsNoQueue records which mode's stock simBaseStock currently holds. warned limits
        /// error logging to one message. The delivery flags cache the one-time plugin probe.
        /// </summary>
        static bool simBaseIsNoQueue, warned, deliveryChecked, deliveryModLoaded;
        /// <summary>
        /// Read by reflection from the delivery-slot plugin; null means the field was not found,
        /// and HasDeliverySlotsTweaks treats that as on.
        /// </summary>
        static ConfigEntry<bool> useLogisticSlots;

        /// <summary>
        /// Records, per item, the recipe this code wrote into handcraft (Set) and what was there
        /// before, so a restore only undoes a swap that is still in place.
        /// </summary>
        class Swap
        {
            public RecipeProto Original, Set;
            public int OriginalCount;
        }

        static readonly List<RecipeProto> EmptyRecipes = new List<RecipeProto>(0);
        /// <summary>
        /// Item id to its active Swap; an entry exists only while this code has changed that item's
        /// handcraft.
        /// </summary>
        static readonly Dictionary<int, Swap> swaps = new Dictionary<int, Swap>();
        /// <summary>
        /// Item id to the pass number in which Visit last decided it; an entry equal to pass means
        /// the item is already settled in the current walk.
        /// </summary>
        static readonly Dictionary<int, int> chosenIn = new Dictionary<int, int>();
        /// <summary>
        /// Carried stock (package, optionally delivery slots and forge extra items), summed per
        /// item id; rebuilt by ReadStock and read through Have.
        /// </summary>
        static readonly Dictionary<int, long> have = new Dictionary<int, long>();
        /// <summary>
        /// Overrides that RefineDirectInputs applied, replayed by Choose when recipe, stock and
        /// queue are unchanged, so Visit's picks do not undo them.
        /// </summary>
        static readonly Dictionary<int, RecipeProto> refinedChoice = new Dictionary<int, RecipeProto>();
        static readonly Dictionary<int, List<RecipeProto>> candCache = new Dictionary<int, List<RecipeProto>>();
        /// <summary>
        /// One-element lists reused per item so single-route lookups do not allocate; the element
        /// is overwritten on each call, so a caller must not keep the list across calls for the
        /// same item.
        /// </summary>
        static readonly Dictionary<int, List<RecipeProto>> singleCache = new Dictionary<int, List<RecipeProto>>();
        /// <summary>
        /// simBaseStock is the stock snapshot for the Predict* methods; simWorkStock is a scratch
        /// copy that simulations may change freely.
        /// </summary>
        static readonly Dictionary<int, long> simBaseStock = new Dictionary<int, long>();
        static readonly Dictionary<int, long> simWorkStock = new Dictionary<int, long>();
        /// <summary>
        /// Undo logs for SetStock; they are cleared before each simulation and left empty after a
        /// successful trial.
        /// </summary>
        static readonly List<StockUndo> simUndo = new List<StockUndo>(128);
        static readonly List<ChainPlanner.StockUndo> planUndo = new List<ChainPlanner.StockUndo>(128);
        /// <summary>
        /// Result caches for PredictTotalBatches, GetJointSingleTaskMax, PredictTotalItem and
        /// PredictInputDisplay; each is cleared when its validity keys change.
        /// </summary>
        static readonly Dictionary<SimKey, SimEntry> simCache = new Dictionary<SimKey, SimEntry>();
        static readonly Dictionary<int, SimEntry> jointSingleCache = new Dictionary<int, SimEntry>();
        static readonly Dictionary<SimItemKey, SimEntry> simItemCache = new Dictionary<SimItemKey, SimEntry>();
        static readonly Dictionary<int, InputDisplayEntry> simInputCache = new Dictionary<int, InputDisplayEntry>();
        /// <summary>
        /// Validity keys for jointSingleCache: stock hash, queue stamp, candidate generation and
        /// the all-recipes toggle at the time its entries were computed.
        /// </summary>
        static long jointSingleHash = long.MinValue;
        static long jointSingleQStamp = long.MinValue;
        static int jointSingleCandGen = -1;
        static bool jointSingleAllRecipes = true;

        /// <summary>
        /// Shared scratch for Scores, used only when scoreScratchInUse is false, so the common
        /// non-nested call allocates nothing.
        /// </summary>
        static readonly Dictionary<int, long> scoreMemo = new Dictionary<int, long>(256);
        static readonly Dictionary<int, long> scoreSoftMemo = new Dictionary<int, long>(128);
        static readonly Dictionary<int, int> scoreEvalCount = new Dictionary<int, int>(128);
        static readonly Dictionary<int, int> scorePathDepth = new Dictionary<int, int>(32);
        static readonly HashSet<int> scoreOnPath = new HashSet<int>();

        /// <summary>
        /// Frame and stamp bookkeeping; MinValue or -1 means "no valid value yet", so the next
        /// comparison always misses and forces a recompute.
        /// </summary>
        static int passFrame = int.MinValue;
        static int candCacheFrame = int.MinValue;
        static int candCacheUnlockCount = -1;
        static int lastVisitedCandGen = -1;
        static int simStockFrame = int.MinValue;
        static int simNoQueueStockFrame = int.MinValue;
        static int simChangeSeq = -1;
        static int simCandGen = -1;
        /// <summary>
        /// Starts at 1 and only grows, so a consumer that caches a 0 or an earlier value always
        /// sees a change.
        /// </summary>
        static int simStateVersion = 1;
        static long lastVisitedStockHash = long.MinValue;
        static long lastQueueStamp = long.MinValue;
        static long refinedStockHash = long.MinValue;
        static long refinedQueueStamp = long.MinValue;
        static long simQueueStamp = long.MinValue;
        static long simStockHash = long.MinValue;
        static long simNoQueueStockHash = long.MinValue;
        static bool lastAllRecipes = true;
        static bool lastVisitedAllRecipes = true;
        static bool candCacheAllRecipes = true;
        static bool simAllRecipes = true;
        static bool simEnabled = true;

        /// <summary>
        /// Probed once per session; the result and the reflected config entry are reused on every
        /// later call.
        /// </summary>
        static bool HasDeliverySlotsTweaks()
        {
            // Optional soft integration (never call DeliverySlotsTweaks APIs directly).
            if (!deliveryChecked)
            {
                deliveryChecked = true;
                try
                {
                    // The plugin is detected by its BepInEx GUID in the chainloader's plugin
                    // table, without a compile-time reference to it.
                    deliveryModLoaded = BepInEx.Bootstrap.Chainloader.PluginInfos != null
                        && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("starfi5h.plugin.DeliverySlotsTweaks");
                    if (deliveryModLoaded)
                    {
                        // Searches every loaded assembly for the plugin type and reads its static
                        // UseLogisticSlots field; the first matching type wins.
                        var assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
                        for (int i = 0; i < assemblies.Length; i++)
                        {
                            var pluginType = assemblies[i].GetType("DeliverySlotsTweaks.Plugin", false);
                            if (pluginType != null)
                            {
                                useLogisticSlots = pluginType.GetField("UseLogisticSlots", AccessTools.all)?.GetValue(null) as ConfigEntry<bool>;
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    deliveryModLoaded = false;
                    useLogisticSlots = null;
                }
            }

            // Delivery slots count only when the plugin is loaded and its option is on, or when
            // the option could not be found.
            return deliveryModLoaded && (useLogisticSlots == null || useLogisticSlots.Value);
        }

        static bool AllRecipesActive => IncludeAllRecipes == null || IncludeAllRecipes.Value;

        /// <summary>
        /// Registers every Harmony-attributed method in this class as a patch on MechaForge.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            harmony.PatchAll(typeof(ChainRecipes));
        }

        /// <summary>
        /// __state encodes the hook kind for the postfixes and the finalizer: 0 means not entered,
        /// 1 means TryAddTask or PredictTaskCount, 2 means AddTask, and 3 means
        /// TryTaskWithTestPackage.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MechaForge), "AddTask"), HarmonyPatch(typeof(MechaForge), "TryAddTask"), HarmonyPatch(typeof(MechaForge), "PredictTaskCount")]
        static void Enter(MechaForge __instance, int recipeId, MethodBase __originalMethod, out int __state) { EnterCore(__instance, recipeId, __originalMethod.Name == "AddTask", null, out __state); }
        [HarmonyPrefix, HarmonyPatch(typeof(MechaForge), "TryTaskWithTestPackage")]
        static void EnterTest(MechaForge __instance, int recipeId, StorageComponent test, out int __state) { EnterCore(__instance, recipeId, true, test, out __state); }

        /// <summary>
        /// Runs Choose before the native forge method, so the native code already sees the swapped
        /// handcraft recipes. An exception is logged once and swallowed, so the native method still
        /// runs.
        /// </summary>
        static void EnterCore(MechaForge forge, int recipeId, bool now, StorageComponent test, out int entered)
        {
            // Nested forge calls made while a hook is active (for example NativeCanCraftOne's
            // TryAddTask) get state 0, so they neither re-choose nor decrement depth.
            if (depth > 0 || Enabled == null || !Enabled.Value) { entered = 0; return; }
            depth++;
            entered = now ? (test == null ? 2 : 3) : 1;
            try { Choose(forge, recipeId, now, test); } catch (Exception e) { if (!warned) Plugin.Log.LogError("Best chain recipe: " + e); warned = true; }
        }

        /// <summary>
        /// Only overrides a native "no": when the joint chained simulation reaches count batches,
        /// the result becomes true. For example, native false for 5 and a joint maximum of 7 gives
        /// true.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MechaForge), "TryAddTask")]
        static void AfterTryAddTask(MechaForge __instance, int recipeId, int count, bool predictBottleneckItems, int __state, ref bool __result)
        {
            if (__state <= 0 || __result || count <= 0 || GameMain.history == null) return;
            try
            {
                var recipe = LDB.recipes?.Select(recipeId);
                if (recipe == null || !GameMain.history.RecipeUnlocked(recipe.ID) || !HasPositiveInput(recipe)) return;
                if (GetJointSingleTaskMax(__instance, recipe, count) >= count)
                {
                    __result = true;
                    // Clears the bottleneck list the native method filled, so the caller does not
                    // flag items as missing for a craft now judged possible.
                    if (predictBottleneckItems && __instance.bottleneckItems != null)
                        __instance.bottleneckItems.Clear();
                }
            }
            catch (Exception e) { WarnOnce(e); }
        }

        /// <summary>
        /// Only for a test-package call (state 3) that natively failed. The test package's stock,
        /// with delivery slots and extra items, is read into a fresh dictionary, so have is not
        /// disturbed, and ChainPlanner.CanPlan decides with a budget of 640.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MechaForge), "TryTaskWithTestPackage")]
        static void AfterTryTest(MechaForge __instance, int recipeId, int count, StorageComponent test, int __state, ref bool __result)
        {
            if (__state != 3 || __result || count <= 0 || test?.grids == null || GameMain.history == null) return;
            try
            {
                var recipe = LDB.recipes?.Select(recipeId);
                if (recipe == null || !GameMain.history.RecipeUnlocked(recipe.ID) || !HasPositiveInput(recipe)) return;
                var stock = new Dictionary<int, long>();
                ReadStock(__instance, test, HasDeliverySlotsTweaks(), true, stock);
                if (ChainPlanner.CanPlan(recipe, count, stock, (int id) => GameMain.history.RecipeUnlocked(id), LiveCandidates, OriginalHandcraftOf, ChainPlanner.DefaultPredictBudget))
                    __result = true;
            }
            catch (Exception e) { WarnOnce(e); }
        }

        /// <summary>
        /// Only for PredictTaskCount (state 1) when the native count is within maxShowing. The
        /// joint count is asked for up to maxShowing + 1, so the caller can still see that more
        /// than it shows is possible: maxShowing 10 gives cap 11, and native 3 with joint 11
        /// returns 11.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MechaForge), "PredictTaskCount")]
        static void AfterPredict(MechaForge __instance, int recipeId, int maxShowing, bool predictBottleneckItems, int __state, ref int __result)
        {
            if (__state != 1 || maxShowing < 0 || __result > maxShowing || GameMain.history == null) return;
            try
            {
                var recipe = LDB.recipes?.Select(recipeId);
                if (recipe == null || !GameMain.history.RecipeUnlocked(recipe.ID) || !HasPositiveInput(recipe)) return;
                // A maxShowing at or above RefineCap asks for up to 99999 instead of overflowing
                // the +1.
                int cap = maxShowing >= RefineCap ? 99999 : maxShowing + 1;
                int total = GetJointSingleTaskMax(__instance, recipe, cap);
                if (total > __result)
                {
                    // Bottleneck items are cleared only when the native answer was 0, the only
                    // case where they were reported as blocking.
                    if (__result == 0 && predictBottleneckItems && __instance.bottleneckItems != null)
                        __instance.bottleneckItems.Clear();
                    __result = Math.Min(total, cap);
                }
            }
            catch (Exception e) { WarnOnce(e); }
        }

        /// <summary>
        /// When native AddTask queued nothing (null), a chained plan is built from have, which the
        /// prefix's Choose filled with now = true in this same call. The plan is emitted into the
        /// task queue using the forge's extra items, taking inputs from the player (delivery slots
        /// included) and handing back through TryAddItemToPackage.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MechaForge), "AddTask")]
        static void AfterAddTask(MechaForge __instance, int recipeId, int count, int __state, ref ForgeTask __result)
        {
            if (__state != 2 || __result != null || count <= 0 || __instance?.tasks == null || __instance.player?.package == null || GameMain.history == null) return;
            try
            {
                var recipe = LDB.recipes?.Select(recipeId);
                if (recipe == null || !GameMain.history.RecipeUnlocked(recipe.ID) || !HasPositiveInput(recipe)) return;
                // A null plan means no chain could cover count batches, and the native null result
                // stands.
                var plan = ChainPlanner.BuildPlan(recipe, count, have, (int id) => GameMain.history.RecipeUnlocked(id), LiveCandidates, OriginalHandcraftOf, ChainPlanner.DefaultCommitBudget);
                if (plan == null) return;
                var extra = new Dictionary<int, long>();
                if (__instance.extraItems?.items != null)
                    foreach (var item in __instance.extraItems.items)
                        if (item.Key > 0 && item.Value > 0) extra[item.Key] = item.Value;
                var first = ChainPlanner.EmitToQueue(__instance.tasks, extra, plan,
                    (int rid, int cnt) => new ForgeTask(rid, cnt),
                    (id, amt) => TakeFromPlayer(__instance, id, amt),
                    (id, amt) => __instance.player.TryAddItemToPackage(id, amt, 0, true));
                // CalculateExtra runs only when a task was emitted, so the forge's extra-item
                // bookkeeping matches the new queue; the first emitted task becomes AddTask's
                // result.
                if (first != null) { __instance.CalculateExtra(); __result = first; }
            }
            catch (Exception e) { WarnOnce(e); }
        }

        static void WarnOnce(Exception e) { if (!warned) Plugin.Log.LogError("Best chain recipe: " + e); warned = true; }

        /// <summary>
        /// Answers "how many batches of recipe, up to cap" from have. It relies on have and
        /// stockHash being current, which the prefix's Choose provides. Cached per recipe until
        /// stock hash, queue stamp, candidate generation or toggle changes.
        /// </summary>
        static int GetJointSingleTaskMax(MechaForge forge, RecipeProto recipe, int cap)
        {
            long queueStamp = QueueStamp(forge);
            bool allRecipes = AllRecipesActive;
            if (stockHash != jointSingleHash || queueStamp != jointSingleQStamp ||
                candCacheGen != jointSingleCandGen || allRecipes != jointSingleAllRecipes)
            {
                jointSingleCache.Clear();
                jointSingleHash = stockHash;
                jointSingleQStamp = queueStamp;
                jointSingleCandGen = candCacheGen;
                jointSingleAllRecipes = allRecipes;
            }

            SimEntry cached;
            if (jointSingleCache.TryGetValue(recipe.ID, out cached))
            {
                // A cached entry answers a query when it was computed with at least this cap, or
                // when its value already reached this cap. Cached {Cap 11, Value 4} answers cap 5
                // with 4; cached {Cap 6, Value 6} answers cap 3 with 3.
                if (cached.Cap >= cap || cached.Value >= cap)
                    return Math.Min(cached.Value, cap);
            }

            // The planner consumes stock as it simulates, so it works on a copy and have stays
            // intact for later hooks.
            CopyStock(have, simWorkStock);
            planUndo.Clear();
            int total = ChainPlanner.MaxBatchesInternal(recipe, cap,
                simWorkStock, planUndo, (int id) => GameMain.history.RecipeUnlocked(id),
                LiveCandidates, OriginalHandcraftOf, ChainPlanner.DefaultPredictBudget, 4000);
            jointSingleCache[recipe.ID] = new SimEntry { Cap = cap, Value = total };
            return total;
        }

        /// <summary>
        /// Takes up to count of an item for a queued sub-craft. The package's TakeItem result is
        /// treated as the amount taken, and any shortfall is then pulled from active delivery grids
        /// holding the item when the integration is on. Returns the total amount obtained.
        /// </summary>
        static int TakeFromPlayer(MechaForge forge, int itemId, int count)
        {
            if (count <= 0 || forge?.player?.package == null) return 0;
            int inc;
            int taken = forge.player.package.TakeItem(itemId, count, out inc);
            int needed = count - taken;
            if (needed > 0 && HasDeliverySlotsTweaks())
            {
                var delivery = forge.player.deliveryPackage;
                var utility = forge.player.packageUtility;
                if (delivery != null && delivery.unlocked && delivery.grids != null && utility != null)
                {
                    // Grids are scanned in order and the loop stops once the shortfall is covered,
                    // so earlier matching grids are emptied first.
                    for (int i = 0; i < delivery.grids.Length && needed > 0; i++)
                    {
                        if (!delivery.IsGridActive(i) || delivery.grids[i].itemId != itemId || delivery.grids[i].count <= 0)
                            continue;
                        int id = itemId;
                        int take = needed;
                        utility.TakeItemFromAllPackages(i, ref id, ref take, ref inc, false);
                        if (take > 0)
                        {
                            taken += take;
                            needed -= take;
                        }
                    }
                }
            }
            return taken;
        }

        /// <summary>
        /// Finalizers run even when the native method throws, so depth always drops back and the
        /// next forge call is handled again.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(MechaForge), "AddTask"), HarmonyPatch(typeof(MechaForge), "TryAddTask"), HarmonyPatch(typeof(MechaForge), "PredictTaskCount"), HarmonyPatch(typeof(MechaForge), "TryTaskWithTestPackage")]
        static void Leave(int __state)
        {
            if (__state > 0 && depth > 0) depth--;
            // A handled AddTask may have changed the queue and inventory, so every cache is
            // invalidated and QueueChangeSeq moves every stamp.
            if (__state == 2)
            {
                QueueChangeSeq++;
                InvalidateCaches();
            }
            else if (__state == 3)
            {
                passFrame = int.MinValue;
                lastVisitedStockHash = long.MinValue;
                lastRecipeId = 0;
                jointSingleHash = long.MinValue;
                jointSingleCache.Clear();
            }
        }

        /// <summary>
        /// Resets every stamp to its sentinel and empties the simulation caches, so every later
        /// query recomputes; bumping simStateVersion signals the change to SimStateVersion callers.
        /// </summary>
        static void InvalidateCaches()
        {
            passFrame = int.MinValue;
            lastVisitedStockHash = long.MinValue;
            lastQueueStamp = long.MinValue;
            refinedStockHash = long.MinValue;
            refinedQueueStamp = long.MinValue;
            jointSingleHash = long.MinValue;
            jointSingleQStamp = long.MinValue;
            jointSingleCache.Clear();
            simStockFrame = int.MinValue;
            simNoQueueStockFrame = int.MinValue;
            simQueueStamp = long.MinValue;
            simCandGen = -1;
            simStockHash = long.MinValue;
            simNoQueueStockHash = long.MinValue;
            simCache.Clear();
            simItemCache.Clear();
            simInputCache.Clear();
            simStateVersion++;
        }

        /// <summary>
        /// While the feature is switched off, any swaps still in place are undone at once; with no
        /// swaps it does nothing.
        /// </summary>
        public static void Tick() { if (Enabled != null && !Enabled.Value && swaps.Count > 0) RestoreAll(); }

        /// <summary>
        /// Limit used as "effectively unlimited" in refinement searches; a search that reaches it
        /// stops early.
        /// </summary>
        const int RefineCap = 99998;

        // Recomputing the candidate cache (which global recipes can hand-craft each item)
        // is expensive, so it is only rebuilt when something it depends on changes: the
        // hand-crafted recipe defined per item, the set of researched recipes, or the
        // "all recipes" willingness toggle. All three are cheap to check.
        static int candCacheHandcraftSig = 0, candCacheGen = 0;

        /// <summary>
        /// Stock and the handcraft signature are reread at most once per 12 frames during repeated
        /// predict calls, unless a call forces it.
        /// </summary>
        const int StockRefreshIntervalFrames = 12;
        const int MaxCycleReevals = 2;
        /// <summary>
        /// Clamp of 2^40 for scores and obtainable counts, so products such as batches × made and
        /// sums of stock stay far from long overflow.
        /// </summary>
        const long Cap = 1L << 40;
        // One spot where the candidate set is refreshed, so the navigator's AddTask (passFrame),
        // the confirm-time calls (force) and the PredictTaskCount hook (simStockFrame) run one refresh,
        // not three.
        static void EnsureCandCache(bool force)
        {
            var all = LDB.recipes?.dataArray;
            if (all == null) return;
            bool indexChanged = makers == null || indexed != all;
            if (indexChanged) Index(all);
            bool allRecipes = AllRecipesActive;
            int unlockCount = GameMain.history?.recipeUnlocked != null ? GameMain.history.recipeUnlocked.Count : -1;
            int frame = UnityEngine.Time.frameCount;
            bool statDue = force || indexChanged || candCacheFrame == int.MinValue || (frame - candCacheFrame) >= StockRefreshIntervalFrames;
            int sig = statDue ? ComputeHandcraftSig(all) : candCacheHandcraftSig;
            // Bumping candCacheGen here invalidates everything keyed on it: jointSingleCache,
            // Choose's visit guard and the simulation caches.
            bool cleared = force || indexChanged || candCacheFrame == int.MinValue || allRecipes != candCacheAllRecipes || unlockCount != candCacheUnlockCount || sig != candCacheHandcraftSig;
            if (cleared)
            {
                candCache.Clear();
                candCacheFrame = frame;
                candCacheAllRecipes = allRecipes;
                candCacheUnlockCount = unlockCount;
                candCacheHandcraftSig = sig;
                candCacheGen++;
            }
            else if (statDue)
            {
                candCacheFrame = frame;
            }
        }

        /// <summary>
        /// Order-dependent rolling hash of the IDs of recipes flagged Handcraft, seeded with the
        /// array length; int overflow simply wraps. With 3 recipes and handcraft IDs 10 then 20:
        /// (3·31+10)·31+20 = 3213.
        /// </summary>
        static int ComputeHandcraftSig(RecipeProto[] all)
        {
            int sig = all.Length;
            for (int i = 0; i < all.Length; i++)
            {
                var recipe = all[i];
                if (recipe != null && recipe.Handcraft) sig = sig * 31 + recipe.ID;
            }
            return sig;
        }

        /// <summary>
        /// Wraps one recipe as a candidate list for scoring that must follow an already fixed
        /// choice; a null recipe yields the shared empty list.
        /// </summary>
        static List<RecipeProto> SingleList(int id, RecipeProto recipe)
        {
            if (recipe == null) return EmptyRecipes;
            List<RecipeProto> list;
            if (!singleCache.TryGetValue(id, out list)) singleCache[id] = list = new List<RecipeProto> { recipe };
            else list[0] = recipe;
            return list;
        }

        /// <summary>
        /// Prefix work for every hook. It refreshes candidates and stock unless a fresh pass for
        /// the same recipe and queue exists within 12 frames, re-decides every input item with
        /// Visit, then refines the direct inputs against the whole plan. With a test package, stock
        /// comes from that package and the player-stock guards are left invalid.
        /// </summary>
        static void Choose(MechaForge forge, int recipeId, bool now, StorageComponent test)
        {
            var recipe = LDB.recipes?.Select(recipeId);
            var package = test ?? forge?.player?.package;
            if (package?.grids == null || recipe?.Items == null || GameMain.history == null) return;
            int frame = UnityEngine.Time.frameCount;
            long queueStamp = test == null ? QueueStamp(forge) : 0;
            bool allRecipes = AllRecipesActive;
            // Only plain predict/try calls (not AddTask, not test) may reuse the previous stock
            // read; AddTask always rereads so the plan matches the real inventory.
            bool cachedPassFresh = test == null && !now && passFrame != int.MinValue && recipeId == lastRecipeId && queueStamp == lastQueueStamp && allRecipes == lastAllRecipes && (frame - passFrame) < StockRefreshIntervalFrames;
            if (!cachedPassFresh)
            {
                EnsureCandCache(now);
                Carried(forge, package, test == null);
                passFrame = test == null ? frame : int.MinValue;
                lastQueueStamp = test == null ? queueStamp : long.MinValue;
                lastAllRecipes = allRecipes;
            }

            // When the same recipe was already walked with identical stock, toggle and candidates,
            // the swaps from that walk are still in place and nothing needs re-choosing.
            if (test == null && !now && recipeId == lastRecipeId && stockHash == lastVisitedStockHash && allRecipes == lastVisitedAllRecipes && candCacheGen == lastVisitedCandGen)
                return;

            // A new pass number makes every chosenIn mark stale, so each reachable item is decided
            // exactly once in this walk.
            pass++;
            lastRecipeId = test == null ? recipeId : 0;
            lastVisitedStockHash = test == null ? stockHash : long.MinValue;
            lastVisitedAllRecipes = allRecipes;
            lastVisitedCandGen = candCacheGen;
            var seen = new HashSet<int>();
            var above = new List<int>();
            // The target's own products seed the above stack, so a candidate that would consume
            // the product being crafted is scored as cyclic (0).
            if (recipe.Results != null)
                foreach (int result in recipe.Results) if (result > 0 && !above.Contains(result)) above.Add(result);
            foreach (int item in recipe.Items) Visit(item, seen, above);

            if (test == null && recipe.ItemCounts != null)
            {
                // Refinement is costly, so it reruns only when forced or when recipe, stock or
                // queue changed; otherwise the earlier refined overrides are written back, since
                // Visit may have replaced them.
                if (now || recipeId != refinedRecipeId || stockHash != refinedStockHash || queueStamp != refinedQueueStamp)
                {
                    RefineDirectInputs(recipe, above);
                    refinedRecipeId = recipeId;
                    refinedStockHash = stockHash;
                    refinedQueueStamp = queueStamp;
                }
                else
                {
                    foreach (var item in refinedChoice)
                    {
                        var proto = LDB.items.Select(item.Key);
                        if (proto != null && item.Value != null) Set(item.Key, proto, item.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Cheap queue fingerprint combining QueueChangeSeq, task count, the first and last task's
        /// recipe IDs and the extra-item count. With seq 2 and 3 tasks the start is (2·397) ^ 3 =
        /// 793.
        /// </summary>
        static long QueueStamp(MechaForge forge)
        {
            if (forge?.tasks == null) return QueueChangeSeq;
            int n = forge.tasks.Count;
            long s = (long)QueueChangeSeq * 397 ^ n;
            if (n > 0)
            {
                var first = forge.tasks[0]; var last = forge.tasks[n - 1];
                if (first != null) s = s * 397 ^ first.recipeId;
                if (last != null) s = s * 397 ^ last.recipeId;
            }
            if (forge.extraItems?.items != null) s = s * 397 ^ forge.extraItems.items.Count;
            return s;
        }

        // After all subgraphs have been planned, re-examine only material directly consumed by the
        // target. This expensive second tier is skipped while its simulated input stock is unchanged.
        static void RefineDirectInputs(RecipeProto recipe, List<int> above)
        {
            refinedChoice.Clear();
            if (recipe?.Items == null || recipe.ItemCounts == null || !HasPositiveInput(recipe)) return;

            int count = Math.Min(recipe.Items.Length, recipe.ItemCounts.Length);
            bool hasChoice = false;
            // Cheap pre-check: when no direct input has two or more candidates, there is nothing
            // to refine and no simulation is run.
            for (int i = 0; i < count; i++)
            {
                if (recipe.ItemCounts[i] <= 0) continue;
                var item = LDB.items.Select(recipe.Items[i]);
                if (item != null && Candidates(recipe.Items[i], item).Count >= 2)
                {
                    hasChoice = true;
                    break;
                }
            }
            if (!hasChoice) return;

            var chosen = new Dictionary<int, RecipeProto>();
            // Left empty on purpose of the code as written: SimVisit's tie preference then falls
            // back to each item's original handcraft.
            var currentHandcraft = new Dictionary<int, RecipeProto>();
            // Starts from the currently applied handcraft tree, as Visit left it, so the baseline
            // count measures the plan Visit produced.
            CollectCurrentChosen(recipe.Items, chosen, new HashSet<int>(), 0);
            Func<int, bool> recipeUnlocked = (int id) => GameMain.history.RecipeUnlocked(id);
            Func<int, RecipeProto> currentHandcraftOf = CurrentHandcraftOf;
            Func<int, List<RecipeProto>> candidatesOf = (int id) =>
            {
                var item = LDB.items.Select(id);
                return item == null ? EmptyRecipes : Candidates(id, item);
            };
            int baseResult = -1;
            for (int slot = 0; slot < count; slot++)
            {
                int input = recipe.Items[slot];
                int perBatch = recipe.ItemCounts[slot];
                if (perBatch <= 0) continue;
                var item = LDB.items.Select(input);
                if (item == null) continue;
                var candidates = Candidates(input, item);
                if (candidates.Count < 2) continue;
                var scores = Scores(candidates, input, above, Have, MakersOf);
                int availableRoutes = 0;
                for (int i = 0; i < scores.Length; i++) if (scores[i] > 0) availableRoutes++;
                if (availableRoutes < 2) continue;
                // The baseline is computed lazily, only once some input really has two live
                // routes, and against have, whose changes TryConsumeTrial always rolls back.
                if (baseResult < 0) baseResult = MaxBatchesForChosen(recipe, RefineCap, have, simUndo, chosen, recipeUnlocked, currentHandcraftOf, 1);
                if (baseResult >= RefineCap) break;
                RecipeProto prev;
                chosen.TryGetValue(input, out prev);
                if (prev == null) prev = item.handcraft;

                long carried = Have(input);
                for (int candidateIndex = 0; candidateIndex < candidates.Count && baseResult < RefineCap; candidateIndex++)
                {
                    var candidate = candidates[candidateIndex];
                    if (candidate == prev || scores[candidateIndex] <= 0) continue;
                    // Upper-bound pruning: carried plus the route's score, divided by the
                    // per-batch need, is the most batches this input could support. Carried 4,
                    // score 6, need 2 allows 5 batches, so with baseResult 5 the candidate is
                    // skipped.
                    if ((carried + scores[candidateIndex]) / perBatch <= baseResult) continue;

                    var trialChosen = new Dictionary<int, RecipeProto>(chosen);
                    trialChosen[input] = candidate;
                    if (candidate.Items != null)
                    {
                        // SimVisit fills choices only for items the trial map lacks, so the
                        // candidate's subtree gets routes while existing choices stay. The input
                        // is pushed on above so its own subtree cannot loop back into it.
                        var trialSeen = new HashSet<int> { input };
                        above.Add(input);
                        for (int i = 0; i < candidate.Items.Length; i++)
                            SimVisit(candidate.Items[i], trialSeen, above, have, trialChosen, currentHandcraft, candidatesOf, OriginalHandcraftOf);
                        above.RemoveAt(above.Count - 1);
                    }

                    // Count-first: a candidate that can't strictly beat the current best isn't worth
                    // planning — most candidates aren't, and this drops their (expensive) MaxBatches.
                    if (TryConsumeTrial(recipe, baseResult + 1, have, simUndo, trialChosen, recipeUnlocked, currentHandcraftOf, 1))
                    {
                        int result = MaxBatchesForChosen(recipe, RefineCap, have, simUndo, trialChosen, recipeUnlocked, currentHandcraftOf, 1);
                        if (result > baseResult) { baseResult = result; prev = candidate; chosen = trialChosen; }
                    }
                }
            }

            // Only differences from the current handcraft are applied, which keeps swaps minimal
            // and refinedChoice replayable.
            foreach (var c in chosen)
            {
                var proto = LDB.items.Select(c.Key);
                if (proto != null && c.Value != null && proto.handcraft != c.Value)
                {
                    Set(c.Key, proto, c.Value);
                    refinedChoice[c.Key] = c.Value;
                }
            }
        }

        /// <summary>
        /// Depth-first collection of the current handcraft recipe for every item under the given
        /// inputs, up to 20 levels. seen stops repeats and cycles, and the first occurrence of an
        /// item wins.
        /// </summary>
        static void CollectCurrentChosen(int[] items, Dictionary<int, RecipeProto> chosen, HashSet<int> seen, int level)
        {
            if (items == null || level > 20) return;
            for (int i = 0; i < items.Length; i++)
            {
                int item = items[i];
                if (!seen.Add(item)) continue;
                var current = LDB.items.Select(item)?.handcraft;
                if (current == null) continue;
                chosen[item] = current;
                CollectCurrentChosen(current.Items, chosen, seen, level + 1);
            }
        }

        static RecipeProto CurrentHandcraftOf(int itemId) => LDB.items?.Select(itemId)?.handcraft;

        /// <summary>
        /// Decides one item's handcraft route once per pass, then descends into the chosen route's
        /// inputs with the item pushed on above. An item with no candidates gets its original
        /// recipe back through Restore. The stack depth is capped at 20.
        /// </summary>
        static void Visit(int item, HashSet<int> seen, List<int> above)
        {
            if (above.Count > 20 || !seen.Add(item)) return;
            var prototype = LDB.items.Select(item);
            if (prototype == null) return;

            if (!chosenIn.TryGetValue(item, out int handledIn) || handledIn != pass)
            {
                chosenIn[item] = pass;
                var candidates = Candidates(item, prototype);
                if (candidates.Count == 0) Restore(item, prototype);
                else
                {
                    // The comparison baseline is the recipe before this code's swap, if the swap
                    // is still in place; otherwise the item's current handcraft counts as
                    // original.
                    RecipeProto original = swaps.TryGetValue(item, out var applied) && prototype.handcraft == applied.Set ? applied.Original : prototype.handcraft;
                    var scores = Scores(candidates, item, above, Have, MakersOf);
                    int keep = -1;
                    int originalIndex = -1;
                    long bestReachable = 0;
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        if (scores[i] > bestReachable) bestReachable = scores[i];
                        if (candidates[i] == prototype.handcraft) keep = i;
                        if (candidates[i] == original) originalIndex = i;
                    }
                    // Best keeps the current handcraft on a tie with the top score. When every
                    // route scores 0, the original recipe is preferred instead, so a stock-less
                    // item reverts rather than keeping an arbitrary swap.
                    int best = Best(scores, bestReachable == 0 && originalIndex >= 0 ? originalIndex : keep);
                    Set(item, prototype, candidates[best]);
                }
            }

            var selected = prototype.handcraft;
            above.Add(item);
            // The recursion follows whatever handcraft is set now, so the inputs explored are
            // those of the route just chosen.
            if (selected?.Items != null) foreach (int input in selected.Items) Visit(input, seen, above);
            above.RemoveAt(above.Count - 1);
        }

        // Returns reachable new output per candidate, not mere input variety. Max(...) recursion avoids
        // Min-Max dead ends; the per-branch item set rejects self-supporting cycles.
        // The memo/eval-count/path dictionaries are static scratch, cleared per call instead of reallocated.
        public static long[] Scores(List<RecipeProto> candidates, int item, IEnumerable<int> above, Func<int, long> carried, Func<int, List<RecipeProto>> recipes)
        {
            // Per candidate: 0 if any input lies on the path (the above stack plus the item) or
            // the recipe does not make the item. Otherwise the minimum over inputs of obtainable ÷
            // needed gives the batches, times the amount made, clamped at Cap. Needing 2 A and 3
            // B, making 2, with A 7 and B 9 obtainable: min(3, 3) = 3 batches, score 6.
            var scores = new long[candidates.Count];
            if (candidates.Count == 0) return scores;

            // Reentrancy guard: a nested call allocates its own scratch instead of sharing the static one.
            bool useScratch = !scoreScratchInUse;
            Dictionary<int, long> memo;
            Dictionary<int, long> softMemo;
            Dictionary<int, int> evalCount;
            Dictionary<int, int> pathDepth;
            HashSet<int> path;
            if (useScratch)
            {
                scoreScratchInUse = true;
                memo = scoreMemo; memo.Clear();
                softMemo = scoreSoftMemo; softMemo.Clear();
                evalCount = scoreEvalCount; evalCount.Clear();
                pathDepth = scorePathDepth; pathDepth.Clear();
                path = scoreOnPath; path.Clear();
            }
            else
            {
                memo = new Dictionary<int, long>();
                softMemo = new Dictionary<int, long>();
                evalCount = new Dictionary<int, int>();
                pathDepth = new Dictionary<int, int>();
                path = new HashSet<int>();
            }
            try
            {
            // Path members from above get depth 0, below every level used during evaluation, so a
            // backedge into them counts as reaching outside the current row.
            if (above != null) foreach (int onPath in above) { path.Add(onPath); pathDepth[onPath] = 0; }
            path.Add(item); pathDepth[item] = 0;

            for (int index = 0; index < candidates.Count; index++)
            {
                var recipe = candidates[index];
                if (recipe?.Items == null || recipe.ItemCounts == null) { scores[index] = 0; continue; }
                int inputs = Math.Min(recipe.Items.Length, recipe.ItemCounts.Length);
                bool cyclic = false;
                for (int i = 0; i < inputs; i++) if (path.Contains(recipe.Items[i])) { cyclic = true; break; }
                if (cyclic) { scores[index] = 0; continue; }
                int made = Made(recipe, item);
                if (made <= 0) { scores[index] = 0; continue; }

                long batches = long.MaxValue;
                for (int i = 0; i < inputs; i++)
                {
                    int needed = recipe.ItemCounts[i];
                    if (needed <= 0) continue;
                    int childMinDepth;
                    // Children start at level 1 with baseDepth 1, matching ObtainableCore's rule
                    // that results depending only on depth-0 items are memoized.
                    long childObtainable = ObtainableCore(recipe.Items[i], carried, recipes, memo, softMemo, evalCount, path, pathDepth, 1, 1, out childMinDepth);
                    long childBatches = childObtainable / needed;
                    if (childBatches < batches) batches = childBatches;
                    if (batches == 0) break;
                }
                // A recipe whose inputs all have zero counts leaves batches at long.MaxValue, and
                // that is scored 0 rather than as unlimited.
                scores[index] = batches == long.MaxValue || batches <= 0 ? 0 : Math.Min(batches * made, Cap);
            }
            return scores;
            }
            finally
            {
            if (useScratch) scoreScratchInUse = false;
            }
        }

        static long Have(int id) { long count; return have.TryGetValue(id, out count) ? count : 0; }

        /// <summary>
        /// Items already decided in this pass are represented only by their chosen recipe, so
        /// scoring follows committed choices; undecided items offer all candidates.
        /// </summary>
        static List<RecipeProto> MakersOf(int id)
        {
            var item = LDB.items.Select(id);
            if (item == null) return EmptyRecipes;
            return chosenIn.TryGetValue(id, out int handledIn) && handledIn == pass ? SingleList(id, item.handcraft) : Candidates(id, item);
        }

        /// <summary>
        /// Public single-route score from plain stock: batches times the amount made, clamped at
        /// Cap, with no recursion into sub-crafts.
        /// </summary>
        public static long Score(RecipeProto r, int item, Func<int, long> obtainable) { return Math.Min(Batches(r, obtainable) * Made(r, item), Cap); }

        // The recipe graph is cyclic (for example, copying an item with a self-feeding recipe creates
        // copies of itself), so a plain recursive scorer can probe the same subgraph repeatedly. This
        // bounded evaluation memoizes exact answers and merges cycle-dependent answers in a soft memo,
        // which is served once the item has been evaluated twice.
        public static long Obtainable(int item, Func<int, long> carried, Func<int, List<RecipeProto>> recipes, Dictionary<int, long> memo, HashSet<int> path, int level)
        {
            var softMemo = new Dictionary<int, long>();
            var evalCount = new Dictionary<int, int>();
            var pathDepth = new Dictionary<int, int>();
            if (path != null)
                foreach (int onPath in path) pathDepth[onPath] = 0;

            return ObtainableCore(item, carried, recipes, memo, softMemo, evalCount, path, pathDepth, level, 0, out _);
        }

        // `baseDepth` is the stack height of the current row (distinct from `level`, which grows
        // with the internal path below). A result whose evaluation backedged at or below `baseDepth`
        // but above itself is cycle-dependent (soft): it is merged by value in `softMemo` instead of
        // being stored in `memo`.
        static long ObtainableCore(int item, Func<int, long> carried, Func<int, List<RecipeProto>> recipes, Dictionary<int, long> memo, Dictionary<int, long> softMemo, Dictionary<int, int> evalCount, HashSet<int> path, Dictionary<int, int> pathDepth, int level, int baseDepth, out int minBackDepth)
        {
            // minBackDepth = the shallowest path member this evaluation backedged
            // into (int.MaxValue if it touched nothing on-path above itself).
            minBackDepth = int.MaxValue;
            long cached;
            if (memo.TryGetValue(item, out cached)) return cached;
            long onHand = carried(item);
            // Beyond 20 levels only carried stock counts, which bounds recursion on deep or cyclic
            // graphs.
            if (level > 20) return onHand;
            // Reaching an item already on the path is a cycle: only its carried stock counts, and
            // its path depth is reported so ancestors know their result depends on the cycle.
            if (!path.Add(item))
            {
                int backDepth;
                minBackDepth = pathDepth.TryGetValue(item, out backDepth) ? backDepth : 0;
                return onHand;
            }
            // A soft result evaluated often enough: serve the merged value immediately.
            int evaluations;
            long tunnelled;
            // After two soft evaluations the best merged value is returned without re-walking the
            // cycle.
            if (evalCount.TryGetValue(item, out evaluations) && evaluations >= MaxCycleReevals && softMemo.TryGetValue(item, out tunnelled))
            {
                path.Remove(item);
                minBackDepth = baseDepth; // a tunnelled answer still leaks exactly like a re-evaluated one
                return tunnelled;
            }
            pathDepth[item] = level;
            long obtainable = 0;
            int minBack = int.MaxValue; // shallowest backedge among children
            var producingRecipes = recipes(item);
            if (producingRecipes != null)
                for (int index = 0; index < producingRecipes.Count; index++)
                {
                    var recipe = producingRecipes[index];
                    if (recipe?.Items == null || recipe.ItemCounts == null) continue;
                    int made = Made(recipe, item);
                    if (made <= 0) continue;
                    int inputs = Math.Min(recipe.Items.Length, recipe.ItemCounts.Length);
                    long batches = long.MaxValue;
                    for (int i = 0; i < inputs; i++)
                    {
                        int needed = recipe.ItemCounts[i];
                        if (needed <= 0) continue;
                        int childMinDepth;
                        long childObtainable = ObtainableCore(recipe.Items[i], carried, recipes, memo, softMemo, evalCount, path, pathDepth, level + 1, baseDepth, out childMinDepth);
                        if (childMinDepth < minBack) minBack = childMinDepth;
                        long recipeBatches = childObtainable / needed;
                        if (recipeBatches < batches) batches = recipeBatches;
                        if (batches == 0) break;
                    }
                    if (batches != long.MaxValue && batches > 0)
                        obtainable = Math.Max(obtainable, Math.Min(batches * made, Cap));
                }
            path.Remove(item);
            pathDepth.Remove(item);
            long result = Math.Min(onHand + obtainable, Cap);

            // No backedge above this item: exact, memoized. A backedge above the row's base:
            // memoized and reported upward. Otherwise the result depends on the cycle and is
            // merged into the soft memo.
            if (minBack >= level) { memo[item] = result; minBackDepth = int.MaxValue; }
            else if (minBack < baseDepth) { memo[item] = result; minBackDepth = minBack; }
            else
            {
                minBackDepth = minBack;
                int uses;
                evalCount.TryGetValue(item, out uses);
                evalCount[item] = uses + 1;
                long best;
                // The soft memo keeps the largest value seen, and counts evaluations so the tunnel
                // at the top can serve it after the second one.
                if (!softMemo.TryGetValue(item, out best) || result > best) softMemo[item] = result;
            }
            return result;
        }

        /// <summary>
        /// Batches of r from plain stock: the minimum over inputs with positive counts of carried ÷
        /// needed, returning 0 as soon as one input runs out. Needing 2 A and 5 B with 9 A and 12 B
        /// gives min(4, 2) = 2.
        /// </summary>
        public static long Batches(RecipeProto r, Func<int, long> carried)
        {
            if (r?.Items == null || r.ItemCounts == null) return 0;
            // "Max craftable batches given inventory" saturates at long.MaxValue when no input needs anything.
            // Returning 0 for that case is the safe non-productive default.
            long best = long.MaxValue;
            for (int index = 0; index < r.Items.Length && index < r.ItemCounts.Length; index++)
            {
                if (r.ItemCounts[index] <= 0) continue;
                long batches = carried(r.Items[index]) / r.ItemCounts[index];
                if (batches < best) best = batches;
                if (best == 0) return 0;
            }
            return best == long.MaxValue ? 0 : best;
        }

        /// <summary>
        /// Refreshes have and its hash in one step, so stockHash always describes have's current
        /// contents.
        /// </summary>
        static void Carried(MechaForge forge, StorageComponent package, bool includeDelivery)
        {
            stockHash = ReadStock(forge, package, includeDelivery, true, have);
        }

        /// <summary>
        /// Rebuilds target from package grids up to the package size, active delivery grids when
        /// the integration is on, and forge extra items when asked, summing duplicates per id and
        /// skipping empty or invalid entries. The returned hash XORs per-entry terms, so dictionary
        /// order does not affect it.
        /// </summary>
        static long ReadStock(MechaForge forge, StorageComponent package, bool includeDelivery, bool includeExtra, Dictionary<int, long> target)
        {
            void Add(int id, long count)
            {
                if (id <= 0 || count <= 0) return;
                long old;
                target[id] = (target.TryGetValue(id, out old) ? old : 0) + count;
            }
            target.Clear();
            int size = Math.Min(package.size, package.grids.Length);
            for (int g = 0; g < size; g++) Add(package.grids[g].itemId, package.grids[g].count);
            if (includeDelivery && HasDeliverySlotsTweaks())
            {
                var delivery = forge.player?.deliveryPackage;
                if (delivery != null && delivery.unlocked && delivery.grids != null)
                    for (int g = 0; g < delivery.grids.Length; g++)
                        if (delivery.IsGridActive(g)) Add(delivery.grids[g].itemId, delivery.grids[g].count);
            }
            if (includeExtra && forge.extraItems?.items != null)
                foreach (var item in forge.extraItems.items) Add(item.Key, item.Value);
            long h = target.Count;
            foreach (var item in target) h ^= ((long)item.Key * 1000003 ^ item.Value) * 1000033;
            return h;
        }

        public static bool HasPositiveInput(RecipeProto r)
        {
            if (r?.Items == null || r.ItemCounts == null) return false;
            int count = Math.Min(r.Items.Length, r.ItemCounts.Length);
            for (int i = 0; i < count; i++) if (r.ItemCounts[i] > 0) return true;
            return false;
        }

        static long StockOf(Dictionary<int, long> stock, int id) { long v; return stock.TryGetValue(id, out v) ? v : 0L; }
        static void CopyStock(Dictionary<int, long> src, Dictionary<int, long> dst)
        {
            dst.Clear();
            foreach (var kv in src) dst[kv.Key] = kv.Value;
        }
        /// <summary>
        /// Logs the previous value and whether the key existed before writing, and writes nothing
        /// when the value is unchanged, so the log stays short. A null log writes without any undo.
        /// </summary>
        static void SetStock(Dictionary<int, long> stock, int id, long value, List<StockUndo> undo)
        {
            if (undo != null)
            {
                long prev; bool had = stock.TryGetValue(id, out prev);
                if (had && prev == value) return;
                undo.Add(new StockUndo { Id = id, Prev = prev, Had = had });
            }
            stock[id] = value;
        }
        /// <summary>
        /// Undoes entries from the newest back to mark, so an id changed several times ends at its
        /// value from before the first change; ids that did not exist are removed again.
        /// </summary>
        static void Rollback(Dictionary<int, long> stock, List<StockUndo> undo, int mark)
        {
            for (int i = undo.Count - 1; i >= mark; i--)
            {
                var u = undo[i];
                if (u.Had) stock[u.Id] = u.Prev; else stock.Remove(u.Id);
            }
            undo.RemoveRange(mark, undo.Count - mark);
        }

        /// <summary>
        /// Dry-run consume: walk a recipe tree and subtract inputs against the running stock,
        /// recursing into chosen child sub-recipes when the running stock is short. Used to decide
        /// at each level whether to switch the direct recipe to a candidate route.
        /// All mutations go through an undo log and are rolled back.
        /// </summary>
        static bool TryConsumeTrial(RecipeProto recipe, int count, Dictionary<int, long> stock, List<StockUndo> undo, Dictionary<int, RecipeProto> chosen, Func<int, bool> recipeUnlocked, Func<int, RecipeProto> fallbackHandcraft, int iterLevel)
        {
            // Marking the log position first means only this trial's entries are undone, while
            // entries earlier callers still need stay in place.
            int mark = undo.Count;
            bool ok = TryConsume(recipe, count, stock, undo, chosen, recipeUnlocked, fallbackHandcraft, iterLevel);
            Rollback(stock, undo, mark);
            return ok;
        }

        /// <summary>
        /// Consumes count batches of recipe from stock. A short input is covered by crafting its
        /// chosen (or fallback) sub-recipe: the stock is zeroed, ceil(missing ÷ made) sub-batches
        /// are made recursively, all their results are added, then the missing amount is taken. It
        /// fails on overflow, no usable sub-recipe, a locked recipe or more than 20 levels; changes
        /// made before a failure are left for the caller to roll back.
        /// </summary>
        static bool TryConsume(RecipeProto recipe, int count, Dictionary<int, long> stock, List<StockUndo> undo, Dictionary<int, RecipeProto> chosen, Func<int, bool> recipeUnlocked, Func<int, RecipeProto> fallbackHandcraft, int iterLevel)
        {
            if (recipe == null || count <= 0 || iterLevel > 20) return false;
            if (recipe.Items == null || recipe.ItemCounts == null) return false;
            int inputs = Math.Min(recipe.Items.Length, recipe.ItemCounts.Length);
            for (int i = 0; i < inputs; i++)
            {
                int item = recipe.Items[i];
                int per = recipe.ItemCounts[i];
                if (per <= 0) continue;
                long needed = (long)count * per;
                // Amounts beyond int range fail the attempt outright, which also bounds the binary
                // searches that call this.
                if (needed > int.MaxValue) return false;
                long have = StockOf(stock, item);
                if (have >= needed)
                {
                    SetStock(stock, item, have - needed, undo);
                    continue;
                }
                long missing = needed - have;
                if (have != 0) SetStock(stock, item, 0, undo);
                RecipeProto child;
                if (!chosen.TryGetValue(item, out child) || child == null)
                    child = fallbackHandcraft != null ? fallbackHandcraft(item) : null;
                int made = Made(child, item);
                if (child == null || made <= 0 || !recipeUnlocked(child.ID)) return false;
                // Ceiling division: 6 missing with 4 made per batch needs 2 batches, giving 8 and
                // leaving 2 spare in stock.
                long craftCount = (missing + made - 1) / made;
                if (craftCount > int.MaxValue) return false;
                int craft = (int)craftCount;
                if (!TryConsume(child, craft, stock, undo, chosen, recipeUnlocked, fallbackHandcraft, iterLevel + 1)) return false;
                // Every result of the sub-craft is credited, including by-products, so later
                // inputs in the same walk can use them.
                if (child.Results != null && child.ResultCounts != null)
                {
                    int results = Math.Min(child.Results.Length, child.ResultCounts.Length);
                    for (int ri = 0; ri < results; ri++)
                    {
                        int rid = child.Results[ri];
                        int rc = child.ResultCounts[ri];
                        if (rid <= 0 || rc <= 0) continue;
                        long gained = (long)craft * rc;
                        if (gained > int.MaxValue) return false;
                        SetStock(stock, rid, StockOf(stock, rid) + gained, undo);
                    }
                }
                // The missing amount is drawn from the stock that now holds the sub-craft output;
                // a negative remainder is clamped to 0.
                long remaining = StockOf(stock, item) - missing;
                SetStock(stock, item, remaining > 0 ? remaining : 0L, undo);
            }
            return true;
        }

        /// <summary>
        /// Dry-run route selection inside one concrete above stack: each visited item gets one
        /// selected handcraft recipe and the walk descends through only that selection.
        /// </summary>
        static void SimVisit(int item, HashSet<int> seen, List<int> above, Dictionary<int, long> stock, Dictionary<int, RecipeProto> chosen, Dictionary<int, RecipeProto> currentHandcraft, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> originalHandcraft)
        {
            if (above.Count > 20 || !seen.Add(item)) return;
            if (!chosen.ContainsKey(item))
            {
                var candidates = candidatesOf(item);
                if (candidates == null || candidates.Count == 0)
                {
                    RecipeProto original = originalHandcraft != null ? originalHandcraft(item) : null;
                    if (original != null) chosen[item] = original;
                }
                else if (candidates.Count == 1)
                {
                    chosen[item] = candidates[0];
                }
                else
                {
                    RecipeProto original = originalHandcraft != null ? originalHandcraft(item) : null;
                    RecipeProto preferred = currentHandcraft.TryGetValue(item, out var current) ? current : original;
                    var scores = Scores(candidates, item, above, id => StockOf(stock, id),
                        id => chosen.TryGetValue(id, out var chosenRecipe) ? SingleList(id, chosenRecipe) : candidatesOf(id) ?? EmptyRecipes);
                    int preferredIndex = -1, originalIndex = -1;
                    long best = 0;
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        if (scores[i] > best) best = scores[i];
                        if (candidates[i] == preferred) preferredIndex = i;
                        if (candidates[i] == original) originalIndex = i;
                    }
                    // When no route scores above 0, the original is used if it is among the
                    // candidates; otherwise index 0 is used (Best on all zeros).
                    int choice = Best(scores, best == 0 && originalIndex >= 0 ? originalIndex : preferredIndex);
                    chosen[item] = candidates[choice];
                }
            }
            if (!chosen.TryGetValue(item, out var recipe) || recipe?.Items == null) return;
            above.Add(item);
            for (int i = 0; i < recipe.Items.Length; i++)
                SimVisit(recipe.Items[i], seen, above, stock, chosen, currentHandcraft, candidatesOf, originalHandcraft);
            above.RemoveAt(above.Count - 1);
        }

        /// <summary>
        /// Binary search over recipe batches against a fixed stock snapshot and chosen-route map.
        /// Doubling first so cost stays logarithmic relative to the answer (much smaller than limit).
        /// </summary>
        static int MaxBatchesForChosen(RecipeProto recipe, int limit, Dictionary<int, long> stock, List<StockUndo> undo, Dictionary<int, RecipeProto> chosen, Func<int, bool> recipeUnlocked, Func<int, RecipeProto> fallbackHandcraft, int startIterLevel)
        {
            if (limit <= 0) return 0;
            if (!TryConsumeTrial(recipe, 1, stock, undo, chosen, recipeUnlocked, fallbackHandcraft, startIterLevel)) return 0;
            if (limit == 1) return 1;
            int lo = 1, hi = 2;
            while (hi < limit)
            {
                if (!TryConsumeTrial(recipe, hi, stock, undo, chosen, recipeUnlocked, fallbackHandcraft, startIterLevel)) break;
                lo = hi;
                // Doubling switches to limit once hi passes half of it, so hi never exceeds limit
                // and hi × 2 cannot overflow.
                hi = hi > limit / 2 ? limit : hi * 2;
            }
            // The loop stops without testing limit itself, so limit is checked once here; if it
            // fails, bisection runs between the last good lo and limit.
            if (hi == limit && TryConsumeTrial(recipe, limit, stock, undo, chosen, recipeUnlocked, fallbackHandcraft, startIterLevel))
                return limit;
            while (lo + 1 < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (TryConsumeTrial(recipe, mid, stock, undo, chosen, recipeUnlocked, fallbackHandcraft, startIterLevel)) lo = mid; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Iteratively grows a plan from an initial stock: each round selects a route per
        /// intermediate item, asks how many batches of the top recipe can be made with it, consumes
        /// them and continues from the resulting stock. Stops when no progress is possible or the
        /// maximum number of rounds is reached.
        /// </summary>
        public static int SimulateMultiRound(RecipeProto topRecipe, int cap, Dictionary<int, long> initialStock, Func<int, bool> recipeUnlocked, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> originalHandcraft, int maxRounds = MaxSimulationRounds)
        {
            if (topRecipe == null || cap <= 0 || initialStock == null || !HasPositiveInput(topRecipe)) return 0;
            if (recipeUnlocked == null || !recipeUnlocked(topRecipe.ID)) return 0;

            var stock = new Dictionary<int, long>(initialStock);
            var undo = new List<StockUndo>(MaxSimulationRounds);
            var currentHandcraft = new Dictionary<int, RecipeProto>();
            var above = new List<int>();
            if (topRecipe.Results != null)
                foreach (int result in topRecipe.Results) if (result > 0 && !above.Contains(result)) above.Add(result);
            return SimulateMultiRoundCore(topRecipe, cap, stock, undo, currentHandcraft, above, recipeUnlocked, candidatesOf, originalHandcraft, maxRounds);
        }

        /// <summary>
        /// Per round: routes are picked afresh against the stock left by earlier rounds, the batch
        /// count is searched, and on a shortfall direct-input substitutions are tried as in
        /// RefineDirectInputs. The best count is then consumed for real and its choices become the
        /// next round's tie preferences. It stops when nothing more can be made, cap is reached or
        /// maxRounds pass.
        /// </summary>
        static int SimulateMultiRoundCore(RecipeProto topRecipe, int cap, Dictionary<int, long> stock, List<StockUndo> undo, Dictionary<int, RecipeProto> currentHandcraft, List<int> above, Func<int, bool> recipeUnlocked, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> originalHandcraft, int maxRounds)
        {
            int total = 0;
            int inputs = Math.Min(topRecipe.Items.Length, topRecipe.ItemCounts.Length);
            Func<int, long> stockOf = id => StockOf(stock, id);
            var seen = new HashSet<int>();

            for (int round = 0; round < maxRounds && total < cap; round++)
            {
                int desired = cap - total;
                var chosen = new Dictionary<int, RecipeProto>();
                seen.Clear();
                for (int i = 0; i < inputs; i++)
                    SimVisit(topRecipe.Items[i], seen, above, stock, chosen, currentHandcraft, candidatesOf, originalHandcraft);

                int result = MaxBatchesForChosen(topRecipe, desired, stock, undo, chosen, recipeUnlocked, originalHandcraft, 1);
                // Route substitution (strict improvement only): replan only when the count check could
                // beat the current best; trial planning rolls the live stock back, so nothing is copied.
                if (result < desired)
                {
                    // During substitution scoring, items already chosen offer only their chosen
                    // recipe, so scores follow the current plan.
                    Func<int, List<RecipeProto>> runningCandidatesOf = id =>
                        chosen.TryGetValue(id, out var chosenRecipe) ? SingleList(id, chosenRecipe) : candidatesOf(id) ?? EmptyRecipes;
                    for (int slot = 0; slot < inputs && result < desired; slot++)
                    {
                        int input = topRecipe.Items[slot];
                        int per = topRecipe.ItemCounts[slot];
                        if (per <= 0) continue;
                        var candidates = candidatesOf(input);
                        if (candidates == null || candidates.Count < 2) continue;
                        var scores = Scores(candidates, input, above, stockOf, runningCandidatesOf);
                        int availableRoutes = 0;
                        for (int i = 0; i < scores.Length; i++) if (scores[i] > 0) availableRoutes++;
                        if (availableRoutes < 2) continue;
                        chosen.TryGetValue(input, out var prev);
                        long carried = StockOf(stock, input);
                        for (int ci = 0; ci < candidates.Count && result < desired; ci++)
                        {
                            var candidate = candidates[ci];
                            if (candidate == prev || scores[ci] <= 0 || (carried + scores[ci]) / per <= result) continue;
                            var trial = new Dictionary<int, RecipeProto>(chosen) { [input] = candidate };
                            if (candidate.Items != null)
                            {
                                var trialSeen = new HashSet<int> { input };
                                above.Add(input);
                                for (int i = 0; i < candidate.Items.Length; i++)
                                    SimVisit(candidate.Items[i], trialSeen, above, stock, trial, currentHandcraft, candidatesOf, originalHandcraft);
                                above.RemoveAt(above.Count - 1);
                            }
                            // The cheap one-extra-batch test runs before the full search; trial
                            // consumption is rolled back, so stock needs no copy.
                            if (!TryConsumeTrial(topRecipe, result + 1, stock, undo, trial, recipeUnlocked, originalHandcraft, 1)) continue;
                            int better = MaxBatchesForChosen(topRecipe, desired, stock, undo, trial, recipeUnlocked, originalHandcraft, 1);
                            if (better > result) { result = better; prev = candidate; chosen = trial; }
                        }
                    }
                }
                if (result <= 0) break;

                // The real consumption keeps its changes: on success the undo entries are dropped
                // rather than replayed, so the stock carries into the next round. On an unexpected
                // failure the partial changes are rolled back and the loop ends.
                int mark = undo.Count;
                if (!TryConsume(topRecipe, result, stock, undo, chosen, recipeUnlocked, originalHandcraft, 1))
                {
                    Rollback(stock, undo, mark);
                    break;
                }
                undo.RemoveRange(mark, undo.Count - mark);
                foreach (var c in chosen)
                    currentHandcraft[c.Key] = c.Value;
                total += result;
            }
            return total;
        }

        /// <summary>
        /// Targets one demanded item through its possibly-several handcraft recipes, independent
        /// of a recipe featuring that item as input. Each round re-selects routes from the
        /// running stock, crafts the best route and adds its net output to the total.
        /// </summary>
        public static int SimulateMultiRoundItem(int itemId, IEnumerable<int> aboveItems, int cap, Dictionary<int, long> initialStock, Func<int, bool> recipeUnlocked, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> originalHandcraft, int maxRounds = MaxSimulationRounds)
        {
            if (itemId <= 0 || cap <= 0 || initialStock == null) return 0;

            var stock = new Dictionary<int, long>(initialStock);
            var undo = new List<StockUndo>(MaxSimulationRounds);
            return SimulateMultiRoundItemCore(itemId, aboveItems, cap, stock, undo, recipeUnlocked, candidatesOf, originalHandcraft, maxRounds);
        }

        /// <summary>
        /// Counts how many of itemId can be held: current stock plus output crafted over rounds,
        /// capped at cap. An item without candidates falls back to its original recipe only when
        /// that recipe is unlocked, makes the item and has inputs; otherwise the answer is stock
        /// alone.
        /// </summary>
        static int SimulateMultiRoundItemCore(int itemId, IEnumerable<int> aboveItems, int cap, Dictionary<int, long> stock, List<StockUndo> undo, Func<int, bool> recipeUnlocked, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> originalHandcraft, int maxRounds)
        {
            long total = StockOf(stock, itemId);
            if (total >= cap || recipeUnlocked == null) return (int)Math.Min(total, int.MaxValue);

            var candidates = candidatesOf(itemId);
            if (candidates == null || candidates.Count == 0)
            {
                var original = originalHandcraft != null ? originalHandcraft(itemId) : null;
                if (original == null || !recipeUnlocked(original.ID) || Made(original, itemId) <= 0 || !HasPositiveInput(original))
                    return (int)Math.Min(total, int.MaxValue);
                candidates = new List<RecipeProto> { original };
            }

            // The item's present copies are already counted in the total, so they are removed from
            // the simulated stock; a route that consumes the item itself is excluded by the cycle guard below.
            stock[itemId] = 0;
            var above = new List<int>();
            if (aboveItems != null)
                foreach (int item in aboveItems) if (item > 0 && !above.Contains(item)) above.Add(item);
            // Items above and the target itself are treated as seen, so a route consuming any of
            // them is rejected for this item.
            var seen = new HashSet<int>(above) { itemId };
            var currentHandcraft = new Dictionary<int, RecipeProto>();
            var scored = new List<int>(candidates.Count);
            Func<int, long> stockOf = id => StockOf(stock, id);
            // Scoring uses all candidates at every level, not this round's choices, since routes
            // are chosen only after scoring.
            Func<int, List<RecipeProto>> candidatesWithoutCurrent = id => candidatesOf(id) ?? EmptyRecipes;

            for (int round = 0; round < maxRounds && total < cap; round++)
            {
                var scores = Scores(candidates, itemId, above, stockOf, candidatesWithoutCurrent);

                // Visit candidates in descending Scores() order, so the loop can stop as soon as no
                // remaining candidate's score can beat the best value found.
                scored.Clear();
                for (int i = 0; i < candidates.Count; i++)
                    if (scores[i] > 0 && HasPositiveInput(candidates[i]) && recipeUnlocked(candidates[i].ID))
                        scored.Add(i);
                if (scored.Count == 0) break;
                scored.Sort((a, b) => scores[b].CompareTo(scores[a]));

                RecipeProto bestRoute = null;
                Dictionary<int, RecipeProto> bestChosen = null;
                int bestBatches = 0;
                long bestValue = 0;
                long remaining = cap - total;

                for (int rank = 0; rank < scored.Count; rank++)
                {
                    int candidateIndex = scored[rank];
                    // Candidates are sorted by score, which the loop treats as an upper bound, so
                    // once a score cannot beat the best real value no later candidate can either.
                    if (scores[candidateIndex] <= bestValue) break;

                    var route = candidates[candidateIndex];
                    int made = Made(route, itemId);
                    if (made <= 0) continue;

                    if (route.Items != null)
                        for (int i = 0; i < route.Items.Length; i++)
                            if (seen.Contains(route.Items[i])) { made = 0; break; }
                    if (made <= 0) continue;

                    var chosen = new Dictionary<int, RecipeProto> { [itemId] = route };
                    var trialSeen = new HashSet<int> { itemId };
                    above.Add(itemId);
                    if (route.Items != null)
                        for (int i = 0; i < route.Items.Length; i++)
                            SimVisit(route.Items[i], trialSeen, above, stock, chosen, currentHandcraft, candidatesOf, originalHandcraft);
                    above.RemoveAt(above.Count - 1);

                    // The count only needs the headroom to the cap, which keeps the binary search cheap.
                    long quickNet = (remaining + made - 1) / made;
                    int quickBatches = (int)Math.Min(quickNet, 99999);
                    // The route sits one level below the target, so its consumption starts at
                    // iteration level 2 and the 20-level limit counts from there.
                    int batches = MaxBatchesForChosen(route, quickBatches, stock, undo, chosen, recipeUnlocked, originalHandcraft, 2);
                    long value = (long)batches * made;

                    if (value > bestValue) { bestValue = value; bestBatches = batches; bestRoute = route; bestChosen = chosen; }
                }
                if (bestRoute == null || bestBatches <= 0) break;

                int mark = undo.Count;
                if (!TryConsume(bestRoute, bestBatches, stock, undo, bestChosen, recipeUnlocked, originalHandcraft, 2))
                {
                    Rollback(stock, undo, mark);
                    break;
                }
                undo.RemoveRange(mark, undo.Count - mark);

                // TryConsume credits only sub-craft outputs, so the route's own results, the item
                // and any by-products, are added here.
                if (bestRoute.Results != null && bestRoute.ResultCounts != null)
                {
                    int results = Math.Min(bestRoute.Results.Length, bestRoute.ResultCounts.Length);
                    for (int j = 0; j < results; j++)
                    {
                        int result = bestRoute.Results[j];
                        int count = bestRoute.ResultCounts[j];
                        if (result <= 0 || count <= 0) continue;
                        long gained = (long)bestBatches * count;
                        if (gained <= int.MaxValue) stock[result] = StockOf(stock, result) + gained;
                    }
                }

                // The item's stock was zeroed before the round, so what is there now is exactly
                // this round's net gain.
                long net = StockOf(stock, itemId);
                stock[itemId] = 0;                   // this round's crafts are already the total's count
                if (net <= 0) break;

                total += net;
                foreach (var c in bestChosen) currentHandcraft[c.Key] = c.Value;
            }
            return (int)Math.Min(total, int.MaxValue);
        }

        /// <summary>
        /// Returns the recipe that was in place before this code's swap when that swap is still
        /// applied; otherwise the current handcraft, whether never swapped or changed by something
        /// else.
        /// </summary>
        static RecipeProto OriginalHandcraftOf(int itemId)
        {
            var item = LDB.items?.Select(itemId);
            if (item == null) return null;
            return swaps.TryGetValue(itemId, out var applied) && item.handcraft == applied.Set ? applied.Original : item.handcraft;
        }

        /// <summary>
        /// The two modes share simBaseStock: ignoreQueue false includes forge extra items, and true
        /// leaves them out. Stock is reread at most once per frame per mode, or whenever the other
        /// mode last filled the base. A changed queue, toggle, enabled flag or candidate generation
        /// clears every cache; a stock-only change drops just that mode's entries.
        /// </summary>
        static void RefreshSimCacheIfNeeded(MechaForge forge, bool ignoreQueue)
        {
            EnsureCandCache(false);
            int frame = UnityEngine.Time.frameCount;
            long queueStamp = QueueStamp(forge);
            int changeSeq = QueueChangeSeq;
            bool allRecipes = AllRecipesActive;
            bool enabled = Enabled == null || Enabled.Value;
            int candGen = candCacheGen;
            bool stableState = queueStamp == simQueueStamp && changeSeq == simChangeSeq && allRecipes == simAllRecipes && enabled == simEnabled && candGen == simCandGen;
            int stockFrame = ignoreQueue ? simNoQueueStockFrame : simStockFrame;
            // Switching mode within a frame forces a reread, because the base currently holds the
            // other mode's stock.
            if (stableState && frame == stockFrame && simBaseIsNoQueue == ignoreQueue)
                return;
            simBaseIsNoQueue = ignoreQueue;
            long baseHash = ReadStock(forge, forge.player.package, true, !ignoreQueue, simBaseStock);
            if (ignoreQueue)
                simNoQueueStockFrame = frame;
            else
                simStockFrame = frame;
            bool stockChanged = ignoreQueue ? baseHash != simNoQueueStockHash : baseHash != simStockHash;
            if (stableState && !stockChanged)
                return;

            if (!stableState)
            {
                simCache.Clear();
                simItemCache.Clear();
                simInputCache.Clear();
                simStockHash = long.MinValue;
                simNoQueueStockHash = long.MinValue;
                // The other mode's frame is invalidated, so its next call rereads stock rather
                // than trusting a base taken under the old state.
                if (ignoreQueue) simStockFrame = int.MinValue; else simNoQueueStockFrame = int.MinValue;
            }
            else
            {
                var staleKeys = new List<SimKey>();
                foreach (var kv in simCache)
                    if (kv.Key.IgnoreQueue == ignoreQueue) staleKeys.Add(kv.Key);
                for (int i = 0; i < staleKeys.Count; i++) simCache.Remove(staleKeys[i]);
                // Item and input-display results are computed from the queue-inclusive base, so
                // only a change to that mode's stock clears them.
                if (!ignoreQueue)
                {
                    simItemCache.Clear();
                    simInputCache.Clear();
                }
            }
            // The version is bumped only when results visible to SimStateVersion callers may have
            // changed, not for a no-queue stock change alone.
            if (!stableState || !ignoreQueue)
                simStateVersion++;
            simQueueStamp = queueStamp;
            simChangeSeq = changeSeq;
            simCandGen = candGen;
            simAllRecipes = allRecipes;
            simEnabled = enabled;
            if (ignoreQueue)
                simNoQueueStockHash = baseHash;
            else
                simStockHash = baseHash;
        }

        static List<RecipeProto> LiveCandidates(int id) { var item = LDB.items.Select(id); return item == null ? EmptyRecipes : Candidates(id, item); }
        // Candidate query used while chain recipes are disabled: no alternative handcrafts.
        static List<RecipeProto> NoCandidates(int id) { return EmptyRecipes; }

        /// <summary>
        /// Refreshes the queue-inclusive simulation state and returns its version, so a caller can
        /// compare against its own copy to see whether predictions changed. Returns 0 when the
        /// player or history is missing.
        /// </summary>
        internal static int SimStateVersion(MechaForge forge)
        {
            if (forge?.player?.package?.grids == null || GameMain.history == null) return 0;
            RefreshSimCacheIfNeeded(forge, false);
            return simStateVersion;
        }

        /// <summary>
        /// Joint multi-round batch count for the recipe against the current stock.
        /// Cached per recipe and queue mode until the stock or state changes.
        /// </summary>
        public static int PredictTotalBatches(MechaForge forge, int recipeId, int cap, bool ignoreQueue)
        {
            if (forge?.player?.package?.grids == null || GameMain.history == null || cap <= 0) return -1;
            var recipe = LDB.recipes?.Select(recipeId);
            if (recipe == null || !GameMain.history.RecipeUnlocked(recipe.ID) || !HasPositiveInput(recipe)) return -1;

            RefreshSimCacheIfNeeded(forge, ignoreQueue);

            var key = new SimKey { RecipeId = recipeId, IgnoreQueue = ignoreQueue };
            SimEntry cached;
            if (simCache.TryGetValue(key, out cached))
            {
                if (cached.Cap >= cap || cached.Value >= cap)
                    return Math.Min(cached.Value, cap);
            }

            CopyStock(simBaseStock, simWorkStock);
            planUndo.Clear();
            bool chainEnabled = Enabled == null || Enabled.Value;
            // With the feature off, only original handcraft recipes are offered (NoCandidates), so
            // the prediction matches plain crafting.
            int total = ChainPlanner.SimulateJointMultiRound(recipe, cap, simWorkStock, planUndo,
                id => GameMain.history.RecipeUnlocked(id),
                chainEnabled ? (Func<int, List<RecipeProto>>)LiveCandidates : NoCandidates,
                OriginalHandcraftOf, MaxSimulationRounds, ChainPlanner.DefaultPredictBudget);
            simCache[key] = new SimEntry { Cap = cap, Value = total };
            return total;
        }

        /// <summary>
        /// Joint per-input competition for the target recipe preview path.
        /// Uses a real above-stack that includes package, extra items, and queued crafting.
        /// </summary>
        public static bool PredictInputDisplay(MechaForge forge, int recipeId, int[] outCounts, bool[] outEnough)
        {
            if (forge?.player?.package?.grids == null || GameMain.history == null || outCounts == null || outEnough == null) return false;
            var recipe = LDB.recipes?.Select(recipeId);
            if (recipe?.Items == null || recipe.ItemCounts == null) return false;
            int inputs = Math.Min(recipe.Items.Length, recipe.ItemCounts.Length);
            if (outCounts.Length < inputs || outEnough.Length < inputs) return false;

            RefreshSimCacheIfNeeded(forge, false);
            InputDisplayEntry cached;
            if (!simInputCache.TryGetValue(recipeId, out cached) || cached.Counts.Length != inputs)
            {
                var counts = new int[inputs];
                var enough = new bool[inputs];
                bool chainEnabled = Enabled == null || Enabled.Value;
                Func<int, List<RecipeProto>> candidateQuery = chainEnabled ? (Func<int, List<RecipeProto>>)LiveCandidates : NoCandidates;
                bool confirmExact;
                if (!ChainPlanner.ComputeInputDisplay(recipe, simBaseStock,
                        id => GameMain.history.RecipeUnlocked(id), candidateQuery,
                        OriginalHandcraftOf, counts, enough, out confirmExact))
                    return false;

                // Native one-step fallback: when the native TryAddTask says a single batch is feasible
                // but the joint result is not exact-confirmed, raise each input's demand to per-batch
                // and mark it as enough.
                if (!confirmExact && depth == 0 && NativeCanCraftOne(forge, recipeId))
                {
                    for (int i = 0; i < inputs; i++)
                    {
                        int need = recipe.ItemCounts[i];
                        if (need > 0 && counts[i] < need) counts[i] = need;
                        enough[i] = true;
                    }
                }

                cached = new InputDisplayEntry { Counts = counts, Enough = enough };
                simInputCache[recipeId] = cached;
            }
            // Values are copied into the caller's arrays, so the cached arrays are never handed
            // out.
            Array.Copy(cached.Counts, outCounts, inputs);
            Array.Copy(cached.Enough, outEnough, inputs);
            return true;
        }

        /// <summary>
        /// Asks the game's own TryAddTask for one batch. The call passes through this class's
        /// hooks, and resetting passFrame makes that Choose reread stock. The bottleneck set is
        /// restored afterwards and any exception counts as false.
        /// </summary>
        static bool NativeCanCraftOne(MechaForge forge, int recipeId)
        {
            if (forge == null) return false;
            var preserved = forge.bottleneckItems != null ? new HashSet<int>(forge.bottleneckItems) : null;
            passFrame = int.MinValue;
            try { return forge.TryAddTask(recipeId, 1, false); }
            catch (Exception) { return false; }
            finally
            {
                if (preserved != null)
                {
                    forge.bottleneckItems.Clear();
                    forge.bottleneckItems.UnionWith(preserved);
                }
            }
        }

        /// <summary>
        /// Joint per-item prediction: how many of the item can be obtained from the stock plus
        /// chained handcrafts, with the recipe's results as the above stack.
        /// Returns -1 on invalid input.
        /// </summary>
        public static int PredictTotalItem(MechaForge forge, int recipeId, int itemId, int cap)
        {
            if (forge?.player?.package?.grids == null || GameMain.history == null || itemId <= 0 || cap <= 0) return -1;

            RefreshSimCacheIfNeeded(forge, false);
            var key = new SimItemKey { RecipeId = recipeId, ItemId = itemId };
            SimEntry cached;
            if (simItemCache.TryGetValue(key, out cached) && (cached.Cap >= cap || cached.Value >= cap))
                return Math.Min(cached.Value, cap);

            bool chainEnabled = Enabled == null || Enabled.Value;
            long stockNow = StockOf(simBaseStock, itemId);
            if (stockNow >= cap)
            {
                simItemCache[key] = new SimEntry { Cap = cap, Value = (int)Math.Min(stockNow, int.MaxValue) };
                return cap;
            }

            if ((chainEnabled ? LiveCandidates(itemId) : EmptyRecipes).Count == 0)
            {
                var original = OriginalHandcraftOf(itemId);
                if (original == null || !GameMain.history.RecipeUnlocked(original.ID) || Made(original, itemId) <= 0 || !HasPositiveInput(original))
                {
                    int stockOnly = (int)Math.Min(stockNow, int.MaxValue);
                    simItemCache[key] = new SimEntry { Cap = cap, Value = stockOnly };
                    return stockOnly;
                }
            }

            CopyStock(simBaseStock, simWorkStock);
            simUndo.Clear();
            // A recipeId of 0 or less, or an unknown one, gives a null above stack, so no items
            // are excluded as cyclic beyond the target itself.
            var recipe = recipeId > 0 ? LDB.recipes?.Select(recipeId) : null;
            int value = SimulateMultiRoundItemCore(itemId, recipe?.Results, cap, simWorkStock, simUndo,
                id => GameMain.history.RecipeUnlocked(id),
                chainEnabled ? (Func<int, List<RecipeProto>>)LiveCandidates : NoCandidates,
                OriginalHandcraftOf, MaxSimulationRounds);
            simItemCache[key] = new SimEntry { Cap = cap, Value = value };
            return Math.Min(value, cap);
        }

        /// <summary>
        /// Cache key: the same recipe has separate entries with and without queued extra items.
        /// </summary>
        struct SimKey : IEquatable<SimKey>
        {
            public int RecipeId;
            public bool IgnoreQueue;
            public bool Equals(SimKey other) { return RecipeId == other.RecipeId && IgnoreQueue == other.IgnoreQueue; }
            public override bool Equals(object obj) { return obj is SimKey && Equals((SimKey)obj); }
            public override int GetHashCode() { return RecipeId * 397 ^ (IgnoreQueue ? 1 : 0); }
        }

        struct SimItemKey : IEquatable<SimItemKey>
        {
            public int RecipeId;
            public int ItemId;
            public bool Equals(SimItemKey other) { return RecipeId == other.RecipeId && ItemId == other.ItemId; }
            public override bool Equals(object obj) { return obj is SimItemKey && Equals((SimItemKey)obj); }
            public override int GetHashCode() { return RecipeId * 397 ^ ItemId; }
        }

        sealed class InputDisplayEntry
        {
            public int[] Counts;
            public bool[] Enough;
        }

        /// <summary>
        /// Cap is the limit the value was computed under; Value never exceeds it, and an entry
        /// answers queries as described in GetJointSingleTaskMax.
        /// </summary>
        struct SimEntry
        {
            public int Cap;
            public int Value;
        }

        /// <summary>
        /// Had false means the key was absent before the change, so Rollback removes it rather than
        /// writing Prev.
        /// </summary>
        struct StockUndo
        {
            public int Id;
            public long Prev;
            public bool Had;
        }

        /// <summary>
        /// Index of the first highest score, unless keep is in range and ties that score. For
        /// scores [5, 8, 8], keep 2 returns 2 and keep 0 returns 1.
        /// </summary>
        public static int Best(long[] scores, int keep)
        {
            int best = 0;
            for (int i = 1; i < scores.Length; i++) if (scores[i] > scores[best]) best = i;
            return keep >= 0 && keep < scores.Length && scores[keep] == scores[best] ? keep : best;
        }

        /// <summary>
        /// Researched hand-craft recipes that make item, cached until candCache is cleared. With
        /// all-recipes off, recipes using dark-fog inputs are dropped, except for items that count
        /// as Basic. No matches cache the shared empty list.
        /// </summary>
        static List<RecipeProto> Candidates(int item, ItemProto proto)
        {
            if (candCache.TryGetValue(item, out var cached)) return cached;
            var all = LDB.recipes.dataArray;
            if (makers == null || indexed != all) Index(all);
            if (!makers.TryGetValue(item, out var rs))
            {
                candCache[item] = EmptyRecipes;
                return EmptyRecipes;
            }
            bool allRecipes = AllRecipesActive || Basic(item, proto.Type);
            // Allocate only when a researched handcraft exists.
            List<RecipeProto> result = null;
            for (int index = 0; index < rs.Count; index++)
            {
                var entry = rs[index];
                var recipe = entry.Recipe;
                if (recipe.Handcraft && GameMain.history.RecipeUnlocked(recipe.ID)
                    && (allRecipes || !entry.UsesDarkFog))
                {
                    if (result == null) result = new List<RecipeProto>(rs.Count);
                    result.Add(recipe);
                }
            }
            var cachedResult = result ?? EmptyRecipes;
            candCache[item] = cachedResult;
            return cachedResult;
        }

        /// <summary>
        /// Resource or material items not listed in DysonParts.
        /// </summary>
        public static bool Basic(int id, EItemType type) { return (type == EItemType.Resource || type == EItemType.Material) && Array.IndexOf(DysonParts, id) < 0; }

        public static readonly int[] DysonParts = { 1501, 1125, 1502, 1503 };

        /// <summary>
        /// UsesDarkFog is worked out once at index time, so candidate filtering needs no lookup of
        /// inputs.
        /// </summary>
        struct MakerEntry
        {
            public RecipeProto Recipe;
            public bool UsesDarkFog;
        }

        // DarkFog drop ids are hidden from the All recipes=off candidate set, extending Dyson-part
        // blocking to DarkFog-dependent support graphs.
        public static bool DarkFogDrop(int id, EItemType type) { return (id >= 5201 && id <= 5206) || type == EItemType.DarkFog; }

        /// <summary>
        /// True when any input of r counts as a dark-fog drop; an unknown item id is judged by its
        /// id alone (type Unknown).
        /// </summary>
        static bool UsesDarkFog(RecipeProto r)
        {
            if (r?.Items == null) return false;
            for (int i = 0; i < r.Items.Length; i++)
            {
                int id = r.Items[i];
                var item = LDB.items.Select(id);
                if (DarkFogDrop(id, item != null ? item.Type : EItemType.Unknown)) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each produced item id to the recipes that make it. Recipes without positive inputs
        /// are skipped, and so is an output that is also an input of the same recipe, so
        /// self-feeding recipes never count as makers of that item. Each recipe appears once per
        /// output id, and candCache is cleared because its lists derive from this map.
        /// </summary>
        static void Index(RecipeProto[] all)
        {
            makers = new Dictionary<int, List<MakerEntry>>();
            for (int index = 0; index < all.Length; index++)
            {
                var recipe = all[index]; if (recipe?.Results == null || !HasPositiveInput(recipe)) continue;
                bool usesDarkFog = UsesDarkFog(recipe);
                // Each recipe enters the maker list once per distinct output id.
                for (int j = 0; j < recipe.Results.Length; j++)
                {
                    int id = recipe.Results[j];
                    if (id <= 0 || Made(recipe, id) <= 0 || Array.IndexOf(recipe.Items, id) >= 0) continue;
                    List<MakerEntry> list; if (!makers.TryGetValue(id, out list)) makers[id] = list = new List<MakerEntry>();
                    bool dup = false; for (int k = 0; k < list.Count; k++) if (list[k].Recipe == recipe) { dup = true; break; }
                    if (!dup) list.Add(new MakerEntry { Recipe = recipe, UsesDarkFog = usesDarkFog });
                }
            }
            indexed = all; candCache.Clear();
        }

        /// <summary>
        /// Sums the counts of every result slot matching item, so results [A, A] with counts [1, 2]
        /// make 3 A.
        /// </summary>
        public static int Made(RecipeProto r, int item)
        {
            if (r?.Results == null || r.ResultCounts == null) return 0;
            int count = 0;
            for (int index = 0; index < r.Results.Length && index < r.ResultCounts.Length; index++) if (r.Results[index] == item) count += r.ResultCounts[index];
            return count;
        }

        /// <summary>
        /// Writes recipe as item's handcraft with its product count, doing nothing if the recipe
        /// does not make the item. The first swap records the original; if the handcraft was
        /// changed elsewhere since this code's last Set, that value becomes the new original.
        /// </summary>
        static void Set(int item, ItemProto proto, RecipeProto recipe)
        {
            int count = Made(recipe, item); if (count <= 0) return;
            if (!swaps.TryGetValue(item, out var swap)) swaps[item] = swap = new Swap { Original = proto.handcraft, OriginalCount = proto.handcraftProductCount };
            else if (proto.handcraft != swap.Set) { swap.Original = proto.handcraft; swap.OriginalCount = proto.handcraftProductCount; }
            proto.handcraft = recipe; proto.handcraftProductCount = count; swap.Set = recipe;
        }

        /// <summary>
        /// Puts the original back only when this code's recipe is still in place, and forgets the
        /// swap in every case.
        /// </summary>
        static void Restore(int item, ItemProto proto)
        {
            if (!swaps.TryGetValue(item, out var swap)) return;
            if (proto.handcraft == swap.Set) { proto.handcraft = swap.Original; proto.handcraftProductCount = swap.OriginalCount; }
            swaps.Remove(item);
        }

        public static void RestoreAll()
        {
            // Keys are copied first because Restore removes entries from swaps during the loop;
            // ids no longer found in LDB are just dropped.
            foreach (int item in new List<int>(swaps.Keys))
            {
                var proto = LDB.items?.Select(item);
                if (proto != null) Restore(item, proto); else swaps.Remove(item);
            }
            chosenIn.Clear(); have.Clear(); refinedChoice.Clear(); candCache.Clear(); singleCache.Clear();
            simUndo.Clear(); planUndo.Clear();
            candCacheFrame = int.MinValue; candCacheUnlockCount = -1; lastVisitedCandGen = -1;
            lastRecipeId = 0;  // invalidate the Choose() visit-once guard
            refinedRecipeId = 0;  // and the RefineDirectInputs recipe guard
            QueueChangeSeq++;
            InvalidateCaches();
            // Also resets depth, so a hook that never reached its finalizer cannot block all later
            // calls.
            depth = 0;
        }
    }
}

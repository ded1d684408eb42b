/*
 * Hooks the mecha forge's recipe lookups. On the outermost call it walks the recipe's ingredient
 * tree and writes the best-scoring unlocked hand recipe into each item proto's handcraft field. A
 * pass starts on AddTask or on a new frame and snapshots carried counts into have; chosenIn stops
 * an item from being chosen twice within one pass. Obtainable, Score and Batches estimate how much
 * of an item could be made from what is carried through nested recipes, memoized and capped at
 * 2^40. Every replacement is recorded in swaps, so Restore and RestoreAll can put the game's
 * recipe back when the feature is off.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BasicModPack
{
    /// <summary>In-hand crafts: for each ingredient of a craft, picks the unlocked hand recipe that what's carried can make the most of, and puts it back when turned off.</summary>
    public static class ChainRecipes
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Maps an item id to its swap: the recipe set here and the one it replaced.
        /// </summary>
        static readonly Dictionary<int, Swap> swaps = new Dictionary<int, Swap>();
        /// <summary>
        /// Nesting count of patched forge calls; Enter and Leave keep it balanced.
        /// </summary>
        static int depth;
        static int pass;
        /// <summary>
        /// Limits the failure log to a single entry.
        /// </summary>
        static bool warned;

        /// <summary>Dyson sphere parts, kept out of Basic.</summary>
        public static readonly int[] DysonParts = { 1501, 1125, 1502, 1503 };

        /// <summary>Resources and materials, except Dyson sphere parts.</summary>
        public static bool Basic(int id, EItemType type) => (type == EItemType.Resource || type == EItemType.Material) && Array.IndexOf(DysonParts, id) < 0;

        /// <summary>Dark-fog items: the drops and anything of the dark-fog type.</summary>
        public static bool DarkFogDrop(int id, EItemType type) => (id >= 5201 && id <= 5206) || type == EItemType.DarkFog;
        static bool UsesDarkFog(RecipeProto r) { foreach (var id in r.Items ?? new int[0]) { var p = LDB.items.Select(id); if (DarkFogDrop(id, p?.Type ?? 0)) return true; } return false; }

        public static void Apply(Harmony harmony)
        {
            harmony.PatchAll(typeof(ChainRecipes));
        }

        // the forge calls that look up a hand recipe; only the outermost call chooses
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.AddTask))]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.TryAddTask))]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.PredictTaskCount))]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.TryTaskWithTestPackage))]
        static void Enter(MechaForge __instance, int recipeId, System.Reflection.MethodBase __originalMethod)
        {
            // The increment runs before every other check, so it always pairs with the finalizer's
            // decrement, even when the feature is off or the call throws. Forge calls nested
            // inside an outer one see depth above zero and leave the choice alone.
            if (depth++ > 0 || Enabled == null || !Enabled.Value) return;
            try { Choose(__instance, recipeId, __originalMethod.Name == nameof(MechaForge.AddTask)); }
            catch (Exception e) { if (!warned) { Plugin.Log.LogError("Best chain recipe: " + e); warned = true; } }
        }
        /// <summary>
        /// A finalizer runs even when the original throws, so depth cannot drift upward.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.AddTask))]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.TryAddTask))]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.PredictTaskCount))]
        [HarmonyPatch(typeof(MechaForge), nameof(MechaForge.TryTaskWithTestPackage))]
        static void Leave() => depth--;

        /// <summary>Turned off: put every swap back.</summary>
        public static void Tick()
        {
            // Enabled is null until the config is bound, and in that case nothing is restored.
            if (Enabled != null && !Enabled.Value && swaps.Count > 0) RestoreAll();
        }

        static void Choose(MechaForge forge, int recipeId, bool now)
        {
            var recipe = LDB.recipes.Select(recipeId);
            if (forge?.player?.package == null || recipe?.Items == null || GameMain.history == null) return;
            // a new pass on AddTask or on a new frame: what's carried is read once per pass
            if (now || Time.frameCount != passFrame) { pass++; passFrame = Time.frameCount; Carried(forge); }
            // seen is shared across the whole tree, so an item reached by two branches is visited
            // once per Choose.
            var seen = new HashSet<int>();
            var above = new List<int>();
            foreach (var item in recipe.Items) Visit(item, seen, above);
        }

        /// <summary>Score each maker of the item and put the best in the proto's hand recipe, then go on into its ingredients.</summary>
        static void Visit(int item, HashSet<int> seen, List<int> above)
        {
            // The walk stops beyond 20 ancestors.
            if (above.Count > 20 || !seen.Add(item)) return;
            var proto = LDB.items.Select(item);
            if (proto == null) return;
            // once per pass
            if (!chosenIn.TryGetValue(item, out var set) || set != pass)
            {
                chosenIn[item] = pass;
                var candidates = Candidates(item, proto);
                if (candidates.Count == 0) Restore(item, proto);
                else
                {
                    // what's there already counts only while it's ours -- over someone else's swap it's whatever's back under it, and reads as the game's choice
                    swaps.TryGetValue(item, out var swap);
                    // current is the game's recipe: the one we replaced while our swap is still in
                    // place, otherwise whatever is set now.
                    var current = swap != null && ReferenceEquals(proto.handcraft, swap.Set) ? swap.Original : proto.handcraft;
                    var scores = Scores(candidates, item, above, Have, MakersOf);
                    var keep = -1;
                    var kept = -1;
                    var won = 0L;
                    for (var i = 0; i < candidates.Count; i++)
                    {
                        won = Math.Max(won, scores[i]);
                        if (ReferenceEquals(candidates[i], proto.handcraft)) keep = i;
                        if (ReferenceEquals(candidates[i], current)) kept = i;
                    }
                    // all scores zero: keep the original recipe when it is among the candidates
                    var pick = Best(scores, won == 0 && kept >= 0 ? kept : keep);
                    Set(item, proto, candidates[pick]);
                }
            }
            // Recursion follows whatever is now set, whether chosen here or earlier in this pass.
            var chosen = proto.handcraft;
            above.Add(item);
            foreach (var child in chosen?.Items ?? new int[0]) Visit(child, seen, above);
            above.RemoveAt(above.Count - 1);
        }

        /// <summary>
        /// 2^40, the ceiling that every score and obtainable count is clamped to.
        /// </summary>
        const long Cap = 1L << 40;

        /// <summary>Every candidate's score for making `item`.</summary>
        public static long[] Scores(List<RecipeProto> candidates, int item, IEnumerable<int> above, Func<int, long> carried, Func<int, List<RecipeProto>> recipes)
        {
            var memo = new Dictionary<int, long>();
            // The ancestors and the item itself start on the path, so Obtainable never counts them
            // as makeable.
            var path = new HashSet<int>(above);
            path.Add(item);
            var scores = new long[candidates.Count];
            for (var i = 0; i < candidates.Count; i++)
                scores[i] = Score(candidates[i], item, id => Obtainable(id, carried, recipes, memo, path, 1));
            return scores;
        }

        /// <summary>Count of the item in hand this pass.</summary>
        static long Have(int id) => have.TryGetValue(id, out var c) ? c : 0;
        static List<RecipeProto> MakersOf(int id)
        {
            // what this pass already chose wins over a path's stale look at it
            var proto = LDB.items.Select(id);
            if (proto == null) return new List<RecipeProto>();
            // An item already chosen in this pass offers only its set recipe, or none.
            if (chosenIn.TryGetValue(id, out var chosen) && chosen == pass) return proto.handcraft == null ? new List<RecipeProto>() : new List<RecipeProto> { proto.handcraft };
            return Candidates(id, proto);
        }

        /// <summary>Batches of `r` that can be filled, times what one batch makes, capped.</summary>
        public static long Score(RecipeProto r, int item, Func<int, long> obtainable)
        {
            var batches = Batches(r, obtainable);
            // Example: 3 batches of a recipe that makes 2 of the item score 6.
            return Math.Min(batches * Made(r, item), Cap);
        }

        /// <summary>How much of an item could be had: what's carried plus the best its recipes could make, memoized, up to eight levels deep and without revisiting the path.</summary>
        public static long Obtainable(int item, Func<int, long> carried, Func<int, List<RecipeProto>> recipes, Dictionary<int, long> memo, HashSet<int> path, int level)
        {
            if (memo.TryGetValue(item, out var done)) return done;
            var here = carried(item);
            // Beyond depth 8, or on a cycle, only the carried count is returned, and it is not
            // memoized.
            if (level > 8 || !path.Add(item)) return here;
            long best = 0;
            foreach (var recipe in recipes(item)) best = Math.Max(best, Score(recipe, item, id => Obtainable(id, carried, recipes, memo, path, level + 1)));
            path.Remove(item);
            // Example: with 3 ingots carried and a recipe turning 1 ore into 1 ingot with 4 ore
            // carried, the result is 3 + 4 = 7.
            return memo[item] = Math.Min(here + best, Cap);
        }

        /// <summary>How many batches the held items can fill, the scarcest ingredient deciding. A recipe with no ingredients reads as zero.</summary>
        public static long Batches(RecipeProto r, Func<int, long> carried)
        {
            long batches = long.MaxValue;
            // Only index pairs present in both arrays count, and nonpositive counts are skipped.
            for (var i = 0; i < r.Items.Length && i < r.ItemCounts.Length; i++)
                if (r.ItemCounts[i] > 0) batches = Math.Min(batches, carried(r.Items[i]) / r.ItemCounts[i]);
            // Example: needing 2 A and 3 B with 7 A and 10 B carried gives min(3, 3) = 3. With no
            // positive counts, the MaxValue sentinel becomes 0.
            return batches == long.MaxValue ? 0 : batches;
        }

        /// <summary>Counts what's carried: the inventory, the delivery package and the forge's extra items.</summary>
        static void Carried(MechaForge forge)
        {
            have.Clear();
            var package = forge.player.package;
            for (var i = 0; i < package.size; i++) Add(package.grids[i].itemId, package.grids[i].count);
            var delivered = forge.player.deliveryPackage;
            if (delivered?.grids != null) foreach (var grid in delivered.grids) Add(grid.itemId, grid.count);
            if (forge.extraItems?.items != null) foreach (var kv in forge.extraItems.items) Add(kv.Key, kv.Value);
            void Add(int id, long count)
            { if (id > 0 && count > 0) have[id] = (have.TryGetValue(id, out var c) ? c : 0) + count; }
        }

        // highest score, the first one winning ties -- unless keep holds the top score: then it stays
        public static int Best(long[] scores, int keep)
        {
            var best = 0;
            for (var i = 1; i < scores.Length; i++) if (scores[i] > scores[best]) best = i;
            // Example: scores 4, 6, 6 give 1 with no keep and 2 with keep 2; keep 0 loses because
            // 4 is below the top score.
            return keep >= 0 && keep < scores.Length && scores[keep] == scores[best] ? keep : best;
        }

        /// <summary>Unlocked hand recipes that make an item without consuming it; dark-fog ingredients only for basic items.</summary>
        static List<RecipeProto> Candidates(int item, ItemProto proto)
        {
            var all = (ProtoSet<RecipeProto>)LDB.recipes;
            // The index is rebuilt whenever the recipe array object is replaced.
            if (makers == null || indexed != all.dataArray) Index(all.dataArray);
            var found = new List<RecipeProto>();
            if (!makers.TryGetValue(item, out var made)) return found;
            var basic = Basic(item, proto.Type);
            foreach (var r in made)
            {
                if (!r.Handcraft || !GameMain.history.RecipeUnlocked(r.ID)) continue;
                // Recipes that consume the item they make are dropped.
                if (Array.IndexOf(r.Items ?? new int[0], item) >= 0) continue;
                if (!basic && UsesDarkFog(r)) continue;
                found.Add(r);
            }
            return found;
        }

        /// <summary>Every result item's makers, handcraft or not; rebuilt when the recipe array changes.</summary>
        static void Index(RecipeProto[] all)
        {
            makers = new Dictionary<int, List<RecipeProto>>();
            foreach (var r in all)
            {
                if (r?.Results == null) continue;
                foreach (var item in r.Results)
                {
                    if (!makers.TryGetValue(item, out var list)) makers[item] = list = new List<RecipeProto>();
                    // A recipe that lists the same result twice is added only once.
                    if (!list.Contains(r)) list.Add(r);
                }
            }
            indexed = all;
        }

        static Dictionary<int, List<RecipeProto>> makers;
        static RecipeProto[] indexed;

        /// <summary>What one batch of `r` makes of `item`.</summary>
        public static int Made(RecipeProto r, int item)
        {
            var batch = 0;
            // Counts are summed when the item appears more than once among the results.
            for (var i = 0; i < r.Results.Length && i < r.ResultCounts.Length; i++) if (r.Results[i] == item) batch += r.ResultCounts[i];
            return batch;
        }

        /// <summary>Put the recipe in the item's hand recipe and its product count, remembering what was there.</summary>
        static void Set(int item, ItemProto proto, RecipeProto recipe)
        {
            // The first swap of an item remembers the game's recipe and its count.
            if (!swaps.TryGetValue(item, out var swap)) swaps[item] = swap = new Swap { Original = proto.handcraft, OriginalCount = proto.handcraftProductCount };
            // someone else's recipe in place of ours: that's what goes back
            else if (!ReferenceEquals(proto.handcraft, swap.Set)) { swap.Original = proto.handcraft; swap.OriginalCount = proto.handcraftProductCount; }
            proto.handcraft = recipe;
            // The product count follows the new recipe, so it matches what one batch of that
            // recipe makes.
            proto.handcraftProductCount = Made(recipe, item);
            swap.Set = recipe;
        }

        /// <summary>Back to what was there before, unless something else has moved it since.</summary>
        static void Restore(int item, ItemProto proto)
        {
            if (!swaps.TryGetValue(item, out var swap)) return;
            // The recipe is put back only while ours is still in place, but the swap is forgotten
            // either way.
            if (ReferenceEquals(proto.handcraft, swap.Set)) { proto.handcraft = swap.Original; proto.handcraftProductCount = swap.OriginalCount; }
            swaps.Remove(item);
        }

        static void RestoreAll()
        {
            // The keys are copied first because Restore removes entries during the loop.
            foreach (var item in new List<int>(swaps.Keys))
            {
                var proto = LDB.items.Select(item);
                if (proto != null) Restore(item, proto);
                else swaps.Remove(item);
            }
            // Clearing chosenIn lets the next pass choose afresh.
            chosenIn.Clear();
        }

        class Swap
        {
            public RecipeProto Original, Set;
            public int OriginalCount;
        }

        static readonly Dictionary<int, int> chosenIn = new Dictionary<int, int>();  // item -> the pass that chose for it
        static readonly Dictionary<int, long> have = new Dictionary<int, long>();    // item -> count in hand this pass
        static int passFrame = int.MinValue;   // Time.frameCount of the current pass
    }
}

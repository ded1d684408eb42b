/*
 * Searches for a crafting plan that turns an item stock into batches of a top recipe, covering
 * input shortfalls by recursively crafting them from other recipes. Every stock change during
 * search goes through SetStock with an undo log, so PlanRecipe, SolveSiblings and TrySplitShortage
 * can try a candidate and roll back to a recorded mark when it fails. A SearchCtx passed by
 * reference carries the stock, undo log, path sets and a node budget shared by one search. Entry
 * points probe feasibility, build a PlanNode tree, find the largest feasible batch count or
 * compute display counts; EmitToQueue turns a BuildPlan tree into tasks.
 */
using System;
using System.Collections.Generic;

namespace BasicModPack
{
    /// <summary>
    /// Plans crafting chains: a top-level recipe whose missing inputs are covered by crafting them from other
    /// recipes, recursively, against a shared stock. The plan is a tree of nodes, one craft order per node.
    /// </summary>
    public static class ChainPlanner
    {
        /// Recursion depth cap for nested child crafts.
        public const int MaxDepth = 20;
        /// Max craft+split combos tried per shortage before deeming that candidate infeasible.
        public const int MaxSplitsPerInput = 12;
        /// Max candidate recipes tried per shortage slot (after heuristic ranking).
        public const int MaxBacktrackCandidates = 6;
        /// Node budget for feasibility probes/predictions, per top-level trial.
        public const int DefaultPredictBudget = 640;
        /// Node budget for building the real plan.
        public const int DefaultCommitBudget = 2048;

        /// <summary>One stock mutation: id plus the value it replaces (Had=false means the key was absent).</summary>
        internal struct StockUndo { public int Id; public long Prev; public bool Had; }

        /// <summary>
        /// Missing keys read as zero, matching SetStock, which removes an entry when its value
        /// reaches zero.
        /// </summary>
        private static long StockOf(Dictionary<int, long> stock, int id)
        {
            return stock.TryGetValue(id, out long v) ? v : 0L;
        }

        /// <summary>
        /// Writes a stock value and, when an undo list is given, records the prior state first so
        /// Rollback can restore it; passing null makes the change permanent, as the display and
        /// emission paths do.
        /// </summary>
        private static void SetStock(Dictionary<int, long> stock, int id, long value, List<StockUndo> undo)
        {
            if (undo != null)
            {
                bool had = stock.TryGetValue(id, out long prev);
                if (had && prev == value) return; // no-op mutation, nothing to undo
                undo.Add(new StockUndo { Id = id, Prev = prev, Had = had });
            }
            // Zero entries are removed rather than stored, so the dictionary holds only nonzero
            // counts and a Had=false undo entry restores exactly that shape.
            if (value == 0L) stock.Remove(id);
            else stock[id] = value;
        }

        /// <summary>Undo every stock mutation back to a checkpoint and drop those undo entries.</summary>
        private static void Rollback(Dictionary<int, long> stock, List<StockUndo> undo, int mark)
        {
            // Walks backwards so that an id changed several times ends at the value it had before
            // the first change after mark; e.g. 5→3→0 logs (5, Had) then (3, Had), and the reverse
            // walk ends at 5.
            for (int i = undo.Count - 1; i >= mark; i--)
            {
                StockUndo u = undo[i];
                if (u.Had) stock[u.Id] = u.Prev;
                else stock.Remove(u.Id);
            }
            // Entries below mark belong to outer checkpoints and stay, so enclosing callers can
            // still roll back further.
            undo.RemoveRange(mark, undo.Count - mark);
        }

        /// <summary>A producing recipe is only eligible if its inputs share no item with the current path from the
        /// root — otherwise the planner would "craft" the shortage out of material that an ancestor is already
        /// trying to obtain.</summary>
        private static bool HasPathOverlap(RecipeProto r, HashSet<int> onPath)
        {
            // A recipe without inputs can never overlap, so zero-input sources stay eligible.
            if (r?.Items == null) return false;
            for (int k = 0; k < r.Items.Length; k++)
                if (onPath.Contains(r.Items[k])) return true;
            return false;
        }

        /// <returns>Eligible "craft more of this item" recipes for one shortage slot (may be null).</returns>
        private static List<RecipeProto> EligibleCandidates(int item, ref SearchCtx ctx)
        {
            // Each candidate from the caller's lookup must be unlocked, yield the item (Made > 0),
            // have some positive input, and not consume anything on the current path.
            List<RecipeProto> all = ctx.CandidatesOf != null ? ctx.CandidatesOf(item) : null;
            List<RecipeProto> cands = null;
            if (all != null && all.Count > 0)
            {
                for (int c = 0; c < all.Count; c++)
                {
                    RecipeProto cand = all[c];
                    if (cand == null) continue;
                    if (!ctx.Unlocked(cand.ID)) continue;
                    if (ChainRecipes.Made(cand, item) <= 0) continue;
                    if (!ChainRecipes.HasPositiveInput(cand)) continue;
                    if (HasPathOverlap(cand, ctx.OnPath)) continue;
                    (cands ?? (cands = new List<RecipeProto>(all.Count + 1))).Add(cand);
                }
            }
            // The fallback skips the positive-input test, so a zero-input fallback can still be
            // offered; it is appended only if the main list does not already hold that same
            // instance.
            if (ctx.FallbackOf != null)
            {
                RecipeProto fb = ctx.FallbackOf(item);
                if (fb != null && ctx.Unlocked(fb.ID) && ChainRecipes.Made(fb, item) > 0 && !HasPathOverlap(fb, ctx.OnPath))
                {
                    bool dup = false;
                    if (cands != null)
                        for (int c = 0; c < cands.Count; c++)
                            if (ReferenceEquals(cands[c], fb)) { dup = true; break; }
                    if (!dup) (cands ?? (cands = new List<RecipeProto>(1))).Add(fb);
                }
            }
            // Null when neither source produced anything, which RankCandidates treats as having no
            // candidates.
            return cands;
        }

        /// <summary>Candidates with a positive score, best first, plus the fallback recipe last if it scored 0.
        /// Null if nothing qualifies.</summary>
        private static List<RecipeProto> RankCandidates(int item, List<RecipeProto> cands, ref SearchCtx ctx)
        {
            if (cands == null || cands.Count == 0) return null;
            if (cands.Count == 1) return cands; // one candidate can't be reordered; skip the per-node score/sort alloc
            Dictionary<int, long> stock = ctx.Stock;
            Func<int, List<RecipeProto>> candsOf = ctx.CandidatesOf;
            // Scoring sees the live stock and the chain of items above this slot; a lookup that
            // yields null is replaced by the shared empty list, so Scores never receives null.
            long[] scores = ChainRecipes.Scores(cands, item, ctx.Above,
                id => StockOf(stock, id),
                id => candsOf != null ? candsOf(id) ?? Empty : Empty);
            List<int> idx = new List<int>(cands.Count);
            RecipeProto fb = ctx.FallbackOf != null ? ctx.FallbackOf(item) : null;
            int fallbackIdx = -1;
            for (int i = 0; i < cands.Count; i++)
            {
                // A non-positive score drops a candidate, except the fallback, which is kept but
                // placed last so it is tried only after every positively scored recipe.
                if (scores[i] > 0) idx.Add(i);
                else if (fb != null && ReferenceEquals(cands[i], fb)) fallbackIdx = i;
            }
            if (idx.Count == 0 && fallbackIdx < 0) return null;
            // Sorts indices by descending score; List.Sort is not stable, so equal scores may come
            // out in any order.
            idx.Sort((a, b) => scores[b].CompareTo(scores[a]));
            List<RecipeProto> ranked = new List<RecipeProto>(idx.Count + (fallbackIdx >= 0 ? 1 : 0));
            for (int i = 0; i < idx.Count; i++) ranked.Add(cands[idx[i]]);
            if (fallbackIdx >= 0) ranked.Add(cands[fallbackIdx]);
            return ranked;
        }

        /// <summary>Apply a planned child branch to the parent's accounting: each output of the child first fills the
        /// matching parent shortage slot, then any leftover is credited to stock as surplus. Returns false if a
        /// batches*count product overflows int (caller rolls the child back).</summary>
        private static bool ApplyChildOutputs(RecipeProto child, int batches, int[] parentItems, long[] parentShortage,
                                             Dictionary<int, long> stock, List<StockUndo> undo)
        {
            // With no output arrays there is nothing to credit, and the child still counts as
            // applied.
            if (child.Results == null || child.ResultCounts == null) return true;
            int n = Math.Min(child.Results.Length, child.ResultCounts.Length);
            for (int i = 0; i < n; i++)
            {
                int id = child.Results[i];
                int each = child.ResultCounts[i];
                if (id <= 0 || each <= 0) continue;
                long amt = (long)batches * each;
                // Each result total is checked, e.g. 3 batches of 4 gives 12; a total above
                // int.MaxValue aborts before anything is credited for this output.
                if (amt > int.MaxValue) return false;
                for (int p = 0; p < parentItems.Length; p++)
                {
                    if (parentItems[p] != id) continue;
                    // If the first slot with this id is already covered, the whole amount goes to
                    // stock. Example: 2 batches of 3 against a shortage of 4 fill 4 and credit 2
                    // to stock.
                    if (parentShortage[p] <= 0) break;
                    long fill = amt < parentShortage[p] ? amt : parentShortage[p];
                    parentShortage[p] -= fill;
                    amt -= fill;
                    break; // only the first matching slot is filled
                }
                // Surplus is logged in the undo list when one is given, so a later rollback
                // removes it together with the child's consumption.
                if (amt > 0) SetStock(stock, id, StockOf(stock, id) + amt, undo);
            }
            return true;
        }

        /// <summary>Every output total of `count` batches of `recipe` must fit in an int.</summary>
        private static bool ValidateOutputBounds(RecipeProto recipe, int count)
        {
            // Only positive counts are checked; e.g. 3,000,000 batches of 1000 would total 3e9 and
            // be rejected.
            if (recipe.ResultCounts == null) return true;
            for (int i = 0; i < recipe.ResultCounts.Length; i++)
                if (recipe.ResultCounts[i] > 0 && (long)count * recipe.ResultCounts[i] > int.MaxValue)
                    return false;
            return true;
        }

        /// <summary>Plan `count` batches of `recipe`. Rolls back its own stock mutations on failure.</summary>
        private static bool PlanRecipe(RecipeProto recipe, int count, int depth, ref SearchCtx ctx, out PlanNode node)
        {
            node = null;
            // The depth cap and node budget bound the recursion; each call that passes these
            // checks spends one budget unit below.
            if (recipe == null || count <= 0 || depth > MaxDepth || ctx.Budget <= 0) return false;
            if (!ctx.Unlocked(recipe.ID)) return false;
            // A top-level recipe without inputs is never planned; deeper zero-input recipes are still valid sources.
            if (depth == 1 && (recipe.Items == null || recipe.ItemCounts == null)) return false;
            // Runs before any stock change, so rejecting here needs no rollback.
            if (!ValidateOutputBounds(recipe, count)) return false;
            ctx.Budget--;

            // Items and ItemCounts may differ in length; only their shared prefix is considered.
            int n = recipe.Items != null && recipe.ItemCounts != null ? Math.Min(recipe.Items.Length, recipe.ItemCounts.Length) : 0;
            // Per-input direct draws are kept only when a tree is being built; probes skip the
            // allocation.
            int[] take = ctx.BuildTree ? new int[n] : null;
            long[] shortage = new long[n];
            // Checkpoint for every mutation this call and its descendants make, used to unwind on
            // failure.
            int mark = ctx.Undo.Count;
            bool hasShortage = false;
            for (int i = 0; i < n; i++)
            {
                int id = recipe.Items[i];
                int each = recipe.ItemCounts[i];
                if (each <= 0) continue;
                // Example: 3 batches of an input needing 2 gives want 6; with 4 in stock, 4 is
                // drawn and the shortage is 2.
                long want = (long)count * each;
                if (want > int.MaxValue) { Rollback(ctx.Stock, ctx.Undo, mark); return false; }
                long have = StockOf(ctx.Stock, id);
                long draw = have < want ? have : want;
                // Inputs are drawn from stock before any crafting, so the child crafts below only
                // see what is left.
                if (draw > 0) SetStock(ctx.Stock, id, have - draw, ctx.Undo);
                if (take != null) take[i] = (int)draw;
                long need = want - draw;
                shortage[i] = need;
                if (need > 0) hasShortage = true;
            }

            List<PlanNode> children = ctx.BuildTree ? new List<PlanNode>() : null;
            // Shortages are solved starting at slot 0; children collects child nodes in the order
            // slots are covered.
            if (hasShortage && !SolveSiblings(recipe.Items, shortage, 0, depth, ref ctx, children))
            {
                Rollback(ctx.Stock, ctx.Undo, mark);
                return false;
            }

            // With BuildTree off, node stays null even on success; probing callers ignore it.
            if (ctx.BuildTree)
                node = new PlanNode { Recipe = recipe, Count = count, TakeDirect = take, Children = children };
            return true;
        }

        /// <summary>Cover every nonzero shortage slot starting at idx, in order, backtracking over candidates and
        /// finally trying a split across several candidates.</summary>
        private static bool SolveSiblings(int[] parentItems, long[] shortage, int idx, int depth, ref SearchCtx ctx, List<PlanNode> children)
        {
            while (idx < parentItems.Length && shortage[idx] <= 0) idx++;
            // Skipping covered slots first means a fully covered recipe returns true without
            // spending budget.
            if (idx >= parentItems.Length) return true;
            // Uses >= where PlanRecipe uses >, so a child planned at depth+1 never exceeds
            // MaxDepth.
            if (depth >= MaxDepth || ctx.Budget <= 0) return false;

            int item = parentItems[idx];
            // slotMark and savedShortage let every failure path restore this slot exactly as it
            // was on entry, including the stock draw below.
            int slotMark = ctx.Undo.Count;
            long savedShortage = shortage[idx];

            // Draw whatever of this item is already in stock (e.g. surplus made by an earlier sibling) before
            // crafting more. No-op for items that have no stock yet.
            long have0 = StockOf(ctx.Stock, item);
            if (have0 > 0)
            {
                long draw = have0 < shortage[idx] ? have0 : shortage[idx];
                SetStock(ctx.Stock, item, have0 - draw, ctx.Undo);
                shortage[idx] -= draw;
                if (shortage[idx] <= 0)
                {
                    // Covered from stock alone: if the later slots then fail, the draw is undone
                    // and no crafting alternative is tried for this slot.
                    if (SolveSiblings(parentItems, shortage, idx + 1, depth, ref ctx, children)) return true;
                    shortage[idx] = savedShortage;
                    Rollback(ctx.Stock, ctx.Undo, slotMark);
                    return false;
                }
            }

            List<RecipeProto> ranked = RankCandidates(item, EligibleCandidates(item, ref ctx), ref ctx);
            if (ranked == null || ranked.Count == 0) { shortage[idx] = savedShortage; Rollback(ctx.Stock, ctx.Undo, slotMark); return false; }

            // Marks the item as being obtained so no recipe below may consume it; Add returns
            // false when it is already on the path (e.g. a top result), and then nothing is pushed
            // or popped.
            bool pushed = ctx.OnPath.Add(item);
            if (pushed) ctx.Above.Add(item);
            try
            {
                // Snapshot taken after the stock draw, so restoring it after a failed candidate
                // keeps that draw; since a child's outputs may also reduce other slots, the whole
                // array is restored.
                long[] shortageSnap = (long[])shortage.Clone();
                int childStart = children != null ? children.Count : 0;
                // At most MaxBacktrackCandidates entries of the ranked list are tried as single
                // full crafts.
                int tries = Math.Min(ranked.Count, MaxBacktrackCandidates);
                for (int r = 0; r < tries && ctx.Budget > 0; r++)
                {
                    RecipeProto cand = ranked[r];
                    int made = ChainRecipes.Made(cand, item);
                    if (made <= 0) continue;
                    // Ceiling division: a shortage of 7 at 3 per batch gives (7+2)/3 = 3 batches,
                    // overshooting by 2, which ApplyChildOutputs credits to stock.
                    long batchesWanted = (shortageSnap[idx] + made - 1) / made;
                    if (batchesWanted > int.MaxValue) continue;
                    int batches = (int)batchesWanted;

                    int candMark = ctx.Undo.Count;
                    // The child plans at depth+1 against the same stock, so its draws and its own
                    // children's effects all fall after candMark.
                    if (!PlanRecipe(cand, batches, depth + 1, ref ctx, out PlanNode child))
                        continue; // PlanRecipe already rolled its own partial mutations back to candMark

                    if (!ApplyChildOutputs(cand, batches, parentItems, shortage, ctx.Stock, ctx.Undo))
                    {
                        Array.Copy(shortageSnap, shortage, shortageSnap.Length);
                        Rollback(ctx.Stock, ctx.Undo, candMark);
                        continue;
                    }

                    if (children != null) children.Add(child);
                    // Later slots are solved inside this candidate's branch, so a failure there
                    // backtracks into the next candidate for this slot.
                    if (SolveSiblings(parentItems, shortage, idx + 1, depth, ref ctx, children)) return true;

                    // Drops every node this branch added, including those from deeper sibling
                    // slots.
                    if (children != null) children.RemoveRange(childStart, children.Count - childStart);
                    Array.Copy(shortageSnap, shortage, shortageSnap.Length);
                    Rollback(ctx.Stock, ctx.Undo, candMark);
                }

                // When no single candidate covers the slot, the split search tries combining
                // several partial crafts.
                if (ctx.Budget > 0)
                {
                    int splitMark = ctx.Undo.Count;
                    if (TrySplitShortage(item, ranked, parentItems, shortage, idx, depth, ref ctx, children)
                        && SolveSiblings(parentItems, shortage, idx + 1, depth, ref ctx, children))
                        return true;
                    if (children != null) children.RemoveRange(childStart, children.Count - childStart);
                    Array.Copy(shortageSnap, shortage, shortageSnap.Length);
                    Rollback(ctx.Stock, ctx.Undo, splitMark);
                }
            }
            finally
            {
                // Pops exactly what was pushed; Above is a stack kept in the same order as OnPath
                // additions.
                if (pushed) { ctx.OnPath.Remove(item); ctx.Above.RemoveAt(ctx.Above.Count - 1); }
            }

            // Full failure restores the slot and undoes the initial stock draw, so the caller sees
            // the state it had before the call.
            shortage[idx] = savedShortage;
            Rollback(ctx.Stock, ctx.Undo, slotMark);
            return false;
        }

        /// <summary>Cover a residual shortage by crafting batches from more than one candidate recipe for the
        /// same item.</summary>
        private static bool TrySplitShortage(int item, List<RecipeProto> initialRanked, int[] parentItems, long[] shortage, int idx,
                                             int depth, ref SearchCtx ctx, List<PlanNode> children)
        {
            // Each round adds at most one contributing craft; the loop ends when the slot is
            // covered, after MaxSplitsPerInput rounds, or when the budget runs out.
            for (int split = 0; split < MaxSplitsPerInput && shortage[idx] > 0 && ctx.Budget > 0; split++)
            {
                // Earlier contributors may have left surplus of the item in stock, which is used
                // before crafting again.
                long have = StockOf(ctx.Stock, item);
                if (have > 0)
                {
                    long draw = have < shortage[idx] ? have : shortage[idx];
                    SetStock(ctx.Stock, item, have - draw, ctx.Undo);
                    shortage[idx] -= draw;
                    if (shortage[idx] <= 0) return true;
                }
                // After the first round the stock has changed, so candidates are collected and
                // ranked again against it.
                List<RecipeProto> ranked = split == 0 ? initialRanked : RankCandidates(item, EligibleCandidates(item, ref ctx), ref ctx);
                if (ranked == null || ranked.Count == 0) return false;
                bool madeProgress = false;
                for (int r = 0; r < ranked.Count && ctx.Budget > 0; r++)
                {
                    RecipeProto cand = ranked[r];
                    int made = ChainRecipes.Made(cand, item);
                    if (made <= 0) continue;
                    // Prefer crafting enough to close the whole remainder, but fall back to the largest feasible
                    // sub-batch count so one oversized candidate does not veto a smaller feasible contributor.
                    int full = (int)Math.Min((shortage[idx] + made - 1) / made, int.MaxValue);
                    // Example: a remainder of 10 at 4 per batch gives full = 3; if only 2 batches
                    // are feasible, 2 are crafted and the remaining 2 are left for the next round.
                    int batches = MaxFeasibleSubBatches(cand, full, depth + 1, ref ctx);
                    if (batches <= 0) continue;
                    int candMark = ctx.Undo.Count;
                    // The probes were rolled back, so the chosen count is planned again here, this
                    // time with the caller's BuildTree setting.
                    if (!PlanRecipe(cand, batches, depth + 1, ref ctx, out PlanNode child))
                        continue;
                    if (!ApplyChildOutputs(cand, batches, parentItems, shortage, ctx.Stock, ctx.Undo))
                    { Rollback(ctx.Stock, ctx.Undo, candMark); continue; }
                    if (children != null) children.Add(child);
                    madeProgress = true;
                    // Only the first contributing candidate is used per round; the next round
                    // ranks afresh.
                    break;
                }
                if (!madeProgress) return false;
            }

            // Draw any remaining shortage from stock left over by the contributors.
            if (shortage[idx] > 0)
            {
                long have = StockOf(ctx.Stock, item);
                if (have > 0)
                {
                    long draw = have < shortage[idx] ? have : shortage[idx];
                    SetStock(ctx.Stock, item, have - draw, ctx.Undo);
                    shortage[idx] -= draw;
                }
            }
            // No rollback on failure here; SolveSiblings unwinds to its splitMark.
            return shortage[idx] <= 0;
        }

        /// <summary>Largest batch count in [1, limit] that PlanRecipe accepts, found by a doubling search followed by
        /// a binary search. Every probe is rolled back; no tree is built.</summary>
        private static int MaxFeasibleSubBatches(RecipeProto cand, int limit, int depth, ref SearchCtx ctx)
        {
            if (limit <= 0 || ctx.Budget <= 0) return 0;
            bool oldBuild = ctx.BuildTree;
            // Probes only need a yes/no answer, so tree building is turned off and restored in
            // finally even if PlanRecipe throws.
            ctx.BuildTree = false;
            int lo, hi, mark;
            try
            {
                mark = ctx.Undo.Count;
                // Each probe spends budget from the shared ctx, so a long search leaves less for
                // the real plan that follows.
                bool oneOk = PlanRecipe(cand, 1, depth, ref ctx, out _);
                Rollback(ctx.Stock, ctx.Undo, mark);
                if (!oneOk) return 0;
                if (limit == 1) return 1;
                lo = 1; hi = 2;
                // Doubling from 2; once hi passes limit/2 the step jumps to limit, so hi*2 never
                // overflows. Example with limit 10: probes 2, 4, 8, then hi becomes 10.
                for (; hi < limit && ctx.Budget > 0; hi = hi > limit / 2 ? limit : hi * 2)
                {
                    mark = ctx.Undo.Count;
                    bool ok = PlanRecipe(cand, hi, depth, ref ctx, out _);
                    Rollback(ctx.Stock, ctx.Undo, mark);
                    if (!ok) break; // hi is now the first failure at or above the doubling cursor
                    lo = hi;
                }
                // If doubling reached limit without a failure, limit itself is tested; if it
                // fails, the binary search runs between the last success and limit.
                if (hi == limit && ctx.Budget > 0)
                {
                    mark = ctx.Undo.Count;
                    bool ok = PlanRecipe(cand, limit, depth, ref ctx, out _);
                    Rollback(ctx.Stock, ctx.Undo, mark);
                    if (ok) return limit;
                }
                // lo has always succeeded and hi has failed, or is a limit the budget never
                // allowed testing; e.g. lo 8 and hi 10 probe 9.
                while (lo + 1 < hi && ctx.Budget > 0)
                {
                    int mid = lo + (hi - lo) / 2;
                    mark = ctx.Undo.Count;
                    bool ok = PlanRecipe(cand, mid, depth, ref ctx, out _);
                    Rollback(ctx.Stock, ctx.Undo, mark);
                    if (ok) lo = mid; else hi = mid;
                }
                // If the budget runs out, the last confirmed count is returned, which may be below
                // the true maximum.
                return lo;
            }
            finally { ctx.BuildTree = oldBuild; }
        }

        private static SearchCtx MakeCtx(RecipeProto topRecipe, Dictionary<int, long> stock, List<StockUndo> undo, Func<int, bool> unlocked,
                                         Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> fallbackOf, int budget, bool buildTree)
        {
            // Seeds the path with the top recipe's results so no recipe in the tree may consume
            // what the top recipe makes; Above holds the same ids in order for scoring.
            List<int> above = new List<int>();
            HashSet<int> onPath = new HashSet<int>();
            if (topRecipe?.Results != null)
                for (int i = 0; i < topRecipe.Results.Length; i++)
                    if (topRecipe.Results[i] > 0 && onPath.Add(topRecipe.Results[i])) above.Add(topRecipe.Results[i]);
            return new SearchCtx
            {
                Unlocked = unlocked,
                CandidatesOf = candidatesOf,
                FallbackOf = fallbackOf,
                Stock = stock,
                Undo = undo,
                Above = above,
                OnPath = onPath,
                Budget = budget,
                BuildTree = buildTree,
            };
        }

        /// <summary>Feasibility probe for one top-level recipe; the caller's stock is restored afterwards.</summary>
        public static bool CanPlan(RecipeProto topRecipe, int count, Dictionary<int, long> stock, Func<int, bool> unlocked,
                                   Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> fallbackOf, int budget = DefaultPredictBudget)
        {
            // Only a top recipe with at least one positive input is probed.
            if (topRecipe == null || count <= 0 || stock == null || unlocked == null || !ChainRecipes.HasPositiveInput(topRecipe))
                return false;
            List<StockUndo> undo = new List<StockUndo>(64);
            SearchCtx ctx = MakeCtx(topRecipe, stock, undo, unlocked, candidatesOf, fallbackOf, budget, buildTree: false);
            bool ok = PlanRecipe(topRecipe, count, 1, ref ctx, out _);
            // Rolls back to zero, so the caller's dictionary is changed during the search and
            // restored exactly afterwards.
            Rollback(stock, undo, 0);
            return ok;
        }

        /// <summary>Build the real plan on a fresh copy of the caller stock.</summary>
        public static PlanNode BuildPlan(RecipeProto topRecipe, int count, Dictionary<int, long> initialStock, Func<int, bool> unlocked,
                                         Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> fallbackOf, int budget = DefaultCommitBudget)
        {
            if (topRecipe == null || count <= 0 || initialStock == null || unlocked == null || !ChainRecipes.HasPositiveInput(topRecipe))
                return null;
            // The copy absorbs all mutations, so the plan's stock effects never reach
            // initialStock; the undo log serves only backtracking.
            Dictionary<int, long> stock = new Dictionary<int, long>(initialStock);
            List<StockUndo> undo = new List<StockUndo>(128);
            SearchCtx ctx = MakeCtx(topRecipe, stock, undo, unlocked, candidatesOf, fallbackOf, budget, buildTree: true);
            // Null means the inputs were rejected or no plan fit within the depth and budget
            // limits.
            return PlanRecipe(topRecipe, count, 1, ref ctx, out PlanNode node) ? node : null;
        }

        /// <summary>Largest full batch count of `topRecipe` (up to `cap`) feasible from `stock`, found by a doubling
        /// search followed by a binary search. Every trial is rolled back, so `stock` is left as it was; the trials
        /// share `totalBudget` nodes.</summary>
        internal static int MaxBatchesInternal(RecipeProto topRecipe, int cap, Dictionary<int, long> stock, List<StockUndo> undo,
                                               Func<int, bool> unlocked, Func<int, List<RecipeProto>> candidatesOf,
                                               Func<int, RecipeProto> fallbackOf, int perTrialBudget = DefaultPredictBudget, int totalBudget = 4000)
        {
            if (topRecipe == null || cap <= 0 || stock == null || unlocked == null || !ChainRecipes.HasPositiveInput(topRecipe)) return 0;

            // The local function captures totalBudget, so every trial draws on the same shared
            // total.
            bool TryCount(int n)
            {
                if (totalBudget <= 0) return false;
                // Each trial gets at most perTrialBudget nodes and fresh path sets, and starts
                // from the caller's stock because the previous trial was rolled back.
                int trialBudget = Math.Min(perTrialBudget, totalBudget);
                SearchCtx ctx = MakeCtx(topRecipe, stock, undo, unlocked, candidatesOf, fallbackOf, trialBudget, buildTree: false);
                int mark = undo.Count;
                bool ok = PlanRecipe(topRecipe, n, 1, ref ctx, out _);
                Rollback(stock, undo, mark);
                totalBudget -= trialBudget - ctx.Budget; // charge the shared trial budget whether the trial succeeded or ran out mid-search
                return ok;
            }

            // The doubling and binary search below take each success as meaning every smaller
            // count also succeeds, so a failed single batch ends the search.
            if (!TryCount(1)) return 0;
            if (cap == 1) return 1;
            int lo = 1, hi = 2;
            // Example with cap 10: trials 1, 2, 4, 8, then 10; if 10 fails, the binary search
            // tries 9.
            while (hi < cap && totalBudget > 0 && TryCount(hi)) { lo = hi; hi = hi > cap / 2 ? cap : hi * 2; }
            if (hi == cap && totalBudget > 0 && TryCount(cap)) return cap;
            while (lo + 1 < hi && totalBudget > 0)
            {
                int mid = lo + (hi - lo) / 2;
                if (TryCount(mid)) lo = mid; else hi = mid;
            }
            return lo;
        }

        /// <summary>Largest full topRecipe batch count feasible from `initialStock` (copied internally; the caller's
        /// stock is never mutated).</summary>
        public static int PlanMaxBatches(RecipeProto topRecipe, int cap, Dictionary<int, long> initialStock, Func<int, bool> unlocked,
                                         Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> fallbackOf,
                                         int perTrialBudget = DefaultPredictBudget, int totalBudget = 4000)
        {
            if (initialStock == null) return 0;
            // Working copy with its own undo list, so MaxBatchesInternal can change it freely.
            Dictionary<int, long> stock = new Dictionary<int, long>(initialStock);
            List<StockUndo> undo = new List<StockUndo>(64);
            return MaxBatchesInternal(topRecipe, cap, stock, undo, unlocked, candidatesOf, fallbackOf, perTrialBudget, totalBudget);
        }

        /// <summary>Multi-round simulation: each round computes the largest feasible batch count against the current
        /// stock and keeps that round's plan applied before the next round starts. Stops after `maxRounds`, when `cap`
        /// is reached, or when a round plans nothing. Mutates the caller's `stock` directly.</summary>
        internal static int SimulateJointMultiRound(RecipeProto topRecipe, int cap, Dictionary<int, long> stock, List<StockUndo> undo,
                                                   Func<int, bool> unlocked, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> fallbackOf,
                                                   int maxRounds, int perTrialBudget = DefaultPredictBudget)
        {
            int applied = 0;
            // Each round plans against whatever stock earlier rounds left, and asks for no more
            // than cap minus the batches already applied.
            for (int round = 0; round < maxRounds && applied < cap; round++)
            {
                int remaining = cap - applied;
                int batches = MaxBatchesInternal(topRecipe, remaining, stock, undo, unlocked, candidatesOf, fallbackOf, perTrialBudget);
                if (batches <= 0) break;
                // The committing run gets at least 512 nodes, so a count found within a smaller
                // per-trial budget is replanned with at least that much room.
                SearchCtx ctx = MakeCtx(topRecipe, stock, undo, unlocked, candidatesOf, fallbackOf, Math.Max(perTrialBudget, 512), buildTree: false);
                int mark = undo.Count;
                if (!PlanRecipe(topRecipe, batches, 1, ref ctx, out _))
                { Rollback(stock, undo, mark); break; } // stop cleanly rather than spin

                // Keep this round's effect on `stock` for the next round to plan against; drop only its undo tail.
                undo.RemoveRange(mark, undo.Count - mark);
                applied += batches;
            }
            return applied;
        }

        /// <summary>Per-input availability for display: outCounts[i] is the amount of input i that could be obtained
        /// (own stock plus what can be crafted) and outEnough[i] whether it covers one batch. If the recipe is not
        /// craftable but every input looks covered, the input with the lowest count is marked as not enough.</summary>
        public static bool ComputeInputDisplay(RecipeProto topRecipe, Dictionary<int, long> initialStock,
                                               Func<int, bool> unlocked, Func<int, List<RecipeProto>> candidatesOf,
                                               Func<int, RecipeProto> fallbackOf, int[] outCounts, bool[] outEnough, out bool craftable)
        {
            // craftable is set before any early return so callers always see a defined value.
            craftable = false;
            if (topRecipe?.Items == null || topRecipe.ItemCounts == null || initialStock == null || unlocked == null) return false;

            int n = Math.Min(topRecipe.Items.Length, topRecipe.ItemCounts.Length);
            // The output arrays must cover every input slot of the top recipe.
            if (outCounts == null || outEnough == null || outCounts.Length < n || outEnough.Length < n) return false;

            Dictionary<int, long> stock = new Dictionary<int, long>(initialStock);
            List<StockUndo> undo = new List<StockUndo>(64);
            SearchCtx feasCtx = MakeCtx(topRecipe, stock, undo, unlocked, candidatesOf, fallbackOf, DefaultPredictBudget, buildTree: false);
            // One-batch feasibility decides which of the two reporting branches below runs.
            craftable = PlanRecipe(topRecipe, 1, 1, ref feasCtx, out _);
            // Undoing from zero leaves the working copy equal to initialStock again.
            Rollback(stock, undo, 0);

            long[] ownDrawn = new long[n], need = new long[n];
            for (int i = 0; i < n; i++)
            {
                int id = topRecipe.Items[i], each = topRecipe.ItemCounts[i];
                long have = StockOf(stock, id);
                // Inputs without a positive count always report enough and show their raw stock.
                if (each <= 0) { outCounts[i] = (int)Math.Min(have, int.MaxValue); outEnough[i] = true; continue; }
                long draw = have < each ? have : each;
                ownDrawn[i] = draw;
                need[i] = each - draw;
                // Own stock is drawn permanently (no undo) from the working copy, so the crafting
                // estimates below only see what remains after one batch's direct draws.
                if (draw > 0) SetStock(stock, id, have - draw, null);
            }

            if (craftable)
            {
                for (int i = 0; i < n; i++)
                {
                    int id = topRecipe.Items[i], each = topRecipe.ItemCounts[i];
                    if (each <= 0) continue;
                    long have = StockOf(stock, id);
                    List<RecipeProto> cands = candidatesOf != null ? candidatesOf(id) : null;
                    // The fallback is consulted only when the item has no candidate list at all.
                    RecipeProto fb = (cands == null || cands.Count == 0) && fallbackOf != null ? fallbackOf(id) : null;
                    // An input is estimated by crafting if it has candidates or an unlocked
                    // fallback that yields it from positive inputs; the sum guard keeps the later
                    // addition within int.
                    if (((cands != null && cands.Count > 0) || (fb != null && unlocked(fb.ID) && ChainRecipes.Made(fb, id) > 0 && ChainRecipes.HasPositiveInput(fb))) && ownDrawn[i] + have < int.MaxValue)
                        have = ChainRecipes.SimulateMultiRoundItem(id, topRecipe.Results, int.MaxValue, new Dictionary<int, long>(stock), unlocked, candidatesOf ?? (_ => Empty), fallbackOf, ChainRecipes.MaxSimulationRounds);
                    long counted = ownDrawn[i] + have;
                    // A craftable recipe always shows at least one batch's worth for every input,
                    // whatever the estimate returns.
                    if (counted < each) counted = each;
                    outCounts[i] = (int)Math.Min(counted, int.MaxValue);
                    outEnough[i] = true;
                }
                return true;
            }

            // Path sets for the greedy fill below, seeded with the top recipe's results the same
            // way MakeCtx does.
            List<int> above = new List<int>();
            HashSet<int> onPath = new HashSet<int>();
            if (topRecipe.Results != null)
                for (int i = 0; i < topRecipe.Results.Length; i++)
                    if (topRecipe.Results[i] > 0 && onPath.Add(topRecipe.Results[i])) above.Add(topRecipe.Results[i]);

            // Inputs are filled in slot order against one shared working stock, so materials used
            // for an earlier input are gone for later ones.
            bool anyShort = false;
            for (int i = 0; i < n; i++)
            {
                int id = topRecipe.Items[i], each = topRecipe.ItemCounts[i];
                if (each <= 0) continue;
                if (need[i] <= 0)
                {
                    outCounts[i] = (int)Math.Min(ownDrawn[i] + StockOf(stock, id), int.MaxValue);
                    outEnough[i] = true;
                    continue;
                }
                // need doubles as the shortage array, so crafted outputs that match other input
                // slots also reduce their need.
                long gained = DrainPartialForItem(id, need[i], topRecipe.Items, need, i, stock, undo, above, onPath, unlocked, candidatesOf, fallbackOf);
                long counted = ownDrawn[i] + gained;
                bool ok = counted >= each;
                if (!ok) anyShort = true;
                outCounts[i] = (int)Math.Min(counted, int.MaxValue);
                outEnough[i] = ok;
            }

            // Not craftable, yet no input looks short: the lowest count is flagged so the display
            // still shows something missing.
            if (!anyShort && n > 0)
            {
                int worstI = 0;
                // Slot 0 is the starting pick; later slots replace it only if they have a positive
                // count and a lower total.
                for (int i = 1; i < n; i++) if (topRecipe.ItemCounts[i] > 0 && outCounts[i] < outCounts[worstI]) worstI = i;
                outEnough[worstI] = false;
            }
            return true;
        }

        /// <summary>Greedy partial fill for ComputeInputDisplay: draws stock of `item`, then repeatedly crafts the
        /// largest feasible batch of the best candidate, keeping each result in `stock`, until `want` is covered or
        /// nothing more can be made. Returns the amount gained.</summary>
        private static long DrainPartialForItem(int item, long want, int[] parentItems, long[] shortage, int idx,
                                                Dictionary<int, long> stock, List<StockUndo> undo, List<int> above, HashSet<int> onPath,
                                                Func<int, bool> unlocked, Func<int, List<RecipeProto>> candidatesOf, Func<int, RecipeProto> fallbackOf)
        {
            long gained = 0;
            // Existing stock of the item is used first; like every change on this display path,
            // the draw is permanent.
            long have0 = StockOf(stock, item);
            if (have0 > 0)
            {
                long draw = have0 < want ? have0 : want;
                SetStock(stock, item, have0 - draw, null);
                shortage[idx] -= draw;
                want -= draw;
                gained += draw;
            }
            if (want <= 0) return gained;

            // The item stays on the path during its own fill, so no chosen recipe consumes it.
            bool pushed = onPath.Add(item);
            if (pushed) above.Add(item);
            try
            {
                // Each call gets its own node budget.
                SearchCtx ctx = new SearchCtx
                {
                    Unlocked = unlocked,
                    CandidatesOf = candidatesOf,
                    FallbackOf = fallbackOf,
                    Stock = stock,
                    Undo = undo,
                    Above = above,
                    OnPath = onPath,
                    Budget = DefaultPredictBudget,
                    BuildTree = false,
                };
                // Same round structure as TrySplitShortage, but each successful craft stays
                // applied because its undo tail is dropped.
                for (int split = 0; split < MaxSplitsPerInput && want > 0 && ctx.Budget > 0; split++)
                {
                    List<RecipeProto> ranked = RankCandidates(item, EligibleCandidates(item, ref ctx), ref ctx);
                    if (ranked == null) break;
                    if (ranked.Count == 0) break;
                    bool madeProgress = false;
                    for (int r = 0; r < ranked.Count && ctx.Budget > 0; r++)
                    {
                        RecipeProto cand = ranked[r];
                        int made = ChainRecipes.Made(cand, item);
                        if (made <= 0) continue;
                        // Same full-then-largest-feasible fallback as TrySplitShortage: an oversized candidate must not
                        // veto a smaller feasible partial contributor.
                        int full = (int)Math.Min((want + made - 1) / made, int.MaxValue);
                        // Depth 2 because these crafts sit directly under the top recipe.
                        int batches = MaxFeasibleSubBatches(cand, full, 2, ref ctx);
                        if (batches <= 0) continue;
                        int mark = undo.Count;
                        long savedShortage = shortage[idx];
                        // Either a failed plan or an output overflow restores this slot and rolls
                        // the stock back to mark before the next candidate.
                        if (!PlanRecipe(cand, batches, 2, ref ctx, out PlanNode _) || !ApplyChildOutputs(cand, batches, parentItems, shortage, stock, undo))
                        { shortage[idx] = savedShortage; Rollback(stock, undo, mark); continue; }
                        undo.RemoveRange(mark, undo.Count - mark); // keep this display-path's mutations in place
                        // Only this slot's change counts as gained; e.g. a shortage of 5 before
                        // and 1 after gives a fill of 4.
                        long fill = savedShortage - shortage[idx];
                        gained += fill;
                        want -= fill;
                        // Surplus of the item that ApplyChildOutputs credited to stock is drawn
                        // straight back into this slot.
                        long have = StockOf(stock, item);
                        if (have > 0 && want > 0)
                        {
                            long drawn = have < want ? have : want;
                            SetStock(stock, item, have - drawn, null);
                            shortage[idx] -= drawn;
                            gained += drawn;
                            want -= drawn;
                        }
                        madeProgress = true;
                        break;
                    }
                    if (!madeProgress) break;
                }
            }
            finally
            {
                if (pushed) { onPath.Remove(item); above.RemoveAt(above.Count - 1); }
            }
            // May be less than the requested amount when no candidate can contribute.
            return gained;
        }

        /// <summary>Emit a planned tree as forge tasks, children before their parent. Each node's direct inputs are
        /// taken first from `extraPool` (output already credited by earlier nodes) and then from the player via
        /// `takeFromPlayer(itemId,count)`, which returns the amount removed. `createTask(recipeId,count)` instantiates
        /// a task. On failure every take is refunded through the optional `refundToPlayer`, any created tasks are
        /// removed again and null is returned. On success returns the top-level task.</summary>
        public static ForgeTask EmitToQueue(List<ForgeTask> tasks, Dictionary<int, long> extraPool, PlanNode root,
                                             Func<int, int, ForgeTask> createTask,
                                             Func<int, int, int> takeFromPlayer,
                                             Action<int, int> refundToPlayer)
        {
            // refundToPlayer may be null; then takes made before a failure are not handed back.
            if (tasks == null || extraPool == null || root == null || createTask == null || takeFromPlayer == null) return null;
            // Tasks added by this call occupy indices from start onward, which is the range
            // failure removes.
            int start = tasks.Count;
            // Records every successful player take in order so failure can refund each one.
            List<KeyValuePair<int, int>> takenLog = new List<KeyValuePair<int, int>>();
            if (!EmitNode(tasks, extraPool, root, isRoot: true, createTask, takeFromPlayer, takenLog, out ForgeTask top)
                || top == null)
            {
                if (tasks.Count > start) tasks.RemoveRange(start, tasks.Count - start);
                if (refundToPlayer != null)
                    for (int i = 0; i < takenLog.Count; i++)
                        if (takenLog[i].Value > 0) refundToPlayer(takenLog[i].Key, takenLog[i].Value);
                return null;
            }
            return top;
        }

        private static bool EmitNode(List<ForgeTask> tasks, Dictionary<int, long> extraPool, PlanNode node, bool isRoot,
                                      Func<int, int, ForgeTask> createTask, Func<int, int, int> takeFromPlayer,
                                      List<KeyValuePair<int, int>> takenLog, out ForgeTask task)
        {
            // The task's own item arrays define the input slots here; TakeDirect entries are
            // matched to them by position.
            task = createTask(node.Recipe.ID, node.Count);
            if (task == null || task.itemIds == null || task.itemCounts == null || task.served == null) return false;

            int n = Math.Min(task.itemIds.Length, task.itemCounts.Length);
            long[] shortage = new long[n];
            for (int i = 0; i < n; i++)
            {
                int id = task.itemIds[i];
                // Example: 2 batches of an input needing 3 gives 6; with TakeDirect 4, a shortage
                // of 2 must come from children or extraPool.
                long amt = (long)node.Count * task.itemCounts[i];
                if (amt > int.MaxValue) return false;
                int direct = i < node.TakeDirect.Length ? node.TakeDirect[i] : 0;

                // Take from the player's inventory only what extraPool can't cover.
                long avail = StockOf(extraPool, id);
                // Pool stock holds surplus credited by nodes emitted earlier, so it is spent
                // before the player's inventory.
                int fromPool = direct > 0 && avail > 0 ? (int)Math.Min(direct, avail) : 0;
                if (fromPool > 0) SetStock(extraPool, id, avail - fromPool, null);
                int fromPlayer = direct - fromPool;

                if (fromPlayer > 0)
                {
                    // served counts only what the player supplied; amounts taken from extraPool
                    // are not added to it.
                    int got = takeFromPlayer(id, fromPlayer);
                    if (got > 0) { takenLog.Add(new KeyValuePair<int, int>(id, got)); task.served[i] += got; }
                    if (got < fromPlayer) return false; // partial take; caller refunds everything this call added
                }
                shortage[i] = amt - direct;
            }

            List<ForgeTask> childTasks = new List<ForgeTask>(node.Children != null ? node.Children.Count : 0);
            if (node.Children != null)
            {
                for (int c = 0; c < node.Children.Count; c++)
                {
                    PlanNode child = node.Children[c];
                    // Children are emitted, and appended to tasks, before this node, so they
                    // precede it in the queue.
                    if (!EmitNode(tasks, extraPool, child, false, createTask, takeFromPlayer, takenLog, out ForgeTask childTask))
                        return false;
                    childTasks.Add(childTask);
                    // Credit the child's planned output toward this node's remaining inputs, surplus to extraPool.
                    if (!ApplyChildOutputs(child.Recipe, child.Count, task.itemIds, shortage, extraPool, null))
                        return false;
                }
            }
            // Whatever the children did not cover must already be in extraPool, otherwise emission
            // fails.
            for (int i = 0; i < n; i++)
            {
                if (shortage[i] <= 0) continue;
                int id = task.itemIds[i];
                long have = StockOf(extraPool, id);
                if (have < shortage[i]) return false;
                SetStock(extraPool, id, have - shortage[i], null);
                shortage[i] = 0;
            }

            // A childless root task for the same recipe as the queue tail is merged into that tail.
            if (isRoot && childTasks.Count == 0 && tasks.Count > 0)
            {
                ForgeTask tail = tasks[tasks.Count - 1];
                // Merging needs the same recipe, matching slot ids and totals that stay within
                // int; the freshly created task is then dropped and the tail returned in its
                // place.
                bool mergeable = tail.recipeId == task.recipeId
                    && (long)tail.count + task.count <= int.MaxValue
                    && tail.served.Length == task.served.Length;
                for (int i = 0; mergeable && i < tail.served.Length; i++)
                    if (tail.itemIds[i] != task.itemIds[i] || (long)tail.served[i] + task.served[i] > int.MaxValue)
                        mergeable = false;
                if (mergeable)
                {
                    tail.count += task.count;
                    for (int i = 0; i < tail.served.Length; i++) tail.served[i] += task.served[i];
                    task = tail;
                    return true;
                }
            }

            // The node's index is known before it is appended, so its children can point at it.
            int selfIdx = tasks.Count;
            for (int c = 0; c < childTasks.Count; c++) childTasks[c].parentTaskIndex = selfIdx;
            tasks.Add(task);
            return true;
        }

        /// <summary>
        /// Shared empty list substituted for missing or null candidate lookups; nothing here adds
        /// to it.
        /// </summary>
        private static readonly List<RecipeProto> Empty = new List<RecipeProto>(0);

        /// <summary>
        /// Built only when BuildTree is on; EmitNode walks it children first.
        /// </summary>
        public sealed class PlanNode
        {
            public RecipeProto Recipe;
            /// <summary>
            /// Number of batches of Recipe this node crafts.
            /// </summary>
            public int Count;
            /// <summary>Per Recipe.Items[i]: amount drawn from existing stock for this node.</summary>
            public int[] TakeDirect;
            /// <summary>Child nodes in creation order; their outputs cover this node's remaining inputs.</summary>
            public List<PlanNode> Children;
        }

        /// <summary>
        /// Passed by ref throughout so Budget decrements and BuildTree changes made by callees are
        /// seen by their callers.
        /// </summary>
        internal struct SearchCtx
        {
            /// <summary>
            /// Gate applied to every recipe ID before it is planned or offered as a candidate.
            /// </summary>
            public Func<int, bool> Unlocked;
            public Func<int, List<RecipeProto>> CandidatesOf;
            public Func<int, RecipeProto> FallbackOf;
            public Dictionary<int, long> Stock;
            public List<StockUndo> Undo;
            /// <summary>
            /// Items currently being obtained, in push order; passed to ChainRecipes.Scores.
            /// </summary>
            public List<int> Above;
            /// <summary>
            /// Same ids as Above, used for membership checks in HasPathOverlap.
            /// </summary>
            public HashSet<int> OnPath;
            /// <summary>
            /// Remaining node budget; each PlanRecipe call that passes its checks spends one.
            /// </summary>
            public int Budget;
            public bool BuildTree;
        }
    }
}

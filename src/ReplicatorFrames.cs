/*
 * Draws green frames over the replicator window's handcraftable recipe cells, and green dots on
 * the category tabs that hold any, using Harmony postfixes on the window update and on forge queue
 * changes. Each update reads the grid size, makes sure the frame and dot objects exist, rebuilds a
 * per-tab recipe index when unlocks or the grid change, and then judges recipes through a verdict
 * cache keyed by the forge's simulated state version. Fresh evaluations are capped per frame, and
 * the scan resumes at the first deferred cell. A queue change lifts that cap for one update of the
 * visible grid. All of this lives in static fields that Reset clears and Unapply tears down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BasicModPack
{
    // Replicator: frame every handcraftable recipe, and mark every game-category tab
    // that holds one.
    public static class ReplicatorFrames
    {
        /// <summary>
        /// When this is null or false, every update hides all frames and dots and stops there.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        // The grid cell size.
        private const float CellSize = 46f;

        /// <summary>
        /// Most fresh Craftable calls one update may make, shared by the visible grid and the other
        /// tabs; cached, locked and non-handcraft answers cost nothing.
        /// </summary>
        private const int EvaluationsPerFrame = 24;

        /// <summary>
        /// Colour used both for the cloned frames and for the dot texture.
        /// </summary>
        private static readonly Color Green = new Color(0.25f, 0.95f, 0.4f, 1f);

        // Per-recipe verdict, tagged with the state version it was computed for.
        private static readonly Dictionary<int, Entry> known = new Dictionary<int, Entry>();

        /// <summary>
        /// Built once by Dot and reused for every tab mark.
        /// </summary>
        private static Sprite dot;

        // Tab recipes, rebuilt when an unlock or the grid changes.
        private static readonly Dictionary<int, List<RecipeProto>> tabRecipes =
            new Dictionary<int, List<RecipeProto>>();
        /// <summary>
        /// Starts at -1 so that the first EnsureTabRecipes call always builds the index.
        /// </summary>
        private static int indexedUnlockCount = -1;

        // One frame per grid cell, rebuilt when the grid changes.
        private static GameObject[] frames;
        /// <summary>
        /// Mirrors each frame's active state, so SetActive is called only when a cell's verdict
        /// flips.
        /// </summary>
        private static bool[] shown;
        /// <summary>
        /// The grid owner and dimensions the frames were built for; any change rebuilds them.
        /// </summary>
        private static Transform framesParent;
        private static int frameCols;
        private static int frameRows;

        // Game category index -> marker on its tab button.
        private static readonly Dictionary<int, GameObject> marks = new Dictionary<int, GameObject>();
        /// <summary>
        /// Same role as shown, per tab mark.
        /// </summary>
        private static readonly Dictionary<int, bool> markShown = new Dictionary<int, bool>();
        /// <summary>
        /// Categories whose tab dot should be on after this update; ShowMarks applies it.
        /// </summary>
        private static readonly HashSet<int> tabHas = new HashSet<int>();
        /// <summary>
        /// Reused list of dictionary keys, so HideAll can write markShown while walking a snapshot
        /// of its keys.
        /// </summary>
        private static readonly List<int> tabKeyScratch = new List<int>();
        /// <summary>
        /// The window and its recipeGroup child count when the marks were built; EnsureMarks
        /// rebuilds when either differs.
        /// </summary>
        private static UIReplicatorWindow marksWindow;
        private static int marksTabCount;

        /// <summary>
        /// Private window fields read by reflection; if a lookup fails, Refresh hides everything
        /// (arrays), treats nothing as selected, or takes category 1 as active.
        /// </summary>
        private static readonly FieldInfo protoField =
            AccessTools.Field(typeof(UIReplicatorWindow), "recipeProtoArray");
        private static readonly FieldInfo indexField =
            AccessTools.Field(typeof(UIReplicatorWindow), "recipeIndexArray");
        private static readonly FieldInfo selectedField =
            AccessTools.Field(typeof(UIReplicatorWindow), "selectedRecipe");
        private static readonly FieldInfo currentTypeField =
            AccessTools.Field(typeof(UIReplicatorWindow), "currentType");

        /// <summary>
        /// Kept so that Unapply removes exactly the patches this class added.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Limits the error log to the first failure; later failures only hide.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// A verdict counts as current only while Version equals ChainRecipes.SimStateVersion for
        /// the forge; otherwise it is stale but may still be reported.
        /// </summary>
        private struct Entry
        {
            public bool Ok;
            public int Version;
        }

        // Set when a task is added or cancelled; the next update evaluates without budget.
        private static bool queueChanged;

        // Where the scan starts, so a frame cut short resumes where it stopped.
        private static int scanStart;

        /// <summary>
        /// PatchAll on this type applies the postfix attributes below: two on the forge queue
        /// methods and one on the window update.
        /// </summary>
        public static void Apply()
        {
            harmony = new Harmony("bug.dsp.basicmodpack.Frames");
            harmony.PatchAll(typeof(ReplicatorFrames));
        }

        /// <summary>
        /// Patches come off before Reset, so no update runs against half-cleared state; Reset then
        /// destroys every frame and dot.
        /// </summary>
        public static void Unapply()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            Reset();
        }

        /// <summary>
        /// Drops every cache and created object, so the next update rebuilds from scratch; the
        /// configuration entry and the warning flag stay as they are.
        /// </summary>
        public static void Reset()
        {
            known.Clear();
            tabRecipes.Clear();
            tabHas.Clear();
            DestroyFrames();
            DestroyMarks();
            indexedRecipes = null;
            indexedIconSet = null;
            indexedUnlockCount = -1;
            indexedCols = 0;
            indexedRows = 0;
            lastExactCols = 0;
            queueChanged = false;
            scanStart = 0;
        }

        /// <summary>
        /// Object.Destroy is deferred by Unity, so the array is dropped at once and the old objects
        /// vanish at the end of the frame.
        /// </summary>
        private static void DestroyFrames()
        {
            if (frames != null)
            {
                foreach (GameObject f in frames)
                {
                    if (f != null)
                    {
                        UnityEngine.Object.Destroy(f);
                    }
                }
            }
            frames = null;
            shown = null;
            framesParent = null;
            frameCols = 0;
            frameRows = 0;
        }

        private static void DestroyMarks()
        {
            foreach (GameObject m in marks.Values)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            marks.Clear();
            markShown.Clear();
            marksWindow = null;
            marksTabCount = 0;
        }

        /// <summary>
        /// One postfix serves both queue methods; it only raises a flag, and the next window update
        /// does the work.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MechaForge), "AddTask")]
        [HarmonyPatch(typeof(MechaForge), "CancelTask")]
        private static void AfterQueueChange()
        {
            queueChanged = true;
        }

        /// <summary>
        /// Runs after every window update; an exception is caught so the game's update keeps
        /// running, and the next update simply tries again.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(UIReplicatorWindow), "_OnUpdate")]
        private static void AfterUpdate(UIReplicatorWindow __instance)
        {
            try
            {
                Refresh(__instance);
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    Plugin.Log.LogError("Craftable frames: " + e);
                }

                warned = true;
                // A failure hides everything, so no frame is left showing an outdated verdict.
                HideAll();
            }
        }

        // The grid size guessed from the background, corrected by the columns read
        // from the shown recipes; the last reading is kept when none is found.
        private static int lastExactCols;

        /// <summary>
        /// Example: the guess says 14x8, but the shown recipes imply 12 columns over 112 slots, so
        /// the result becomes 12 columns and 112 / 12 = 9 rows.
        /// </summary>
        private static void ReadGridSize(UIReplicatorWindow w, RecipeProto[] protos,
            out int cols, out int rows)
        {
            ReadGridGuess(w, out cols, out rows);
            int exact = ColsFromShown(protos);
            if (exact > 0)
            {
                lastExactCols = exact;
            }
            else
            {
                exact = lastExactCols;
            }
            // A confirmed reading wins only when it differs from the guess; rows then follow from
            // the slot count and are at least 1.
            if (exact > 0 && exact != cols)
            {
                cols = exact;
                rows = Math.Max(1, protos.Length / exact);
            }
        }

        /// <summary>
        /// Infers the column count from the first recipe in a lower row whose position in the shown
        /// array fits its grid index; it returns 0 when no recipe qualifies.
        /// </summary>
        private static int ColsFromShown(RecipeProto[] protos)
        {
            for (int i = 0; i < protos.Length; i++)
            {
                RecipeProto p = protos[i];
                if (p == null)
                {
                    continue;
                }

                // For grid index 1205, row is 205 / 100 - 1 = 1 (the second row) and col is
                // 4; a first-row recipe gives 0 and is skipped, since it says nothing about the
                // row width.
                int row = (p.GridIndex % 1000) / 100 - 1;
                int col = (p.GridIndex % 100) - 1;
                if (row < 1 || col < 0 || i < col)
                {
                    continue;
                }

                if ((i - col) % row != 0)
                {
                    continue;
                }

                // Continuing the example, if that recipe sits at array index 18, then (18 - 4) / 1
                // = 14 columns. A result no larger than the recipe's own column cannot be right
                // and is rejected.
                int cols = (i - col) / row;
                if (cols > col)
                {
                    return cols;
                }
            }

            return 0;
        }

        /// <summary>
        /// Falls back to 14x8, then tries the background material's _Grid vector, then the recipe
        /// group size divided by CellSize. A reading is accepted only when both counts are positive
        /// and the cell count is at most 256.
        /// </summary>
        private static void ReadGridGuess(UIReplicatorWindow w, out int cols, out int rows)
        {
            cols = 14;
            rows = 8;

            Material background = w.recipeBg != null ? w.recipeBg.material : null;
            if (background != null && background.HasProperty("_Grid"))
            {
                Vector4 g = background.GetVector("_Grid");
                int gc = Mathf.RoundToInt(g.x);
                int gr = Mathf.RoundToInt(g.y);
                if (gc > 0 && gr > 0 && gc * gr <= 256)
                {
                    cols = gc;
                    rows = gr;
                    return;
                }
            }

            if (w.recipeGroup != null)
            {
                // Example: a group of 644 by 368 gives 644 / 46 = 14 columns and 368 / 46 = 8
                // rows.
                int c = Mathf.RoundToInt(w.recipeGroup.sizeDelta.x / CellSize);
                int r = Mathf.RoundToInt(w.recipeGroup.sizeDelta.y / CellSize);
                if (c > 0 && r > 0 && c * r <= 256)
                {
                    cols = c;
                    rows = r;
                }
            }
        }

        /// <summary>
        /// One pass over the visible grid, then the other tabs, all within one shared evaluation
        /// budget.
        /// </summary>
        private static void Refresh(UIReplicatorWindow w)
        {
            Image sel = w.recipeSelImage;
            MechaForge forge = GameMain.mainPlayer?.mecha?.forge;
            var protos = protoField?.GetValue(w) as RecipeProto[];
            var indexes = indexField?.GetValue(w) as uint[];

            // Any missing piece, or a window in instant-item mode, hides all frames and dots and
            // skips the rest.
            if (Enabled == null || !Enabled.Value || sel == null || forge?.player?.package?.grids == null
                || protos == null || indexes == null || GameMain.history == null || w.isInstantItem)
            {
                HideAll();
                return;
            }

            ReadGridSize(w, protos, out int cols, out int rows);
            int total = cols * rows;
            // A false result means the selection image has no parent to clone into, so nothing can
            // be drawn this update.
            if (!EnsureFrames(sel, cols, rows))
            {
                return;
            }

            EnsureMarks(w);
            // Only cells the window's arrays actually cover go into the tab index.
            EnsureTabRecipes(cols, rows, Math.Min(protos.Length, indexes.Length));

            int stateVersion = ChainRecipes.SimStateVersion(forge);

            var selected = selectedField?.GetValue(w) as RecipeProto;
            int activeTab = currentTypeField != null ? (int)currentTypeField.GetValue(w) : 1;
            // The flag is consumed here, so only one update runs without the cap after each queue
            // change.
            bool queueMoved = queueChanged;
            queueChanged = false;

            int budget = queueMoved ? int.MaxValue : EvaluationsPerFrame;

            // Cells past the shorter array, or past the grid, hold no recipe and end up hidden.
            int slots = Math.Min(Math.Min(protos.Length, indexes.Length), total);
            bool sawAny = false;
            // A grid that shrank could leave the resume point out of range.
            if (scanStart >= total)
            {
                scanStart = 0;
            }

            // The first recipe not evaluated gives the next update its new scan start.
            int firstUnknown = -1;
            for (int step = 0; step < total; step++)
            {
                // The scan wraps: with 112 cells and scanStart 24, it visits 24..111 and then
                // 0..23.
                int cell = (scanStart + step) % total;
                bool on = false;
                RecipeProto p = cell < slots ? protos[cell] : null;
                if (p != null && indexes[cell] != 0)
                {
                    // The selected cell never gets a frame. Its verdict comes from whether the
                    // window's OK button is interactable, and it is cached without touching the
                    // budget.
                    if (p == selected)
                    {
                        UIButton ok = w.okButton;
                        bool greenOk = ok != null && ok.button != null && ok.button.interactable;
                        known[p.ID] = new Entry { Ok = greenOk, Version = stateVersion };
                        if (greenOk)
                        {
                            sawAny = true;
                        }
                        on = false;
                    }
                    else
                    {
                        bool upToDate;
                        bool ok = EvaluateCached(forge, p, stateVersion, ref budget, out upToDate);
                        // Only the first deferred cell in scan order is kept, so the next update
                        // starts there and the recipes that were skipped come first.
                        if (!upToDate && firstUnknown < 0)
                        {
                            firstUnknown = cell;
                        }

                        if (ok)
                        {
                            sawAny = true;
                            on = true;
                        }
                    }
                }

                if (shown[cell] != on)
                {
                    shown[cell] = on;
                    frames[cell].SetActive(on);
                }
            }

            // With all verdicts current the next scan starts at 0. Example: a budget of 24 and
            // every cell stale means the 25th stale recipe becomes the next start.
            scanStart = firstUnknown < 0 ? 0 : firstUnknown;

            if (queueMoved)
            {
                // The unlimited budget covered only the visible grid; other tabs still get the
                // normal cap, minus nothing spent here.
                budget = EvaluationsPerFrame;
            }

            // The active tab's dot follows this scan directly, and that includes the selected
            // recipe's OK-button verdict.
            if (sawAny)
            {
                tabHas.Add(activeTab);
            }
            else
            {
                tabHas.Remove(activeTab);
            }

            UpdateOtherTabs(forge, activeTab, stateVersion, ref budget);

            ShowMarks();
        }

        // Other tabs: a tab is marked when one of its recipes is known craftable in
        // the current state; otherwise its recipes are evaluated within budget,
        // previously craftable ones first.
        private static void UpdateOtherTabs(MechaForge forge, int activeTab,
            int stateVersion, ref int budget)
        {
            // Iterates a copy of the marked tab keys.
            tabKeyScratch.Clear();
            foreach (int tab in marks.Keys)
            {
                tabKeyScratch.Add(tab);
            }

            foreach (int tab in tabKeyScratch)
            {
                if (tab == activeTab)
                {
                    continue;
                }

                // A tab with no indexed recipes can never have a dot.
                if (!tabRecipes.TryGetValue(tab, out List<RecipeProto> recs) || recs.Count == 0)
                {
                    tabHas.Remove(tab);
                    continue;
                }

                // A first pass over the cache spends no budget: one current craftable verdict is
                // enough.
                bool has = false;
                for (int i = 0; i < recs.Count && !has; i++)
                {
                    if (known.TryGetValue(recs[i].ID, out Entry cached)
                        && cached.Version == stateVersion && cached.Ok)
                    {
                        has = true;
                    }
                }

                if (has)
                {
                    tabHas.Add(tab);
                    continue;
                }

                bool pending = false;
                // Pass 0 re-checks recipes that were craftable at some earlier state, and pass 1
                // checks all the rest. Each stale recipe costs one unit of budget, and evaluation
                // stops at the first current craftable one.
                for (int pass = 0; pass < 2 && !has; pass++)
                {
                    for (int i = 0; i < recs.Count; i++)
                    {
                        RecipeProto r = recs[i];
                        if ((known.TryGetValue(r.ID, out Entry e) && e.Ok) != (pass == 0))
                        {
                            continue;
                        }

                        bool ok = EvaluateCached(forge, r, stateVersion, ref budget, out bool upToDate);
                        if (ok && upToDate)
                        {
                            has = true;
                            break;
                        }

                        if (ok)
                        {
                            // A stale craftable answer still marks the tab.
                            pending = true;
                        }
                    }
                }

                // A tab without a current craftable recipe keeps its dot if a stale verdict still
                // says craftable; otherwise the dot goes.
                if (has || pending)
                {
                    tabHas.Add(tab);
                }
                else
                {
                    tabHas.Remove(tab);
                }
            }
        }

        // The cache answers for the current state; a miss evaluates within budget;
        // a miss without budget returns the stale answer and a miss with nothing is
        // false.
        private static bool EvaluateCached(MechaForge forge, RecipeProto r,
            int stateVersion, ref int budget, out bool upToDate)
        {
            // Locked or non-handcraft recipes are recorded as not craftable for this state without
            // using the budget.
            if (!r.Handcraft || !GameMain.history.RecipeUnlocked(r.ID))
            {
                known[r.ID] = new Entry { Ok = false, Version = stateVersion };
                upToDate = true;
                return false;
            }

            bool had = known.TryGetValue(r.ID, out Entry cached);
            if (had && cached.Version == stateVersion)
            {
                upToDate = true;
                return cached.Ok;
            }

            // Each fresh evaluation costs one unit; at zero the caller learns the answer is not
            // current through upToDate.
            if (budget > 0)
            {
                budget--;
                cached = new Entry { Ok = Craftable(forge, r), Version = stateVersion };
                known[r.ID] = cached;
                upToDate = true;
                return cached.Ok;
            }

            upToDate = false;
            return had && cached.Ok;
        }

        // Each tab's recipes at their cells, rebuilt when an unlock or the grid changes.
        private static int indexedCols;
        private static int indexedRows;
        private static RecipeProto[] indexedRecipes;
        private static IconSet indexedIconSet;

        /// <summary>
        /// Builds, per category, the unlocked recipes that would appear in the grid, in cell order.
        /// It rebuilds only when the recipe array, the icon set, the unlock count, the columns or
        /// the rows change.
        /// </summary>
        private static void EnsureTabRecipes(int cols, int rows, int arrayLen)
        {
            RecipeProto[] protos = LDB.recipes?.dataArray;
            GameHistoryData history = GameMain.history;
            IconSet icons = GameMain.iconSet;
            // If the data tables are not ready, the previous index is kept unchanged.
            if (protos == null || history?.recipeUnlocked == null || icons?.recipeIconIndex == null)
            {
                return;
            }

            int unlockCount = history.recipeUnlocked.Count;
            if (indexedRecipes == protos && indexedIconSet == icons
                && indexedUnlockCount == unlockCount && indexedCols == cols && indexedRows == rows)
            {
                return;
            }

            indexedRecipes = protos;
            indexedIconSet = icons;
            indexedUnlockCount = unlockCount;
            indexedCols = cols;
            indexedRows = rows;

            int total = cols * rows;
            int capacity = Math.Min(total, arrayLen);
            uint[] icon = icons.recipeIconIndex;

            // game category index -> protos in cell order. The grid index is
            // category * 1000 + (row + 1) * 100 + column + 1.
            var byTab = new Dictionary<int, RecipeProto[]>();
            for (int i = 0; i < protos.Length; i++)
            {
                RecipeProto p = protos[i];
                // 1101 is the smallest index this layout allows: category 1, row 0, column 0.
                if (p == null || p.GridIndex < 1101 || !history.RecipeUnlocked(p.ID))
                {
                    continue;
                }

                int tabIndex = p.GridIndex / 1000;
                // Example: 2305 gives category 2, tier 305 / 100 - 1 = 2 and column 4; in a
                // 14-column grid that is cell 2 * 14 + 4 = 32.
                int tier = (p.GridIndex - tabIndex * 1000) / 100 - 1;
                int col = p.GridIndex % 100 - 1;
                if (tabIndex < 1 || tier < 0 || col < 0 || tier >= rows || col >= cols)
                {
                    continue;
                }

                int cell = tier * cols + col;
                // A recipe that falls outside the window's arrays, or whose recipe icon index is
                // zero, is left out of the index.
                if (cell < 0 || cell >= capacity || p.ID < 0 || p.ID >= icon.Length
                    || icon[p.ID] == 0)
                {
                    continue;
                }

                if (!byTab.TryGetValue(tabIndex, out RecipeProto[] slot))
                {
                    byTab[tabIndex] = slot = new RecipeProto[capacity];
                }

                // When two recipes share a cell, the later one in the data array replaces the
                // earlier.
                slot[cell] = p;
            }

            // The old index is replaced only after the new one is fully built.
            tabRecipes.Clear();
            foreach (KeyValuePair<int, RecipeProto[]> kv in byTab)
            {
                var list = new List<RecipeProto>();
                RecipeProto[] cells = kv.Value;
                // Walking the cells in order turns each sparse cell array into a compact list in
                // grid order.
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i] != null)
                    {
                        list.Add(cells[i]);
                    }
                }

                tabRecipes[kv.Key] = list;
            }
        }

        // Craftable when the prediction gives at least one batch; without a
        // prediction, only a recipe with no positive input counts.
        private static bool Craftable(MechaForge forge, RecipeProto r)
        {
            if (!r.Handcraft || !GameMain.history.RecipeUnlocked(r.ID))
            {
                return false;
            }

            // A negative batch count is taken as no prediction; zero batches means not craftable.
            int batches = ChainRecipes.PredictTotalBatches(forge, r.ID, 1, false);
            if (batches >= 0)
            {
                return batches >= 1;
            }

            // With no prediction, a recipe needing no positive input counts as craftable.
            return !ChainRecipes.HasPositiveInput(r);
        }

        /// <summary>
        /// Hides only what is shown, but clears every flag so the next Refresh starts from all
        /// hidden.
        /// </summary>
        private static void HideAll()
        {
            if (frames != null)
            {
                for (int i = 0; i < frames.Length; i++)
                {
                    if (shown[i] && frames[i] != null)
                    {
                        frames[i].SetActive(false);
                    }

                    shown[i] = false;
                }
            }

            // The keys are copied first, because writing markShown while enumerating it would
            // invalidate the enumerator.
            tabKeyScratch.Clear();
            foreach (int tab in markShown.Keys)
            {
                tabKeyScratch.Add(tab);
            }

            foreach (int tab in tabKeyScratch)
            {
                if (markShown[tab] && marks.TryGetValue(tab, out GameObject m) && m != null)
                {
                    m.SetActive(false);
                }

                markShown[tab] = false;
            }
        }

        /// <summary>
        /// Returns true when frames exist for this parent and grid. A frames[0] test catches frames
        /// the game destroyed, since a destroyed Unity object compares equal to null.
        /// </summary>
        private static bool EnsureFrames(Image sel, int cols, int rows)
        {
            Transform parent = sel.transform.parent;
            int count = cols * rows;
            // Any mismatch destroys all frames and clones a full new set.
            if (frames != null && frames.Length == count && frames[0] != null
                && framesParent == parent && frameCols == cols && frameRows == rows)
            {
                return true;
            }

            DestroyFrames();
            if (parent == null || sel.gameObject == null)
            {
                return false;
            }

            frames = new GameObject[count];
            shown = new bool[count];
            framesParent = parent;
            frameCols = cols;
            frameRows = rows;
            // Each clone takes the selection image's sibling index, so the frames keep cell order
            // and all sit ahead of the selection image in draw order.
            int siblingIndex = sel.transform.GetSiblingIndex();
            for (int i = 0; i < count; i++)
            {
                GameObject g = UnityEngine.Object.Instantiate(sel.gameObject, parent);
                g.name = "BUG craftable frame";
                // Only graphics stay on the clone; other behaviours copied from the selection
                // image are removed.
                foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!(mb is Graphic))
                    {
                        UnityEngine.Object.Destroy(mb);
                    }
                }

                foreach (Graphic gr in g.GetComponentsInChildren<Graphic>(true))
                {
                    // Each graphic keeps its own opacity, but a nearly invisible one is made
                    // opaque so the frame shows.
                    float alpha = gr.color.a > 0.01f ? gr.color.a : 1f;
                    gr.color = new Color(Green.r, Green.g, Green.b, alpha);
                    // Frames ignore raycasts, so clicks pass through to the recipe cells below.
                    gr.raycastTarget = false;
                }

                // Cells are 46 apart; the frame sits a pixel up-left of the cell.
                ((RectTransform)g.transform).anchoredPosition =
                    new Vector2((i % cols) * CellSize - 1f, -(i / cols) * CellSize + 1f);
                g.transform.SetSiblingIndex(siblingIndex);
                siblingIndex++;
                // Frames start hidden; Refresh turns them on cell by cell through shown.
                g.SetActive(false);
                frames[i] = g;
            }

            return true;
        }

        // Game category index -> its tab's RectTransform: type buttons 1 and 2,
        // then every UITabButton.
        private static void FindTabs(UIReplicatorWindow w, Dictionary<int, RectTransform> into)
        {
            // Type buttons 1 and 2 go in first; a UITabButton reporting the same index replaces
            // them.
            if (w.typeButton1 != null && w.typeButton1.transform is RectTransform t1)
            {
                into[1] = t1;
            }

            if (w.typeButton2 != null && w.typeButton2.transform is RectTransform t2)
            {
                into[2] = t2;
            }

            foreach (MonoBehaviour mb in w.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matched by type name, and tabIndex is read by reflection; buttons without that
                // field, or with an index below 1, are skipped.
                if (mb == null || mb.GetType().Name != "UITabButton")
                {
                    continue;
                }

                FieldInfo fi = mb.GetType().GetField("tabIndex");
                if (fi == null)
                {
                    continue;
                }

                int tabIndex = (int)fi.GetValue(mb);
                if (tabIndex < 1)
                {
                    continue;
                }

                // Prefer the tab's button when it is at least 20x20.
                RectTransform rt = null;
                if (mb.GetType().GetField("button")?.GetValue(mb) is UIButton b && b != null
                    && b.transform is RectTransform br && br.rect.width >= 20f && br.rect.height >= 20f)
                {
                    rt = br;
                }

                // Otherwise the UITabButton's own transform holds the dot.
                if (rt == null && mb.transform is RectTransform self)
                {
                    rt = self;
                }

                if (rt != null)
                {
                    into[tabIndex] = rt;
                }
            }
        }

        // A 32px green dot with a dark rim.
        private static Sprite Dot()
        {
            // The sprite is built once and then shared by all marks.
            if (dot != null)
            {
                return dot;
            }

            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            // 15.5 is the midpoint of a 32-pixel row, so the disc is symmetric.
            const float center = 15.5f;
            var rim = new Color(0.04f, 0.22f, 0.08f, 0.92f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Solid green out to 10.45 px, then a band blending from green to the rim
                    // colour up to 11.95 px.
                    if (d <= 10.45f)
                    {
                        tex.SetPixel(x, y, Green);
                    }
                    else if (d <= 11.95f)
                    {
                        float f = Mathf.InverseLerp(10.45f, 11.95f, d);
                        tex.SetPixel(x, y, Color.Lerp(Green, rim, f));
                    }
                    else
                    {
                        // Beyond that band, rim opacity holds at 0.92 out to 13.25 px and fades to
                        // zero at 14.5. At d = 14 it is (14.5 - 14) / 1.25 * 0.92, which is about
                        // 0.37.
                        float a = Mathf.Clamp01((14.5f - d) / 1.25f) * rim.a;
                        tex.SetPixel(x, y, new Color(rim.r, rim.g, rim.b, a));
                    }
                }
            }

            tex.Apply();
            dot = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            // Both the texture and the sprite are flagged to stay out of the hierarchy and not to
            // be unloaded as unused assets.
            dot.hideFlags = HideFlags.HideAndDontSave;
            return dot;
        }

        private static void EnsureMarks(UIReplicatorWindow w)
        {
            // Rebuilds for a new window, for any mark the game destroyed, or when the recipe
            // group's child count changes.
            bool rebuild = marksWindow != w;
            if (!rebuild)
            {
                // Marks destroyed by the game force a rebuild.
                foreach (GameObject m in marks.Values)
                {
                    if (m == null)
                    {
                        rebuild = true;
                        break;
                    }
                }
            }

            if (!rebuild && w.recipeGroup != null && w.recipeGroup.childCount != marksTabCount)
            {
                rebuild = true;
            }

            if (!rebuild)
            {
                return;
            }

            DestroyMarks();
            marksWindow = w;
            var tabs = new Dictionary<int, RectTransform>();
            FindTabs(w, tabs);
            foreach (KeyValuePair<int, RectTransform> kv in tabs)
            {
                var g = new GameObject("BUG craftable tab mark", typeof(RectTransform));
                var rt = (RectTransform)g.transform;
                rt.SetParent(kv.Value, false);
                // The dot is pinned to the tab's top-right corner, 11 px across and inset 5 px.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
                rt.sizeDelta = new Vector2(11f, 11f);
                rt.anchoredPosition = new Vector2(-5f, -5f);
                // As the last child, the dot draws above the tab's own graphics.
                rt.SetAsLastSibling();
                var img = g.AddComponent<Image>();
                img.sprite = Dot();
                img.color = Color.white;
                img.raycastTarget = false;
                g.SetActive(false);
                marks[kv.Key] = g;
                markShown[kv.Key] = false;
            }

            // The child count is stored so that a later change in the recipe group triggers a
            // rebuild.
            marksTabCount = w.recipeGroup != null ? w.recipeGroup.childCount : 0;
        }

        private static void ShowMarks()
        {
            // Writes to markShown only, never to marks, so iterating marks here stays valid;
            // SetActive runs only on a change.
            foreach (KeyValuePair<int, GameObject> kv in marks)
            {
                bool show = tabHas.Contains(kv.Key);
                if (markShown[kv.Key] != show)
                {
                    markShown[kv.Key] = show;
                    kv.Value.SetActive(show);
                }
            }
        }
    }
}

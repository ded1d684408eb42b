/*
 * Adds a copy / paste button to pooled control panel rows and handles its clicks. Init runs when a
 * row is taken from the pool: it finds the row's clone next to the view button or makes one,
 * caches it per row, and sets its visibility. Update runs every frame and matches the icon,
 * transparency and highlight to the shared clip fields. Click sends the user to Copy, Drop or
 * Paste. A non-zero clipProto marks a copy, so Copy must run before Paste can be reached. Paste
 * writes the station slots itself, then lets the game paste the rest through a clipboard swapped
 * in for the call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BasicModPack
{
    // One copy / paste button on the control panel rows of stations, dispensers and advanced miners, placed
    // beside the row's view button. Clicking with nothing copied, or with Shift, copies the building. Clicking
    // the copied building again cancels the copy, and clicking a building of the same type pastes there.
    // The panel pools its rows, so the button is looked up by name and cached per row.
    //
    // Copying keeps the station's item slots (item, max count, local and remote logic), its remote group mask
    // and route priority, and the rest of the settings through the game's BuildingParameters.
    public static class PanelCopy
    {
        /// <summary>
        /// Used to name the clone and, in FindExisting, to find it again among the view button's siblings,
        /// so both must agree.
        /// </summary>
        const string ButtonName = "bug-copy-paste";
        const string TipTitleKey = "Copy / paste settings";
        const string TipTextKey = "Click: copy this building's settings, item slots and filters.\nThen click the same button on another building of the same type to paste there.\nRight click (any row) or click the copied building again: cancel the copy. Shift+click: copy this one instead.";

        /// <summary>
        /// A ConditionalWeakTable does not keep rows alive; an entry goes away with its row.
        /// </summary>
        static readonly ConditionalWeakTable<UIControlPanelObjectEntry, RowCache> rowCache = new ConditionalWeakTable<UIControlPanelObjectEntry, RowCache>();

        static BuildingParameters clip;
        /// <summary>
        /// clipPlanet holds the factory's planetId and is compared with planetId, not astroId.
        /// </summary>
        static int clipPlanet, clipEntity, clipProto;
        static Slot[] clipSlots;
        static long clipGroups;
        static ERemoteRoutePriority clipPriority;
        static Sprite copySprite, pasteSprite;

        /// <summary>
        /// Drop relies on this: clearing clipProto alone ends the copy.
        /// </summary>
        static bool HasClip { get { return clipProto != 0; } }
        /// <summary>
        /// Counts as enabled when the config entry has not been bound.
        /// </summary>
        static bool Enabled { get { return GameTweaks.PanelCopyPaste == null || GameTweaks.PanelCopyPaste.Value; } }

        public static void Reset()
        {
            clip = default(BuildingParameters);
            clipProto = clipEntity = clipPlanet = 0;
            clipSlots = null;
        }

        // The button and icon found for a row. The tip text is set again whenever the language changes.
        class RowCache
        {
            public UIButton Button;
            public Image Icon;
            /// <summary>
            /// ApplyTip writes only when this differs from Lang.Current, so this starting value
            /// makes its first call write the text.
            /// </summary>
            public Language TipLang = (Language)(-1);
        }

        static void ApplyTip(RowCache cache)
        {
            // Update calls this every frame, so the early return skips rewriting the tip until the
            // language changes.
            if (cache.Button == null || cache.TipLang == Lang.Current) return;
            cache.TipLang = Lang.Current;
            cache.Button.tips.tipTitle = Lang.T(TipTitleKey);
            cache.Button.tips.tipText = Lang.T(TipTextKey);
        }

        static RowCache GetOrFind(UIControlPanelObjectEntry entry, UIButton view)
        {
            // A destroyed Unity object compares equal to null, so a cache whose button was
            // destroyed forces a new lookup.
            if (rowCache.TryGetValue(entry, out var c) && c.Button != null) return c;
            var b = FindExisting(view);
            if (b == null) return null;
            c = new RowCache { Button = b, Icon = FindIcon(b) };
            // ConditionalWeakTable.Add throws for a key that is already present, so any old entry
            // is removed first.
            rowCache.Remove(entry);
            rowCache.Add(entry, c);
            return c;
        }

        [HarmonyPatch(typeof(UIControlPanelObjectEntry), "InitFromPool"), HarmonyPostfix]
        static void Init(UIControlPanelObjectEntry __instance)
        {
            // Rows of any other type have no view button here and get no copy button.
            var view = ViewButton(__instance);
            if (view == null) return;
            var cache = GetOrFind(__instance, view);
            if (cache == null)
            {
                // A clone is made only when none is found by name, since pooled rows keep the
                // clone from earlier use.
                var b = Create(__instance, view);
                if (b == null) return;
                cache = new RowCache { Button = b, Icon = FindIcon(b) };
                rowCache.Remove(__instance);
                rowCache.Add(__instance, cache);
            }
            ApplyTip(cache);
            // Hidden when the feature is off, the target is invalid, or the row is a collector
            // station.
            cache.Button.gameObject.SetActive(Enabled && Target(__instance, out _, out _) && !IsCollector(__instance));
        }

        // _OnUpdate keeps the button's visibility, icon and highlight in step with the row and the copy state.
        [HarmonyPatch(typeof(UIControlPanelObjectEntry), "_OnUpdate"), HarmonyPostfix]
        static void Update(UIControlPanelObjectEntry __instance)
        {
            // Pooled rows that are not in use are left alone.
            if (!__instance.inUse) return;
            // Finds an existing button when Init left no cache, but never creates one here.
            if (!rowCache.TryGetValue(__instance, out var cache) || cache.Button == null)
            {
                var v = ViewButton(__instance);
                cache = v == null ? null : GetOrFind(__instance, v);
                if (cache == null) return;
            }
            if (!Enabled)
            {
                if (cache.Button.gameObject.activeSelf) cache.Button.gameObject.SetActive(false);
                return;
            }
            // Turns the button back on after the feature was re-enabled, unless the row is a
            // collector or its target is invalid.
            if (!cache.Button.gameObject.activeSelf)
            {
                if (!Target(__instance, out _, out _) || IsCollector(__instance)) return;
                cache.Button.gameObject.SetActive(true);
            }
            if (!Target(__instance, out var factory, out var entity)) return;
            ApplyTip(cache);

            // Example: a row for the copied entity on the copied planet gives same = true. It
            // shows the copy icon at full alpha and is highlighted, and clicking it cancels.
            var same = HasClip && factory.planetId == clipPlanet && entity == clipEntity;
            var pastable = HasClip && !same && factory.entityPool[entity].protoId == clipProto;

            var img = cache.Icon;
            if (img != null)
            {
                var want = HasClip && !same ? pasteSprite : copySprite;
                if (img.sprite != want) img.sprite = want;
                // Example: with a dispenser copied, a station row gets the paste icon at 0.3
                // alpha. Another dispenser gets it at 1.
                var alpha = HasClip && !same && !pastable ? 0.3f : 1f;
                // The sprite and color are assigned only on change, so an unchanged row is not
                // touched each frame.
                if (img.color.a != alpha) { var col = img.color; col.a = alpha; img.color = col; }
            }
            // The copied building's own button is highlighted.
            cache.Button.highlighted = same;
        }

        static UIButton ViewButton(UIControlPanelObjectEntry e)
        {
            switch (e)
            {
                case UIControlPanelStationEntry s: return s.viewToTargetButton;
                case UIControlPanelDispenserEntry d: return d.viewToTargetButton;
                case UIControlPanelAdvancedMinerEntry m: return m.viewToTargetButton;
            }
            return null;
        }

        /// <summary>
        /// Advanced miner rows have no fill button, so Create uses the width-based spacing for
        /// them.
        /// </summary>
        static UIButton FillButton(UIControlPanelObjectEntry e)
        {
            switch (e)
            {
                case UIControlPanelStationEntry s: return s.fillNecessaryButton;
                case UIControlPanelDispenserEntry d: return d.fillNecessaryButton;
            }
            return null;
        }

        static UIButton FindExisting(UIButton view)
        {
            var parent = view.transform.parent;
            var tr = parent == null ? null : parent.Find(ButtonName);
            return tr == null ? null : tr.GetComponent<UIButton>();
        }

        static bool IsCollector(UIControlPanelObjectEntry e)
        {
            var s = e as UIControlPanelStationEntry;
            return s != null && s.station != null && s.station.isCollector;
        }

        /// <summary>
        /// The target is valid only if the planet has a loaded factory and objId lies between 1 and
        /// below both entityCursor and the pool length. The pool slot must also still carry that
        /// id.
        /// </summary>
        static bool Target(UIControlPanelObjectEntry e, out PlanetFactory factory, out int entity)
        {
            factory = null;
            entity = e.target.objId;
            var p = GameMain.data?.galaxy?.PlanetById(e.target.astroId);
            factory = p != null ? p.factory : null;
            return factory?.entityPool != null && entity > 0 && entity < factory.entityCursor &&
                   entity < factory.entityPool.Length && factory.entityPool[entity].id == entity;
        }

        /// <summary>
        /// The button is a clone of the view button under the same parent, so it takes the same
        /// look. Any exception is logged and leaves the row without a copy button.
        /// </summary>
        static UIButton Create(UIControlPanelObjectEntry entry, UIButton view)
        {
            try
            {
                // The two sprites are drawn once, on the first Create, and shared by every row.
                if (copySprite == null) { copySprite = Draw(false); pasteSprite = Draw(true); }

                var go = UnityEngine.Object.Instantiate(view.gameObject, view.transform.parent, false);
                go.name = ButtonName;
                var b = go.GetComponent<UIButton>();
                var rt = (RectTransform)view.transform;

                // The new button sits left of the view and fill buttons, one button spacing away. Without a
                // fill button the spacing is the view button's width plus 8.
                var fill = FillButton(entry);
                // Example: view at x = -20 and fill at -50 give shift 30 and leftX -50, so the
                // button goes to -80. If the two share an x, shift falls under 1 and the width
                // plus 8 is used.
                var shift = fill != null ? Mathf.Abs(rt.anchoredPosition.x - ((RectTransform)fill.transform).anchoredPosition.x) : 0f;
                if (shift < 1f) shift = rt.rect.width + 8f;
                var leftX = fill != null ? Mathf.Min(rt.anchoredPosition.x, ((RectTransform)fill.transform).anchoredPosition.x) : rt.anchoredPosition.x;
                ((RectTransform)go.transform).anchoredPosition = new Vector2(leftX - shift, rt.anchoredPosition.y);

                var img = FindIcon(b);
                if (img != null) { img.sprite = copySprite; img.preserveAspect = true; }

                // An item ID of 0 makes the tip show the title and text.
                b.tips.itemId = 0;
                b.tips.tipTitle = Lang.T(TipTitleKey);
                b.tips.tipText = Lang.T(TipTextKey);
                b.button.interactable = true;
                // A fresh event leaves none of the view button's click handling on the clone.
                b.button.onClick = new Button.ButtonClickedEvent();
                // The lambda keeps the row, and Click reads its target at click time, so a reused
                // row acts on its current building.
                b.button.onClick.AddListener(() => Click(entry));
                // Right click cancels the copy from any row, not only the copied one.
                b.onRightClick += (_) => Drop();
                return b;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Control panel copy button could not be made: " + e);
                return null;
            }
        }

        /// <summary>
        /// GetComponentsInChildren lists the button's own image first, so any child image with a
        /// sprite replaces it. The button's own image is used only when no child has a sprite.
        /// Inactive children are included.
        /// </summary>
        static Image FindIcon(UIButton b)
        {
            Image pick = null;
            foreach (var img in b.GetComponentsInChildren<Image>(true))
            {
                if (img.sprite == null) continue;
                if (pick == null || img.transform != b.transform) pick = img;
            }
            return pick;
        }

        // Copies when nothing is copied or Shift is held, cancels on the copied building, pastes elsewhere.
        static void Click(UIControlPanelObjectEntry entry)
        {
            // Nothing happens on a row that is not in use or whose target is invalid.
            if (!Enabled || !entry.inUse || !Target(entry, out var factory, out var entity)) return;
            var same = HasClip && factory.planetId == clipPlanet && entity == clipEntity;
            // With Shift held, the copy is replaced even when this is the copied building or a
            // valid paste target.
            if (!HasClip || VFInput.shift) { Copy(factory, entity); return; }
            if (same) { Drop(); return; }
            // A building of the same type can still be refused by the game's own
            // CanPasteToFactoryObject check.
            if (factory.entityPool[entity].protoId != clipProto || !clip.CanPasteToFactoryObject(entity, factory))
            {
                var name = LDB.items.Select(clipProto)?.name ?? Lang.T("another building");
                UIRealtimeTip.Popup(Lang.F("Cannot paste here: copied from {0}", name), false, 0);
                return;
            }
            Paste(factory, entity);
        }

        // Forgets the copied building.
        static void Drop()
        {
            // With nothing copied, a right click shows no message.
            if (!HasClip) return;
            clipProto = 0;
            UIRealtimeTip.Popup(Lang.T("Copy cancelled"), false, 0);
        }

        static void Copy(PlanetFactory f, int entity)
        {
            var c = new BuildingParameters();
            // If the game copies nothing, the earlier copy stays untouched.
            if (!c.CopyFromFactoryObject(entity, f, false, true))
            {
                UIRealtimeTip.Popup(Lang.T("Nothing to copy"), false, 0);
                return;
            }
            clip = c;
            clipPlanet = f.planetId;
            clipEntity = entity;
            clipProto = f.entityPool[entity].protoId;
            // Cleared so that a non-station copy carries no slots from an earlier station copy.
            clipSlots = null;

            var stationId = f.entityPool[entity].stationId;
            // The index and id checks keep a stale stationId from reading another station's entry.
            // Vein collectors get no slot copy.
            var st = stationId > 0 && f.transport?.stationPool != null && stationId < f.transport.stationPool.Length
                ? f.transport.stationPool[stationId] : null;
            if (st != null && st.id == stationId && !st.isVeinCollector && st.storage != null)
            {
                clipSlots = new Slot[st.storage.Length];
                for (var i = 0; i < st.storage.Length; i++)
                    clipSlots[i] = new Slot { item = st.storage[i].itemId, max = st.storage[i].max, local = st.storage[i].localLogic, remote = st.storage[i].remoteLogic };
                clipGroups = st.remoteGroupMask;
                clipPriority = st.routePriority;
            }
            if (GameMain.mainPlayer?.transform != null) VFAudio.Create("equip-0", GameMain.mainPlayer.transform, Vector3.zero, true, 0, -1, -1);
            UIRealtimeTip.Popup(Lang.F("Copied: {0}", LDB.items.Select(clipProto)?.name ?? Lang.T("building")), false, 0);
        }

        // For a station the copied slots are written first. A slot that still holds stock of another item is
        // kept, and so is a slot whose copied item is already held by another slot. An interstellar station
        // also takes the copied group mask and route priority. The rest of the settings go through the game's
        // clipboard and PasteBuildingSetting.
        static void Paste(PlanetFactory f, int entity)
        {
            var refused = 0;
            var stationId = f.entityPool[entity].stationId;
            var st = stationId > 0 && f.transport?.stationPool != null && stationId < f.transport.stationPool.Length
                ? f.transport.stationPool[stationId] : null;
            if (st != null && st.id == stationId && st.storage != null && clipSlots != null)
            {
                // Target slots beyond the copied count are not written. Their items go into have,
                // so a copied item they already hold is refused.
                var count = Math.Min(st.storage.Length, clipSlots.Length);
                var skip = new bool[count];
                var have = new HashSet<int>();
                for (var i = count; i < st.storage.Length; i++) if (st.storage[i].itemId > 0) have.Add(st.storage[i].itemId);
                // Example: target slot 0 holds 50 of C and the copy wants A there. Slot 0 is
                // skipped and C is reserved, so a copied C in slot 1 is then refused as a
                // duplicate.
                for (var i = 0; i < count; i++)
                    if (!SlotFits(st.storage[i].itemId, st.storage[i].count, clipSlots[i].item))
                    {
                        skip[i] = true;
                        if (st.storage[i].itemId > 0) have.Add(st.storage[i].itemId);
                        refused++;
                    }
                for (var i = 0; i < count; i++)
                {
                    if (skip[i]) continue;
                    var want = clipSlots[i].item;
                    // A copied empty slot reserves nothing. Writing it later clears a target slot
                    // that has no stock.
                    if (want <= 0) continue;
                    if (!have.Add(want)) { skip[i] = true; refused++; }
                }
                // An empty slot whose item another slot will take is cleared first.
                for (var i = 0; i < count; i++)
                {
                    if (skip[i]) continue;
                    var s = st.storage[i];
                    // Freeing the item first means it is no longer held by slot i when a later
                    // slot is set to it. Example: empty A in slot 0, copy wants B in 0 and A in 1.
                    if (s.itemId <= 0 || s.count > 0 || s.itemId == clipSlots[i].item || !have.Contains(s.itemId)) continue;
                    f.transport.SetStationStorage(stationId, i, 0, 0, ELogisticStorage.None, ELogisticStorage.None, GameMain.mainPlayer);
                }
                for (var i = 0; i < count; i++)
                {
                    if (skip[i]) continue;
                    var s = clipSlots[i];
                    f.transport.SetStationStorage(stationId, i, s.item, s.max, s.local, s.remote, GameMain.mainPlayer);
                }
                if (st.isStellar)
                {
                    st.remoteGroupMask = clipGroups;
                    st.routePriority = clipPriority;
                }
            }
            // The player's own game clipboard is restored in finally, even if the paste throws.
            var saved = BuildingParameters.clipboard;
            BuildingParameters.clipboard = clip;
            try { f.PasteBuildingSetting(entity); }
            finally { BuildingParameters.clipboard = saved; }
            // Refresh the station's routes.
            if (st != null && st.id == stationId)
            {
                // Routes are refreshed after all slot and setting writes, so they see the final
                // state.
                f.transport.RefreshStationTraffic(stationId);
                if (st.isStellar && GameMain.data?.galacticTransport != null) GameMain.data.galacticTransport.RefreshTraffic(st.gid);
            }
            if (refused > 0)
                UIRealtimeTip.Popup(Lang.F("{0} slot(s) kept: they still hold another item", refused), false, 0);
        }

        // A slot takes the copied item if it already holds it, is empty, or has no stock left.
        public static bool SlotFits(int item, int count, int want)
        {
            // Example: a slot holding 0 units of A accepts B; a slot holding 10 units of A refuses
            // it.
            return item == want || item == 0 || count <= 0;
        }

        /// <summary>
        /// Draws white outlines 4 pixels thick on a transparent 48 by 48 texture. Pixel (x, y) sits
        /// at index y * 48 + x. For copy, the front square's area is cleared before its outline is
        /// drawn, so the back square's lines do not show through it. For paste, a tall frame gets a
        /// filled tab at the top and two filled bars.
        /// </summary>
        static Sprite Draw(bool paste)
        {
            var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[48 * 48];
            void Box(int x0, int y0, int x1, int y1, bool fillIn)
            {
                for (var y = y0; y <= y1; y++)
                    for (var x = x0; x <= x1; x++)
                        if (fillIn || x - x0 < 4 || x1 - x < 4 || y - y0 < 4 || y1 - y < 4)
                            px[y * 48 + x] = new Color32(255, 255, 255, 255);
            }
            void Clear(int x0, int y0, int x1, int y1)
            {
                for (var y = y0; y <= y1; y++)
                    for (var x = x0; x <= x1; x++)
                        px[y * 48 + x] = new Color32(0, 0, 0, 0);
            }
            if (!paste)
            {
                Box(16, 16, 43, 43, false);
                Clear(4, 4, 31, 31);
                Box(4, 4, 31, 31, false);
            }
            else
            {
                Box(8, 2, 39, 41, false);
                Clear(16, 37, 31, 47);
                Box(16, 36, 31, 46, true);
                Box(15, 24, 32, 27, true);
                Box(15, 13, 28, 16, true);
            }
            tex.SetPixels32(px);
            // No mipmaps are built, and the texture is no longer readable from the CPU after
            // upload.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f);
        }

        struct Slot
        {
            public int item;
            public int max;
            public ELogisticStorage local, remote;
        }
    }
}

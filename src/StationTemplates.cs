/*
 * Keeps a lazily read, in-memory list of station templates and a lazily built window, both held in
 * static fields shared by every method. Bind must run before Tick, which is meant to be called
 * again and again: it either hides the window or fits it to the station window's open station,
 * refilling the name field and rows only when the page or the version changes. Save, Apply and
 * Delete each look up the open station again when clicked. Save and Delete change the shared list
 * and call Write, whose version bump makes the next Tick redraw. DragHandle and WheelScroll are
 * the window's moving strip and its list scroller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BasicModPack {

	// Templates for logistics stations: named sets of a station's parameters,
	// listed per station type. They are stored in BUG_BasicModPack.templates.txt
	// in the BepInEx config folder, one per line:
	//	<name>TAB<station proto id>TAB<comma-separated params>
	//
	// The window opens beside the station window while Enabled is on. It is
	// dragged by the left part of its title bar, and it keeps where it was left.
	public static class StationTemplates {

		public static ConfigEntry<bool> Enabled;
		/// <summary>
		/// Holds FormatPosition text of the window's anchoredPosition; Place reads it, and an
		/// unreadable value falls back to the spot beside the station window.
		/// </summary>
		static ConfigEntry<string> position;
		/// <summary>
		/// Flipped by the fold button and read by Layout on each resize, so the choice outlives the
		/// session and holds for every station type.
		/// </summary>
		static ConfigEntry<bool> folded;

		// The parameters a template keeps: the first 384 of the game's 2048.
		public const int Stored = 384;
		public const int GameLength = 2048;

		// The rows on show, the list scrolled beyond them.
		public const int VisibleRows = 8;
		/// <summary>
		/// Null until All reads the file without error; Write and Delete do nothing while it is
		/// null, so a list that was never read is never written out.
		/// </summary>
		static List<Template> templates;
		static GameObject win;
		static GameObject body;
		static RectTransform root;
		static RectTransform viewport;
		static RectTransform content;
		static ScrollRect scroll;
		static InputField nameInput;
		static Text infoText;
		static RectTransform buttonBox;      // the title bar's buttons
		static GameObject plusBar;           // the extra bar the fold button shows as a +

		const float Width = 300f;    // window width
		const float Pad = 24f;       // side margin of the controls and the list
		const float Row = 30f;       // one list row
		const float ListTop = -118f; // list top offset from the top

		const float Bottom = 24f;    // bottom clearance under the list

		// From this many templates, the fold button folds the list and unfolds it.
		public const int FoldFrom = 3;

		// Bumped on a template added or removed, so a shown list gets redone.
		static int version;

		// Closed with its X: stays closed until the station window closes.
		static bool dismissed;
		/// <summary>
		/// Set by Place and cleared by Rebuild; until it is set, KeepPosition writes nothing, so a
		/// window that was built but never placed cannot replace the saved spot with its default
		/// position.
		/// </summary>
		static bool placed;

		// The template file's read failed, so a write is held off and does
		// not replace what it holds. A read that finds no file, the normal
		// first run, is fine.
		static bool loadFailed;
		/// <summary>
		/// Indexed by row, grown by AddRow and never shrunk, the two lists always of one length;
		/// rows past the current count stay built but hidden.
		/// </summary>
		static readonly List<UIButton> applyButtons = new List<UIButton>();
		static readonly List<UIButton> deleteButtons = new List<UIButton>();
		static RectTransform barRect;
		/// <summary>
		/// Scratch corner buffers shared by ClampToParent, TopLeft and Place; each call fills and
		/// reads them before it returns.
		/// </summary>
		static readonly Vector3[] cornersA = new Vector3[4];
		static readonly Vector3[] cornersB = new Vector3[4];

		// What the window was last built for, so a list is redone only when the
		// station, its type or the list changes. Continuous refreshing would
		// take the name out of the player's hands while it is being typed in,
		// since the name field is refilled when the station changes.
		static int shownPlanet = -1;
		static int shownStation = -1;
		static int shownProto = -1;
		static int shownVersion = -1;

		// In the BepInEx config folder, beside the settings.
		static string FilePath {
			get { return Path.Combine(Paths.ConfigPath, "BUG_BasicModPack.templates.txt"); }
		}

		public static void Bind(ConfigFile config) {
			position = config.Bind("Station templates", "WindowPosition", "",
				"Where the template window was last left (x,y); empty: next to the station window.");
			folded = config.Bind("Station templates", "Folded", false,
				"The template list shows one row (with 3 or more templates).");
		}

		// One template as its file line, its name, its station's proto id and
		// its parameters, with the fields joined on a tab.
		public static string Format(Template t) {
			// For example, name "Mine", ProtoId 5 and params 1,0,2,… give "Mine", a tab, "5", a
			// tab and "1,0,2,…" with at most 384 values, so a cleaned line always has exactly two
			// tabs.
			return Clean(t.Name) + "\t" + t.ProtoId.ToString(CultureInfo.InvariantCulture) + "\t" +
				string.Join(",", t.Params.Take(Stored).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray());
		}

		// The template a file line holds, or null when the line is not three
		// fields with a name, a proto id and numbers.
		public static Template Parse(string line) {
			// A stray tab gives more than three fields and the whole line is rejected.
			var f = line.Split('\t');
			int proto;
			if (f.Length != 3 || f[0].Length == 0 ||
				!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out proto)) {
				return null;
			}
			// An empty third field splits into one empty string, which fails to parse and rejects
			// the line. Values past 384 are ignored, and a shorter line leaves the rest of the
			// 2048 at zero.
			var fields = f[2].Split(',');
			var p = new int[GameLength];
			for (int i = 0; i < fields.Length && i < Stored; i++) {
				if (!int.TryParse(fields[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out p[i])) {
					return null;
				}
			}
			return new Template { Name = f[0], ProtoId = proto, Params = p };
		}

		// A name from the save's name field, without the characters the file format
		// has, since a name holding a tab would have its line read into more fields
		// and left out of the list.
		public static string Clean(string name) {
			// Tabs and line breaks are removed before the trim, so a name of only those and spaces
			// comes out empty, which Save treats as no name.
			return new string((name ?? "").Where(c => c != '\t' && c != '\n' && c != '\r').ToArray()).Trim();
		}

		// A position as two whole numbers in invariant culture, since a decimal
		// comma on a European locale would write a position that cannot be read back.
		public static string FormatPosition(Vector2 p) {
			// Rounded to whole units: (12.6, -340.2) is written as "13,-340".
			return p.x.ToString("0", CultureInfo.InvariantCulture) + "," + p.y.ToString("0", CultureInfo.InvariantCulture);
		}

		// The position the configuration holds, none when it is not two
		// numbers, or a number is NaN or infinite.
		public static bool ParsePosition(string s, out Vector2 p) {
			p = Vector2.zero;
			var f = (s ?? "").Split(',');
			float x, y;
			// An empty string or "13" is one field and "1,2,3" is three, so both fail, and p stays
			// zero on every false return.
			if (f.Length != 2 ||
				!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
				!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
				float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) {
				return false;
			}
			p = new Vector2(x, y);
			return true;
		}

		// Moves a window back inside its canvas. Only the title bar's height
		// has to stay on screen at the bottom, so the bar can always be
		// grabbed; the top edge is kept inside.
		public static void ClampToParent(RectTransform window) {
			if (window == null) { return; }
			// The root canvas's rect is preferred as the bounds, the direct parent's as a
			// fallback; a rect of zero size, not yet laid out, leaves the window where it is.
			var parent = window.GetComponentInParent<Canvas>()?.rootCanvas?.transform as RectTransform ??
				window.parent as RectTransform;
			if (parent == null) { return; }
			var r = parent.rect;
			if (r.width <= 0 || r.height <= 0) { return; }

			// The four corners are mapped into the parent's space and their bounding box is taken,
			// which the edge tests below use.
			window.GetWorldCorners(cornersA);
			Vector2 min = parent.InverseTransformPoint(cornersA[0]);
			Vector2 max = min;
			for (int i = 1; i < 4; i++) {
				Vector2 q = parent.InverseTransformPoint(cornersA[i]);
				if (q.x < min.x) { min.x = q.x; }
				if (q.x > max.x) { max.x = q.x; }
				if (q.y < min.y) { min.y = q.y; }
				if (q.y > max.y) { max.y = q.y; }
			}
			const float BarHeight = 40f;
			var shift = Vector2.zero;
			// Right is fixed before left, so a window wider than the canvas ends with its left
			// edge inside. The bottom rule keeps the top 40 units above yMin; with yMin -540 and
			// the top at -520, max.y - 40 is -560, giving a shift.y of +20. The top rule runs last
			// and wins.
			if (max.x > r.xMax) { shift.x += r.xMax - max.x; }
			if (min.x + shift.x < r.xMin) { shift.x += r.xMin - (min.x + shift.x); }
			if (max.y - BarHeight < r.yMin) { shift.y += r.yMin - (max.y - BarHeight); }
			if (max.y + shift.y > r.yMax) { shift.y += r.yMax - (max.y + shift.y); }
			// The shift is in the parent's local units and is turned into a world vector before it
			// is added to the world position.
			if (shift != Vector2.zero) { window.position += parent.TransformVector(shift); }

			// Kept flat on the canvas.
			var local = window.localPosition;
			if (local.z != 0f) {
				window.localPosition = new Vector3(local.x, local.y, 0f);
			}
		}

		// Rows on the list at a time.
		public static int Rows(int count, bool fold) {
			// Rows(5, true) is 1, while Rows(2, true) is 2 because two is below FoldFrom; Rows(0,
			// false) is 1, and Rows(12, false) is 8.
			return fold && count >= FoldFrom ? 1 : Math.Max(1, Math.Min(count, VisibleRows));
		}

		// The window's height for a list of so many, folded or not, the
		// controls, the list and the clearance under it.
		public static float Height(int count, bool fold) {
			// -ListTop, 118, is the space above the list. Height(12, false) is 118 +
			// 8·30 + 24 = 382, and Height(0, false) is 172, since an empty list still takes one
			// row.
			return -ListTop + Rows(count, fold) * Row + Bottom;
		}

		// Every template there is, read from the file the first time wanted.
		// Once read, saves rewrite the file and this list is the whole of what
		// it holds, templates of every station type.
		static List<Template> All() {
			// A cached list, even an empty one, is returned as it stands, and callers change it in
			// place.
			if (templates != null) { return templates; }
			var list = new List<Template>();
			try {
				// A missing file gives an empty list that is cached, so the first save creates the
				// file.
				if (File.Exists(FilePath)) {
					foreach (var l in File.ReadAllLines(FilePath)) {
						var t = Parse(l);
						if (t != null) { list.Add(t); }
					}
				}
				loadFailed = false;
				templates = list;
			} catch (Exception e) {
				// Not cached, so the next call tries the file again.
				loadFailed = true;
				Debug.LogWarning("BUG_BasicModPack: templates not read: " + e.Message);
			}
			// On failure the empty list is returned but not kept, so what a caller adds to it is
			// lost, and Save stops at its loadFailed check.
			return list;
		}

		// Rewrites the file through a new file moved over it, never after a
		// read that failed.
		static bool Write() {
			if (loadFailed || templates == null) { return false; }
			// Bumped before writing, so the next Tick redraws from the in-memory list even when
			// the write below fails.
			version++;
			try {
				// The whole list goes to a side file first, which then replaces the existing file
				// or, on the first save, is renamed into place; the existing file is not touched
				// until the side file is fully written.
				var tmp = FilePath + ".new";
				File.WriteAllLines(tmp, templates.Select(Format).ToArray());
				if (File.Exists(FilePath)) {
					File.Replace(tmp, FilePath, null);
				} else {
					File.Move(tmp, FilePath);
				}
				return true;
			} catch (Exception e) {
				Debug.LogWarning("BUG_BasicModPack: templates not saved: " + e.Message);
				return false;
			}
		}

		// The game's station window, or null.
		static UIStationWindow Window {
			get { return UIRoot.instance?.uiGame?.stationWindow; }
		}

		// the station the station window is open on, or none while it is not
		static StationComponent Station(out PlanetFactory factory) {
			var w = Window;
			factory = w?.factory;
			// The id must be below both the cursor and the pool length, so an id that no longer
			// fits the factory yields null.
			if (factory?.transport?.stationPool == null || w.stationId <= 0 ||
				w.stationId >= factory.transport.stationCursor ||
				w.stationId >= factory.transport.stationPool.Length) {
				return null;
			}
			var s = factory.transport.stationPool[w.stationId];
			// Collectors are left out. entityId is range-checked because Tick, Save and Apply
			// index entityPool with it.
			if (s == null || s.id != w.stationId || s.isCollector || s.isVeinCollector ||
				s.entityId <= 0 || s.entityId >= factory.entityPool.Length) {
				return null;
			}
			return s;
		}

		// Remembers where the window was left, once it has been placed.
		static void KeepPosition() {
			if (root != null && position != null && placed) {
				position.Value = FormatPosition(root.anchoredPosition);
			}
		}

		public static void Hide() {
			// Only an active window saves its position, so hiding twice writes it once.
			if (win != null && win.activeSelf) {
				KeepPosition();
				win.SetActive(false);
			}
		}

		// Hides the window and forgets what it showed and whether it was
		// closed with its X.
		public static void Reset() {
			Hide();
			shownProto = shownStation = shownPlanet = -1;
			dismissed = false;
		}

		// Destroys the window so the next tick builds it anew, its position kept.
		public static void Rebuild() {
			// Rows, the page shown and placed are all dropped, so the next Tick runs Build and
			// then Place, which reads back the position kept here.
			if (win != null) {
				KeepPosition();
				UnityEngine.Object.Destroy(win);
			}
			win = null;
			root = null;
			applyButtons.Clear();
			deleteButtons.Clear();
			shownProto = shownStation = shownPlanet = -1;
			placed = false;
		}

		public static void Tick() {
			var w = Window;
			PlanetFactory factory = null;
			// dismissed is cleared whenever the station window is closed, so the X holds only for
			// that one opening.
			if (w == null || !w.active) { dismissed = false; }
			var s = w != null && w.active && Enabled.Value ? Station(out factory) : null;
			if (s == null || dismissed) {
				Hide();
				// The shown markers are cleared as well, so reopening refills the name field and
				// the rows.
				shownProto = shownStation = shownPlanet = -1;
				return;
			}
			// Build leaves the window inactive, so the branch below always runs right after it.
			if (win == null) { Build(w); }
			if (!win.activeSelf) {
				win.SetActive(true);
				win.transform.SetAsLastSibling();

				// Opens the first time next to the station window, then stays where it
				// was moved to.
				if (!placed) { Place(w); }
			}

			int proto = factory.entityPool[s.entityId].protoId;
			// A page is the planet, the station id and the proto id; an unchanged page with an
			// unchanged version returns here and leaves the name field as typed.
			bool samePage = shownPlanet == factory.planetId && shownStation == s.id && shownProto == proto;
			if (samePage && shownVersion == version) { return; }

			var all = All();

			// Another station fills the name field with its own text, or a
			// default name when it has none.
			if (!samePage) {
				// The entity's extra info text is used when there is one, else the first numbered
				// name not yet taken for this type.
				string extra = factory.ReadExtraInfoOnEntity(s.entityId);
				nameInput.text = string.IsNullOrEmpty(extra) ? NextDefaultName(all, proto) : extra;
				// 1 is the top in a ScrollRect, so a new station shows its list from the first
				// row.
				scroll.verticalNormalizedPosition = 1f;
			}
			shownPlanet = factory.planetId;
			shownStation = s.id;
			shownProto = proto;
			shownVersion = version;

			var matching = all.Where(t => t.ProtoId == proto).ToList();
			// Rows are made on demand and reused: with 5 rows built and 2 templates, rows 2 to 4
			// are hidden but kept.
			while (applyButtons.Count < matching.Count) { AddRow(); }
			for (int i = 0; i < applyButtons.Count; i++) {
				bool used = i < matching.Count;
				applyButtons[i].gameObject.SetActive(used);
				deleteButtons[i].gameObject.SetActive(used);
				if (used) { applyButtons[i].GetComponentInChildren<Text>().text = matching[i].Name; }
			}
			// The content is as tall as the full list: 10 templates give 300 against a 240
			// viewport at 8 rows, leaving 60 to scroll.
			content.sizeDelta = new Vector2(0f, matching.Count * Row);
			infoText.text = matching.Count == 0 ? Lang.T("No template for this station type yet.") :
				(matching.Count == 1 ? Lang.T("1 template for this station type") :
				Lang.F("{0} templates for this station type", matching.Count));
			Layout(matching.Count);
		}

		// The templates on the list: its rows in use.
		static int ListCount() {
			// Counts the rows Tick left active, which are exactly the first matching-count rows.
			return applyButtons.Count(b => b.gameObject.activeSelf);
		}

		// Sizes the window and its list for so many rows, folded or not,
		// keeping its top-left corner in place; the fold button shows only
		// from FoldFrom templates, as a + while the list is folded.
		static void Layout(int count) {
			bool fold = folded.Value;
			Ui.OneButton(buttonBox, count < FoldFrom);
			plusBar.SetActive(fold);
			// TopLeft is measured before and after the resize and the difference added back, so
			// the top-left corner stays where it was whatever the pivot.
			var topLeft = TopLeft();
			root.sizeDelta = new Vector2(Width, Height(count, fold));
			root.anchoredPosition += topLeft - TopLeft();
			viewport.sizeDelta = new Vector2(Width - 2f * Pad, Rows(count, fold) * Row);
			// The scrollbar track follows the viewport's height, 5 units wide.
			barRect.sizeDelta = new Vector2(5f, viewport.sizeDelta.y);
		}

		/// <summary>
		/// Tries 1, 2, 3 and so on, and returns the first name no template of this proto id has;
		/// other types' names do not count. With the names for 1 and 3 taken, it returns the one
		/// for 2. The list is finite, so the loop ends.
		/// </summary>
		static string NextDefaultName(List<Template> all, int proto) {
			int n = 1;
			while (true) {
				var name = Lang.F("Template {0}", n);
				bool used = false;
				foreach (var t in all) {
					if (t.ProtoId == proto && t.Name == name) {
						used = true;
						break;
					}
				}
				if (!used) { return name; }
				n++;
			}
		}

		// The window's top-left corner, to keep it in place when its height changes
		// round its top edge.
		static Vector2 TopLeft() {
			root.GetWorldCorners(cornersA);
			// cornersA[1] is the top-left in Unity's corner order, mapped into the parent's local
			// space.
			return ((RectTransform)root.parent).InverseTransformPoint(cornersA[1]);
		}

		static void Place(UIStationWindow w) {
			// Set before either branch, so Place runs once for each built window.
			placed = true;
			Vector2 saved;
			if (ParsePosition(position.Value, out saved)) {
				root.anchoredPosition = saved;
				ClampToParent(root);
				return;
			}
			// Without a saved position, the window's top-left (cornersB[1]) is moved onto the
			// station window's top-right (cornersA[2]), then 8 units further right with z made 0,
			// and clamped.
			w.windowTrans.GetWorldCorners(cornersA);
			root.GetWorldCorners(cornersB);
			root.position += cornersA[2] - cornersB[1];
			root.localPosition = new Vector3(root.localPosition.x + 8f, root.localPosition.y, 0f);
			ClampToParent(root);
		}

		static List<Template> ForOpenStation(out StationComponent station, out PlanetFactory factory) {
			// Worked out again at each click, so a row index means the list as filtered for the
			// station open now; with no station open the list is empty and every row is out of
			// range.
			station = Station(out factory);
			if (station == null) { return new List<Template>(); }
			int proto = factory.entityPool[station.entityId].protoId;
			return All().Where(t => t.ProtoId == proto).ToList();
		}

		// Saves the open station's parameters, as the game copies them from
		// the building, under the name in the name field.
		static void Save() {
			StationComponent station;
			PlanetFactory factory;
			station = Station(out factory);
			var name = Clean(nameInput.text);
			if (station == null || name.Length == 0) { return; }
			var all = All();

			// A file that could not be read is not overwritten with a new list.
			if (loadFailed || templates == null) {
				UIRealtimeTip.Popup(Lang.T("Template file could not be read; saving is paused to avoid overwriting it."), "ui-error");
				return;
			}
			var c = default(BuildingParameters);
			// The entity's parameters are copied into c; anything but a station, or no parameters,
			// saves nothing and shows no tip.
			if (!c.CopyFromFactoryObject(station.entityId, factory, false, false) ||
				c.type != BuildingType.Station || c.parameters == null) {
				return;
			}

			// Removed first, so that a template saved under its own name replaces it.
			int proto = factory.entityPool[station.entityId].protoId;
			// The new template is appended, so a replaced one moves to the end of its type's rows.
			all.RemoveAll(t => t.ProtoId == proto && t.Name == name);
			all.Add(new Template { Name = name, ProtoId = proto, Params = c.parameters });
			UIRealtimeTip.Popup(Write() ? Lang.F("Template saved: {0}", name) : Lang.T("Template could not be saved."), true);
		}

		// Clears the item of a slot that repeats an earlier slot's item, over
		// the first slotCount slots of six parameters each.
		public static void SanitizeTemplateSlots(int[] p, int slotCount) {
			// Works in place on every sixth value, where the item ids sit. Slot ids 1101, 1102,
			// 1101 leave the third as 0; ids of zero or below are never counted. n is capped by
			// the array length, so 384 values allow at most 64 slots.
			if (p == null || slotCount <= 0) { return; }
			var seen = new HashSet<int>();
			int n = Math.Min(slotCount, p.Length / 6);
			for (int slot = 0; slot < n; slot++) {
				int i = slot * 6;
				int id = p[i];
				if (id > 0 && !seen.Add(id)) { p[i] = 0; }
			}
		}

		static void Apply(int row) {
			StationComponent station;
			PlanetFactory factory;
			var matching = ForOpenStation(out station, out factory);
			if (row >= matching.Count) { return; }
			// Copied into a new 2048-value array, so the clearing below never changes the stored
			// template.
			var p = new int[GameLength];
			Array.Copy(matching[row].Params, p, Math.Min(matching[row].Params.Length, GameLength));
			if (station.storage != null) {
				// 64 slots of six values each are the 384 a template stores.
				int slots = Math.Min(station.storage.Length, 64);

				// A slot the template leaves empty is emptied on the station first,
				// its items going back to the player.
				SanitizeTemplateSlots(p, slots);
				var player = factory.gameData?.mainPlayer ?? GameMain.mainPlayer;
				for (int i = 0; i < slots; i++) {
					if (p[i * 6] <= 0 && station.storage[i].itemId > 0) {
						factory.transport.SetStationStorage(station.id, i, 0, 0,
							ELogisticStorage.None, ELogisticStorage.None, player);
					}
				}
			}
			GameTweaks.ApplyingTemplate = true;
			// The flag is reset in finally, so an exception from the apply call cannot leave it
			// set.
			try {
				BuildingParameters.ApplyPrebuildParametersToEntity(station.entityId, 0, 0, p, null, factory);
			} finally {
				GameTweaks.ApplyingTemplate = false;
			}
			var window = Window;
			if (window != null) { window.stationId = window.stationId; }
			UIRealtimeTip.Popup(Lang.F("Template applied: {0}", matching[row].Name), true);
		}

		// The row of the templates shown, not the template's index in the list,
		// which holds those of every station type.
		static void Delete(int row) {
			StationComponent station;
			PlanetFactory factory;
			var matching = ForOpenStation(out station, out factory);
			// Also stops when the file failed to read. Removal is by reference, so only the
			// clicked template goes, even when a template of another type has the same name.
			if (row >= matching.Count || loadFailed || templates == null) { return; }
			templates.Remove(matching[row]);
			// Write bumps version, so the next Tick redraws the rows.
			Write();
		}

		static void Build(UIStationWindow w) {
			win = Ui.Window(Lang.T("Station templates"), Width, () => {
				dismissed = true;
				Hide();
			}, true);
			root = (RectTransform)win.transform;
			// Starts sized for an empty list; Layout resizes it on the first Tick.
			root.sizeDelta = new Vector2(Width, Height(0, false));

			// The strip over the title bar's left part, the window moves only
			// on it, since the rest of the bar is the window's own buttons.
			var drag = Ui.Card(root, new Vector2(0f, 0f), new Vector2(Width - 96f, 40f), Color.clear);
			drag.raycastTarget = true;
			// Saves the position after each drag, once DragHandle has clamped it.
			drag.gameObject.AddComponent<DragHandle>().Moved = () => position.Value = FormatPosition(root.anchoredPosition);

			// The fold button is the window's menu button, its icon redrawn as a
			// bar in the close X's look, with a second bar making it a +. The
			// menu's scripts and listeners are taken off.
			buttonBox = (RectTransform)root.Find("panel-bg/btn-box");
			var menuButton = buttonBox.Find("menu-wnd-btn");
			var foldBar = menuButton.GetComponentsInChildren<Image>(true).First(i => i.name == "mbicon");
			var closeBar = menuButton.parent.Find("close-wnd-btn/x-icon").GetComponent<Image>();
			foldBar.sprite = null;
			foldBar.material = closeBar.material;
			foldBar.color = closeBar.color;
			foldBar.rectTransform.sizeDelta = new Vector2(12f, 2f);
			foldBar.rectTransform.anchoredPosition = new Vector2(2f, 0f);
			var plus = UnityEngine.Object.Instantiate(foldBar, foldBar.transform.parent, false);
			plus.rectTransform.sizeDelta = new Vector2(2f, 12f);
			plusBar = plus.gameObject;                    // shown while the list is folded
			foreach (var g in menuButton.GetComponentsInChildren<UIGenericMenuButton>(true)) {
				UnityEngine.Object.DestroyImmediate(g);
			}
			foreach (var b in menuButton.GetComponentsInChildren<Button>(true)) {
				// A new event object drops every listener the old one had.
				b.onClick = new Button.ButtonClickedEvent();
				b.interactable = true;
			}
			// Only the first UIButton gets the toggle. ListCount is used because the count lives
			// only in which rows are active.
			menuButton.GetComponentInChildren<UIButton>(true).onClick += _ => {
				folded.Value = !folded.Value;
				Layout(ListCount());
			};
			foreach (var u in menuButton.GetComponentsInChildren<UIButton>(true)) {
				u.tips.tipTitle = Lang.T("Fold or unfold");
				u.tips.tipText = Lang.T("Shows one template, or the whole list.");
			}

			// The name field and its save button, the list below, scrolled and
			// foldable when there are three or more.
			body = new GameObject("body", typeof(RectTransform));
			var bodyRect = (RectTransform)body.transform;
			bodyRect.SetParent(root, false);
			Ui.Place(bodyRect, new Vector2(0f, 0f), new Vector2(Width, 0f));
			const float innerWidth = Width - 2f * Pad;
			var nameSize = new Vector2(innerWidth - 72f, 26f);
			// At y -52, -86 and ListTop (-118) sit the name field, the info line and the list;
			// Height also counts from ListTop.
			nameInput = Ui.NewInput(bodyRect, new Vector2(Pad, -52f), nameSize, 40);
			Ui.NewButton(bodyRect, new Vector2(Pad + nameSize.x + 6f, -52f), new Vector2(66f, 26f), Lang.T("Save"), Save);
			infoText = Ui.NewText(Ui.LabelTpl, bodyRect, new Vector2(Pad, -86f), new Vector2(innerWidth, 22f), TextAnchor.MiddleLeft, "");
			infoText.fontSize = 12;

			// The list, in a masked viewport with a scrollbar to the right of it.
			var viewportImage = Ui.Card(bodyRect, new Vector2(Pad, ListTop), new Vector2(innerWidth, Row), Color.clear);
			viewportImage.raycastTarget = true;
			viewport = viewportImage.rectTransform;
			viewportImage.gameObject.AddComponent<RectMask2D>();
			var contentGo = new GameObject("content", typeof(RectTransform));
			content = (RectTransform)contentGo.transform;
			content.SetParent(viewport, false);
			content.anchorMin = new Vector2(0f, 1f);
			content.anchorMax = new Vector2(1f, 1f);
			content.pivot = new Vector2(0.5f, 1f);
			content.anchoredPosition = Vector2.zero;
			content.sizeDelta = Vector2.zero;
			scroll = viewportImage.gameObject.AddComponent<WheelScroll>();
			scroll.horizontal = false;
			scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = Row;
			scroll.viewport = viewport;
			scroll.content = content;
			// Scrollbar also sets barRect, which Layout resizes. It is placed from the viewport's
			// position, so the viewport must be set up first.
			scroll.verticalScrollbar = Scrollbar(viewport);
			scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

			// Rows of an earlier window are dropped, since their buttons belonged to it.
			applyButtons.Clear();
			deleteButtons.Clear();
			// Left inactive, so Tick then activates it, brings it to the front and places it.
			win.SetActive(false);
		}

		// A template's row: an apply button with its name, and a delete button
		// beside it.
		static void AddRow() {
			// row is captured per row for both callbacks; rows are only appended, so row i always
			// means the i-th template of the filtered list at click time.
			int row = applyButtons.Count;
			float y = -row * Row;
			// Apply at x 0 and delete at 224, that is 220 plus a gap of 4, each 26 tall within a
			// 30-unit row.
			var apply = Ui.NewButton(content, new Vector2(0, y), new Vector2(220f, 26f), "", () => Apply(row));
			var delete = Ui.NewButton(content, new Vector2(224f, y), new Vector2(28f, 26f), "×", () => Delete(row));
			delete.GetComponentInChildren<Text>().fontSize = 20;

			apply.tips.tipTitle = Lang.T("Apply template");
			apply.tips.tipText = Lang.T("Sets this station's items, limits, slot directions and range settings.");
			delete.tips.tipTitle = Lang.T("Delete template");

			applyButtons.Add(apply);
			deleteButtons.Add(delete);
		}

		// The list's scrollbar, a track with a handle, beside the viewport.
		static Scrollbar Scrollbar(RectTransform viewport) {
			// Made under the viewport's parent, anchored top-left and 4 units right of the
			// viewport; its size is zero until Layout gives it 5 by the viewport's height.
			var trackImage = Ui.Card(viewport.parent, Vector2.zero, Vector2.zero, Ui.Well);
			trackImage.raycastTarget = true;
			var track = trackImage.rectTransform;
			track.anchorMin = track.anchorMax = new Vector2(0f, 1f);
			track.pivot = new Vector2(0f, 1f);
			track.anchoredPosition = viewport.anchoredPosition + new Vector2(viewport.sizeDelta.x + 4f, 0f);
			var handleImage = Ui.Card(track, Vector2.zero, Vector2.zero, Ui.Soft);
			handleImage.raycastTarget = true;
			var handle = handleImage.rectTransform;
			handle.anchorMin = Vector2.zero;
			handle.anchorMax = Vector2.one;
			handle.offsetMax = handle.offsetMin = Vector2.zero;
			// The handle fills the track, and the Scrollbar moves its anchors; bottom-to-top
			// matches the ScrollRect's vertical value, where 1 is the top.
			var bar = trackImage.gameObject.AddComponent<Scrollbar>();
			bar.handleRect = handle;
			bar.targetGraphic = handleImage;
			bar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
			barRect = track;
			return bar;
		}

		// One template.
		public class Template {
			public string Name;
			public int ProtoId;
			/// <summary>
			/// 2048 values when read from the file; when saved from a station it is the array the
			/// game gave, which Format cuts to 384.
			/// </summary>
			public int[] Params;
		}
	}

	// Drags its parent window by this strip, within the window's parent.
	public class DragHandle : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler,
			UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler {

		public Action Moved;
		RectTransform window;
		RectTransform parent;
		Vector2 startPointer, startPosition;

		bool Local(UnityEngine.EventSystems.PointerEventData e, out Vector2 p) {
			// Maps a screen point into the parent's local space with the press camera.
			return RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, e.pressEventCamera, out p);
		}

		public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e) {
			// The window is the strip's direct parent, taken again at each drag start.
			window = (RectTransform)transform.parent;
			parent = (RectTransform)window.parent;
			startPosition = window.anchoredPosition;

			// A press point that cannot be mapped into the parent leaves the
			// drag without a window, so nothing moves.
			if (!Local(e, out startPointer)) { window = null; }
		}

		public void OnDrag(UnityEngine.EventSystems.PointerEventData e) {
			Vector2 p;
			// The window moves by the pointer's travel since the press, both in the parent's
			// space, so the grab point stays under the pointer.
			if (window != null && Local(e, out p)) { window.anchoredPosition = startPosition + (p - startPointer); }
		}

		public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e) {
			if (window == null) { return; }
			// Clamped before Moved runs, so the position saved is the clamped one.
			StationTemplates.ClampToParent(window);
			Moved?.Invoke();
		}
	}

	// A scroll rect that ignores dragging, so the list scrolls by the wheel
	// and the scrollbar only.
	public class WheelScroll : ScrollRect {

		public override void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e) {}
		public override void OnDrag(UnityEngine.EventSystems.PointerEventData e) {}
		public override void OnEndDrag(UnityEngine.EventSystems.PointerEventData e) {}
	}
}

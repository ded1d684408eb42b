/*
 * Keeps named station parameter templates in a tab-separated text file in the BepInEx config
 * folder and shows a small window beside the open station window to save, apply and delete them.
 * Templates load once, lazily, into a shared list that Save and Delete change; each Write bumps a
 * version counter. Tick, called repeatedly from outside, shows or hides the window depending on
 * the station window, builds it on first need, and refills the rows only when the open station or
 * that version changed. Rows are created on demand and reused, and each button looks its template
 * up again by row index when clicked. Bind must run before Tick or Build, since both read its
 * config entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BasicModPack
{
    public static class StationTemplates
    {
        /// <summary>
        /// One saved template: a display name, the entity type number it belongs to, and
        /// parameters. Parsed templates always carry GameLength entries; saved ones keep the array
        /// the game produced.
        /// </summary>
        public class Template
        {
            public string Name;
            public int ProtoId;
            public int[] Params;
        }

        /// <summary>
        /// Bound elsewhere; while false, Tick looks up no station and keeps the window hidden.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Holds "x,y", written by the drag handle when a drag ends and read by Place only.
        /// </summary>
        private static ConfigEntry<string> position;
        private static ConfigEntry<bool> folded;
        /// <summary>
        /// Parallel lists: index i of each is row i of the list. AddRow only appends to them; only
        /// Rebuild and Build clear them.
        /// </summary>
        private static readonly List<UIButton> applyButtons = new List<UIButton>();
        private static readonly List<UIButton> deleteButtons = new List<UIButton>();

        // How many parameters a template file line keeps.
        public const int Stored = 384;

        // The length of the parameter array handed back to the game.
        public const int GameLength = 2048;
        /// <summary>
        /// Upper bound on rows shown at once before the list scrolls, used by Rows.
        /// </summary>
        public const int VisibleRows = 8;
        /// <summary>
        /// Null until All first runs; from then on it is the one list that Tick, Save, Apply and
        /// Delete read or change.
        /// </summary>
        private static List<Template> templates;
        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "ZalriTo.templates.txt");

        /// <summary>
        /// Both sections of config must exist before Build and Tick run, since those read position
        /// and folded.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            position = config.Bind("Station templates", "WindowPosition", "", "Where the template window was last left (x,y); empty: next to the station window.");
            folded = config.Bind("Station templates", "Folded", false, "The template list shows one row (with 3 or more templates).");
        }

        /// <summary>
        /// Name, tab, type number and stored parameters. Type number decides whether a template fits a station type.
        /// </summary>
        public static string Format(Template t)
        {
            // Clean strips tabs and line breaks so the line splits back into exactly three cells,
            // and only the first Stored values are written: a 2048-entry array yields 384 numbers.
            return Clean(t.Name) + "\t" + t.ProtoId + "\t" + string.Join(",", t.Params.Take(Stored).Select(o => o.ToString()).ToArray());
        }

        public static Template Parse(string line)
        {
            string[] cells = line.Split('\t');
            // Lines without exactly three tab cells, with an empty name or a non-integer type
            // number are dropped as a whole.
            if (cells.Length != 3 || cells[0].Length == 0 || !int.TryParse(cells[1], out int proto))
            {
                return null;
            }
            string[] values = cells[2].Split(',');
            // Sized to the game length, so missing values stay zero: "A\t5\t1,2" gives p[0]=1,
            // p[1]=2 and zeros after. Values past Stored are ignored. An empty third cell splits
            // into one empty string, which fails to parse and rejects the line.
            int[] p = new int[GameLength];
            for (int i = 0; i < values.Length && i < Stored; i++)
            {
                if (!int.TryParse(values[i], out p[i]))
                {
                    return null;
                }
            }
            return new Template { Name = cells[0], ProtoId = proto, Params = p };
        }

        /// <summary>
        /// Null becomes empty; tab, CR and LF are removed anywhere, then ends are trimmed: " a\tb "
        /// becomes "ab".
        /// </summary>
        public static string Clean(string name) => new string((name ?? "").Where(c => c != '\t' && c != '\n' && c != '\r').ToArray()).Trim();

        /// <summary>
        /// Rounds to whole units with the invariant culture so the comma stays a separator: (12.6,
        /// -3.2) gives "13,-3".
        /// </summary>
        public static string FormatPosition(Vector2 p)
            => p.x.ToString("0", CultureInfo.InvariantCulture) + "," + p.y.ToString("0", CultureInfo.InvariantCulture);
        /// <summary>
        /// The empty default splits into one part and fails, which tells Place to fall back to the
        /// position beside the station window. NaN in either part also fails.
        /// </summary>
        public static bool ParsePosition(string s, out Vector2 p)
        {
            p = Vector2.zero;
            string[] v = (s ?? "").Split(',');
            if (v.Length != 2 || !float.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float a)
                || !float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float b)
                || float.IsNaN(a) || float.IsNaN(b))
            {
                return false;
            }
            p = new Vector2(a, b);
            return true;
        }

        /// <summary>
        /// Layout sizes in UI units; ListTop is the list's top offset below the window's top edge
        /// and Bottom the margin under the list.
        /// </summary>
        private const float Width = 300f;
        private const float Pad = 24f;
        private const float Row = 30f;
        private const float ListTop = -118f;
        private const float Bottom = 24f;
        /// <summary>
        /// Folding only takes effect from this many templates; with fewer the whole list shows.
        /// </summary>
        public const int FoldFrom = 3;

        /// <summary>
        /// How many rows the list shows: at least one, `VisibleRows` at most; folded with `FoldFrom` or more templates: one row.
        /// </summary>
        public static int Rows(int count, bool fold) => fold && count >= FoldFrom ? 1 : Math.Max(1, Math.Min(count, VisibleRows));
        /// <summary>
        /// 118 above the list, 30 per row, 24 below: 8 rows give 382, one row gives 172.
        /// </summary>
        public static float Height(int count, bool fold) => -ListTop + Rows(count, fold) * Row + Bottom;

        /// <summary>
        /// Reads the file on first call only and returns the cached list afterwards. Bad lines are
        /// skipped without notice; on a read error the warning is logged and the list stays cached,
        /// holding whatever was read before the error.
        /// </summary>
        private static List<Template> All()
        {
            if (templates != null)
            {
                return templates;
            }
            templates = new List<Template>();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string l in File.ReadAllLines(FilePath))
                    {
                        Template t = Parse(l);
                        if (t != null)
                        {
                            templates.Add(t);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("ZalriTo: templates not read: " + e.Message);
            }
            return templates;
        }

        /// <summary>
        /// Incremented on each Write, whether or not the file write succeeds, so Tick relists from
        /// the in-memory list either way.
        /// </summary>
        private static int version;
        private static void Write()
        {
            version++;
            try
            {
                // The full list goes to a side file first and then replaces the real one, so the
                // old file is not rewritten in place.
                string tmp = FilePath + ".new";
                File.WriteAllLines(tmp, templates.Select(Format).ToArray());
                if (File.Exists(FilePath))
                {
                    File.Replace(tmp, FilePath, null);
                }
                else
                {
                    File.Move(tmp, FilePath);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("ZalriTo: templates not saved: " + e.Message);
            }
        }

        private static UIStationWindow Window => UIRoot.instance.uiGame.stationWindow;

        /// <summary>
        /// Null when there is no factory, the id is outside the pool's used range, the slot is
        /// empty or belongs to another id, or the station is a collector type. The factory is
        /// handed out even when null is returned.
        /// </summary>
        private static StationComponent Station(out PlanetFactory factory)
        {
            UIStationWindow w = Window;
            factory = w.factory;
            if (factory == null || w.stationId <= 0 || w.stationId >= factory.transport.stationCursor)
            {
                return null;
            }
            StationComponent s = factory.transport.stationPool[w.stationId];
            return s == null || s.id != w.stationId || s.isCollector || s.isVeinCollector ? null : s;
        }

        /// <summary>
        /// Drops the window and all row references so the next Tick builds, places and fills it
        /// from scratch.
        /// </summary>
        public static void Rebuild()
        {
            if (win != null)
            {
                Object.Destroy(win);
            }
            win = null;
            applyButtons.Clear();
            deleteButtons.Clear();
            shownStation = -1;
            placed = false;
        }

        private static GameObject win;
        private static GameObject body;
        private static RectTransform root;
        private static RectTransform viewport;
        private static RectTransform content;
        private static ScrollRect scroll;
        private static InputField nameInput;
        private static Text infoText;
        private static RectTransform buttonBox;
        private static GameObject plusBar;
        /// <summary>
        /// Set by the window's close button; cleared once the station window closes, so the next
        /// station opened shows the templates again.
        /// </summary>
        private static bool dismissed;
        /// <summary>
        /// Place runs once per built window; later showings keep wherever it was left.
        /// </summary>
        private static bool placed;

        public static void Tick()
        {
            UIStationWindow w = Window;
            PlanetFactory factory = null;
            // The station is looked up only while the station window is open and the feature is
            // enabled; otherwise s stays null.
            StationComponent s = w != null && w.active && Enabled.Value ? Station(out factory) : null;
            if (w == null || !w.active)
            {
                dismissed = false;
            }
            if (s == null || dismissed)
            {
                if (win != null && win.activeSelf)
                {
                    win.SetActive(false);
                }
                // Resetting this makes the next showing refill both the list and the name field.
                shownStation = -1;
                return;
            }
            if (win == null)
            {
                Build(w);
            }
            if (!win.activeSelf)
            {
                win.SetActive(true);
                // Moves the window to the end of its parent's children so it is drawn above its
                // siblings.
                win.transform.SetAsLastSibling();
                if (!placed)
                {
                    Place(w);
                }
            }
            // Same station and same version: the rows are already current, so nothing is rebuilt.
            if (shownStation == s.id && shownVersion == version)
            {
                return;
            }    // template list rebuilt whenever it changes: zero cost at idle
            if (shownStation != s.id)
            {
                // a new station: the name is taken from it
                string current = factory.ReadExtraInfoOnEntity(s.entityId);
                // Uses the station's stored extra text, else "Template N" where N counts templates
                // of every type plus one.
                nameInput.text = string.IsNullOrEmpty(current) ? Lang.F("Template {0}", All().Count + 1) : current;
                scroll.verticalNormalizedPosition = 1f;
            }
            shownStation = s.id;
            shownVersion = version;
            int proto = factory.entityPool[s.entityId].protoId;
            List<Template> matching = All().Where(t => t.ProtoId == proto).ToList();
            // at least as many rows as templates exist; the unused ones are hidden
            while (applyButtons.Count < matching.Count)
            {
                AddRow();
            }
            for (int i = 0; i < applyButtons.Count; i++)
            {
                bool used = i < matching.Count;
                applyButtons[i].gameObject.SetActive(used);
                deleteButtons[i].gameObject.SetActive(used);
                if (used)
                {
                    applyButtons[i].GetComponentInChildren<Text>().text = matching[i].Name;
                }
            }
            // The content is exactly as tall as the used rows: 5 templates give 150 units to
            // scroll through.
            content.sizeDelta = new Vector2(0, matching.Count * Row);
            infoText.text = matching.Count == 0
                ? Lang.T("No template for this station type yet.")
                : matching.Count == 1
                    ? Lang.T("1 template for this station type")
                    : Lang.F("{0} templates for this station type", matching.Count);
            Layout(matching.Count);
        }

        /// <summary>
        /// Active rows equal the count from the last Tick; the fold button uses it because it has
        /// no station lookup of its own.
        /// </summary>
        private static int ListCount() => applyButtons.Count(b => b.gameObject.activeSelf);

        private static void Layout(int count)
        {
            bool fold = folded.Value;
            Ui.OneButton(buttonBox, count < FoldFrom);
            // The vertical bar is shown only when folded, turning the minus sign into a plus.
            plusBar.SetActive(fold);
            Vector2 keep = TopLeft();
            root.sizeDelta = new Vector2(Width, Height(count, fold));
            // The top-left corner is measured before and after resizing and the window is shifted
            // by the difference, so it keeps its top edge whatever its pivot.
            root.anchoredPosition += keep - TopLeft();   // it grows downwards only
            // The list is 252 wide; the scroll bar track is kept as tall as the list.
            viewport.sizeDelta = new Vector2(252f, Rows(count, fold) * Row);
            barRect.sizeDelta = new Vector2(5f, viewport.sizeDelta.y);
        }

        private static Vector2 TopLeft()
        {
            var corners = new Vector3[4];
            root.GetWorldCorners(corners);
            // Index 1 of GetWorldCorners is the top-left corner, converted into the parent's local
            // space to match anchoredPosition.
            return ((RectTransform)root.parent).InverseTransformPoint(corners[1]);
        }

        /// <summary>
        /// A stored position wins; otherwise the window's top-left goes onto the station window's
        /// top-right corner, 8 units to the right, with z reset to zero.
        /// </summary>
        private static void Place(UIStationWindow w)
        {
            placed = true;
            if (ParsePosition(position.Value, out Vector2 p))
            {
                root.anchoredPosition = p;
                return;
            }
            var sr = new Vector3[4];
            var mr = new Vector3[4];
            w.windowTrans.GetWorldCorners(sr);
            root.GetWorldCorners(mr);
            // its top left corner to the station window's top right one
            root.position += sr[2] - mr[1];
            root.localPosition = new Vector3(root.localPosition.x + 8f, root.localPosition.y, 0f);
        }

        /// <summary>
        /// Same filter and order as Tick, so row i here is the template row i showed, as long as
        /// nothing changed in between. An empty list when no station keeps later indexing in range.
        /// </summary>
        private static List<Template> ForOpenStation(out StationComponent station, out PlanetFactory factory)
        {
            station = Station(out factory);
            if (station == null)
            {
                return new List<Template>();
            }
            int proto = factory.entityPool[station.entityId].protoId;
            return All().Where(t => t.ProtoId == proto).ToList();
        }

        private static void Save()
        {
            StationComponent s = Station(out PlanetFactory factory);
            string name = Clean(nameInput.text);
            // An empty name after Clean saves nothing.
            if (s == null || name.Length == 0)
            {
                return;
            }
            var p = new BuildingParameters();
            if (!p.CopyFromFactoryObject(s.entityId, factory, false, false) || p.type != BuildingType.Station || p.parameters == null)
            {
                return;
            }
            int proto = factory.entityPool[s.entityId].protoId;
            // A template of the same type and name is replaced. Calling All here also ensures
            // templates is loaded before it is used directly below.
            All().RemoveAll(t => t.ProtoId == proto && t.Name == name);
            templates.Add(new Template { Name = name, ProtoId = proto, Params = p.parameters });
            Write();

            UIRealtimeTip.Popup(Lang.F("Template saved: {0}", (object)name), true, 0);
        }

        private static void Apply(int row)
        {
            List<Template> matching = ForOpenStation(out StationComponent s, out PlanetFactory factory);
            // A click on a row beyond the current list is ignored; past this check the station is
            // not null.
            if (row >= matching.Count)
            {
                return;
            }
            // A fresh full-length array: shorter stored arrays are padded with zeros, and the
            // template's own array is never passed to the game.
            var p = new int[GameLength];
            Array.Copy(matching[row].Params, p, Math.Min(matching[row].Params.Length, GameLength));
            BuildingParameters.ApplyPrebuildParametersToEntity(s.entityId, 0, 0, p, null, factory);
            // setting the station again refills the open window from it
            Window.stationId = Window.stationId;
            UIRealtimeTip.Popup(Lang.F("Template applied: {0}", matching[row].Name), true, 0);
        }

        private static void Delete(int row)
        {
            List<Template> matching = ForOpenStation(out _, out _);
            if (row >= matching.Count)
            {
                return;
            }
            // Removes that exact object; the version bump from Write makes Tick relist and hide
            // the now unused row.
            templates.Remove(matching[row]);
            Write();
        }

        /// <summary>
        /// Ends with the window hidden; Tick shows it and runs Place on first showing.
        /// </summary>
        private static void Build(UIStationWindow w)
        {
            win = Ui.Window(Lang.T("Station templates"), Width,
                () => { dismissed = true; win.SetActive(false); }, true);
            root = (RectTransform)win.transform;
            root.sizeDelta = new Vector2(Width, Height(0, false));
            // a clear title band to drag the window by
            Image bar = Ui.Card(root, Vector2.zero, new Vector2(204f, 40f), Color.clear);
            bar.raycastTarget = true;
            bar.gameObject.AddComponent<DragHandle>().Moved = () => position.Value = FormatPosition(root.anchoredPosition);
            // the stock menu button becomes the fold button, its icon a minus or plus sign
            buttonBox = (RectTransform)root.Find("panel-bg/btn-box");
            Transform first = buttonBox.Find("menu-wnd-btn");
            Image sign = first.GetComponentsInChildren<Image>(true).First(i => i.name == "mbicon");
            Image closeSign = buttonBox.Find("close-wnd-btn/x-icon").GetComponent<Image>();
            sign.sprite = null;
            sign.material = closeSign.material;
            sign.color = closeSign.color;
            sign.rectTransform.sizeDelta = new Vector2(12f, 2f);
            sign.rectTransform.anchoredPosition = new Vector2(2f, 0f);
            Image cross = Object.Instantiate(sign, sign.transform.parent, false);
            cross.rectTransform.sizeDelta = new Vector2(2f, 12f);
            plusBar = cross.gameObject;
            // The stock menu behaviour and existing click listeners are removed so only the fold
            // toggle below reacts.
            foreach (UIGenericMenuButton g in first.GetComponentsInChildren<UIGenericMenuButton>(true))
            {
                Object.DestroyImmediate(g);
            }
            foreach (Button b in first.GetComponentsInChildren<Button>(true))
            {
                b.onClick = new Button.ButtonClickedEvent();
                b.interactable = true;
            }
            first.GetComponentInChildren<UIButton>(true).onClick += _ =>
            {
                folded.Value = !folded.Value;
                Layout(ListCount());
            };
            foreach (UIButton b in first.GetComponentsInChildren<UIButton>(true))
            {
                b.tips.tipTitle = Lang.T("Fold or unfold");
                b.tips.tipText = Lang.T("Shows one template, or the whole list.");
            }
            body = new GameObject("body", typeof(RectTransform));
            RectTransform r = (RectTransform)body.transform;
            r.SetParent(root, false);
            Ui.Place(r, Vector2.zero, new Vector2(Width, 0));
            nameInput = Ui.NewInput(r, new Vector2(24f, -52f), new Vector2(180f, 26f), 40);
            Ui.NewButton(r, new Vector2(210f, -52f), new Vector2(66f, 26f), Lang.T("Save"), Save);
            infoText = Ui.NewText(Ui.LabelTpl, r, new Vector2(24f, -86f), new Vector2(252f, 22f), TextAnchor.MiddleLeft, "");
            infoText.fontSize = 12;
            // the list: a masked viewport that scrolls by wheel, with a scroll bar beside it
            Image listCard = Ui.Card(r, new Vector2(Pad, ListTop), new Vector2(252f, Row), Color.clear);
            listCard.raycastTarget = true;
            viewport = listCard.rectTransform;
            listCard.gameObject.AddComponent<RectMask2D>();
            var cc = new GameObject("content", typeof(RectTransform));
            content = (RectTransform)cc.transform;
            content.SetParent(viewport, false);
            // Anchored to the top and stretched in width with a top pivot, so rows at negative y
            // grow downward from the top.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            scroll = listCard.gameObject.AddComponent<WheelScroll>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Wheel movement is scaled by the row height.
            scroll.scrollSensitivity = Row;
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.verticalScrollbar = Scrollbar(viewport);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            applyButtons.Clear();
            deleteButtons.Clear();
            win.SetActive(false);
        }

        /// <summary>
        /// The row index is captured per row, and buttons look up the template by it at click time;
        /// row 3 sits at y = -90. 220 plus 4 gap plus 28 makes the 252 list width.
        /// </summary>
        private static void AddRow()
        {
            int row = applyButtons.Count;
            float y = -row * Row;
            UIButton apply = Ui.NewButton(content, new Vector2(0f, y), new Vector2(220f, 26f), "", () => Apply(row));
            UIButton delete = Ui.NewButton(content, new Vector2(224f, y), new Vector2(28f, 26f), "×", () => Delete(row));
            delete.GetComponentInChildren<Text>().fontSize = 20;
            apply.tips.tipTitle = Lang.T("Apply template");
            apply.tips.tipText = Lang.T("Sets this station's items, limits, slot directions and range settings.");
            delete.tips.tipTitle = Lang.T("Delete template");
            applyButtons.Add(apply);
            deleteButtons.Add(delete);
        }

        /// <summary>
        /// Starting at -1 makes the first Tick always fill the rows.
        /// </summary>
        private static int shownStation = -1;
        private static int shownVersion = -1;
        /// <summary>
        /// The scroll bar track, created in Scrollbar and sized in Layout.
        /// </summary>
        private static RectTransform barRect;

        /// <summary>
        /// The track sits under the list's parent, 4 units right of the list and top-aligned with
        /// it; the handle fills the track and the scroll bar resizes it. Bottom-to-top matches
        /// vertical position 1 being the top. Its size starts at zero until Layout sets it.
        /// </summary>
        private static Scrollbar Scrollbar(RectTransform viewport)
        {
            Image track = Ui.Card(viewport.parent, Vector2.zero, Vector2.zero, Ui.Well);
            track.raycastTarget = true;   // drag it instead of going through to the window
            RectTransform r = track.rectTransform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = viewport.anchoredPosition + new Vector2(viewport.sizeDelta.x + 4f, 0f);
            Image handle = Ui.Card(r, Vector2.zero, Vector2.zero, Ui.Soft);
            handle.raycastTarget = true;
            RectTransform h = handle.rectTransform;
            h.anchorMin = Vector2.zero;
            h.anchorMax = Vector2.one;
            h.offsetMax = h.offsetMin = Vector2.zero;
            Scrollbar sb = track.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = h;
            sb.targetGraphic = handle;
            sb.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            barRect = r;
            return sb;
        }
    }
}

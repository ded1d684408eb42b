/*
 * Registers the pack's features with their config entries, opens a settings panel on a hotkey and
 * drives the always-on modules every frame. Awake binds the hotkey, language and panel position,
 * then fills the static Features list through Add and Switch; Switch also binds an on/off entry
 * whose ConfigEntry object is handed to the matching module. Update hides the panel while no game
 * is in view, toggles it on the hotkey, building it on first use, and ticks the modules. Build
 * lays out one card per feature and records its switch, Apply and language buttons in dictionaries
 * that Show reads to refresh labels and highlights.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BasicModPack
{
    [BepInPlugin(Guid, "BUG_BasicModPack", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.basicmodpack";
        /// <summary>
        /// Filled once in Awake in registration order; Build keeps that order within each section,
        /// and Apply all joins its messages in the same order.
        /// </summary>
        public static readonly List<Feature> Features = new List<Feature>();
        private static ConfigEntry<KeyboardShortcut> hotkey;
        private static ConfigEntry<Language> language;
        private static ConfigEntry<string> panelPosition;
        /// <summary>
        /// Null until the hotkey first opens the panel, and replaced by a new object whenever
        /// SetLanguage rebuilds it.
        /// </summary>
        private static GameObject win;
        /// <summary>
        /// These three maps are cleared and refilled by every Build, so they only hold buttons of
        /// the current window.
        /// </summary>
        private static readonly Dictionary<Feature, UIButton> switches = new Dictionary<Feature, UIButton>();
        private static readonly Dictionary<Feature, UIButton> applies = new Dictionary<Feature, UIButton>();
        private static readonly Dictionary<Language, UIButton> languageButtons = new Dictionary<Language, UIButton>();

        private void Awake()
        {
            hotkey = Config.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift), "Opens and closes the mod pack panel.");
            language = Config.Bind("General", "Language", Language.English, "Language of the pack's texts; also chosen on the panel.");
            // Set before any panel is built, so the first Build already uses the saved language.
            Lang.Current = language.Value;
            panelPosition = Config.Bind("General", "PanelPosition", "", "Where the panel was last left (x,y); empty: the default place.");
            Add("Upgrade in range", "Belts and sorters in construction range become the best tier you carry; the old ones go back to your inventory.", AutoUpgrade.Run);
            Add("Fill stations in range", "Logistics drones, vessels and space warpers from your inventory into the stations in range, up to their capacity.", RangeActions.FillStations);
            Add("Fuel generators in range", "Tops up the fuel of burning generators in range; an empty one gets the fitting fuel you carry most of.", RangeActions.FuelGenerators);
            Add("Clear ruins in range", "Removes the rubble of destroyed buildings, and Dark Fog base remains the game lets you clear. Ruins hold no items.", RangeActions.ClearRuins);
            // Registered without a run function because the delegate below needs the Value entry,
            // which is bound only after Add returns.
            var limit = Add("Storage limit in range", "Sets the red limit bar of every storage in range to the number of open slots typed here; 0 removes it.", null);
            limit.Value = Config.Bind("Features", "Storage limit slots", "", "Open slots that \"Storage limit in range\" sets; 0 removes the limit.");
            // The entry is read at click time, so a number typed into the panel takes effect
            // without a rebuild.
            limit.Run = delegate { return RangeActions.StorageLimit(limit.Value.Value); };
            var pickup = Switch("Pick up drops in range", "Items on the ground in construction range fly to you. ON: by itself, as the item filter allows; OFF: with Apply.", LootPickup.Run, false);
            // The module and the panel switch share one ConfigEntry object, so toggling the switch
            // changes the value the module reads.
            LootPickup.Enabled = pickup.Enabled;
            pickup.RowLabel = "Item filter:";
            // Each pair becomes a button in an extra row under this feature's card; the text its
            // function returns is shown as a popup.
            pickup.Row = new[]
            {
                new KeyValuePair<string, Func<string>>("Pick all", () => LootPickup.SetFilter(LootPickup.FilterMode.All)),
                new KeyValuePair<string, Func<string>>("Pick none", () => LootPickup.SetFilter(LootPickup.FilterMode.None)),
                new KeyValuePair<string, Func<string>>("Invert", () => LootPickup.SetFilter(LootPickup.FilterMode.Invert)),
                new KeyValuePair<string, Func<string>>("Random", () => LootPickup.SetFilter(LootPickup.FilterMode.Random)),
            };
            StationTemplates.Bind(Config);
            // Switches made without a run function get no Apply button; only their Enabled entry
            // is handed to the module.
            StationTemplates.Enabled = Switch("Station templates", "Save a station's slots, limits and range settings under a name, then apply them to any station of the same type from its window.", on: true).Enabled;
            PowerAlert.Enabled = Switch("Power warning", "A message and a sound when the planet you are on gets less than 90% of the power it needs.", on: true).Enabled;
            StationAlert.Enabled = Switch("Station stock warning", "Names the interstellar station that has run out of vessels, or of warpers while it has vessels.", on: true).Enabled;
            BeltCounter.Enabled = Switch("Build counter", "Beside the cursor while building: how many you carry, and how many a dragged belt line takes.", on: true).Enabled;
        }

        /// <summary>
        /// Returns the feature so callers can still set Value, Row or Enabled after it is listed.
        /// </summary>
        private Feature Add(string name, string description, Func<string> run)
        {
            var f = new Feature { Name = name, Description = description, Run = run };
            Features.Add(f);
            return f;
        }

        /// <summary>
        /// The config key is the feature's English name under the Features section, so renaming a
        /// feature starts a fresh entry with the default.
        /// </summary>
        private Feature Switch(string name, string description, Func<string> run = null, bool on = true)
        {
            var f = Add(name, description, run);
            f.Enabled = Config.Bind("Features", name, on, description);
            return f;
        }

        /// <summary>
        /// True only while a game runs outside the menu demo and a main player exists.
        /// </summary>
        private static bool InGame => GameMain.isRunning && !DSPGame.IsMenuDemo && GameMain.mainPlayer != null;

        private void Update()
        {
            // Hidden rather than destroyed, so the built panel is reused later; the early return
            // also stops all module ticks while paused or outside the game UI.
            if (!InGame || GameMain.isPaused || !UIRoot.instance.uiGame.active)
            {
                if (win != null) win.SetActive(false);
                BeltCounter.Hide();
                return;
            }
            if (hotkey.Value.IsDown() && !VFInput.inputing)
            {
                if (win == null) Build();
                // The position is saved just before the panel closes, so the next open or rebuild
                // puts it back there.
                if (win.activeSelf) KeepPosition();
                win.SetActive(!win.activeSelf);
                if (win.activeSelf)
                {
                    // Moved to the last sibling so it draws above other windows opened since.
                    win.transform.SetAsLastSibling();
                    Show();
                }
            }
            // Modules tick on every active frame, whether or not the panel is open.
            StationTemplates.Tick();
            PowerAlert.Tick();
            StationAlert.Tick();
            BeltCounter.Tick();
            LootPickup.Tick();
        }

        /// <summary>
        /// Sets each switch button to highlighted with an ON label when its entry is on, and shows
        /// the feature's Apply button only while the switch is off; then highlights the current
        /// language's button.
        /// </summary>
        private static void Show()
        {
            foreach (var kv in switches)
            {
                var on = kv.Key.Enabled.Value;
                kv.Value.highlighted = on;
                kv.Value.GetComponentInChildren<Text>().text = Lang.T(on ? "ON" : "OFF");
                UIButton apply;
                if (applies.TryGetValue(kv.Key, out apply)) apply.gameObject.SetActive(!on);
            }
            foreach (var kv in languageButtons) kv.Value.highlighted = kv.Key == Lang.Current;
        }

        /// <summary>
        /// A feature joins Apply all only with a run function, with no switch or a switch that is
        /// off, and with a non-blank Value if it has one. Example: Storage limit with an empty box
        /// is skipped, while "0" runs and removes limits.
        /// </summary>
        private static bool Applicable(Feature f)
        {
            return f.Run != null && (f.Enabled == null || !f.Enabled.Value) && (f.Value == null || f.Value.Value.Trim().Length > 0);
        }

        private static void ApplyAll()
        {
            // Runs every applicable feature and joins their messages, one per line, into a single
            // popup.
            UIRealtimeTip.Popup(string.Join("\n", Features.Where(Applicable).Select(f => f.Run()).ToArray()));
        }

        /// <summary>
        /// Texts are written into the widgets by Build, so a language change saves the position,
        /// destroys the window and builds it again, opening it in front; StationTemplates is asked
        /// to rebuild as well. Picking the current language does nothing.
        /// </summary>
        private static void SetLanguage(Language l)
        {
            if (l == Lang.Current) return;
            language.Value = Lang.Current = l;
            KeepPosition();
            Destroy(win);
            Build();
            win.SetActive(true);
            win.transform.SetAsLastSibling();
            Show();
            StationTemplates.Rebuild();
        }

        /// <summary>
        /// Stores the anchored position as text via StationTemplates.FormatPosition; Build reads it
        /// back with ParsePosition.
        /// </summary>
        private static void KeepPosition()
        {
            if (win != null) panelPosition.Value = StationTemplates.FormatPosition(((RectTransform)win.transform).anchoredPosition);
        }

        /// <summary>
        /// Creates the panel hidden. Rows stack downward from y = 0 inside a scroll area: each
        /// header and card lowers y, and the final y gives the content height.
        /// </summary>
        private static void Build()
        {
            const float width = 580;
            const float rowWidth = 532;
            const float inputWidth = 64;
            const float textWidth = 444;
            const float applyWidth = 88;
            const float barHeight = 36;
            const float labelWidth = 120;
            const float inputGap = 72;
            const float switchGap = 96;
            // With the 88-wide Apply button this puts its right edge at 522, inside the 532-wide
            // rows.
            const float applyX = 522 - applyWidth;
            const float rowsX = 24;
            const float barY = -70;
            // dragHandle is off: the window moves only by the clear bar added below; closing saves
            // the position before hiding.
            win = Ui.Window("BUG Basic Mod Pack", width, () => { KeepPosition(); win.SetActive(false); }, dragHandle: false);
            var root = (RectTransform)win.transform;
            switches.Clear();
            applies.Clear();
            languageButtons.Clear();
            // A transparent strip across the top, 80 short of full width; raycastTarget lets it
            // receive pointer events while invisible, and each move saves the position.
            var drag = Ui.Card(root, Vector2.zero, new Vector2(width - 80, barHeight), Color.clear);
            drag.raycastTarget = true;
            drag.gameObject.AddComponent<DragHandle>().Moved = () => panelPosition.Value = StationTemplates.FormatPosition(root.anchoredPosition);
            Vector2 saved;
            // A value that does not parse leaves the window where Ui.Window placed it.
            if (StationTemplates.ParsePosition(panelPosition.Value, out saved)) root.anchoredPosition = saved;
            var names = new[] { "EN", "中文", "TR" };
            var order = new[] { Language.English, Language.Turkish, Language.Chinese };
            // Buttons sit 50 apart from x 215, at 215, 265 and 315; each label is picked by the
            // enum's numeric value, not by the loop index.
            for (var i = 0; i < order.Length; i++)
            {
                // A per-iteration local, so each button's lambda captures its own language.
                var l = order[i];
                languageButtons[l] = Ui.NewButton(root, new Vector2(215 + i * 50, -40), new Vector2(46, 22), names[(int)l], () => SetLanguage(l));
            }
            var scroll = Ui.ScrollArea(root, new Vector2(rowsX, barY), rowWidth, 40);
            var content = scroll.content;
            float y = 0;
            // Writes a section title at the current y, with an optional button in the Apply
            // column, then moves y 30 down.
            Action<string, string, UnityAction> header = (title, buttonLabel, onClick) =>
            {
                var t = Ui.NewText(Ui.ValueTpl, content, new Vector2(2, y), new Vector2(textWidth, barHeight - 10), TextAnchor.MiddleLeft, Lang.T(title));
                t.color = Ui.Accent;
                t.fontSize = 15;
                if (onClick != null) Ui.NewButton(content, new Vector2(applyX, y - 1), new Vector2(applyWidth, barHeight - 12), Lang.T(buttonLabel), onClick);
                y -= 30;
            };
            Action<Feature> row = f =>
            {
                // Only features with both a run function and a switch reserve room for the switch
                // beside Apply.
                var canApply = f.Run != null && f.Enabled != null;
                // one card per feature, sized from the measured description
                var rightWidth = applyWidth + 10 + (f.Value != null ? inputGap : 0) + (canApply ? switchGap : 0);
                // The right edge 522 minus the reserved width gives the text width: a plain
                // feature reserves 98 and gets 414, Storage limit adds the 72 input gap and gets
                // 342, and a switched runnable feature adds 96 and gets 318.
                var descWidth = applyX + applyWidth - rightWidth - 10;
                var card = Ui.Card(content, new Vector2(0, y), new Vector2(rowWidth, 60), Ui.Well);
                var text = Ui.NewText(Ui.ValueTpl, content, new Vector2(10, y - 6), new Vector2(descWidth, 22), TextAnchor.MiddleLeft, Lang.T(f.Name));
                text.color = Ui.Ink;
                text.fontSize = 16;
                var desc = Ui.NewText(Ui.LabelTpl, content, new Vector2(10, y - 27), new Vector2(descWidth, 0), TextAnchor.UpperLeft, Lang.T(f.Description));
                desc.horizontalOverflow = HorizontalWrapMode.Wrap;
                desc.fontSize = 12;
                // The wrapped description is measured; the card grows past 60 only when that
                // height exceeds 29, e.g. 45 gives 76.
                var h = Ui.TextHeight(desc, descWidth);
                desc.rectTransform.sizeDelta = new Vector2(descWidth, h);
                var height = Math.Max(60, 27 + h + 4);
                // Buttons are 28 high and centred in the card: in a 60-high card they start 16
                // below its top.
                var right = new Vector2(applyX, y - (height - 28) / 2);
                // The switch takes the Apply position and pushes the rest 96 left, so Apply sits
                // left of it; an input sits 72 further left again.
                if (f.Enabled != null)
                {
                    switches[f] = Ui.NewButton(content, right, new Vector2(applyWidth, barHeight - 8), "", () =>
                    {
                        f.Enabled.Value = !f.Enabled.Value;
                        Show();
                    });
                    right.x -= switchGap;
                }
                if (f.Value != null)
                {
                    var input = Ui.NewInput(content, right - new Vector2(inputGap, 0), new Vector2(inputWidth, barHeight - 8), 4);
                    input.contentType = InputField.ContentType.IntegerNumber;
                    input.text = f.Value.Value;
                    // Saved trimmed when editing ends, which is what Applicable tests for blank.
                    input.onEndEdit.AddListener(v => { f.Value.Value = v.Trim(); });
                }
                // Every feature with a run function gets an Apply button that pops up its message;
                // for switched ones Show hides it while on.
                if (f.Run != null)
                    applies[f] = Ui.NewButton(content, right, new Vector2(applyWidth, barHeight - 8), Lang.T("Apply"), () =>
                                      {
                                          UIRealtimeTip.Popup(f.Run());
                                      });
                var bottom = height;
                // The optional row sits under the card body, with its label in the first 130 units
                // and the buttons sharing the rest; the card grows 32 to enclose it.
                if (f.Row != null)
                {
                    var rowY = y - height;
                    Ui.NewText(Ui.LabelTpl, content, new Vector2(10, rowY), new Vector2(labelWidth, barHeight - 12), TextAnchor.MiddleLeft, Lang.T(f.RowLabel)).fontSize = 12;
                    var buttons = f.Row.Length;
                    var spaces = (buttons - 1) * 6;
                    // Example with four buttons: spaces 18, width (532 - 10 - 130 - 18) / 4 =
                    // 93.5.
                    var buttonWidth = (rowWidth - 10 - 130 - spaces) / buttons;
                    for (var i = 0; i < buttons; i++)
                    {
                        // Copied to a local so each button runs its own function.
                        var run = f.Row[i].Value;
                        Ui.NewButton(content, new Vector2(130 + i * (buttonWidth + 6), rowY), new Vector2(buttonWidth, barHeight - 12), Lang.T(f.Row[i].Key), () =>
                        {
                            UIRealtimeTip.Popup(run());
                        });
                    }
                    bottom += 32;
                }
                // Resized only now, because the card's height is known only after its text and row
                // are laid out.
                card.rectTransform.sizeDelta = new Vector2(rowWidth, bottom);
                y -= bottom + 6;
            };
            header("One-time actions", "Apply all", ApplyAll);
            // Features with OneTime set come first under the Apply all header; the extra 8 units
            // separate them from the rest.
            foreach (var f in Plugin.Features.Where(f => f.OneTime)) row(f);
            y -= 8;
            header("Always on", null, null);
            foreach (var f in Plugin.Features.Where(f => !f.OneTime)) row(f);
            // The last card also lowered y by a 6-unit gap, which is taken back here.
            var contentH = -y - 6;
            content.sizeDelta = new Vector2(0, contentH);
            // The visible area is capped at 560; taller content scrolls.
            var scrollH = Math.Min(contentH, 560);
            Ui.SizeScrollArea(scroll, scrollH);
            // The note sits 10 below the scroll area, e.g. -70 - 560 - 10 = -640, and the window's
            // height covers it plus a 24 margin.
            var noteY = barY - scrollH - 10;
            var note = Ui.NewText(Ui.LabelTpl, root, new Vector2(rowsX, noteY), new Vector2(rowWidth, 0), TextAnchor.UpperLeft, Lang.F("{0} opens this panel. Actions work within your construction range; switches and the language are kept in the config file.", hotkey.Value));
            note.fontSize = 12;
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            var noteH = Ui.TextHeight(note, rowWidth);
            note.rectTransform.sizeDelta = new Vector2(rowWidth, noteH);
            root.sizeDelta = new Vector2(width, -noteY + noteH + 24);
            // Built hidden; Update and SetLanguage decide when it is shown.
            win.SetActive(false);
        }
    }
}

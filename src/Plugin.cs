/*
 * Registers the pack's features as Feature entries with config-backed switches and values, applies
 * the Harmony patches, and drives everything from Unity's Update. Awake binds the config and fills
 * the static Features list. The first hotkey press builds the panel from that list, and each row's
 * buttons write back into the same ConfigEntry objects that the feature classes read. Update ticks
 * the feature classes only while a game is running, unpaused and showing its UI, and it resets
 * their per-session state when the game is left or another GameData is loaded. The panel's
 * anchored position is saved to config before every hide, rebuild or destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BasicModPack
{
    [BepInPlugin(Guid, "BUG_BasicModPack", "1.3.2")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.basicmodpack";

        /// <summary>
        /// Registration order here is the order of rows within each panel section; Build and
        /// ApplyAll both walk this list.
        /// </summary>
        public static readonly List<Feature> Features = new List<Feature>();
        /// <summary>
        /// Holds each feature that has an Enabled switch and its ON/OFF button, so Show can restyle
        /// it; it is cleared by every Build because the old buttons go with the destroyed window.
        /// </summary>
        private static readonly Dictionary<Feature, UIButton> switches = new Dictionary<Feature, UIButton>();
        /// <summary>
        /// Holds the Apply buttons of features that have a Run; Show hides a switched-on feature's
        /// button, since that feature then runs by itself.
        /// </summary>
        private static readonly Dictionary<Feature, UIButton> applies = new Dictionary<Feature, UIButton>();
        private static readonly Dictionary<Language, UIButton> languageButtons = new Dictionary<Language, UIButton>();

        private static ConfigEntry<KeyboardShortcut> hotkey;
        private static ConfigEntry<Language> language;
        /// <summary>
        /// Stored as text through StationTemplates.FormatPosition and read back with ParsePosition;
        /// when parsing fails, the window keeps the place Ui.Window gave it.
        /// </summary>
        private static ConfigEntry<string> panelPosition;
        private static GameObject win;
        private static Harmony chainHarmony;
        private static Harmony uiHarmony;
        /// <summary>
        /// The GameData object seen last frame; a different object while still in game means
        /// another save was loaded.
        /// </summary>
        private static GameData lastGameData;
        private static bool wasInGame;

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            hotkey = Config.Bind("General", "Hotkey",
                new KeyboardShortcut(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift),
                "Opens and closes the mod pack panel.");
            language = Config.Bind("General", "Language", Language.English,
                "Language of the pack's texts; also chosen on the panel.");
            // Set before any text is built, so the first Build already uses the saved language.
            Lang.Current = language.Value;
            panelPosition = Config.Bind("General", "PanelPosition", "",
                "Where the panel was last left (x,y); empty: the default place.");
            Add("Upgrade in range",
                "Belts and sorters in construction range become the best tier you carry; the old ones go back to your inventory.",
                AutoUpgrade.Run);
            Add("Fill stations in range",
                "Logistics drones, vessels and space warpers from your inventory into the stations in range, up to their capacity.",
                RangeActions.FillStations);
            Add("Fuel generators in range",
                "Tops up the fuel of burning generators in range; an empty one gets the fitting fuel you carry most of.",
                RangeActions.FuelGenerators);
            Add("Clear ruins in range",
                "Removes the rubble of destroyed buildings, and Dark Fog base remains the game lets you clear. Ruins hold no items.",
                RangeActions.ClearRuins);
            // This feature has no switch (its Enabled stays null), so it is always a one-shot
            // action; its Run is filled in once Value is bound below.
            var limit = Add("Storage limit in range",
                "Sets the red limit bar of every storage in range to the number of open slots typed here; 0 removes it.",
                null);
            limit.Value = Config.Bind("Features", "Storage limit slots", "",
                "Open slots that \"Storage limit in range\" sets; 0 removes the limit.");
            // The lambda reads the config at each run, so it uses the latest typed number rather
            // than the one present at startup.
            limit.Run = () => RangeActions.StorageLimit(limit.Value.Value);
            var pick = Switch("Pick up drops in range",
                "Items on the ground in construction range fly to you. ON: by itself, as the item filter allows; OFF: with Apply.",
                LootPickup.Run, false);
            // LootPickup shares this very ConfigEntry, so toggling the panel switch changes its
            // behaviour at once.
            LootPickup.Enabled = pick.Enabled;
            pick.RowLabel = "Item filter:";
            // Each pair holds a button label and an action whose returned message is popped up;
            // Build lays these buttons out on an extra line under the row.
            pick.Row = new[]
            {
                new KeyValuePair<string, Func<string>>("Pick all", () => LootPickup.SetFilter(LootPickup.FilterMode.All)),
                new KeyValuePair<string, Func<string>>("Pick none", () => LootPickup.SetFilter(LootPickup.FilterMode.None)),
                new KeyValuePair<string, Func<string>>("Invert", () => LootPickup.SetFilter(LootPickup.FilterMode.Invert)),
                new KeyValuePair<string, Func<string>>("Random", () => LootPickup.SetFilter(LootPickup.FilterMode.Random)),
            };

            StationTemplates.Bind(Config);
            StationTemplates.Enabled = Switch("Station templates",
                "Save a station's slots, limits and range settings under a name, then apply them to any station of the same type from its window.",
                null, true).Enabled;
            PowerAlert.Enabled = Switch("Power warning",
                "A message and a sound when the planet you are on gets less than 90% of the power it needs.", null, true).Enabled;
            StationAlert.Enabled = Switch("Station stock warning",
                "Names the interstellar station that has run out of vessels, or of warpers while it has vessels.", null, true).Enabled;
            BeltCounter.Enabled = Switch("Build counter",
                "Beside the cursor while building: how many you carry, and how many a dragged belt line takes.", null, true).Enabled;
            ChainRecipes.Enabled = Switch("Best chain recipe",
                "When the replicator makes a missing input along the way, it uses the recipe that can make the most of it from your inventory, among every recipe that makes it, other mods' included.", null, true).Enabled;
            ChainRecipes.IncludeAllRecipes = Switch("Chain uses all recipes",
                "Allow chain production to use every unlocked handcraftable alternative recipe (including mod, recycling and Dark Fog drop recipes) for finished items as well.", null, true).Enabled;
            // Each patch group sits in its own try, so a group that fails to patch is logged and
            // the rest still load; the switches a group reads are bound before its Apply runs.
            try
            {
                chainHarmony = new Harmony(Guid);
                ChainRecipes.Apply(chainHarmony);
            }
            catch (Exception e)
            {
                Log.LogError("Best chain recipe could not be patched; the game runs as it is. " + e);
            }
            try
            {
                uiHarmony = new Harmony(Guid + ".UI");
                // A postfix on VFInput.UpdateGameStates, so OnEscape sees the escape flag the game
                // has just computed for this frame.
                uiHarmony.Patch(AccessTools.Method(typeof(VFInput), "UpdateGameStates"),
                    null, new HarmonyMethod(typeof(Plugin), nameof(OnEscape)));
            }
            catch (Exception e)
            {
                Log.LogWarning("Escape key handler could not be patched: " + e.Message);
            }
            GameTweaks.AutoReplenish = Switch("Auto replenish",
                "The arrow button on drone, vessel and bot slots is on for every station and distributor. Only the planet you are on is filled from your inventory, one building after another.", null, true).Enabled;
            GameTweaks.DepotItem = Switch("Distributor item from depot",
                "A copied distributor placed on a depot that holds items picks its item from the depot instead of keeping the copied one.", null, true).Enabled;
            GameTweaks.PanelCopyPaste = Switch("Control panel copy/paste",
                "A copy/paste button on control panel rows of stations, distributors and advanced mining machines. Right click cancels the copy.", null, true).Enabled;
            try
            {
                GameTweaks.Apply();
            }
            catch (Exception e)
            {
                Log.LogError("Auto replenish, distributor item and control panel copy/paste could not be patched; the game runs as it is. " + e);
            }
            ReplicatorFrames.Enabled = Switch("Craftable frames",
                "In the replicator, a green frame (the white selection frame in green) around every craftable recipe, plus a green dot on every tab that has at least one craftable recipe; includes chain-made inputs and all-items-handcraft mode.", null, true).Enabled;
            try
            {
                ReplicatorFrames.Apply();
            }
            catch (Exception e)
            {
                Log.LogError("Craftable frames could not be patched; the game runs as it is. " + e);
            }
            try
            {
                // Has no panel switch; it is patched whenever patching succeeds.
                PumpOutputs.Apply();
            }
            catch (Exception e)
            {
                Log.LogError("Pump side outputs could not be patched; the game runs as it is. " + e);
            }
        }

        private void OnDestroy()
        {
            // Undoes every patch and all session state so the game falls back to its own
            // behaviour; the panel's place is kept before the window is destroyed.
            ChainRecipes.RestoreAll();
            if (chainHarmony != null)
            {
                chainHarmony.UnpatchSelf();
                chainHarmony = null;
            }
            if (uiHarmony != null)
            {
                uiHarmony.UnpatchSelf();
                uiHarmony = null;
            }
            GameTweaks.Unapply();
            ReplicatorFrames.Unapply();
            PumpOutputs.Unapply();
            if (win != null)
            {
                KeepPosition();
                Destroy(win);
                win = null;
            }
            StationTemplates.Rebuild();
            ResetSession();
        }

        // Escape closes an open panel and is used up there, before the game's pause menu sees it.
        private static void OnEscape()
        {
            // Runs every frame through the patch; it returns unless the panel is visible and
            // escape was pressed this frame.
            if (win == null || !win.activeSelf || !VFInput.escape)
            {
                return;
            }
            KeepPosition();
            win.SetActive(false);
            VFInput.UseEscape();
        }

        /// <summary>
        /// Called on leaving a game, on loading another one and on unload, so no feature keeps
        /// state from one save into the next.
        /// </summary>
        private static void ResetSession()
        {
            PanelCopy.Reset();
            PowerAlert.Reset();
            StationAlert.Reset();
            StationTemplates.Reset();
            LootPickup.Reset();
            GameTweaks.Reset();
            ReplicatorFrames.Reset();
            ChainRecipes.RestoreAll();
        }

        /// <summary>
        /// A feature without Enabled is a one-off action; Switch adds a persisted bool to it.
        /// </summary>
        private Feature Add(string name, string description, Func<string> run)
        {
            var feature = new Feature { Name = name, Description = description, Run = run };
            Features.Add(feature);
            return feature;
        }

        private Feature Switch(string name, string description, Func<string> run = null, bool on = true)
        {
            var feature = Add(name, description, run);
            // The display name is the config key under "Features", so renaming a feature loses its
            // saved setting and falls back to the default.
            feature.Enabled = Config.Bind("Features", name, on, description);
            return feature;
        }

        private static bool InGame
        {
            // False in the title screen's demo scene and before a player exists, so neither the
            // panel nor the ticks run there.
            get { return GameMain.isRunning && !DSPGame.IsMenuDemo && GameMain.mainPlayer != null; }
        }

        private void Update()
        {
            // Ticked before the in-game check, so it runs on every frame, menus included.
            ChainRecipes.Tick();
            var inGame = InGame;
            var data = GameMain.data;
            // Leaving a game, or the GameData object changing while in game, resets session state;
            // entering from the menu does not, because lastGameData is null then.
            if ((wasInGame && !inGame) || (inGame && lastGameData != null && data != lastGameData))
            {
                ResetSession();
            }
            wasInGame = inGame;
            lastGameData = inGame ? data : null;
            var uiGame = UIRoot.instance?.uiGame;
            // When paused, outside a game or with the game UI hidden, the panel and the floating
            // helpers are hidden and nothing below ticks.
            if (!inGame || GameMain.isPaused || uiGame == null || !uiGame.active)
            {
                if (win != null && win.activeSelf)
                {
                    KeepPosition();
                    win.SetActive(false);
                }
                StationTemplates.Hide();
                BeltCounter.Hide();
                return;
            }
            // The hotkey is ignored while VFInput.inputing is set. The window is built lazily on
            // first use and its position is saved before hiding; when shown, it is raised above
            // sibling windows and its buttons are refreshed.
            if (hotkey.Value.IsDown() && !VFInput.inputing)
            {
                if (win == null)
                {
                    Build();
                }
                if (win.activeSelf)
                {
                    KeepPosition();
                }
                win.SetActive(!win.activeSelf);
                if (win.activeSelf)
                {
                    win.transform.SetAsLastSibling();
                    Show();
                }
            }
            StationTemplates.Tick();
            PowerAlert.Tick();
            StationAlert.Tick();
            BeltCounter.Tick();
            LootPickup.Tick();
        }

        private static void Show()
        {
            // Brings the button looks in line with the config: highlight and ON/OFF text for each
            // switch, its Apply button visible only while the switch is OFF, and the current
            // language highlighted.
            foreach (var pair in switches)
            {
                var on = pair.Key.Enabled.Value;
                pair.Value.highlighted = on;
                pair.Value.GetComponentInChildren<Text>().text = Lang.T(on ? "ON" : "OFF");
                UIButton apply;
                if (applies.TryGetValue(pair.Key, out apply))
                {
                    apply.gameObject.SetActive(!on);
                }
            }
            foreach (var pair in languageButtons)
            {
                pair.Value.highlighted = pair.Key == Lang.Current;
            }
        }

        private static bool Applicable(Feature f)
        {
            // A feature joins Apply all only if it has an action, its switch (if any) is OFF and
            // its typed value (if any) is not blank. For example, Storage limit with an empty box
            // is skipped but with "0" it runs, and drop pickup joins only while its switch is OFF.
            return f.Run != null && (f.Enabled == null || !f.Enabled.Value) &&
                (f.Value == null || f.Value.Value.Trim().Length > 0);
        }

        private static string SafeRun(Feature f)
        {
            // An exception is logged and turned into a short localized failure message, so one
            // broken action stops neither Apply all nor the panel.
            try
            {
                return f.Run();
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError(f.Name + ": " + e);
                return Lang.F("Action failed: {0}", Lang.T(f.Name));
            }
        }

        private static void ApplyAll()
        {
            // Each selected action's message becomes one line of a single popup, in Features
            // order.
            UIRealtimeTip.Popup(string.Join("\n", Features.Where(Applicable).Select(SafeRun).ToArray()), true, 0);
        }

        private static void SetLanguage(Language l)
        {
            // Texts are localized when the window is built, so a language change destroys the
            // window and rebuilds it in the same place, then shows it again.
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

        // The window is rebuilt on a language change, so its current place is noted before.
        private static void KeepPosition()
        {
            if (win != null)
            {
                panelPosition.Value = StationTemplates.FormatPosition(((RectTransform)win.transform).anchoredPosition);
            }
        }

        private static void Build()
        {
            // The close button saves the position before hiding, just as the hotkey path does.
            win = Ui.Window("BUG Basic Mod Pack", 580f, delegate
            {
                KeepPosition();
                win.SetActive(false);
            }, false);
            var root = (RectTransform)win.transform;
            switches.Clear();
            applies.Clear();
            languageButtons.Clear();
            // An invisible handle on the title bar moves the whole panel.
            var handle = Ui.Card(root, Vector2.zero, new Vector2(500f, 36f), Color.clear);
            handle.raycastTarget = true;
            handle.gameObject.AddComponent<DragHandle>().Moved = delegate
            {
                panelPosition.Value = StationTemplates.FormatPosition(root.anchoredPosition);
            };
            Vector2 saved;
            if (StationTemplates.ParsePosition(panelPosition.Value, out saved))
            {
                root.anchoredPosition = saved;
            }
            float x = 215f;
            var languages = new[] { Language.English, Language.Turkish, Language.Chinese };
            var languageLabels = new[] { "EN", "中文", "TR" };
            for (var i = 0; i < languages.Length; i++)
            {
                var lang = languages[i];
                // The label is picked by the enum's numeric value, not by the loop index i, while
                // the button's position follows the order of the languages array.
                languageButtons[lang] = Ui.NewButton(root, new Vector2(x + i * 50f, -40f), new Vector2(46f, 22f),
                    languageLabels[(int)lang], delegate { SetLanguage(lang); });
            }
            // Caps the scroll area's visible height; a taller content list scrolls.
            const float viewport = 560f;
            const float width = 532f;
            var scroll = Ui.ScrollArea(root, new Vector2(24f, -70f), width, 40f);
            var content = scroll.content;
            float y = 0f;

            // Section headers and rows share y, the running top of the next element in content,
            // and each call moves it down.
            void Section(string title, string buttonLabel, UnityAction onClick)
            {
                var t = Ui.NewText(Ui.ValueTpl, content, new Vector2(2f, y), new Vector2(width - 88f, 26f),
                    TextAnchor.MiddleLeft, Lang.T(title));
                t.color = Ui.Accent;
                t.fontSize = 15;
                if (onClick != null)
                {
                    Ui.NewButton(content, new Vector2(width - 98f, y - 1f), new Vector2(88f, 24f), Lang.T(buttonLabel), onClick);
                }
                y -= 30f;
            }

            void AddRow(Feature f)
            {
                // Only a switchable feature that also has an action gets a separate Apply slot to
                // the left of its switch.
                var hasRun = f.Run != null && f.Enabled != null;
                // Width reserved at the right: 98 for the switch or Apply button, 72 for a value
                // box and 96 for an extra Apply. For Pick up drops this is 98+96=194, leaving
                // 532-10-194-10=318 for the texts; a plain switch leaves 414.
                var right = 98f + (f.Value != null ? 72f : 0f) + (hasRun ? 96f : 0f);
                var textWidth = width - 10f - right - 10f;
                var rowBg = Ui.Card(content, new Vector2(0f, y), new Vector2(width, 60f), Ui.Well);
                var title = Ui.NewText(Ui.ValueTpl, content, new Vector2(10f, y - 6f), new Vector2(textWidth, 22f), TextAnchor.MiddleLeft, Lang.T(f.Name));
                title.color = Ui.Ink;
                title.fontSize = 16;
                var desc = Ui.NewText(Ui.LabelTpl, content, new Vector2(10f, y - 27f), new Vector2(textWidth, 0f),
                    TextAnchor.UpperLeft, Lang.T(f.Description));
                desc.horizontalOverflow = HorizontalWrapMode.Wrap;
                desc.fontSize = 12;
                var desch = Ui.TextHeight(desc, textWidth);
                desc.rectTransform.sizeDelta = new Vector2(textWidth, desch);
                // A row is at least 60 high and grows with the wrapped description, which starts
                // 27 below the row top; a 40-high description gives 27+40+4=71.
                var rowH = Mathf.Max(60f, 27f + desch + 4f);
                // Centres the 28-high buttons vertically: with rowH 71 they sit (71-28)/2=21.5
                // below the row top.
                var btnY = y - (rowH - 28f) / 2f;
                var btnX = width - 10f - 88f;
                // Buttons are placed right to left: the switch goes at x=434, then btnX moves 96
                // left, so a switched feature's Apply sits at 338.
                if (f.Enabled != null)
                {
                    switches[f] = Ui.NewButton(content, new Vector2(btnX, btnY), new Vector2(88f, 28f), "",
                        delegate { f.Enabled.Value = !f.Enabled.Value; Show(); });
                    btnX -= 96f;
                }
                if (f.Value != null)
                {
                    // The box goes 72 left of the current slot; for Storage limit, which has no
                    // switch, the box sits at 362 and its Apply at 434.
                    var input = Ui.NewInput(content, new Vector2(btnX, btnY) - new Vector2(72f, 0f), new Vector2(64f, 28f), 4);
                    input.contentType = InputField.ContentType.IntegerNumber;
                    input.text = f.Value.Value;
                    input.onEndEdit.AddListener(delegate (string v)
                    {
                        // A negative number is clamped to 0 in both the box and the config; any
                        // other text is stored as typed after trimming, and a blank value keeps
                        // the feature out of Apply all.
                        var s = (v ?? "").Trim();
                        int n;
                        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n < 0)
                        {
                            s = "0";
                            input.text = s;
                        }
                        f.Value.Value = s;
                    });
                }
                if (f.Run != null)
                {
                    // Show hides or shows this button later; the popup carries the action's
                    // message or SafeRun's failure text.
                    applies[f] = Ui.NewButton(content, new Vector2(btnX, btnY), new Vector2(88f, 28f), Lang.T("Apply"),
                        delegate { UIRealtimeTip.Popup(SafeRun(f), true, 0); });
                }
                var totalH = rowH;
                if (f.Row != null)
                {
                    var rowY = y - rowH;
                    Ui.NewText(Ui.LabelTpl, content, new Vector2(10f, rowY), new Vector2(120f, 24f),
                        TextAnchor.MiddleLeft, Lang.T(f.RowLabel)).fontSize = 12;
                    const float rowLeft = 130f;
                    const float rowRight = 522f; // right edge of the switch buttons
                    const float rowGap = 6f;
                    var count = f.Row.Length;
                    // The buttons share the span from 130 to 522 with 6 between them: four buttons
                    // get (392-18)/4=93.5 each, starting at 130, 229.5, 329 and 428.5.
                    var bw = ((rowRight - rowLeft) - (count - 1) * rowGap) / count;
                    for (var i = 0; i < count; i++)
                    {
                        // Copied to a local so each delegate keeps its own action instead of
                        // capturing the shared loop variable.
                        var run = f.Row[i].Value;
                        Ui.NewButton(content, new Vector2(rowLeft + i * (bw + rowGap), rowY), new Vector2(bw, 24f),
                            Lang.T(f.Row[i].Key), delegate { UIRealtimeTip.Popup(run(), true, 0); });
                    }
                    totalH += 32f;
                }
                // The background is stretched over the row plus its optional 32-high filter line,
                // and the next row starts 6 further down.
                rowBg.rectTransform.sizeDelta = new Vector2(width, totalH);
                y -= totalH + 6f;
            }

            Section("One-time actions", "Apply all", ApplyAll);
            foreach (var f in Features.Where(f => f.OneTime))
            {
                AddRow(f);
            }
            y -= 8f;
            Section("Always on", null, null);
            foreach (var f in Features.Where(f => !f.OneTime))
            {
                AddRow(f);
            }
            // y ends 6 below the last row because of that row's gap, so the content height is
            // -y-6.
            var needed = -y - 6f;
            content.sizeDelta = new Vector2(0f, needed);
            // A list of, say, 700 units shows through the 560 viewport and scrolls; a shorter list
            // shrinks the scroll area to fit it.
            var h = Mathf.Min(needed, viewport);
            Ui.SizeScrollArea(scroll, h);
            // The hint goes under the scroll area, which starts 70 below the window top, with a
            // gap of 10.
            var hintY = -70f - h - 10f;
            var hint = Ui.NewText(Ui.LabelTpl, root, new Vector2(24f, hintY), new Vector2(width, 0f), TextAnchor.UpperLeft,
                Lang.F("{0} opens this panel. Actions work within your construction range; switches and the language are kept in the config file.", hotkey.Value));
            hint.fontSize = 12;
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            var hh = Ui.TextHeight(hint, width);
            hint.rectTransform.sizeDelta = new Vector2(width, hh);
            // The window height covers everything down to the hint's bottom plus a 24 margin.
            root.sizeDelta = new Vector2(580f, -hintY + hh + 24f);
            StationTemplates.ClampToParent(root);
            // Built hidden; each caller decides whether to show it.
            win.SetActive(false);
        }
    }
}

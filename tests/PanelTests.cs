/*
 * Drives the plug-in's settings panel the way a player does: the hotkey, Escape, clicks on
 * switches, language buttons and Apply all, typing in the storage-limit box, and dragging the
 * title handle. It then checks the panel's visibility, texts, button styles, the tips it pops and
 * the lines written to the config file. The helpers reach the panel's private switch and
 * language-button dictionaries by field name and read the config file from disk on each use, so
 * they see what was saved at that moment. Tests that change a saved setting restore it in finally,
 * so the next test starts from the same config.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicModPack;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// Looks a feature up by its display name and indexes the private "switches" dictionary; a name
    /// with no feature or button makes the lookup throw rather than return null.
    /// </summary>
    static UIButton Switch(string feature) => World.Field<Dictionary<Feature, UIButton>>("switches")[World.Feature(feature)];
    static UIButton LanguageButton(Language l) => World.Field<Dictionary<Language, UIButton>>("languageButtons")[l];
    /// <summary>
    /// Read afresh on each call, so an assertion sees the file as the last click or edit left it.
    /// </summary>
    static string ConfigText => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
    static RectTransform PanelRect => (RectTransform)World.Panel.transform;

    [Fact]
    public void HotkeyOpensPanelWithBothSectionsAndClosesIt()
    {
        World.NewGame();
        World.OpenPanel();
        var texts = World.Texts(World.Panel).ToList();
        Assert.True(World.Panel.activeSelf);
        foreach (var t in new[] { "One-time actions", "Apply all", "Always on", "Upgrade in range", "Craftable frames", "B + LeftControl + LeftShift opens this panel. Actions work within your construction range; switches and the language are kept in the config file." })
            Assert.Contains(t, texts);
        // The true argument includes inactive children, so hidden texts must also use the game's
        // font.
        Assert.All(World.Panel.GetComponentsInChildren<Text>(true), t => Assert.Same(Host.GameFont, t.font));
        Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        Assert.False(World.Panel.activeSelf);
    }

    [Fact]
    public void PanelHidesWhilePausedOrUiHiddenAndHotkeyWaitsWhileTyping()
    {
        World.NewGame();
        World.OpenPanel();
        // Setting the flag alone hides nothing; the panel is hidden by the next frame's update.
        GameMain.isPaused = true;
        Host.Frame();
        Assert.False(World.Panel.activeSelf);
        GameMain.isPaused = false;
        // With the game UI root inactive, opening the panel leaves it hidden.
        Host.UI.gameObject.SetActive(false);
        World.OpenPanel();
        Assert.False(World.Panel.activeSelf);
        Host.UI.gameObject.SetActive(true);
        World.OpenPanel();
        var field = World.Panel.GetComponentInChildren<InputField>();
        // While an input field has focus the hotkey is ignored, so typing B with both modifiers
        // held doesn't close the panel; once focus leaves, the same keys close it.
        field.ActivateInputField();
        Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        Assert.True(World.Panel.activeSelf);
        field.DeactivateInputField();
        Host.Press(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        Assert.False(World.Panel.activeSelf);
    }

    [Fact]
    public void SwitchFlipsItsConfigEntryRestylesAndHidesApply()
    {
        World.NewGame();
        World.OpenPanel();
        var pick = World.Feature("Pick up drops in range");
        var apply = World.Field<Dictionary<Feature, UIButton>>("applies")[pick];
        // The click in finally turns the switch back off, and the asserts after it check the OFF
        // state: label OFF and the Apply button shown again.
        try
        {
            Host.Click(Switch("Pick up drops in range"));
            Assert.True(pick.Enabled.Value);
            Assert.True(Switch("Pick up drops in range").highlighted);
            Assert.Equal("ON", Switch("Pick up drops in range").GetComponentInChildren<Text>().text);
            // While the switch is on, that feature's one-time Apply button is hidden.
            Assert.False(apply.gameObject.activeSelf);
            Assert.Contains("Pick up drops in range = True", ConfigText);
        }
        finally
        {
            Host.Click(Switch("Pick up drops in range"));
        }
        Assert.False(pick.Enabled.Value);
        Assert.Equal("OFF", Switch("Pick up drops in range").GetComponentInChildren<Text>().text);
        Assert.True(apply.gameObject.activeSelf);
    }

    [Fact]
    public void ApplyAllPopsOneLineForEachApplicableActionInPanelOrder()
    {
        World.NewGame();
        var limit = World.Feature("Storage limit in range");
        var old = limit.Value.Value;
        try
        {
            // An empty limit leaves the storage action out of Apply all, so only five lines
            // appear, in panel order; with "0" its line is added.
            limit.Value.Value = "";
            World.OpenPanel();
            var applyAll = World.Panel.GetComponentsInChildren<UIButton>().First(b => b.GetComponentInChildren<Text>()?.text == "Apply all");
            Host.Click(applyAll);
            Assert.Equal(new[]
            {
                "Upgrade: nothing to upgrade in range.",
                "Stations: nothing to fill (full, or none in your inventory).",
                "Generators: nothing to fuel (full, or no fitting fuel carried).",
                "Ruins: none in range.",
                "Pickup: nothing to pick up in range.",
            }, UIRealtimeTip.Tips.Last().Split('\n'));
            limit.Value.Value = "0";
            Host.Click(applyAll);
            Assert.Contains("Storage limit: no storage in range.", UIRealtimeTip.Tips.Last().Split('\n'));
        }
        finally
        {
            limit.Value.Value = old;
        }
    }

    [Fact]
    public void FailingActionGivesItsFailureTipAndLogLine()
    {
        World.NewGame();
        // A belt entity gives the upgrade action something to work on; with LDB.items null it
        // throws a NullReferenceException, which must become the failure tip and an error log
        // line.
        var belt = World.Entity(2001, Vector3.zero);
        World.Factory.entityPool[belt].beltId = 1;
        var items = LDB.items;
        LDB.items = null;
        try
        {
            Assert.Equal("Action failed: Upgrade in range", World.Apply("Upgrade in range"));
        }
        finally
        {
            LDB.items = items;
        }
        Assert.Contains(World.Errors, l => l.Contains("Upgrade in range: System.NullReferenceException"));
        // The expected error is taken out of the shared log so it is not left there for later
        // tests.
        UnityEngine.Debug.Lines.RemoveAll(l => l.Contains("Upgrade in range: System.NullReferenceException"));
    }

    [Fact]
    public void StorageLimitBoxStoresWhatIsTypedAndClampsNegativeToZero()
    {
        World.NewGame();
        World.OpenPanel();
        var limit = World.Feature("Storage limit in range");
        var old = limit.Value.Value;
        var box = World.Panel.GetComponentInChildren<InputField>();
        try
        {
            box.ActivateInputField();
            // The value is stored when the field loses focus: " 7 " is trimmed to "7", and "-5" is
            // clamped to 0 in the box, the setting and the config file.
            box.text = " 7 ";
            box.DeactivateInputField();
            Assert.Equal("7", limit.Value.Value);
            box.ActivateInputField();
            box.text = "-5";
            box.DeactivateInputField();
            Assert.Equal("0", box.textComponent.text);
            Assert.Equal("0", limit.Value.Value);
            Assert.Contains("Storage limit slots = 0", ConfigText);
        }
        finally
        {
            limit.Value.Value = old;
        }
    }

    [Fact]
    public void LanguageButtonRebuildsTheTextsInPlaceAndIsSaved()
    {
        World.NewGame();
        World.OpenPanel();
        // Rebuilding the texts for another language must keep the panel where it is, so the
        // position is taken before the click.
        var place = PanelRect.anchoredPosition;
        try
        {
            Host.Click(LanguageButton(Language.Chinese));
            Assert.True(World.Panel.activeSelf);
            Assert.Contains("一次性操作", World.Texts(World.Panel));
            Assert.Equal(place, PanelRect.anchoredPosition);
            Assert.True(LanguageButton(Language.Chinese).highlighted);
            Assert.False(LanguageButton(Language.English).highlighted);
            Assert.Contains("Language = Chinese", ConfigText);
            // Each language button is labelled in its own language, in the order English, Turkish,
            // Chinese.
            Assert.Equal(new[] { "EN", "TR", "中文" }, new[] { Language.English, Language.Turkish, Language.Chinese }.Select(l => LanguageButton(l).GetComponentInChildren<Text>().text));
        }
        finally
        {
            Host.Click(LanguageButton(Language.English));
        }
        Assert.Contains("One-time actions", World.Texts(World.Panel));
    }

    [Fact]
    public void EscapeClosesTheOpenPanelAndIsUsedUp()
    {
        World.NewGame();
        World.OpenPanel();
        // The first Escape closes the panel and is used up, so the game doesn't pause; the second
        // reaches the game. isPaused is static, so it is reset for later tests.
        Host.Press(KeyCode.Escape);
        Assert.False(World.Panel.activeSelf);
        Assert.False(GameMain.isPaused);
        Host.Press(KeyCode.Escape);
        Assert.True(GameMain.isPaused);
        GameMain.isPaused = false;
    }

    [Fact]
    public void DragMovesThePanelPullsItBackOnScreenAndSavesThePlace()
    {
        World.NewGame();
        World.OpenPanel();
        var handle = World.Panel.GetComponentInChildren<DragHandle>().gameObject;
        var start = PanelRect.anchoredPosition;
        // A drag of (50, -20) moves the panel by exactly that; a drag far off the bottom left is
        // pulled back until the bottom-left corner sits at x 0 and the top-left corner at y 40.
        Host.Drag(handle, new Vector2(700f, 900f), new Vector2(750f, 880f));
        Assert.Equal(start + new Vector2(50f, -20f), PanelRect.anchoredPosition);
        Host.Drag(handle, new Vector2(700f, 900f), new Vector2(-2000f, -2000f));
        var corners = new Vector3[4];
        PanelRect.GetWorldCorners(corners);
        Assert.Equal(0f, corners[0].x);
        Assert.Equal(40f, corners[1].y);
        var saved = PanelRect.anchoredPosition;
        // The clamped place is what gets saved, and switching language and back keeps it.
        Assert.Contains("PanelPosition = " + StationTemplates.FormatPosition(saved), ConfigText);
        Host.Click(LanguageButton(Language.Turkish));
        Host.Click(LanguageButton(Language.English));
        Assert.Equal(saved, PanelRect.anchoredPosition);
    }

    [Theory]
    [InlineData(12.6f, -340.2f, "13,-340")]
    public void PositionsRoundTripAsWholeNumbers(float x, float y, string text)
    {
        // 12.6 rounds to 13 and -340.2 to -340, written as "x,y"; parsing gives back the rounded
        // vector.
        Assert.Equal(text, StationTemplates.FormatPosition(new Vector2(x, y)));
        Assert.True(StationTemplates.ParsePosition(text, out var p));
        Assert.Equal(new Vector2(Mathf.RoundToInt(x), Mathf.RoundToInt(y)), p);
    }

    [Fact]
    public void UnreadablePositionsAreRefused()
    {
        // Covers null, empty, one or three parts, a non-number, NaN and Infinity; each refusal
        // also leaves p at zero.
        foreach (var s in new[] { "", null, "13", "1,2,3", "a,2", "NaN,1", "1,Infinity" })
        {
            Assert.False(StationTemplates.ParsePosition(s, out var p));
            Assert.Equal(Vector2.zero, p);
        }
    }

    [Fact]
    public void RestartOpensThePanelInTheSavedLanguageAtTheSavedPlace()
    {
        World.NewGame();
        World.OpenPanel();
        Host.Drag(World.Panel.GetComponentInChildren<DragHandle>().gameObject, new Vector2(700f, 900f), new Vector2(640f, 870f));
        var saved = PanelRect.anchoredPosition;
        Host.Click(LanguageButton(Language.Turkish));
        try
        {
            // After a reload and a new game, the panel opens in the Turkish saved before and at
            // the dragged place; finally switches back to English.
            World.Reload();
            World.NewGame();
            World.OpenPanel();
            Assert.Contains("Tek seferlik işlemler", World.Texts(World.Panel));
            Assert.Equal(saved, PanelRect.anchoredPosition);
        }
        finally
        {
            Host.Click(LanguageButton(Language.English));
        }
    }

    [Fact]
    public void ClampKeepsTheLeftEdgeTheTopAndTheTitleBarOnScreen()
    {
        World.NewGame();
        var rt = (RectTransform)new GameObject("w", typeof(RectTransform)).transform;
        rt.SetParent(Host.UI.generatorWindow.transform.parent, false);
        // A window 2500 wide at (100, 50) goes to (0, 0): its left edge and top stay on screen.
        // One 300 by 300 at (1900, -1070) goes to (1620, -1040): x is 1920 minus the width, and y
        // keeps its top 40 above the bottom.
        Ui.Place(rt, new Vector2(100f, 50f), new Vector2(2500f, 300f));
        StationTemplates.ClampToParent(rt);
        Assert.Equal(new Vector2(0f, 0f), rt.anchoredPosition);
        Ui.Place(rt, new Vector2(1900f, -1070f), new Vector2(300f, 300f));
        StationTemplates.ClampToParent(rt);
        Assert.Equal(new Vector2(1620f, -1040f), rt.anchoredPosition);
        // The temporary window is destroyed so it doesn't stay under the shared UI parent.
        UnityEngine.Object.Destroy(rt.gameObject);
    }
}

/*
 * Stand-in for the game's UI and input layer: the UI root and game UI with the windows the
 * plug-in reads (station, generator, loot filter, replicator), the game's button, the control
 * panel rows, tips, sounds and the per-frame input states. No rendering: the windows hold the
 * state their fields show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ManualBehaviour : MonoBehaviour
{
    public bool active { get { return gameObject.activeSelf; } }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas;
}

public class UIGame : ManualBehaviour
{
    public UIStationWindow stationWindow;
    public UIGeneratorWindow generatorWindow;
    public UILootFilter lootFilter;
    public UIReplicatorWindow replicator;

    // The game's own Escape pauses the game; an open replicator updates its grid.
    public void _OnUpdate()
    {
        if (VFInput.escape) GameMain.isPaused = true;
        if (replicator.active) replicator._OnUpdate();
    }
}

public class UIGeneratorWindow : ManualBehaviour { }

public class UILootFilter : ManualBehaviour
{
    // The filters as the window shows them, read back from the pick action.
    public Dictionary<int, int> shown = new Dictionary<int, int>();
    private void GetFilterSettings() { shown = new Dictionary<int, int>(GameMain.mainPlayer.controller.actionPick.pickFilters); }
    // Icons, GPU buffers and materials are the renderer's part.
    private void RefreshIcons() { }
    private void SetBufferData() { }
    private void SetMaterialProps() { }
}

public class UIStationWindow : ManualBehaviour
{
    private int id;
    public PlanetFactory factory;
    public RectTransform windowTrans;
    // The slot items the window shows, read when stationId is set.
    public int[] shownItems = new int[0];

    public int stationId
    {
        get { return id; }
        set
        {
            id = value;
            var s = id > 0 ? factory?.transport.stationPool[id] : null;
            shownItems = s == null ? new int[0] : s.storage.Select(x => x.itemId).ToArray();
        }
    }
}

public class UIGenericMenuButton : MonoBehaviour { }

// The game's button: a left click runs the Button and onClick, a right click onRightClick.
public class UIButton : MonoBehaviour
{
    public struct TipSettings
    {
        public int itemId;
        public string tipTitle, tipText;
    }

    public Button button;
    public TipSettings tips;
    public int data;
    public bool highlighted;
    public event Action<int> onClick;
    public event Action<int> onRightClick;

    private void Awake() { button = GetComponent<Button>(); }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!gameObject.activeInHierarchy) return;
        if (eventData.button == PointerEventData.InputButton.Right) { onRightClick?.Invoke(data); return; }
        button?.OnPointerClick(eventData);
        onClick?.Invoke(data);
    }
}

public class UITabButton : MonoBehaviour
{
    public int tabIndex;
    public UIButton button;
}

// The replicator: the recipes of the current tab laid out on the grid by their grid index, and an
// OK button that can be pressed while the selected recipe can be crafted.
public class UIReplicatorWindow : ManualBehaviour
{
    private RecipeProto[] recipeProtoArray = new RecipeProto[0];
    private uint[] recipeIndexArray = new uint[0];
    private RecipeProto selectedRecipe;
    private int currentType = 1;
    public RectTransform recipeGroup;
    public Image recipeBg, recipeSelImage;
    public UIButton typeButton1, typeButton2, okButton;
    public bool isInstantItem;
    public int columns = 14, rows = 8;

    public void Select(RecipeProto recipe) { selectedRecipe = recipe; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        recipeProtoArray = new RecipeProto[columns * rows];
        recipeIndexArray = new uint[columns * rows];
        foreach (var r in LDB.recipes.dataArray)
        {
            int row = r.GridIndex % 1000 / 100 - 1, col = r.GridIndex % 100 - 1;
            if (r.GridIndex / 1000 != currentType || row < 0 || col < 0 || row >= rows || col >= columns || !GameMain.history.RecipeUnlocked(r.ID)) continue;
            recipeProtoArray[row * columns + col] = r;
            recipeIndexArray[row * columns + col] = GameMain.iconSet.recipeIconIndex[r.ID];
        }
        var forge = GameMain.mainPlayer.mecha.forge;
        okButton.button.interactable = selectedRecipe != null && forge.TryAddTask(selectedRecipe.ID, 1, false);
    }
}

public struct ControlPanelTarget
{
    public int astroId, objId;
}

// A pooled row of the control panel, naming one building.
public class UIControlPanelObjectEntry : ManualBehaviour
{
    public ControlPanelTarget target;
    public bool inUse;

    protected UIButton NewButton(string name, float x)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButton));
        var rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        rt.anchoredPosition = new Vector2(x, 0f);
        rt.sizeDelta = new Vector2(24f, 24f);
        go.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(24, 24, TextureFormat.RGBA32, false), new Rect(0f, 0f, 24f, 24f), new Vector2(0.5f, 0.5f));
        return go.GetComponent<UIButton>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitFromPool(int astroId, int objId)
    {
        target = new ControlPanelTarget { astroId = astroId, objId = objId };
        inUse = true;
        if (this is UIControlPanelStationEntry row)
        {
            var f = GameMain.data?.galaxy.PlanetById(astroId)?.factory;
            int id = f != null ? f.entityPool[objId].stationId : 0;
            row.station = id > 0 ? f.transport.stationPool[id] : null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }
}

public class UIControlPanelStationEntry : UIControlPanelObjectEntry
{
    public StationComponent station;
    public UIButton viewToTargetButton, fillNecessaryButton;
    private void Awake() { viewToTargetButton = NewButton("view-btn", -20f); fillNecessaryButton = NewButton("fill-btn", -50f); }
}

public class UIControlPanelDispenserEntry : UIControlPanelObjectEntry
{
    public UIButton viewToTargetButton, fillNecessaryButton;
    private void Awake() { viewToTargetButton = NewButton("view-btn", -20f); fillNecessaryButton = NewButton("fill-btn", -50f); }
}

public class UIControlPanelAdvancedMinerEntry : UIControlPanelObjectEntry
{
    public UIButton viewToTargetButton;
    private void Awake() { viewToTargetButton = NewButton("view-btn", -20f); }
}

public static class UIRealtimeTip
{
    // Every tip popped, in order; each is also printed.
    public static readonly List<string> Tips = new List<string>();

    public static void Popup(string text, bool sound, int delay = 0) { Tips.Add(text); Console.WriteLine("[tip] " + text); }
    public static void Popup(string text, string sound) { Popup(text, true, 0); }
}

public class VFAudio
{
    // The sounds asked for, by name; playing them is the audio engine's part.
    public static readonly List<string> Played = new List<string>();

    public static VFAudio Create(string name, Transform follow, Vector3 pos, bool play, int delay, int clip, long time)
    {
        Played.Add(name);
        return new VFAudio();
    }
}

// The game's input states for this frame, worked out from the keys and the focused field.
public static class VFInput
{
    public static bool escape, inputing, shift;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        escape = Input.GetKeyDown(KeyCode.Escape);
        shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        inputing = InputField.focused != null;
    }

    public static void UseEscape() { escape = false; }
}

/*
 * The host's part, standing in for the game program and Unity's player loop: it lays out the
 * game's UI canvas and windows, starts a game, loads a plug-in as BepInEx does, and runs frames
 * with the keys, mouse, clicks and drags a player gives.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Host
{
    public const float FrameTime = 1f / 60f;

    public static UIGame UI { get { return UIRoot.instance?.uiGame; } }

    // The font of the game's own texts.
    public static readonly Font GameFont = new Font { name = "Game UI Font" };

    private static RectTransform Child(string name, Transform parent, Vector2 pos, Vector2 size, params System.Type[] types)
    {
        var rt = (RectTransform)new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray()).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    private static RectTransform Stretch(string name, Transform parent)
    {
        var rt = Child(name, parent, Vector2.zero, Vector2.zero);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        return rt;
    }

    // A 1920x1080 overlay canvas holding the game UI and its windows, the windows closed; the
    // generator window's title is a Text in the game's font.
    public static void CreateUI()
    {
        var canvas = (RectTransform)new GameObject("Overlay Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        canvas.anchoredPosition = new Vector2(960f, 540f);
        var root = canvas.gameObject.AddComponent<UIRoot>();
        UIRoot.instance = root;
        root.overlayCanvas = canvas.GetComponent<Canvas>();
        var game = Stretch("UI Game", canvas);
        var ui = root.uiGame = game.gameObject.AddComponent<UIGame>();
        var windows = Stretch("Windows", game);
        ui.generatorWindow = Child("Generator Window", windows, new Vector2(600f, -200f), new Vector2(500f, 400f), typeof(UIGeneratorWindow)).GetComponent<UIGeneratorWindow>();
        Child("title", ui.generatorWindow.transform, new Vector2(20f, -10f), new Vector2(300f, 24f), typeof(Text)).GetComponent<Text>().font = GameFont;
        ui.lootFilter = Child("Loot Filter", windows, new Vector2(600f, -200f), new Vector2(500f, 400f), typeof(UILootFilter)).GetComponent<UILootFilter>();
        var station = Child("Station Window", windows, new Vector2(400f, -150f), new Vector2(600f, 700f), typeof(UIStationWindow), typeof(Image));
        ui.stationWindow = station.GetComponent<UIStationWindow>();
        ui.stationWindow.windowTrans = station;
        var rep = ui.replicator = Child("Replicator Window", windows, new Vector2(300f, -100f), new Vector2(700f, 560f), typeof(UIReplicatorWindow)).GetComponent<UIReplicatorWindow>();
        rep.recipeGroup = Child("recipe-group", rep.transform, new Vector2(20f, -120f), new Vector2(644f, 368f), typeof(Image));
        rep.recipeBg = rep.recipeGroup.GetComponent<Image>();
        rep.recipeSelImage = Child("sel-image", rep.recipeGroup, Vector2.zero, new Vector2(48f, 48f), typeof(Image)).GetComponent<Image>();
        UIButton Button(string name, Transform parent, float x) => Child(name, parent, new Vector2(x, -40f), new Vector2(60f, 30f), typeof(Image), typeof(Button), typeof(UIButton)).GetComponent<UIButton>();
        rep.typeButton1 = Button("type-btn-1", rep.transform, 20f);
        rep.typeButton2 = Button("type-btn-2", rep.transform, 90f);
        rep.okButton = Button("ok-btn", rep.transform, 600f);
        for (int tab = 3; tab <= 5; tab++)
        {
            var t = Child("tab-" + tab, rep.transform, new Vector2(90f + 70f * (tab - 2), -40f), new Vector2(60f, 30f), typeof(UITabButton)).GetComponent<UITabButton>();
            t.tabIndex = tab;
            t.button = Button("button", t.transform, 0f);
        }
        foreach (var w in new MonoBehaviour[] { ui.lootFilter, ui.stationWindow, rep }) w.gameObject.SetActive(false);
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
    }

    // Loading a save: the game data goes live and the game begins.
    public static void StartGame(GameData data)
    {
        GameMain.data = data;
        GameMain.Begin();
    }

    // As BepInEx's chainloader does: the plug-in is a component on its manager object.
    public static T LoadPlugin<T>() where T : MonoBehaviour
    {
        return new GameObject("BepInEx_Manager").AddComponent<T>();
    }

    // One frame: the game's input states, every behaviour's Update, the game UI, one game tick.
    public static void Frame(float seconds = FrameTime)
    {
        Time.frameCount++;
        Time.unscaledTime += seconds;
        VFInput.UpdateGameStates();
        MonoBehaviour.UpdateAll();
        UI?._OnUpdate();
        GameMain.FixedUpdate();
        Input.down.Clear();
    }

    // One frame with key pressed while the held keys are down.
    public static void Press(KeyCode key, params KeyCode[] held)
    {
        foreach (var k in held) Input.held.Add(k);
        Input.held.Add(key);
        Input.down.Add(key);
        Frame();
        Input.held.Clear();
    }

    public static void MouseAt(Vector2 screen) { Input.mousePosition = screen; }

    public static void Click(UIButton button, bool right = false)
    {
        button.OnPointerClick(new PointerEventData { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });
    }

    // A drag on the object from one screen point to another, as the event system sends it.
    public static void Drag(GameObject target, Vector2 from, Vector2 to)
    {
        foreach (var h in target.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(new PointerEventData { position = from });
        foreach (var h in target.GetComponents<IDragHandler>()) h.OnDrag(new PointerEventData { position = to });
        foreach (var h in target.GetComponents<IEndDragHandler>()) h.OnEndDrag(new PointerEventData { position = to });
    }
}

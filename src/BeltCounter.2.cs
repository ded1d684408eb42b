using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BasicModPack;

/// <summary>Next to the cursor while building: how many belt pieces you carry and how many the dragged line takes.</summary>
public static class BeltCounter
{
    public static BepInEx.Configuration.ConfigEntry<bool> Enabled;

    private static Text label;

    /// <summary>When the line asks for more than is held, the shortfall is added.</summary>
    public static string Line(string item, int carried, int placing) =>
        placing > 0
            ? Lang.F("{0}: {1} to place, {2} carried", item, placing, carried) + (placing > carried ? Lang.F(" ({0} short)", placing - carried) : "")
            : Lang.F("{0}: {1} carried", item, carried);

    public static void Tick()
    {
        var text = Enabled.Value ? Current() : null;
        // When switched off or not placing an item, the label is hidden.
        if (text == null) { Hide(); return; }

        // Created on first use and reused after that.
        if (label == null) Build();
        label.text = text;

        // If the cursor cannot be mapped into the parent's space, the label keeps its last place.
        // Otherwise it sits 24 units right of and below the cursor.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)label.transform.parent, Input.mousePosition, UIRoot.instance.overlayCanvas.worldCamera, out var p))
            label.rectTransform.localPosition = p + new Vector2(24f, -24f);
        label.gameObject.SetActive(true);
    }

    /// <summary>Called when building stops; the label is hidden rather than destroyed so it is rebuilt only once.</summary>
    public static void Hide()
    {
        if (label != null) label.gameObject.SetActive(false);
    }

    private static string Current()
    {
        var player = GameMain.mainPlayer;
        // Any command mode other than 1 hides the counter.
        if (player?.controller?.actionBuild is not PlayerAction_Build build || player.controller.cmd.mode != 1 || player.package == null) return null;
        var proto = LDB.items.Select(player.controller.cmd.refId);
        if (proto == null) return null;

        // The stack held in hand counts as carried.
        var carried = player.package.GetItemCount(proto.ID) + (player.inhandItemId == proto.ID ? player.inhandItemCount : 0);
        var placing = 0;
        if (build.activeTool is BuildTool_Path path && path.buildPreviews != null)
            foreach (var preview in path.buildPreviews)
                if (preview.item == proto && preview.coverObjId == 0) placing++;
        return Line(proto.name, carried, placing);
    }

    private static void Build()
    {
        var parent = UIRoot.instance.uiGame.generatorWindow.transform.parent;
        label = Ui.NewText(Ui.ValueTpl, parent, Vector2.zero, new Vector2(320f, 22f), TextAnchor.UpperLeft, "");
        label.name = "bug-build-counter";
        label.transform.SetAsLastSibling(); // above every window, so the counter is not hidden behind it
        label.color = Ui.Ink;
        label.fontSize = 14;
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        // An outline keeps the text readable over anything.
        label.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.85f);
    }
}

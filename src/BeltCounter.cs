/*
 * Each frame, Tick asks Current for a line of text, builds the cursor label on first use and moves
 * it beside the mouse, or hides it when there is nothing to show. Current counts the path previews
 * that would place the command's item where nothing stands yet. It pairs that count with the
 * inventory plus the held stack, and Line formats the pair.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BasicModPack
{
    /// <summary>While placing a line: items to place, not counting spots already covered, against what's carried, next to the cursor.</summary>
    public static class BeltCounter
    {
        /// <summary>When on, show counts while an item is aligned.</summary>
        public static ConfigEntry<bool> Enabled;
        static Text label;

        /// <summary>
        /// Example: item Belt, 20 carried, 30 placing gives "Belt: 30 to place, 20 carried (10
        /// short)". With nothing placing, only the carried part shows.
        /// </summary>
        public static string Line(string item, int carried, int placing)
        {
            if (placing <= 0) return Lang.F("{0}: {1} carried", item, carried);
            return Lang.F("{0}: {1} to place, {2} carried", item, placing, carried) + (placing > carried ? Lang.F(" ({0} short)", placing - carried) : "");
        }

        /// <summary>Show the count next to the cursor while building; hide it otherwise.</summary>
        public static void Tick()
        {
            var text = Enabled.Value ? Current() : null;
            if (text == null) { Hide(); return; }
            if (label == null) Build();
            label.text = text;
            // The mouse is converted from screen space into the parent's local space through the
            // overlay camera, then offset 24 right and 24 down. If the conversion fails, the label
            // keeps its last spot.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(label.transform.parent as RectTransform, Input.mousePosition, UIRoot.instance.overlayCanvas.worldCamera, out var point))
                label.rectTransform.localPosition = (Vector3)(point + new Vector2(24, -24));
            label.gameObject.SetActive(true);
        }

        public static void Hide()
        {
            if (label != null) label.gameObject.SetActive(false);
        }

        /// <summary>What to say: the item being placed, what's carried, down the line. Null when not building.</summary>
        static string Current()
        {
            var player = GameMain.mainPlayer;
            var build = player?.controller?.actionBuild;
            // Only command mode 1 counts; every other mode returns null and hides the label.
            if (build == null || player.controller.cmd.mode != 1 || player.package == null) return null;
            var proto = LDB.items.Select(player.controller.cmd.refId);
            if (proto == null) return null;
            // The stack held in hand counts as carried when it is the same item.
            var carried = player.package.GetItemCount(proto.ID) + (player.inhandItemId == proto.ID ? player.inhandItemCount : 0);
            var placing = 0;
            if (build.activeTool is BuildTool_Path path && path.buildPreviews != null)
                foreach (var preview in path.buildPreviews)
                    if (preview.item == proto && preview.coverObjId == 0) placing++;
            return Line(proto.name, carried, placing);
        }

        static void Build()
        {
            var host = UIRoot.instance.uiGame.generatorWindow.transform.parent;
            label = Ui.NewText(Ui.ValueTpl, host, Vector2.zero, new Vector2(320, 22), TextAnchor.UpperLeft, "");
            label.name = "bug-build-counter";
            // The last sibling is drawn after the others, so the label sits on top.
            label.transform.SetAsLastSibling();
            label.color = Ui.Ink;
            label.fontSize = 14;
            // Overflow lets longer lines run past the 320-wide box instead of wrapping.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.85f);
        }
    }
}

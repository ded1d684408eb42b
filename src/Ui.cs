/*
 * Builds the pack's windows out of Unity UI objects: a window with its title bar and buttons on the
 * game's UI canvas, and the cards, buttons, texts, input fields and scroll areas placed in it.
 * Every element is placed by its top-left corner, y negative downward, with its size in sizeDelta.
 * The text templates are made once, with the font of the game's own texts, and only lend their style.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BasicModPack
{
    public static class Ui
    {
        /// <summary>
        /// Shared palette: Well backs the input fields and the title-bar buttons, Soft backs the
        /// text buttons, Ink tints the texts and icons, Accent the window caption, and Panel the
        /// window background.
        /// </summary>
        public static readonly Color Well = new Color(1f, 1f, 1f, 0.06f);
        public static readonly Color Soft = new Color(1f, 1f, 1f, 0.3f);
        public static readonly Color Ink = new Color(0.88f, 0.93f, 1f, 1f);
        public static readonly Color Accent = new Color(1f, 0.72f, 0.3f, 1f);
        private static readonly Color Panel = new Color(0.09f, 0.12f, 0.16f, 0.96f);

        /// <summary>
        /// Built on first use by the two properties below and kept for later calls. The test
        /// compares with Unity's null, so a template whose object was destroyed counts as null and
        /// is built again.
        /// </summary>
        private static Text valueTpl;
        private static Text labelTpl;

        // Titles and values.
        public static Text ValueTpl
        {
            get { return valueTpl != null ? valueTpl : (valueTpl = Template("value-tpl", 14, Ink)); }
        }

        // Descriptions and hints.
        public static Text LabelTpl
        {
            get { return labelTpl != null ? labelTpl : (labelTpl = Template("label-tpl", 12, new Color(0.7f, 0.76f, 0.84f, 1f))); }
        }

        /// <summary>
        /// The template's object is inactive, so it is never drawn; its Text only holds the font,
        /// size and color that NewText copies. Its first use needs the game's UI to exist already.
        /// </summary>
        private static Text Template(string name, int size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            var t = go.AddComponent<Text>();
            // The true argument also searches inactive children. The generator window must hold at
            // least one Text, or this call yields null and reading its font throws.
            t.font = UIRoot.instance.uiGame.generatorWindow.GetComponentInChildren<Text>(true).font;
            t.fontSize = size;
            t.color = color;
            return t;
        }

        /// <summary>
        /// With the anchors and pivot all at the top-left, pos is the offset of the element's
        /// top-left corner from its parent's top-left corner. For example, (16, -8) puts the
        /// element 16 right of and 8 below that corner.
        /// </summary>
        public static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // The false argument makes the new rect keep its local values instead of world ones,
            // so the placement made next counts from the parent.
            rt.SetParent(parent, false);
            Place(rt, pos, size);
            return rt;
        }

        // A window beside the game's own windows, its height left to the caller. The title bar
        // holds panel-bg/btn-box with menu-wnd-btn and close-wnd-btn; the close X calls onClose.
        public static GameObject Window(string title, float width, Action onClose, bool dragHandle)
        {
            var parent = (RectTransform)UIRoot.instance.uiGame.generatorWindow.transform.parent;
            // The window is centred across its parent and sits 120 down. For example, a parent
            // 1000 wide and a window 400 wide give x = (1000 - 400) / 2 = 300. A window wider than
            // its parent is pinned at x = 0. The height of 400 is only a starting value.
            var root = NewRect("bug-window", parent, new Vector2(Mathf.Max(0f, (parent.rect.width - width) / 2f), -120f), new Vector2(width, 400f));
            // The background is set to zero size first and then stretched to anchors 0..1. With
            // sizeDelta at zero it then covers the root exactly, whatever height the caller gives
            // the window later.
            var bg = NewRect("panel-bg", root, Vector2.zero, Vector2.zero);
            bg.anchorMin = Vector2.zero;
            bg.anchorMax = Vector2.one;
            bg.gameObject.AddComponent<Image>().color = Panel;
            // The caption is 120 narrower than the window, which leaves room for the button box on
            // the right. For example, a window 400 wide gives a caption 280 wide.
            var caption = NewText(ValueTpl, root, new Vector2(16f, -8f), new Vector2(width - 120f, 24f), TextAnchor.MiddleLeft, title);
            caption.color = Accent;
            caption.fontSize = 16;
            if (dragHandle)
            {
                var strip = Card(root, Vector2.zero, new Vector2(width - 70f, 40f), Color.clear);
                // Card turns raycasts off, so they are turned back on here. Without them the
                // transparent strip could not receive the drags for DragHandle. The strip stops 70
                // short of the right edge, which keeps it clear of the button box.
                strip.raycastTarget = true;
                strip.gameObject.AddComponent<DragHandle>();
            }

            // The box is anchored at the window's top-right corner, the close X rightmost.
            var box = NewRect("btn-box", bg, new Vector2(-70f, -8f), new Vector2(62f, 24f));
            // Place set the position while the anchors were top-left. Once the anchors move to the
            // top-right, the same (-70, -8) counts from that corner, while the pivot stays
            // top-left. So the box starts 70 in from the right and is 62 wide, leaving 8 at the
            // right. The menu button spans 0 to 24 in it and the close X spans 38 to 62.
            box.anchorMin = box.anchorMax = new Vector2(1f, 1f);
            var menu = WindowButton("menu-wnd-btn", box, 0f, "mbicon");
            menu.gameObject.AddComponent<UIGenericMenuButton>();
            var close = WindowButton("close-wnd-btn", box, 38f, "x-icon");
            // The listener is wrapped in a delegate, so a null onClose is allowed and makes the
            // close X do nothing.
            close.button.onClick.AddListener(delegate { onClose?.Invoke(); });
            return root.gameObject;
        }

        /// <summary>
        /// Each title-bar button is a 24 x 24 square with a Well background. The icon is inset 5 on
        /// each side (5 + 14 + 5 = 24). The icon object takes its name from the icon string. The
        /// UIButton is added after Button, on the same object.
        /// </summary>
        private static UIButton WindowButton(string name, Transform box, float x, string icon)
        {
            var rt = NewRect(name, box, new Vector2(x, 0f), new Vector2(24f, 24f));
            var image = rt.gameObject.AddComponent<Image>();
            image.color = Well;
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var mark = NewRect(icon, rt, new Vector2(5f, -5f), new Vector2(14f, 14f)).gameObject.AddComponent<Image>();
            mark.sprite = Sprite.Create(new Texture2D(14, 14, TextureFormat.RGBA32, false), new Rect(0f, 0f, 14f, 14f), new Vector2(0.5f, 0.5f));
            mark.color = Ink;
            // With raycasts off, a click on the icon falls through to the button's own image.
            mark.raycastTarget = false;
            return rt.gameObject.AddComponent<UIButton>();
        }

        // True shows only the close X in the title bar.
        public static void OneButton(RectTransform buttonBox, bool one)
        {
            // Only the menu button is hidden. The close X keeps its place at x = 38, so the box is
            // not re-laid.
            buttonBox.Find("menu-wnd-btn").gameObject.SetActive(!one);
        }

        public static Image Card(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            var image = NewRect("card", parent, pos, size).gameObject.AddComponent<Image>();
            image.color = color;
            // Cards do not take clicks by default, so they never cover the buttons or fields
            // behind them.
            image.raycastTarget = false;
            return image;
        }

        public static UIButton NewButton(Transform parent, Vector2 pos, Vector2 size, string label, UnityAction onClick)
        {
            var rt = NewRect("button", parent, pos, size);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = Soft;
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);
            // The label fills the whole button and is centred. It takes no raycasts, so clicks on
            // it reach the Button.
            var text = NewText(ValueTpl, rt, Vector2.zero, size, TextAnchor.MiddleCenter, label);
            text.color = Ink;
            return rt.gameObject.AddComponent<UIButton>();
        }

        /// <summary>
        /// Only the font, size, color and horizontal overflow come from the template; the alignment
        /// comes from anchor. The new Text is a separate component, so changing it later, as Window
        /// does with the caption, leaves the template as it was.
        /// </summary>
        public static Text NewText(Text template, Transform parent, Vector2 pos, Vector2 size, TextAnchor anchor, string text)
        {
            var t = NewRect("text", parent, pos, size).gameObject.AddComponent<Text>();
            t.font = template.font;
            t.fontSize = template.fontSize;
            t.color = template.color;
            t.horizontalOverflow = template.horizontalOverflow;
            t.alignment = anchor;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        public static InputField NewInput(Transform parent, Vector2 pos, Vector2 size, int characterLimit)
        {
            var rt = NewRect("input", parent, pos, size);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = Well;
            var input = rt.gameObject.AddComponent<InputField>();
            input.targetGraphic = image;
            // The text is inset 6 on the left and right, so it is 12 narrower than the field.
            input.textComponent = NewText(ValueTpl, rt, new Vector2(6f, 0f), new Vector2(size.x - 12f, size.y), TextAnchor.MiddleLeft, "");
            // In Unity a limit of 0 means no limit.
            input.characterLimit = characterLimit;
            return input;
        }

        // A clipped area whose content spans its width, its top at the area's top.
        public static ScrollRect ScrollArea(Transform parent, Vector2 pos, float width, float height)
        {
            var rt = NewRect("scroll", parent, pos, new Vector2(width, height));
            // The clear image gives the area a raycast target, so dragging or scrolling anywhere
            // inside it reaches the ScrollRect. RectMask2D then clips the content to the area's
            // rect.
            rt.gameObject.AddComponent<Image>().color = Color.clear;
            rt.gameObject.AddComponent<RectMask2D>();
            var content = NewRect("content", rt, Vector2.zero, Vector2.zero);
            // The anchors become (0, 1) to (1, 1): the content stretches across the width and
            // keeps its top at the area's top. Its height stays at 0 until the caller sets
            // sizeDelta.y. Clamped movement then scrolls only as far as that height exceeds the
            // area.
            content.anchorMax = Vector2.one;
            var scroll = rt.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = rt;
            scroll.content = content;
            return scroll;
        }

        public static void SizeScrollArea(ScrollRect area, float height)
        {
            var rt = (RectTransform)area.transform;
            // Only the visible height changes; the width and the content are left as they were.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
        }

        // The height the text needs when wrapped at width.
        public static float TextHeight(Text text, float width)
        {
            var rt = text.rectTransform;
            var size = rt.sizeDelta;
            // Text.preferredHeight is computed for the rect's current width, so the width is
            // swapped in for the measurement and the old size restored afterwards. The width only
            // matters while the text wraps, which is the Text default the templates keep.
            rt.sizeDelta = new Vector2(width, size.y);
            var height = text.preferredHeight;
            rt.sizeDelta = size;
            return height;
        }
    }
}

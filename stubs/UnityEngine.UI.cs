/*
 * Stand-in for Unity's UI (UnityEngine.UI, .Events, .EventSystems): graphics, texts whose
 * preferred size is worked out from the text and font size, buttons, input fields and scroll
 * rects. Clicks, end of editing and drags are dispatched the way Unity's event system calls them
 * (OnPointerClick, DeactivateInputField, the drag handlers); the host or a test sends them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public Vector2 position;
        public Camera pressEventCamera;
        public InputButton button;
    }

    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        // Over UI when a shown graphic that takes raycasts lies under the mouse.
        public bool IsPointerOverGameObject()
        {
            Vector2 mouse = Input.mousePosition;
            return MonoBehaviour.live.OfType<UI.Graphic>().Any(g => !g.destroyed && g.raycastTarget && g.enabled
                && g.gameObject.activeInHierarchy && g.rectTransform.rect.Contains(g.rectTransform.InverseTransformPoint(mouse)));
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Graphic : UIBehaviour
    {
        private static readonly Material defaultMaterial = new Material { name = "Default UI Material" };
        private Material mat;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material { get { return mat ?? defaultMaterial; } set { mat = value; } }
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    // Preferred sizes as a monospaced font would give them: each character half the font size
    // wide, each line 1.2 font sizes high; wrapped text breaks between words at the rect's width.
    // As in Unity, a Text draws only with a font; one added by AddComponent has none.
    public class Text : MaskableGraphic
    {
        public Font font;
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;

        private float CharWidth { get { return fontSize * 0.5f; } }

        private List<string> Lines()
        {
            var lines = new List<string>();
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                if (horizontalOverflow != HorizontalWrapMode.Wrap) { lines.Add(paragraph); continue; }
                int perLine = Math.Max(1, (int)(rectTransform.rect.width / CharWidth));
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    if (next.Length > perLine && line.Length > 0) { lines.Add(line); line = word; }
                    else line = next;
                }
                lines.Add(line);
            }
            return lines;
        }

        public float preferredWidth { get { return (text ?? "").Split('\n').Max(l => l.Length) * CharWidth; } }
        public float preferredHeight { get { return Lines().Count * fontSize * 1.2f; } }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public class SubmitEvent : UnityEvent<string> { }
        private string value = "";
        public ContentType contentType;
        public int characterLimit;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public Text textComponent;

        // As in Unity, the field shows its text only through a text component with a font.
        public string text
        {
            get { return value; }
            set
            {
                this.value = characterLimit > 0 && value != null && value.Length > characterLimit ? value.Substring(0, characterLimit) : value ?? "";
                if (textComponent != null && textComponent.font != null) textComponent.text = this.value;
            }
        }

        // The field being typed in, if any.
        public static InputField focused { get; private set; }

        // As in Unity, a field without a text component with a font can't be typed into.
        public void ActivateInputField()
        {
            if (textComponent != null && textComponent.font != null) focused = this;
        }

        // Leaving the field being typed in ends the edit, which reports the text to onEndEdit.
        public void DeactivateInputField()
        {
            if (focused != this) return;
            focused = null;
            onEndEdit.Invoke(text);
        }
    }

    public class RectMask2D : UIBehaviour { }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    // The content moves up inside the viewport; 1 is the top of the content, 0 its bottom.
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;

        private float Range { get { return Math.Max(0f, content.rect.height - (viewport ?? (RectTransform)transform).rect.height); } }

        public float verticalNormalizedPosition
        {
            get { return Range <= 0f ? 1f : 1f - content.anchoredPosition.y / Range; }
            set { content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Range); }
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
    }

    public class Outline : Shadow { }
}

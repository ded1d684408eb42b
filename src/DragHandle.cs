using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BasicModPack
{
    /// <summary>
    /// Dragging one of the small sibling windows by its title band: the whole window, keeping its own size.
    /// Dropped straight back at the edge that would cut it off, and told about
    /// the change so it can store the new position (only then, not every frame of a drag).
    /// </summary>
    public class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform window;
        private RectTransform parent;
        private Vector2 startPointer;
        private Vector2 startPosition;

        private bool Local(PointerEventData e, out Vector2 p)
            => RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, e.pressEventCamera, out p);

        public void OnBeginDrag(PointerEventData e)
        {
            // The handle sits directly on the window it moves.
            window = (RectTransform) transform.parent;
            parent = (RectTransform) window.parent;
            startPosition = window.anchoredPosition;
            // If the pointer cannot be mapped, the whole drag is ignored, its end included.
            if (!Local(e, out startPointer))
            {
                window = null;
            }
        }

        public void OnDrag(PointerEventData e)
        {
            if (window != null && Local(e, out Vector2 now))
            {
                // Measured from the start of the drag rather than step by step, so the window does
                // not drift.
                window.anchoredPosition = startPosition + now - startPointer;
            }
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (window == null)
            {
                return;
            }
            // Pulled back inside the parent. The right edge is checked after the left, and the
            // bottom after the top, so a window too big to fit keeps its right edge and a 40-unit
            // title band visible.
            Rect r = parent.rect;
            var c = new Vector3[4];
            window.GetWorldCorners(c);
            Vector2 lo = parent.InverseTransformPoint(c[1]);   // top left corner
            Vector2 fix = Vector2.zero;
            if (lo.x < r.xMin)
            {
                fix.x = r.xMin - lo.x;
            }
            if (lo.x + window.rect.width > r.xMax)
            {
                fix.x = r.xMax - lo.x - window.rect.width;
            }
            if (lo.y > r.yMax)
            {
                fix.y = r.yMax - lo.y;
            }
            if (lo.y - 40f < r.yMin)
            {
                fix.y = r.yMin - lo.y + 40f;
            }
            window.anchoredPosition += fix;
            // Called after the correction, so the stored position is the corrected one.
            Moved?.Invoke();
        }

        public Action Moved;
    }

    /// <summary>
    /// A scroll list usable inside an overlaid window: wheel only, and no mouse drag (a press on a row
    /// must not start a scroll).
    /// </summary>
    public class WheelScroll : UnityEngine.UI.ScrollRect
    {
        /// <summary>
        /// Empty, so a press on a row never starts a scroll and only the wheel scrolls.
        /// </summary>
        public override void OnBeginDrag(PointerEventData e) { }
        public override void OnDrag(PointerEventData e) { }
        public override void OnEndDrag(PointerEventData e) { }
    }
}

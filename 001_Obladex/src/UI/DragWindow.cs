/*
 * Lets a UI panel be dragged around the screen. On drag start it records the gap between the
 * panel's anchored position and the pointer, both in the parent's local space. On each later drag
 * event it places the panel at the pointer plus that gap, so the panel never jumps to put its
 * anchor under the pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Obladex.UI
{
    /// <summary>
    /// Moves the panel it sits on along with the pointer while the panel is dragged.
    /// </summary>
    public sealed class DragWindow : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private RectTransform _rt;
        private Vector2 _offset;

        private void Awake()
        {
            _rt = (RectTransform)transform;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)_rt.parent, e.position, e.pressEventCamera, out local);
            // For example, a panel at (100, 50) pressed at (120, 60) gets an offset of (-20, -10),
            // so the grab point stays under the pointer.
            _offset = _rt.anchoredPosition - local;
        }

        public void OnDrag(PointerEventData e)
        {
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)_rt.parent, e.position, e.pressEventCamera, out local))
            {
                _rt.anchoredPosition = local + _offset;
            }
        }
    }
}

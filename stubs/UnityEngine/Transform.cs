/*
 * Stand-in for the Unity engine (a host program, not rebuilt): the transform hierarchy, with only
 * the members the project calls. Parents and children are kept in order; RectTransform stores its
 * layout fields and works out its rect from its size.
 */
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal List<Transform> Children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in at.Children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(System.Math.Max(0, System.Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        internal void ResetHierarchy() { _parent = null; Children = new List<Transform>(); }

        internal override Component Copy()
        {
            var t = (Transform)base.Copy();
            t.ResetHierarchy();
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Lower-left corner relative to the lower-left anchor, as the engine keeps it.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        /// <summary>The size with the parent's size spread over the anchors.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = new Vector2(parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A screen point in the rectangle's local space; screen and local units are the same here.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var origin = Vector2.zero;
            for (Transform t = rect; t is RectTransform r; t = t.parent) origin += r.anchoredPosition;
            localPoint = screenPoint - origin;
            return rect != null;
        }
    }
}

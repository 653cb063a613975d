// Stand-in for UnityEngine's Transform/RectTransform (no scale, no canvas): the tree and the UI rectangle numbers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Transform parent => parentT;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            for (var t = p; t != null; t = t.parentT) if (t == this) return;
            var world = position;
            Engine.Reactivate(gameObject, () =>
            {
                parentT?.children.Remove(this);
                parentT = p;
                p?.children.Add(this);
            });
            // Only the world position is kept when worldPositionStays is true; Unity keeps the
            // world rotation and scale as well.
            if (worldPositionStays) position = world;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This enumerates a copy, so reparenting or destroying children inside a foreach does not
        /// change what is visited; Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>A direct child by name, or a descendant by a "a/b" path; inactive children count.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// A root always gives 0 here; Unity gives the root's place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Here a root keeps its place and nothing changes; Unity reorders it among the scene's
            // root objects.
            if (parentT == null) return;
            var list = parentT.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        // The position relative to the parent's origin (a RectTransform's comes from its anchors).
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Vector3 position
        {
            get => parentT == null ? LocalPos : parentT.TransformPoint(LocalPos);
            set => LocalPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? m_LocalRotation : parentT.rotation * m_LocalRotation;
            set => m_LocalRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        /// <summary>Stored only; the stand-in has no scaling.</summary>
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    /// <summary>
    /// The UI rectangle as Unity computes it, without scale or rotation: the size is the parent's size times
    /// (anchorMax - anchorMin) plus sizeDelta; the pivot sits at anchoredPosition from the point of the anchor
    /// rectangle at the pivot's ratio. A root (or a child of a plain Transform) has a zero-size parent rectangle.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private float m_Z;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                var d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                var d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        private Rect ParentRect => parentT is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var parentSize = ParentRect.size;
                var size = Vector2.Scale(parentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var d = m_SizeDelta;
            d[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = d;
        }

        internal override Vector3 LocalPos
        {
            get { var p = AnchorReference() + m_AnchoredPosition; return new Vector3(p.x, p.y, m_Z); }
            set { m_AnchoredPosition = (Vector2)value - AnchorReference(); m_Z = value.z; }
        }

        private Vector2 AnchorReference()
        {
            var r = ParentRect;
            return new Vector2(
                r.xMin + r.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                r.yMin + r.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world (= screen) space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            // The array must already hold four entries or this throws. Unity instead logs an error
            // and returns when the array is null or shorter than four.
            corners[0] = TransformPoint(new Vector2(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector2(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector2(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector2(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            if (!rect) return false;
            var local = rect.InverseTransformPoint(screenPoint);
            return rect.rect.Contains(local);
        }
    }
}

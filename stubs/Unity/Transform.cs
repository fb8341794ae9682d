// Stand-in for the Unity engine: Transform and RectTransform. A root Canvas spans the screen
// (1920 x 1080, origin bottom left); world units are screen pixels.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            Attach(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            go.Sync();
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        internal void Detach()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }
        internal void Attach(Transform p)
        {
            m_parent = p;
            p?.m_children.Add(this);
        }

        // Swaps this Transform for a RectTransform in place.
        internal void ToRect()
        {
            var rt = new RectTransform { go = go, m_localRotation = m_localRotation, m_localScale = m_localScale };
            rt.localPosition = m_localPosition;
            rt.m_parent = m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = rt;
            rt.m_children.AddRange(m_children);
            foreach (Transform c in m_children) c.m_parent = rt;
            go.comps[0] = rt;
            destroyed = true;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform hit = null;
                foreach (Transform c in t.m_children) if (c.go.m_name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        /// <summary>
        /// A root reports 0 here, whereas Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // A root is left where it is in this stub; Unity reorders it among the scene's root
            // objects.
            if (m_parent == null) return;
            List<Transform> l = m_parent.m_children;
            l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

        internal virtual bool CanvasRoot => false;
        static Vector3 ScreenCenter => new Vector3(Screen.width / 2f, Screen.height / 2f, 0);

        public Vector3 position
        {
            get => CanvasRoot ? ScreenCenter : m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set { if (!CanvasRoot) localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get => CanvasRoot ? Quaternion.identity : m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set { if (!CanvasRoot) m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }
        public Vector3 lossyScale =>
            CanvasRoot ? Vector3.one : m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public Vector3 TransformPoint(Vector3 p)
        {
            if (CanvasRoot) return ScreenCenter + p;
            Vector3 l = localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent != null ? m_parent.TransformPoint(l) : l;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (CanvasRoot) return p - ScreenCenter;
            Vector3 q = m_parent != null ? m_parent.InverseTransformPoint(p) : p;
            q = Quaternion.Inverse(m_localRotation) * (q - localPosition);
            return new Vector3(Div(q.x, m_localScale.x), Div(q.y, m_localScale.y), Div(q.z, m_localScale.z));
        }
    }

    public sealed class RectTransform : Transform
    {

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100, 100), m_Pivot = new Vector2(0.5f, 0.5f);
        float m_Z;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => CanvasRoot ? Screen.size : m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        Rect ParentRect => m_parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size = CanvasRoot ? Screen.size : Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        // Where the pivot sits in the parent's space when anchoredPosition is zero.
        Vector2 AnchorRef
        {
            get
            {
                Rect pr = ParentRect;
                return pr.min + Vector2.Scale(pr.size, m_AnchorMin + Vector2.Scale(m_Pivot, m_AnchorMax - m_AnchorMin));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorRef + m_AnchoredPosition; return new Vector3(p.x, p.y, m_Z); }
            set { m_AnchoredPosition = (Vector2)value - AnchorRef; m_Z = value.z; }
        }

        internal override bool CanvasRoot => go != null && go.GetComponent<Canvas>() is Canvas c && c.isRootCanvas;

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

    }
}

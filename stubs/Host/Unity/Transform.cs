/*
 * Stand-in for Unity's Transform and RectTransform: a parent chain of local position, rotation
 * and scale, with world values, point conversion, SetParent (activating what comes
 * under an active parent), Find("a/b") and the RectTransform layout fields as plain data.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [System.NonSerialized] internal Transform m_parent;
        [System.NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_lp;
        internal Quaternion m_lr = Quaternion.identity;
        internal Vector3 m_ls = Vector3.one;

        public Vector3 localPosition { get => m_lp; set => m_lp = value; }
        public Vector3 localScale { get => m_ls; set => m_ls = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_lp : m_parent.TransformPoint(m_lp);
            set => m_lp = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_lr : m_parent.rotation * m_lr;
            set => m_lr = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent is null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = m_lp + m_lr * Vector3.Scale(m_ls, p);
            return m_parent is null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = m_parent is null ? p : m_parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_lr) * (local - m_lp), m_ls);
        }
        internal static Vector3 Div(Vector3 a, Vector3 s) =>
            new Vector3(s.x != 0f ? a.x / s.x : 0f, s.y != 0f ? a.y / s.y : 0f, s.z != 0f ? a.z / s.z : 0f);

        // World axis-aligned box around a box given in this transform's local space.
        internal Bounds ToWorld(Bounds local)
        {
            var e = Vector3.Scale(local.extents, lossyScale);
            var r = rotation;
            Vector3 ax = r * new Vector3(e.x, 0f, 0f), ay = r * new Vector3(0f, e.y, 0f), az = r * new Vector3(0f, 0f, e.z);
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(TransformPoint(local.center), ext * 2f);
        }

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.IsChildOf(this)) return;   // Unity refuses cycles
            bool was = u_go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                m_ls = p is null ? ws : Div(ws, p.lossyScale);
            }
            if (!was && u_go.activeInHierarchy) HostLoop.Wake(u_go);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t.m_parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        // A path of child names, e.g. "a/b"; inactive children are found too.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_children)
                    if (c.u_go.u_name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Only Horizontal exists here, with Unity's value 0, so SetSizeWithCurrentAnchors can only
        /// set the width; Unity's RectTransform.Axis also has Vertical, which would index the y
        /// components.
        /// </summary>
        public enum Axis { Horizontal }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                var d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                var d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += Vector2.Scale(d, m_pivot);
            }
        }

        private Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                var s = Vector2.Scale(ParentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * s.x, -m_pivot.y * s.y, s.x, s.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var d = m_sizeDelta;
            d[i] = size - ParentSize[i] * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = d;
        }
    }
}

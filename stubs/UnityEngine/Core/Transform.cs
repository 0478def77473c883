// Stand-in for UnityEngine.Transform (working): hierarchy, local/world position, rotation, scale; RectTransform (plain); Space.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => (object)m_Parent == null ? m_LocalRotation : Mul(m_Parent.rotation, m_LocalRotation);
            set => m_LocalRotation = (object)m_Parent == null ? value : Mul(Inverse(m_Parent.rotation), value);
        }
        public Vector3 lossyScale => (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 right
        {
            get => Rotate(rotation, new Vector3(1f, 0f, 0f));
            set
            {
                // The shortest rotation taking the x axis onto the value.
                float len = (float)Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z);
                if (len == 0f) return;
                float x = value.x / len, y = value.y / len, z = value.z / len;
                if (x < -0.999999f) { rotation = new Quaternion(0f, 0f, 1f, 0f); return; }
                float n = (float)Math.Sqrt(z * z + y * y + (1f + x) * (1f + x));
                rotation = new Quaternion(0f, -z / n, y / n, (1f + x) / n);
            }
        }
        public Vector3 up => Rotate(rotation, new Vector3(0f, 1f, 0f));
        public Vector3 forward => Rotate(rotation, new Vector3(0f, 0f, 1f));

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = Rotate(m_LocalRotation, Vector3.Scale(m_LocalScale, point)) + m_LocalPosition;
            return (object)m_Parent == null ? p : m_Parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = (object)m_Parent == null ? point : m_Parent.InverseTransformPoint(point);
            return Divide(Rotate(Inverse(m_LocalRotation), p - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformDirection(Vector3 direction) => Rotate(rotation, direction);

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        internal Transform Root { get { var t = this; while ((object)t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in t.m_Children)
                    if (child.m_GameObject.m_Name == part) { next = child; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var t = p; (object)t != null; t = t.m_Parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("Cannot make a transform a child of itself."); return; }
            var before = EngineLoop.ActiveSet(m_GameObject);
            SetParentCore(p, worldPositionStays);
            EngineLoop.ApplyActivation(m_GameObject, before);
        }

        internal void SetParentCore(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.m_Destroyed) p = null;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if ((object)m_Parent != null)
            {
                m_GameObject.m_SceneHandle = Root.m_GameObject.m_SceneHandle;
                EngineLoop.RemoveRef(m_Parent.m_Children, this);
            }
            m_Parent = p;
            if ((object)p != null) p.m_Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            m_LocalScale = (object)p == null ? scale : Divide(scale, p.lossyScale);
        }

        // Replaces this transform by another one (Transform -> RectTransform) in place.
        internal void MoveTo(Transform other)
        {
            other.m_GameObject = m_GameObject;
            other.m_LocalPosition = m_LocalPosition; other.m_LocalRotation = m_LocalRotation; other.m_LocalScale = m_LocalScale;
            other.m_Parent = m_Parent;
            if ((object)m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.FindIndex(x => ReferenceEquals(x, this))] = other;
            foreach (var child in m_Children) { child.m_Parent = other; other.m_Children.Add(child); }
            m_Children.Clear();
            m_Parent = null;
        }

        static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : q;
        }
        static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            if (q.x == 0f && q.y == 0f && q.z == 0f) return v;
            float tx = 2f * (q.y * v.z - q.z * v.y), ty = 2f * (q.z * v.x - q.x * v.z), tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + (q.y * tz - q.z * ty),
                               v.y + q.w * ty + (q.z * tx - q.x * tz),
                               v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
        static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }

    public sealed class RectTransform : Transform
    {
        static readonly Vector2 s_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Rect rect => new Rect(-s_Pivot.x * sizeDelta.x, -s_Pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * s_Pivot.x, anchoredPosition.y - sizeDelta.y * s_Pivot.y);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta = sizeDelta - change;
                anchoredPosition = anchoredPosition + new Vector2(change.x * (1f - s_Pivot.x), change.y * (1f - s_Pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - s_Pivot.x), anchoredPosition.y + sizeDelta.y * (1f - s_Pivot.y));
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta = sizeDelta + change;
                anchoredPosition = anchoredPosition + new Vector2(change.x * s_Pivot.x, change.y * s_Pivot.y);
            }
        }
    }
}

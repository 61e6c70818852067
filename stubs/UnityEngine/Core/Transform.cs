// Stand-in for UnityEngine.Transform and Matrix4x4 (Unity engine): the parent/child hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Local values are stored and world values are recomputed on every read by walking the parent
    /// chain, with no cached matrix, and the stub carries only part of Unity's Transform and
    /// Matrix4x4 members.
    /// </summary>
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = new Quaternion(0, 0, 0, 1);
        Vector3 m_LocalScale = new Vector3(1, 1, 1);

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : Mul(m_Parent.rotation, m_LocalRotation);
            set => localRotation = m_Parent == null ? value : Mul(Conj(m_Parent.rotation), value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies local scales along the chain component by component and ignores parent
        /// rotation, whereas Unity derives lossyScale from the world matrix, so results differ
        /// under rotated, non-uniformly scaled parents.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var s = m_LocalScale;
                for (var p = m_Parent; p != null; p = p.m_Parent) s = new Vector3(s.x * p.m_LocalScale.x, s.y * p.m_LocalScale.y, s.z * p.m_LocalScale.z);
                return s;
            }
        }
        public Vector3 right { get => Rot(rotation, new Vector3(1, 0, 0)); set => rotation = FromTo(new Vector3(1, 0, 0), value); }
        public Vector3 up { get => Rot(rotation, new Vector3(0, 1, 0)); set => rotation = FromTo(new Vector3(0, 1, 0), value); }
        /// <summary>
        /// Read-only here, while Unity's forward also has a setter.
        /// </summary>
        public Vector3 forward => Rot(rotation, new Vector3(0, 0, 1));

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        /// <summary>
        /// A root transform always reports 0 and ignores SetSiblingIndex, unlike Unity, where root
        /// objects keep an order among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(Mathf.Clamp(index, 0, m_Parent.m_Children.Count), this);
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true; return false; }
        public IEnumerator GetEnumerator() => new List<Transform>(m_Children).GetEnumerator();

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_Children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        internal static string PathOf(Transform t) => t.m_Parent == null ? "/" + t.gameObject.name : PathOf(t.m_Parent) + "/" + t.gameObject.name;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (p != null && p.gameObject.m_IsAsset) MarkAsset(this);
            if (p == null) gameObject.m_Scene = SceneManagement.SceneManager.s_ActiveScene;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? new Vector3(1, 1, 1) : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.RefreshActivation(gameObject);
        }
        static void MarkAsset(Transform t) { t.gameObject.m_IsAsset = true; foreach (var c in t.m_Children) MarkAsset(c); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = Mul(m_LocalRotation, q);
            else rotation = Mul(q, rotation);
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = m_LocalPosition + Rot(m_LocalRotation, new Vector3(p.x * m_LocalScale.x, p.y * m_LocalScale.y, p.z * m_LocalScale.z));
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            var v = Rot(Conj(m_LocalRotation), p - m_LocalPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var o = TransformPoint(default);
                return new Matrix4x4 { c0 = TransformPoint(new Vector3(1, 0, 0)) - o, c1 = TransformPoint(new Vector3(0, 1, 0)) - o, c2 = TransformPoint(new Vector3(0, 0, 1)) - o, c3 = o };
            }
        }

        static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            float la = Mathf.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z), lb = Mathf.Sqrt(b.x * b.x + b.y * b.y + b.z * b.z);
            if (la == 0f || lb == 0f) return new Quaternion(0, 0, 0, 1);
            var c = new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
            float w = la * lb + a.x * b.x + a.y * b.y + a.z * b.z;
            if (w < 1e-6f * la * lb) return Mathf.Abs(a.x) > Mathf.Abs(a.z) ? Norm(new Quaternion(-a.y, a.x, 0, 0)) : Norm(new Quaternion(0, -a.z, a.y, 0));
            return Norm(new Quaternion(c.x, c.y, c.z, w));
        }
        static Quaternion Norm(Quaternion q) { float l = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w); return new Quaternion(q.x / l, q.y / l, q.z / l, q.w / l); }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Quaternion Conj(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        static Vector3 Rot(Quaternion q, Vector3 v)
        {
            float x = q.x * 2f, y = q.y * 2f, z = q.z * 2f;
            float xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z, wx = q.w * x, wy = q.w * y, wz = q.w * z;
            return new Vector3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }
    }

    /// <summary>
    /// Holds only the basis columns and origin, enough for MultiplyPoint, unlike Unity's full 4x4
    /// matrix with its other members.
    /// </summary>
    public struct Matrix4x4
    {
        internal Vector3 c0, c1, c2, c3;
        public Vector3 MultiplyPoint(Vector3 p) => c0 * p.x + c1 * p.y + c2 * p.z + c3;
    }
}

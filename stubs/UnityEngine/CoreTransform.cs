// Stand-in for the game engine (UnityEngine): Transform (local pose, parents and children, world pose and conversions).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        // ---- local pose ----
        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; } }

        // ---- world pose ----
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation. Under a rotated parent with
        /// non-uniform scale this can differ from Unity's lossyScale, which is taken from the world
        /// matrix.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- conversions ----
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? l : m_Parent.TransformPoint(l);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(m_LocalRotation) * (l - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 l = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent == null ? l : m_Parent.TransformVector(l);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 l = m_Parent == null ? v : m_Parent.InverseTransformVector(v);
            return DivScale(Quaternion.Inverse(m_LocalRotation) * l, m_LocalScale);
        }
        private static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && (p == this || p.IsChildOf(this))) { Debug.LogError("Cannot parent a transform to itself or its child."); return; }
            if (ReferenceEquals(p, null) || p.m_Destroyed) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            Vector3 wp = Vector3.zero, ws = Vector3.one; Quaternion wr = Quaternion.identity;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            if (m_Parent != null) m_Parent.children.Remove(this);
            m_Parent = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = DivScale(ws, ps);
            }
            Object.WorldVersion++;
            EngineLoop.RefreshActivation(m_GameObject);
        }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform p)
        {
            if (p == null) return false;
            for (Transform t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (Transform c in cur.children) if (c.m_GameObject.name == part) { found = c; break; }
                if (found == null) return null;
                cur = found;
            }
            return cur;
        }
        /// <summary>
        /// Iterates a copy of the child list taken at this call, so children added or removed
        /// during the loop are not seen. Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}

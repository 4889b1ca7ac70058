// Stand-in for the game engine (UnityEngine): physics enums and the value types of hits and contacts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }
    /// <summary>One hit of a ray or sphere cast.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get { Rigidbody rb = rigidbody; return rb != null ? rb.transform : (m_Collider != null ? m_Collider.transform : null); }
        }
        public Vector2 textureCoord => Vector2.zero;
        public int triangleIndex => -1;
        public Vector3 barycentricCoordinate => Vector3.zero;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal Collider m_This, m_Other;
        internal float m_Separation;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
        public float separation => m_Separation;
    }

    /// <summary>What OnCollisionEnter/Stay/Exit receive: the other side of a contact.</summary>
    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity, m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Rigidbody;
        public GameObject gameObject => m_Rigidbody != null ? m_Rigidbody.gameObject : (m_Collider != null ? m_Collider.gameObject : null);
        public Transform transform => m_Rigidbody != null ? m_Rigidbody.transform : (m_Collider != null ? m_Collider.transform : null);
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public Vector3 impulse => m_Impulse;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public int GetContacts(ContactPoint[] contacts)
        {
            int n = System.Math.Min(contacts.Length, m_Contacts.Length);
            for (int i = 0; i < n; i++) contacts[i] = m_Contacts[i];
            return n;
        }
        public int GetContacts(List<ContactPoint> contacts)
        {
            contacts.Clear();
            contacts.AddRange(m_Contacts);
            return m_Contacts.Length;
        }
    }
}

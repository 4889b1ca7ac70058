// Stand-in for the game engine (UnityEngine): physics enums and the value types of hits and contacts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    /// <summary>
    /// Unity also defines Collide = 2, which this stub lacks.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    /// <summary>
    /// Unity's None = 0 and Extrapolate = 2 are absent here.
    /// </summary>
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum CollisionDetectionMode { ContinuousDynamic = 2 }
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
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal Collider m_Other;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Collider otherCollider => m_Other;
    }

    /// <summary>What OnCollisionEnter/Stay/Exit receive: the other side of a contact.</summary>
    public class Collision
    {
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity, m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Rigidbody rigidbody => m_Rigidbody;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public Vector3 impulse => m_Impulse;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}

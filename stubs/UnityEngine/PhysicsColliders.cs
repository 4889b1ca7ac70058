// Stand-in for the game engine (UnityEngine): colliders and their world shapes (sphere, capsule, oriented box; mesh and terrain by bounds).
using System;

namespace UnityEngine
{
    /// <summary>A collider's shape in world space: a sphere, a capsule (swept sphere) or an oriented box.</summary>
    internal struct PhysShape
    {
        public const int None = 0, Sphere = 1, Capsule = 2, Box = 3;
        public int kind;
        public Vector3 c;          // sphere / box centre
        public Vector3 a, b;       // capsule segment
        public float r;            // sphere / capsule radius
        public Quaternion rot, inv; // box orientation
        public Vector3 h;          // box half extents
        public Vector3 min, max;   // world AABB

        public static PhysShape MakeSphere(Vector3 c, float r)
        {
            var s = new PhysShape { kind = Sphere, c = c, r = Mathf.Abs(r) };
            Vector3 e = new Vector3(s.r, s.r, s.r);
            s.min = c - e; s.max = c + e;
            return s;
        }
        public static PhysShape MakeCapsule(Vector3 a, Vector3 b, float r)
        {
            var s = new PhysShape { kind = Capsule, a = a, b = b, r = Mathf.Abs(r), c = (a + b) * 0.5f };
            Vector3 e = new Vector3(s.r, s.r, s.r);
            s.min = Vector3.Min(a, b) - e; s.max = Vector3.Max(a, b) + e;
            return s;
        }
        public static PhysShape MakeBox(Vector3 c, Quaternion rot, Vector3 half)
        {
            var s = new PhysShape { kind = Box, c = c, rot = rot, inv = Quaternion.Inverse(rot), h = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) };
            Vector3 ax = rot * new Vector3(s.h.x, 0, 0), ay = rot * new Vector3(0, s.h.y, 0), az = rot * new Vector3(0, 0, s.h.z);
            Vector3 e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                    Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                    Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            s.min = c - e; s.max = c + e;
            return s;
        }

        public Bounds bounds { get { var bb = new Bounds(); bb.SetMinMax(min, max); return bb; } }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        /// <summary>Distance from p to the surface (negative inside) and the outward normal there.</summary>
        public float SignedDistance(Vector3 p, out Vector3 n)
        {
            switch (kind)
            {
                case Sphere:
                case Capsule:
                {
                    Vector3 q = kind == Sphere ? c : ClosestOnSegment(a, b, p);
                    Vector3 d = p - q;
                    float len = d.magnitude;
                    n = len > 1e-6f ? d / len : Vector3.up;
                    return len - r;
                }
                case Box:
                {
                    Vector3 l = inv * (p - c);
                    Vector3 q = new Vector3(Mathf.Abs(l.x) - h.x, Mathf.Abs(l.y) - h.y, Mathf.Abs(l.z) - h.z);
                    if (q.x > 0 || q.y > 0 || q.z > 0)
                    {
                        Vector3 cl = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
                        Vector3 d = l - cl;
                        float len = d.magnitude;
                        n = rot * (d / len);
                        return len;
                    }
                    int ax = q.x > q.y ? (q.x > q.z ? 0 : 2) : (q.y > q.z ? 1 : 2);
                    Vector3 ln = Vector3.zero;
                    ln[ax] = l[ax] >= 0 ? 1f : -1f;
                    n = rot * ln;
                    return q[ax];
                }
            }
            n = Vector3.up;
            return float.PositiveInfinity;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            float d = SignedDistance(p, out Vector3 n);
            if (d <= 0f || float.IsInfinity(d)) return p;
            return p - n * d;
        }

        /// <summary>Ray (origin o, unit direction d) against the shape grown by `grow` (a sphere cast when grow > 0).
        /// A ray starting inside the shape does not hit it.</summary>
        public bool Raycast(Vector3 o, Vector3 d, float maxDist, float grow, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.up;
            if (kind == None) return false;
            // AABB reject.
            if (!SlabHit(o, d, min - new Vector3(grow, grow, grow), max + new Vector3(grow, grow, grow), maxDist)) return false;
            switch (kind)
            {
                case Sphere:
                    if (!RaySphere(o, d, c, r + grow, out t)) return false;
                    break;
                case Capsule:
                {
                    if (SignedDistance(o, out _) <= grow) return false;
                    float R = r + grow, best = float.PositiveInfinity;
                    if (RaySphere(o, d, a, R, out float ta)) best = ta;
                    if (RaySphere(o, d, b, R, out float tb) && tb < best) best = tb;
                    Vector3 ba = b - a, oa = o - a;
                    float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
                    float rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                    float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - R * R * baba;
                    float hh = B * B - A * C;
                    if (A > 1e-9f && hh >= 0f)
                    {
                        float tc = (-B - Mathf.Sqrt(hh)) / A;
                        float y = baoa + tc * bard;
                        if (tc >= 0f && y > 0f && y < baba && tc < best) best = tc;
                    }
                    if (float.IsInfinity(best)) return false;
                    t = best;
                    break;
                }
                case Box:
                {
                    Vector3 lo = inv * (o - c), ld = inv * d;
                    Vector3 hb = h + new Vector3(grow, grow, grow);
                    if (Mathf.Abs(lo.x) <= hb.x && Mathf.Abs(lo.y) <= hb.y && Mathf.Abs(lo.z) <= hb.z) return false;
                    float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                    int axis = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        if (Mathf.Abs(ld[i]) < 1e-9f)
                        {
                            if (lo[i] < -hb[i] || lo[i] > hb[i]) return false;
                            continue;
                        }
                        float t1 = (-hb[i] - lo[i]) / ld[i], t2 = (hb[i] - lo[i]) / ld[i];
                        if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; }
                        if (t1 > tmin) { tmin = t1; axis = i; }
                        if (t2 < tmax) tmax = t2;
                        if (tmin > tmax) return false;
                    }
                    if (tmin < 0f) return false;
                    t = tmin;
                    Vector3 ln = Vector3.zero;
                    ln[axis] = ld[axis] > 0 ? -1f : 1f;
                    n = rot * ln;
                    if (t > maxDist) return false;
                    if (grow > 0f)
                    {
                        // Normal from the box surface toward the sphere centre at the hit.
                        Vector3 centre = o + d * t;
                        SignedDistance(centre, out Vector3 sn);
                        n = sn;
                    }
                    return true;
                }
            }
            if (t > maxDist) return false;
            Vector3 hp = o + d * t;
            SignedDistance(hp, out n);
            return true;
        }

        private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - R * R;
            if (cc <= 0f) return false;         // starts inside
            if (b > 0f) return false;           // pointing away
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal static bool SlabHit(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, float maxDist)
        {
            float tmin = 0f, tmax = maxDist;
            return Slab(o.x, d.x, mn.x, mx.x, ref tmin, ref tmax) && Slab(o.y, d.y, mn.y, mx.y, ref tmin, ref tmax) && Slab(o.z, d.z, mn.z, mx.z, ref tmin, ref tmax);
        }

        private static bool Slab(float o, float d, float mn, float mx, ref float tmin, ref float tmax)
        {
            if (d > -1e-9f && d < 1e-9f) return o >= mn && o <= mx;
            float inv = 1f / d, t1 = (mn - o) * inv, t2 = (mx - o) * inv;
            if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        /// <summary>Points (with radius) standing for this shape when it moves as part of a body.</summary>
        public int SupportPoints(Vector3[] pts, out float radius)
        {
            switch (kind)
            {
                case Sphere: pts[0] = c; radius = r; return 1;
                case Capsule: pts[0] = a; pts[1] = b; radius = r; return 2;
                case Box:
                {
                    int k = 0;
                    for (int sx = -1; sx <= 1; sx += 2)
                        for (int sy = -1; sy <= 1; sy += 2)
                            for (int sz = -1; sz <= 1; sz += 2)
                                pts[k++] = c + rot * new Vector3(h.x * sx, h.y * sy, h.z * sz);
                    radius = 0f;
                    return 8;
                }
            }
            radius = 0f;
            return 0;
        }
    }

    /// <summary>Base of all colliders. Shapes are computed from the transform when asked.</summary>
    public partial class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;
        private int m_RbVersion = -1;
        private Rigidbody m_Rb;
        internal bool m_Registered;

        public bool enabled { get => m_Enabled; set { if (m_Enabled != value) { m_Enabled = value; Object.WorldVersion++; } } }
        public bool isTrigger { get => m_IsTrigger; set { if (m_IsTrigger != value) { m_IsTrigger = value; Physics.Invalidate(); } } }

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (m_RbVersion != Object.WorldVersion || (!ReferenceEquals(m_Rb, null) && m_Rb.m_Destroyed))
                {
                    m_Rb = null;
                    for (Transform t = transform; t != null; t = t.m_Parent)
                    {
                        Rigidbody rb = t.m_GameObject.GetComponent<Rigidbody>();
                        if (!ReferenceEquals(rb, null)) { m_Rb = rb; break; }
                    }
                    m_RbVersion = Object.WorldVersion;
                }
                return m_Rb;
            }
        }

        public Bounds bounds => m_GameObject == null ? default : WorldShape().bounds;

        public Vector3 ClosestPoint(Vector3 position) => WorldShape().ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!m_Enabled || ray.direction.sqrMagnitude < 1e-12f) return false;
            if (!WorldShape().Raycast(ray.origin, ray.direction, maxDistance, 0f, out float t, out Vector3 n)) return false;
            hitInfo.m_Collider = this; hitInfo.m_Distance = t; hitInfo.m_Point = ray.origin + ray.direction * t; hitInfo.m_Normal = n;
            return true;
        }

        /// <summary>The shape in world space from the current transform.</summary>
        internal virtual PhysShape WorldShape() => default;

        internal void ShapeChanged() { Physics.Invalidate(); }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));

        internal override void OnAddedInternal() { m_Registered = false; Physics.Register(this); }
        internal override void OnDestroyedInternal() { Physics.Invalidate(); }
    }

    public class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public float radius { get => m_Radius; set { m_Radius = value; ShapeChanged(); } }
        internal override PhysShape WorldShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            return PhysShape.MakeSphere(t.TransformPoint(m_Center), m_Radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f, m_Height = 2f;
        private int m_Direction = 1;
        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public float radius { get => m_Radius; set { m_Radius = value; ShapeChanged(); } }
        public float height { get => m_Height; set { m_Height = value; ShapeChanged(); } }
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get => m_Direction; set { m_Direction = value; ShapeChanged(); } }
        internal override PhysShape WorldShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            int d = Mathf.Clamp(m_Direction, 0, 2);
            float axisScale = Mathf.Abs(s[d]);
            float radial = d == 0 ? MaxAbs(s.y, s.z) : d == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            float r = m_Radius * radial;
            float half = Mathf.Max(0f, m_Height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[d] = 1f;
            axis = t.rotation * axis;
            Vector3 c = t.TransformPoint(m_Center);
            return PhysShape.MakeCapsule(c - axis * half, c + axis * half, r);
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; ShapeChanged(); } }
        internal override PhysShape WorldShape()
        {
            Transform t = transform;
            return PhysShape.MakeBox(t.TransformPoint(m_Center), t.rotation, Vector3.Scale(m_Size, t.lossyScale) * 0.5f);
        }
    }

    /// <summary>Collides by the oriented bounds of its mesh.</summary>
    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        public bool convex;
        internal override void OnAddedInternal()
        {
            base.OnAddedInternal();
            if (m_Mesh == null) { var mf = GetComponent<MeshFilter>(); if (mf != null) m_Mesh = mf.sharedMesh; }
        }
        /// <summary>
        /// The mesh is stood in for by its local bounds box, moved, rotated and scaled with the
        /// transform, and the convex flag is not read here; Unity's MeshCollider collides against
        /// the mesh triangles, or their convex hull when convex is set.
        /// </summary>
        internal override PhysShape WorldShape()
        {
            if (m_Mesh == null) return default;
            Transform t = transform;
            Bounds mb = m_Mesh.bounds;
            return PhysShape.MakeBox(t.TransformPoint(mb.center), t.rotation, Vector3.Scale(mb.extents, t.lossyScale));
        }
    }

    /// <summary>Collides by the box of its terrain data (position to position + size).</summary>
    public class TerrainCollider : Collider
    {
        private TerrainData m_Data;
        internal override void OnAddedInternal()
        {
            base.OnAddedInternal();
            if (m_Data == null) { var ter = GetComponent<Terrain>(); if (ter != null) m_Data = ter.terrainData; }
        }
        /// <summary>
        /// One axis-aligned box stands in for the whole terrain, reaching up to the height
        /// MaxHeightInternal gives, so any point over the terrain's area under that height counts
        /// as inside; Unity's TerrainCollider follows the heightmap surface instead.
        /// </summary>
        internal override PhysShape WorldShape()
        {
            if (m_Data == null) return default;
            Vector3 size = m_Data.size;
            float top = m_Data.MaxHeightInternal();
            Vector3 p = transform.position;
            // The solid reaches from its top surface down one metre below the base.
            var mn = new Vector3(p.x, p.y - 1f, p.z);
            var mx = new Vector3(p.x + size.x, p.y + top, p.z + size.z);
            return PhysShape.MakeBox((mn + mx) * 0.5f, Quaternion.identity, (mx - mn) * 0.5f);
        }
    }
}

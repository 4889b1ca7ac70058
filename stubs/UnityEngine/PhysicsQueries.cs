// Stand-in for the game engine (UnityEngine): Physics queries (ray, sphere and capsule casts and overlaps) over the colliders of active objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // ---------------- the collider snapshot ----------------

        /// <summary>One collider of an active object with its world shape, as of the last sync.</summary>
        internal sealed class Entry
        {
            public Collider col;
            public PhysShape shape;
            public int layerBit;
            public bool trigger;
            public Rigidbody body;
        }

        private static readonly List<Collider> registry = new List<Collider>();
        private static readonly List<Entry> entries = new List<Entry>();
        private static readonly Dictionary<Collider, Entry> byCollider = new Dictionary<Collider, Entry>();
        private static int snapWorldVersion = -1;
        private static bool snapDirty = true;

        /// <summary>Marks the world shapes stale (a physics step moved bodies, a collider changed...).</summary>
        internal static void Invalidate() { snapDirty = true; }

        /// <summary>Re-reads every collider's pose from its transform (as the engine does before queries).</summary>
        public static void SyncTransforms() { snapDirty = true; }

        /// <summary>The colliders of active objects with shapes read at the last sync; rebuilt when the world changes
        /// or after a physics step / particle step / SyncTransforms.</summary>
        internal static List<Entry> Snapshot()
        {
            if (!snapDirty && snapWorldVersion == Object.WorldVersion) return entries;
            entries.Clear();
            byCollider.Clear();
            int w = 0;
            for (int i = 0; i < registry.Count; i++)
            {
                Collider c = registry[i];
                if (c.m_Destroyed || c.m_GameObject == null) { c.m_Registered = false; continue; }
                registry[w++] = c;
                GameObject go = c.m_GameObject;
                if (!go.activeInHierarchy) continue;
                var e = new Entry { col = c, shape = c.WorldShape(), layerBit = 1 << (go.layer & 31), trigger = c.isTrigger, body = c.attachedRigidbody };
                if (e.shape.kind == PhysShape.None) continue;
                entries.Add(e);
                byCollider[c] = e;
            }
            registry.RemoveRange(w, registry.Count - w);
            snapWorldVersion = Object.WorldVersion;
            snapDirty = false;
            return entries;
        }

        internal static void Register(Collider c)
        {
            if (c.m_Registered) return;
            c.m_Registered = true;
            registry.Add(c);
            snapDirty = true;
        }

        internal static Entry EntryOf(Collider c) { Snapshot(); return byCollider.TryGetValue(c, out Entry e) ? e : null; }

        private static bool Accept(Entry e, int mask, QueryTriggerInteraction q)
        {
            if ((e.layerBit & mask) == 0 || !e.col.enabled) return false;
            // UseGlobal always lets triggers count here, which matches Unity only while
            // Physics.queriesHitTriggers keeps its default of true.
            return !(e.trigger && q == QueryTriggerInteraction.Ignore);
        }

        // ---------------- core casts ----------------

        private static readonly List<RaycastHit> hitBuf = new List<RaycastHit>(64);
        private static readonly Comparison<RaycastHit> byDistance = (x, y) => x.m_Distance.CompareTo(y.m_Distance);

        /// <summary>All hits of a ray (radius 0) or sphere cast, nearest first, into `into`.</summary>
        internal static void CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, List<RaycastHit> into, Func<Entry, bool> filter = null)
        {
            into.Clear();
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(len)) return;
            Vector3 d = direction / len;
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f) maxDistance = 1e7f;
            List<Entry> all = Snapshot();
            Vector3 end = origin + d * maxDistance;
            float x0 = Math.Min(origin.x, end.x) - radius, x1 = Math.Max(origin.x, end.x) + radius;
            float y0 = Math.Min(origin.y, end.y) - radius, y1 = Math.Max(origin.y, end.y) + radius;
            float z0 = Math.Min(origin.z, end.z) - radius, z1 = Math.Max(origin.z, end.z) + radius;
            for (int i = 0; i < all.Count; i++)
            {
                Entry e = all[i];
                if (e.shape.max.x < x0 || e.shape.min.x > x1 || e.shape.max.y < y0 || e.shape.min.y > y1 || e.shape.max.z < z0 || e.shape.min.z > z1) continue;
                if (!Accept(e, mask, q)) continue;
                if (filter != null && !filter(e)) continue;
                if (!e.shape.Raycast(origin, d, maxDistance, radius, out float t, out Vector3 n)) continue;
                var h = new RaycastHit { m_Collider = e.col, m_Distance = t, m_Normal = n };
                h.m_Point = radius > 0f ? (origin + d * t) - n * radius : origin + d * t;
                into.Add(h);
            }
            if (into.Count > 1) into.Sort(byDistance);
        }

        /// <summary>The nearest hit of a ray or sphere cast.</summary>
        internal static bool CastNearest(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit, Func<Entry, bool> filter = null)
        {
            hit = default;
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(len)) return false;
            Vector3 d = direction / len;
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f) maxDistance = 1e7f;
            List<Entry> all = Snapshot();
            bool any = false;
            float best = maxDistance;
            Vector3 end = origin + d * maxDistance;
            float x0 = Math.Min(origin.x, end.x) - radius, x1 = Math.Max(origin.x, end.x) + radius;
            float y0 = Math.Min(origin.y, end.y) - radius, y1 = Math.Max(origin.y, end.y) + radius;
            float z0 = Math.Min(origin.z, end.z) - radius, z1 = Math.Max(origin.z, end.z) + radius;
            for (int i = 0; i < all.Count; i++)
            {
                Entry e = all[i];
                if (e.shape.max.x < x0 || e.shape.min.x > x1 || e.shape.max.y < y0 || e.shape.min.y > y1 || e.shape.max.z < z0 || e.shape.min.z > z1) continue;
                if (!Accept(e, mask, q)) continue;
                if (filter != null && !filter(e)) continue;
                if (!e.shape.Raycast(origin, d, best, radius, out float t, out Vector3 n) || t > best) continue;
                best = t; any = true;
                hit.m_Collider = e.col; hit.m_Distance = t; hit.m_Normal = n;
                hit.m_Point = radius > 0f ? (origin + d * t) - n * radius : origin + d * t;
            }
            return any;
        }

        private static int CopyHits(List<RaycastHit> src, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(src.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = src[i];
            return n;
        }

        // ---------------- Raycast ----------------

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastNearest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastNearest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastNearest(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>
        /// Hits come back sorted nearest first because CastAll sorts them, whereas Unity leaves the
        /// order of RaycastAll results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, hitBuf);
            return hitBuf.ToArray();
        }

        /// <summary>Fills results with the hits, nearest first; returns how many were stored.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The stored hits are nearest first, unlike Unity, which gives RaycastNonAlloc results
            // in no set order.
            CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, hitBuf);
            return CopyHits(hitBuf, results);
        }

        // ---------------- SphereCast ----------------

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastNearest(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>
        /// As with RaycastNonAlloc, the hits are stored nearest first here, whereas Unity does not
        /// order SphereCastNonAlloc results.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, hitBuf);
            return CopyHits(hitBuf, results);
        }

        // ---------------- overlaps ----------------

        private static readonly List<Collider> overlapBuf = new List<Collider>(64);

        /// <summary>Colliders within `radius` of the segment a-b (a sphere when a == b).</summary>
        private static void OverlapSegment(Vector3 a, Vector3 b, float radius, int mask, QueryTriggerInteraction q, List<Collider> into)
        {
            into.Clear();
            List<Entry> all = Snapshot();
            Vector3 mn = Vector3.Min(a, b) - new Vector3(radius, radius, radius), mx = Vector3.Max(a, b) + new Vector3(radius, radius, radius);
            for (int i = 0; i < all.Count; i++)
            {
                Entry e = all[i];
                if (!Accept(e, mask, q)) continue;
                if (e.shape.max.x < mn.x || e.shape.min.x > mx.x || e.shape.max.y < mn.y || e.shape.min.y > mx.y || e.shape.max.z < mn.z || e.shape.min.z > mx.z) continue;
                if (SegmentDistance(ref e.shape, a, b) <= radius) into.Add(e.col);
            }
        }

        /// <summary>Distance from a segment to a shape (0 or less when they touch), by alternating closest points.</summary>
        internal static float SegmentDistance(ref PhysShape s, Vector3 a, Vector3 b)
        {
            Vector3 p = PhysShape.ClosestOnSegment(a, b, s.kind == PhysShape.Capsule ? PhysShape.ClosestOnSegment(s.a, s.b, (a + b) * 0.5f) : s.c);
            float best = float.PositiveInfinity;
            for (int it = 0; it < 4; it++)
            {
                float d = s.SignedDistance(p, out Vector3 n);
                if (d < best) best = d;
                if (d <= 0f) break;
                Vector3 q = p - n * d;
                p = PhysShape.ClosestOnSegment(a, b, q);
            }
            return best;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapSegment(position, position, radius, layerMask, queryTriggerInteraction, overlapBuf);
            return CopyCols(overlapBuf, results);
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapSegment(point0, point1, radius, layerMask, queryTriggerInteraction, overlapBuf);
            return CopyCols(overlapBuf, results);
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapSegment(position, position, radius, layerMask, queryTriggerInteraction, overlapBuf);
            return overlapBuf.Count > 0;
        }

        private static int CopyCols(List<Collider> src, Collider[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(src.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = src[i];
            return n;
        }

        // ---------------- pairs ----------------

        private static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        private static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) | (uint)y;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignoredPairs.Add(PairKey(collider1, collider2)); else ignoredPairs.Remove(PairKey(collider1, collider2));
        }
    }
}

// Stand-in for the game engine (UnityEngine): Rigidbody and the plain physics step (forces, velocities, gravity, drag, stops at static colliders and at other units' bodies, collision and trigger messages).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private Vector3 m_Velocity, m_AngularVelocity;
        private float m_Mass = 1f;
        internal bool m_Registered;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }

        public Vector3 position { get => transform.position; set { transform.position = value; Physics.Invalidate(); } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; Physics.Invalidate(); } }
        public Vector3 worldCenterOfMass => transform.position;

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        // Forces, torques and impulses wait for the next physics step, whatever the mode: velocity
        // read before it is the value without them. Kept as the velocity change over one fixed step.
        internal Vector3 m_PendingV, m_PendingW;
        internal Vector3 m_StepV;   // the velocity going into this step, before any contact
        private Vector3 DeltaV(Vector3 f, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: return f * (dt / m_Mass);
                case ForceMode.Acceleration: return f * dt;
                case ForceMode.Impulse: return f / m_Mass;
                default: return f;
            }
        }
        // One scalar inertia, 0.1 * mass, enough for plain spins (averaged over three equal axes: the
        // rounding of the old per-axis tensor, so battles play as before).
        private Vector3 DeltaW(Vector3 t, ForceMode mode)
        {
            float it = 0.1f * m_Mass, dt = Time.fixedDeltaTime, i = Mathf.Max(1e-6f, (it + it + it) / 3f);
            switch (mode)
            {
                case ForceMode.Force: return t * (dt / i);
                case ForceMode.Acceleration: return t * dt;
                case ForceMode.Impulse: return t / i;
                default: return t;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic || !IsFinite(force)) return;
            m_PendingV += DeltaV(force, mode);
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic || !IsFinite(torque)) return;
            m_PendingW += DeltaW(torque, mode);
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic || !IsFinite(force)) return;
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        /// <summary>The joint solver's impulse at a point, applied to the velocities at once.</summary>
        internal void ApplyImpulseNow(Vector3 impulse, Vector3 position)
        {
            if (isKinematic || !IsFinite(impulse)) return;
            m_Velocity += impulse / m_Mass;
            m_AngularVelocity += DeltaW(Vector3.Cross(position - worldCenterOfMass, impulse), ForceMode.Impulse);
        }

        internal static bool IsFinite(Vector3 v) => !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z));

        internal override void OnAddedInternal() { m_Registered = false; Physics.RegisterBody(this); }

        // ---- step state ----
        internal int m_ColVersion = -1;
        internal readonly List<Collider> m_Colliders = new List<Collider>(4);
        internal void RefreshColliders()
        {
            if (m_ColVersion == Object.WorldVersion) return;
            m_ColVersion = Object.WorldVersion;
            m_Colliders.Clear();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (ReferenceEquals(c.attachedRigidbody, this)) m_Colliders.Add(c);
        }
        internal override void ResetEngineStateInternal() { m_ColVersion = -1; }
    }

    public static partial class Physics
    {
        private static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private const float Skin = 0.002f, ContactSlop = 0.02f, MaxSpin = 7f;

        internal static void RegisterBody(Rigidbody rb)
        {
            if (rb.m_Registered) return;
            rb.m_Registered = true;
            bodies.Add(rb);
        }

        // Contacts of the last step, by collider pair (body collider first).
        private struct ContactKey : IEquatable<ContactKey>
        {
            public Collider a, b;
            public bool Equals(ContactKey o) => ReferenceEquals(a, o.a) && ReferenceEquals(b, o.b);
            public override bool Equals(object o) => o is ContactKey k && Equals(k);
            public override int GetHashCode() => (a?.GetInstanceID() ?? 0) * 7919 ^ (b?.GetInstanceID() ?? 0);
        }
        private sealed class ContactInfo
        {
            public Collider a, b;            // a: the moving body's collider; b: the other
            public Rigidbody ra, rb;
            public Vector3 point, normal;    // normal points from b toward a
            public Vector3 relVel;           // velocity of a relative to b before the contact
            public float impulse;
        }
        private static Dictionary<ContactKey, ContactInfo> contacts = new Dictionary<ContactKey, ContactInfo>();
        private static Dictionary<ContactKey, ContactInfo> prevContacts = new Dictionary<ContactKey, ContactInfo>();
        private static HashSet<ContactKey> triggers = new HashSet<ContactKey>();
        private static HashSet<ContactKey> prevTriggers = new HashSet<ContactKey>();
        private static readonly Vector3[] pts = new Vector3[8], pts2 = new Vector3[8];
        private static readonly List<Entry> obstacles = new List<Entry>(64);
        // Colliders of moving bodies, grouped by root transform: a unit's parts under its root meet the parts of
        // other units whose bounds come near them, never each other. Only roots with several colliders (the units'
        // ragdolls) take part; a lone loose piece (a gib, a dropped weapon) meets static colliders only, which
        // keeps piles of pieces cheap.
        private sealed class Group { public Transform root; public Vector3 min, max; public readonly List<Entry> entries = new List<Entry>(16); }
        private static readonly List<Group> groups = new List<Group>(32);
        private static readonly Dictionary<Transform, Group> groupOf = new Dictionary<Transform, Group>();
        private static readonly List<Entry> near = new List<Entry>(64);
        private static int groupCount;

        /// <summary>One physics step, run by the frame loop at each fixed step: joints, then each non-kinematic body
        /// takes the forces added since the last step, integrates gravity, drag and velocity, stops at static
        /// colliders (and kinematic ones) and at other units' moving parts in its path, then collision and
        /// trigger messages go to both sides.</summary>
        internal static void StepInternal(float dt)
        {
            if (dt <= 0f) return;
            // Prune dead bodies.
            int w = 0;
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody b = bodies[i];
                if (b.m_Destroyed || b.m_GameObject == null) { b.m_Registered = false; continue; }
                bodies[w++] = b;
            }
            bodies.RemoveRange(w, bodies.Count - w);

            StepJoints(dt);

            List<Entry> snap = Snapshot();
            obstacles.Clear();
            groupOf.Clear();
            groupCount = 0;
            for (int i = 0; i < snap.Count; i++)
            {
                Entry e = snap[i];
                if (e.trigger) continue;
                if (e.body == null || e.body.isKinematic) { obstacles.Add(e); continue; }
                if (!e.body.detectCollisions) continue;
                Transform root = e.body.transform.root;
                if (!groupOf.TryGetValue(root, out Group g))
                {
                    if (groupCount == groups.Count) groups.Add(new Group());
                    g = groups[groupCount++];
                    g.root = root; g.min = e.shape.min; g.max = e.shape.max; g.entries.Clear();
                    groupOf[root] = g;
                }
                g.min = Vector3.Min(g.min, e.shape.min); g.max = Vector3.Max(g.max, e.shape.max);
                g.entries.Add(e);
            }

            var tmp = prevContacts; prevContacts = contacts; contacts = tmp; contacts.Clear();
            for (int i = 0; i < bodies.Count; i++) bodies[i].m_StepV = bodies[i].velocity + bodies[i].m_PendingV;

            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rb = bodies[i];
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                StepBody(rb, dt);
            }

            Invalidate();
            SendContacts();
            StepTriggers();
        }

        private static void StepBody(Rigidbody rb, float dt)
        {
            Vector3 v = rb.velocity + rb.m_PendingV, wv = rb.angularVelocity + rb.m_PendingW;
            rb.m_PendingV = rb.m_PendingW = Vector3.zero;
            Vector3 v0 = v;
            v += gravity * dt;
            if (rb.drag > 0f) v *= 1f / (1f + rb.drag * dt);
            if (rb.angularDrag > 0f) wv *= 1f / (1f + rb.angularDrag * dt);
            if (wv.magnitude > MaxSpin) wv = wv.normalized * MaxSpin;
            if (!Rigidbody.IsFinite(v)) v = Vector3.zero;
            if (!Rigidbody.IsFinite(wv)) wv = Vector3.zero;

            Transform t = rb.transform;
            rb.RefreshColliders();
            Near(rb, v.magnitude * dt + ContactSlop);
            bool collide = rb.detectCollisions && rb.m_Colliders.Count > 0 && near.Count > 0;

            // Sweep: the body's support points move along v*dt; the earliest hit stops the motion,
            // the velocity into the surface is removed and the rest slides on (three passes).
            Vector3 pos = t.position;
            float remaining = dt;
            for (int pass = 0; pass < 3 && remaining > 0f; pass++)
            {
                Vector3 delta = v * remaining;
                float len = delta.magnitude;
                if (len < 1e-7f) break;
                Vector3 dir = delta / len;
                float bestT = len;
                Vector3 bestN = Vector3.zero;
                Rigidbody bestB = null;
                if (collide)
                {
                    Vector3 offset = pos - t.position;
                    for (int c = 0; c < rb.m_Colliders.Count; c++)
                    {
                        Collider col = rb.m_Colliders[c];
                        if (!col.enabled || col.isTrigger || !col.gameObject.activeInHierarchy) continue;
                        PhysShape s = col.WorldShape();
                        int np = s.SupportPoints(pts, out float rad);
                        for (int p = 0; p < np; p++)
                        {
                            Vector3 o = pts[p] + offset;
                            for (int j = 0; j < near.Count; j++)
                            {
                                Entry e = near[j];
                                if (ReferenceEquals(e.body, rb) || !e.col.enabled || !LayersCollide(col, e.col)) continue;
                                if (e.shape.Raycast(o, dir, bestT + Skin, rad, out float ht, out Vector3 hn) && ht - Skin < bestT)
                                {
                                    bestT = Mathf.Max(0f, ht - Skin);
                                    bestN = hn;
                                    bestB = e.body;
                                }
                            }
                        }
                        // A box stands only on its corners, which may miss a sphere: the moving bodies' points
                        // are tried against it too.
                        for (int j = obstacles.Count; j < near.Count && s.kind == PhysShape.Box; j++)
                        {
                            Entry e = near[j];
                            if (!e.col.enabled || !LayersCollide(col, e.col)) continue;
                            int nq = e.shape.SupportPoints(pts2, out float rq);
                            for (int q = 0; q < nq; q++)
                                if (s.Raycast(pts2[q] - offset, -dir, bestT + Skin, rq, out float ht, out Vector3 hn) && ht - Skin < bestT)
                                {
                                    bestT = Mathf.Max(0f, ht - Skin);
                                    bestN = -hn;
                                    bestB = e.body;
                                }
                        }
                    }
                }
                pos += dir * bestT;
                if (bestN == Vector3.zero) break;
                remaining *= 1f - bestT / len;
                v = Meet(rb, v, bestB, bestN);
            }
            t.position = pos;

            // Rotation by the angular velocity.
            float ang = wv.magnitude;
            if (ang > 1e-7f) t.rotation = Quaternion.AngleAxis(ang * dt * Mathf.Rad2Deg, wv / ang) * t.rotation;

            // Contacts and push-out: any support point within the slop of an obstacle touches it.
            if (collide)
            {
                bool grounded = false;
                for (int c = 0; c < rb.m_Colliders.Count; c++)
                {
                    Collider col = rb.m_Colliders[c];
                    if (!col.enabled || col.isTrigger || !col.gameObject.activeInHierarchy) continue;
                    PhysShape s = col.WorldShape();
                    for (int j = 0; j < near.Count; j++)
                    {
                        Entry e = near[j];
                        if (ReferenceEquals(e.body, rb) || !e.col.enabled || !LayersCollide(col, e.col)) continue;
                        if (s.max.x + ContactSlop < e.shape.min.x || s.min.x - ContactSlop > e.shape.max.x ||
                            s.max.y + ContactSlop < e.shape.min.y || s.min.y - ContactSlop > e.shape.max.y ||
                            s.max.z + ContactSlop < e.shape.min.z || s.min.z - ContactSlop > e.shape.max.z) continue;
                        int np = s.SupportPoints(pts, out float rad);
                        float deepest = float.PositiveInfinity;
                        Vector3 cp = Vector3.zero, cn = Vector3.up;
                        for (int p = 0; p < np; p++)
                        {
                            float d = e.shape.SignedDistance(pts[p], out Vector3 n) - rad;
                            if (d < deepest) { deepest = d; cn = n; cp = pts[p] - n * (d + rad); }
                        }
                        bool moving = e.body != null && !e.body.isKinematic;
                        if (moving && s.kind == PhysShape.Box)
                        {
                            int nq = e.shape.SupportPoints(pts2, out float rq);
                            for (int q = 0; q < nq; q++)
                            {
                                float d = s.SignedDistance(pts2[q], out Vector3 n) - rq;
                                if (d < deepest) { deepest = d; cn = -n; cp = pts2[q] - n * (d + rq); }
                            }
                        }
                        if (deepest > ContactSlop) continue;
                        if (!moving) grounded = true;
                        if (deepest < 0f)
                        {
                            // Between two moving bodies each takes the other's share of the push-out.
                            float share = moving ? e.body.mass / (rb.mass + e.body.mass) : 1f;
                            Vector3 push = cn * (-deepest * share);
                            t.position += push;
                            s.c += push; s.a += push; s.b += push; s.min += push; s.max += push;
                        }
                        Vector3 rel = v0 - (e.body == null ? Vector3.zero : moving ? e.body.m_StepV : e.body.velocity);
                        v = Meet(rb, v, e.body, cn);
                        var key = new ContactKey { a = col, b = e.col };
                        // A pair of moving bodies is one contact, kept the way round it was first met.
                        if (!contacts.ContainsKey(key) && !(moving && contacts.ContainsKey(new ContactKey { a = e.col, b = col })))
                        {
                            float m = moving ? rb.mass * e.body.mass / (rb.mass + e.body.mass) : rb.mass;
                            contacts[key] = new ContactInfo
                            {
                                a = col, b = e.col, ra = rb, rb = e.body, point = cp, normal = cn, relVel = rel,
                                impulse = m * Mathf.Max(0f, -Vector3.Dot(rel, cn))
                            };
                        }
                    }
                }
                // Resting contact slows sliding a little, so a landed body comes to rest.
                if (grounded)
                {
                    v *= Mathf.Max(0f, 1f - 4f * dt);
                    wv *= Mathf.Max(0f, 1f - 4f * dt);
                }
            }
            rb.velocity = v;
            rb.angularVelocity = wv;
        }

        /// <summary>The obstacles a body may meet this step: static and kinematic colliders, and for a unit's part the
        /// colliders of other units' parts whose bounds lie within `reach` of the body's.</summary>
        private static void Near(Rigidbody rb, float reach)   // static ones first, then the moving ones
        {
            near.Clear();
            near.AddRange(obstacles);
            if (groupCount == 0 || !rb.detectCollisions || rb.m_Colliders.Count == 0) return;
            Transform root = rb.transform.root;
            if (!groupOf.TryGetValue(root, out Group mine) || mine.entries.Count < 2) return;
            Vector3 mn = Vector3.zero, mx = Vector3.zero;
            bool any = false;
            for (int c = 0; c < rb.m_Colliders.Count; c++)
            {
                Entry own = EntryOf(rb.m_Colliders[c]);
                if (own == null) continue;
                mn = any ? Vector3.Min(mn, own.shape.min) : own.shape.min;
                mx = any ? Vector3.Max(mx, own.shape.max) : own.shape.max;
                any = true;
            }
            if (!any) return;
            Vector3 r = new Vector3(reach, reach, reach);
            mn -= r; mx += r;
            for (int i = 0; i < groupCount; i++)
            {
                Group g = groups[i];
                if (ReferenceEquals(g.root, root) || g.entries.Count < 2 || !Overlap(mn, mx, g.min, g.max)) continue;
                for (int j = 0; j < g.entries.Count; j++)
                    if (Overlap(mn, mx, g.entries[j].shape.min, g.entries[j].shape.max)) near.Add(g.entries[j]);
            }
        }

        private static bool Overlap(Vector3 amn, Vector3 amx, Vector3 bmn, Vector3 bmx) =>
            amx.x >= bmn.x && amn.x <= bmx.x && amx.y >= bmn.y && amn.y <= bmx.y && amx.z >= bmn.z && amn.z <= bmx.z;

        /// <summary>Velocity of a body meeting a surface of normal n: against a static or kinematic one the speed
        /// into it is removed; against a moving body the two share the closing speed by their masses (no bounce).</summary>
        private static Vector3 Meet(Rigidbody rb, Vector3 v, Rigidbody other, Vector3 n)
        {
            if (other == null || other.isKinematic)
            {
                float into = Vector3.Dot(v, n);
                return into < 0f ? v - n * into : v;
            }
            Vector3 vo = other.velocity;
            float closing = Vector3.Dot(v - vo, n);
            if (closing >= 0f) return v;
            float j = -closing * rb.mass * other.mass / (rb.mass + other.mass);
            other.velocity = vo - n * (j / other.mass);
            return v + n * (j / rb.mass);
        }

        // Every layer collides with every other; only pairs given to IgnoreCollision are skipped.
        private static bool LayersCollide(Collider a, Collider b) => ignoredPairs.Count == 0 || !ignoredPairs.Contains(PairKey(a, b));

        private static readonly List<KeyValuePair<ContactKey, ContactInfo>> sendBuf = new List<KeyValuePair<ContactKey, ContactInfo>>();

        // A pair of moving bodies may be met either way round.
        private static bool Had(Dictionary<ContactKey, ContactInfo> d, ContactKey k) => d.ContainsKey(k) || d.ContainsKey(new ContactKey { a = k.b, b = k.a });

        private static void SendContacts()
        {
            sendBuf.Clear();
            sendBuf.AddRange(contacts);
            foreach (var kv in sendBuf)
                SendCollision(kv.Value, Had(prevContacts, kv.Key) ? "OnCollisionStay" : "OnCollisionEnter");
            sendBuf.Clear();
            foreach (var kv in prevContacts) if (!Had(contacts, kv.Key)) sendBuf.Add(kv);
            foreach (var kv in sendBuf) SendCollision(kv.Value, "OnCollisionExit");
        }

        private static void SendCollision(ContactInfo ci, string msg)
        {
            if (ci.a == null || ci.b == null) return;
            bool exit = msg == "OnCollisionExit";
            var toA = new Collision
            {
                m_Rigidbody = ci.rb, m_RelativeVelocity = -ci.relVel, m_Impulse = ci.normal * ci.impulse,
                m_Contacts = exit ? new ContactPoint[0] : new[] { new ContactPoint { m_Point = ci.point, m_Normal = ci.normal, m_Other = ci.b } }
            };
            var toB = new Collision
            {
                m_Rigidbody = ci.ra, m_RelativeVelocity = ci.relVel, m_Impulse = -ci.normal * ci.impulse,
                m_Contacts = exit ? new ContactPoint[0] : new[] { new ContactPoint { m_Point = ci.point, m_Normal = -ci.normal, m_Other = ci.a } }
            };
            SendTo(ci.a, ci.ra, msg, toA);
            SendTo(ci.b, ci.rb, msg, toB);
        }

        /// <summary>The message goes to the collider's object and, if different, its rigidbody's object.</summary>
        private static void SendTo(Collider c, Rigidbody body, string msg, object arg)
        {
            if (c == null) return;
            GameObject go = c.gameObject;
            EngineLoop.Send(go, msg, arg);
            if (body != null && body.gameObject != go) EngineLoop.Send(body.gameObject, msg, arg);
        }

        // ---- triggers ----

        private static readonly List<ContactKey> trigBuf = new List<ContactKey>();

        private static void StepTriggers()
        {
            var tmp = prevTriggers; prevTriggers = triggers; triggers = tmp; triggers.Clear();
            List<Entry> snap = Snapshot();
            for (int i = 0; i < snap.Count; i++)
            {
                Entry tr = snap[i];
                if (!tr.trigger || !tr.col.enabled) continue;
                for (int j = 0; j < snap.Count; j++)
                {
                    if (i == j) continue;
                    Entry o = snap[j];
                    if (!o.col.enabled || (o.trigger && j < i)) continue;
                    if (tr.body == null && o.body == null) continue;
                    if (o.body != null && ReferenceEquals(o.body, tr.body)) continue;
                    if (tr.shape.max.x < o.shape.min.x || tr.shape.min.x > o.shape.max.x ||
                        tr.shape.max.y < o.shape.min.y || tr.shape.min.y > o.shape.max.y ||
                        tr.shape.max.z < o.shape.min.z || tr.shape.min.z > o.shape.max.z) continue;
                    triggers.Add(new ContactKey { a = tr.col, b = o.col });
                }
            }
            trigBuf.Clear();
            trigBuf.AddRange(triggers);
            foreach (ContactKey k in trigBuf) SendTrigger(k, prevTriggers.Contains(k) ? "OnTriggerStay" : "OnTriggerEnter");
            trigBuf.Clear();
            foreach (ContactKey k in prevTriggers) if (!triggers.Contains(k)) trigBuf.Add(k);
            foreach (ContactKey k in trigBuf) if (k.a != null && k.b != null) SendTrigger(k, "OnTriggerExit");
        }

        private static void SendTrigger(ContactKey k, string msg)
        {
            if (k.a == null || k.b == null) return;
            SendTo(k.a, k.a.attachedRigidbody, msg, k.b);
            SendTo(k.b, k.b.attachedRigidbody, msg, k.a);
        }
    }
}

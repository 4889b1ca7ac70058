using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // ---------------------------------------------------------------
    // Water physics.
    //
    // Every Rigidbody in the water gets buoyancy, drag and spin damping.
    // Unit bodies float by body part (alive or dead), loose objects by a
    // guess from their names, and large objects are buoyed at the
    // corners of their shape so they settle level. Hard entries into the
    // water throw a splash. Water physics is on/off.
    // ---------------------------------------------------------------
    internal static class WaterPhysics
    {
        internal static bool On
        {
            get { return Cfg.RealWater != null && Cfg.RealWater.Value; }
        }

        internal static void Report(Exception e)
        {
            // Only the first five failures are logged, so a fault that repeats every physics step
            // cannot flood the log; later ones are counted and dropped.
            if (errors++ < 5)
                Plugin.Log.LogWarning("Water physics: " + e);
        }

        public static void Clear()
        {
            // All four caches are keyed by instance IDs, which mean nothing once their objects are
            // gone, so they are emptied together.
            infos.Clear();
            roots.Clear();
            lastSplash.Clear();
            done.Clear();
        }

        // ---------------------------------------------------------------
        // Cached per-Rigidbody data, so nothing is looked up again every
        // physics step.
        // ---------------------------------------------------------------
        private class RigInfo
        {
            public float r;          // approximate radius, metres
            public float live;       // desired buoyancy factor while alive
            public float dead;       // the same for a corpse
            public DataHandler dh;   // set if it belongs to a unit
            public bool unitBody;    // a body part of a unit
            public bool main;        // the unit's main rigidbody
            public float lastSub;    // submergence from the last FixedUpdate
            public bool spread;      // buoyed at the corners of its shape
            public Vector3 localCenter;
            public Vector3 localExtents;
            public float lastSeen = -10f;   // last FixedUpdate it was in water
        }

        private static readonly Dictionary<int, RigInfo> infos = new Dictionary<int, RigInfo>();
        private static readonly Dictionary<int, DataHandler> roots = new Dictionary<int, DataHandler>();
        private static readonly Dictionary<int, float> lastSplash = new Dictionary<int, float>();
        private static readonly HashSet<int> done = new HashSet<int>();
        private static float stepTime = -1f;
        private static float nextPurge;
        private static int errors;

        // Names of things lighter than water.
        private static readonly string[] FloatWords = {
            "wood", "plank", "log", "barrel", "crate", "box", "shield",
            "spear", "pike", "bow", "arrow", "bolt", "staff", "stick",
            "oar", "boat", "raft", "branch", "tree", "torch", "hay",
            "straw", "club"
        };
        // Solid things that should not float.
        private static readonly string[] SinkWords = {
            "stone", "rock", "boulder", "iron", "steel", "metal", "anvil",
            "cannon", "ball", "sword", "axe", "hammer", "mace", "anchor",
            "armor", "armour", "helmet", "chain", "bell", "statue", "brick", "gold"
        };

        internal static DataHandler RootData(Collider c)
        {
            Transform t = c.transform.root;
            int id = t.GetInstanceID();
            DataHandler r;
            if (!roots.TryGetValue(id, out r))
            {
                // The lookup result is cached even when it is null, so a root with no DataHandler
                // is searched only once.
                r = t.GetComponentInChildren<DataHandler>();
                roots[id] = r;
            }
            return r;
        }

        private static RigInfo Info(Rigidbody rb, DataHandler dh)
        {
            int id = rb.GetInstanceID();
            RigInfo info;
            // An entry is reused only when its DataHandler matches the one passed in; a body that
            // changes owner is measured again.
            if (infos.TryGetValue(id, out info) && info.dh == dh) return info;

            info = new RigInfo();
            info.dh = dh;

            float r = 0.15f;
            try
            {
                float sum = 0f;
                int n = 0;
                Collider[] cs = rb.GetComponents<Collider>();
                for (int i = 0; i < cs.Length; i++)
                {
                    Collider c = cs[i];
                    if (c == null || c.isTrigger) continue;
                    Vector3 ex = c.bounds.extents;
                    // The mean of the three half-extents stands in for a radius. Extents of 0.2,
                    // 0.4 and 0.6 give 0.4 metres.
                    sum += (ex.x + ex.y + ex.z) / 3f;
                    n++;
                }
                if (n > 0) r = sum / n;
            }
            catch { }
            // The clamp keeps a tiny or missing collider from making the submergence ramp in Apply
            // collapse to a step, and keeps a huge one from smearing it out.
            info.r = Mathf.Clamp(r, 0.05f, 1.5f);

            Transform t = rb.transform;
            if (dh != null)
            {
                // A unit: its body floats like a person, not like its
                // largest pickup.
                info.unitBody = true;
                // Factors are multiples of gravity; above 1 a part rises and below 1 it sinks. A
                // living head at 1.35 keeps the face up, and living legs at 0.3 hang down.
                if (dh.head == t) { info.live = 1.35f; info.dead = 1.1f; }
                else if ((dh.mainRig != null && dh.mainRig.transform == t) || dh.hip == t)
                {
                    info.live = 1.02f; info.dead = 1.38f;  // the trunk falls prone
                    info.main = (dh.mainRig != null && dh.mainRig.transform == t);
                }
                else if (dh.leftArm == t || dh.rightArm == t || dh.leftHand == t || dh.rightHand == t)
                {
                    info.live = 0.8f; info.dead = 1.12f;
                }
                else if (dh.legLeft == t || dh.legRight == t || dh.footLeft == t || dh.footRight == t)
                {
                    info.live = 0.3f; info.dead = 1.02f;
                }
                else if (rb.GetComponentInParent<Weapon>() != null || rb.GetComponent<Holdable>() != null)
                {
                    // Held gear: floats by its material, capped so it does
                    // not lift its wielder.
                    info.unitBody = false;
                    // The fallback of 0.25 makes unnamed gear sink; the caps of 0.9 alive and 1.05
                    // dead keep held gear from lifting its wielder.
                    float mat = Material(rb, 0.25f);
                    info.live = Mathf.Min(mat, 0.9f);
                    info.dead = Mathf.Min(mat, 1.05f);
                }
                else { info.live = 0.7f; info.dead = 1.2f; }
            }
            else
            {
                // Loose objects heavier than 40 fall back to 0.15 and sink; lighter ones fall back
                // to 0.7. Alive and dead share the same value.
                info.dead = info.live = Material(rb, rb.mass > 40f ? 0.15f : 0.7f);
                LearnShape(rb, info);
            }

            infos[id] = info;
            return info;
        }

        // Buoyancy guessed from the names of the object and its parent.
        private static float Material(Rigidbody rb, float fallback)
        {
            string name;
            try
            {
                Transform p = rb.transform.parent;
                name = (rb.name + " " + (p != null ? p.name : "")).ToLowerInvariant();
            }
            catch { return fallback; }

            // Sink words are checked first, so a name holding both kinds of word, such as "iron
            // crate", sinks.
            for (int i = 0; i < SinkWords.Length; i++)
                if (name.Contains(SinkWords[i])) return 0.3f;
            for (int i = 0; i < FloatWords.Length; i++)
                if (name.Contains(FloatWords[i]))
                    return rb.mass > 40f ? 1.45f : 1.7f;
            return fallback;
        }

        private static void LearnShape(Rigidbody rb, RigInfo info)
        {
            try
            {
                Collider[] cs = rb.GetComponentsInChildren<Collider>();
                Bounds b = new Bounds();
                bool any = false;
                Transform t = rb.transform;
                for (int i = 0; i < cs.Length; i++)
                {
                    Collider c = cs[i];
                    if (c == null || c.isTrigger || c.attachedRigidbody != rb) continue;
                    Bounds cb = c.bounds;
                    Vector3 e = cb.extents;
                    for (int j = 0; j < 8; j++)
                    {
                        // Bits 0, 1 and 2 of j pick the sign on x, y and z, so j = 0 to 7 visits
                        // all eight corners of the world box.
                        Vector3 p = cb.center + new Vector3(
                            (j & 1) == 0 ? -e.x : e.x,
                            (j & 2) == 0 ? -e.y : e.y,
                            (j & 4) == 0 ? -e.z : e.z);
                        // Corners go into the body's local space, so the stored shape turns with
                        // the body and needs no rebuilding.
                        Vector3 lp = t.InverseTransformPoint(p);
                        if (!any) { b = new Bounds(lp, Vector3.zero); any = true; }
                        else b.Encapsulate(lp);
                    }
                }
                if (!any) return;

                Vector3 scale = t.lossyScale;
                Vector3 ex2 = b.extents;
                // Only objects whose longest world half-extent is over 0.5 m, meaning over 1 m
                // long, are buoyed at their corners.
                float long2 = Mathf.Max(ex2.x * Mathf.Abs(scale.x),
                                      Mathf.Max(ex2.y * Mathf.Abs(scale.y), ex2.z * Mathf.Abs(scale.z)));
                if (long2 <= 0.5f) return;   // a small thing: buoyed at its point

                info.spread = true;
                info.localCenter = b.center;
                info.localExtents = ex2 * 0.8f;   // keep the corners off the ground
            }
            catch { info.spread = false; }
        }

        // A gentle swell, so the water is never completely still.
        private static float Swell(Vector3 p, float t)
        {
            return 0.035f * Mathf.Sin(t * 1.25f + p.x * 0.37f + p.z * 0.29f)
                 + 0.020f * Mathf.Sin(t * 2.10f - p.x * 0.53f + p.z * 0.61f);
        }

        // Called for every Rigidbody in the water; each is handled once
        // per physics step.
        public static void Apply(Rigidbody rb, float top, DataHandler dh, Vector3 stream)
        {
            if (rb == null || rb.isKinematic) return;

            float now = Time.fixedTime;
            // Time.fixedTime changes once per physics step, so this branch runs only on the first
            // call of each step.
            if (now != stepTime)
            {
                stepTime = now;
                done.Clear();                 // fresh physics sub-step
                if (now > nextPurge)
                {
                    nextPurge = now + 20f;
                    // The caches are trimmed at most every 20 seconds, and only once they grow
                    // past their caps; dropped entries are rebuilt on demand.
                    if (infos.Count > 6000) infos.Clear();
                    if (roots.Count > 4000) roots.Clear();
                    if (lastSplash.Count > 2000) lastSplash.Clear();
                }
            }
            // A body reached through several colliders or water sources gets its forces only once
            // per step.
            if (!done.Add(rb.GetInstanceID())) return;   // already handled this sub-step

            RigInfo info = Info(rb, dh);
            Vector3 com = rb.worldCenterOfMass;

            // How much of the object lies in the water.
            float regions = info.r;
            // The centre of mass is treated as a sphere of radius r. When it sits r below the top,
            // sub is 1; when it sits r above, sub is 0; when it is level with the top, sub is 0.5.
            float below = top - com.y + regions;
            float sub = Mathf.Clamp01(below / (2f * regions));

            // A fresh entry into the water.
            bool fresh = now - info.lastSeen > 0.25f || info.lastSub <= 0.01f;
            info.lastSeen = now;
            info.lastSub = sub;
            if (sub <= 0f) return;

            Vector3 v = rb.velocity;
            if (fresh && v.y < -2.2f)
            {
                bool display = info.main || dh == null || info.unitBody;
                if (display && (rb.mass > 1.5f || info.main))
                {
                    // Splashes are keyed by unit, so a unit's falling limbs share one 0.5 s
                    // cooldown.
                    int key = dh != null ? dh.GetInstanceID() : rb.GetInstanceID();
                    float last;
                    if (!lastSplash.TryGetValue(key, out last) || now - last > 0.5f)
                    {
                        lastSplash[key] = now;
                        // Worked example: falling at 7.5 m/s with mass 8 gives (7.5 - 1.5) / 6 = 1
                        // and sqrt(8 / 8) = 1, so the magnitude is 1.
                        float mag = Mathf.Clamp((-v.y - 1.5f) / 6f, 0.15f, 2f)
                                  * Mathf.Clamp(Mathf.Sqrt(rb.mass / 8f), 0.5f, 1.6f);
                        WaterFX.Splash(new Vector3(com.x, top, com.z), mag, v);
                    }
                }
            }

            // Corpses use their own buoyancy.
            bool dead = dh != null && dh.Dead;
            float desired = (dead ? info.dead * Cfg58.CorpseFloatMul : info.live)
                          * Mathf.Clamp(Cfg.WaterBuoyancy != null ? Cfg.WaterBuoyancy.Value : 1f, 0f, 2f);
            if (desired > 0f)
            {
                float grav = -Physics.gravity.y;
                if (info.spread && !info.unitBody)
                {
                    // A large object is buoyed at the eight corners of its
                    // shape, so it settles level.
                    Transform t = rb.transform;
                    // Each corner carries an eighth of the full lift; a corner's coverage scales
                    // its share between 0 and 1.
                    float share = rb.mass * grav * desired / 8f;
                    Vector3 e = info.localExtents;
                    // The ramp depth is twice the smallest local extent in y-scaled metres, at
                    // least 4 cm. A corner reaches half its share when it sits exactly at the
                    // swelling surface.
                    float maxC = Mathf.Max(0.04f, Mathf.Min(e.x, Mathf.Min(e.y, e.z)) * 2f
                                * Mathf.Max(0.01f, Mathf.Abs(t.lossyScale.y)));
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 lp = info.localCenter + new Vector3(
                            (i & 1) == 0 ? -e.x : e.x,
                            (i & 2) == 0 ? -e.y : e.y,
                            (i & 4) == 0 ? -e.z : e.z);
                        Vector3 p = t.TransformPoint(lp);
                        float cov = Mathf.Clamp01((top + Swell(p, now) - p.y) / maxC + 0.5f);
                        if (cov > 0f)
                            rb.AddForceAtPosition(Vector3.up * (share * cov), p, ForceMode.Force);
                    }
                }
                else
                {
                    // A living unit body is buoyed by its submergence;
                    // corpses and loose objects ride the swell.
                    float gm = sub;
                    if (dead || !info.unitBody)
                        gm = Mathf.Clamp01((top + Swell(com, now) - com.y + regions) / (2f * regions));
                    // Acceleration mode applies desired times gravity regardless of mass, so a
                    // desired factor of 1 at full cover exactly cancels gravity.
                    rb.AddForce(Vector3.up * (grav * desired * gm), ForceMode.Acceleration);
                }
            }

            if (stream.sqrMagnitude > 0f)
                rb.AddForce(stream, ForceMode.Acceleration);

            Drag(rb, info, v, sub, top, com);
        }

        // Water drag on movement and spin.
        private static void Drag(Rigidbody rb, RigInfo info, Vector3 velocity, float sub,
                                 float top, Vector3 com)
        {
            float dt = Time.fixedDeltaTime;

            // Drag scales with submergence, so a body just touching the water is barely slowed.
            float k = Mathf.Clamp(Cfg.WaterDrag != null ? Cfg.WaterDrag.Value : 1f, 0f, 3f) * sub;
            if (k <= 0f) return;
            float w = Mathf.Max(0.06f, info.r);

            // A base drag plus one that grows with speed, stronger for
            // small objects.
            float lateral = 0.22f + Mathf.Clamp(0.075f / w, 0.06f, 1.1f) * velocity.magnitude;
            float down = lateral * k;
            // The term 4·sub·(1 − sub) peaks at 1 when sub is 0.5 and is 0 when the body is dry or
            // fully under, which damps bobbing at the surface.
            float heave = 4f * sub * (1f - sub);   // drag extra while at the waterline
            float damp = down + 3f * heave * Mathf.Clamp(Cfg.WaterDrag != null ? Cfg.WaterDrag.Value : 1f, 0f, 3f);

            // Damped implicitly, so a strong drag never reverses the
            // velocity.
            float fx = 1f / (1f + down * dt), fy = 1f / (1f + damp * dt);
            velocity.x *= fx; velocity.z *= fx; velocity.y *= fy;
            rb.velocity = velocity;

            Vector3 ang = rb.angularVelocity;
            float spin = ang.magnitude;
            // Spin damping grows with the spin rate, so fast tumbling slows quickly.
            rb.angularVelocity = ang * (1f / (1f + (0.7f + 0.12f * spin) * k * dt));
        }
    }
}

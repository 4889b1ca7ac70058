using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Detects a much heavier body hitting or resting on this torso.
    //
    // A fast blow from the heavy body is passed to the unit as a crush impact at once; the body is
    // also tracked by a CrushStay, which reports the sustained contact pressure every physics step.
    public class CrushSensor : MonoBehaviour
    {
        public OverhaulUnit u;
        public Rigidbody rb;

        void OnCollisionEnter(Collision c)
        {
            if (u == null || rb == null || c == null || c.contactCount == 0) return;
            var o = c.rigidbody;
            if (o == null || o == rb || !Cfg52.DeformOn || !Cfg52.Crushing.Value) return;
            float mine = rb.mass;
            // Only bodies at least three times this torso's mass count.
            if (o.mass < mine * 3f) return;
            // The unit's own parts and rigs are never crush sources.
            if (o.transform.root == rb.transform.root || u.OwnsRig(o)) return;
            try
            {
                if (o.GetComponentInParent<Weapon>() != null || o.GetComponentInParent<CollisionWeapon>() != null) return;
                bool beam = o.GetComponentInParent<ProjectileHit>() != null;
                var stay = GetComponent<CrushStay>();
                // One CrushStay per torso, created on the first qualifying hit and shared by all
                // later bodies.
                if (stay == null) { stay = gameObject.AddComponent<CrushStay>(); stay.s = this; }
                stay.Track(o);

                // a fast blow from a body that is not a projectile: crush on impact.
                float impV = c.impulse.magnitude / Mathf.Max(0.01f, mine);
                if (impV > 9f && !beam)
                {
                    var p = c.GetContact(0); u.CrushImpact(rb, p.point, p.normal, impV);
                }
            }
            catch (Exception e) { V5Hooks.Report("crush sensor", e); }
        }
    }

    // per-step pressure once a torso has been touched. Fires `CrushPressure` for the tracked heavier
    // bodies and removes itself once no contact has been seen for a while.
    public class CrushStay : MonoBehaviour
    {
        public CrushSensor s;
        readonly List<Rigidbody> bodies = new List<Rigidbody>(2);
        float lastSeen;

        public void Track(Rigidbody r) { if (!bodies.Contains(r)) bodies.Add(r); lastSeen = Time.time; }

        void OnCollisionStay(Collision c)
        {
            if (s == null || s.u == null || s.rb == null || c == null || c.contactCount == 0) return;
            var o = c.rigidbody;
            // Only bodies passed to Track produce pressure.
            if (o == null || !bodies.Contains(o)) return;
            lastSeen = Time.time;
            float dt = Time.fixedDeltaTime;
            // The impulse over one physics step gives a force; divided by the torso mass it gives
            // an acceleration.
            float press = c.impulse.magnitude / (Mathf.Max(0.0001f, dt) * Mathf.Max(0.01f, s.rb.mass));
            var p = c.GetContact(0);
            try { s.u.CrushPressure(s.rb, p.point, p.normal, press, dt); }
            catch (Exception e) { V5Hooks.Report("crush pressure", e); }
        }

        void FixedUpdate()
        {
            // Removes itself after 0.6 s without tracked contact; a later hit adds a fresh one.
            if (Time.time - lastSeen > 0.6f) Destroy(this);
        }
    }
}

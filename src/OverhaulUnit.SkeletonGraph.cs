/*
 * Procedural ragdoll reactions (staggering, bracing, gesturing, clutching wounds, writhing and
 * belly crawling) are applied as acceleration forces and torques on the unit's rigidbodies, mostly
 * through Pull and Twitch. A skeleton graph is built from the joints between those rigidbodies,
 * with breadth-first depths counted from the torso and hip, and ParentOf, Subtree, LimbRoots and
 * the Up/Down helpers all read it. ProcessSevers works through queued sever orders: it advances
 * tears over time, then cuts a whole subtree off and updates limb references, lost-part flags,
 * wound state and bleeding. Graph queries assume EnsureGraph has filled adj and depth. A sever
 * clears rigs, so Crawl rebuilds the support weights through CacheRigs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Object = UnityEngine.Object;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ---- GENERAL IMPACTS -------------------------------------------------
        private void Stagger(float dt)
        {
            // s is the fraction of the stagger still to run, with the total floored at 0.2 s so
            // short staggers don't divide by near zero; timer 0.3 and total 0.6 give 0.5.
            float s = Mathf.Clamp01(staggerTimer / Mathf.Max(0.2f, staggerTotal));
            float contact = 0.75f * Scale;
            // The torso counts as touching the wall when its signed distance from the wall plane,
            // along the normal, is under 0.75 scaled units, and only while staggerWall is set.
            bool atWall = staggerWall && Vector3.Dot(torso.position - wallPoint, wallNormal) < contact;

            // The push fades to a quarter as the stagger runs out; s of 0.5 gives Lerp(0.25, 1,
            // 0.5) = 0.625 of staggerSpeed. At the wall it drops to zero so the body isn't driven
            // into the surface.
            float pushSpeed = atWall ? 0f : staggerSpeed * Mathf.Lerp(0.25f, 1f, s);
            SetDrive(staggerDir, pushSpeed, staggerFace, 160f, Mathf.Max(0.05f, staggerTimer), false, false);

            // lose ramps from 0 at ragdollControl 0.5 up to 1 at control 0, so control 0.2 gives
            // 0.6; at 0.5 or above there is no stumble torque at all.
            float lose = Mathf.Clamp01((0.5f - data.ragdollControl) * 2f);
            if (lose > 0f && FeetOnGround())
            {
                // Cross of world up with body-up tips the torso further away from upright; the
                // angular velocity term damps it.
                Vector3 axis = Vector3.Cross(Vector3.up, BodyUp());
                // The tipping torque and its damping are both scaled by lose and by the configured
                // stumble strength.
                torso.AddTorque((axis * 22f - torso.angularVelocity * 2f) * lose * Cfg.StumbleStrength.Value, ForceMode.Acceleration);
            }
            // The head is thrown along the stagger direction, and this fades with s like the push
            // does.
            if (head != null) head.AddForce(staggerDir * 4f * s, ForceMode.Acceleration);

            // Everything below is the wall reaction and runs only once contact is reached.
            if (!atWall) return;

            // A queued wall catch starts on first contact. While any wall phase is active, the
            // hand reaching below is skipped so the two don't compete.
            if (wPending && wPhase == WallPhase.None) { wPending = false; BeginWallCatch(wallPoint, wallNormal, true); }
            if (wPhase != WallPhase.None) return;
            // tangent runs horizontally along the wall. The two hand targets sit 0.3 scaled units
            // to either side, the right one slightly higher, and are projected onto the wall
            // plane.
            Vector3 tangent = Vector3.Cross(Vector3.up, wallNormal).normalized;
            Vector3 onL = WallPointNear(torso.position + Vector3.up * 0.15f * Scale - tangent * 0.30f * Scale);
            Vector3 onR = WallPointNear(torso.position + Vector3.up * 0.25f * Scale + tangent * 0.30f * Scale);
            if (FreeL())
            {
                Pull(handL, onL, 80f);
                // A squared distance of 0.05 means within about 0.22 units. The on-wall flag
                // limits this to one handprint per hand, because nothing here clears it.
                if (!handLOnWall && (handL.position - onL).sqrMagnitude < 0.05f)
                { handLOnWall = true; Handprint(handL.position, onL); }
            }
            if (FreeR())
            {
                Pull(handR, onR, 80f);
                if (!handROnWall && (handR.position - onR).sqrMagnitude < 0.05f)
                { handROnWall = true; Handprint(handR.position, onR); }
            }
        }

        private void Brace()
        {
            Vector3 up = BodyUp();
            // Bracing happens only when the body leans more than 35 degrees from vertical and
            // isn't rising faster than 0.5 units per second.
            if (Vector3.Angle(up, Vector3.up) < 35f) return;
            if (torso.velocity.y > 0.5f) return;

            // The lean direction comes from the body axis, then from the torso's velocity. If both
            // are near zero there is no direction to brace toward, so the method returns.
            Vector3 fwd = Flat(up);
            if (fwd.sqrMagnitude < 0.01f) fwd = Flat(torso.velocity);
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            // The reach point is ahead of and below the torso, so free hands go out toward the
            // ground the body is falling onto, while the head is pushed back the other way.
            Vector3 reach = torso.position + fwd * 0.6f * Scale - Vector3.up * 0.7f * Scale;
            if (FreeL()) Pull(handL, reach, 55f);
            if (FreeR()) Pull(handR, reach, 55f);
            if (head != null) head.AddForce(-fwd * 6f, ForceMode.Acceleration);
        }

        private void DoGesture()
        {
            // The gesture target is above the torso and ahead along gestureDir. The left hand is
            // tried first, and the right is used only when the left is busy.
            Vector3 target = torso.position + Vector3.up * 0.6f * Scale + gestureDir * 0.55f * Scale;
            if (FreeL()) Pull(handL, target, 50f);
            else if (FreeR()) Pull(handR, target, 50f);
        }

        private bool FreeL()
        {
            // A hand is free if it exists, isn't severed, and either the holding handler reports
            // no activity for it or no weapon occupies it. A weapon counts as not occupying the
            // hand when it is the hand object itself. When Holding is set, its answer takes
            // precedence over the weapon check.
            if (handL == null || severed.Contains(handL)) return false;
            if (Holding != null) return Holding.leftHandActivity == HoldingHandler.HandActivity.None;
            WeaponHandler w = data.weaponHandler;
            if (w == null || w.leftWeapon == null) return true;
            return w.leftWeapon.gameObject == handL.gameObject;
        }
        private bool FreeR()
        {
            if (handR == null || severed.Contains(handR)) return false;
            if (Holding != null) return Holding.rightHandActivity == HoldingHandler.HandActivity.None;
            WeaponHandler w = data.weaponHandler;
            if (w == null || w.rightWeapon == null) return true;
            return w.rightWeapon.gameObject == handR.gameObject;
        }

        // ---- PAIN reflexes (wound clutch + death throes) ---------------------
        private void Clutch(float strength)
        {
            // Nothing happens without a wound, or when the wound is on a hand itself. A hand on
            // the wounded arm doesn't reach for it, and on a dead unit any hand that still exists
            // can clutch.
            if (woundRig == null || woundRig == handL || woundRig == handR) return;
            Vector3 target = woundRig.transform.TransformPoint(woundLocal);
            bool cl = (data.Dead ? handL != null : FreeL()) && woundRig != armL;
            bool cr = (data.Dead ? handR != null : FreeR()) && woundRig != armR;
            if (cl || cr)
            {
                if (cl) Pull(handL, target, 70f * strength);
                // The right hand joins the left only when strength is above 0.8; otherwise it
                // clutches alone, and only when the left can't.
                if (cr && (!cl || strength > 0.8f)) Pull(handR, target, 70f * strength);
            }
        }

        // ---- RIG / SUPPORT / GROUND CACHE ------------------------------------
        private void CacheRigs()
        {
            // Support weights are 0 for severed bodies and knees, 0.35 for legs and 1 for
            // everything else. Crawl drags only the bodies weighted 1.
            rigs = (holder != null && holder.AllRigs != null) ? holder.AllRigs : GetComponentsInChildren<Rigidbody>();
            rigSupport = new float[rigs.Length];
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody rb = rigs[i];
                rigSupport[i] = (severed.Contains(rb) || rb == kneeL || rb == kneeR) ? 0f
                              : (rb == legL || rb == legR) ? 0.35f : 1f;
            }
        }

        private void MeasureStance()
        {
            // The ground is probed from 0.2 above the hip over 4 scaled units. The hip's height
            // above the hit becomes standHeight, clamped to between 0.3 and 3 scaled units.
            if (hip != null && BloodFX.GroundBelow(hip.position + Vector3.up * 0.2f, 4f * Scale, out Vector3 gp, out _))
            {
                groundY = gp.y;
                standHeight = Mathf.Clamp(hip.position.y - gp.y, 0.3f * Scale, 3.0f * Scale);
            }
            else
            {
                // With no ground found, a default stand height of 0.9 scaled units is assumed and
                // the ground level is inferred from it.
                standHeight = 0.9f * Scale;
                groundY = (hip != null ? hip.position.y : torso.position.y) - standHeight;
            }
            // The next ground measurement is scheduled 0.2 s later.
            nextGround = Time.time + 0.2f;
        }

        // ---- WALLS ------------------------------------------------------------
        private bool WallRay(Vector3 from, Vector3 dir, float range, out RaycastHit best)
        {
            // The cast is made horizontal, and among the hits it keeps the nearest surface whose
            // normal has a vertical part of at most 0.45, meaning faces within about 27 degrees of
            // vertical. The hits buffer is shared, so only as many hits as it holds are seen.
            best = default;
            dir = Flat(dir);
            if (dir.sqrMagnitude < 0.01f) return false;
            int n = Physics.RaycastNonAlloc(from, dir.normalized, hits, range, BloodFX.EnvMask, QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            bool found = false;
            for (int j = 0; j < n; j++)
            {
                var h = hits[j];
                if (BloodFX.IsSurface(h.collider) && Mathf.Abs(h.normal.y) <= 0.45f && h.distance < bestD)
                { bestD = h.distance; best = h; found = true; }
            }
            return found;
        }

        private bool FreeOrDead(Rigidbody hand)
        {
            return hand != null;
        }

        private Vector3 WallPointNear(Vector3 p)
        {
            // The point is projected onto the wall plane and then lifted 0.04 out along the
            // normal; a point 0.5 in front of the wall ends up 0.04 in front.
            return p - wallNormal * Vector3.Dot(p - wallPoint, wallNormal) + wallNormal * 0.04f;
        }

        private void Handprint(Vector3 handPos, Vector3 onWall)
        {
            // A print needs the handprint option on, a blood effect instance and a blood level of
            // at least 0.2. The 0.04 offset is taken off so the print lies on the plane.
            if (!Cfg.Handprints.Value || BloodFXFor == null || BloodLevel < 0.20f) return;
            BloodFXFor.Handprint(onWall - wallNormal * 0.04f, wallNormal, Vector3.up, 0.2f * Scale);
        }

        // ---- WRITHING / DEATH THROES ------------------------------------------
        private void Writhe()
        {
            // amp grows as the down time runs, is scaled between 0.6 and 1 by slow Perlin noise,
            // and is then multiplied by the configured death-throe strength.
            float amp = Mathf.Clamp01(downTimer / downDuration) * (0.6f + 0.4f * Mathf.PerlinNoise(Time.time * 0.8f, noiseSeed)) * Cfg.DeathThroesStrength.Value;
            float t = Time.time * 2.3f + noiseSeed;

            // knees drawn in toward the body
            if (kneeL != null) Pull(kneeL, torso.position - BodyUp() * 0.15f * Scale, 18f * amp);
            // The right knee is pulled a little less than the left, so the curl is uneven.
            if (kneeR != null) Pull(kneeR, torso.position - BodyUp() * 0.15f * Scale, 14f * amp);

            // whole body twisting back and forth around its own axis
            Vector3 up = BodyUp();
            // The twist swings sinusoidally by up to 34 times amp, and the hip follows at 70
            // percent so the body turns as a whole.
            float twist = Mathf.Sin(Time.time * 1.6f + noiseSeed) * 34f * amp;
            torso.AddTorque(up * twist, ForceMode.Acceleration);
            if (hip != null) hip.AddTorque(up * twist * 0.7f, ForceMode.Acceleration);

            // the limbs seizing - arms weaker than legs
            Twitch(legL, t, 8f * amp);
            // The offset phases stop the four limbs from twitching in step.
            Twitch(legR, t + 13f, 8f * amp);
            Twitch(armL, t + 27f, 4f * amp);
            Twitch(armR, t + 41f, 4f * amp);

            // the occasional upward jerk of head and chest
            if (head != null && Mathf.PerlinNoise(t * 0.4f, 3f) > 0.55f)
            {
                // The jerk fires only while a separate noise channel is above 0.55, so it comes in
                // irregular bursts.
                head.AddForce(Vector3.up * 11f * amp, ForceMode.Acceleration);
                torso.AddForce(Vector3.up * 4f * amp, ForceMode.Acceleration);
            }

            // hands to the wound
            if (Cfg.WoundClutch.Value) ClutchWounds(0.9f * amp + 0.2f);
        }

        // ---- BELLY CRAWL ------------------------------------------------------
        private void StartCrawl()
        {
            // The crawl heads away from the target if there is one, then along the flattened body
            // axis, then along deathDir as a last resort.
            Vector3 away = Vector3.zero;
            if (data.targetMainRig != null) away = Flat(torso.position - data.targetMainRig.position);   // away from its target
            if (away.sqrMagnitude < 0.01f) away = Flat(BodyUp());
            if (away.sqrMagnitude < 0.01f) away = deathDir;
            // Up to 0.4 of random horizontal jitter is added to the direction, and the leading arm
            // is chosen by coin flip.
            crawlDir = (Flat(away).normalized + Flat(UnityEngine.Random.insideUnitSphere) * 0.4f).normalized;
            crawlCycle = 0f;
            crawlLeft = UnityEngine.Random.value < 0.5f;
            planted = false;
        }

        private void Crawl(float dt)
        {
            // k is progress through the down state, and s reaches full strength at k = 0.625
            // because of the 1.6 factor.
            float k = Mathf.Clamp01(downTimer / downDuration);
            float s = Mathf.Clamp01(k * 1.6f) * Cfg.CrawlStrength.Value;

            // a step every so often, from one arm to the other
            float stepTime = Mathf.Lerp(1.2f, 0.75f, k);
            // Steps get quicker as k rises; k of 0.5 gives a step time of 0.975 s.
            crawlCycle += dt / stepTime;
            if (crawlCycle >= 1f)
            {
                // Subtracting 1 keeps the overshoot. Each new step swaps arms, unplants the hand
                // and turns the heading by up to 12 degrees.
                crawlCycle -= 1f;
                crawlLeft = !crawlLeft;
                planted = false;
                crawlDir = Quaternion.Euler(0f, UnityEngine.Random.Range(-12f, 12f), 0f) * crawlDir;
            }

            // If one hand is missing, the other does all the driving. With neither hand there is
            // nothing to crawl with.
            Rigidbody driving = crawlLeft ? (handL != null ? handL : handR) : (handR != null ? handR : handL);
            Rigidbody bracing = (driving == handL) ? handR : handL;
            if (driving == null) return;

            Vector3 spine = torso.position - Vector3.up * 0.15f * Scale;

            // The first 45 percent of each cycle is the reach, and the rest is the plant and drag.
            if (crawlCycle < 0.45f)
            {
                Pull(driving, spine + crawlDir * 0.7f * Scale + Vector3.up * 0.1f * Scale, 65f * s);  // reach out
                if (head != null) head.AddForce(Vector3.up * 10f * s, ForceMode.Acceleration);        // chin up
                if (bracing != null) Pull(bracing, spine - crawlDir * 0.05f * Scale, 25f * s);
            }
            else
            {
                if (!planted)
                {
                    planted = true;
                    // The plant point is fixed on the first planted frame. From then on a stiff
                    // spring (140 stiffness, 18 damping, capped at 160) holds the hand there while
                    // the body is hauled forward.
                    plantPoint = driving.position;
                    // A bloody handprint has a 45 percent chance per plant, needs blood above 0.3
                    // and needs ground within reach below the hand.
                    if (Cfg.Handprints.Value && BloodFXFor != null && BloodLevel > 0.3f && UnityEngine.Random.value < 0.45f
                        && BloodFX.GroundBelow(driving.position + Vector3.up * 0.3f, 1f, out var gp, out var gn))
                        BloodFXFor.Handprint(gp, gn, crawlDir, 0.2f * Scale);
                }
                Vector3 err = plantPoint - driving.position;
                driving.AddForce(Vector3.ClampMagnitude(err * 140f - driving.velocity * 18f, 160f), ForceMode.Acceleration);

                // rigs is cleared by a sever, so it is rebuilt here before use.
                if (rigs == null) CacheRigs();
                for (int i = 0; i < rigs.Length; i++)
                {
                    Rigidbody rb = rigs[i];
                    if (rb == null || rb == driving || rigSupport[i] < 1f) continue;
                    rb.AddForce((crawlDir * 16f + Vector3.up * 3.5f) * s, ForceMode.Acceleration);
                }

                // The knee on the side opposite the driving arm drags backward and slightly
                // upward.
                Rigidbody trail = crawlLeft ? kneeR : kneeL;
                if (trail != null) trail.AddForce((-crawlDir) * 6f * s + Vector3.up * 2f * s, ForceMode.Acceleration);
            }

            Twitch(legL, Time.time * 1.7f + noiseSeed, 2f * s);
            // Early in the down state the head is weighed down.
            if (k < 0.15f && head != null) head.AddForce(Vector3.down * 4f, ForceMode.Acceleration);
        }

        private void StepToward(Vector3 dir, float push, float lift, float dt, float minStep, float maxStep)
        {
            // Knees alternate, and each push lasts a random time between minStep and maxStep.
            stepTimer -= dt;
            if (stepTimer <= 0f)
            {
                stepTimer = UnityEngine.Random.Range(minStep, maxStep);
                stepLeft = !stepLeft;
            }
            Rigidbody leg = stepLeft ? kneeL : kneeR;
            if (leg != null) leg.AddForce(Flat(dir).normalized * push + Vector3.up * lift, ForceMode.Acceleration);
        }

        private void Twitch(Rigidbody r, float t, float amp)
        {
            if (r == null) return;
            // Three Perlin samples, each shifted to roughly -0.5 to 0.5, give a smoothly wandering
            // torque axis as t advances.
            Vector3 n = new Vector3(
                Mathf.PerlinNoise(t, 0.3f) - 0.5f,
                Mathf.PerlinNoise(0.7f, t) - 0.5f,
                Mathf.PerlinNoise(t, t * 0.5f) - 0.5f);
            r.AddTorque(n * amp * 2f, ForceMode.Acceleration);
        }

        // the direction of the body, measured from the hip to the head; falls back to
        // the torso's up axis when either is missing.
        public Vector3 BodyUp()
        {
            if (head != null && hip != null)
            {
                Vector3 d = head.position - hip.position;
                // The squared-length guard falls back to the torso axis when the head and hip
                // coincide.
                if (d.sqrMagnitude > 1e-4f) return d.normalized;
            }
            return torso.transform.up;
        }

        // torque that rights BodyUp toward world up, damped by angular velocity
        private void Upright(Rigidbody r, float strength)
        {
            if (strength <= 0f) return;
            // BodyUp crossed with world up gives the axis that rotates the body toward vertical.
            // Damping is 8 percent of strength.
            Vector3 axis = Vector3.Cross(BodyUp(), Vector3.up);
            r.AddTorque(axis * strength - r.angularVelocity * strength * 0.08f, ForceMode.Acceleration);
        }

        // Velocity-matched PD toward a point, relative to the torso's motion, with the force clamped.
        private void Pull(Rigidbody r, Vector3 target, float kp)
        {
            // Damping uses velocity relative to the torso, so moving the whole body isn't
            // resisted. With kp 50 and an error of 0.5, the spring term is 25 before damping, and
            // the total is capped at 60.
            if (r == null || kp <= 0f) return;
            Vector3 err = target - r.position;
            Vector3 relVel = r.velocity - torso.velocity;
            Vector3 force = err * kp - relVel * (kp * 0.12f);
            r.AddForce(Vector3.ClampMagnitude(force, kp * 1.2f), ForceMode.Acceleration);
        }

        // ---- PROCEDURAL SKELETON GRAPH ---------------------------------------
        private bool EnsureGraph()
        {
            // Once built, the graph is kept and not rebuilt; severed parts are filtered out later
            // through the severed set. It counts as usable only when more than three bodies are
            // reachable.
            if (adj != null) return depth.Count > 3;
            adj = new Dictionary<Rigidbody, List<Rigidbody>>();
            depth = new Dictionary<Rigidbody, int>();
            Rigidbody[] all = (holder != null && holder.AllRigs != null) ? holder.AllRigs : GetComponentsInChildren<Rigidbody>();

            HashSet<Rigidbody> set = new HashSet<Rigidbody>();
            foreach (Rigidbody rb in all) if (rb != null) set.Add(rb);
            foreach (Rigidbody rb in set)
            {
                // Each joint links both bodies in both directions. Self-links and connections to
                // bodies outside the unit are ignored.
                foreach (var j in rb.GetComponents<Joint>())
                {
                    Rigidbody cb = (j != null) ? j.connectedBody : null;
                    if (cb == null || cb == rb || !set.Contains(cb)) continue;
                    Link(rb, cb);
                    Link(cb, rb);
                }
            }

            Queue<Rigidbody> q = new Queue<Rigidbody>();
            // Torso and hip both start at depth 0, and every reachable body gets its hop count
            // from them. Bodies that can't be reached get no depth, so Depth returns -1 for them.
            void seed(Rigidbody r) { if (r != null) { depth[r] = 0; q.Enqueue(r); } }
            seed(torso);
            if (hip != null && hip != torso) seed(hip);
            while (q.Count > 0)
            {
                Rigidbody cur = q.Dequeue();
                if (!adj.TryGetValue(cur, out var nbrs)) continue;
                foreach (Rigidbody nb in nbrs)
                {
                    if (!depth.ContainsKey(nb)) { depth[nb] = depth[cur] + 1; q.Enqueue(nb); }
                }
            }
            return depth.Count > 3;
        }

        private void Link(Rigidbody a, Rigidbody b)
        {
            // Lists start with room for four neighbours, and duplicate links from several joints
            // are ignored.
            if (!adj.TryGetValue(a, out var list)) adj[a] = list = new List<Rigidbody>(4);
            if (!list.Contains(b)) list.Add(b);
        }

        private int Depth(Rigidbody r)
        {
            return (r != null && depth != null && depth.TryGetValue(r, out int d)) ? d : -1;
        }

        /// <summary>
        /// This wrapper builds the graph on demand for callers outside the class.
        /// </summary>
        internal Rigidbody ParentOfPublic(Rigidbody r)
        {
            EnsureGraph();
            return ParentOf(r);
        }

        private bool IsLimb(Rigidbody r)
        {
            // Any reachable, unsevered body below the core counts as a limb, whatever its depth.
            return r != null && !severed.Contains(r) && Depth(r) >= 1;
        }

        private bool IsHeadPart(Rigidbody r)
        {
            if (r == null) return false;
            if (r == head) return true;
            string n = r.name.ToLowerInvariant();
            // Bodies whose names contain head or neck, in any case, count as head parts even when
            // they aren't the head reference.
            return n.Contains("head") || n.Contains("neck");
        }

        /// <summary>
        /// The parent is the first neighbour with the smallest depth strictly below r's. This gives
        /// null for core bodies at depth 0 and for unreached bodies at -1.
        /// </summary>
        private Rigidbody ParentOf(Rigidbody r)
        {
            if (r == null || adj == null || !adj.TryGetValue(r, out var nbrs)) return null;
            int d = Depth(r);
            Rigidbody best = null;
            int min = d;
            foreach (Rigidbody nb in nbrs)
            {
                int nd = Depth(nb);
                if (nd >= 0 && nd < min) { min = nd; best = nb; }
            }
            return best;
        }

        private Rigidbody UpOne(Rigidbody r, float chance)
        {
            int d = Depth(r);
            // At depth 3 or more, the walk always climbs one level, and then climbs another with
            // the given chance as long as it doesn't reach the core; from depth 4 it ends at 3 or
            // 2.
            if (d >= 3) { r = ParentOf(r) ?? r; d--; }
            if (d >= 2 && UnityEngine.Random.value < chance)
            {
                Rigidbody p = ParentOf(r);
                if (p != null && Depth(p) >= 1) return p;
            }
            return r;
        }

        private Rigidbody DownOne(Rigidbody r, float chance)
        {
            // With the given chance, the walk moves to the first unsevered child one level deeper
            // that has further neighbours of its own; end bodies are never chosen.
            if (UnityEngine.Random.value >= chance || adj == null || !adj.TryGetValue(r, out var nbrs))
                return r;
            int d = Depth(r);
            foreach (Rigidbody nb in nbrs)
            {
                if (Depth(nb) != d + 1 || severed.Contains(nb)) continue;
                if (adj.TryGetValue(nb, out var nb2) && nb2.Count > 1) return nb;
            }
            return r;
        }

        private List<Rigidbody> LimbRoots()
        {
            // Limb roots are the unsevered bodies at depth 1, the ones joined straight to the
            // torso or hip. Their order follows dictionary enumeration.
            List<Rigidbody> r = new List<Rigidbody>(6);
            if (depth == null) return r;
            foreach (var kv in depth)
            {
                if (kv.Value != 1) continue;
                Rigidbody rb = kv.Key;
                if (rb == null || severed.Contains(rb) || rb == torso || rb == hip) continue;
                r.Add(rb);
            }
            return r;
        }

        private Rigidbody NearestLimbRoot(Vector3 p, Rigidbody except = null)
        {
            Rigidbody best = null;
            float bd = float.MaxValue;
            foreach (Rigidbody rb in LimbRoots())
            {
                if (rb == except) continue;
                // Distance is measured to each root's world centre of mass, compared squared.
                float d = (rb.worldCenterOfMass - p).sqrMagnitude;
                if (d < bd) { bd = d; best = rb; }
            }
            return best;
        }

        private void AddAllLimbs(List<Rigidbody> list)
        {
            foreach (Rigidbody rb in LimbRoots()) if (!list.Contains(rb)) list.Add(rb);
        }

        /// <summary>
        /// A depth-first walk from root that doesn't cross back through parent and skips severed
        /// bodies. It returns null if the walk reaches the torso or hip, so a cut can't take the
        /// core with it.
        /// </summary>
        private HashSet<Rigidbody> Subtree(Rigidbody root, Rigidbody parent)
        {
            HashSet<Rigidbody> set = new HashSet<Rigidbody>();
            Stack<Rigidbody> st = new Stack<Rigidbody>();
            st.Push(root); set.Add(root);
            while (st.Count > 0)
            {
                Rigidbody cur = st.Pop();
                if (cur == torso || cur == hip) return null;
                if (!adj.TryGetValue(cur, out var nbrs)) continue;
                foreach (Rigidbody nb in nbrs)
                {
                    if (nb == parent || nb == null || severed.Contains(nb)) continue;
                    if (set.Add(nb)) st.Push(nb);
                }
            }
            return set;
        }

        private void ProcessSevers()
        {
            // Orders still tearing stay in place and the index moves on. Any other order is
            // removed and its cut completed, and all of this runs only while the gore budget
            // allows.
            int i = 0;
            while (i < severQueue.Count && Gore.Budget())
            {
                SeverOrder order = severQueue[i];
                // Tearing continues only while the rig exists, isn't severed, ShouldTear agrees,
                // the tear is started or already running, and order.at hasn't passed. Otherwise
                // the order falls through to a full sever.
                if (order.rig != null && !severed.Contains(order.rig) && ShouldTear(order)
                    && (order.tearing || BeginTear(order)) && Time.time < order.at)
                { TearStep(order); i++; continue; }
                severQueue.RemoveAt(i);
                Rigidbody rb = order.rig;
                // The cut needs a usable graph, because the parent and subtree come from it.
                if (rb == null || severed.Contains(rb) || !EnsureGraph()) continue;

                // flush pending deformation before the rig changes
                DeformFlushNow();

                Rigidbody parent = ParentOf(rb);
                if (parent == null || severed.Contains(parent)) continue;
                HashSet<Rigidbody> gone = Subtree(rb, parent);
                if (gone == null || gone.Count == 0) continue;

                // The lost-part flags are worked out from the subtree before the references are
                // cleared below.
                bool lostHead = gone.Contains(head) || IsHeadPart(rb);
                bool lostLegL = (legL != null && gone.Contains(legL)) || (kneeL != null && gone.Contains(kneeL));
                bool lostLegR = (legR != null && gone.Contains(legR)) || (kneeR != null && gone.Contains(kneeR));
                bool lostArmL = (armL != null && gone.Contains(armL)) || (handL != null && gone.Contains(handL));
                bool lostArmR = (armR != null && gone.Contains(armR)) || (handR != null && gone.Contains(handR));

                Stump stump = Gore.Sever(this, rb, parent, gone, order.dir, order.launch, order.power);
                if (stump == null) continue;

                SpawnSinews(stump, order);
                Diag.Severs++;
                Vector3 cutPos = stump.parent.transform.TransformPoint(stump.local);
                // The third argument rises with power within 0.75 to 1; power 1 gives 0.87.
                Sfx.Play(Sfx.Kind.Rip, cutPos, Mathf.Clamp(0.75f + order.power * 0.12f, 0.75f, 1f), 0f);
                Sfx.Play(Sfx.Kind.Crack, cutPos, 0.7f, UnityEngine.Random.Range(0.02f, 0.08f));
                // Every cut body joins severed, which removes it from graph queries and from the
                // hand-free checks.
                foreach (Rigidbody gr in gone) { severed.Add(gr); BodyWounds.Hide(this, gr); }
                stumps.Add(stump);
                Sfx.Play(Sfx.Kind.Spurt, cutPos, 0.9f, 0.12f);
                if (!data.Dead) NoteInjury(ClutchKind.Stump, stump.parent, cutPos,
                    stump.parent.transform.TransformDirection(stump.localOut), 1.0f, stump);

                // remember which parts are gone
                LostHead |= lostHead; LostLegL |= lostLegL; LostLegR |= lostLegR; LostArmL |= lostArmL; LostArmR |= lostArmR;
                // References to removed parts are cleared, so the reflexes above skip them.
                if (gone.Contains(head)) head = null;
                if (gone.Contains(legL)) legL = null;
                if (gone.Contains(legR)) legR = null;
                if (gone.Contains(kneeL)) kneeL = null;
                if (gone.Contains(kneeR)) kneeR = null;
                if (gone.Contains(armL)) armL = null;
                if (gone.Contains(armR)) armR = null;
                if (gone.Contains(handL)) handL = null;
                if (gone.Contains(handR)) handR = null;
                // Clearing rigs makes CacheRigs recompute the support weights without the cut
                // bodies.
                rigs = null;
                // The wound moves to the stump on the parent, which is where Clutch aims the
                // hands.
                woundRig = parent;
                woundLocal = stump.local;
                woundTimer = 6f;
                BloodLevel = 1f;

                if (!data.Dead)
                {
                    if (lostHead)
                    {
                        // Losing the head kills a living unit through its health handler.
                        if (data.healthHandler != null) data.healthHandler.Die(null);
                    }
                    else
                    {
                        // Bleeding adds 0.06 for a leg loss and 0.045 otherwise, reduced to 75
                        // percent for deeper cuts; a depth-2 arm cut adds 0.03375 times the
                        // configured rate. Repeated cuts accumulate.
                        float bleed = (lostLegL || lostLegR) ? 0.06f : 0.045f;
                        if (Depth(rb) >= 2) bleed *= 0.75f;
                        maimBleedRate += bleed * Cfg.BleedOutRate.Value;
                        nextBleedTick = Time.time + 0.5f;
                        // Control drops to at most 0.1, which makes Stagger's stumble factor at
                        // least 0.8, and the stagger lasts at least 1.4 s.
                        data.ragdollControl = Mathf.Min(data.ragdollControl, 0.1f);
                        staggerTimer = Mathf.Max(staggerTimer, 1.4f);
                        if ((lostLegL || lostLegR) && data.canFall) KnockDown(2.0f);
                    }
                }

                OverhaulManager.ReportHit(stump.parent.transform.TransformPoint(stump.local), 1f, data.Dead);
            }
        }
    }
}

/*
 * Drives a unit's late-frame physical behaviour: keeping severed parts parked at their stumps,
 * bleed damage ticks and stump blood effects, maimed crawling, temporary caps on ragdoll control,
 * a wall-catch sequence, and persona-flavoured voice lines. LateUpdate applies the muscle cap each
 * frame, and WallCap supplies phase-specific caps to other code. FindSurface picks a wall point
 * and normal, BeginWallCatch fills the shared w-prefixed state, and WallStep then advances Catch
 * to Slide to end, calling WallHand for each gripping hand. HoldMuscles and MuscleCap share three
 * fields (floor, hold end, recovery end) that only grow later in time. Obsolete-member warnings
 * are silenced for the whole file.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// For each stump with a parent and a hidden set, moves every hidden rigidbody onto the
        /// stump's world point. The point is recomputed from the parent's transform on each call,
        /// so the parts follow the body as it moves.
        /// </summary>
        void KeepSeveredParked()
        {
            for (int i = 0; i < stumps.Count; i++)
            {
                var s = stumps[i];
                if (s.parent == null || s.hidden == null) continue;
                Vector3 at = s.parent.transform.TransformPoint(s.local);
                foreach (var r in s.hidden)
                {
                    if (r == null) continue;
                    // The bodies are made kinematic so physics cannot pull them away between
                    // calls. The flag is written only when it is not already set.
                    if (!r.isKinematic)
                    {
                        r.isKinematic = true;
                    }
                    r.transform.position = at;
                }
            }
        }

        /// <summary>
        /// The next tick is scheduled before the early return, so a missing health handler or zero
        /// max health still waits 0.5 s instead of retrying every frame.
        /// </summary>
        void BleedOutTick()
        {
            nextBleedTick = Time.time + 0.5f;
            if (data.healthHandler == null || data.maxHealth <= 0f) return;
            // The flag is raised only for the duration of the damage call and cleared in finally,
            // even if TakeDamage throws.
            HitContext.BleedTick = true;
            // Each tick deals (maimBleedRate + woundBleed) * maxHealth * 0.5, so with ticks 0.5 s
            // apart the rates are fractions of max health per second. Example: 0.04 + 0.02 with
            // maxHealth 100 gives 3 damage per tick.
            try
            {
                ((Damagable)data.healthHandler).TakeDamage(
                    (maimBleedRate + woundBleed) * data.maxHealth * 0.5f,
                    Vector3.zero, null, default(DamageType));
                // A factor of about 0.975 per tick gives a half-life of roughly 28 ticks, about 14
                // s. Tiny values snap to zero.
                woundBleed *= Mathf.Exp(-0.025f);
                if (woundBleed < 0.0008f) woundBleed = 0f;

                float clot = Cfg.ClotSeconds.Value;
                if (clot > 0.01f)
                {
                    // This decays the rate as exp(-t / ClotSeconds) with t = 0.5 per tick.
                    // Example: ClotSeconds 10 multiplies the rate by about 0.951 each tick. At
                    // 0.01 or less, the maim bleed never clots.
                    maimBleedRate *= Mathf.Exp(-0.5f / clot);
                    if (maimBleedRate < 0.002f) maimBleedRate = 0f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bleed-out: " + e.Message); }
            finally { HitContext.BleedTick = false; }
        }
        void MaimedCrawl(float dt)
        {
            // While maimed, the unit is knocked down if it can fall and its ragdoll control is
            // capped at 0.3.
            if (data.canFall) KnockDown(0.35f);
            data.ragdollControl = Mathf.Min(data.ragdollControl, 0.3f);
            // With neither hand left, the unit writhes instead of crawling.
            if (handL == null && handR == null) { Writhe(); return; }
            if (Time.time >= nextCrawlAim)
            {
                // A new crawl is started at random intervals of 2.5 to 5 s.
                nextCrawlAim = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                StartCrawl();
            }
            // These are rewritten on every call, so they hold these fixed values for as long as
            // the crawl continues.
            downDuration = 10f; downTimer = 7.5f;
            Crawl(dt);
        }
        /// <summary>
        /// Each stump has two stages. In its first 1.8 s it emits a continuous jet. Until its life
        /// runs out it also emits timed pulses of squirt, sound and drip.
        /// </summary>
        void StumpBleeding(float time)
        {
            var fx = BloodFXFor;
            float lifetime = Mathf.Max(1f, Cfg.StumpBleedSeconds.Value);
            for (int i = 0; i < stumps.Count; i++)
            {
                var s = stumps[i];
                if (s.parent == null) continue;
                float age = time - s.start;
                // After death, life shrinks to the time since death plus 35% of the lifetime.
                // Example: lifetime 10 s and dead for 1 s gives min(10, 4.5) = 4.5. Because age
                // counts from the stump's start, a stump older than that stops at once.
                float life = data.Dead ? Mathf.Min(lifetime, time - DeathTime + lifetime * 0.35f) : lifetime;
                if (age < 1.8f)
                {
                    // Brutality 0 to 2 maps linearly to a 0.5 to 1.5 jet multiplier. Lerp clamps,
                    // so values 2 to 3 all give 1.5, and 1 gives 1.0.
                    float brut = Mathf.Clamp(Cfg.Brutality.Value, 0f, 3f);
                    Vector3 o = s.parent.transform.TransformPoint(s.local);
                    Vector3 od = s.parent.transform.TransformDirection(s.localOut);
                    {
                        // The jet strength falls linearly to zero over 1.8 s. The sine ripple
                        // keeps it between 0.5 and 1.0 of that.
                        float t = 1f - age / 1.8f;
                        float mod = 0.75f + 0.25f * Mathf.Sin(time * 25f);
                        fx.Jet(o, od, s.parent.velocity, t * mod * s.intensity * Mathf.Lerp(0.5f, 1.5f, brut/2f));
                    }
                }
                // Pulses are skipped once the stump has outlived its life, or before the next
                // pulse time.
                if (age > life || time < s.nextPulse) continue;
                // k runs from 1 down to 0 over the life, so squirt strength falls from 1.2 to 0.45
                // times the intensity.
                float k = Mathf.Clamp01(1f - age / life);
                Vector3 point = s.parent.transform.TransformPoint(s.local);
                Vector3 dir = s.parent.transform.TransformDirection(s.localOut);
                fx.Squirt(point, dir, s.parent.velocity, (0.45f + 0.75f * k) * s.intensity);
                // About half the pulses make a sound, at 0.3 to 0.7 volume scaled by the intensity
                // clamped to 1.
                if (UnityEngine.Random.value < 0.5f)
                    Sfx.Play(Sfx.Kind.Spurt, point, (0.3f + 0.4f * k) * Mathf.Clamp01(s.intensity), 0f);
                if (UnityEngine.Random.value < 0.35f) fx.Drip(point, s.parent.velocity);
                // A living unit pulses every 0.18 to 0.32 s; a dead one pulses more slowly.
                s.nextPulse = time + (data.Dead ? UnityEngine.Random.Range(0.35f, 0.6f) : UnityEngine.Random.Range(0.18f, 0.32f));
            }
        }

        /// <summary>
        /// Requests a cap on ragdoll control that holds at a floor, then eases back to 1. The floor
        /// never rises above the cap in force now, and both end times only move later. Example: if
        /// the current cap is 0.4 and 0.6 is requested, the floor stays 0.4.
        /// </summary>
        void HoldMuscles(float floor, float hold, float recover)
        {
            float now = Time.time;
            float f = MuscleCap(now);
            muscleFloor = Mathf.Min(floor, f);
            muscleHoldEnd = Mathf.Max(muscleHoldEnd, now + hold);
            muscleRecoverEnd = Mathf.Max(muscleRecoverEnd, muscleHoldEnd + recover);
        }
        /// <summary>
        /// Returns the floor during the hold, 1 after recovery, and a linear ramp in between.
        /// Example: floor 0.2, hold ending at 1 s, recovery ending at 3 s gives 0.6 at t = 2.
        /// </summary>
        float MuscleCap(float t)
        {
            if (t >= muscleRecoverEnd) return 1f;       // eased off: no cap left
            if (t < muscleHoldEnd) return muscleFloor;  // sustained jerk
            return Mathf.Lerp(muscleFloor, 1f, (t - muscleHoldEnd)
                / Mathf.Max(0.01f, muscleRecoverEnd - muscleHoldEnd));
        }

        void ApplyMuscleHold()
        {
            // Nothing is applied to dead units or once recovery is over.
            if (data == null || data.Dead || Time.time >= muscleRecoverEnd) return;
            float f = MuscleCap(Time.time);
            if (BeastStands) f = Mathf.Max(f, BeastMuscleFloor); // beasts never slip off their feet
            // The cap only lowers ragdoll control; it never raises it.
            if (data.ragdollControl > f) data.ragdollControl = f;
        }
        void LateUpdate()
        {
            // V52Late runs whenever the unit is initialized. The muscle steps run only with
            // physics enabled, with the hold cap applied before ApplyMortalMuscles and DriveLate.
            if (initialized && data != null) V52Late();
            if (initialized && Cfg.PhysicsEnabled.Value && data != null)
            {
                ApplyMuscleHold();
                ApplyMortalMuscles();
                DriveLate();
            }
            // EyesLate runs last inside its own try, so its exceptions go to EyeFault instead of
            // leaving LateUpdate.
            if (initialized && data != null) try { EyesLate(); } catch (Exception e) { EyeFault(e); }
        }
        /// <summary>
        /// Vector3 is a struct, so the caller's vector keeps its y.
        /// </summary>
        public static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        /// <summary>
        /// Casts 24 horizontal rays: 12 at 30° steps from the chest, and 12 offset by 15° from a
        /// point 70% of the way toward the hip. Only non-trigger, static or kinematic,
        /// surface-flagged colliders with near-vertical faces (|normal.y| ≤ 0.6) count. Score is
        /// distance, scaled by 0.6 when the ray lies within about 72° of prefer. Example: a 1.0 m
        /// hit in the preferred direction scores 0.6 and beats a 0.8 m hit elsewhere. Returns false
        /// with zeroed outputs when nothing is found.
        /// </summary>
        bool FindSurface(float range, Vector3 prefer, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero; normal = Vector3.zero;
            if (torso == null) return false;
            prefer = Flat(prefer);
            // A near-zero prefer means no preferred direction.
            bool wantCenter = prefer.sqrMagnitude > 0.01f;
            if (wantCenter) prefer.Normalize();
            float best = float.MaxValue;
            bool found = false;
            Vector3 chestP = torso.position;
            // Without a hip, the lower origin is estimated at 0.4 × Scale below the chest.
            Vector3 hipP = hip != null ? hip.position : chestP - Vector3.up * 0.4f * Scale;
            for (int heightPass = 0; heightPass < 2; heightPass++)
            {
                Vector3 origin = heightPass == 0 ? chestP : Vector3.Lerp(chestP, hipP, 0.7f);
                for (int i = 0; i < 12; i++)
                {
                    float yaw = i * 30f + (heightPass == 1 ? 15f : 0f);
                    Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    // The shared hits buffer bounds how many hits each ray can return.
                    int n = Physics.RaycastNonAlloc(origin, dir, hits, range, BloodFX.EnvMask, QueryTriggerInteraction.Ignore);
                    for (int j = 0; j < n; j++)
                    {
                        var h = hits[j]; var c = h.collider;
                        if (c == null || c.isTrigger) continue;
                        if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                        if (!BloodFX.IsSurface(c)) continue;
                        if (Mathf.Abs(h.normal.y) > 0.6f) continue;
                        float score = h.distance * ((wantCenter && Vector3.Dot(dir, prefer) > 0.3f) ? 0.6f : 1f);
                        if (score < best) { best = score; point = h.point; normal = h.normal; found = true; }
                    }
                }
            }
            return found;
        }
        /// <summary>
        /// Starts a catch only when no wall phase is running and the normal has a usable horizontal
        /// part, which rules out floors and ceilings. A catch with alive true lasts 0.7 to 1.2 s;
        /// otherwise it lasts 1 to 1.6 s. wBuckle marks a fraction of the catch where WallCap
        /// briefly weakens the grip.
        /// </summary>
        void BeginWallCatch(Vector3 point, Vector3 normal, bool alive)
        {
            if (wPhase != WallPhase.None || torso == null) return;
            Vector3 flat = Flat(normal);
            if (flat.sqrMagnitude < 0.01f) return;
            float t = Time.time;
            wDone = false;
            wPhase = WallPhase.Catch;
            wPhaseStart = t;
            wPhaseEnd = t + (alive ? UnityEngine.Random.Range(0.7f, 1.2f) : UnityEngine.Random.Range(1f, 1.6f));
            wAlive = alive;
            wPoint = point;
            wNormal = flat.normalized;
            wallPoint = point;
            wallNormal = wNormal;
            wBuckle = UnityEngine.Random.Range(0.25f, 0.55f);
            Vector3 gp, gn;
            // Ground height is taken within 3 × Scale below the torso, or else assumed 1.3 × Scale
            // below it.
            wGround = BloodFX.GroundBelow(torso.position, 3f * Scale, out gp, out gn) ? gp.y : torso.position.y - 1.3f * Scale;
            // A hand is used if it exists and is not severed, and is free or the catch is not
            // alive.
            wUseL = handL != null && !severed.Contains(handL) && (FreeL() || !alive);
            wUseR = handR != null && !severed.Contains(handR) && (FreeR() || !alive);
            // When alive is false, both hands are usable and clutchKind is non-zero, there is a
            // 45% chance one hand is dropped, chosen evenly.
            if (!alive && wUseL && wUseR && clutchKind != 0 && UnityEngine.Random.value < 0.45f)
            {
                if (UnityEngine.Random.value < 0.5f) wUseL = false; else wUseR = false;
            }
            // A living unit with no free hand falls back to its intact left hand. With no hand at
            // all, the catch is cancelled.
            if (!wUseL && !wUseR && alive) wUseL = handL != null && !severed.Contains(handL);
            if (!wUseL && !wUseR) { wPhase = WallPhase.None; return; }
            // When alive is false, mortalUntil is extended to 0.5 s past the catch.
            if (!alive) mortalUntil = Mathf.Max(mortalUntil, wPhaseEnd + 0.5f);
            if (Cfg.SoundEnabled.Value) Sfx.Play(Sfx.Kind.Thud, torso.position, 0.45f, 0f);
            Diag.WallCatches++;
            OverhaulManager.ReportDrama(Position, alive ? 2f : 4f);
        }
        /// <summary>
        /// Destroys both grip joints and clears the phase. wDone is left for the caller to set.
        /// </summary>
        void EndWall()
        {
            if (wGripL != null) Destroy(wGripL); if (wGripR != null) Destroy(wGripR);
            wGripL = wGripR = null; wPhase = WallPhase.None;
        }
        bool WallGripped(Rigidbody hand) =>
            hand != null && ((hand == handL && wGripL != null) || (hand == handR && wGripR != null));
        /// <summary>
        /// During Catch, baseCap is ignored: the cap is 0.62, dropping to 0.3 within ±0.08 of
        /// wBuckle. Example: a 1 s catch with buckle 0.4 gives 0.3 from 0.32 to 0.48 s. During
        /// Slide, the cap ramps from 0.4 to 0 but never exceeds baseCap.
        /// </summary>
        float WallCap(float t, float baseCap)
        {
            if (wPhase == WallPhase.Catch)
            {
                float start = wPhaseStart;
                float d = Mathf.Max(0.1f, wPhaseEnd - start);
                float u = Mathf.Clamp01((t - start) / d);
                return Mathf.Abs(u - wBuckle) < 0.08f ? 0.3f : 0.62f;
            }
            if (wPhase == WallPhase.Slide)
            {
                float start = wPhaseStart;
                float d = Mathf.Max(0.1f, wPhaseEnd - start);
                float u = Mathf.Clamp01((t - start) / d);
                return Mathf.Min(baseCap, Mathf.Lerp(0.4f, 0f, u));
            }
            return baseCap;
        }
        void WallStep(float dt)
        {
            if (wPhase == WallPhase.None) return;
            // The sequence ends if the unit dies or loses its torso, if a catch begun as alive
            // turns Mortal, or if the unit is downed.
            if (data == null || data.Dead || torso == null || (wAlive && Mortal) || Downed) { EndWall(); return; }
            float t = Time.time;
            float s = Scale;
            // Since -wNormal points into the wall face, outward points from the unit toward the
            // wall.
            Vector3 outward = -wNormal;
            // Despite its name, up is horizontal: the tangent along the wall face. gap is the
            // torso's distance from the wall plane along the normal.
            Vector3 up = Vector3.Cross(Vector3.up, wNormal).normalized;
            float gap = Vector3.Dot(torso.position - wPoint, wNormal);
            if (t >= wPhaseEnd)
            {
                // When a catch with alive false ends, it turns into a slide, and the slide speed
                // lets the higher anchor reach 0.35 × Scale above the ground in time, covering at
                // least 0.3 × Scale. Example: anchor 1.5, ground 0, Scale 1, 2 s gives 1.15 / 2 =
                // 0.575 per second.
                if (wPhase == WallPhase.Catch && !wAlive)
                {
                    wPhase = WallPhase.Slide;
                    wPhaseStart = t;
                    wPhaseEnd = t + UnityEngine.Random.Range(1.6f, 2.6f);
                        float remain = Mathf.Max(0.3f * s,
                            Mathf.Max(wAnchorL.y, wAnchorR.y) - (wGround + 0.35f * s));
                        wSlideSpeed = remain / (wPhaseEnd - wPhaseStart);
                    mortalUntil = Mathf.Max(mortalUntil, wPhaseEnd + 0.3f);
                    wallContact = true; wallContactStart = t;
                    HeroDirector.Chatter(this, HeroDirector.SayDowned, 0.3f);
                }
                else
                {
                    // A finished slide marks wDone; a finished living catch instead pushes the
                    // unit off along the wall normal.
                    bool wasAlive = wAlive;
                    wDone = !wAlive; EndWall();
                    if (wasAlive) SetDrive(wNormal, 0.7f, wNormal, 160f, 0.35f, true, false);
                    return;
                }
            }
            // Straying more than 1.4 × Scale from the wall aborts the sequence.
            if (gap > 1.4f * s) { EndWall(); return; }
            bool sliding = wPhase == WallPhase.Slide;
            float slideU = Mathf.Clamp01((t - wPhaseStart) / Mathf.Max(0.1f, wPhaseEnd - wPhaseStart));
            // While sliding, the facing turns up to halfway from the wall toward the tangent.
            Vector3 dir = sliding ? Vector3.Slerp(outward, up, slideU * 0.5f) : outward;
            // The unit moves toward the wall only during the catch, and only when farther than
            // 0.55 × Scale.
            SetDrive((gap > 0.55f * s && !sliding) ? outward : Vector3.zero,
                (gap > 0.55f * s && !sliding) ? 0.3f : 0f, dir, 140f, 0.1f, true, false);
            // Falling is blocked 0.2 s at a time during the catch. Adding 0 during the slide lets
            // this lapse.
            if (data.canFall) data.cantFallForSeconds = Mathf.Max(data.cantFallForSeconds, sliding ? 0f : 0.2f);
            // Hand targets sit 0.22 × Scale above the torso while catching and level with it while
            // sliding. The left target is a little higher and spread to the opposite side from the
            // right.
            float desired = (sliding ? 0f : 0.22f) * s;
            if (wUseL) WallHand(handL, ref wGripL, ref wAnchorL, WallPointNear(torso.position + Vector3.up * (desired + 0.08f * s) - up * 0.3f * s), sliding, dt, wSmearL);
            if (wUseR) WallHand(handR, ref wGripR, ref wAnchorR, WallPointNear(torso.position + Vector3.up * desired + up * 0.3f * s), sliding, dt, wSmearR);
            // This acts like a spring toward a rest gap: a pull of 0 to 5 as the gap goes from
            // 0.28 to 0.68 × Scale, and a push of 0 to 6 as it shrinks from 0.25 to 0.15 × Scale.
            // Between 0.25 and 0.28 there is no force.
            float follow = Mathf.Clamp01((gap - 0.28f * s) / (0.4f * s));
            torso.AddForce(outward * 5f * follow - outward * 6f * Mathf.Clamp01((0.25f * s - gap) / (0.1f * s)), ForceMode.Acceleration);
            // Only the positive half of the sine lifts, giving a periodic heave, weaker during the
            // slide.
            torso.AddForce(Vector3.up * Mathf.Max(0, Mathf.Sin(t * 5f + noiseSeed)) * (sliding ? 2f : 3.5f), ForceMode.Acceleration);
            if (head != null) head.AddForce(outward * 2.5f + Vector3.down * (sliding ? 3f : 1.5f), ForceMode.Acceleration);
            if (sliding)
            {
                torso.AddForce(Vector3.down * 3f, ForceMode.Acceleration);
                // The torso smears only when close to the wall and when BloodLevel is above 0.15.
                if (Cfg.Smears.Value && BloodFXFor != null && gap < 0.6f * s && BloodLevel > 0.15f)
                {
                    Vector3 contact = WallPointNear(torso.position);
                    BloodFXFor.SmearPoint(wallSmearKey, contact - wNormal * 0.035f, wNormal, 0.28f * s, BloodLevel);
                }
            }
        }
        /// <summary>
        /// Without a joint, the hand is pulled toward its target and grips once within 0.14 ×
        /// Scale, but never while sliding. With a joint, a slide moves the world anchor down. If
        /// the joint breaks, Unity destroys it, the reference then compares equal to null, and the
        /// hand regrips only outside a slide.
        /// </summary>
        void WallHand(Rigidbody hand, ref SpringJoint grip, ref Vector3 anchor, Vector3 target, bool sliding, float dt, object smearKey)
        {
            if (hand == null || severed.Contains(hand)) return;
            float s = Scale;
            if (grip == null)
            {
                Pull(hand, target, 120f);
                if ((hand.position - target).sqrMagnitude < 0.14f * s * (0.14f * s) && !sliding)
                {
                    anchor = WallPointNear(hand.position) - wNormal * 0.01f;
                    grip = hand.gameObject.AddComponent<SpringJoint>();
                    grip.autoConfigureConnectedAnchor = false;
                    grip.anchor = Vector3.zero;
                    // With no connected body, connectedAnchor is a world-space point.
                    grip.connectedBody = null; // world anchored
                    grip.connectedAnchor = anchor;
                    // Stiffness scales with the hand plus 60% of the torso mass, at least 1.
                    // Example: hand 1, torso 5 gives eff 4, spring 1040, damper 72, break force
                    // 3600.
                    float eff = Mathf.Max(1f, hand.mass + torso.mass * 0.6f);
                    grip.spring = 260f * eff; grip.damper = 18f * eff;
                    grip.minDistance = 0f; grip.maxDistance = 0.02f * s;
                    grip.enableCollision = false;
                    grip.breakForce = 900f * eff;
                    Handprint(hand.position, anchor);
                    if (Cfg.SoundEnabled.Value) Sfx.Play(Sfx.Kind.Pat, anchor, 0.35f, 0f);
                }
            }
            else if (sliding)
            {
                // Each step drops the anchor by the slide speed, randomised by ±30%. Perlin noise
                // adds a small sideways wander along the wall.
                float drop = wSlideSpeed * dt * UnityEngine.Random.Range(0.7f, 1.3f);
                Vector3 chaos = Vector3.Cross(Vector3.up, wNormal).normalized;
                anchor += Vector3.down * drop + chaos * (Mathf.PerlinNoise(Time.time * 2f, noiseSeed) - 0.5f) * 0.02f * s;
                // The anchor stops 0.3 × Scale above the ground, so the hands settle instead of
                // sinking through the floor.
                anchor.y = Mathf.Max(anchor.y, wGround + 0.3f * s);
                grip.connectedAnchor = anchor;
                if (Cfg.Smears.Value && BloodFXFor != null && BloodLevel > 0.15f)
                    BloodFXFor.SmearPoint(smearKey, anchor - wNormal * 0.025f, wNormal, 0.1f * s, BloodLevel);
            }
        }
        // ---------------- PERSONA ----------------
        static Persona RollPersona()
        {
            // Weights are Steady 26, Veteran 12, Rookie 16, Hothead 12, Joker 9, Caretaker 9 and
            // Stoic 9, out of 100. The leftover 7 also goes to Veteran, making it 19%. Example: r
            // = 40 passes Steady and Veteran with 2 left, then goes negative at Rookie. Leader is
            // never rolled here.
            if (!Cfg.Personalities.Value) return Persona.Steady;
            float r = UnityEngine.Random.value * 100f;
            if ((r -= 26f) < 0) return Persona.Steady;
            if ((r -= 12f) < 0) return Persona.Veteran;
            if ((r -= 16f) < 0) return Persona.Rookie;
            if ((r -= 12f) < 0) return Persona.Hothead;
            if ((r -= 9f) < 0) return Persona.Joker;
            if ((r -= 9f) < 0) return Persona.Caretaker;
            if ((r -= 9f) < 0) return Persona.Stoic;
            return Persona.Veteran;
        }
        /// <summary>
        /// Each persona maps only the line kinds it uses. Stoic has no entry, so lookups for it
        /// always miss.
        /// </summary>
        static Dictionary<Persona, Dictionary<Line, string[]>> BuildPools()
        {
            return new Dictionary<Persona, Dictionary<Line, string[]>>
            {
                { Persona.Steady, new Dictionary<Line, string[]> {
                    { Line.Kill, new[] { "Tango down.", "Next.", "One less.", "Stay down.", "Target neutralised." } },
                    { Line.Hurt, new[] { "Just a scratch.", "I've had worse.", "Ngh... keep moving.", "Took one. I'm good." } },
                    { Line.AllyDown, new[] { "Man down! Keep your heads!", "Damn it. Stay focused!", "We lost one. Eyes front." } },
                    { Line.UnderFire, new[] { "Return fire!", "Heads down, they're ranging us.", "Contact, hold position!", "Watch that flank!" } },
                    { Line.Victory, new[] { "Area secure.", "That's the last of them.", "Good work, all of you.", "Check your ammo. Stay sharp." } },
                    { Line.Contact, new[] { "Contact front!", "Enemy sighted, weapons free!", "Here they come. Steady." } },
                    { Line.Rally, new[] { "Steady! Breathe and aim!", "Stay with me, soldier!", "Eyes on me! You're fine!" } },
                }},
                { Persona.Rookie, new Dictionary<Line, string[]> {
                    { Line.Kill, new[] { "I got one! I actually got one!", "Did... did I get him?", "Oh God, I hit him!", "Is he... is he dead?" } },
                    { Line.Hurt, new[] { "I'm hit! I'm HIT!", "Mom! MOM!", "It hurts so bad!", "Am I dying?! Am I dying?!" } },
                    { Line.AllyDown, new[] { "No no no no!", "He was just here!", "Oh God, oh God...", "Is he okay?! IS HE OKAY?!" } },
                    { Line.UnderFire, new[] { "They're shooting at ME!", "I don't wanna die!", "Make it stop!", "Where are they?! WHERE?!" } },
                    { Line.Scared, new[] { "I'm too young for this!", "I wanna go home!", "This isn't like training!", "I can't feel my hands..." } },
                    { Line.Victory, new[] { "We... we did it?", "I'm alive... I'm alive!", "Is it over? Please say it's over.", "I need to sit down..." } },
                    { Line.Contact, new[] { "There's so many of them!", "Oh no, here they come!", "Is that... is that them?" } },
                }},
                { Persona.Hothead, new Dictionary<Line, string[]> {
                    { Line.Kill, new[] { "YEAH! Who's next?!", "Come on! COME ON!", "Get some!", "That's what you get!" } },
                    { Line.Hurt, new[] { "That all you got?!", "You'll pay for that!", "Is that it?! IS THAT IT?!" } },
                    { Line.AllyDown, new[] { "You're DEAD for that!", "RAAAGH!", "I'll rip you apart!" } },
                    { Line.UnderFire, new[] { "Come out and fight!", "Cowards!", "Shoot straight, idiots!" } },
                    { Line.Charge, new[] { "RAAAAAGH!", "CHAAAARGE!", "With me! Kill them all!" } },
                    { Line.Taunt, new[] { "Come on then!", "Is that it?!", "Fight me!", "Come here and say that!" } },
                    { Line.Victory, new[] { "HA! Who's next?!", "Is that all?! Bring more!", "Too easy!" } },
                    { Line.Contact, new[] { "Finally! Let's go!", "There they are! GET THEM!", "Fresh meat!" } },
                }},
                { Persona.Joker, new Dictionary<Line, string[]> {
                    { Line.Kill, new[] { "Bet that stung!", "Oops.", "Ten points!", "Should've ducked!" } },
                    { Line.Hurt, new[] { "Ow! Rude!", "That's gonna leave a mark.", "Hey! I just got this armour!" } },
                    { Line.UnderFire, new[] { "Missed me!", "You call that aiming?", "Too slow!" } },
                    { Line.Taunt, new[] { "Over here, sweetheart!", "Your mother fights better!", "Yoo-hoo!" } },
                    { Line.Victory, new[] { "Easy money!", "Drinks are on me!", "Was that it?" } },
                    { Line.AllyDown, new[] { "Not funny... not funny at all.", "Hey... buddy?" } },
                    { Line.Contact, new[] { "Party's here!", "Oh good, visitors." } },
                }},
                { Persona.Caretaker, new Dictionary<Line, string[]> {
                    { Line.AllyDown, new[] { "Hold on, I'm coming!", "Stay with me!", "I've got you!" } },
                    { Line.Hurt, new[] { "I'm fine, help them!", "Don't worry about me!" } },
                    { Line.Victory, new[] { "Everyone okay? Sound off!", "Check the wounded!", "Is anyone hurt?" } },
                    { Line.Kill, new[] { "Sorry...", "Stay down, please." } },
                }},
                { Persona.Veteran, new Dictionary<Line, string[]> {
                    { Line.Kill, new[] { "Down.", "..." } },
                    { Line.Hurt, new[] { "Hm.", "..." } },
                    { Line.AllyDown, new[] { "..." } },
                    { Line.Victory, new[] { "...", "Done." } },
                }},
                { Persona.Leader, new Dictionary<Line, string[]> {
                    { Line.Contact, new[] { "Contact front! Open fire!", "Here they come! Steady!", "On my mark... FIRE!" } },
                    { Line.Rally, new[] { "Hold the line!", "On me! ON ME!", "Steady, lads!" } },
                    { Line.Charge, new[] { "Forward! FORWARD!", "With me! Charge!" } },
                    { Line.Victory, new[] { "Victory! Well done!", "The field is ours!" } },
                    { Line.AllyDown, new[] { "Man down! Keep fighting!", "Medic! Close the gap!" } },
                    { Line.UnderFire, new[] { "Find cover! Return fire!", "Suppressing fire! Now!" } },
                }},
            };
        }
        string[] PersonaPool(Line l)
        {
            Dictionary<Line, string[]> pool;
            string[] arr;
            // Returns null when the persona or that line kind is absent, which lets Voice fall
            // back.
            if (Pools.TryGetValue(Character, out pool) && pool.TryGetValue(l, out arr)) return arr;
            return null;
        }
        internal void Voice(Line l, string[] fallback, float chance)
        {
            string[] pool = PersonaPool(l);
            string[] use;
            // With both a persona pool and a fallback, the pool is used 75% of the time. With only
            // one, that one is used, and with neither, nothing is said.
            if (pool != null && (fallback == null || UnityEngine.Random.value < 0.75f)) use = pool;
            else use = fallback;
            // The chance is scaled by TalkMul and clamped to 1.
            if (use != null) HeroDirector.Chatter(this, use, Mathf.Clamp01(chance * TalkMul));
        }
        void MaybeCallContact(float enemyDist, OverhaulUnit enemy)
        {
            // A call needs the enemy within 32 × Scale and at least 0.8 s of battle time.
            if (unit == null || enemy == null || enemyDist > 32f * Scale || OverhaulManager.BattleTime < 0.8f) return;
            int team = (int)unit.Team;
            float last;
            // contactCalled keeps the time of the last call per team. A time at or after the
            // battle start means this team has already called this battle.
            if (contactCalled.TryGetValue(team, out last) && last >= OverhaulManager.BattleStartTime) return;
            // Leaders and Veterans always call; others call 35% of the time. A skipped roll
            // records nothing, so a later check may still call.
            if (Character != Persona.Leader && Character != Persona.Veteran && UnityEngine.Random.value > 0.35f) return;
            contactCalled[team] = Time.time;
            Gesture(enemy.Position - Position); // point at the threat
            Voice(Line.Contact, SayContact, 1f);
        }
    }
}

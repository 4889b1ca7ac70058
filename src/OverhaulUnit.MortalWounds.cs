/*
 * Turns a lethal hit into a timed dying act for a ragdoll unit. TryBeginMortal decides whether the
 * hit qualifies, picks a window length and a death style through SetupDeathAct, and resets the
 * shared act state (mortalStart, mortalUntil, style, buckles, wall flags). MortalStep then
 * advances the act one step at a time: it caps muscle control through MortalCap, steers the body
 * per style through SetDrive, MortalWall or KneelPose, and adds droop and reaching in MortalBody.
 * When the window runs out it hands over to BeginDowned or EndMortal. ReleaseFromAct tears the act
 * down again, and Spring is the acceleration-based pull shared by the kneel code.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.Environment;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // Holds a dying body on its knees: springs the hip, torso, head and legs toward a kneeling pose
        // over the ground sampled below it.
        internal void KneelPose(Vector3 face, float lean, float k, float floor = 0.12f)
        {
            // A zero or negative strength k returns before any force is applied, as does a missing
            // hip or torso or a body that is not kneeling.
            if (!kneeling || hip == null || torso == null || k <= 0f) return;
            float now = Time.time, h = kneelHipH;
            // The ground is resampled at most every 0.25 s, casting from 0.3 hip-heights above the
            // hip down 3 hip-heights. A miss keeps the last kneelGroundY.
            if (now >= kneelGroundAt)
            {
                kneelGroundAt = now + 0.25f;
                if (BloodFX.GroundBelow(hip.position + Vector3.up * 0.3f * h, 3f * h, out Vector3 hit, out _))
                    kneelGroundY = hit.y;
            }
            float g = kneelGroundY;
            Vector3 f = Flat(face);
            // A vertical or zero facing flattens to nearly nothing, so the current facing is used
            // instead. Cross(up, f) then gives the sideways axis, which points right of f.
            if (f.sqrMagnitude < 1e-4f) f = FacingNow();
            f.Normalize();
            Vector3 s = Vector3.Cross(Vector3.up, f);
            HoldMuscles(floor, 0.2f, 0.5f);
            // Raised to at least 0.3 s on every call, so it never runs out while the pose is held.
            data.cantFallForSeconds = Mathf.Max(data.cantFallForSeconds, 0.3f);
            data.lastPos = Vector3.zero;
            // Sink over the first half second. The anchor is chased a little rather than pinned, so a
            // body still being pushed slides instead of fighting the springs.
            float rise = Mathf.SmoothStep(0f, 1f, (now - kneelStart) / 0.5f);
            // If the hip drifts more than 0.35 hip-heights sideways, the anchor moves along the
            // drift until the gap is exactly that. With h = 1 and a 0.5 drift, the anchor moves
            // 0.15 toward the hip.
            Vector3 off = Flat(hip.position - kneelAnchor);
            float max = 0.35f * h;
            if (off.magnitude > max) kneelAnchor += off.normalized * (off.magnitude - max);
            // Height is dropped here; every vertical target is built from the sampled ground g
            // instead.
            Vector3 anchor = new Vector3(kneelAnchor.x, 0f, kneelAnchor.z);
            // Goes from a full hip-height down to 0.52 of it as rise reaches 1. With h = 1, at
            // 0.25 s SmoothStep gives 0.5 and the target is 0.76.
            float hipTarget = Mathf.Lerp(h, 0.52f * h, rise);
            // A gravity factor of 1.15 more than cancels gravity, so the hip gets slight lift on
            // top of the spring.
            Spring(hip, new Vector3(anchor.x, g + hipTarget, anchor.z), 100f * k, 1.15f);
            float lr = lean * Mathf.Deg2Rad;
            // Tilts the torso direction lean degrees from vertical toward f: 0 is upright and 90
            // is flat forward.
            Vector3 tu = Vector3.up * Mathf.Cos(lr) + f * Mathf.Sin(lr);
            Spring(torso, hip.position + tu * kneelTorsoUp, 80f * k, 1f);
            if (head != null)
            {
                // The head leans 0.35 rad further forward than the torso.
                float hl = lr + 0.35f;
                Vector3 hu = Vector3.up * Mathf.Cos(hl) + f * Mathf.Sin(hl);
                Spring(head, torso.position + hu * kneelHeadUp, 50f * k, 1f);
            }
            float stance = 0.11f * h;                        // knees ~22 cm apart at 2 m, scaled to the unit
            // The knees sit 0.1 hip-heights ahead of the anchor, one on each side of it along s.
            Vector3 knees = anchor + f * 0.1f * h;
            KneelLeg(legL, kneeL, knees - s * stance, g, f, h, k, rise);
            KneelLeg(legR, kneeR, knees + s * stance, g, f, h, k, rise);
            // Cancel leftover spin.
            torso.AddTorque(-torso.angularVelocity * 3f * k, ForceMode.Acceleration);
        }

        /// <summary>
        /// Pulls the thigh toward the midpoint between hip and knee and the shin toward a foot
        /// behind the knee. Each target is blended from the part's current position by down, so at
        /// down = 0 the spring force is zero and only damping acts. Severed or missing parts are
        /// skipped.
        /// </summary>
        private void KneelLeg(Rigidbody thigh, Rigidbody shin, Vector3 kneeXZ, float g,
                              Vector3 f, float h, float k, float down)
        {
            Vector3 knee = new Vector3(kneeXZ.x, g + 0.05f * h, kneeXZ.z);   // sit the joint on the floor
            if (thigh != null && !severed.Contains(thigh))
            {
                // Without a hip, the thigh's own position stands in for it.
                Vector3 mid = Vector3.Lerp(hip != null ? hip.position : thigh.position, knee, 0.5f);
                Spring(thigh, Vector3.Lerp(thigh.position, mid, down), 60f * k, 0.6f);
            }
            if (shin != null && !severed.Contains(shin))
            {
                Vector3 foot = knee - f * 0.24f * h + Vector3.up * 0.02f * h; // shin reaches back and flat
                Spring(shin, Vector3.Lerp(shin.position, foot, down), 60f * k, 0f);
            }
        }

        // Damped spring toward a target, with part of gravity cancelled.
        private static void Spring(Rigidbody r, Vector3 target, float kp, float gravity)
        {
            // Missing and kinematic bodies are ignored, so callers need not check.
            if (r == null || r.isKinematic) return;
            // Damping is 0.8 of the critical value 2√kp for a unit-mass acceleration spring. With
            // kp = 100 the damping term is 16 times the velocity.
            Vector3 a = (target - r.position) * kp - r.velocity * (2f * Mathf.Sqrt(kp) * 0.8f);
            // With kp = 100 the acceleration is capped at 90.
            a = Vector3.ClampMagnitude(a, kp * 0.8f + 10f);   // caps spikes while settling
            // A gravity factor of 1 cancels gravity fully, 0.6 partly, and 0 leaves it untouched.
            r.AddForce(a - Physics.gravity * gravity, ForceMode.Acceleration);
        }

        // Returns true when this hit becomes a mortal wound instead of a death.
        internal bool TryBeginMortal(Unit damager, bool violent, Vector3 hitDir)
        {
            // A false return lets the hit kill as usual.
            if (!Init() || data == null || data.Dead) return false;
            if (Mortal)                                          // already wounded — top it up or finish
            {
                // A bleed tick keeps the window open; a violent hit, a third hit or heavy overkill ends it.
                if (HitContext.BleedTick) return true;
                // Only non-bleed hits count. With maxHealth 100, overkill means health below -400.
                mortalHits++;
                if (violent || mortalHits >= 3 || data.health < -data.maxHealth * 4f)
                { ReleaseFromAct(); mortalEnded = true; return false; }
                // A null damager keeps the earlier one.
                if (damager != null) mortalDamager = damager;
                return true;
            }
            // Units ruled out here die at once, as does any unit when either setting is off.
            if (violent || LostHead || LegsGone || hip == null || IsSpecialUnit || (unit != null && unit.IsRider)
                || (legL == null && legR == null) || !Cfg.PhysicsEnabled.Value || !Cfg.MortalWounds.Value) return false;

            // lo is at least 0.8 s and hi at least lo, so the range is never inverted. With
            // DyingMin 0.5 and DyingMax 0.3, both become 0.8 and len is 0.8.
            float lo = Mathf.Max(0.8f, Cfg.DyingMin.Value);
            float hi = Mathf.Max(lo, Cfg.DyingMax.Value);
            float len = Random.Range(lo, hi);
            // Resets every per-act field, so a new act starts clean, including its hit count.
            mortalStart = Time.time; mortalUntil = Time.time + len; mortalDamager = damager;
            mortalDirPending = true; mortalHits = 0;
            wallContact = false; downed = false; DraggedBy = null;
            lurchSeed = Random.value * 100f;
            // The first buckle comes 0.7–1.4 s into the act.
            nextBuckle = Time.time + Random.Range(0.7f, 1.4f); buckleUntil = 0f;
            staggerTimer = 0f;
            bool lastStand = RollLastStand(violent);
            // Only a unit that is not making a last stand has its attacks paused, its weapons
            // blocked and a chance to drop what it holds.
            if (!lastStand)
            {
                if (data.weaponHandler != null) data.weaponHandler.StopAttacksFor(len + 2f);
                BlockWeapons();
                if (Holding != null && Random.value < Cfg.DropWeaponChance.Value)
                {
                    // Any exception from letting go is ignored so the act still starts.
                    try { Holding.LetGoOfAll(); } catch { }
                }
            }
            EndUpper(); EndLower();
            // The unit wants to be hidden unless it is making a last stand.
            hideWanted = !lastStand;
            SetupDeathAct(len, hitDir);
            SetLastStandWindow(mortalStart, len);
            MortalImpact(hitDir);
            HeroDirector.Chatter(this, HeroDirector.SayPain, 0.45f);
            Diag.MortalActs++;
            OverhaulManager.ReportDrama(Position, 3f);
            return true;
        }

        // Starts a mortal wound and goes straight to the downed state.
        internal bool ForceDowned()
        {
            // An existing act is refused, because TryBeginMortal would count this as a further
            // hit.
            if (!Init() || data == null || data.Dead || Mortal) return false;
            // Starts an act with no damager, not violent, and aimed behind the current facing. The
            // unit and setting exclusions still apply.
            if (!TryBeginMortal(null, false, -FacingNow())) return false;
            // Skips the staggering window and goes straight to the downed setup.
            BeginDowned();
            return true;
        }

        // Ends the mortal act and any downed state.
        internal void ReleaseFromAct()
        {
            // Drops the kneel and wall poses and zeroes mortalUntil.
            hideWanted = false;
            EndWall(); EndKneel();
            mortalUntil = 0f;
            // A crawling downed unit falls back to Limp with its timer reset.
            if (downed) { downed = false; EndDeathCrawl(); if (down == DownState.Crawl) { down = DownState.Limp; downTimer = 0f; } }
            DraggedBy = null;
            StopDrive();
            HideFromEnemies(false);
        }

        private void SetupDeathAct(float duration, Vector3 hitDir)
        {
            // The direction falls back from the hit, to the torso's horizontal velocity, to behind
            // the torso. Anything under 0.1 in length counts as none.
            deathDir = Flat(hitDir);
            if (deathDir.sqrMagnitude < 0.01f) deathDir = Flat(torso.velocity);
            if (deathDir.sqrMagnitude < 0.01f) deathDir = -Flat(torso.transform.forward);
            deathDir = deathDir.normalized;
            spinSign = Random.value < 0.5f ? -1f : 1f;
            handLOnWall = handROnWall = false;
            wallSmearing = false;
            // Blood level is raised to at least 0.6, never lowered.
            BloodLevel = Mathf.Max(BloodLevel, 0.6f);
            MeasureStance();
            // A wall is looked for only when WallStumble is on, within 3.6 × Scale.
            hasWall = Cfg.WallStumble.Value && FindWall(3.6f * Scale);
            wDone = false;
            // With DeathVariety on, the chances are Wall by WallCatchChance if a wall is found,
            // otherwise Reel 36%, Stumble 24%, Knees 20% and Spin 20%. With DeathVariety off, r is
            // 0 and the style is always Reel.
            if (hasWall && Random.value < Cfg.WallCatchChance.Value) style = DeathStyle.Wall;
            else
            {
                float r = Cfg.DeathVariety.Value ? Random.value : 0f;
                style = r < 0.36f ? DeathStyle.Reel : r < 0.6f ? DeathStyle.Stumble : r < 0.8f ? DeathStyle.Knees : DeathStyle.Spin;
            }
            dyingDuration = duration; dyingTimer = duration;
            // Staying on the knees needs the Knees style, NmOn, DieOnKnees, a non-beast unit, and
            // a 60% roll.
            kneesStay = style == DeathStyle.Knees && NmOn && Cfg.DieOnKnees.Value && !IsBeast && Random.value < 0.6f;
            ChooseGrab();
            // An ally grab overrides every style except Wall.
            if (grabMode == GrabMode.Ally && style != DeathStyle.Wall) style = DeathStyle.Ally;
        }

        // The most muscle control the body may keep at time t: a short weak start, a rise, then a fade
        // to nothing over the last 30% of the window, lowered further by the death style and by buckles.
        private float MortalCap(float t)
        {
            // A downed body gets no muscle at all.
            if (downed) return 0f;
            float total = Mathf.Max(0.1f, mortalUntil - mortalStart), age = t - mortalStart;
            float p = Mathf.Clamp01(age / total);
            // The first two steps use seconds and the last two use the window fraction. In a 4 s
            // window: 0.3 at 0.1 s, 0.48 at 0.33 s, 0.56 at 2 s, and a drop from 0.52 to 0.45 at p
            // = 0.7, then down to 0 at the end.
            float cap = age < 0.16f ? 0.3f
                      : age < 0.5f ? Mathf.Lerp(0.3f, 0.66f, (age - 0.16f) / 0.34f)
                      : p < 0.7f ? Mathf.Lerp(0.66f, 0.52f, p / 0.7f)
                      : Mathf.Lerp(0.45f, 0f, (p - 0.7f) / 0.3f);
            switch (style)
            {
                case DeathStyle.Knees:
                    // After the opening stumble, the kneel holds 0.34 until p = 0.8, then fades
                    // from 0.3 to 0.
                    if (p > 0.18f)
                        cap = Mathf.Min(cap, p < 0.8f ? 0.34f : Mathf.Lerp(0.3f, 0f, (p - 0.8f) / 0.2f));
                    break;

                case DeathStyle.Wall:
                    // During the catch, the wall logic decides; once the catch is done there is no
                    // muscle. After a plain contact, muscle fades from 0.48 to 0 over the time
                    // left, spread over at least 0.3 s.
                    if (wPhase != WallPhase.None) cap = WallCap(t, cap);
                    else if (wDone) cap = 0f;
                    else if (wallContact)
                    {
                        float w = Mathf.Clamp01((t - wallContactStart) / Mathf.Max(0.3f, mortalUntil - wallContactStart));
                        cap = Mathf.Min(cap, Mathf.Lerp(0.48f, 0f, w));
                    }
                    break;

                case DeathStyle.Ally:
                    // Holding the ally limits muscle to 0.35.
                    if (reachHand != null && HasGrip(reachHand)) cap = Mathf.Min(cap, 0.35f);
                    break;
            }
            if (t < buckleUntil) cap = Mathf.Min(cap, 0.24f);    // brief loss of muscle
            return cap;
        }

        private void ApplyMortalMuscles()
        {
            // Only ever lowers ragdollControl, so anything setting it higher is pulled back to the
            // cap each step.
            if (!Mortal || data == null || data.Dead) return;
            float cap = MortalCap(Time.time);
            if (data.ragdollControl > cap) data.ragdollControl = cap;
        }

        // Uneven stride strength: a sine beat roughened by noise, kept between 0.12 and 1.
        private float Lurch(float t)
        {
            // The beat runs from 0.1 to 1 with a period of about 1.2 s and the noise adds ±0.25.
            // The raw sum of -0.15 to 1.25 is then clamped.
            float beat = 0.55f + 0.45f * Mathf.Sin(t * 5.2f + lurchSeed);
            float rough = (Mathf.PerlinNoise(t * 1.3f, lurchSeed) - 0.5f) * 0.5f;
            return Mathf.Clamp(beat + rough, 0.12f, 1f);
        }

        /// <summary>
        /// Rotates about the vertical axis; positive degrees turn clockwise seen from above.
        /// </summary>
        private static Vector3 Turn(Vector3 v, float degrees) => Quaternion.Euler(0f, degrees, 0f) * v;

        private Vector3 FacingNow()
        {
            // Prefers the character's forward object, then the torso's forward; a near-vertical
            // result falls back to deathDir.
            Vector3 f = data.characterForwardObject != null
                ? Flat(data.characterForwardObject.forward)
                : Flat(torso.transform.forward);
            return f.sqrMagnitude > 1e-4f ? f.normalized : deathDir;
        }

        private void MortalStep(float dt)
        {
            float now = Time.time;
            if (downed) { DownedStep(dt); return; }
            if (now >= mortalUntil)
            {
                // When the window ends, the unit goes down if a downed time is configured, it has
                // a hip, and it is not staying on its knees; otherwise the act ends.
                if (Cfg.DownedMax.Value > 0.1f && hip != null && !kneesStay) BeginDowned();
                else EndMortal();
                return;
            }
            // The flag clears only when a hit lands within 0.3 s; until then it stays pending.
            // Wall and Ally keep their own heading.
            if (mortalDirPending && now - lastHitTime < 0.3f)     // the hit that started it is the direction
            {
                mortalDirPending = false;
                if (style != DeathStyle.Wall && style != DeathStyle.Ally && lastHitDir.sqrMagnitude > 0.01f)
                    deathDir = Flat(lastHitDir).normalized;
            }
            float total = Mathf.Max(0.1f, mortalUntil - mortalStart), age = now - mortalStart;
            float p = Mathf.Clamp01(age / total);
            dyingTimer = mortalUntil - now;

            // Intermittent buckles rather than a steady posture.
            if (now >= nextBuckle && p < 0.68f && style != DeathStyle.Knees && wPhase == WallPhase.None)
            {
                buckleUntil = now + Random.Range(0.14f, 0.24f);
                nextBuckle = now + Random.Range(0.8f, 1.7f);
            }
            // Runs after scheduling, so a buckle that starts this step caps muscle at once.
            ApplyMortalMuscles();
            // Falling is held off until p = 0.62; in Knees only during the opening stumble.
            if (p < 0.62f && (style != DeathStyle.Knees || p <= 0.18f))
                data.cantFallForSeconds = Mathf.Max(data.cantFallForSeconds, 0.2f);
            // Lurching gait: the stride strength breathes and a slow drift turns the direction.
            float lurch = Lurch(age);
            // Slow noise in roughly -1..1 that bends the path and the facing.
            float drift = (Mathf.PerlinNoise(age * 0.45f, lurchSeed + 7f) - 0.5f) * 2f;

            switch (style)
            {
                case DeathStyle.Reel:
                    // Moves along deathDir while facing back against it, at a strength from 1.15
                    // to 0.6 times lurch, with lurch floored at 0.4.
                    if (p < 0.35f) // backwards recoil that decelerates into a stumble
                        SetDrive(deathDir, Mathf.Lerp(1.15f, 0.6f, p / 0.35f) * Mathf.Max(0.4f, lurch),
                                 -deathDir, 90f);
                    else if (p < 0.8f) // off-balance, still shuffling
                    {
                        // Drift bends the path up to ±85° and the facing up to ±50°.
                        Vector3 outDir = Turn(deathDir, drift * 85f);
                        SetDrive(outDir, (0.35f + 0.35f * lurch) * Mathf.Lerp(1f, 0.6f, p),
                                 Turn(deathDir, drift * 50f), 45f);
                    }
                    else // final fall-over: release the drive
                        SetDrive(Vector3.zero, 0f, FacingNow(), 0f);
                    break;

                case DeathStyle.Stumble:
                    if (p < 0.8f)
                    {
                        // A gentler bend of up to ±35°, facing the way it walks.
                        Vector3 outDir = Turn(deathDir, drift * 35f);
                        SetDrive(outDir, Mathf.Lerp(1f, 0.45f, p) * lurch, outDir, 70f);
                    }
                    else
                    {
                        SetDrive(Vector3.zero, 0f, FacingNow(), 0f);
                        // Torque about the horizontal axis across deathDir topples the released
                        // body.
                        torso.AddTorque(Vector3.Cross(Vector3.up, deathDir) * 10f, ForceMode.Acceleration);
                    }
                    break;

                case DeathStyle.Spin:
                    {
                        // At p = 0.5 the yaw is 90: facing turns 45° and the path goal has orbited
                        // 150°. The drive stops at p = 0.8.
                        float yaw = Mathf.Lerp(150f, 30f, p); // decaying spin through a stagger
                        Vector3 facing = Turn(FacingNow(), spinSign * yaw * 0.5f);
                        Vector3 pathfind = Turn(deathDir, spinSign * 300f * p); // goal orbits around
                        bool coast = p < 0.8f;
                        SetDrive(pathfind, (coast ? 0.55f : 0f) * lurch, facing, yaw * 1.6f);
                        break;
                    }

                case DeathStyle.Knees:
                    // Staggers along deathDir facing backward for the first 18%.
                    if (p < 0.18f) SetDrive(deathDir, 0.5f, -deathDir, 60f); // brief stumble first
                    else
                    {
                        SetDrive(Vector3.zero, 0f, FacingNow(), 0f);
                        if (p < 0.8f)
                        {
                            if (!kneeling) BeginKneel();
                            // The lean sways between 12° and 32°, with a small yaw wobble.
                            KneelPose(FacingNow(), 22f + Mathf.Sin(age * 1.7f + noiseSeed) * 10f, 0.75f);
                            torso.AddTorque(Vector3.up * Mathf.Sin(age * 2f + noiseSeed) * 3f, ForceMode.Acceleration);
                        }
                        else if (kneesStay)
                        {
                            if (!kneeling) BeginKneel();
                            // Leans further forward over the last 20% of the window.
                            KneelPose(FacingNow(), Mathf.Lerp(28f, 50f, (p - 0.8f) / 0.2f), 0.75f);
                        }
                        else // let go of the kneel and tip over
                        {
                            EndKneel();
                            // spinSign decides whether the body tips forward or backward.
                            Vector3 back = spinSign > 0f ? FacingNow() : -FacingNow();
                            torso.AddTorque(Vector3.Cross(Vector3.up, back) * 12f, ForceMode.Acceleration);
                        }
                    }
                    break;

                case DeathStyle.Wall:
                    MortalWall(now, p, lurch);
                    break;

                case DeathStyle.Ally:
                    // Later steps then take the Reel branch.
                    if (grabAlly == null) { style = DeathStyle.Reel; break; }   // the ally is gone
                    {
                        Vector3 to = Flat(grabAlly.position - torso.position);
                        bool holding = reachHand != null && HasGrip(reachHand);
                        // Walks to the ally at 0.9 times lurch, floored at 0.4, and stops once the
                        // reach hand has a grip.
                        SetDrive(to, holding ? 0f : 0.9f * Mathf.Max(0.4f, lurch), to, 120f);
                    }
                    break;
            }

            MortalBody(p, age);
            MaybeGurgle(0.6f);
            // Pauses attacks for 0.5 s on every step, including during a last stand, whose start
            // skipped the longer pause.
            if (data.weaponHandler != null) data.weaponHandler.StopAttacksFor(0.5f);
        }

        // Staggers toward the wall found at the start of the act, brings a hand up as it nears, then
        // catches itself on the wall with both hands, leaving handprints and a smear of blood.
        private void MortalWall(float now, float p, float lurch)
        {
            // Signed distance of the torso from the wall plane along its normal.
            float a = Vector3.Dot(torso.position - wallPoint, wallNormal);
            Vector3 to = Flat(-wallNormal).normalized;
            if (wPhase != WallPhase.None) return;                  // the wall catch owns it now
            if (wDone)
            { SetDrive(Vector3.zero, 0f, to, 0f); return; }
            if (!wallContact)                                     // ---- reaching ----
            {
                // Strength goes from 1.1 to 0.7 times lurch, with lurch floored at 0.5.
                SetDrive(to, Mathf.Lerp(1.1f, 0.7f, p) * Mathf.Max(0.5f, lurch), to, 120f);
                // Between 1.8 and 0.85 × Scale from the wall, a free hand is raised, preferring
                // the right, unless it is kept for the wound.
                if (a < 1.8f * Scale && a >= 0.85f * Scale)        // hand comes up a moment before the body does
                {
                    Rigidbody h = FreeR() ? handR : FreeL() ? handL : null;
                    if (h != null && h != WoundHand())
                        Pull(h, WallPointNear(torso.position + Vector3.up * 0.3f * Scale), 45f);
                }
                // Closer than 0.85 × Scale counts as contact.
                if (a < 0.85f * Scale)
                {
                    BeginWallCatch(wallPoint, wallNormal, false);
                    if (wPhase != WallPhase.None)                  // the wall catch took over
                    {
                        wallContact = true; wallContactStart = now;
                        OverhaulManager.ReportDrama(Position, 3f);
                        return;
                    }
                    // Without a catch, the body leans on the wall, and the window is stretched so
                    // at least 1.7–2.6 s remain.
                    wallContact = true; wallContactStart = now;
                    wallBackTo = Random.value < 0.5f;              // backs toward the wall instead of leaning into it
                    mortalUntil = Mathf.Max(mortalUntil, now + Random.Range(1.7f, 2.6f));
                    OverhaulManager.ReportDrama(Position, 3f);
                }
                else if (p > 0.85f)                                // nothing within reach this close to the end
                    SetDrive(Vector3.zero, 0f, to, 0f);
                return;
            }
            // ---- in contact: hold on, then slide down ----
            float t = Mathf.Clamp01((now - wallContactStart) / Mathf.Max(0.3f, mortalUntil - wallContactStart));
            // Backing on: a 0.3 push facing away for the first 40%. Leaning in: 0.2 for the first
            // 30%. After that the drive is zero.
            if (wallBackTo) SetDrive(to, t < 0.4f ? 0.3f : 0f, -to, 140f);
            else SetDrive(to, t < 0.3f ? 0.2f : 0f, to, 120f);
            Vector3 across = Vector3.Cross(Vector3.up, wallNormal).normalized;
            // Hands sit 0.32 × Scale to either side, with the right one 0.15 × Scale higher.
            float up = Mathf.Lerp(0.25f, -0.3f, t) * Scale;       // reaches up, then hangs down onto it
            Vector3 left = WallPointNear(torso.position + Vector3.up * up - across * 0.32f * Scale),
                      right = WallPointNear(torso.position + Vector3.up * (up + 0.15f * Scale) + across * 0.32f * Scale);
            if (handL != null && handL != WoundHand())
            {
                Pull(handL, left, 90f);
                // A hand within about 0.22 m of its point counts as touching; each hand prints and
                // grips once per act.
                if (!handLOnWall && (handL.position - left).sqrMagnitude < 0.05f)
                {
                    handLOnWall = true;
                    Handprint(handL.position, left);
                    if (Cfg.DeathGrabs.Value) TryGrip(handL, handL.position, null, Random.Range(1f, 2f));
                }
            }
            if (handR != null && handR != WoundHand())
            {
                Pull(handR, right, 90f);
                if (!handROnWall && (handR.position - right).sqrMagnitude < 0.05f)
                {
                    handROnWall = true;
                    Handprint(handR.position, right);
                    if (Cfg.DeathGrabs.Value) TryGrip(handR, handR.position, null, Random.Range(1f, 2f));
                }
            }
            // Smears only while the torso is within 0.9 × Scale of the wall, placed 0.035 against
            // the normal.
            if (Cfg.Smears.Value && BloodFXFor != null && a < 0.9f * Scale)
            {
                Vector3 samp = WallPointNear(torso.position);      // the back, on the wall plane
                wallSmearing = true; lastWallSmear = samp;
                BloodFXFor.SmearPoint(wallSmearKey, samp - wallNormal * 0.035f, wallNormal, 0.3f * Scale,
                                      BloodLevel);
            }
        }

        // With a serious wound, the hand other than the reaching one is kept for the wound.
        private Rigidbody WoundHand()
        {
            // Returns null when no wound reaches severity 0.2 or the reach hand is neither hand.
            Wound w = WorstWound(null);
            if (w == null || w.severity < 0.2f) return null;
            if (reachHand == handL) return handR;
            if (reachHand == handR) return handL;
            return null;
        }

        private void MortalBody(float p, float age)
        {
            // Head droop grows from 1.5 to 6.5 m/s² across the window.
            if (head != null) head.AddForce(Vector3.down * (1.5f + 5f * p), ForceMode.Acceleration);
            Vector3 f = FacingNow();
            // A side-to-side roll about the facing axis in -1..1, growing with p.
            float rock = (Mathf.PerlinNoise(age * 0.9f, noiseSeed) - 0.5f) * 2f;
            torso.AddTorque(f * rock * 9f * (0.4f + p), ForceMode.Acceleration);

            // The reach hand goes for the ally while there is one to hold on to.
            if (grabMode == GrabMode.Ally && reachHand != null && grabAlly != null && p < 0.9f)
            {
                // Aims 0.15 × Scale above the ally, pulling and trying to grip on every step until
                // p = 0.9.
                Vector3 tgt = grabAlly.position + Vector3.up * 0.15f * Scale;
                Pull(reachHand, tgt, 85f);
                TryGrip(reachHand, tgt, grabAlly, Random.Range(1.2f, 2.2f));
            }
            else if (reachHand != null && style != DeathStyle.Wall && p > 0.2f
                     && p < 0.9f && !HasGrip(reachHand))
            {
                // Otherwise it gropes forward with a small wander until late in the window.
                float r = age * 11f;              // decorrelates the three axes without a second seed
                Vector3 wander = new Vector3(Mathf.PerlinNoise(r, 1.3f) - 0.5f,
                                             Mathf.PerlinNoise(2.1f, r) - 0.5f,
                                             Mathf.PerlinNoise(r, r * 0.7f) - 0.5f) * 0.12f * Scale;
                // 0.55 × Scale ahead, at a height sinking from 0.3 to -0.1 × Scale.
                Vector3 goal = torso.position + f * 0.55f * Scale
                             + Vector3.up * Mathf.Lerp(0.3f, -0.1f, p) * Scale + wander;  // a slow grope off forward
                Pull(reachHand, goal, 45f * (1f - p * 0.5f));   // tiring
            }

            // Clutch strength rises from 0.6 to 1.0.
            if (Cfg.WoundClutch.Value) ClutchWounds(0.6f + 0.4f * p);
            if (clutchKind != ClutchKind.None && style != DeathStyle.Wall)
            {
                // Hunches the torso about its sideways axis, with strength from 5 to 12.
                Vector3 side = Vector3.Cross(BodyUp(), f);
                torso.AddTorque(side * (5f + 7f * p), ForceMode.Acceleration);
                if (head != null) head.AddForce(f * 2f + Vector3.down * 2f, ForceMode.Acceleration); // chin to the chest
            }
        }

        private void BeginDowned()
        {
            if (Dbg) Thought("Went down (out of health, can't fight)");
            float now = Time.time;
            EndKneel();
            EndWall();
            // The first downed line comes 0.8–2 s in.
            downed = true; downedStart = now; nextDownedLine = now + Random.Range(0.8f, 2f);
            // lo is at least 0.5 s and hi at least lo.
            float lo = Mathf.Max(0.5f, Cfg.DownedMin.Value), hi = Mathf.Max(lo, Cfg.DownedMax.Value);
            downedUntil = now + Random.Range(lo, hi);
            mortalUntil = downedUntil + 30f;                     // last-resort deadline
            StopDrive();
            if (Holding != null)
            {
                try { Holding.LetGoOfAll(); } catch { }
            }
            if (data.canFall) KnockDown(1f);
            // Muscle goes to zero here, and MortalCap keeps it there while downed.
            data.ragdollControl = 0f;
            MakeLimp(Mathf.Max(0.45f, Cfg.LimpCorpses.Value));
            downTimer = 0f; nextStruggle = now + Random.Range(1f, 2.5f); nextHurryCheck = now + 0.5f;
            // Mode 2 follows a wall contact, mode 1 a crawl (needing a hand and a roll), and mode
            // 0 a writhe.
            if (style == DeathStyle.Wall && wallContact) downedMode = 2;
            else if ((handL != null || handR != null) && Random.value < Cfg.DownedCrawlChance.Value)
            {
                downedMode = 1;
                PickCrawlTarget();
                cPhase = CrawlPhase.Beat; cPhaseStart = now; cBeat = Random.Range(0.4f, 1.2f);
                // The crawl ends 1.6 s before the downed time does.
                cEnd = downedUntil - 1.6f; cCycle = 0f; cLeft = Random.value < 0.5f; cPrinted = false; cReach = null;
                down = DownState.Crawl;
                downDuration = downedUntil - now; downTimer = downDuration + 5f;
                Diag.Crawls++;
            }
            else { downedMode = 0; down = DownState.Writhe; }
            // Floored at 1 s for every mode, replacing the crawl's value when it is shorter.
            downDuration = Mathf.Max(1f, downedUntil - now);
            // Only with NmOn and SlopeTumble is there a tumble budget of 3.
            tumbleBudget = NmOn && Cfg.SlopeTumble.Value ? 3f : 0f;
            Diag.Downed++;
            OverhaulManager.ReportDrama(Position, 4f);
            HeroDirector.Chatter(this, HeroDirector.SayDowned, 0.5f);
            HeroDirector.ManDown(this);
        }
    }
}

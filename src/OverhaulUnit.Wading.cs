/*
 * Runs several per-step body behaviours for a unit. These are a charge-and-grab tackle, the fire
 * look and ash on a dead body, footing and muscle support for beasts, a sideways drift and pace of
 * the unit's own while approaching, scatter directions for frightened units, and the handling of a
 * body under water. The tackle hands off to LandTackle on contact. Both return 0 once the tackle
 * is ended, 1 while it goes on, and 2 when the tackler goes down with a knocked target. Many
 * methods keep their progress in instance fields that carry over between steps, such as the v54
 * tackle and corpse fields and the wb water fields. WaterBodyFixed first clears states that need
 * ground contact, then branches to a dead or a living water step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit
    {
        /// <summary>
        /// Advances one step of a tackle on v54Tackle. Before contact it charges and reaches for
        /// the target; after contact it keeps driving and holding for 0.4 seconds. It returns 0
        /// when the tackle ends, 1 while it continues, or LandTackle's result on the contact step.
        /// k is clamped to 0.6..2.5 and scales the hand pull.
        /// </summary>
        private int TackleStep(float time, float k, float scale)
        {
            OverhaulUnit victim = v54Tackle;
            // A missing or dead target ends the tackle at once, passing 1 to EndTackle.
            if (victim == null || victim.torso == null || victim.data == null || victim.data.Dead)
            {
                EndTackle(time, 1f);
                return 0;
            }

            Vector3 togo = Flat(victim.Position - Position);
            float dist = togo.magnitude;
            // The heading follows the target until contact. Once hit, or within 0.05 of it where
            // dividing would be unstable, the stored heading is reused so the push keeps a steady
            // line.
            Vector3 dir = dist > 0.05f && !v54TackleHit ? togo / dist : v54TackleDir;
            v54TackleDir = dir;
            Vector3 side = Side(dir);
            // Contact distances use the mean scale of both units; e.g. scales 1 and 1.4 give a
            // reach of 1.2.
            float reach = (scale + victim.Scale) * 0.5f;
            float power = Mathf.Clamp(k, 0.6f, 2.5f);
            Vector3 vMid = victim.torso.position;

            if (!v54TackleHit)
            {
                // The charge gives up after 1.2 seconds, once the target is beyond 4.5 times the
                // larger scale, or when this unit is itself falling.
                if (time - v54TackleStart > 1.2f || dist > 4.5f * Mathf.Max(scale, victim.Scale)
                    || data.fallTime > 0f)
                {
                    EndTackle(time, 1.5f);
                    return 0;
                }

                SetDrive(dir, 1f, dir, 720f, 0.15f, true, true);

                // The lunge fires once per tackle, inside 1.7 reach. Its velocity change scales
                // with the square root of this unit's scale floored at 0.3, so scale 4 doubles it.
                if (!v54Lunged && dist < 1.7f * reach)
                {
                    v54Lunged = true;
                    float pow = Mathf.Sqrt(Mathf.Max(0.3f, scale));
                    torso.AddForce((dir * UnityEngine.Random.Range(2.2f, 3.2f) + Vector3.up * 0.35f) * pow, ForceMode.VelocityChange);
                    if (hip != null)
                    {
                        hip.AddForce(dir * UnityEngine.Random.Range(1.2f, 2f) * pow, ForceMode.VelocityChange);
                    }

                    HoldMuscles(0.55f, 0.25f, 0.6f);
                }

                // Only hands that FreeL and FreeR report free reach for the sides of the target's
                // torso, set 0.22 of its scale apart and slightly raised.
                if (FreeL())
                {
                    Pull(handL, vMid - side * 0.22f * victim.Scale + Vector3.up * 0.05f * victim.Scale, 150f * power);
                }

                if (FreeR())
                {
                    Pull(handR, vMid + side * 0.22f * victim.Scale + Vector3.up * 0.05f * victim.Scale, 150f * power);
                }

                // Head and torso are pressed forward and down as the charge leans in.
                if (head != null)
                {
                    head.AddForce(dir * 7f + Vector3.down * 3f, ForceMode.Acceleration);
                }

                torso.AddForce(dir * 6f + Vector3.down * 2f, ForceMode.Acceleration);

                // Contact counts on any of three tests: bodies touching within half the reach,
                // positions closer than 0.62 reach, or a hand within 0.3 reach of the target's
                // centre of mass.
                if (BodiesTouch(victim, 0.5f * reach) || dist < 0.62f * reach || HandsOn(victim, 0.3f * reach))
                {
                    return LandTackle(victim, dir, time, scale);
                }

                return 1;
            }

            // After contact the tackler keeps driving for 0.4 seconds from the hit time LandTackle
            // stored, then ends the tackle with a random 2.5 to 5 seconds.
            if (time - v54TackleHitAt > 0.4f)
            {
                EndTackle(time, UnityEngine.Random.Range(2.5f, 5f));
                return 0;
            }

            // The hold drive passes 400 and 0.12 where the charge passed 720 and 0.15. The hands
            // pull nearer the torso with 90 rather than 150.
            SetDrive(dir, 1f, dir, 400f, 0.12f, true, true);

            if (FreeL())
            {
                Pull(handL, vMid - side * 0.15f * victim.Scale, 90f * power);
            }

            if (FreeR())
            {
                Pull(handR, vMid + side * 0.15f * victim.Scale, 90f * power);
            }

            return 1;
        }

        /// <summary>
        /// True when either unsevered hand lies within the given distance of the other unit's torso
        /// centre of mass; squared distances avoid a square root.
        /// </summary>
        private bool HandsOn(OverhaulUnit o, float within)
        {
            Vector3 w = o.torso.worldCenterOfMass;
            float d2 = within * within;
            if (handL != null && !severed.Contains(handL) && (handL.position - w).sqrMagnitude < d2)
            {
                return true;
            }

            return handR != null && !severed.Contains(handR) && (handR.position - w).sqrMagnitude < d2;
        }

        /// <summary>
        /// Applies the hit on the first contact step. It marks the hit time for TackleStep's hold,
        /// then shoves and disarms the target and may knock it down or set it alight. After the
        /// effects it decides whether the tackler goes down too (2) or rebounds and keeps holding
        /// (1).
        /// </summary>
        private int LandTackle(OverhaulUnit o, Vector3 dir, float time, float scale)
        {
            v54TackleHit = true;
            v54TackleHitAt = time;

            // ratio compares this unit's toughness times scale with the target's, the divisor
            // floored at 0.3 and the result held to 0.3..3; e.g. 2 against 1 gives 2.
            float ratio = Mathf.Clamp(Toughness * scale / Mathf.Max(0.3f, o.Toughness * o.Scale), 0.3f, 3f);
            // speed is horizontal torso speed over 3.5 times the root of scale, held to 0.6..1.5,
            // so a slow arrival still hits at 60 percent.
            float speed = Mathf.Clamp(Flat(torso.velocity).magnitude / (3.5f * Mathf.Sqrt(Mathf.Max(0.3f, scale))), 0.6f, 1.5f);
            // Force runs from 2.2 at ratio 0.3 to 6 at ratio 2.5 and above. It is then scaled by
            // speed and by the target's resist multiplier held to 0.4..1. E.g. ratio 1.4, speed 1
            // and resist 1 give 2.2 + 3.8 * 0.5 = 4.1.
            float force = Mathf.Lerp(2.2f, 6f, Mathf.Clamp01((ratio - 0.3f) / 2.2f)) * speed * Mathf.Clamp(o.ResistMul(0.4f), 0.4f, 1f);
            // The push is tilted slightly upward, then rescaled to the full force. Hip and head
            // receive 75 and 50 percent of it.
            Vector3 push = (dir + Vector3.up * 0.22f).normalized * force;
            o.torso.AddForce(push, ForceMode.VelocityChange);
            if (o.hip != null)
            {
                o.hip.AddForce(push * 0.75f, ForceMode.VelocityChange);
            }

            if (o.head != null)
            {
                o.head.AddForce(push * 0.5f, ForceMode.VelocityChange);
            }

            // The target's attacks pause for 0.9 to 1.6 seconds, and its guard and tech are
            // cleared.
            WeaponHandler wh = o.data.weaponHandler;
            if (wh != null)
            {
                wh.StopAttacksFor(UnityEngine.Random.Range(0.9f, 1.6f));
            }

            if (o.guard != GuardKind.None)
            {
                o.EndGuard();
            }

            o.tech = Tech.None;

            // When NmOn holds, the target's lower body is also put in the shoved state along the
            // tackle heading.
            if (NmOn)
            {
                o.StartLower(NmLower.Shoved, UnityEngine.Random.Range(0.7f, 1.1f), dir);
            }

            // Knockdown chance is the setting (0.7 when absent) times a factor running from 0.55
            // at ratio 0.3 to 1.25 at ratio 2. E.g. 0.7 at ratio 1.15 gives 0.7 * 0.9 = 0.63.
            float knock = (Cfg54.BurnTackleKnockdown != null ? Mathf.Clamp01(Cfg54.BurnTackleKnockdown.Value) : 0.7f)
                * Mathf.Lerp(0.55f, 1.25f, Mathf.Clamp01((ratio - 0.3f) / 1.7f));
            // A knockdown also needs the target able to fall and free of its no-fall timer.
            bool felled = o.data.canFall && o.data.cantFallForSeconds <= 0f && UnityEngine.Random.value < knock;
            if (felled)
            {
                o.KnockDown(UnityEngine.Random.Range(0.9f, 1.8f));
                o.HoldMuscles(0.06f, UnityEngine.Random.Range(0.35f, 0.7f), UnityEngine.Random.Range(0.8f, 1.6f));
            }

            // Ignition needs fire spread on, a target not yet burning and a winning roll against
            // the ignite setting. With that setting absent there is no ignition.
            if (Cfg52.FireSpread != null && Cfg52.FireSpread.Value && !o.V5Burning
                && Cfg54.BurnTackleIgnite != null && UnityEngine.Random.value < Mathf.Clamp01(Cfg54.BurnTackleIgnite.Value))
            {
                FireStarter.Ignite(o, true, "tackled by a burning unit");
            }

            // Effects sit midway between both torsos. Thud volume rises 0.2 per ratio unit from
            // 0.5 and is held to 0.45..1.
            Vector3 mid = Vector3.Lerp(torso.position, o.torso.position, 0.5f);
            ImpactFX.Kick(mid, -dir, dir);
            ImpactFX.Embers(mid, scale);
            Sfx.Play(Sfx.Kind.Thud, mid, Mathf.Clamp(0.5f + 0.2f * ratio, 0.45f, 1f), 0f);

            o.NmSay(SayTackled, 0.6f);
            Diag.Reactions++;
            if (Dbg)
            {
                Thought(felled ? "Tackled someone flat" : "Barrelled into someone");
            }

            // The tackler's own fall chance is 0.55 if the target fell, else 0.3. It gains 0.35
            // when outmatched (ratio under 0.7) and 0.2 per unit of burn severity. E.g. a felled
            // target at ratio 1 with severity 0.5 gives 0.65.
            float chance = (felled ? 0.55f : 0.3f) + (ratio < 0.7f ? 0.35f : 0f) + 0.2f * BurnSeverity;
            if (UnityEngine.Random.value < Mathf.Clamp01(chance) && data.canFall)
            {
                // After a knockdown the tackler is carried forward and down after the target.
                // Otherwise it is thrown back and down off it, then the tackle ends and burn phase
                // 1 begins.
                torso.AddForce((dir * (felled ? 1f : -1.2f) + Vector3.down) * Mathf.Sqrt(Mathf.Max(0.3f, scale)),
                    ForceMode.VelocityChange);
                EndTackle(time, UnityEngine.Random.Range(3f, 6f));
                EnterBurnPhase(1, UnityEngine.Random.Range(0.45f, 0.7f));
                return 2;
            }

            // Otherwise the tackler rebounds slightly and the tackle continues, so TackleStep runs
            // its hold branch on the following steps.
            torso.AddForce(-dir * 0.6f * Mathf.Sqrt(Mathf.Max(0.3f, scale)), ForceMode.VelocityChange);
            return 1;
        }

        /// <summary>
        /// Handles fire on a dead unit each step. While the unit lives it resets the death flags,
        /// so a later death starts fresh. After death it plays the death look once and burns down
        /// live burn effects after a short delay. It then sets up smoulder and ash once and ticks
        /// char and ash until both run out.
        /// </summary>
        private void CorpseFireTick(float time)
        {
            if (!data.Dead)
            {
                v54CorpseFireAt = 0f;
                v54DeathLooked = false;
                return;
            }

            // The dead smoulder setting gates everything below, including the one-time death look.
            if (!Cfg54.DeadSmoulderOn)
            {
                return;
            }

            if (!v54DeathLooked)
            {
                v54DeathLooked = true;
                DeathFireLook(time);
            }

            // A body that dies while still burning has its live flames burned down after a short beat,
            // then moves on to the corpse smoulder
            if (v5Burning && v5BurnFx.Count > 0)
            {
                // The delay is armed on the first step that finds flames. It is 0.25 seconds if
                // the corpse fire flag was already set, otherwise a random 0.35 to 1.1.
                if (v54CorpseFireAt <= 0f)
                {
                    v54CorpseFireAt = time + (v54CorpseFire ? 0.25f : UnityEngine.Random.Range(0.35f, 1.1f));
                }

                if (time >= v54CorpseFireAt)
                {
                    v54CorpseFireAt = 0f;
                    v54CorpseFire = true;
                    v54SmoulderSet = false;

                    // Each flame's fade time comes from the setting held to 0..15 seconds, or 2
                    // when absent, jittered by 15 percent per effect.
                    float flame = Cfg54.DeadFlameFade != null ? Mathf.Clamp(Cfg54.DeadFlameFade.Value, 0f, 15f) : 2f;
                    // The remaining burn time is read before the effects are ended, because it
                    // sizes the char budget below.
                    float left = v5BurnLeft;

                    for (int i = 0; i < v5BurnFx.Count; i++)
                    {
                        DamageOverTimeEffect d = v5BurnFx[i];
                        FireKeepAlive.BurnDownCorpse(d, flame * UnityEngine.Random.Range(0.85f, 1.15f));
                        V5Hooks.EndBurnQuiet(d);
                    }

                    // The char budget is half the remaining burn time held to 3..25 seconds, never
                    // lowering a larger budget; e.g. 10 seconds left gives 5.
                    v54CorpseCharLeft = Mathf.Max(v54CorpseCharLeft, Mathf.Clamp(left * 0.5f, 3f, 25f));
                    v5NextBurnCheck = 0f;
                    if (Dbg)
                    {
                        Thought("Dead: the flames die down, just smoke and ash now");
                    }
                }

                // Any step that finds live burn effects returns here. Smoulder and ash only start
                // on a step where none remain.
                return;
            }

            if (!v54CorpseFire)
            {
                return;
            }

            // Smoulder and ash are set up once per corpse fire; the flag is cleared again whenever
            // flames are burned down.
            if (!v54SmoulderSet)
            {
                v54SmoulderSet = true;
                float sev = BurnSeverity;
                // Smoulder length comes from settings held to 0..180 seconds, scaled 0.7 to 1.1 by
                // severity. A length of 0.5 or less skips the smoulder, but ash still runs.
                float sm = Cfg52.SmoulderTime != null ? Mathf.Clamp(Cfg52.SmoulderTime.Value, 0f, 180f) : 0f;
                if (sm > 0.5f)
                {
                    v52SmoulderStart = time;
                    v52SmoulderUntil = Mathf.Max(v52SmoulderUntil, time + sm * Mathf.Lerp(0.7f, 1.1f, sev));
                    v52SmoulderK = Mathf.Max(v52SmoulderK, 0.6f + 0.4f * sev);
                }

                v54AshStart = time;
                // Ash lasts the longer of the smoulder length and 15 seconds, scaled 0.6 to 1 by
                // severity, plus 6. E.g. no smoulder at severity 0 gives 15 * 0.6 + 6 = 15
                // seconds.
                v54AshUntil = time + Mathf.Max(sm, 15f) * Mathf.Lerp(0.6f, 1f, sev) + 6f;
                v54NextAsh = time + UnityEngine.Random.Range(0.1f, 0.4f);
            }

            // Char is spent in pieces of up to 0.3 every 0.3 seconds, each feeding 60 percent of
            // its piece to the burn look; a budget of 5 takes 17 ticks.
            if (v54CorpseCharLeft > 0f && time >= v54NextCorpseChar)
            {
                v54NextCorpseChar = time + 0.3f;
                float take = Mathf.Min(0.3f, v54CorpseCharLeft);
                v54CorpseCharLeft -= take;
                BurnLookTick(take * 0.6f);
            }

            // AshFx sets the next ash time itself, so this check paces it.
            if (time < v54AshUntil && time >= v54NextAsh)
            {
                AshFx(time);
            }
        }

        // A unit that dies with a fire damage effect on it but without the burn look, smouldering or
        // not, has that fire burned down and the corpse smoulder started
        private void DeathFireLook(float time)
        {
            // This is skipped for bodies already on the burn path, which burn their flames down
            // themselves.
            if (v5Burning)
            {
                return;
            }

            // If gathering or burning down the effects throws, the failure is reported and the
            // corpse fire is still marked, so the smoulder path runs either way.
            try
            {
                // Only active child effects are searched, and only those IsFireDot accepts are
                // burned down.
                DamageOverTimeEffect[] dots = UnitRoot.GetComponentsInChildren<DamageOverTimeEffect>(false);
                float flame = Cfg54.DeadFlameFade != null ? Mathf.Clamp(Cfg54.DeadFlameFade.Value, 0f, 15f) : 2f;
                for (int i = 0; i < dots.Length; i++)
                {
                    DamageOverTimeEffect d = dots[i];
                    if (d != null && V5Hooks.IsFireDot(d))
                    {
                        FireKeepAlive.BurnDownCorpse(d, flame * UnityEngine.Random.Range(0.85f, 1.15f));
                    }
                }
            }
            catch (Exception ex)
            {
                V5Hooks.Report("fire corpse look", ex);
            }

            v54CorpseFire = true;
            v54SmoulderSet = false;
        }

        /// <summary>
        /// Emits one ash puff from a random body part and schedules the next. Spacing grows from
        /// 0.12 to 0.55 seconds as the ash period runs out, jittered 0.8 to 1.25 and divided by the
        /// ash setting floored at 0.3. E.g. halfway through at setting 1 it is about 0.335 seconds.
        /// </summary>
        private void AshFx(float time)
        {
            // prog runs from 0 at the start of the ash period to 1 at its end; the span is floored
            // at 0.1 so the divisor stays positive.
            float prog = Mathf.Clamp01((time - v54AshStart) / Mathf.Max(0.1f, v54AshUntil - v54AshStart));
            v54NextAsh = time + Mathf.Lerp(0.12f, 0.55f, prog) * UnityEngine.Random.Range(0.8f, 1.25f) / Mathf.Max(0.3f, Cfg54.Ash);

            // An ash setting of zero or less ends the ash period outright.
            if (Cfg54.Ash <= 0f)
            {
                v54AshUntil = 0f;
                return;
            }

            Rigidbody[] bodies = BodyRigs;
            // Off-screen units, missing bodies and severed parts skip the puff, but the schedule
            // set above still stands.
            if (bodies == null || bodies.Length == 0 || !ViewCull.Visible(torso.position, 2f * Scale))
            {
                return;
            }

            Rigidbody b = bodies[UnityEngine.Random.Range(0, bodies.Length)];
            if (b == null || severed.Contains(b))
            {
                return;
            }

            Vector3 p = b.worldCenterOfMass + UnityEngine.Random.insideUnitSphere * 0.06f * Scale;
            // Puff strength fades to zero over the period and is weighted 0.5 to 1 by burn
            // severity.
            ImpactFX.Ash(p + Vector3.up * 0.04f * Scale, Scale, (1f - prog) * Mathf.Lerp(0.5f, 1f, BurnSeverity));

            // With grime on, about one puff in eight also leaves a grime streak reaching up to 0.3
            // scale in a random direction.
            if (Cfg5.Grime.Value && UnityEngine.Random.value < 0.12f)
            {
                BodyWounds.Grime(this, b, p, p + UnityEngine.Random.onUnitSphere * 0.3f * Scale,
                    UnityEngine.Random.Range(0.06f, 0.12f) * Scale, AshGrey);
            }
        }

        // Standing beasts

        // A living beast that is not mortal and not a rider keeps its footing instead of being knocked over
        internal bool BeastStands
        {
            get
            {
                if (!Cfg56.StandFirm || data == null || data.Dead || Mortal || !IsBeast)
                {
                    return false;
                }

                // A rider never counts as standing; a beast with no unit still does.
                return unit == null || !unit.IsRider;
            }
        }

        /// <summary>
        /// Applies the same beast and non-rider test as BeastStands, gated by the silent setting
        /// and without the dead or mortal checks.
        /// </summary>
        internal bool Mute
        {
            get
            {
                if (!Cfg56.Silent || !IsBeast)
                {
                    return false;
                }

                return unit == null || !unit.IsRider;
            }
        }

        internal bool NoDust
        {
            get { return Cfg56.NoDust && IsBeast; }
        }

        // Puts the unit down for the given seconds, unless it is a beast that stands firm
        internal void KnockDown(float seconds)
        {
            if (data == null || BeastStands)
            {
                return;
            }

            // Keeps the longer of the current and requested fall time, so a shorter knockdown
            // never cuts an existing fall short.
            data.fallTime = Mathf.Max(data.fallTime, seconds);
        }

        // Clears the reactions a standing beast does not play, then runs the regular alive step
        private void BeastAliveFixed(float dt)
        {
            if (mood != Mood.None)
            {
                EndMood(true, true);
            }

            if (posture != Posture.Stand)
            {
                EndPosture();
            }

            // Pending prone, fall and guard timers are zeroed so none fires later.
            pendingProneAt = 0f;
            pendingFallAt = 0f;
            pendingGuardAt = 0f;
            if (tacHas)
            {
                DropSpot();
            }

            // Stagger is cancelled. The drive is stopped only when no wall phase is active; an
            // active wall phase is ended just below.
            if (staggerTimer > 0f)
            {
                staggerTimer = 0f;
                wPending = false;
                if (wPhase == WallPhase.None)
                {
                    StopDrive();
                }
            }

            if (wPhase != WallPhase.None)
            {
                EndWall();
            }

            if (woundTimer > 0f)
            {
                woundTimer -= dt;
            }

            gestureTimer = 0f;
            flailUntil = 0f;
            if (clutchKind != ClutchKind.None)
            {
                ClearClutch();
            }

            if (guard != GuardKind.None)
            {
                EndGuard();
            }

            if (Act != HeroAct.None)
            {
                EndAct();
            }

            if (nmU != NmUpper.None)
            {
                EndUpper();
            }

            // The airborne lower state is the only lower state left in place.
            if (nmL != NmLower.None && nmL != NmLower.Airborne)
            {
                EndLower();
            }

            V5Alive(dt);
        }

        // Keeps a standing beast's muscles above a floor and, while it is not falling or in water, lifts
        // the hip and torso when the hip sags below its standing height above the ground
        private void BeastSupportFixed()
        {
            if (!BeastStands || hip == null || torso == null)
            {
                return;
            }

            // Outside a fall, muscle control is raised to the floor but never lowered.
            if (data.fallTime <= 0f && data.ragdollControl < BeastMuscleFloor)
            {
                data.ragdollControl = BeastMuscleFloor;
            }

            float str = Cfg56.Strength;
            if (str <= 0f || data.fallTime > 0f || InWaterAny)
            {
                return;
            }

            // Standing hip height is the healthy hip height when known, else the stand height. At
            // 0.05 or less there is nothing to support.
            float spread = healthyHipH > 0f ? healthyHipH : standHeight;
            if (spread <= 0.05f)
            {
                return;
            }

            float now = Time.time;
            // The ground is probed at most every 0.1 seconds, from 0.2 scale above the hip down to
            // 1.4 times standing height plus 0.2 scale. The result is reused between probes.
            if (now >= v56NextGround)
            {
                v56NextGround = now + 0.1f;
                Vector3 p;
                Vector3 n;
                v56HasGround = BloodFX.GroundBelow(hip.position + Vector3.up * 0.2f * Scale,
                    spread * 1.4f + 0.2f * Scale, out p, out n);
                v56GroundY = p.y;
            }

            if (!v56HasGround)
            {
                return;
            }

            float gap = hip.position.y - v56GroundY;
            // Support is 0 with the hip at 85 percent of standing height and full at 45 percent.
            // E.g. standing height 1 and a hip 0.65 above ground give 0.5.
            float umbrella = Mathf.Clamp01((0.85f * spread - gap) / (0.4f * spread));
            if (umbrella <= 0f)
            {
                return;
            }

            // Full support cancels 95 percent of gravity times the strength setting, and the torso
            // gets 60 percent of that. Parts already rising at 2 or more get nothing, so the lift
            // cannot keep speeding them up.
            float up = -Physics.gravity.y * 0.95f * umbrella * str;
            if (hip.velocity.y < 2f)
            {
                hip.AddForce(Vector3.up * up, ForceMode.Acceleration);
            }

            if (torso != hip && torso.velocity.y < 2f)
            {
                torso.AddForce(Vector3.up * up * 0.6f, ForceMode.Acceleration);
            }
        }

        // Personality

        private void OwnWayInit()
        {
            // Rolls the unit's side, drift amount, noise speed, seed and pace once, then shapes
            // them by persona. Hotheads drift less at full pace, rookies and stoics slow, and
            // veterans and leaders drift wider.
            owInit = true;
            owSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            owAmp = UnityEngine.Random.Range(0.12f, 0.5f);
            owFreq = UnityEngine.Random.Range(0.035f, 0.09f);
            owSeed = UnityEngine.Random.Range(0f, 500f);
            owPace = UnityEngine.Random.Range(0.78f, 1f);

            switch (Character)
            {
                case Persona.Hothead:
                    owAmp *= 0.6f;
                    owPace = 1f;
                    break;

                case Persona.Rookie:
                    owPace = Mathf.Min(owPace, UnityEngine.Random.Range(0.75f, 0.9f));
                    break;

                case Persona.Veteran:
                case Persona.Leader:
                    owAmp *= 1.35f;
                    break;

                case Persona.Stoic:
                    owPace = UnityEngine.Random.Range(0.75f, 0.85f);
                    break;
            }
        }

        /// <summary>
        /// Recomputes each team's centre and mean horizontal distance from it. The timer and
        /// results are static, so this happens at most twice a second for all units together. Null
        /// entries are skipped, and a team with none left gets no entry.
        /// </summary>
        private static void OwnWayCentroids()
        {
            float now = Time.time;
            if (now < owNextCentroid)
            {
                return;
            }

            owNextCentroid = now + 0.5f;
            owCentroid.Clear();
            owSpread.Clear();

            foreach (KeyValuePair<int, List<OverhaulUnit>> kv in TeamCache.Teams)
            {
                List<OverhaulUnit> list = kv.Value;
                int n = 0;
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != null)
                    {
                        sum += list[i].Position;
                        n++;
                    }
                }

                if (n == 0)
                {
                    continue;
                }

                Vector3 c = sum / n;
                float spread = 0f;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != null)
                    {
                        spread += Flat(list[i].Position - c).magnitude;
                    }
                }

                owCentroid[kv.Key] = c;
                owSpread[kv.Key] = spread / n;
            }
        }

        /// <summary>
        /// Bends a move vector sideways so each unit takes its own line toward a target, and may
        /// slow its pace when it is not sprinting. The effect fades out near engagement distance.
        /// Artillery, special units, riders and units above scale 2.2 are left unchanged.
        /// </summary>
        internal Vector3 OwnWay(Vector3 move, Vector3 toTarget, bool hasTarget, float dist, float engageDist, float weight,
            ref float pace, bool sprinting)
        {
            if (!Cfg581.OwnWay || weight <= 0f || IsArtillery || IsSpecialUnit
                || (unit != null && unit.IsRider) || Scale > 2.2f)
            {
                return move;
            }

            float amount = Cfg581.OwnWayAmount * weight;
            if (amount <= 0f)
            {
                return move;
            }

            if (!owInit)
            {
                OwnWayInit();
            }

            float s = Scale;
            float near = 1f;

            if (hasTarget)
            {
                float engage = engageDist * 1.4f;
                // near is 1 far off and 0 inside 1.4 times the engage distance. E.g. engage 2,
                // scale 1 and distance 4.9 give (4.9 - 2.8) / 7.2, about 0.29. Without a target
                // near stays 1.
                near = Mathf.Clamp01((dist - engage) / (engageDist * 1.6f + 4f * s));
            }

            if (near <= 0.01f)
            {
                return move;
            }

            // The forward axis falls back to the move direction when the target direction has no
            // horizontal part; with neither there is no sideways axis.
            Vector3 fwd = Flat(toTarget);
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = Flat(move);
            }

            if (fwd.sqrMagnitude < 0.0001f)
            {
                return move;
            }

            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            OwnWayCentroids();

            // Settle on one side. A unit already well off to one flank of its team keeps to that flank and
            // drifts wider the further out it is, so the team spreads instead of all peeling the same way
            float keepSide = owSide;
            float pull = 0f;
            if (unit != null && owCentroid.TryGetValue(TeamId, out Vector3 c))
            {
                float off = Vector3.Dot(Position - c, right);
                float spread;
                float halfWidth = Mathf.Max(3f * s,
                    owSpread.TryGetValue(TeamId, out spread) ? spread : 0f);
                if (Mathf.Abs(off) > 1.5f * s)
                {
                    keepSide = Mathf.Sign(off);
                }

                // pull adds up to 0.3 more drift as the unit sits further off the team's centre
                // line, relative to the team's spread floored at 3 scale.
                pull = Mathf.Clamp01(Mathf.Abs(off) / halfWidth) * 0.3f;
            }

            // Perlin noise in -1..1 makes the line wander slowly. E.g. side 1, amp 0.3, pull 0.1,
            // noise 0, amount 1 and near 0.5 shift the move 0.2 to the right.
            float n = Mathf.PerlinNoise(Time.time * owFreq, owSeed) * 2f - 1f;
            float offset = (keepSide * (owAmp + pull) + n * 0.3f) * amount * near;
            move += right * offset;

            if (!sprinting)
            {
                // Pace eases toward the unit's own pace as near rises toward 1, and returns to the
                // given pace close in.
                pace = pace * Mathf.Lerp(1f, owPace, near);
            }

            return move;
        }

        // Group fear

        // Sends every member of a frightened group off along its own line, away from the group's centre
        // and from the danger, for a short while
        internal static void ScatterGroup(List<OverhaulUnit> g, Vector3 danger, bool hasDanger, float until)
        {
            if (!Cfg581.ScatterApart || g == null || g.Count == 0)
            {
                return;
            }

            Vector3 at = Vector3.zero;
            for (int i = 0; i < g.Count; i++)
            {
                at += g[i].Position;
            }

            at /= g.Count;

            // away points from the danger through the group's centre, flattened; it stays zero
            // without a danger.
            Vector3 away = hasDanger ? Flat(at - danger) : Vector3.zero;
            if (away.sqrMagnitude > 0.0001f)
            {
                away.Normalize();
            }

            for (int i = 0; i < g.Count; i++)
            {
                OverhaulUnit o = g[i];
                if (o == null)
                {
                    continue;
                }

                Vector3 rel = Flat(o.Position - at);
                // A member within 0.2 of the centre gets a random flat direction instead.
                if (rel.sqrMagnitude < 0.04f)
                {
                    rel = Flat(UnityEngine.Random.onUnitSphere);
                }

                rel.Normalize();

                // Each line mixes the member's outward direction, 0.7 of the away direction and
                // 0.45 of random jitter.
                Vector3 dir = rel * 1f + away * 0.7f + Flat(UnityEngine.Random.onUnitSphere) * 0.45f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = rel;
                }

                o.scatterDir = dir.normalized;
                // The scatter lasts 2.2 to 3.6 seconds, but never past until.
                o.scatterDirUntil = Mathf.Min(until, Time.time + UnityEngine.Random.Range(2.2f, 3.6f));
            }
        }

        // The scatter direction, while one is set and has not run out
        internal bool ScatterWay(out Vector3 dir)
        {
            dir = scatterDir;
            // Turning the setting off also stops any scatter already set.
            return Cfg581.ScatterApart && scatterDirUntil > Time.time && scatterDir.sqrMagnitude > 0.01f;
        }

        // Where a broken unit runs when it has to move: straight off the danger, pushed away from nearby
        // teammates (more so from those already panicking), so a crowd fans out instead of forming a line
        private Vector3 PanicScatterDir(Vector3 dir)
        {
            if (!Cfg581.PanicScatter || torso == null)
            {
                return dir;
            }

            // When the given direction has no horizontal part, the unit runs opposite its current
            // facing.
            Vector3 away = Flat(dir);
            if (away.sqrMagnitude < 0.0001f)
            {
                away = -FacingNow();
            }

            away.Normalize();

            Vector3 spread = Vector3.zero;
            float s = Scale;
            owNear.Clear();
            // owNear is reused between calls, so it is cleared before neighbours within 9 scale
            // are gathered.
            OverhaulManager.Query(Position, 9f * s, owNear);
            for (int i = 0; i < owNear.Count; i++)
            {
                OverhaulUnit o = owNear[i];
                if (o == null || o == this || o.unit == null || unit == null
                    || o.unit.Team != unit.Team || !o.IsAlive)
                {
                    continue;
                }

                Vector3 rel = Flat(Position - o.Position);
                float dist = rel.magnitude;
                if (dist > 0.05f)
                {
                    // Each living teammate pushes away with a weight falling linearly to zero at 9
                    // scale: 1.6 for panicking ones, 0.6 otherwise. E.g. a calm one 4.5 away at
                    // scale 1 adds 0.3.
                    float w = o.mood == Mood.Panic ? 1.6f : 0.6f;
                    spread += (rel / dist) * (1f - Mathf.Clamp01(dist / (9f * s))) * w;
                }

                if (o.mood == Mood.Panic && Vector3.Dot(o.moodDir, away) > 0.8f)
                {
                    // running the same way already: step aside a little so two don't stay on one line
                    spread += Vector3.Cross(Vector3.up, away)
                        * (UnityEngine.Random.value < 0.5f ? -0.8f : 0.8f);
                }
            }

            // The crowd push is capped at length 1.4 before jitter is added; a near-zero sum falls
            // back to the plain away direction.
            Vector3 look = away + Vector3.ClampMagnitude(spread, 1.4f)
                + Flat(UnityEngine.Random.onUnitSphere) * 0.35f;
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f)
            {
                return away;
            }

            return look.normalized;
        }

        // Wading

        internal bool WaterHasBody
        {
            get
            {
                // Needs the water bodies setting, water physics, wading, and the torso more than
                // 0.05 scale below the surface.
                return Cfg581.WaterBodies && WaterPhysics.On && wading && torso != null
                    && torso.position.y < waterTop - 0.05f * Scale;
            }
        }

        private bool HeadUnderWater
        {
            get
            {
                // Without a head, the torso is tested against the surface itself rather than 0.03
                // scale below it.
                return head != null ? head.position.y < waterTop - 0.03f * Scale : torso.position.y < waterTop;
            }
        }

        // Runs the body of a unit whose torso is under water. Returns false when it is not
        private bool WaterBodyFixed(float dt)
        {
            // Out of the water, the under flag and mortal end timer are cleared once, and the
            // head-under time on every step.
            if (!WaterHasBody)
            {
                if (wbUnder)
                {
                    wbUnder = false;
                    wbMortalEnd = 0f;
                }

                wbHeadUnderSince = -1f;
                return false;
            }

            float now = Time.time;
            float scale = Scale;

            if (!wbUnder)
            {
                // Going under stamps the time and, with bubbles on, releases 4 to 20 bubbles at
                // 2.5 per unit of vertical speed; e.g. sinking at 2 gives 5.
                wbUnder = true;
                wbUnderSince = now;
                if (Cfg581.Bubbles)
                {
                    // the breath going out as the body goes under, thicker the faster it goes in
                    float n = Mathf.Clamp(Mathf.Abs(torso.velocity.y) * 2.5f, 4f, 20f);
                    WaterFX.Bubbles(torso.position, waterTop, Mathf.RoundToInt(n), 0.25f * scale);
                }
            }

            // under water the states that throw or hold a body down no longer apply, so they are dropped
            StandDownOnLand();

            bool headUnder = HeadUnderWater;
            if (headUnder)
            {
                if (wbHeadUnderSince < 0f)
                {
                    wbHeadUnderSince = now;
                }
            }
            else
            {
                // A living non-beast that surfaces after more than 1.2 seconds under sets the gasp
                // flag and speaks.
                if (wbHeadUnderSince >= 0f && now - wbHeadUnderSince > 1.2f && !data.Dead && !IsBeast)
                {
                    wbGasped = true;
                    NmSay(SayHeadUp, 0.6f);
                }

                wbHeadUnderSince = -1f;
            }

            // Living mortal units get no water step, though the body is still reported as under
            // water.
            if (data.Dead)
            {
                WaterDeadStep(now, scale, headUnder);
            }
            else if (!Mortal)
            {
                WaterAliveStep(now, scale, dt, headUnder);
            }

            return true;
        }

        /// <summary>
        /// Clears states that depend on ground contact: throws, air and slam timers, tumbling,
        /// pedalling, kneeling and kneel deaths, wall phases, death crawls, stagger and pending
        /// falls. It runs on every step the body is under water.
        /// </summary>
        private void StandDownOnLand()
        {
            if (dThrow != Throw.None)
            {
                EndThrow();
            }

            airUntil = 0f;
            slamArmedUntil = 0f;
            tumbleBudget = 0f;
            pedalUntil = 0f;
            kneelDeathUntil = 0f;
            if (kneeling)
            {
                EndKneel();
            }

            if (wPhase != WallPhase.None)
            {
                EndWall();
            }

            if (cPhase != CrawlPhase.None)
            {
                EndDeathCrawl();
            }

            if (staggerTimer > 0f)
            {
                staggerTimer = 0f;
            }

            pendingFallAt = 0f;
        }

        /// <summary>
        /// Takes the place of the land down sequence for a body dead in water. A pending or running
        /// down state is cancelled, and a writhe or crawl becomes a 1.6 to 3.6 second struggle.
        /// Twitches and breathing are switched off, and bubbles run for 7 seconds after death.
        /// </summary>
        private void WaterDeadStep(float time, float scale, bool headUnder)
        {
            if (downPending || downTimer > 0f)
            {
                if (down == DownState.Writhe || down == DownState.Crawl)
                {
                    // a soldier struggles under water, it does not writhe. Keep the struggle
                    // long enough to really look so, instead of going still while the head is under
                    wbStruggleLen = UnityEngine.Random.Range(1.6f, 3.6f);
                    wbStruggleUntil = Mathf.Max(wbStruggleUntil, time + wbStruggleLen);
                }

                downPending = false;
                downTimer = 0f;
            }

            twitchesLeft = 0;
            breathDone = true;

            if (time < wbStruggleUntil)
            {
                // The struggle fades linearly as it runs out; the span is floored at 0.5 so the
                // divisor stays positive.
                float fade = Mathf.Clamp01((wbStruggleUntil - time) / Mathf.Max(0.5f, wbStruggleLen));
                SwimFlail(time, scale, 0.75f * fade);
                if (headUnder)
                {
                    // the struggle lifts the body back toward the surface while the head is under
                    torso.AddForce(Vector3.up * 4f * fade, ForceMode.Acceleration);
                }

                WaterBubbleTick(time, headUnder, 0.25f, 3, 7);
                return;
            }

            if (time - DeathTime < 7f)
            {
                // After the struggle, the value passed to WaterBubbleTick rises from 0.7 to 2.5
                // across the first 7 seconds after death.
                WaterBubbleTick(time, headUnder, Mathf.Lerp(0.7f, 2.5f, (time - DeathTime) / 7f), 1, 4);
            }
        }

        /// <summary>
        /// For a living non-mortal unit, the game's own swimming gets only bubbles. Otherwise,
        /// while the head is under, falls are capped and muscles recover toward 0.5. Buoyancy, a
        /// righting torque and flailing work the body up, with attacks paused.
        /// </summary>
        private void WaterAliveStep(float time, float scale, float dt, bool headUnder)
        {
            if (Swimming)
            {
                // the game's own swimming drives the body; only the bubbles are added here
                if (headUnder)
                {
                    WaterBubbleTick(time, true, swimPhase == 1 || swimPhase == 4 ? 0.18f : 0.6f, 2, 6);
                }

                return;
            }

            if (!headUnder)
            {
                return;
            }

            // drown is swim power plus 0.25, held to 0..1, and scales every force below; e.g. swim
            // power 0.5 gives 0.75.
            float drown = UnityEngine.Mathf.Clamp01(SwimPower() + 0.25f);
            float grav = -Physics.gravity.y;

            // Falls are capped at 0.35 seconds so a knocked body regains control while under.
            if (data.fallTime > 0.35f)
            {
                data.fallTime = 0.35f;
            }

            if (data.ragdollControl < 0.5f)
            {
                data.ragdollControl = Mathf.MoveTowards(data.ragdollControl, 0.5f, dt * 0.8f * drown);
            }

            // a beat of fighting the surface before giving in to it, so the head dips and comes
            // back a couple of times instead of going down in one long slow descent
            float inFor = Mathf.Clamp01((time - (wbHeadUnderSince >= 0f ? wbHeadUnderSince : time)) / 0.6f);

            // Buoyancy, eased in over the first moments the head is under
            torso.AddForce(Vector3.up * grav * 0.55f * drown * inFor, ForceMode.Acceleration);
            // Head and hip get 45 and 20 percent of gravity against the torso's 55, all scaled by
            // inFor, which rises over 0.6 seconds. E.g. 0.3 seconds under with drown 1 gives the
            // torso 0.275 of gravity.
            if (head != null)
            {
                head.AddForce(Vector3.up * grav * 0.45f * drown * inFor, ForceMode.Acceleration);
            }

            if (hip != null)
            {
                hip.AddForce(Vector3.up * grav * 0.2f * drown * inFor, ForceMode.Acceleration);
            }

            if (!IsBeast)
            {
                // rights a non-beast body so it does not float head down
                Vector3 axis = Vector3.Cross(BodyUp(), Vector3.up);
                // Torque about the axis between the body's up and world up turns the body upright,
                // stronger as drown rises.
                torso.AddTorque(axis * 14f * drown, ForceMode.Acceleration);
            }

            SwimFlail(time, scale, 0.65f * drown);
            if (data.weaponHandler != null)
            {
                // Attacks are paused for 0.3 seconds on each step, so they stay off for as long as
                // the head is under.
                data.weaponHandler.StopAttacksFor(0.3f);
            }

            WaterBubbleTick(time, true, 0.2f, 2, 6);
        }
    }
}

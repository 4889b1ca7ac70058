/*
 * Turns a hit into physics impulses, muscle holds, a stagger drive and a possible knockdown
 * (React), and picks limbs to sever, queuing them as orders rather than detaching them at once
 * (PlanDismember). FixedUpdate later drains that sever queue, runs HandleDeath once when the unit
 * first reads as dead, and then takes one of three branches: mortally wounded, alive or dead. Much
 * of the shared state is written by React or HandleDeath and read back in FixedUpdate, including
 * staggerTimer, pendingFallAt, wPending, down, downPending and downTimer. Update runs the blood
 * effects each frame, and OnSwing passes attack events on to the brain and the target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;

namespace CinematicOverhaul {
    public partial class OverhaulUnit : MonoBehaviour {

        /// <summary>
        /// Works in two stages: first it applies impulses by hit kind, then, for a unit that is
        /// still alive, it adds a flinch, a flail, a stagger and a knockdown roll. It returns early
        /// for a dead unit, a knockdown hit, a mortally wounded unit and a light hit on artillery.
        /// </summary>
        private void React(HitKind kind, float frac, float power, float prox, Vector3 dir, Vector3 point, Rigidbody rig) {
            // reqFrac keeps the unfloored value, so flail, stagger speed and the knockdown roll
            // follow the real size of the hit, while impulses and muscle numbers use the floored
            // frac. Example: with frac 0.02 and MinReaction 0.1 the impulses use 0.1, but reqFrac
            // 0.02 is below 0.1, so there is no passive flail unless the kind is HeavyMelee.
            float reqFrac = frac; frac = Mathf.Max(frac, Cfg.MinReaction.Value);
            float drama = Cfg.RagdollDrama.Value;
            float impulseCfg = Cfg.HitImpulse.Value;
            float launchCfg = Cfg.LaunchStrength.Value;
            float mass = MassFactor;
            // Lever arm from the torso's centre of mass to the hit point; its cross product with
            // dir gives the spin axis for bullet hits.
            Vector3 arm = point - torso.worldCenterOfMass;
            bool knockdownHit = false;
            // Scales the knockdown threshold near the end of the method: above 1 makes a knockdown
            // harder (bullets 1.3, pierce 1.2), below 1 makes it easier (heavy melee 0.7,
            // explosion 0.5).
            float yieldBase = 1f;

            if (kind == HitKind.Bullet) {
                // The clamp term climbs with frac: frac 0.5 gives 1.8 + 3 = 4.8, and frac 0.7 or
                // more reaches the cap of 6, before the gun-power factor is applied.
                float punch = impulseCfg * drama * mass * Mathf.Clamp(1.8f + frac * 6f, 1.8f, 6f) * GunPunchMul(power);
                rig.AddForceAtPosition(dir * punch, point, ForceMode.Impulse);
                Rigidbody parent0 = ParentOf(rig);
                // The parent body gets 30% of the punch, so the hit carries up the limb chain
                // instead of moving only the struck part.
                if (parent0 != null) parent0.AddForce(dir * punch * 0.3f, ForceMode.Impulse);
                Vector3 spin = Vector3.Cross(arm, dir);
                // The length check avoids normalizing a zero vector when the hit runs along the
                // lever arm; the Cross(up, dir) term also tips the torso about a horizontal axis
                // across the hit direction.
                torso.AddTorque((spin.sqrMagnitude > 0.0001f ? spin.normalized : Vector3.zero) * punch * 1.8f + Vector3.Cross(Vector3.up, dir) * punch * 0.5f, ForceMode.Impulse);
                if (rig == head && head != null) head.AddForce(dir * punch * 0.7f, ForceMode.Impulse);
                yieldBase = 1.3f;
            } else if (kind == HitKind.Pierce) {
                float pp = impulseCfg * drama * mass * Mathf.Clamp(1.5f + frac * 4.5f, 1.5f, 4.5f);
                rig.AddForceAtPosition(dir * pp, point, ForceMode.Impulse);
                torso.AddTorque(Vector3.Cross(Vector3.up, dir) * pp * 1.0f, ForceMode.Impulse);
                yieldBase = 1.2f;
            } else if (kind == HitKind.HeavyMelee) {
                // Power multiplies the frac term here and the cap is 9: frac 0.5 with power 2
                // gives 2.5 + 6 = 8.5.
                float hp = impulseCfg * drama * mass * Mathf.Clamp(2.5f + frac * 6f * power, 2.5f, 9f);
                rig.AddForceAtPosition(dir * hp, point, ForceMode.Impulse);
                torso.AddForce(dir * hp * 0.55f, ForceMode.Impulse);
                torso.AddTorque(Vector3.Cross(Vector3.up, dir) * hp * 1.4f, ForceMode.Impulse);
                Shove(dir * hp * 0.15f, null);
                yieldBase = 0.7f; // the body yields to a heavy hit - less standing resistance
            } else if (kind == HitKind.Heavy) {
                // Heavy hits use LaunchStrength, not HitImpulse, and clamp to 2..10 before
                // multiplying by mass. With launch 1, drama 1, power 1 and frac 0.5 the value is
                // 2.5 + 2 + 1 = 5.5 times mass.
                float lp = Mathf.Clamp(launchCfg * drama * (2.5f + power * 2f + frac * 2f), 2f, 10f) * mass;
                // Shoves the whole body with a slight lift; the struck rig gets 1.2 times the
                // impulse inside Shove.
                Shove(dir * lp + Vector3.up * lp * 0.25f, rig);
                rig.AddForceAtPosition(dir * lp * 0.4f, point, ForceMode.Impulse);
                torso.AddTorque(UnityEngine.Random.onUnitSphere * lp * 0.5f + Vector3.Cross(Vector3.up, dir) * lp * 0.6f, ForceMode.Impulse);
                knockdownHit = true;
            } else if (kind == HitKind.Explosion) {
                // Squaring prox means only close blasts reach the top of the range: prox 1 with
                // frac 0 gives 1.5 + 8 = 9.5, while prox 0.5 gives only 1.5 + 2 = 3.5.
                float ex = Mathf.Clamp(launchCfg * drama * (1.5f + 8f * prox * prox + frac * 2f), 1f, 11f) * mass;
                // The upward part grows with closeness, from 0.4 at prox 0 to 0.65 at prox 1.
                Vector3 away = dir + Vector3.up * (0.4f + 0.25f * prox);
                Vector3 inward = away.normalized;
                Shove(inward * ex, null);
                torso.AddTorque(UnityEngine.Random.onUnitSphere * ex * 0.6f, ForceMode.Impulse);
                // Only blasts closer than prox 0.3 count as knockdown hits; weaker ones go through
                // the normal stagger path with yieldBase 0.5.
                knockdownHit = prox > 0.3f;
                yieldBase = 0.5f;
            } else {
                // The fallback covers Melee and any other kind not tested above, with power
                // scaling frac as it does for heavy melee.
                float mp = impulseCfg * drama * mass * Mathf.Clamp(1.6f + frac * 5f * power, 1.6f, 6f);
                rig.AddForceAtPosition(dir * mp, point, ForceMode.Impulse);
                torso.AddForce(dir * mp * 0.35f, ForceMode.Impulse);
                torso.AddTorque(Vector3.Cross(Vector3.up, dir) * mp * 1.1f, ForceMode.Impulse);
            }
            // Runs before the death check, so dead bodies still get this call as well as the
            // impulses.
            DramaHeavyHit(kind, prox, dir);

            // A dead body stops here and gets no flinch, flail or stagger.
            if (data.Dead) return;
            // A knockdown hit on a unit that cannot fall right now still holds muscles and flails,
            // but KnockDown is skipped.
            bool canFall = data.canFall && data.cantFallForSeconds <= 0f;
            if (knockdownHit) {
                if (canFall) KnockDown(UnityEngine.Random.Range(1.2f, 2.2f));
                HoldMuscles(0f, 1.4f, 2.4f * Cfg.FlinchStrength.Value);
                // Setting staggerTimer to zero ends any running stagger, so FixedUpdate's stagger
                // branch no longer drives the body during the fall.
                staggerTimer = 0f;
                StartFlail(dir, 1.1f, 1.2f);
                return;
            }
            // Mortally wounded units get only a short muscle hold and, if not downed, a smaller
            // flail; they never stagger or roll for knockdown.
            if (Mortal) { // mortally wounded but not down: brief buckle, no stagger
                HoldMuscles(0.2f, 0.12f, 0.3f);
                nextBuckle = Time.time;
                if (!Downed) StartFlail(dir, 0.45f, 0.8f);
                return;
            }
            // v37: passive flail - any real hit spasms the limbs
            if (reqFrac >= 0.1f || kind == HitKind.HeavyMelee) StartFlail(dir, Mathf.Clamp(0.25f + reqFrac * 0.9f, 0.25f, 0.8f), Mathf.Clamp(0.5f + reqFrac * 1.5f, 0.5f, 1.2f));
            // v42.0.16: hit reactions are a flinch under the ragdoll
            float flinch = Cfg.FlinchStrength.Value;
            float yield, hold, stiffen;
            if (kind == HitKind.Bullet) {
                // Yield eases from 0.55 at frac 0 down to 0.20 at frac 0.5 and above, while hold
                // and stiffen grow with frac; all three are scaled and capped on the next lines.
                yield = Mathf.Lerp(0.55f, 0.20f, Mathf.Clamp01(frac * 2f)); hold = 0.05f + frac * 0.20f; stiffen = 0.35f + frac * 0.70f;
            } else if (kind == HitKind.Pierce) {
                yield = Mathf.Lerp(0.55f, 0.22f, Mathf.Clamp01(frac * 2f)); hold = 0.06f + frac * 0.20f; stiffen = 0.35f + frac * 0.60f;
            } else if (kind == HitKind.HeavyMelee) {
                yield = 0.12f; hold = 0.20f + frac * 0.30f; stiffen = 0.80f + frac * 0.60f;
            } else {
                yield = Mathf.Lerp(0.55f, 0.25f, Mathf.Clamp01(frac * 2f)); hold = 0.06f + frac * 0.25f; stiffen = 0.40f + frac * 0.70f;
            }
            // Caps apply after FlinchStrength: heavy melee at frac 1 with flinch 1.5 gives hold
            // 0.5 × 1.5 = 0.75, capped to 0.6, and stiffen 1.4 × 1.5 = 2.1, capped to 1.6.
            hold = Mathf.Min(hold * flinch, 0.6f); stiffen = Mathf.Min(stiffen * flinch, 1.6f);
            HoldMuscles(yield, hold, stiffen);
            Diag.Reactions++;
            // Artillery units still flinch, but skip the stagger and knockdown for small hits that
            // are not heavy, explosion or heavy melee.
            if (IsArtillery && reqFrac < 0.15f && kind != HitKind.Heavy && kind != HitKind.Explosion && kind != HitKind.HeavyMelee) return;

            float sMul = Cfg.StumbleStrength.Value * (IsArtillery ? 0.6f : 1f);
            bool chainStagger = staggerTimer > 0.15f;
            // Example: heavy melee at frac 0.5 with sMul 1 gives 0.35 + 0.55 + 0.35 = 1.25 s. The
            // Max(0.2, sMul) floor keeps a stagger at least 20% as long even when stumble strength
            // is zero.
            float seconds = Mathf.Clamp(0.35f + frac * 1.1f + (kind == HitKind.HeavyMelee ? 0.35f : 0f), 0.35f, 1.5f) * Mathf.Max(0.2f, sMul);
            seconds *= Mathf.Clamp(ResistMul(0.45f), 0.35f, 1.2f);
            // A hit during a running stagger adds half the new duration, capped at 1.8 s, but
            // never shortens it: staggerTimer 1.0 with seconds 0.8 gives Min(1.4, 1.8) = 1.4.
            if (chainStagger) seconds = Mathf.Max(staggerTimer, Mathf.Min(staggerTimer + seconds * 0.5f, 1.8f));
            staggerTimer = Mathf.Max(staggerTimer, seconds);
            // Keeps the full length at the start of the stagger, since staggerTimer counts down in
            // FixedUpdate.
            staggerTotal = staggerTimer;
            staggerDir = Flat(dir).normalized;
            // reqFrac 0.3 gives 0.55 + 0.6 = 1.15 before sMul; the ceiling is 2.2 for heavy melee
            // and 1.7 for every other kind.
            staggerSpeed = Mathf.Clamp(0.55f + reqFrac * 2f, 0.55f, kind == HitKind.HeavyMelee ? 2.2f : 1.7f) * sMul;
            Vector3 facing = data.characterForwardObject != null ? Flat(data.characterForwardObject.forward) : Flat(torso.transform.forward);
            // If the forward vector is nearly vertical its flat part is tiny, so the stagger
            // direction stands in for facing.
            facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : staggerDir;
            float side = Vector3.Dot(facing, staggerDir);
            // When the push runs against the facing (dot below -0.3) the body faces opposite the
            // motion and backpedals; when it runs with the facing the body faces the motion; a
            // sideways push keeps the current facing.
            staggerFace = side < -0.3f ? -staggerDir : (side > 0.3f ? staggerDir : facing);
            staggerWall = false;
            { RaycastHit vh0; if (Cfg.WallStumble.Value && frac > 0.15f && WallRay(torso.position, dir, 2.2f * Scale, out vh0)) {
                staggerWall = true;
                wallPoint = vh0.point; wallNormal = vh0.normal;
                handLOnWall = handROnWall = false;
                wPending = UnityEngine.Random.value < Cfg.WallCatchChance.Value;
            } else if (Cfg.WallStumble.Value && frac > 0.15f && wPhase == WallPhase.None && UnityEngine.Random.value < Cfg.WallCatchChance.Value * 0.6f) {
                Vector3 lat0, esc0;
                if (FindSurface(1.7f * Scale, dir, out lat0, out esc0)) {
                    staggerWall = true;
                    wallPoint = lat0; wallNormal = Flat(esc0).normalized;
                    handLOnWall = handROnWall = false;
                    // -wallNormal points into the found surface; the stagger is steered 65% toward
                    // it and keeps 35% of the hit direction.
                    staggerDir = (Flat(-wallNormal) * 0.65f + staggerDir * 0.35f).normalized;
                    wPending = true;
                }
            } }
            // Hands the stagger to the drive with staggerTimer as its length; FixedUpdate calls
            // StopDrive when the timer runs out, unless a wall phase is active.
            SetDrive(staggerDir, staggerSpeed, staggerFace, 160f, staggerTimer, false, false);

            // The roll needs reqFrac at or above the threshold, and its odds rise from 40%. With
            // KnockdownThreshold 0.5 a bullet threshold is 0.65, and reqFrac 0.8 gives 0.4 + 0.3 =
            // 0.7.
            float threshold = Cfg.KnockdownThreshold.Value * yieldBase;
            if (canFall && reqFrac >= threshold && UnityEngine.Random.value < Mathf.Clamp01(0.4f + (reqFrac - threshold) * 2f)) {
                HoldMuscles(0.2f, 0.5f, 1.4f * flinch);
                Diag.Knockdowns++;
                // v37.23: the fall often waits for part of the stagger to be spent
                if (UnityEngine.Random.value < 0.6f) {
                    // About 60% of knockdowns wait for 50–80% of the stagger; FixedUpdate triggers
                    // them once pendingFallAt passes, no wall phase is running, and the unit can
                    // still fall.
                    pendingFallAt = Time.time + staggerTimer * UnityEngine.Random.Range(0.5f, 0.8f);
                    return;
                }
                KnockDown(UnityEngine.Random.Range(0.5f, 1.1f));
            }
        }
        /// <summary>
        /// Applies one impulse to every rig that is present, not kinematic and not severed, caching
        /// the rig list on first use. The extra rig gets 1.2 times the impulse and the rest get a
        /// random 0.85–1 times, so the body does not move as one rigid block.
        /// </summary>
        private void Shove(Vector3 v, Rigidbody extra) {
            if (rigs == null) CacheRigs();
            for (int i = 0; i < rigs.Length; i++) {
                Rigidbody r = rigs[i];
                if (r == null || r.isKinematic || severed.Contains(r)) continue;
                r.AddForce(v * (r == extra ? 1.2f : UnityEngine.Random.Range(0.85f, 1f)), ForceMode.Impulse);
            }
        }

        // limb loss: hits can sever a limb. The choice is queued here (decision only);
        // the actual detach happens from FixedUpdate via ProcessSevers.

        private void PlanDismember(HitKind kind, float frac, float power, bool sharp, float prox,
            Vector3 dir, Vector3 point, Rigidbody rig, float speed) {
            // A chance of zero or less turns dismemberment off. severWounded covers dead, mortal,
            // corpse-locked or zero-health units, and most branches below need it before a limb is
            // chosen.
            float chance = Cfg.DismemberChance.Value;
            if (chance <= 0f || !EnsureGraph()) return;
            bool severWounded = data.Dead || Mortal || CorpseLocked || data.health <= 0f;
            float launch = 0f;
            List<Rigidbody> picks = new List<Rigidbody>(4);

            switch (kind) {
                case HitKind.Bullet: {
                    // Bullets sever only on units that already count as severWounded with
                    // BulletDismember on, and only above a power-dependent frac threshold.
                    if (!(Cfg.BulletDismember.Value & severWounded)) break;
                    float bp = power;
                    float thr = BulletGibFrac(bp);
                    if (frac > thr && IsLimb(rig) && UnityEngine.Random.value < BulletGibChance(bp) * chance)
                        picks.Add(rig);
                    launch = 3f;
                    break;
                }
                case HitKind.Melee: {
                    if (!(sharp && Cfg.SharpMeleeDismember.Value) || !severWounded) break;
                    // Sharp melee needs frac 1.3 or more and speed 8 or more. At frac 1.8 the
                    // chance is 0.15 + 0.15 = 0.30, or 0.45 on a head part, before the chance
                    // setting is applied.
                    if (frac >= 1.3f && speed >= 8f && IsLimb(rig)) {
                        float lp = (0.15f + (frac - 1.3f) * 0.3f) * (IsHeadPart(rig) ? 1.5f : 1f) * chance;
                        if (UnityEngine.Random.value < lp) picks.Add(rig);
                    }
                    launch = 2.5f;
                    break;
                }
                case HitKind.HeavyMelee: {
                    // A living target can lose a limb only to a sharp heavy hit at frac 0.45 or
                    // more, never a head part. At frac 1 the odds are 0.18 + 0.1925 = 0.3725 times
                    // chance.
                    if (!severWounded) {
                        // 0.1.4: survivable amputation on a living opponent. A heavy hit with real
                        // edge can take a limb off a body that's still fighting.
                        if (sharp && Cfg.SurvivableAmputations.Value && frac >= 0.45f && speed >= 8f
                            && IsLimb(rig) && !IsHeadPart(rig)
                            && UnityEngine.Random.value < (0.18f + (frac - 0.45f) * 0.35f) * chance)
                            picks.Add(rig);
                    } else if (frac >= 1f && speed >= 10f) {
                        // If the hit did not land on a limb, only power 2 or more picks the
                        // nearest limb root instead; otherwise primary is null and nothing is
                        // added.
                        Rigidbody primary = IsLimb(rig) ? rig : (power >= 2f ? NearestLimbRoot(point, null) : null);
                        float pc = ((sharp ? 0.3f : 0.15f) + (frac - 1f) * 0.3f) * chance;
                        if (primary != null && UnityEngine.Random.value < pc) picks.Add(primary);
                    }
                    launch = 3.5f + power;
                    break;
                }
                case HitKind.Heavy: {
                    // Heavy hits need speed 12 or more, except a near-stationary hit (speed 0.01
                    // or less) with power 1.5 or more.
                    if (speed < 12f && !(speed <= 0.01f && power >= 1.5f)) break;
                    if (IsLimb(rig) && (severWounded || frac >= 0.6f)) {
                        // Speed 12 gives 0.55 and speed 30 gives 0.91, clamped to 0.9; the
                        // stationary exception at speed 0 gives 0.31, clamped up to 0.4.
                        // UpOne(rig, 0.4) picks the rig to sever from the struck one.
                        if (UnityEngine.Random.value < Mathf.Clamp(0.55f + (speed - 12f) * 0.02f, 0.4f, 0.9f) * chance)
                            picks.Add(UpOne(rig, 0.4f));
                    } else if (severWounded && UnityEngine.Random.value < 0.35f * chance) {
                        Rigidbody major = NearestLimbRoot(point, null);
                        if (major != null) picks.Add(major);
                        // Very fast hits may take a second limb root, with the first one passed in
                        // so the search can leave it out.
                        if (speed > 25f && UnityEngine.Random.value < 0.3f * chance) {
                            Rigidbody second = NearestLimbRoot(point, major);
                            if (second != null) picks.Add(second);
                        }
                        if (Cfg.FullBodyGib.Value && power >= 2.5f && speed > 28f && UnityEngine.Random.value < 0.25f * chance)
                            AddAllLimbs(picks);
                    }
                    launch = Mathf.Clamp(4f + power * 2.5f, 4f, 10f) * Cfg.LaunchStrength.Value;
                    break;
                }
                case HitKind.Explosion: {
                    // 42.0.0 AerialBombing: configurable gore during a bomb blast
                    if (AerialBombing.InBombBlast && Cfg59.BombGore > 0f) {
                        float boMul = Cfg59.BombGore * chance;
                        if (severWounded && prox >= 0.3f) {
                            List<Rigidbody> ROOTS = LimbRoots();
                            int lim = prox > 0.8f ? 3 : (prox > 0.55f ? 2 : 1);
                            // At prox 0.8 the per-draw chance is 0.15 + 0.45 = 0.6 times boMul.
                            float pr = (0.15f + (prox - 0.3f) * 0.9f) * boMul;
                            // The loop makes ROOTS.Count random draws, with duplicates skipped, so
                            // it can end with fewer picks than lim.
                            for (int rt = 0; rt < ROOTS.Count && picks.Count < lim; rt++) {
                                Rigidbody rx = ROOTS[UnityEngine.Random.Range(0, ROOTS.Count)];
                                if (!picks.Contains(rx) && UnityEngine.Random.value < pr) picks.Add(DownOne(rx, 0.4f));
                            }
                            if (prox > 0.9f && Cfg.FullBodyGib.Value && UnityEngine.Random.value < 0.2f * boMul) AddAllLimbs(picks);
                        } else if (!severWounded && Cfg.SurvivableAmputations.Value && prox >= 0.55f && UnityEngine.Random.value < (prox - 0.55f) * 0.7f * boMul) {
                            // 0.1.4: survivable amputation on a living opponent; head excluded so a near miss doesn't one-shot them
                            List<Rigidbody> ROOTS = LimbRoots();
                            if (ROOTS.Count > 0) { Rigidbody pick = ROOTS[UnityEngine.Random.Range(0, ROOTS.Count)]; if (!IsHeadPart(pick)) picks.Add(DownOne(pick, 0.6f)); }
                        }
                    } else if (!severWounded && Cfg.SurvivableAmputations.Value && prox >= 0.7f && UnityEngine.Random.value < (prox - 0.7f) * 1.4f * chance) {
                        // 0.1.4: survivable amputation on a living opponent; head excluded so a near miss doesn't one-shot them
                        List<Rigidbody> ROOTS = LimbRoots();
                        // Outside bomb blasts a living target needs prox 0.7 or more: prox 1 gives
                        // 0.3 × 1.4 = 0.42 times chance. A pick that lands on a head part is
                        // dropped, not re-rolled.
                        if (ROOTS.Count > 0) { Rigidbody pick = ROOTS[UnityEngine.Random.Range(0, ROOTS.Count)]; if (!IsHeadPart(pick)) picks.Add(DownOne(pick, 0.6f)); }
                    } else if (severWounded && prox >= 0.6f) {
                        // Each limb root rolls on its own; prox 1 gives 0.4 × 1.6 = 0.64 times
                        // chance per root.
                        float mul = (prox - 0.6f) * 1.6f * chance;
                        foreach (Rigidbody ROOT in LimbRoots())
                            if (UnityEngine.Random.value < mul) picks.Add(DownOne(ROOT, 0.35f));
                        if (prox > 0.88f && Cfg.FullBodyGib.Value && UnityEngine.Random.value < 0.3f * chance)
                            AddAllLimbs(picks);
                    }
                    // Launch grows with closeness, from 4 up to the 12 cap at prox 1, then is
                    // scaled by LaunchStrength.
                    launch = Mathf.Clamp(4f + prox * 8f, 4f, 12f) * Cfg.LaunchStrength.Value;
                    break;
                }
            }

            // Turns picks into orders. Explosions add a flat outward push from the torso weighted
            // 0.6, and other kinds add a full 3D outward part weighted 0.25. Power never goes
            // below 1, and only sharp melee cuts are marked clean.
            for (int n = 0; n < picks.Count; n++) {
                if (picks[n] == null) continue;
                Vector3 tear = kind == HitKind.Explosion
                    ? dir + Flat(picks[n].worldCenterOfMass - torso.worldCenterOfMass).normalized * 0.6f
                    : dir + (picks[n].worldCenterOfMass - torso.worldCenterOfMass).normalized * 0.25f;
                // Only queued here; FixedUpdate detaches the limbs through ProcessSevers on its
                // next step.
                severQueue.Add(new SeverOrder {
                    rig = picks[n],
                    dir = tear.normalized,
                    launch = launch * UnityEngine.Random.Range(0.8f, 1.15f),
                    power = Mathf.Max(1f, power) * (kind == HitKind.Explosion ? 0.8f + prox : 1f),
                    clean = sharp && (kind == HitKind.Melee || kind == HitKind.HeavyMelee)
                });
            }
        }

        // ------------------------------------------------------------
        public void OnSwing() {
            // Does nothing until the unit is initialized; after that it informs the brain, records
            // the attack and fires the first-person cinematic.
            if (!Init()) return;
            brain.OnSwing();
            NoteAttack();
            Cinematics.FPFire(this, brain.IsRanged);
            // FirstPerson: who opened fire on us
            if (brain.IsRanged && data.targetData != null && !data.targetData.Dead) {
                // For ranged attacks, the living target's own unit is told who is firing at it; a
                // null result or a self-target is skipped.
                OverhaulUnit other = OverhaulUnit.For(data.targetData);
                if (other != null && other != this) other.UnderFire(this);
            }
        }

        // ------------------------------------------------------------
        private void HandleDeath() {
            // Runs once per death: FixedUpdate calls it only while data.Dead is set and
            // DeathHandled is not, and this line sets the flag at once.
            EndWall(); wPending = false;
            DeathHandled = true;
            DeathTime = Time.time;
            hiddenFromEnemies = false; hideWanted = false; // death releases the hide hold
            StopDrive();
            // The last hit only shapes the death if it landed within 0.4 s; otherwise the
            // direction comes from torso velocity, or from the torso's forward vector when the
            // body is nearly still.
            bool fresh = Time.time - lastHitTime < 0.4f;
            bool headShot = fresh && lastHitRig != null && lastHitRig == head;
            bool blast = fresh && OverhaulManager.ExplosionNear(Position, 0.4f);

            Vector3 d = fresh ? lastHitDir : Flat(torso.velocity);
            if (Flat(d).sqrMagnitude < 0.01f) d = Flat(torso.transform.forward);
            deathDir = Flat(d).normalized;
            BloodLevel = Mathf.Max(BloodLevel, 0.6f);
            bool alreadyMaimed = LostLegL || LostLegR;

            // heavyKill means a fresh heavy hit, a blast closer than 0.35, or a heavy melee hit
            // with power 2+ at speed above 18; it rules out crawl and writhe below.
            bool heavyKill = fresh && (lastHitKind == HitKind.Heavy
                || (lastHitKind == HitKind.Explosion && lastHitProx > 0.35f)
                || (lastHitKind == HitKind.HeavyMelee && lastHitPower >= 2f && lastHitSpeed > 18f));
            Diag.Deaths++;
            bool endedLimp = mortalEnded;
            // A unit that went limp against a wall in the Wall death style keeps its grips, so it
            // can stay standing in a corner.
            bool cornerStand = endedLimp && style == DeathStyle.Wall && wallContact;
            mortalEnded = false; mortalUntil = 0f; dyingTimer = 0f; dyingDuration = 0f;
            if (!cornerStand) ReleaseGrips();
            if (!endedLimp) Diag.LimpDeaths++; // fatal collapse: no chance to sit first
            MakeLimp();

            // The crawl choice needs a hand and the hip to be present.
            bool armsOnWall = (handL != null || handR != null) && hip != null;
            down = DownState.Limp;
            // The rolls are cumulative: roll below CrawlChance crawls when allowed, and roll below
            // CrawlChance + DeathThroesChance writhes. For a unit that arrived limp, 85% of rolls
            // are forced to 1 so it stays limp.
            if (Cfg.PhysicsEnabled.Value && !blast && !headShot && !heavyKill && !LostHead) {
                float roll = UnityEngine.Random.value;
                if (armsOnWall && !cornerStand && !endedLimp && roll < Cfg.CrawlChance.Value) down = DownState.Crawl;
                else if (endedLimp && roll < 0.85f) roll = 1f; // arriving limp landing in a corner stays put
                else if (roll < Cfg.CrawlChance.Value + Cfg.DeathThroesChance.Value) down = DownState.Writhe;
            } else if (blast && UnityEngine.Random.value < Cfg.DeathThroesChance.Value * 0.5f) down = DownState.Writhe;
            // A lost head overrides everything with a 20% writhe; otherwise a legless unit with
            // hands and hip has a 50% chance to crawl.
            if (LostHead) down = UnityEngine.Random.value < 0.2f ? DownState.Writhe : DownState.Limp;
            else if (alreadyMaimed && armsOnWall && Cfg.PhysicsEnabled.Value && !heavyKill && UnityEngine.Random.value < 0.5f) down = DownState.Crawl;

            // Any state but Limp waits in FixedUpdate until the body settles before its timer
            // starts.
            downPending = down != DownState.Limp;
            downDuration = down == DownState.Crawl ? UnityEngine.Random.Range(6f, 11f) : UnityEngine.Random.Range(2.5f, 6.5f);

            // A fresh death with a recorded wound rig tops up the arterial spray that Update runs,
            // to at least 2.5 s.
            if (woundRig != null && bleedTimer < 2.5f && fresh) {
                bleedTimer = 2.5f; bleedIntensity = Mathf.Max(bleedIntensity, 0.5f);
            }
            // kneesStay is read before DramaDeath runs, and it is cleared whenever a throw was
            // chosen instead of the euphoria start.
            bool keepStance = kneesStay;
            DramaDeath(fresh, headShot, blast, heavyKill, endedLimp, cornerStand);
            if (dThrow == Throw.None) EuphoriaDeathStart(headShot, endedLimp && keepStance);
            else kneesStay = false;
            OverhaulManager.ReportDeath(this);
        }

        /// <summary>
        /// Order matters: revival reset, sever processing, stump parking, bleed ticks and death
        /// handling all run before the physics-enabled check, so they happen even with physics off.
        /// </summary>
        private void FixedUpdate() {
            if (!initialized && !Init()) return;
            if (data == null || torso == null) return;

            // A unit marked as handled but no longer dead is reset before anything else reads its
            // state.
            if (DeathHandled && !data.Dead) ResetState();
            if (severQueue.Count > 0) ProcessSevers();
            if (stumps.Count > 0) KeepSeveredParked();
            // bleed-out ticks only run while the unit is alive
            if (!data.Dead && (maimBleedRate > 0f || woundBleed > 0f) && Time.time >= nextBleedTick) BleedOutTick();
            if (data.Dead && !DeathHandled) HandleDeath();
            if (!Cfg.PhysicsEnabled.Value) return;

            float dt = Time.fixedDeltaTime;
            if (fractures.Count > 0) HoldDeformities();
            if (grips.Count > 0) UpdateGrips(dt);
            if (holds.Count > 0) UpdateHolds();
            ApplyWeight();
            bool wet = WaterBodyFixed(dt);
            // Water handling runs first; a wet body gets the psyche guard instead of the normal
            // dry drama step.
            if (wet) PsycheGuard(); else DramaFixed(dt);
            WaterFixed(dt);
            V5Always(dt);
            if (data.Dead && !wet) EuphoriaDeadFixed(dt);
            if (!data.Dead && LegsGone && Cfg.LegLossCrawl.Value) MaimedCrawl(dt);
            else if (!data.Dead && !Mortal) Limp();
            if (InAct && (data.Dead || Mortal)) EndAct();

            // A mortally wounded unit in water takes only the water step for this tick.
            if (!data.Dead && Mortal && wet) { WaterMortalStep(dt); return; }
            if (!data.Dead && Mortal) {
                MortalStep(dt);
                if (!Downed) { WallStep(dt); Flail(); EuphoriaMortalFixed(dt); }
                else if (tumbleBudget > 0f && DraggedBy == null) SlopeTumble(dt);
            } else if (!data.Dead) {
                // Chest and stance learning run only every 25th rendered frame, not every physics
                // step.
                if (Time.frameCount % 25 == 0) { LearnChest(); LearnStance(); }
                ApplyMuscleHold();
                BeastSupportFixed();
                // A standing beast skips the rest of the alive branch, including stagger and
                // pending falls.
                if (BeastStands) { BeastAliveFixed(dt); return; }
                PsycheFixed(dt);
                TacticsFixed(dt);
                TacticianFixed(dt);
                DuelFixed(dt);
                if (staggerTimer > 0f) {
                    staggerTimer -= dt;
                    Stagger(dt);
                    // When the stagger ends the wall catch is dropped, and the drive stops unless
                    // a wall phase now owns movement.
                    if (staggerTimer <= 0f) { wPending = false; if (wPhase == WallPhase.None) StopDrive(); }
                }
                if (wPhase != WallPhase.None) WallStep(dt);
                // A delayed knockdown waits until no wall phase is running and checks canFall
                // again, since it may have changed since React.
                if (pendingFallAt > 0f && Time.time >= pendingFallAt && wPhase == WallPhase.None) {
                    pendingFallAt = 0f;
                    if (data.canFall && data.cantFallForSeconds <= 0f) KnockDown(UnityEngine.Random.Range(0.6f, 1.3f));
                }
                if (Cfg.FallBracing.Value && data.ragdollControl < 0.4f) Brace();
                if (woundTimer > 0f) woundTimer -= dt;
                Flail();
                EuphoriaFixed(dt);
                CombatFixed(dt);
                V5Alive(dt);
                // The wound clutch runs only when hands and body are free, within 4 s of a hit,
                // during a stagger, or while a non-wound clutch is still active.
                if (Cfg.WoundClutch.Value && !IsArtillery && !Flailing && !NmHandsBusy && !InAct && mood == Mood.None && wPhase == WallPhase.None && (Time.time - lastHitTime < 4f || staggerTimer > 0f || (clutchKind != ClutchKind.None && clutchKind != ClutchKind.Wound))) {
                    ClutchWounds(staggerTimer > 0f ? 0.75f : 0.5f);
                }
                if (gestureTimer > 0f) { gestureTimer -= dt; DoGesture(); }
                if (InAct && staggerTimer <= 0f && mood == Mood.None) HeroStep(dt);
                AimFixed(dt);
            } else {
                if (downPending) {
                    // The down state starts once torso speed squared drops below 2.5 (about 1.6
                    // m/s) or 3 s pass after death.
                    if (torso.velocity.sqrMagnitude < 2.5f || Time.time - DeathTime > 3f) {
                        downPending = false;
                        downTimer = downDuration;
                        if (down == DownState.Crawl) { BeginDeathCrawl(); }
                    }
                } else if (downTimer > 0f) {
                    // Only writhe counts the timer down here; the crawl step runs on its own, and
                    // a limp state clears the timer.
                    if (down == DownState.Writhe) { downTimer -= dt; Writhe(); MaybeGurgle(0.4f); }
                    else if (down == DownState.Crawl) { DeathCrawlStep(dt); }
                    else downTimer = 0f;
                }
            }
        }

        private void Update() {
            // A failing guard tick is reported but does not stop the blood effects below.
            try { GuardTick(); } catch (Exception ex) { ReportGuardError(ex); }
            if (!initialized || data == null || !Cfg.BloodEnabled.Value || BloodFXFor == null) return;
            float now = Time.time;
            if (stumps.Count > 0) StumpBleeding(now);
            if (wounds.Count > 0) UpdateWounds(now);
            // arterial spray from the last wound, fading out after death
            if (bleedTimer > 0f && woundRig != null && Cfg.ArterialSpray.Value && wounds.Count == 0) {
                bleedTimer -= Time.deltaTime;
                if (now >= nextPulse) {
                    bool dead = data.Dead;
                    float sinceDeath = dead ? now - DeathTime : 0f;
                    // After death the spray fades over 3.5 s: 1.75 s after death fade is 0.5, and
                    // at 3.5 s the timer is cleared.
                    float fade = dead ? Mathf.Clamp01(1f - sinceDeath / 3.5f) : 1f;
                    if (fade <= 0f) bleedTimer = 0f;
                    else {
                        Vector3 at = woundRig.transform.TransformPoint(woundLocal);
                        Vector3 outward = at - woundRig.worldCenterOfMass;
                        outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.up;
                        BloodFXFor.Squirt(at, outward, woundRig.velocity, bleedIntensity * fade * Mathf.Clamp01(bleedTimer));
                    }
                    // Pulses come every 0.33–0.45 s while alive and more slowly, every 0.55–0.8 s,
                    // after death.
                    nextPulse = now + (dead ? UnityEngine.Random.Range(0.55f, 0.8f) : UnityEngine.Random.Range(0.33f, 0.45f));
                }
            }
            // badly hurt units leave a drip trail
            if (Cfg.DripTrails.Value && !data.Dead && data.maxHealth > 0f && data.health < data.maxHealth * 0.5f && now >= nextDrip) {
                float hurt = 1f - data.health / data.maxHealth;
                // A lower health fraction shortens the drip interval: at 20% health hurt is 0.8
                // and drips come every 0.44–1.75 s; the 0.3 floor caps the stretch at about 3.3
                // times.
                nextDrip = now + UnityEngine.Random.Range(0.35f, 1.4f) / Mathf.Max(0.3f, hurt);
                Vector3 dripAt = woundRig != null ? woundRig.transform.TransformPoint(woundLocal) : torso.position;
                BloodFXFor.Drip(dripAt, torso.velocity);
            }
        }

        // ------------------------------------------------------------
        private bool FindWall(float range) {
            Vector3 P, K;
            if (!FindSurface(range, deathDir, out P, out K)) return false;
            Vector3 n = Flat(K);
            if (n.sqrMagnitude < 0.01f) return false;
            wallPoint = P; wallNormal = n.normalized;
            return true;
        }
    }
}

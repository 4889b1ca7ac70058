/*
 * Adds tactical behaviour and trait checks to a unit, all keyed off the Cfg5 switches. A finisher
 * steps through approach, wind-up and strike phases against a downed victim. Melee units are
 * steered off crowded enemies, a stuck unit is kicked toward a new foe, and an artillery unit
 * backs away from enemies nearby. Name words detect skeletons, medics and special units, with the
 * result cached per unit, while health and size give a toughness used to scale dazes and
 * confidence. The scratch lists v5Scan and v5Near are shared, and each query clears its list
 * first, so no method may refill a list that a caller is still looping over.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Runs one tick of the finisher against v5FinishVictim: phase 0 walks to a stand-off spot,
        /// phase 1 holds still and winds the weapon up, and phase 2 drives the strike down, then
        /// loops back to phase 1 or ends once v5FinishStrikes reaches two.
        /// </summary>
        private void ExecuteStep(float now, Vector3 me)
        {
            OverhaulUnit victim = v5FinishVictim;
            MeleeWeapon weapon = MainWeapon as MeleeWeapon;
            // Aborts if the victim is gone, dead, back up or being dragged, if the weapon is not
            // melee, if the victim has slid more than 2.5*Scale from v5FinishFrom, or if any enemy
            // stands within 2.8*Scale.
            if (victim == null || victim.data == null || victim.data.Dead || !victim.Downed || victim.torso == null ||
                victim.DraggedBy != null || weapon == null || weapon.rigidbody == null ||
                Flat(victim.Position - v5FinishFrom).magnitude > 2.5f * Scale ||
                HeroDirector.NearestEnemy(this, me, 2.8f * Scale) != null)
            {
                // done is true only when the victim is really dead, so the kill line in
                // EndFinisher can only fire for a finished kill.
                EndFinisher(victim != null && victim.data != null && victim.data.Dead);
                return;
            }

            Vector3 target = victim.torso.position;
            Vector3 toMe = FlatTo(target, me);
            // When the unit stands right over the torso there is no flat direction, so the spot is
            // set as if the unit were already facing the victim.
            if (toMe == Vector3.zero) toMe = -FacingNow();
            // Example: Reach 2 at Scale 1 gives 1.0, which is inside the clamp; Reach 4 gives 2.0,
            // which is clamped to 1.4.
            float standOff = Mathf.Clamp(Reach * 0.5f, 0.6f * Scale, 1.4f * Scale);
            Vector3 spot = target + toMe * standOff;
            Vector3 toSpot = Flat(spot - me);
            float dist = toSpot.magnitude;
            Vector3 lookAt = FlatTo(me, target);

            switch (actPhase)
            {
                case 0:
                    // Gives up after 4 s if the spot is never reached.
                    if (now - actStart > 4f) { EndFinisher(false); return; }
                    if (dist > 0.35f * Scale)
                    {
                        Vector3 dir = NavDir(spot, toSpot / Mathf.Max(0.001f, dist));
                        // Moves at half speed within 1.2*Scale of the spot, and faces its own
                        // travel only while farther than 2*Scale; closer in, it turns to face the
                        // victim.
                        SetDrive(dir, dist < 1.2f * Scale ? 0.5f : 1f,
                                 dist > 2f * Scale ? dir : lookAt, 300f, 0.2f);
                    }
                    else { actPhase = 1; actPhaseStart = now; }
                    break;

                case 1:
                {
                    SetDrive(Vector3.zero, 0f, lookAt, 300f, 0.15f);
                    // Holds the blade above the torso at 0.9*Scale+0.3 high, pulled back toward
                    // this unit by 0.1*Scale, since lookAt points from this unit to the victim.
                    Vector3 aimPoint = target + Vector3.up * (0.9f * Scale + 0.3f) - lookAt * 0.1f * Scale;
                    // A spring-damper in acceleration mode: stiffness 40 toward the aim point and
                    // damping 4 on the current velocity, so the blade settles there instead of
                    // swinging past it.
                    weapon.rigidbody.AddForce((aimPoint - weapon.rigidbody.position) * 40f -
                        weapon.rigidbody.velocity * 4f, ForceMode.Acceleration);
                    // A free left hand is drawn up in front of the chest while the weapon is held
                    // aloft.
                    if (FreeL()) Pull(handL, torso.position + Vector3.up * 0.45f * Scale + lookAt * 0.2f * Scale, 60f);

                    // After a 0.35 s wind-up the strike is fired and the phase moves on, even if
                    // Attack throws, since that exception is swallowed.
                    if (now - actPhaseStart > 0.35f)
                    {
                        actPhase = 2; actPhaseStart = now;
                        weapon.SetSpecificSwingDirection((target - weapon.rigidbody.position).normalized);
                        try { weapon.Attack(target, victim.torso, Vector3.down, false); } catch { }
                        weapon.internalCounter = 0f;
                        v5FinishStrikes++;
                        // Only the first strike triggers the finishing line.
                        if (v5FinishStrikes == 1) HeroDirector.Chatter(this, SayFinish, 0.35f);
                    }
                    break;
                }

                case 2:
                    SetDrive(Vector3.zero, 0f, lookAt, 300f, 0.15f);
                    // For the first 0.22 s the weapon is pushed at the victim and downward, and
                    // the torso leans into the blow; from then to 0.8 s the unit just holds its
                    // pose.
                    if (now - actPhaseStart < 0.22f)
                    {
                        weapon.rigidbody.AddForce((target - weapon.rigidbody.position).normalized * 60f +
                                                  Vector3.down * 25f, ForceMode.Acceleration);
                        torso.AddForce(Vector3.down * 6f + lookAt * 4f, ForceMode.Acceleration);
                    }
                    else if (now - actPhaseStart > 0.8f)
                    {
                        // The second strike ends the finisher; otherwise the unit goes back to
                        // wind-up for another blow.
                        if (v5FinishStrikes >= 2) { EndFinisher(false); return; }
                        actPhase = 1; actPhaseStart = now;
                    }
                    break;
            }
        }

        /// <summary>
        /// True only while a hit is being resolved whose attacker's unit is in Execute and is
        /// targeting this exact victim's data, so other damage to the same victim does not count as
        /// the finishing blow.
        /// </summary>
        internal static bool IsFinishingBlow(DataHandler victim)
        {
            if (!Cfg5.On || victim == null || !HitContext.Has || HitContext.AttackerData == null) return false;
            OverhaulUnit u = For(HitContext.AttackerData);
            return u != null && u.Act == HeroAct.Execute && u.v5FinishVictim != null && u.v5FinishVictim.data == victim;
        }

        private void EndFinisher(bool done)
        {
            // Releases the victim's claim only if this unit holds it, so a claim from another
            // finisher is left alone.
            if (v5FinishVictim != null && v5FinishVictim.V5FinishedBy == this) v5FinishVictim.V5FinishedBy = null;
            v5FinishVictim = null;
            // EndAct is called only while the act is still Execute, so an act started since then
            // is not cancelled.
            if (Act == HeroAct.Execute) EndAct();
            // DuelTauntChance acts only as an on switch here; the roll itself is a fixed 30%.
            if (done && Cfg5.DuelTauntChance.Value > 0 && UnityEngine.Random.value < 0.3f)
                Voice(Line.Kill, SayFinish, 0.5f);
        }

        // ---------------- Enemy spreading ----------------

        internal bool SpreadSteer(out Vector3 goal)
        {
            // goal stays zero on every false return.
            goal = Vector3.zero;
            if (!Cfg5.On || !Cfg5.SpreadTargets.Value) return false;
            if (brain.IsRanged || !HasTarget || IsBeast || IsSpecialUnit || InDuel) return false;
            if (Minds.TargetsOn) return false; // minds own targeting; never fight a rethought choice
            float now = UnityEngine.Time.time;
            // Re-evaluates at most once a second; between scans the cached pick is reused, and a
            // scan that finds nothing clears it.
            if (now - v5SpreadAt > 1f)
            {
                v5SpreadAt = now;
                v5SpreadHas = false;
                OverhaulUnit mine = For(data.targetData);
                float toMine = data.distanceToTarget;
                // Example at Reach 2, Scale 1: the current target must be more than 3.2 and less
                // than 30 away, with at least three melee allies within 3.6 of it, before a new
                // target is sought.
                if (mine != null && toMine > Reach * 1.6f && toMine < 30f * Scale && Crowd(mine, Reach * 1.8f) >= 3)
                {
                    v5Scan.Clear();
                    // Searches out to 1.5 times the distance to the current target, so only foes
                    // at a similar range are considered.
                    OverhaulManager.Query(Position, toMine * 1.5f, v5Scan);
                    float best = float.MaxValue; OverhaulUnit pick = null;
                    for (int i = 0; i < v5Scan.Count; i++)
                    {
                        OverhaulUnit f = v5Scan[i];
                        if (f == null || f == mine || !f.IsAlive || f.Downed || f.unit == null || unit == null ||
                            f.unit.Team == unit.Team || f.IsSpecialUnit) continue;
                        float d = Flat(f.Position - Position).magnitude;
                        // Takes the nearest enemy that has at most one melee ally around it.
                        if (d < best && Crowd(f, Reach * 1.8f) <= 1) { best = d; pick = f; }
                    }
                    if (pick != null)
                    {
                        if (Dbg && v5SpreadTarget != pick) Why(Short(mine) + " already has friends all over it: going for " + Short(pick));
                        v5SpreadHas = true; v5SpreadTarget = pick;
                    }
                }
            }
            // A pick that has died clears the flag, so the caller falls back to its normal target.
            if (!v5SpreadHas || v5SpreadTarget == null || !v5SpreadTarget.IsAlive) { v5SpreadHas = false; return false; }
            goal = v5SpreadTarget.Position;
            return true;
        }

        /// <summary>
        /// Counts living, non-ranged teammates other than this unit within range of the enemy; it
        /// refills v5Near, so it must not be called while a caller is looping over v5Near.
        /// </summary>
        private int Crowd(OverhaulUnit enemy, float range)
        {
            v5Near.Clear();
            OverhaulManager.Query(enemy.Position, range, v5Near);
            int n = 0;
            for (int i = 0; i < v5Near.Count; i++)
            {
                OverhaulUnit f = v5Near[i];
                if (f == null || f == this || !f.IsAlive || f.unit == null || unit == null ||
                    f.unit.Team != unit.Team || f.brain.IsRanged) continue;
                n++;
            }
            return n;
        }

        // ---------------- Stuck watchdog ----------------

        internal void UnstickGoElsewhere()
        {
            // Prefers the nearest other enemy within 30*Scale that is not much farther than the
            // current target, i.e. closer than dist*1.6+4*Scale: at distance 10 and Scale 1 that
            // is 20. With no target, any enemy in range qualifies.
            if (!Cfg.Watchdog.Value || torso == null) return;
            OverhaulUnit mine = HasTarget ? For(data.targetData) : null;
            float dist = HasTarget ? data.distanceToTarget : float.MaxValue;
            OverhaulUnit pick = null; float best = float.MaxValue;
            v5Scan.Clear();
            OverhaulManager.Query(Position, 30f * Scale, v5Scan);
            for (int i = 0; i < v5Scan.Count; i++)
            {
                OverhaulUnit f = v5Scan[i];
                if (f == null || f == mine || !f.IsAlive || f.unit == null || unit == null || f.unit.Team == unit.Team) continue;
                float d = Flat(f.Position - Position).magnitude;
                if (d < best && d < dist * 1.6f + 4f * Scale) { best = d; pick = f; }
            }
            // Falls back to the current target when no other enemy fits.
            if (pick == null) pick = mine;
            if (pick != null) Kick(pick, "stuck in the same place");
        }

        // ---------------- Artillery back-off ----------------

        private void ArtilleryBackAway(float now)
        {
            // With the feature off or the body busy, any retreat in progress is cancelled.
            if (!Cfg5.ArtilleryBackAway.Value || !BodyFree) { v5ArtyRetreatUntil = 0f; return; }
            if (now >= v5NextArtyCheck)
            {
                // The scan runs every 0.4 s, but the drive below is applied on every call while a
                // retreat is active.
                v5NextArtyCheck = now + 0.4f;
                // The threat range is at least 2 and grows with Scale but never shrinks below it;
                // every living, standing enemy inside it is counted, whatever it is doing.
                float range = Mathf.Max(2f, Cfg5.ArtilleryThreatRange.Value) * Mathf.Max(1f, Scale);
                v5Scan.Clear();
                OverhaulManager.Query(Position, range, v5Scan);
                int closing = 0; Vector3 threat = Vector3.zero;
                for (int i = 0; i < v5Scan.Count; i++)
                {
                    OverhaulUnit f = v5Scan[i];
                    if (f == null || !f.IsAlive || f.Downed || f.unit == null || unit == null || f.unit.Team == unit.Team) continue;
                    closing++; threat += f.Position;
                }
                bool retreating = v5ArtyRetreatUntil > now;
                // A new retreat must wait for its cooldown, but one already under way may
                // continue.
                if (closing >= Mathf.Max(1, Cfg5.ArtilleryThreatCount.Value) && (retreating || now >= v5NextArtyRetreatAllowed))
                {
                    // Heads away from the centre of the counted enemies; if that centre lies on
                    // top of the unit, it backs straight away from its own facing.
                    Vector3 away = Flat(Position - threat / closing);
                    away = away.sqrMagnitude > 0.01f ? away.normalized : -FacingNow();
                    // Look a little both ways before committing to the long retreat.
                    Vector3 pick = Vector3.zero;
                    // Tries straight away first, then 40° and 80° to either side; the first
                    // direction without a drop or a wall wins.
                    float[] sides = { 0f, 40f, -40f, 80f, -80f };
                    for (int t = 0; t < sides.Length; t++)
                    {
                        Vector3 d = Turn(away, sides[t]);
                        if (EdgeAhead(d) || WallAhead(d, 1.6f * Scale)) continue;
                        pick = d; break;
                    }
                    // The start point is recorded only when a retreat begins, so the 10*Scale
                    // limit is measured from where it began.
                    if (!retreating) v5ArtyRetreatStart = Position;
                    // Blocked every way or gone too far: the retreat stops and cannot restart for
                    // 6 s.
                    if (pick == Vector3.zero || Flat(Position - v5ArtyRetreatStart).magnitude > 10f * Scale)
                    {
                        v5ArtyRetreatUntil = 0f; v5NextArtyRetreatAllowed = now + 6f;
                    }
                    else
                    {
                        if (!retreating && Dbg) Why(closing + " enemies inside " + range.ToString("0") + "m of the gun: backing off");
                        v5ArtyRetreatDir = pick;
                        // Each scan adds 0.8 s, twice the scan interval, so the retreat runs on
                        // smoothly while the threat lasts.
                        v5ArtyRetreatUntil = now + 0.8f;
                    }
                }
                else if (retreating && closing < Mathf.Max(1, Cfg5.ArtilleryThreatCount.Value))
                {
                    // Once the threat drops below the count, the retreat ends with a shorter 2 s
                    // cooldown.
                    v5ArtyRetreatUntil = 0f; v5NextArtyRetreatAllowed = now + 2f;
                }
            }
            if (v5ArtyRetreatUntil > now)
            {
                // Back away while still presenting the front: toward a locked target if there is one,
                // otherwise back toward the threat.
                Vector3 face = HasTarget ? TargetFace : -v5ArtyRetreatDir;
                // Moves at 0.75 speed, with a turn rate of at least 20.
                SetDrive(v5ArtyRetreatDir, 0.75f, face, Mathf.Max(20f, Cfg.ArtilleryTurnRate.Value), 0.2f);
            }
        }

        /// <summary>
        /// Counts as a wall only a hit on a collider with no rigidbody whose normal has y below
        /// 0.6, which is steeper than about 53° from level; loose physics objects and gentle slopes
        /// do not block.
        /// </summary>
        private bool WallAhead(Vector3 dir, float range)
        {
            RaycastHit hit;
            return Physics.Raycast(hip != null ? hip.position : Position, dir, out hit, range, -5 /* default */, QueryTriggerInteraction.Ignore)
                   && hit.collider != null && hit.collider.attachedRigidbody == null && hit.normal.y < 0.6f;
        }

        internal bool ArtilleryRetreating { get { return v5ArtyRetreatUntil > UnityEngine.Time.time; } }

        // ---------------- Specials & bosses ----------------

        private void SpecialStep()
        {
            // Keep a special unit on its own feet: drop anything the overhaul started acting out.
            if (Act != HeroAct.None) EndAct();
            staggerTimer = 0f;
            if (mood != Mood.None) EndMood(true);
            if (posture != Posture.Stand) EndPosture();
        }

        /// <summary>
        /// Gives a special unit a look direction pitched toward its target, but only within
        /// max(3*Scale, m_AttackDistance)*1.2+1: at Scale 1 with attack distance 5, that is 7.
        /// </summary>
        internal bool SpecialLook(out Vector3 dir)
        {
            dir = Vector3.zero;
            if (!IsSpecialUnit || !HasTarget || torso == null || unit == null) return false;
            if (data.distanceToTarget > Mathf.Max(3f * Scale, unit.m_AttackDistance) * 1.2f + 1f) return false;
            Vector3 to = data.targetMainRig.position - torso.position;
            Vector3 flat = Flat(to);
            if (flat.sqrMagnitude < 0.01f) return false;
            float tilt = Mathf.Clamp(Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg, -35f, 35f);
            // Rotates the flat direction about the horizontal axis at right angles to it; the
            // negative angle makes a target above tilt the view upward, capped at 35° either way.
            dir = Quaternion.AngleAxis(-tilt, Vector3.Cross(Vector3.up, flat.normalized)) * flat.normalized;
            return true;
        }

        /// <summary>
        /// Same pitching as SpecialLook, but measured from the gun muzzle when there is one and
        /// capped by MaxAimPitch, which is never below 5°.
        /// </summary>
        private Vector3 PitchedAim(Vector3 flatDir)
        {
            if (!Cfg5.On || !Cfg5.AimPitch.Value || !HasTarget) return flatDir;
            // Without a muzzle, aim is taken from midway between torso and head.
            Vector3 from = head != null ? Vector3.Lerp(torso.position, head.position, 0.5f) : torso.position;
            try
            {
                RangeWeapon gun = FacingWeapon();
                // A failed muzzle lookup is ignored and the body point is kept.
                if (gun != null) { Transform muz = AimRefs.ShootPosition(gun); if (muz != null) from = muz.position; }
            }
            catch { }
            Vector3 to = data.targetMainRig.position - from;
            float flat = Flat(to).magnitude;
            // A target almost straight above or below, under 0.3 away on the flat, would give a
            // wild pitch, so the flat direction is kept.
            if (flat < 0.3f) return flatDir;
            float cap = Mathf.Max(5f, Cfg5.MaxAimPitch.Value);
            float pitch = Mathf.Clamp(Mathf.Atan2(to.y, flat) * Mathf.Rad2Deg, -cap, cap);
            // Pitches under 2° are dropped, so aim on level ground stays flat.
            if (Mathf.Abs(pitch) < 2f) return flatDir;
            Vector3 axis = Vector3.Cross(Vector3.up, flatDir);
            return Quaternion.AngleAxis(-pitch, axis) * flatDir;
        }
        internal bool CanTreat
        {
            get
            {
                // With medic-only healing off, every unit may heal.
                if (!Cfg5.On || !Cfg5.OnlyMedicsHeal.Value) return true;
                return IsMedic;
            }
        }

        // ---------------- Name-based traits ----------------

        internal string NameText
        {
            get
            {
                // Builds one lower-case string from the blueprint's names and the root object
                // name, each followed by a space and with "(Clone)" blanked out; it is cached only
                // once a blueprint exists, so an early call does not freeze an incomplete string.
                if (v5Names != null) return v5Names;
                string s = " ";
                try
                {
                    if (unit != null && unit.unitBlueprint != null)
                    {
                        s += unit.unitBlueprint.name + " ";
                        try { s += unit.unitBlueprint.Name + " "; } catch { }
                        try { if (unit.unitBlueprint.UnitBase != null) s += unit.unitBlueprint.UnitBase.name + " "; } catch { }
                    }
                }
                catch { }
                try { s += UnitRoot.name + " "; } catch { }
                s = s.Replace("(Clone)", " ").ToLowerInvariant();
                if (unit != null && unit.unitBlueprint != null) v5Names = s;
                return s;
            }
        }

        /// <summary>
        /// Splits a config list on commas and semicolons, lower-cases it, trims it and drops empty
        /// entries: "Medic; Healer," gives medic and healer. The array is rebuilt only when the
        /// source text changes, and each trait passes its own cache fields by ref.
        /// </summary>
        private static string[] Words(Func<string> src, ref string cacheSrc, ref string[] cache)
        {
            string now = src() ?? "";
            if (cache == null || now != cacheSrc)
            {
                cacheSrc = now;
                string[] raw = now.ToLowerInvariant().Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> list = new List<string>(raw.Length);
                for (int i = 0; i < raw.Length; i++) { string w = raw[i].Trim(); if (w.Length > 0) list.Add(w); }
                cache = list.ToArray();
            }
            return cache;
        }
        internal bool IsSkeleton
        {
            get
            {
                // v5Skeleton is a tri-state: below zero not yet known, 0 no, 1 yes.
                if (v5Skeleton < 0)
                {
                    bool s = false;
                    try
                    {
                        string[] w = Words(() => Cfg5.SkeletonNames != null ? Cfg5.SkeletonNames.Value : "skeleton",
                                           ref v5SkeletonWordsSrc, ref v5SkeletonWords);
                        // A name-word match is tried first; a SkeletonDeathAction anywhere under
                        // the root, inactive objects included, also counts.
                        s = Contains(NameText, w);
                        // Skeletal anatomy is the game's own concept too.
                        if (!s && UnitRoot != null && UnitRoot.GetComponentInChildren<SkeletonDeathAction>(true) != null) s = true;
                    }
                    catch { }
                    if (unit == null) return s; // do not cache before the unit is up
                    v5Skeleton = s ? 1 : 0;
                }
                return v5Skeleton == 1;
            }
        }

        internal bool Bloodless { get { return Cfg5.On && Cfg5.BloodlessSkeletons.Value && IsSkeleton; } }
        /// <summary>
        /// Bloodless units get no blood effect object, so callers receive null.
        /// </summary>
        private BloodFX BloodFXFor { get { return Bloodless ? null : BloodFX.Instance; } }

        internal bool IsMedic
        {
            get
            {
                // Same tri-state cache as IsSkeleton, with a second test: a blueprint whose
                // targeting component type name contains "Friendly".
                if (v5Medic < 0)
                {
                    bool m = false;
                    try
                    {
                        string[] w = Words(() => Cfg5.MedicNames != null ? Cfg5.MedicNames.Value : "medic,healer",
                                           ref v5MedicWordsSrc, ref v5MedicWords);
                        m = Contains(NameText, w);
                        // TargetingComponent is a friendly-targeting flavour on units built to heal.
                        if (!m && unit != null && unit.unitBlueprint != null && unit.unitBlueprint.TargetingComponent != null &&
                            unit.unitBlueprint.TargetingComponent.GetType().Name.IndexOf("Friendly", StringComparison.OrdinalIgnoreCase) >= 0) m = true;
                    }
                    catch { }
                    if (unit == null) return m; // do not cache before the unit is up
                    v5Medic = m ? 1 : 0;
                }
                return v5Medic == 1;
            }
        }

        internal bool IsSpecialUnit
        {
            get
            {
                // The config check comes before the cache, so turning the feature off takes effect
                // at once, though a cached name result is kept.
                if (!Cfg5.On || Cfg5.SpecialUnitFixes == null || !Cfg5.SpecialUnitFixes.Value) return false;
                if (v5Special < 0)
                {
                    bool s = false;
                    try
                    {
                        string[] w = Words(() => Cfg5.SpecialUnitNames.Value, ref v5SpecialWordsSrc, ref v5SpecialWords);
                        s = Contains(NameText, w);
                    }
                    catch { }
                    if (unit == null) return s; // do not cache before the unit is up
                    v5Special = s ? 1 : 0;
                }
                return v5Special == 1;
            }
        }

        // ---------------- Size-aware resistance ----------------

        internal float Toughness
        {
            get
            {
                float now = UnityEngine.Time.time;
                // Recomputed at most every 5 s, so health or scale changes show up with a short
                // delay.
                if (v5Tough < 0f || now - v5ToughAt > 5f)
                {
                    v5ToughAt = now;
                    float hp = data != null ? Mathf.Max(20f, data.maxHealth) : 200f;
                    // A cube-root of health over 200 times the square root of scale, clamped to
                    // 0.55–4. Example: 200 hp at Scale 1 gives 1.0; 1600 hp at Scale 4 gives about
                    // 1.99 × 2 ≈ 3.97.
                    v5Tough = Mathf.Clamp(Mathf.Pow(hp / 200f, 0.33f) * Mathf.Pow(Mathf.Max(0.3f, Scale), 0.5f), 0.55f, 4f);
                }
                return v5Tough;
            }
        }

        /// <summary>
        /// Tougher units get a smaller multiplier. Example: toughness 2, exponent 1.1 and strength
        /// 1 give 2^-1.1 ≈ 0.47, while toughness 0.55 gives about 1.93, clamped to 1.6.
        /// </summary>
        internal float ResistMul(float exponent)
        {
            if (!Cfg5.On) return 1f;
            float s = Mathf.Max(0f, Cfg5.StrengthResistance.Value);
            if (s <= 0f) return 1f;
            return Mathf.Clamp(Mathf.Pow(Toughness, -exponent * s), 0.12f, 1.6f);
        }

        /// <summary>
        /// Self is decided by identical data, then by team; a negative attacker team means the
        /// source is unknown.
        /// </summary>
        internal HitSource SourceOfHit()
        {
            if (!HitContext.Has) return HitSource.Unknown;
            if (HitContext.AttackerData != null && data != null && HitContext.AttackerData == data) return HitSource.Self;
            if (HitContext.AttackerTeam >= 0 && unit != null)
                return HitContext.AttackerTeam != (int)unit.Team ? HitSource.Enemy : HitSource.Ally;
            return HitSource.Unknown;
        }

        internal HitSource SourceOfBlast()
        {
            if (!BlastSource.Active) return HitSource.Unknown;
            if (BlastSource.Owner != null && data != null && BlastSource.Owner == data) return HitSource.Self;
            if (BlastSource.Team >= 0 && unit != null)
                return BlastSource.Team != (int)unit.Team ? HitSource.Enemy : HitSource.Ally;
            return HitSource.Unknown;
        }

        /// <summary>
        /// Ally hits are scaled by FriendlyDazeChance and self hits are zeroed by NoSelfDaze; a
        /// zero returns early without toughness. Enemy and unknown sources start at 1. Example: in
        /// a duel with DuelFocus 1 the result is cut to 35%.
        /// </summary>
        internal float DazeMul(HitSource src)
        {
            if (!Cfg5.On) return 1f;
            float m = 1f;
            if (src == HitSource.Ally) m = Mathf.Clamp01(Cfg5.FriendlyDazeChance.Value);
            else if (src == HitSource.Self) m = Cfg5.NoSelfDaze.Value ? 0f : 1f;
            if (m <= 0f) return 0f;
            m *= ResistMul(1.1f);
            if (InDuel) m *= 1f - 0.65f * Mathf.Clamp01(Cfg5.DuelFocus.Value); // a duellist shakes a blast off
            return m;
        }

        internal void NoteAllyDiedNear()
        {
            float now = UnityEngine.Time.time;
            // Decays the running count with a 12 s time constant before adding this death: one
            // death 12 s ago has fallen to about 0.37, so a new one makes 1.37.
            v5AllyDeaths = v5AllyDeaths * Mathf.Exp(-(now - v5AllyDeathsAt) / 12f) + 1f;
            v5AllyDeathsAt = now;
        }
        private float RecentAllyDeaths() { return v5AllyDeaths * Mathf.Exp(-(UnityEngine.Time.time - v5AllyDeathsAt) / 12f); }

        // ---------------- Local numbers ----------------
        // Numbers that are actually on top of this unit matter more.

        private float LocalBalance()
        {
            // Cached for 0.5 s. It also sets v5Surround as a side effect, so callers must run it
            // before they read v5Surround.
            float now = UnityEngine.Time.time;
            if (now - v5LocalAt < 0.5f) return v5Local;
            v5LocalAt = now;
            v5Near.Clear();
            Vector3 p = Position;
            float radius = 12f * Mathf.Max(1f, Scale);
            OverhaulManager.Query(p, radius, v5Near);
            // Each unit's weight is Worth^0.8 scaled by health from 0.35 at zero health to 1 at
            // full.
            float ours = Mathf.Pow(Worth(), 0.8f) * (0.35f + 0.65f * Mathf.Clamp01(HealthFrac));
            float theirs = 0f;
            int quadrants = 0;
            for (int i = 0; i < v5Near.Count; i++)
            {
                OverhaulUnit f = v5Near[i];
                if (f == null || f == this || !f.IsAlive || f.unit == null || unit == null || f.Downed) continue;
                float d = Vector3.Distance(p, f.Position);
                // Falloff: full weight out to 15% of the radius, dropping to 0.15 at its edge.
                float near = Mathf.Clamp01(1.15f - d / radius);
                float w = Mathf.Pow(f.Worth(), 0.8f) * (0.35f + 0.65f * Mathf.Clamp01(f.HealthFrac)) * near;
                if (f.unit.Team == unit.Team) ours += w;
                else
                {
                    theirs += w;
                    if (d < 5f * Scale)
                    {
                        Vector3 fl = Flat(f.Position - p);
                        if (fl.sqrMagnitude > 0.01f)
                        {
                            // Bearings run from 0 to 360 and are split into four 90° sectors; the
                            // clamp folds exactly 360 into the last sector. Only enemies within
                            // 5*Scale mark a sector.
                            float a = Mathf.Atan2(fl.x, fl.z) * Mathf.Rad2Deg + 180f;
                            quadrants |= 1 << Mathf.Clamp((int)(a / 90f), 0, 3);
                        }
                    }
                }
            }
            int surrounded = 0;
            for (int q = 0; q < 4; q++) if ((quadrants & (1 << q)) != 0) surrounded++;
            // Three covered sectors give 0.6 and all four give 1; two or fewer count as not
            // surrounded.
            v5Surround = surrounded >= 3 ? (surrounded == 4 ? 1f : 0.6f) : 0f;
            // The result is this side's share of the weight, 1 when no enemies are near. Example:
            // ours 2 against theirs 6 gives 0.25.
            v5Local = theirs <= 0.001f ? 1f : Mathf.Clamp01(ours / (ours + theirs));
            return v5Local;
        }

        private float LocalConfidence(float teamConf)
        {
            if (!Cfg5.On || !Cfg5.LocalConfidence.Value || data == null || unit == null) return teamConf;
            // Maps the local balance from 0.15–0.85 onto 0–1 with eased ends; it is called first
            // so that v5Surround is up to date below.
            float friends = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.85f, LocalBalance()));
            float hp = Mathf.Clamp01(HealthFrac);
            float injuries = 0f;
            if (fractures.Count > 0) injuries += 0.06f * Mathf.Min(3, fractures.Count);
            if (LegsGone || Maimed) injuries += 0.2f;
            float tough = Mathf.Clamp01((Toughness - 1f) / 2f);
            // The four weights add up to 1. Example: teamConf 0.5, friends 0.5, full health and
            // toughness 1 give 0.225+0.175+0.12 = 0.52 before penalties.
            float c = teamConf * 0.45f + friends * 0.35f + hp * 0.12f + tough * 0.08f;
            c -= Mathf.Clamp01(Suppression) * 0.15f;   // a cornered victim has no time to feel brave
            c -= v5Surround * 0.12f;
            // The penalty for recent ally deaths is capped at 0.2.
            c -= Mathf.Min(0.2f, RecentAllyDeaths() * 0.06f);
            c -= injuries;
            if (InDuel) c += 0.18f * Mathf.Clamp01(Cfg5.DuelFocus.Value) * Mathf.Clamp01(hp * 1.6f - 0.2f); // an open duel lifts the chin
            // Below 20% health there is a further flat penalty on top of the health term.
            if (hp < 0.2f) c -= 0.15f;
            return Mathf.Clamp01(c);
        }

        // ---------------- Giant death cuts ----------------

        private float VisibleWoundFrac(float damage, float frac)
        {
            // The gib threshold is the lower of max health and 260*Scale; damage over it, capped
            // at 3, can show a larger wound than the health fraction. Example: 2000 max health at
            // Scale 2 gives a threshold of 520, so 780 damage shows 1.5.
            if (!Cfg5.On || !Cfg5.GiantWounds.Value || data == null || data.maxHealth <= 0f) return frac;
            float gib = Mathf.Min(data.maxHealth, 260f * Mathf.Max(1f, Scale));
            float massive = Mathf.Clamp(damage / Mathf.Max(1f, gib), 0f, 3f);
            return Mathf.Max(frac, massive);
        }

        // ---------------- Guns and dismemberment ----------------

        private float GunPunchMul(float power)
        {
            if (!Cfg5.On) return 1f;
            // Grows with the square root of power, clamped to 0.7–1.8: power 4 gives 1.8.
            return Mathf.Max(0f, Cfg5.GunPunch.Value) * Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.3f, power)), 0.7f, 1.8f);
        }

        private float BulletGibFrac(float power)
        {
            if (!Cfg5.On) return 1.2f;
            // Stronger shots need a smaller fraction to gib: power 1 or less needs 1.2, power 3 or
            // more needs 0.55.
            return Mathf.Lerp(1.2f, 0.55f, Mathf.Clamp01((power - 1f) / 2f));
        }

        private float BulletGibChance(float power)
        {
            if (!Cfg5.On) return 0.2f;
            // The gib chance rises from 0.2 at power 1 to 0.55 at power 3.
            return 0.2f + 0.35f * Mathf.Clamp01((power - 1f) / 2f);
        }

        // ---------------- Landed-hit feedback ----------------

        private void NoteHitByAttacker(float frac, HitKind kind, Vector3 point, Vector3 dir)
        {
            // Self-inflicted hits and hits without a known attacker are not reported back.
            if (!Cfg5.On || !HitContext.Has || HitContext.AttackerData == null || HitContext.AttackerData == data) return;
            try
            {
                OverhaulUnit att = For(HitContext.AttackerData);
                // The kill flag is set when the victim is already dead or Mortal.
                if (att != null && att.IsAlive) att.NoteLandedHit(this, frac, kind, point, dir, data.Dead || Mortal);
            }
            catch (Exception e) { V5Hooks.Report("landed hit", e); }
        }
        internal bool V5Burning { get { return v5Burning; } }
        internal bool V5Drowning { get { return v5Drowning; } }

        private UnitColorHandler Colors
        {
            get
            {
                // Looked up only once; a failed or empty lookup is cached as null too.
                if (!v5ColorsLooked) { v5ColorsLooked = true; try { v5Colors = UnitRoot.GetComponentInChildren<UnitColorHandler>(); } catch { v5Colors = null; } }
                return v5Colors;
            }
        }
        internal void NoteBurn(DamageOverTimeEffect d)
        {
            if (d == null) return;
            // An effect is listed only once however often it is reported.
            if (!v5BurnFx.Contains(d)) v5BurnFx.Add(d);
            // Zeroing the next check time makes the burn check due at once.
            v5NextBurnCheck = 0f;
        }
    }
}

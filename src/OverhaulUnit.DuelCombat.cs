/*
 * Adds close-combat behaviour to a unit. It can grab a downed body by the shoulders with one or
 * two spring joints, pair off into one-on-one duels, and run timed taunts, kicks, feints and
 * finishing blows. V5Alive is the per-frame entry point. It throttles the duel search and each
 * move attempt with "next" timestamps based on Time.time, then steps whichever move is in
 * progress. NoteLandedHit and NoteGuardWorked are hit callbacks that add shoves, hit-stop, weapon
 * blood and duel taunts. ResetV5Combat clears the shared v5 state and must run whenever combat
 * state has to start over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the first shoulder joint was created. A non-artillery unit first
        /// drops what it holds so its hands can grip; if that release throws, gotFree stays false
        /// and no drop bookkeeping runs.
        /// </summary>
        private bool ShoulderGrip(OverhaulUnit down, float massRatio)
        {
            if (down == null || down.torso == null || !Cfg59.ShoulderDrag) return false;
            var holding = Holding;
            bool gotFree = false;
            if (holding != null && !IsArtillery)
            {
                Holdable held = holding.rightObject;
                Holdable other = holding.leftObject;
                // A left hand busy with the right-hand object means a two-handed grip on one
                // weapon, so that weapon counts as paired.
                bool paired = held != null && holding.leftHandActivity == HoldingHandler.HandActivity.HoldingRightObject;
                Holdable dropping = held != null ? held : other;
                if (dropping != null)
                {
                    try
                    {
                        // When each hand holds its own separate item, only the right-hand one is
                        // released and the left keeps its object; otherwise everything is let go.
                        if (held != null && other != null && !paired) holding.LetGoOfWeapon(held.gameObject);
                        else holding.LetGoOfAll();
                        gotFree = true;
                    }
                    catch { }
                    if (gotFree)
                    {
                        LostWeapon = true;
                        NoteDropped(dropping, paired);
                        // Clears any earlier failed-pickup record for this instance and arms a
                        // fresh regrab with zero tries so the weapon can be collected after the
                        // drag.
                        pickupFailed.Remove(dropping.GetInstanceID());
                        dragRegrab = true;
                        dragRegrabTries = 0;
                        v52NoRegrab = false;
                        var wrig = dropping.GetComponent<Rigidbody>();
                        if (wrig != null && !wrig.isKinematic)
                        {
                            // Keeps the dropped weapon from flying off; 4 m/s becomes 1 m/s.
                            // Kinematic bodies are left alone.
                            wrig.velocity *= 0.25f;
                            wrig.angularVelocity *= 0.25f;
                        }
                        if (Dbg) Why("putting my weapon down to drag " + Short(down));
                    }
                }
            }
            // After a successful drop, the hands count as free without asking FreeR or FreeL.
            bool rOk = HandUsable(handR) && (gotFree || FreeR());
            bool lOk = HandUsable(handL) && (gotFree || FreeL());
            // A left hand still holding its own separate object stays unusable for dragging.
            if (holding != null && holding.leftObject != null && holding.leftHandActivity != HoldingHandler.HandActivity.NotHolding && holding.leftObject != holding.rightObject)
                lOk = lOk && holding.leftHandActivity == HoldingHandler.HandActivity.NotHolding;
            if (!rOk && !lOk) return false;
            var t = down.torso.transform;
            float df = down.Scale;
            // The grip point lies 80% of the way from torso to upper arm. Without an arm it falls
            // back to 0.2 sideways and 0.15 up, scaled by the downed unit's Scale.
            Vector3 pR = down.armR != null ? Vector3.Lerp(t.position, down.armR.position, 0.8f) : t.position + t.right * (0.2f * df) + t.up * (0.15f * df);
            Vector3 pL = down.armL != null ? Vector3.Lerp(t.position, down.armL.position, 0.8f) : t.position - t.right * (0.2f * df) + t.up * (0.15f * df);
            // The right hand is preferred as anchor; a second hand is used only when both are
            // usable.
            var anchor = rOk ? handR : handL;
            var second = rOk && lOk ? handL : null;
            Vector3 wp, wp2;
            if (second != null)
            {
                // Crossing the shoulders twists the torso; each hand keeps its own side.
                bool swap = (anchor.position - pR).sqrMagnitude + (second.position - pL).sqrMagnitude
                    > (anchor.position - pL).sqrMagnitude + (second.position - pR).sqrMagnitude;
                // Example: if the right hand sits nearer the left shoulder and the left hand
                // nearer the right, the crossed total is smaller, so the points swap.
                wp = swap ? pL : pR;
                wp2 = swap ? pR : pL;
            }
            else
            {
                // A single hand takes the nearer shoulder; wp2 copies it so both variables are
                // assigned.
                wp = (anchor.position - pR).sqrMagnitude < (anchor.position - pL).sqrMagnitude ? pR : pL;
                wp2 = wp;
            }
            // Two hands share the load of the body.
            float share = second != null ? 0.6f : 1f;
            dragHand = anchor;
            // Anchors are kept in torso-local space so they follow the body as it moves.
            dragAnchorA = t.InverseTransformPoint(wp);
            dragJoint = ShoulderJoint(down.torso, wp, anchor, share);
            if (second != null)
            {
                dragHand2 = second;
                dragAnchorB = t.InverseTransformPoint(wp2);
                dragJoint2 = ShoulderJoint(down.torso, wp2, second, share);
            }
            // Success depends on the first joint alone.
            dragShoulder = dragJoint != null;
            return dragShoulder;
        }

        // 350/30 per kilogram of combined mass.
        private SpringJoint ShoulderJoint(Rigidbody body, Vector3 world, Rigidbody hand, float share)
        {
            var spring = body.gameObject.AddComponent<SpringJoint>();
            spring.autoConfigureConnectedAnchor = false;
            spring.anchor = body.transform.InverseTransformPoint(world);
            spring.connectedBody = hand;
            spring.connectedAnchor = Vector3.zero;
            // Mass is floored at 1 kg. Example: body 40 kg plus hand 2 kg with share 0.6 gives
            // spring 8820, damper 756 and break force 100800.
            float mass = Mathf.Max(1f, body.mass + hand.mass);
            spring.spring = 350f * mass * share;
            spring.damper = 30f * mass * share;
            spring.minDistance = 0f;
            // Up to 0.12 times this unit's Scale of slack is allowed before the spring pulls.
            spring.maxDistance = 0.12f * Scale;
            // Body and hand do not collide with each other, so the grip does not push them apart.
            spring.enableCollision = false;
            spring.breakForce = 4000f * mass * share;
            return spring;
        }

        /// True while locked in a one-on-one with a living partner.
        internal bool InDuel { get { return v5DuelPartner != null && v5DuelPartner.IsAlive && IsAlive; } }
        internal OverhaulUnit DuelPartner { get { return v5DuelPartner; } }
        /// <summary>
        /// Kick phases run 1 load, 2 thrust, 3 recover; 0 is idle.
        /// </summary>
        internal bool Kicking { get { return v5KickPhase > 0; } }

        /// <summary>
        /// Ends an Execute act so a pending finisher stops together with the rest of the combat
        /// state.
        /// </summary>
        void ResetV5Combat()
        {
            v5DuelPartner = null;
            v5TauntUntil = 0f;
            v5KickPhase = 0;
            v5KickTarget = null;
            v5FeintUntil = 0f;
            v5FinishVictim = null;
            v5ArtyRetreatUntil = 0f;
            v5SpreadHas = false;
            V5FinishedBy = null;
            if (Act == HeroAct.Execute) EndAct();
            ResetV5Status();
        }

        void V5Alive(float dt)
        {
            // Possessed units and units without torso or data skip the whole step.
            if (!Cfg5.On || torso == null || data == null || brain.IsPossessed) return;
            float now = Time.time;
            if (IsSpecialUnit)
            {
                OverhaulUnit boss;
                // For a special unit in duel phase 1, attacks are paused 0.3 s every frame, which
                // holds them off for as long as the phase lasts; the normal steps below never run.
                if (Cinematics.DuelPhaseFor(this, out boss) == 1 && data.weaponHandler != null)
                    data.weaponHandler.StopAttacksFor(0.3f);
                SpecialStep();
                return;
            }
            if (!CombatOn) return;
            // The duel search runs at most every 0.4 s and never while frozen for a duel.
            if (now >= v5NextDuelCheck && !FrozenForDuel) { v5NextDuelCheck = now + 0.4f; DuelCheck(now); }
            // A standoff step that returns true takes over the frame.
            if (DuelStandoffStep(now)) return;
            // Beasts stop here unless they are riders; artillery only backs away.
            if (IsBeast && (unit == null || !unit.IsRider)) return;
            if (IsArtillery) { ArtilleryBackAway(now); return; }

            if (v5TauntUntil > 0f) TauntStep(now);
            // A kick in progress is stepped; otherwise a new kick is rolled at random 0.25–0.4 s
            // intervals.
            if (v5KickPhase > 0) KickStep(now);
            else if (Cfg5.Kicks.Value && now >= v5NextKickCheck) { v5NextKickCheck = now + UnityEngine.Random.Range(0.25f, 0.4f); TryKick(now); }
            // TryFeint schedules its own next attempt, so no timestamp is set here.
            if (v5FeintUntil > 0f) FeintStep(now);
            else if (Cfg5.Feints.Value && now >= v5NextFeint) TryFeint(now);
            // Finishers are considered only with no act running, rescanned every 0.6–1 s.
            if (Cfg5.Finishers.Value && Act == HeroAct.None && now >= v5NextFinishScan) { v5NextFinishScan = now + UnityEngine.Random.Range(0.6f, 1f); TryFinisher(now); }
        }

        /// <summary>
        /// A kick needs a grounded, mostly controlled body (ragdoll control above 0.7). It must be
        /// free of any lower reaction and of upper reactions other than Shock, standing unguarded,
        /// not climbing or taunting, and past its kick cooldown.
        /// </summary>
        bool KickBodyOk
        {
            get
            {
                if (!BodyFree || !data.isGrounded || data.ragdollControl <= 0.7f || nmL != NmLower.None) return false;
                if (nmU != NmUpper.None && nmU != NmUpper.Shock) return false;
                if (guard != GuardKind.None || posture != Posture.Stand || IsBeast || hip == null) return false;
                return climbUntil <= Time.time && v5TauntUntil <= 0f && wdKickUntil <= Time.time;
            }
        }

        void DuelCheck(float now)
        {
            OverhaulUnit partner = null;
            // A forced duel keeps its current partner untouched.
            if (KeepForcedDuel()) return;
            if (AnyDuels)
            {
                // In any-duel mode the partner comes from FindDuelAny, and only with AI enabled;
                // otherwise it stays null, which clears a current duel below.
                if (Cfg.AIEnabled.Value) partner = FindDuelAny();
            }
            else if (DuelsOn && !brain.IsRanged && HasTarget && !IsBeast && BodyFree)
            {
                OverhaulUnit cand = For(data.targetData);
                // Both must be melee non-beasts targeting each other within Reach*3 + 2*Scale;
                // with reach 1.5 and scale 1 that is 6.5.
                if (cand != null && cand.IsAlive && !cand.IsBeast && !cand.brain.IsRanged && cand.data != null &&
                    cand.data.targetData == data && data.distanceToTarget < Reach * 3f + 2f * Scale)
                {
                    // Clear space around the two, or a third body wanders into the grapple.
                    v5Scan.Clear();
                    // The search radius is 5 times Scale, never under 5.
                    OverhaulManager.Query(Position, 5f * Mathf.Max(1f, Scale), v5Scan);
                    int foes = 0;
                    int leafy = 0;
                    for (int i = 0; i < v5Scan.Count; i++)
                    {
                        OverhaulUnit u = v5Scan[i];
                        // leafy counts teammates who already target the same candidate.
                        if (u == null || u == this || u == cand || !u.IsAlive || u.Downed || u.unit == null || unit == null) continue;
                        if (u.unit.Team != unit.Team) foes++;
                        else if (u.data != null && u.data.targetData == cand.data) leafy++;
                    }
                    // Any nearby foe, or any ally on the same target, cancels the duel.
                    if (foes == 0 && leafy == 0) partner = cand;
                }
            }
            // An unchanged partner returns early, so v5DuelSince keeps the original start.
            if (partner == v5DuelPartner) return;
            v5DuelPartner = partner;
            v5DuelSince = now;
            if (partner != null && Dbg) Why("one-on-one with " + Short(partner) + ": duel");
            // Each side picks its partner in its own DuelCheck, so the second of the two to
            // confirm sets intimidation for both and may chatter and play the intro.
            if (partner != null && partner.v5DuelPartner == this)
            {
                v5IntimidateUntil = now + UnityEngine.Random.Range(1.5f, 2.5f);
                partner.v5IntimidateUntil = now + UnityEngine.Random.Range(1.5f, 2.5f);
                if (UnityEngine.Random.value < 0.5f) HeroDirector.Chatter(this, SayDuel, 0.6f);
                if (Cfg5.DuelIntro.Value && MeaningfulDuel(partner)) Cinematics.DuelIntro(this, partner);
            }
        }

        bool MeaningfulDuel(OverhaulUnit other)
        {
            // Any side below 30% health rules the intro out; a tough side (1.35+) or 10 or fewer
            // living units rules it in.
            if (HealthFrac < 0.3f || other.HealthFrac < 0.3f) return false;
            if (Toughness >= 1.35f || other.Toughness >= 1.35f) return true;
            int alive = 0;
            for (int i = 0; i < All.Count; i++) if (All[i] != null && All[i].IsAlive) alive++;
            if (alive <= 10) return true;
            // Otherwise a random roll against the configured chance decides, using 0.25 when that
            // setting is null.
            return UnityEngine.Random.value < (Cfg52.DuelCameraChance != null ? Mathf.Clamp01(Cfg52.DuelCameraChance.Value) : 0.25f);
        }

        /// Successful landed hit.
        internal void NoteLandedHit(OverhaulUnit victim, float frac, HitKind kind, Vector3 point, Vector3 dir, bool killed)
        {
            if (!Cfg5.On || victim == null || victim == this) return;
            // Every hit, of any kind, reaches the duel camera first.
            Cinematics.DuelHit(this, victim, point);

            // Unknown hits are treated as melee.
            bool isMeleeHit = kind == HitKind.Melee || kind == HitKind.HeavyMelee || kind == HitKind.Unknown;
            // The heavy shove and hit-stop need toughness of at least 1.7 and a hit taking 16% or
            // more, or a kill.
            if (Cfg5.HeavyHitStop.Value && isMeleeHit && Toughness >= 1.7f && (frac >= 0.16f || killed) && victim.torso != null)
            {
                float rel = Mathf.Clamp(Toughness / Mathf.Max(0.6f, victim.Toughness), 0.5f, 3f);
                Vector3 fDir = Flat(dir);
                fDir = fDir.sqrMagnitude > 1e-4f ? fDir.normalized : FlatTo(Position, victim.Position);
                // Example: toughness 2 against 1 gives rel 2, lerp factor 0.6 and a base of 3.6.
                // With frac 0.2 the clamp gives 0.9, so the velocity change is 3.24 times the flat
                // direction lifted by 0.3 up.
                Vector3 shove = (fDir + Vector3.up * 0.3f) * Mathf.Lerp(1.5f, 5f, Mathf.Clamp01((rel - 0.5f) / 2.5f)) * Mathf.Clamp01(frac * 3f + 0.3f);
                victim.torso.AddForce(shove, ForceMode.VelocityChange);
                if (victim.hip != null) victim.hip.AddForce(shove * 0.6f, ForceMode.VelocityChange);
                // The knockdown chance reduces to rel times frac; rel 2 and frac 0.2 give 40%. It
                // needs rel above 1.6, a survivor, and a body that may fall now.
                if (!killed && victim.data != null && victim.data.canFall && victim.data.cantFallForSeconds <= 0f && rel > 1.6f &&
                    UnityEngine.Random.value < Mathf.Clamp01(0.25f * rel * frac * 4f)) victim.KnockDown(UnityEngine.Random.Range(0.6f, 1.2f));
                // Hit-stop strength is 0.4 plus twice frac; frac 0.2 gives 0.8.
                Cinematics.HitStop(point, Mathf.Clamp01(0.4f + frac * 2f), false);
                Cinematics.Shake(point, Mathf.Clamp(0.15f + frac, 0.15f, 0.6f));
            }

            // Blood is put on the weapon only when the hit context names this unit as attacker and
            // its rigid body is this unit's main weapon.
            if (isMeleeHit && Cfg5.WeaponBlood.Value && !victim.Bloodless && HitContext.WeaponRig != null &&
                HitContext.AttackerData == data && frac > 0.01f)
            {
                Weapon w = MainWeapon;
                // The chance is 0.55 plus three times frac, and blunt weapons leave drops 1.3
                // times larger.
                if (w != null && w.rigidbody == HitContext.WeaponRig && UnityEngine.Random.value < Mathf.Clamp01(0.55f + frac * 3f))
                    BodyWounds.WeaponSplash(this, HitContext.WeaponRig, point, point - dir * 0.2f,
                        UnityEngine.Random.Range(0.035f, 0.07f) * Mathf.Max(0.8f, Scale) * (HitContext.Sharp ? 1f : 1.3f),
                        UnityEngine.Random.Range(0.55f, 0.9f));
            }
            // Only a surviving duel partner hit for 12% or more, or already staggered, can start a
            // taunt.
            if (InDuel && victim == v5DuelPartner && !killed && (frac >= 0.12f || victim.staggerTimer > 0.3f) &&
                UnityEngine.Random.value < Cfg5.DuelTauntChance.Value) StartDuelTaunt(0.15f);
        }

        internal void NoteGuardWorked()
        {
            // A successful guard starts a taunt at 60% of the configured chance.
            if (Cfg5.On && InDuel && UnityEngine.Random.value < Cfg5.DuelTauntChance.Value * 0.6f) StartDuelTaunt(0.05f);
        }

        /// <summary>
        /// The taunt starts after delay and lasts 0.7–1.2 s; the next one is allowed after 6–12 s.
        /// </summary>
        void StartDuelTaunt(float delay)
        {
            float now = Time.time;
            if (now < v5NextTaunt || v5TauntUntil > 0f || HealthFrac < 0.3f || Suppression > 0.4f || !BodyFree || v5KickPhase > 0) return;
            OverhaulUnit foe = v5DuelPartner;
            if (foe == null) return;
            float d = Flat(foe.Position - Position).magnitude;
            // Only a clean opening: partner staggered, down or out of reach, and nothing else near.
            if (!(foe.staggerTimer > 0.2f || foe.Downed) && d < foe.Reach * 1.2f) return;
            OverhaulUnit other = HeroDirector.NearestEnemy(this, Position, 5f * Scale);
            // Any enemy other than the partner within 5 times Scale cancels the taunt.
            if (other != null && other != foe) return;
            v5TauntStart = now + delay;
            v5TauntUntil = v5TauntStart + UnityEngine.Random.Range(0.7f, 1.2f);
            v5NextTaunt = now + UnityEngine.Random.Range(6f, 12f);
        }

        void TauntStep(float now)
        {
            OverhaulUnit partner = v5DuelPartner;
            // The taunt ends early if time is up, the partner is gone, this unit was hit after it
            // began, or the partner closes within 0.8 of their reach; zero marks it idle.
            if (now >= v5TauntUntil || partner == null || !partner.IsAlive || !BodyFree || lastHitTime > v5TauntStart
                || Flat(partner.Position - Position).magnitude < partner.Reach * 0.8f) { v5TauntUntil = 0f; return; }
            // During the delay window nothing is driven yet.
            if (now < v5TauntStart) return;
            Vector3 d2 = FlatTo(Position, partner.Position);
            if (d2 == Vector3.zero) d2 = FacingNow();
            // Stands still and turns toward the partner.
            SetDrive(Vector3.zero, 0f, d2, 250f, 0.12f, true, false);
            if (gestureTimer <= 0.05f)
            {
                Gesture(d2 + Vector3.up * 0.3f);
                Voice(Line.Taunt, SayDuelTaunt, 0.8f);
            }
            if (head != null) head.AddForce(Vector3.up * 3f + d2 * 1f, ForceMode.Acceleration);
        }

        // A front kick at a target in range in front.
        void TryKick(float now)
        {
            // Runs only past the kick cooldown, with a body fit to kick and a live, non-special
            // target.
            if (now < v5NextKick || !KickBodyOk || !HasTarget) return;
            OverhaulUnit t = For(data.targetData);
            if (t == null || !t.IsAlive || t.torso == null || t.IsSpecialUnit) return;
            // A leg counts only when knee and thigh exist, neither is broken, and the knee is not
            // severed.
            bool okL = kneeL != null && legL != null && !IsBroken(kneeL) && !IsBroken(legL) && !severed.Contains(kneeL);
            bool okR = kneeR != null && legR != null && !IsBroken(kneeR) && !IsBroken(legR) && !severed.Contains(kneeR);
            if (!okL && !okR) return;
            float s = 0.5f * (Scale + t.Scale);
            Vector3 to = Flat(t.Position - Position);
            float dd = to.magnitude;
            // With average scale 1 the target must be 0.5–1.3 m away and within 50° of facing.
            if (dd < 0.5f * s || dd > 1.3f * s || Vector3.Angle(FacingNow(), to) > 50f) return;
            // Base chance is 6% times the setting. Example: setting 1 against a blocking target in
            // a duel gives 0.06 × 3 × 1.3 = 0.234.
            float c = 0.06f * Mathf.Max(0f, Cfg5.KickChance.Value);
            if (brain.IsRanged) c *= 2.5f;
            if (t.guard == GuardKind.Block) c *= 3f;
            Weapon wpn = MainWeapon;
            // Empty-handed or between swings, a kick fills the gap.
            if (wpn == null || wpn.internalCounter < wpn.internalCooldown * 0.45f) c *= 2f;
            if (t.tech != Tech.None) c *= 1.5f;
            if (InDuel) c *= 1.3f;
            // A target more than 2.2 times tougher cuts the chance to 35%.
            if (t.Toughness > Toughness * 2.2f) c *= 0.35f;
            if (UnityEngine.Random.value > c) return;
            // With both legs fit a coin picks one; otherwise the fit leg is used.
            bool useL = okL && okR ? UnityEngine.Random.value < 0.5f : okL;
            v5KickFoot = useL ? kneeL : kneeR;
            v5KickThigh = useL ? legL : legR;
            v5KickTarget = t;
            v5KickPhase = 1;
            v5KickStart = now;
            v5KickLanded = false;
            // Cooldown is 3.5–8 s divided by the setting, floored at 0.25; setting 2 gives 1.75–4
            // s.
            v5NextKick = now + UnityEngine.Random.Range(3.5f, 8f) / Mathf.Max(0.25f, Cfg5.KickChance.Value);
            if (Dbg) Thought("Kick at " + Short(t) + (t.guard == GuardKind.Block ? " (breaking the guard)" : ""));
        }

        void KickStep(float now)
        {
            OverhaulUnit tgt = v5KickTarget;
            float el = now - v5KickStart;
            // Aborts on a lost target or foot, a body that is not free, ragdoll control under 0.4,
            // or after 0.75 s.
            if (tgt == null || tgt.torso == null || v5KickFoot == null || hip == null || !BodyFree || data.ragdollControl < 0.4f || el > 0.75f)
            { v5KickPhase = 0; v5KickTarget = null; return; }
            float s = Scale;
            Vector3 fwd = FlatTo(Position, tgt.Position);
            if (fwd == Vector3.zero) fwd = FacingNow();
            SetDrive(Vector3.zero, 0f, fwd, 300f, 0.1f, true, false);
            Vector3 hp = hip.position;
            // Timeline: load until 0.17 s, thrust until 0.36 s, then recover, clearing at 0.65 s.
            if (el < 0.17f)
            {
                // Load: the thigh rises and the foot slips behind it.
                v5KickPhase = 1;
                Pull(v5KickFoot, hp + fwd * 0.28f * s - Vector3.up * 0.1f * s, 170f);
                if (v5KickThigh != null) Pull(v5KickThigh, hp + fwd * 0.22f * s - Vector3.up * 0.05f * s, 120f);
                torso.AddForce(-fwd * 3f, ForceMode.Acceleration);
            }
            else if (el < 0.36f)
            {
                // Thrust at the target's midsection.
                v5KickPhase = 2;
                Vector3 aim = tgt.hip != null ? Vector3.Lerp(tgt.hip.position, tgt.torso.position, 0.5f) : tgt.torso.position;
                Pull(v5KickFoot, aim + fwd * 0.1f * s, 480f);
                if (v5KickThigh != null) Pull(v5KickThigh, hp + fwd * 0.3f * s, 160f);
                torso.AddForce(-fwd * 7f, ForceMode.Acceleration); // reaction back into the plant
                // The hit lands once per kick, when the foot comes within 0.38 times the larger
                // scale of the aim point.
                if (!v5KickLanded && (v5KickFoot.position - aim).magnitude < 0.38f * Mathf.Max(s, tgt.Scale))
                { v5KickLanded = true; LandKick(tgt, fwd, v5KickFoot.position); }
            }
            else
            {
                v5KickPhase = 3;
                Pull(v5KickFoot, hp - Vector3.up * 0.6f * s + fwd * 0.05f * s, 140f);
                if (el > 0.65f) { v5KickPhase = 0; v5KickTarget = null; }
            }
        }

        void LandKick(OverhaulUnit t, Vector3 dir, Vector3 at)
        {
            float rel = Mathf.Clamp(Toughness / Mathf.Max(0.55f, t.Toughness), 0.3f, 3f);
            // Example: equal toughness gives rel 1, lerp factor about 0.26 and magnitude about
            // 3.54, then scaled by the target's resistance clamped to 0.4–1.
            float mag = Mathf.Lerp(2.5f, 6.5f, Mathf.Clamp01((rel - 0.3f) / 2.7f)) * Mathf.Clamp(t.ResistMul(0.4f), 0.4f, 1f);
            Vector3 v = (dir + Vector3.up * 0.15f).normalized * mag;
            t.torso.AddForce(v, ForceMode.VelocityChange);
            if (t.hip != null) t.hip.AddForce(v * 0.7f, ForceMode.VelocityChange);
            if (t.data != null)
            {
                // The shove stops whatever they were doing: a mid-attack body keeps its swing arm
                // posted out while it slides away.
                WeaponHandler wh = t.data.weaponHandler;
                if (wh != null) wh.StopAttacksFor(0.5f);
                // The target's guard and technique are dropped so the shove interrupts them.
                if (t.guard != GuardKind.None) t.EndGuard();
                t.tech = Tech.None;
                if (NmOn) t.StartLower(NmLower.Shoved, UnityEngine.Random.Range(0.6f, 1f), dir);
                // The fall chance is 0.08 + 0.12 × rel; rel 1 gives 20%.
                if (t.data.canFall && t.data.cantFallForSeconds <= 0f && UnityEngine.Random.value < Mathf.Clamp01(0.08f + 0.12f * rel) *
                    (t.guard == GuardKind.Block ? 0.6f : 1f)) t.KnockDown(UnityEngine.Random.Range(0.6f, 1f));
                if (t.data.healthHandler != null && !t.data.Dead)
                {
                    Rigidbody zone = t.ClosestRig(at);
                    // The hit context is filled before TakeDamage so the damage path sees a melee
                    // kick from this unit. It is cleared in finally even if damage throws.
                    HitContext.Set(at, -dir, zone, HitKind.Melee, 1f, false, dir * 6f);
                    HitContext.AttackerData = data;
                    HitContext.AttackerTeam = TeamId;
                    // Damage is 8 times toughness, kept within 5–60.
                    try { t.data.healthHandler.TakeDamage(Mathf.Clamp(8f * Toughness, 5f, 60f), dir, unit, DamageType.Default); }
                    catch { } finally { HitContext.Clear(); }
                }
            }
            ImpactFX.Kick(at, -dir, dir);
            Sfx.Play(Sfx.Kind.Thud, at, Mathf.Clamp(0.45f + 0.2f * rel, 0.4f, 1f), 0f);
            if (Toughness >= 1.7f) Cinematics.HitStop(at, 0.5f, false);
            Diag.Reactions++;
        }

        // Feints: the arm travels at real strike speed without a strike
        void TryFeint(float now)
        {
            // The next attempt is scheduled first, so every early return still waits 1.5–3 s.
            v5NextFeint = now + UnityEngine.Random.Range(1.5f, 3f);
            if (!DuelsOn || brain.IsRanged || !BodyFree || !HasTarget || v5KickPhase > 0 || v5TauntUntil > 0f) return;
            Weapon w = MainWeapon;
            // The weapon must be at least 80% through its cooldown, so the fake lands where a real
            // swing could.
            if (w == null || w.rigidbody == null || w.internalCounter < w.internalCooldown * 0.8f) return;
            float d = data.distanceToTarget;
            // Only at 0.5–1.5 times reach from the target.
            if (d > Reach * 1.5f || d < Reach * 0.5f) return;
            float c = DuelSkill * (InDuel ? 0.35f : 0.12f);
            if (Character == Persona.Hothead) c *= 0.4f; // feints are for people who listen
            if (UnityEngine.Random.value > c) return;
            v5FeintStart = now;
            v5FeintUntil = now + UnityEngine.Random.Range(0.45f, 0.7f);
            WeaponHandler wh = data.weaponHandler;
            // Real attacks are held off for the whole feint.
            if (wh != null) wh.StopAttacksFor(v5FeintUntil - now);
            OverhaulUnit t = For(data.targetData);
            // The target is handed the weapon body as an incoming strike through OnIncoming.
            if (t != null && t.IsAlive) t.OnIncoming(w.rigidbody, torso);
            if (Dbg) Thought("Feint: fake the swing, reset the distance");
        }

        void FeintStep(float now)
        {
            Weapon w = MainWeapon;
            if (now >= v5FeintUntil || w == null || w.rigidbody == null || !BodyFree || !HasTarget)
            { v5FeintUntil = 0f; if (w != null) w.internalCounter = Mathf.Max(w.internalCounter, w.internalCooldown - 0.05f); return; }
            float el = now - v5FeintStart;
            Vector3 fwd = FlatTo(Position, data.targetMainRig.position);
            // For the first 0.14 s the weapon lunges; afterwards the unit backs off and sidesteps
            // toward techSign.
            if (el < 0.14f)
            {
                // The weapon lunges forward as if striking.
                w.rigidbody.AddForce((fwd * 30f + Vector3.up * 18f) * Scale, ForceMode.Acceleration);
                torso.AddForce(fwd * 6f, ForceMode.Acceleration);
                return;
            }
            Vector3 side = Side(fwd);
            SetDrive(-fwd + side * techSign * 0.6f, 0.8f, fwd, 300f, 0.1f, true, false);
        }

        // Kill-confirm on the nearest downed enemy while no other enemy is close.
        void TryFinisher(float now)
        {
            // Only for a free melee non-beast not in a duel or kick.
            if (now < v5NextFinisher || brain.IsRanged || IsBeast || !BodyFree || InDuel || v5KickPhase > 0) return;
            // Needs a melee weapon and no enemy within 3.5 times Scale.
            if (!(MainWeapon is MeleeWeapon) || HeroDirector.NearestEnemy(this, Position, 3.5f * Scale) != null) return;
            v5Scan.Clear();
            // The grid holds only the living and a downed body is mortal, so every unit is looked at;
            // those within 7 m (scaled) count.
            v5Scan.AddRange(All);
            OverhaulUnit v = null;
            float vd = float.MaxValue;
            for (int i = 0; i < v5Scan.Count; i++)
            {
                OverhaulUnit u = v5Scan[i];
                // Skips teammates, the dead, the undowned and bodies someone is dragging.
                if (u == null || !u.Downed || u.data == null || u.data.Dead || u.unit == null || unit == null || u.unit.Team == unit.Team || u.DraggedBy != null) continue;
                // Each fallen body is finished once, by whoever got to it first
                if (u.V5FinishedBy != null && u.V5FinishedBy.Act == HeroAct.Execute && u.V5FinishedBy.IsAlive) continue;
                if (u.torso == null || u.IsBeast) continue;
                float d = Flat(u.Position - Position).magnitude;
                // The nearest candidate within 7 times Scale wins.
                if (d < vd && d <= 7f * Scale) { vd = d; v = u; }
            }
            if (v == null) return;
            // A failed roll still waits 4–7 s; a success waits 14–24 s.
            v5NextFinisher = now + UnityEngine.Random.Range(4f, 7f);
            if (UnityEngine.Random.value > Mathf.Clamp01(Cfg5.FinisherChance.Value)) return;
            v5NextFinisher = now + UnityEngine.Random.Range(14f, 24f);
            v5FinishVictim = v;
            v5FinishFrom = v.Position;
            v5FinishStrikes = 0;
            // Claims the victim so other units skip it while this Execute runs.
            v.V5FinishedBy = this;
            if (Dbg) Why(Short(v) + " is down " + vd.ToString("0") + "m away and nobody's near: finishing blow");
            StartAct(HeroAct.Execute, null, v, 7f);
        }
    }
}

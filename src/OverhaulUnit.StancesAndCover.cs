/*
 * Handles each unit's battlefield reactions and stances. Blasts and nearby hits add suppression
 * and a flinch, and may queue a prone drop whose callout spreads to teammates. Posture (stand,
 * crouch, prone) is held until a timer runs out. A separate tactician walks to a fire position and
 * holds it. TacticsFixed decays suppression, applies queued prones, runs TacticsTick every
 * 0.5–0.75s and drives the current posture through PostureStep. TacticianFixed moves to the spot
 * and calls HoldSpot. While a spot is held (tacHas), TacticsTick only handles heavy suppression
 * and leaves posture to the tactician. All proximity queries share the static tacNear list.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// One scratch list shared by every unit and every query here; each user clears it before
        /// OverhaulManager.Query, so its contents are valid only until the next query, which is why
        /// BlastNear calls SpreadProne after its loop ends.
        /// </summary>
        private static readonly List<OverhaulUnit> tacNear = new List<OverhaulUnit>();

        internal static void BlastNear(Vector3 pos, float radius, float damage)
        {
            if (!TacticsOn) return;
            // affect range scales with the blast (but it cannot be unlimited)
            float range = Mathf.Max(6f, radius * 5f + 4f);
            tacNear.Clear(); OverhaulManager.Query(pos, range, tacNear);
            OverhaulUnit leader = null;
            for (int i = 0; i < tacNear.Count; i++)
            {
                var o = tacNear[i];
                if (o == null || !o.IsAlive || o.torso == null) continue;
                float d = Vector3.Distance(o.torso.position, pos);
                // Linear falloff from 1 at the centre to 0 at the edge; e.g. d 3 with range 9
                // gives 0.667, so suppression rises by 0.4.
                float kForce = Mathf.Clamp01(1f - d / range);
                o.AddSuppression(0.6f * kForce);
                // dust and dirt on those next to the blast
                o.BlastGrime(pos, Mathf.Clamp01(1f - d / Mathf.Max(1f, radius * 2.2f)));

                // thrown off their feet: the daze range is scaled by the setting
                float kDaze = Mathf.Clamp01(1f - d / Mathf.Max(3f, range * DazeRangeMul));
                // Units within 0.9 of the radius skip the cover reaction; e.g. range 9 with
                // DazeRangeMul 1 and d 6 gives kDaze 0.333, which passes.
                if (d > radius * 0.9f && kDaze > 0.15f)
                    o.BlastCover(pos, kDaze, radius);
                // flinch ALWAYS (the range setting affects the cover, not the pain)
                if (Cfg.Flinches.Value)
                    o.Flinch(Flat(pos - o.torso.position), 0.5f + 0.5f * kForce);

                // steady ones near the impact may hit the deck; the first one calls it out
                if (Cfg.Stances.Value && Cfg.ProneChance.Value > 0f && o.mood == Mood.None
                    && kForce > 0.2f && d > radius * 1.1f
                    && UnityEngine.Random.value < Mathf.Clamp01((0.25f + 0.6f * kForce) * Cfg.ProneChance.Value * o.ProneMul * Mathf.Lerp(1f, 0.35f, o.Confidence)))
                {
                    // Only calm units (mood None) farther than 1.1×radius with kForce above 0.2
                    // roll; e.g. kForce 0.5, ProneChance 1, ProneMul 1, Confidence 0 gives a 0.55
                    // chance; the drop starts 0.05–0.3s later and lasts 2–3.6s.
                    o.QueueProne(UnityEngine.Random.Range(0.05f, 0.3f), UnityEngine.Random.Range(2f, 3.6f));
                    // The first unit in query order that queues becomes the leader, so a blast
                    // produces at most one callout.
                    if (leader == null) leader = o;
                }
            }
            if (leader != null)
            {
                HeroDirector.Chatter(leader, SayGetDown, 0.9f);
                // Teammates within 7×Scale of the leader may follow at a 0.55 base chance.
                leader.SpreadProne(7f * leader.Scale, 0.55f);
            }
        }

        // Nearby teammates follow the call and go prone too, unless an enemy is close.
        void SpreadProne(float range, float chance)
        {
            // Without a unit there is no team to compare, so nobody follows.
            if (unit == null) return;
            tacNear.Clear(); OverhaulManager.Query(Position, range, tacNear);
            for (int i = 0; i < tacNear.Count; i++)
            {
                var o = tacNear[i];
                if (o == null || o == this || !o.IsAlive || o.unit == null || o.unit.Team != unit.Team) continue;
                // Units already queued or lying down are left alone so their timings are not
                // reset.
                if (o.pendingProneAt > 0f || o.Prone) continue;
                // High confidence lowers the chance; at Confidence 1 a 0.55 chance becomes 0.1375.
                if (UnityEngine.Random.value >= chance * Mathf.Lerp(1f, 0.25f, o.Confidence)) continue;
                // Only the last CountAround output is used; the teammate drops only if that
                // distance is beyond the 5×Scale search radius.
                o.CountAround(5f * o.Scale, out _, out _, out _, out float cd);
                if (cd > 5f * o.Scale) o.QueueProne(UnityEngine.Random.Range(0.2f, 0.7f), UnityEngine.Random.Range(1.8f, 3.2f));
            }
        }

        // Go to the deck from the blast; the prone itself is considered in the next logic step.
        void QueueProne(float delay, float seconds)
        {
            // Artillery never goes prone, and a unit already prone is not requeued.
            if (IsArtillery || !Cfg.Stances.Value || Prone) return;
            // EndPosture blocks prone for 6s after getting up, but a blast may requeue once 2s of
            // that have passed (6 minus 4).
            if (Time.time < nextProneAllowed - 4f) return;
            // TacticsFixed acts on this once Time.time reaches it; 0 means nothing is pending, and
            // a second call overwrites the first.
            pendingProneAt = Time.time + delay;
            pendingProneFor = seconds;
        }

        internal static void HitNearby(Vector3 point, OverhaulUnit victim)
        {
            if (!TacticsOn || !Cfg.Flinches.Value) return;
            // A fixed 2.4 radius around the hit point, not scaled by unit size.
            tacNear.Clear(); OverhaulManager.Query(point, 2.4f, tacNear);
            for (int i = 0; i < tacNear.Count; i++)
            {
                var o = tacNear[i];
                if (o == null || o == victim || !o.IsAlive || o.torso == null) continue;
                // Bystanders get a mild flinch and a little suppression; the victim is skipped.
                o.Flinch(Flat(point - o.torso.position), 0.35f);
                o.AddSuppression(0.05f);
            }
        }

        // One step aside and a shoulder up (visual override only, on the free parts)
        internal void Flinch(Vector3 from, float k)
        {
            // Cooldown gate, plus a guard against a near-zero direction that could not be
            // normalized.
            if (!Cfg.Flinches.Value || !IsAlive || Time.time < nextFlinch || from.sqrMagnitude < 0.0001f) return;
            // e.g. k 0.75 with FlinchAmount 1 and FlinchMul 1 stays 0.75; FlinchAmount is clamped
            // to 0–3.
            k *= Mathf.Clamp(Cfg.FlinchAmount.Value, 0f, 3f) * FlinchMul;
            if (IsArtillery) k *= 0.35f;
            // Tiny flinches return before the timers are set, so they do not use up the 0.45s
            // cooldown.
            if (k <= 0.05f) return;
            nextFlinch = Time.time + 0.45f;
            flinchStart = Time.time;
            // Duration is 0.3s plus up to 0.35s; k 0.75 gives 0.5625s.
            flinchUntil = Time.time + 0.3f + 0.35f * Mathf.Clamp01(k);
            flinchFrom = from.normalized;
            // The 1.6 cap bounds the force amplitude FlinchStep applies.
            flinchK = Mathf.Clamp(k, 0f, 1.6f);
            // Muscle hold is only changed when the body is free and standing, so kneel and prone
            // poses are not disturbed.
            if (BodyFree && posture == Posture.Stand)
                HoldMuscles(Mathf.Lerp(0.85f, 0.55f, Mathf.Clamp01(k)), 0.06f, 0.25f);
        }

        void FlinchStep()
        {
            float now = Time.time;
            if (now >= flinchUntil || head == null) return;
            // The 0.05s floor avoids dividing by zero when start and end coincide.
            float span = Mathf.Max(0.05f, flinchUntil - flinchStart);
            // A half sine over the flinch span, rising to flinchK at the midpoint and back to 0 at
            // the end.
            float s = Mathf.Sin(Mathf.Clamp01((now - flinchStart) / span) * 3.14159f) * flinchK;
            Vector3 d = Flat(flinchFrom);
            // With no usable horizontal direction, the current facing is used instead.
            d = d.sqrMagnitude > 0.0001f ? d.normalized : FacingNow();
            // The head is pushed away from the source and down, and the torso bends forward around
            // a horizontal axis.
            head.AddForce((-d * 5f + Vector3.down * 7f) * s, ForceMode.Acceleration);
            torso.AddForce(Vector3.down * 3f * s, ForceMode.Acceleration);
            torso.AddTorque(Vector3.Cross(Vector3.up, -d) * 4f * s, ForceMode.Acceleration);
            // the free hand goes to the face while he remains on his feet
            if (mood == Mood.None && Act == HeroAct.None && !IsArtillery)
            {
                // The left hand is preferred when both are free.
                var hand = FreeL() ? handL : FreeR() ? handR : null;
                if (hand != null) Pull(hand, head.position + d * 0.22f * Scale + Vector3.down * 0.05f * Scale, 55f * s);
            }
        }

        void SetPosture(Posture p, float seconds)
        {
            // Artillery and BeastStands units may only stand; other postures are ignored.
            if ((IsArtillery && p != Posture.Stand) || (BeastStands && p != Posture.Stand)) return;
            // Durations of 900s or more are fire-position holds that the tactician keeps renewing.
            if (Dbg && posture != p)
                Thought($"Stance: {p}" + (seconds < 900f ? $" for {seconds:0.0}s" : " (fire position)"));
            // Only a real change ends the old posture; setting the same one again just restarts
            // its timers and phase.
            if (posture != p) EndPosture();
            float now = Time.time;
            // posturePhase 0 restarts the prone drop sequence in PostureStep.
            posture = p; postureStart = now; postureUntil = now + seconds; posturePhase = 0;
            postureFace = TargetFace;
            switch (p)
            {
                case Posture.Crouch:
                    BeginKneel(); postureKneel = true; Diag.Crouches++;
                    break;
                case Posture.Prone:
                    Diag.Prones++;
                    // Only units that can fall are knocked down when going prone.
                    if (data.canFall) KnockDown(0.6f);
                    break;
            }
        }

        void EndPosture() => EndPosture(false);

        void EndPosture(bool keepDrive)
        {
            // Already standing: nothing to undo, and the cooldowns below are not touched.
            if (posture == Posture.Stand) return;
            var was = posture;
            posture = Posture.Stand;
            proneFire = false;
            if (postureKneel) { postureKneel = false; EndKneel(); }
            // After prone, standing tactics wait 0.4s and a new prone waits 6s, which QueueProne
            // relaxes to 2s for blasts.
            if (was == Posture.Prone) { nextStandAllowed = Time.time + 0.4f; nextProneAllowed = Time.time + 6f; }
            // keepDrive leaves the movement drive in place when the body is not free and something
            // else controls it.
            if (!keepDrive) StopDrive();
        }

        void TacticsFixed(float dt)
        {
            // Dead and special units get no suppression decay or stance logic.
            if (torso == null || data.Dead || IsSpecialUnit) return;
            // Suppression decays faster when prone or hidden; 0.8 while standing reaches 0 in
            // 2.5s.
            Suppression = Mathf.MoveTowards(Suppression, 0f, dt * (posture == Posture.Prone || coverHidden ? 0.55f : 0.32f));
            // With tactics off or the unit possessed, any posture and pending prone are cleared
            // every step.
            if (!TacticsOn || brain.IsPossessed)
            {
                if (posture != Posture.Stand) EndPosture();
                pendingProneAt = 0f;
                return;
            }
            if (flinchUntil > Time.time) FlinchStep();

            bool free = BodyFree;
            // A body that stops being free leaves its posture without stopping the drive.
            if (posture != Posture.Stand && !free) EndPosture(keepDrive: true);
            float now = Time.time;
            // go to the deck after the blast (from the next logic step after the blast)
            if (pendingProneAt > 0f && now >= pendingProneAt)
            {
                // The pending prone is cleared even when the conditions fail, so a missed drop is
                // not retried.
                pendingProneAt = 0f;
                if (free && Cfg.Stances.Value && data.isGrounded)
                    SetPosture(Posture.Prone, pendingProneFor);
            }
            if (now >= nextTactics)
            {
                // The random interval spreads units so they do not all decide on the same step.
                nextTactics = now + UnityEngine.Random.Range(0.5f, 0.75f);
                if (free) TacticsTick();
            }
            // Nothing more to do while standing or not free.
            if (posture == Posture.Stand || !free) return;
            if (now >= postureUntil)
            {
                bool wasProne = posture == Posture.Prone;
                EndPosture();
                if (wasProne) HeroDirector.Chatter(this, SayGetUp, 0.25f);
                else nextStandAllowed = Mathf.Max(nextStandAllowed, now + UnityEngine.Random.Range(1f, 2.5f));
                return;
            }
            // The elapsed time lets the prone drop switch phase after 0.45s.
            PostureStep(now - postureStart);
        }

        // reads the tactical situation and decides posture + speech contribution
        void TacticsTick()
        {
            if (!Cfg.Stances.Value) return;
            // Artillery is kept standing.
            if (IsArtillery) { if (posture != Posture.Stand) EndPosture(); return; }
            bool ranged = brain.IsRanged;
            CountAround(7f * Scale, out int allies, out _, out _, out float nearest);
            // Health fraction, 1 when maxHealth is 0.
            float hp = data.maxHealth > 0f ? data.health / data.maxHealth : 1f;

            // HEAVY SUPPRESSION: go to the deck (also for melee bearers)
            if (posture != Posture.Prone && Suppression > 0.8f
                && nearest > 6f * Scale && !Victorious
                && UnityEngine.Random.value < 0.3f * Cfg.ProneChance.Value * ProneMul * Mathf.Lerp(1f, 0.2f, Confidence)
                && Time.time >= nextStandAllowed && Time.time >= nextProneAllowed)
            {
                if (Dbg) Why($"heavy suppression {Suppression:0.00}, nearest enemy {nearest:0}m, "
                    + "confidence " + Confidence.ToString("0.00"));
                // e.g. ProneChance 1, ProneMul 1 and Confidence 0.5 give 0.3×0.6 = 0.18 per tick,
                // and only with no enemy within 6×Scale.
                SetPosture(Posture.Prone, UnityEngine.Random.Range(1.8f, 3f));
                HeroDirector.Chatter(this, SayGetDown, 0.5f);
                // Spreads to teammates at a smaller range and chance than a blast does.
                SpreadProne(5f * Scale, 0.3f);
                return;
            }

            if (!ranged || unit == null) return;
            // While holding a fire position, posture belongs to HoldSpot.
            if (tacHas) return; // a held fire position is handled by the tactician

            // FIRE POSITION TACTICS: when the enemy is in range and he is on his own feet, he rolls the chance of crouching
            bool inRange = HasTarget && (data.distanceToTarget <= Mathf.Max(3f * Scale, unit.m_AttackDistance) * 1.02f)
                && data.distanceToTarget > 4.5f * Scale && data.CanSeeTarget;
            if (posture == Posture.Crouch)
            {
                // A crouch ends when the target leaves range or sight, or an enemy comes within
                // 4.5×Scale.
                if (!inRange || nearest < 4.5f * Scale) { EndPosture(); return; }
                // bounding: if the line is mostly providing cover and he can advance - stand to move
                if (Time.time - postureStart > 2.5f && Cfg.Bounding.Value && allies >= 2)
                {
                    float covered = RangedCrouchShare(out int squad);
                    // After 2.5s, if over 60% of at least two nearby shooters are already
                    // covering, a 35% roll stands him up to advance.
                    if (covered > 0.6f && squad >= 2 && UnityEngine.Random.value < 0.35f)
                    {
                        if (Dbg) Thought("Standing up to move: most of my shooters are already crouched covering (bounding)");
                        EndPosture();
                        nextStandAllowed = Time.time + UnityEngine.Random.Range(2.5f, 4.5f);
                        HeroDirector.Chatter(this, SayMoving, 0.35f);
                        return;
                    }
                }
                return;
            }
            // Crouching needs standing, a target in range, the stand cooldown passed, no enemy
            // within 5×Scale, and ground contact.
            if (posture != Posture.Stand || !inRange || Time.time < nextStandAllowed || nearest < 5f * Scale || !data.isGrounded) return;
            // e.g. CrouchChance 0.3, CrouchMul 1, Suppression 0.5, Stress 0 and health 0.4 give
            // 0.3×(0.45+0.3+0.2) = 0.285.
            float p = Cfg.CrouchChance.Value * CrouchMul * (0.45f + Suppression * 0.6f + Stress * 0.2f + (hp < 0.5f ? 0.2f : 0f));
            float sharePct = RangedCrouchShare(out int squadSize);
            if (Cfg.Bounding.Value && squadSize >= 2)
                p *= sharePct > 0.6f ? 0.3f : sharePct < 0.3f ? 1.6f : 1f;
            if (UnityEngine.Random.value < p)
            {
                if (Dbg) Why($"rolled {p * 100f:0}% chance (suppression {Suppression:0.00}, stress {Stress:0.00}, " +
                    $"{sharePct * 100f:0}% of squad crouched)");
                // The crouch lasts 3–6.5s plus 2s per unit of suppression.
                SetPosture(Posture.Crouch, UnityEngine.Random.Range(3f, 6.5f) + Suppression * 2f);
                if (squadSize >= 2 && sharePct < 0.5f) HeroDirector.Chatter(this, SayCovering, 0.3f);
            }
        }

        // share of nearby shooting teammates already under cover (crouched/peeking): "bounding"
        float RangedCrouchShare(out int total)
        {
            // total is set before any early return, so callers always get a count, 0 when there is
            // no unit.
            total = 0;
            int crouched = 0;
            if (unit == null) return 0f;
            tacNear.Clear(); OverhaulManager.Query(Position, 7f * Scale, tacNear);
            for (int i = 0; i < tacNear.Count; i++)
            {
                var o = tacNear[i];
                if (o == null || o == this || !o.IsAlive || o.unit == null || o.unit.Team != unit.Team) continue;
                if (!o.brain.IsRanged) continue;
                total++;
                // Crouching, hiding in a cover peek, or the Cover act all count as covering.
                if (o.posture == Posture.Crouch || o.coverHidden || o.Act == HeroAct.Cover) crouched++;
            }
            if (total <= 0) return 0f;
            // e.g. 2 covering out of 3 shooters gives 0.667; no shooters gives 0.
            return (float)crouched / total;
        }

        void PostureStep(float t)
        {
            switch (posture)
            {
                case Posture.Crouch:
                {
                    // on his knee: firing but not walking.
                    if (!kneeling) BeginKneel();
                    Vector3 want = TargetFace;
                    // A 0.15 slerp per step turns smoothly toward the target instead of snapping.
                    postureFace = Vector3.Slerp(postureFace, want, 0.15f);
                    // Zero velocity keeps him in place while still turning to postureFace.
                    SetDrive(Vector3.zero, 0f, postureFace, 300f, 0.15f, true, false);
                    // He leans lower as suppression rises, from 6 to 16.
                    KneelPose(postureFace, 6f + 10f * Suppression, 0.9f, 0.35f);
                    AimHands(postureFace);
                    break;
                }
                case Posture.Prone:
                {
                    var wh = data.weaponHandler;
                    // Without prone fire, attacks are paused 0.3s at a time for as long as he lies
                    // down.
                    if (!proneFire) { if (wh != null) wh.StopAttacksFor(0.3f); }
                    else postureFace = Vector3.Slerp(postureFace, TargetFace, 0.1f);
                    Vector3 face = postureFace;
                    // Phase 0 throws him down: knocked over, muscles slack, pushed forward and
                    // down, hands out front; after 0.45s it moves to phase 1 with a dust slam.
                    if (posturePhase == 0)
                    {
                        if (data.canFall) KnockDown(0.5f);
                        HoldMuscles(0f, 0.3f, 0.6f);
                        torso.AddForce(face * 10f + Vector3.down * 14f, ForceMode.Acceleration);
                        torso.AddTorque(Vector3.Cross(Vector3.up, face) * 22f, ForceMode.Acceleration);
                        if (handL != null) Pull(handL, torso.position + face * 0.6f * Scale + Vector3.down * 0.5f * Scale - Vector3.Cross(Vector3.up, face) * 0.2f * Scale, 50f);
                        if (handR != null) Pull(handR, torso.position + face * 0.6f * Scale + Vector3.down * 0.5f * Scale + Vector3.Cross(Vector3.up, face) * 0.2f * Scale, 50f);
                        if (t > 0.45f) { posturePhase = 1; if (!NoDust) ImpactFX.Slam(torso.position - Vector3.up * 0.15f * Scale, 0.15f); }
                    }
                    else
                    {
                        // A shorter knockdown renewed each step keeps him on the ground.
                        if (data.canFall) KnockDown(0.35f);
                        if (proneFire)
                        {
                            Vector3 wrist = torso.position + face * 0.55f * Scale + Vector3.up * 0.05f * Scale;
                            // Intact hands are pulled to either side of a point just ahead of the
                            // torso to aim from the ground, and the head is lifted.
                            if (handR != null && !severed.Contains(handR)) Pull(handR, wrist + Vector3.Cross(Vector3.up, face) * 0.1f * Scale, 40f);
                            if (handL != null && !severed.Contains(handL)) Pull(handL, wrist - Vector3.Cross(Vector3.up, face) * 0.1f * Scale + face * 0.15f * Scale, 40f);
                            if (head != null) head.AddForce(Vector3.up * 3f + face * 1.5f, ForceMode.Acceleration);
                        }
                        else
                        {
                            // Lying without firing: hands to the ears under suppression, head
                            // pressed down.
                            if (Suppression > 0.3f) EarHands(0.7f);
                            if (head != null) head.AddForce(Vector3.down * 2f, ForceMode.Acceleration);
                        }
                    }
                    break;
                }
            }
        }

        // Hands that hold something go toward the line of fire
        void AimHands(Vector3 face)
        {
            float s = Scale;
            Vector3 wrist = torso.position + Vector3.up * 0.2f * s + face * 0.45f * s;
            // Only hands holding something are pulled; free hands stay as they are.
            if (handR != null && !FreeR()) Pull(handR, wrist + Vector3.Cross(Vector3.up, face) * 0.08f * s, 30f);
            if (handL != null && !FreeL()) Pull(handL, wrist - Vector3.Cross(Vector3.up, face) * 0.08f * s + face * 0.15f * s, 30f);
        }

        // standing in cover and peeking out: now hidden and not firing, now in the open for a short while
        void CoverPeek(float now, Vector3 face)
        {
            float hp = data.maxHealth > 0f ? data.health / data.maxHealth : 1f;
            // badly wounded ones and non-shooters just stay hidden
            bool resting = hp < 0.35f || !brain.IsRanged || !Cfg.CoverPeeking.Value;
            if (now >= coverSwitchAt)
            {
                // A resting unit stays hidden at every switch; others alternate.
                coverHidden = resting || !coverHidden;
                // Hidden 1.2–2.4s plus 2.5×Suppression; exposed 2.2–4s minus 1.5×Suppression,
                // never under 1.2s, so at Suppression 1 exposure is 1.2–2.5s.
                coverSwitchAt = now + (coverHidden
                    ? UnityEngine.Random.Range(1.2f, 2.4f) + Suppression * 2.5f
                    : Mathf.Max(1.2f, UnityEngine.Random.Range(2.2f, 4f) - Suppression * 1.5f));
                if (!resting) HeroDirector.Chatter(this, coverHidden ? SayDuck : SayCovering, 0.12f);
            }
            SetDrive(Vector3.zero, 0f, face, 220f, 0.2f, true, false);
            if (coverHidden)
            {
                if (!kneeling) BeginKneel();
                // coverKneel marks a kneel started here, separate from postureKneel, so each is
                // ended by its own code.
                coverKneel = true;
                KneelPose(face, 18f + 14f * Suppression, 0.9f, 0.12f);
                var wh = data.weaponHandler;
                // Hidden units cannot fire; the pause is renewed each step.
                if (wh != null) wh.StopAttacksFor(0.25f);
                if (Suppression > 0.5f) EarHands(0.5f);
            }
            else
            {
                // The cover kneel ends when he leaves cover, and he stands braced.
                if (coverKneel) { coverKneel = false; EndKneel(); }
                HoldMuscles(0.7f, 0.25f, 0.3f);
            }
        }

        void EndCoverPeek()
        {
            coverHidden = false;
            // Zero forces a switch on the next CoverPeek; since coverHidden is false, that switch
            // hides him first.
            coverSwitchAt = 0f;
            if (coverKneel) { coverKneel = false; EndKneel(); }
        }

        // leaves the current fire position
        void DropSpot()
        {
            // Nothing to drop without a spot; the flags and path below are left alone.
            if (!tacHas) return;
            tacHas = false;
            tacArrived = false;
            ledgeDown = false;
            EndCoverPeek();
            if (posture != Posture.Stand) EndPosture();
            ClearPath();
        }

        void ResetTactician()
        {
            DropSpot();
            // Bad spots and the cached threat are forgotten; tacNextThink 0 makes the next step
            // think.
            badSpots.Clear();
            cachedThreat = null;
            gunner = -1;
            tacNextThink = 0f;
        }

        // the current target, otherwise the nearest enemy in sight range
        Vector3 ThreatPos(out OverhaulUnit threat)
        {
            threat = null;
            if (HasTarget)
            {
                threat = For(data.targetData);
                // The position is the target's main rig; threat is whatever For maps the target
                // data to.
                return data.targetMainRig.position;
            }
            // Without a target, the nearest enemy within 45×Scale is used.
            threat = HeroDirector.NearestEnemy(this, Position, 45f * Scale);
            // Vector3.zero when no enemy is found; callers check threat, not the position.
            return threat != null ? threat.Position : Vector3.zero;
        }

        // TACTICAL MOVEMENT: picks a fire position, walks there and holds it
        void TacticianFixed(float dt)
        {
            if (!TacticianOn || !BodyFree || IsSpecialUnit)
            {
                // The spot is dropped for death, Mortal, tactician off, or a special unit; a body
                // that is merely not free keeps it.
                if (tacHas && (data.Dead || Mortal || !TacticianOn || IsSpecialUnit)) DropSpot();
                return;
            }
            float now = Time.time;
            if (now >= nextThreatScan || cachedThreat == null)
            {
                nextThreatScan = now + UnityEngine.Random.Range(0.2f, 0.3f);
                // Full rescans happen every 0.2–0.3s, and also when no threat is cached.
                cachedThreatPos = ThreatPos(out cachedThreat);
                CountAround(5f * Scale, out _, out _, out OverhaulUnit closest, out float closestDist);
                // Only a non-ranged enemy within 4.5×Scale counts as melee danger.
                meleeClose = closest != null && closestDist < 4.5f * Scale && !closest.brain.IsRanged;
            }
            else if (cachedThreat != null && cachedThreat.torso != null)
                cachedThreatPos = cachedThreat.torso.position;

            var threat = cachedThreat;
            Vector3 threatPos = cachedThreatPos;
            if (threat == null || !threat.IsAlive)
            {
                cachedThreat = null;
                DropSpot();
                return;
            }
            if (meleeClose)
            {
                if (Dbg && tacHas) Thought("Melee enemy too close, abandoning fire position");
                DropSpot();
                // After fleeing melee, no new spot is considered for 2s.
                tacNextThink = now + 2f;
                return;
            }
            if (now >= tacNextThink)
            {
                // only a few units think per frame
                if (Time.frameCount != thinkFrame) { thinkFrame = Time.frameCount; thinksThisFrame = 0; }
                if (thinksThisFrame < Mathf.Max(1, Cfg.ThinksPerFrame.Value))
                {
                    thinksThisFrame++;
                    Think(threatPos, threat);
                    bool settled = tacArrived && now - tacArrivedAt > tacHoldFor;
                    // Units settled at their spot past the hold time think again sooner (0.6–1.2s)
                    // than units still moving (1.4–2.4s).
                    tacNextThink = now + (settled ? UnityEngine.Random.Range(0.6f, 1.2f) : UnityEngine.Random.Range(1.4f, 2.4f));
                }
            }
            if (!tacHas) return;

            Vector3 face = Flat(threatPos - Position);
            // Faces the threat horizontally, or keeps the current facing when the threat is
            // straight above or below.
            face = face.sqrMagnitude > 0.0001f ? face.normalized : FacingNow();
            Vector3 toSpot = Flat(tacSpot - Position);
            float dist = toSpot.magnitude;
            if (!tacArrived)
            {
                // Arrival radius is 0.7×Scale; until then any posture or cover peek is ended so he
                // can walk.
                if (dist > 0.7f * Scale)
                {
                    if (posture != Posture.Stand) EndPosture();
                    EndCoverPeek();
                    // Progress counts only for gains over 0.4×Scale, so jitter does not reset the
                    // 4.5s stall timer.
                    if (dist < tacBestDist - 0.4f * Scale) { tacBestDist = dist; tacProgressAt = now; }
                    Vector3 dir = NavDir(tacSpot, toSpot / Mathf.Max(0.001f, dist));
                    bool edge = EdgeAhead(dir);
                    // He gives up when the spot is unreachable, after 8s of moving, after 4.5s
                    // without progress, or at an edge ahead.
                    if (NavUnreachable || now - tacMoveStart > 8f || now - tacProgressAt > 4.5f || edge)
                    {
                        if (Dbg) Thought("Gave up on fire position: " + (edge ? "edge/drop ahead"
                            : NavUnreachable ? "can't reach it"
                            : now - tacMoveStart > 8f ? "took over 8s" : "no progress for 4.5s") + ", marked as bad spot");
                        if (edge) StopDrive();
                        // At most 4 bad spots are remembered; the oldest goes first.
                        if (badSpots.Count >= 4) badSpots.RemoveAt(0);
                        badSpots.Add(tacSpot);
                        DropSpot();
                        // A new spot is looked for 0.4s later.
                        tacNextThink = now + 0.4f;
                        return;
                    }
                    // With Scale 1 he sprints at distance 7 only when suppression is above 0.25,
                    // and always beyond 9.
                    bool sprint = dist > 5f * Scale && (Suppression > 0.25f || dist > 9f * Scale);
                    // Slows to 0.55 within 1.5×Scale, and faces the threat instead of the path
                    // within 2.5×Scale.
                    SetDrive(dir, dist < 1.5f * Scale ? 0.55f : 1f, dist > 2.5f * Scale ? dir : face, 300f, 0.2f, true, sprint);
                    return;
                }
                tacArrived = true;
                tacArrivedAt = now;
                // Arrival sets the hold time and resets the lean cycle so it starts from its first
                // state.
                RollHold();
                ClearPath();
                ledgeDown = false;
                ledgeSwitchAt = now;
                if (!tacSaidIn)
                {
                    // The in-position line is said once per tacSaidIn reset.
                    tacSaidIn = true;
                    Voice(Line.UnderFire, SayInPosition, 0.25f);
                }
            }
            // Leaving only at 1.6×Scale, against arriving at 0.7, keeps small pushes from
            // restarting the walk.
            if (dist > 1.6f * Scale) { tacArrived = false; return; }
            HoldSpot(now, face, dist);
        }

        void HoldSpot(float time, Vector3 face, float off)
        {
            switch (tacPlan)
            {
                case FirePlan.Stand:
                {
                    if (posture != Posture.Stand) EndPosture();
                    // step back onto the spot if pushed off it
                    Vector3 back = off > 0.35f * Scale ? Flat(tacSpot - Position).normalized : Vector3.zero;
                    SetDrive(back, off > 0.35f * Scale ? 0.3f : 0f, face, 300f, 0.2f, true, false);
                    HoldMuscles(0.75f, 0.2f, 0.3f);
                    break;
                }
                case FirePlan.Kneel:
                    if (posture != Posture.Crouch) SetPosture(Posture.Crouch, 999f);
                    // The 999s crouch is renewed to 1s ahead on each call, so it ends about 1s
                    // after HoldSpot stops running.
                    postureUntil = time + 1f;
                    break;
                case FirePlan.Peek:
                    if (posture != Posture.Stand) EndPosture();
                    CoverPeek(time, face);
                    break;
                case FirePlan.Lean:
                {
                    if (posture != Posture.Stand) EndPosture();
                    // behind the cover it periodically leans out
                    if (time >= ledgeSwitchAt)
                    {
                        // Alternates between behind the cover (ledgeDown) and leaning out; hiding
                        // lasts longer under suppression.
                        ledgeDown = !ledgeDown;
                        ledgeSwitchAt = time + (ledgeDown
                            ? UnityEngine.Random.Range(1.2f, 2.4f) + Suppression * 2f
                            : UnityEngine.Random.Range(2f, 3.5f));
                        if (!ledgeDown) Voice(Line.UnderFire, SayCovering, 0.12f);
                    }
                    // Behind the cover he goes to the spot; leaning out he goes to the spot plus
                    // tacLean.
                    Vector3 goal = Flat((ledgeDown ? tacSpot : tacSpot + tacLean) - Position);
                    float gd = goal.magnitude;
                    // The drive eases off within 0.5×Scale of the goal and stops inside
                    // 0.15×Scale.
                    SetDrive(gd > 0.15f * Scale ? goal / gd : Vector3.zero,
                        Mathf.Clamp01(gd / (0.5f * Scale)) * 0.8f, face, 300f, 0.2f, true, false);
                    // hidden behind the cover: no shooting
                    if (ledgeDown)
                    {
                        var wh = data.weaponHandler;
                        // Behind the cover attacks stay paused; leaning out, the torso is pushed
                        // toward the lean.
                        if (wh != null) wh.StopAttacksFor(0.25f);
                    }
                    else if (tacLean.sqrMagnitude > 0.0001f) torso.AddForce(tacLean.normalized * 3f, ForceMode.Acceleration);
                    HoldMuscles(0.75f, 0.2f, 0.3f);
                    break;
                }
                case FirePlan.Ledge:
                    // at the edge: lying down and firing, then up on a knee, and down again
                    if (time >= ledgeSwitchAt)
                    {
                        // Alternates between prone fire and kneeling, each 2.5–4.5s, with the
                        // prone phase lengthened by suppression.
                        ledgeDown = !ledgeDown;
                        ledgeSwitchAt = time + (ledgeDown
                            ? UnityEngine.Random.Range(2.5f, 4.5f) + Suppression * 2f
                            : UnityEngine.Random.Range(2.5f, 4.5f));
                        if (ledgeDown)
                        {
                            SetPosture(Posture.Prone, 999f);
                            // proneFire is set after SetPosture because EndPosture clears it when
                            // leaving the crouch.
                            proneFire = true;
                            Voice(Line.UnderFire, SayLedge, 0.15f);
                        }
                        else
                        {
                            proneFire = false;
                            // proneFire is cleared first, then the crouch replaces the prone.
                            SetPosture(Posture.Crouch, 999f);
                        }
                    }
                    // Renewed each call so the 999s posture only runs out after HoldSpot stops.
                    postureUntil = time + 1f;
                    break;
            }
        }
    }
}

/*
 * Plays out a unit's dramatic behaviour step by step. MoodStep dispatches on the current mood to
 * pose the ragdoll with SetDrive, Pull, HoldHand and direct impulses, and EndMood tears a mood
 * down again, releasing kneels, drive and help links and adding a closing line of chatter or
 * stress change. HelpStep lets one unit walk to another that is in a mood and lift it up or shake
 * it out, which works only while the helper's helpTarget and the target's HelpedBy point at each
 * other. NavDir turns a goal into a steering direction along a route searched a slice at a time,
 * and DramaDeath arms post-mortem effects and picks a death throw. Branches share mood, moodStart,
 * moodUntil, moodPhase and moodPhaseStart, and several of them cut a mood short by pulling
 * moodUntil to the current time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// The drama layer of a unit: moods, helping others up, route following
    /// and death throws.
    /// </summary>
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ----------------------------------------------------------------- mood state

        void EndMood(bool quiet, bool keepDrive)
        {
            // The old mood is kept because the closing reaction below switches on it after mood
            // has been cleared.
            Mood was = mood;
            // Ending when no mood is active does nothing, so repeated calls leave the state
            // unchanged.
            if (was == Mood.None)
            {
                return;
            }
            mood = Mood.None;
            // Clearing HelpedBy releases any helper: its HelpStep sees that the target's HelpedBy
            // no longer points at it and ends its own help.
            HelpedBy = null;
            // moodKneel is set only by the Shock branch, so only that kneel is ended here.
            if (moodKneel)
            {
                moodKneel = false;
                EndKneel();
            }
            // With keepDrive the current SetDrive target is left in place, for a caller that sets
            // its own drive straight after.
            if (!keepDrive)
            {
                StopDrive();
            }
            // The link is broken on both sides, but the target's HelpedBy is cleared only if it
            // still names this unit, so a claim by another helper survives.
            if (helpTarget != null)
            {
                if (helpTarget.HelpedBy == this)
                {
                    helpTarget.HelpedBy = null;
                }
                helpTarget = null;
            }
            // A quiet end, missing data or a dead unit skips every closing line and stress change
            // below.
            if (quiet || data == null || data.Dead)
            {
                return;
            }
            switch (was)
            {
                case Mood.Trip:
                    // The unarmed line is said only if the weapon was lost and none has been
                    // picked up since.
                    if (LostWeapon && !HasWeapon())
                    {
                        HeroDirector.Chatter(this, SayUnarmed, 0.4f);
                    }
                    break;
                case Mood.Fumble:
                    // With Nerve above 0.55 a fumble ends defiantly, with a line and a gesture
                    // towards the nearest enemy within 12*Scale. Otherwise the unit says the
                    // unarmed line and gains 0.2 stress.
                    if (Nerve > 0.55f)
                    {
                        HeroDirector.Chatter(this, SayFists, 0.8f);
                        OverhaulUnit t = HeroDirector.NearestEnemy(this, Position, 12f * Scale);
                        if (t != null)
                        {
                            Gesture(t.Position - Position);
                        }
                    }
                    else
                    {
                        HeroDirector.Chatter(this, SayUnarmed, 0.6f);
                        AddStress(0.2f);
                    }
                    break;
                case Mood.Cower:
                case Mood.Panic:
                    // Stress is floored at zero, so 0.3 stress ends at 0 and 0.8 ends at 0.3.
                    Stress = Mathf.Max(0f, Stress - 0.5f);
                    HeroDirector.Chatter(this, SayCalm, 0.6f);
                    break;
                case Mood.Relief:
                    break;
                case Mood.Shock:
                    Stress = Mathf.Max(0f, Stress - 0.2f);
                    break;
                case Mood.Rage:
                    // Rage and Taunt both drop rageTarget so it cannot carry over into a later
                    // mood.
                    rageTarget = null;
                    break;
                case Mood.Taunt:
                    rageTarget = null;
                    break;
            }
        }

        /// <summary>
        /// Each step, t is the number of seconds since moodStart and total is the planned length of
        /// the mood. Branches use their ratio to time their sub-stages.
        /// </summary>
        void MoodStep(float dt)
        {
            if (staggerTimer > 0f)
            {
                // physics owns the body for a beat; never fight it
                return;
            }
            float now = Time.time;
            float t = now - moodStart;
            // The 0.1s floor keeps t / total finite even when moodUntil has been pulled back to
            // moodStart or earlier.
            float total = Mathf.Max(0.1f, moodUntil - moodStart);
            // Every offset below is multiplied by s, so poses scale with the unit's size.
            float s = Scale;

            switch (mood)
            {
                case Mood.Trip:
                    TripStep(t, total);
                    break;

                case Mood.Fumble:
                {
                    // fumbling the weapon: a shaky look at the hands, then the
                    // head dips while the feet stay planted
                    Vector3 f = FacingNow();
                    // stand still, facing ahead, while the hands fumble
                    SetDrive(Vector3.zero, 0f, f, 90f, 0.15f, true, false);

                    if (t < 0.6f)
                    {
                        // hands bob in front of the chest for the first 0.6s
                        Vector3 about = torso.position + f * 0.45f * s + Vector3.up * (0.1f + 0.25f * Mathf.Sin(t * 18f)) * s;
                        // Cross(up, f) is the sideways axis of the facing, so the two hands sit
                        // 0.10*s on either side of the bobbing point.
                        if (handL != null) Pull(handL, about + Vector3.Cross(Vector3.up, f) * 0.10f * s, 55f);
                        if (handR != null) Pull(handR, about - Vector3.Cross(Vector3.up, f) * 0.10f * s, 55f);
                    }
                    else
                    {
                        // then the head dips forward, fading out
                        if (head != null) head.AddForce((f * 2f + Vector3.down * 4f) * Mathf.Clamp01(1.4f - t), ForceMode.Impulse);
                    }
                    break;
                }

                case Mood.Shock:
                {
                    // frac falls from 1 at the start to 0 at the planned end, so the slackening
                    // fades out. For example, with moodLevel 1 halfway through, the hold is
                    // Lerp(0.6, 0.35, 0.5) = 0.475.
                    float frac = Mathf.Clamp01(1f - t / total);
                    // muscles slacken with the shock's strength while the body
                    // wanders in a drifting direction
                    HoldMuscles(Mathf.Lerp(0.6f, 0.35f, moodLevel * frac), 0.15f, 0.4f);
                    // A slowly changing Perlin value of about 0 to 1, times 720, gives a yaw of up
                    // to about two full turns. This rotates moodDir into a wandering heading.
                    float jolt = Mathf.PerlinNoise(t * 0.6f, noiseSeed) * 720f;
                    Vector3 dr = Quaternion.Euler(0f, jolt, 0f) * moodDir;
                    // While the unit is kneeling the drive amount is zero, so only the facing
                    // turns. When standing it stays between about 0.25 and 0.45.
                    float am = moodKneel ? 0f : 0.25f + 0.2f * Mathf.PerlinNoise(noiseSeed, t);
                    SetDrive(dr, am, dr, 70f, 0.15f, true, false);
                    WeaponHandler wpS = data.weaponHandler;
                    // Attacks are blocked for 0.3s and renewed on every step, so they come back
                    // shortly after the mood stops renewing the block.
                    if (wpS != null) wpS.StopAttacksFor(0.3f);
                    if (head != null)
                    {
                        // see stars with hands to the ears; let go for the last part so the
                        // recovery is readable
                        if (t < total * 0.7f) EarHands(0.8f);
                        Twitch(head, t * 3f + noiseSeed, 3f * frac);
                    }
                    // a strong shock may drop them to a knee for a while
                    if (moodLevel > 0.55f && !moodKneel && t > total * 0.25f && t < total * 0.3f && UnityEngine.Random.value < 0.08f)
                    {
                        BeginKneel();
                        moodKneel = true;
                    }
                    if (moodKneel)
                    {
                        // The kneel ends at 75% of total; the break skips posing on that step.
                        if (t > total * 0.75f) { moodKneel = false; EndKneel(); break; }
                        KneelPose(dr, 30f + 20f * Mathf.Sin(t * 1.3f), 0.85f, 0.12f);
                    }
                    break;
                }

                case Mood.Cower:
                {
                    // crouch on a knee facing moodDir, hands to the ears, trembling
                    SetDrive(Vector3.zero, 0f, moodDir, 120f, 0.15f, true, false);
                    WeaponHandler wpC = data.weaponHandler;
                    if (wpC != null) wpC.StopAttacksFor(0.3f);
                    // BeginKneel is called only when the unit is not already kneeling, so the
                    // kneel is not restarted on every step.
                    if (!kneeling) BeginKneel();
                    KneelPose(moodDir, 62f, 0.9f, 0.12f);
                    EarHands(1f);
                    Twitch(torso, t * 9f + noiseSeed, 1.6f);
                    Twitch(head, t * 11f + noiseSeed * 2f, 1.2f);
                    break;
                }

                case Mood.Panic:
                {
                    // flee along moodDir
                    SetDrive(moodDir, 1f, moodDir, 360f, 0.15f, true, true);
                    WeaponHandler wpP = data.weaponHandler;
                    if (wpP != null) wpP.StopAttacksFor(0.3f);
                    // free arms come up and flail with the stride
                    float ph = t * 10f;
                    Vector3 ww = torso.position + Vector3.up * (0.55f + 0.15f * Mathf.Sin(ph)) * s;
                    Vector3 side = Vector3.Cross(Vector3.up, moodDir);
                    if (FreeL()) Pull(handL, ww - side * 0.35f * s + moodDir * 0.1f * Mathf.Cos(ph) * s, 45f);
                    if (FreeR()) Pull(handR, ww + side * 0.35f * s - moodDir * 0.1f * Mathf.Cos(ph) * s, 45f);
                    // Checking moodPhase 0 makes the reversal happen only once, at 85% of the
                    // mood, and setting phase 1 blocks any later reversal.
                    if (t > total * 0.85f && moodPhase == 0)
                    {
                        moodPhase = 1;
                        moodDir = -moodDir;          // then back the way they came
                    }
                    break;
                }

                case Mood.Cheer:
                {
                    // a celebratory wave with a free arm
                    Rigidbody w = FreeR() ? handR : FreeL() ? handL : handR;
                    if (w != null) Pull(w, torso.position + Vector3.up * (0.75f + 0.12f * Mathf.Sin(t * 14f)) * s + FacingNow() * 0.1f * s, 70f);
                    if (head != null) head.AddForce(Vector3.up * 3f, ForceMode.Impulse);
                    break;
                }

                case Mood.Rage:
                {
                    // run the target down until close
                    if (rageTarget == null || !rageTarget.IsAlive || rageTarget.torso == null)
                    {
                        moodUntil = now;
                        break;
                    }
                    Vector3 toT = Flat(rageTarget.Position - Position);
                    float td = toT.magnitude;
                    // Reaching within 1.6*s ends the charge. Below that, dividing by at least
                    // 0.001 normalizes the direction without blowing up.
                    if (td < 1.6f * s) { moodUntil = now; break; }
                    toT /= Mathf.Max(0.001f, td);
                    SetDrive(toT, 1f, toT, 400f, 0.15f, true, true);
                    if (head != null) head.AddForce(toT * 3f + Vector3.up * 2f, ForceMode.Impulse);
                    break;
                }

                case Mood.Taunt:
                {
                    // hold ground facing the target, one arm gesturing; the mood
                    // ends when they come close
                    Vector3 tgt = rageTarget != null && rageTarget.torso != null
                        ? Flat(rageTarget.Position - Position) : FacingNow();
                    // When the target is almost straight above or below, the flat vector is close
                    // to zero, so the current facing is used to keep Normalize meaningful.
                    if (tgt.sqrMagnitude < 0.01f) tgt = FacingNow();
                    tgt.Normalize();
                    SetDrive(Vector3.zero, 0f, tgt, 200f, 0.15f, true, false);
                    // The taunt ends when the target is gone or dead, or comes within 6*s on the
                    // ground plane.
                    if (rageTarget == null || !rageTarget.IsAlive || Flat(rageTarget.Position - Position).magnitude < 6f * s)
                    {
                        moodUntil = now;
                        break;
                    }
                    // A new gesture starts only once gestureTimer has run down to 0.05 or less.
                    if (gestureTimer <= 0.05f) Gesture(tgt);
                    if (head != null) head.AddForce(Vector3.up * 4f + tgt * 1.5f, ForceMode.Impulse);
                    torso.AddForce(Vector3.up * 2f, ForceMode.Impulse);
                    break;
                }

                case Mood.Relief:
                {
                    // kneel facing ahead, head bobbing
                    if (!kneeling) BeginKneel();
                    Vector3 ff = FacingNow();
                    SetDrive(Vector3.zero, 0f, ff, 60f, 0.15f, true, false);
                    KneelPose(ff, 38f + 6f * Mathf.Sin(t * 3.2f), 0.85f, 0.12f);
                    if (head != null) head.AddForce(Vector3.down * (3f + 2f * Mathf.Sin(t * 3.2f)), ForceMode.Impulse);
                    break;
                }

                // Approaching, grabbing and lifting all happen in HelpStep, driven by moodPhase.
                case Mood.HelpUp:
                    HelpStep(t);
                    break;
            }
        }

        /// <summary>Both hands to the ears: a free hand is held beside the head,
        /// a busy one is pulled towards it.</summary>
        void EarHands(float k)
        {
            // A free hand is held 0.09*Scale beside the head and 0.04*Scale above it, with
            // strength k. A busy hand is pulled towards a point 0.15*Scale out at 40*k. Severed
            // hands are skipped.
            if (head == null) return;
            Vector3 side = Vector3.Cross(Vector3.up, FacingNow());
            if (handL != null && !severed.Contains(handL))
            {
                if (FreeL()) HoldHand(handL, head, head.position - side * 0.09f * Scale + Vector3.up * 0.04f * Scale, k);
                else Pull(handL, head.position - side * 0.15f * Scale, 40f * k);
            }
            if (handR != null && !severed.Contains(handR))
            {
                if (FreeR()) HoldHand(handR, head, head.position + side * 0.09f * Scale + Vector3.up * 0.04f * Scale, k);
                else Pull(handR, head.position + side * 0.15f * Scale, 40f * k);
            }
        }

        void TripStep(float t, float total)
        {
            // Without a usable trip direction the current facing is used.
            Vector3 fwd = moodDir.sqrMagnitude > 0.01f ? moodDir : FacingNow();
            float s = Scale;

            if (moodPhase == 0)
            {
                // stumble until the body tips far enough or time runs out
                if (t > 0.5f && (Vector3.Angle(BodyUp(), Vector3.up) > 55f || t > 1.2f))
                {
                    moodPhase = 1;
                    moodPhaseStart = Time.time;
                    Sfx.Play(Sfx.Kind.Thud, torso.position, 0.55f, 0f);
                    CameraShakeAt(torso.position, 0.06f);
                    if (!NoDust) ImpactFX.Slam(torso.position - Vector3.up * 0.15f * Scale, 0.1f);
                }
                return;
            }

            // pt counts seconds since the current phase began, separately from t, which counts
            // from the start of the mood.
            float pt = Time.time - moodPhaseStart;
            if (moodPhase == 1)
            {
                // While in phase 1 the knockdown is reapplied on every step, so the body stays
                // down for the whole hold.
                if (data.canFall) KnockDown(0.35f);

                // A hard trip (moodLevel above 0.5) keeps the unit down for 1.8s, a light one for
                // 0.7s.
                float hold = moodLevel > 0.5f ? 1.8f : 0.7f;
                if (moodLevel > 0.5f)
                {
                    // a hard trip: arms flail forward and the body is pushed on
                    Rigidbody arm = Mathf.Sin(pt * 6.5f) > 0f ? handL : handR;
                    if (arm != null && !severed.Contains(arm))
                        Pull(arm, torso.position + fwd * 0.55f * s + Vector3.down * 0.25f * s, 55f);
                    // The forward push is applied only while flat speed is below 1.2*s, so the
                    // body keeps sliding without gaining speed step after step.
                    if (Flat(torso.velocity).magnitude < 1.2f * s)
                    {
                        torso.AddForce(fwd * 9f + Vector3.up * 3f, ForceMode.Impulse);
                        if (hip != null) hip.AddForce(fwd * 7f + Vector3.up * 2f, ForceMode.Impulse);
                    }
                    if (head != null) head.AddForce(Vector3.up * 6f, ForceMode.Impulse);
                }
                if (pt > hold)
                {
                    moodPhase = 2;
                    moodPhaseStart = Time.time;
                }
            }
            else
            {
                // on the ground: hands to the chest while the torso is lifted
                // back up, ending once control returns
                Vector3 up = Flat(BodyUp());
                // If the body is lying almost flat, the trip direction replaces its up axis.
                up = up.sqrMagnitude > 0.01f ? up.normalized : fwd;
                Vector3 center = torso.position + up * 0.1f * s - Vector3.up * 0.3f * s;
                Vector3 sd = Vector3.Cross(Vector3.up, up);
                if (FreeL()) Pull(handL, center + sd * 0.15f * s, 50f);
                if (FreeR()) Pull(handR, center - sd * 0.15f * s, 50f);
                // The lift ramps from 0 to full over 0.6s; for example, at pt 0.3 the torso gets
                // an upward impulse of 3.
                float lie = Mathf.Clamp01(pt / 0.6f);
                torso.AddForce(Vector3.up * 6f * lie, ForceMode.Impulse);
                // Once ragdollControl is above 0.75 and at least 0.4s have passed, the mood ends
                // within 0.2s. Min keeps any end that was already sooner.
                if (data.ragdollControl > 0.75f && pt > 0.4f) moodUntil = Mathf.Min(moodUntil, Time.time + 0.2f);
            }
        }

        // ------------------------------------------------------------ help up

        void HelpStep(float t)
        {
            // Help ends if the target is gone, dead, without a torso, or no longer names this unit
            // in HelpedBy. Before contact (phase 0) it also ends if the target has left its mood,
            // but after contact it carries on even then.
            OverhaulUnit p = helpTarget;
            if (p == null || !p.IsAlive || p.torso == null ||
                (!p.InMood && moodPhase == 0) || p.HelpedBy != this)
            {
                moodUntil = Time.time;
                return;
            }
            Vector3 pp = p.torso.position;
            Vector3 to = Flat(pp - Position);
            float d = to.magnitude;
            Vector3 dir = d > 0.01f ? to / d : FacingNow();
            float s = Scale;

            if (moodPhase == 0)
            {
                // The helper runs towards the target until within 0.95*s, and gives up after 3s of
                // approach.
                if (d > 0.95f * s)
                {
                    SetDrive(dir, 1f, dir, 360f, 0.15f, true, false);
                    if (t > 3f) moodUntil = Time.time;
                    return;
                }
                // Contact switches to phase 1, with a fixed 1.6s left for the help.
                moodPhase = 1;
                moodPhaseStart = Time.time;
                moodUntil = Time.time + 1.6f;
                HeroDirector.Chatter(this, SayHelp, 0.85f);
            }

            float pt = Time.time - moodPhaseStart;
            SetDrive(Vector3.zero, 0f, dir, 360f, 0.15f, true, false);
            WeaponHandler wp = data.weaponHandler;
            if (wp != null) wp.StopAttacksFor(0.3f);

            // grab their right hand (or torso) with a free hand; a tripped unit is
            // lifted, any other is shaken out of its mood
            Rigidbody tgt = p.handR != null ? p.handR : p.torso;
            // With no free hand, no grip is made, but the forces on the target below are still
            // applied.
            Rigidbody hand = FreeR() ? handR : FreeL() ? handL : null;
            if (p.mood == Mood.Trip)
            {
                if (hand != null) HoldHand(hand, tgt, tgt.position, 1.0f);
                // After 0.4s of contact the tripped unit is lifted and pulled back towards the
                // helper, since dir points from the helper to the target. Its fall timer is
                // zeroed.
                if (pt > 0.4f)
                {
                    p.torso.AddForce(Vector3.up * 14f + -dir * 3f, ForceMode.Impulse);
                    if (p.data.canFall) p.data.fallTime = 0f;
                    // Only a target still stumbling or down is moved to phase 2. There TripStep
                    // lifts it and ends the trip once control returns.
                    if (p.moodPhase < 2)
                    {
                        // skip them straight to the getting-up phase
                        p.moodPhase = 2;
                        p.moodPhaseStart = Time.time;
                    }
                }
            }
            else
            {
                if (hand != null) HoldHand(hand, p.torso, pp + Vector3.up * 0.12f * s, 0.9f);
                Vector3 sd = Vector3.Cross(Vector3.up, dir);
                // The sideways impulse reverses sign with sin(pt*20), shaking the target from side
                // to side.
                p.torso.AddForce(sd * Mathf.Sin(pt * 20f) * 9f, ForceMode.Impulse);
                if (pt > 0.9f && p.InMood)
                {
                    p.Stress = Mathf.Max(0f, p.Stress - 0.45f);
                    // After 0.9s the target loses 0.45 stress, with a floor of zero. Its mood is
                    // set to end within 0.8s for Shock and within 0.1s otherwise, and Min keeps an
                    // earlier end.
                    p.moodUntil = Mathf.Min(p.moodUntil, Time.time + (p.mood == Mood.Shock ? 0.8f : 0.1f));
                    HeroDirector.Chatter(p, SayThanks, 0.6f);
                }
            }
        }

        // ----------------------------------------------------------------- nav

        Vector3 FeetPos()
        {
            // The ground is searched from 0.2*Scale above the hip (or torso) down to 3*Scale. With
            // no hit, the feet are estimated at standHeight below that point.
            Vector3 a = hip != null ? hip.position : torso.position;
            if (Nav.Ground(a + Vector3.up * 0.2f * Scale, 3f * Scale, out Vector3 p, out _)) return p;
            return a - Vector3.up * standHeight;
        }

        /// <summary>Forget any planned route. Call this when the desired destination moves a lot.</summary>
        internal void ClearPath()
        {
            // Both the finished path and any search in progress are dropped, so the next NavDir
            // call may start a new plan.
            NavUnreachable = false;
            navPath = null;
            navSearch = null;
            navIndex = 0;
        }

        /// <summary>Throw away the current route and search again at once.</summary>
        internal void ForceReplan()
        {
            // navForce makes the next plan search even when the straight line is clear, and a
            // navNextPlan of zero lets the time gate pass on the next call.
            navForce = true;
            navNextPlan = 0f;
            navPath = null;
        }

        /// <summary>Unit direction of the planned route towards goal; fallback if
        /// the nav mesh is unavailable or offers no better idea.
        /// If the goal is less than ~1.4*Scale away no route is needed, since the
        /// fallback will handle the last metre.</summary>
        internal Vector3 NavDir(Vector3 goal, Vector3 fallback)
        {
            if (!NavUsable) return fallback;
            float now = Time.time;
            Vector3 here = Position;

            // Distance is measured on the ground plane only; height differences are handled
            // separately below.
            float distance = Flat(goal - here).magnitude;
            if (navPath != null || navSearch != null)
            {
                // A route is kept only while the goal stays within max(2.5*Scale, a quarter of the
                // distance) of the goal it was planned for. For example, at Scale 1 and 20 away
                // the limit is 5, so a 3 metre shift keeps the route and a 6 metre shift drops it,
                // with a new plan allowed within 0.2s.
                Vector3 destinationMove = Flat(goal - navGoal);
                float allowedMove = Mathf.Max(2.5f * Scale, distance * 0.25f);
                // Keep an active path only if that destination really stayed in place.
                if (destinationMove.magnitude > allowedMove)
                {
                    ClearPath();
                    navNextPlan = Mathf.Min(navNextPlan, now + 0.2f);
                }
            }

            // Within 1.4*Scale the fallback steers directly, and any route is discarded.
            if (distance < 1.4f * Scale)
            {
                ClearPath();
                return fallback;
            }

            if (navSearch != null)
            {
                // The counter resets on the first call in a new frame. It allows six search slices
                // per frame through this counter, each of 220 steps.
                if (Time.frameCount != navSearchFrame)
                {
                    navSearchFrame = Time.frameCount;
                    navSearchesThisFrame = 0;
                }
                if (navSearchesThisFrame < 6)
                {
                    navSearchesThisFrame++;
                    // Once the search reports it is done, its path is kept even if the goal was
                    // not reached, so the unit gets as close as the search got.
                    if (Nav.Step(navSearch, 220))
                    {
                        List<Vector3> full = navSearch.path;
                        bool found = navSearch.reached;
                        navSearch = null;
                        NavUnreachable = !found;
                        // A usable path needs at least two points. Index 1 skips the first point,
                        // which is the start at the feet.
                        if (full != null && full.Count >= 2)
                        {
                            navPath = full;
                            navIndex = 1;
                            navProgressAt = now;
                            navProgressPos = here;
                            Diag.Paths++;
                            if (Dbg) Thought($"Planned a route around obstacles: {full.Count} points" + (found ? "" : " (gets as close as it can)"));
                        }
                        // a failed search waits a little longer before the next try
                        navNextPlan = now + (found ? 3f : 4.5f);
                    }
                }
                // else: this frame's search budget is spent; continue next frame
            }
            else if (navPath == null && now >= navNextPlan)
            {
                // The jittered 1 to 1.6s gate spaces out planning attempts.
                navNextPlan = now + Random.Range(1f, 1.6f);
                Vector3 fp = FeetPos();
                // A search starts only when one is forced, the flat line to the goal is blocked,
                // or the goal is more than 1.6*Scale higher or lower. Otherwise the fallback
                // steers straight.
                if (navForce || !Nav.LineClear(fp, new Vector3(goal.x, fp.y, goal.z)) ||
                    Mathf.Abs(goal.y - here.y) > 1.6f * Scale)
                {
                    navForce = false;
                    Vector3 g = goal;
                    // The search target is snapped to ground found from 0.5 above the goal down to
                    // 4, while navGoal keeps the raw goal for the drift check above.
                    if (Nav.Ground(goal + Vector3.up * 0.5f, 4f, out Vector3 gNav, out _)) g = gNav;
                    navGoal = goal;
                    NavUnreachable = false;
                    navSearch = Nav.Begin(fp, g);
                }
            }
            if (navPath == null) return fallback;

            float near = 0.55f * Scale;
            // Waypoints are skipped while they are within 0.55*Scale (0.6*Scale for the last one)
            // or already passed. A waypoint counts as passed when the unit's projection on the
            // segment is beyond its end. For example, on a segment from (0,0) to (4,0) at position
            // (5,1), the projection is 20 / 16 = 1.25, so the waypoint is passed.
            while (navIndex < navPath.Count)
            {
                Vector3 dd = Flat(navPath[navIndex] - here);
                bool isLast = navIndex == navPath.Count - 1;
                bool past = false;
                if (navIndex > 0 && !isLast)
                {
                    Vector3 seg = Flat(navPath[navIndex] - navPath[navIndex - 1]);
                    float sl = seg.sqrMagnitude;
                    if (sl > 0.0001f &&
                        Vector3.Dot(Flat(here - navPath[navIndex - 1]), seg) / sl > 1f) past = true;
                }
                if (dd.magnitude > (isLast ? 0.6f * Scale : near) && !past) break;
                navIndex++;
                navProgressAt = now;
                navProgressPos = here;
            }
            // Running past the last waypoint means the route is done, and the fallback takes over.
            if (navIndex >= navPath.Count)
            {
                ClearPath();
                return fallback;
            }
            // Every 2.5s without reaching a waypoint, the unit must have moved at least 0.6*Scale;
            // if not, it plans again from scratch.
            if (now - navProgressAt > 2.5f)
            {
                Vector3 moved = Flat(here - navProgressPos);
                if (moved.magnitude < 0.6f * Scale)
                {
                    if (Dbg) Thought("No progress along my route for 2.5s: re-planning");
                    ForceReplan();
                    return fallback;
                }
                navProgressAt = now;
                navProgressPos = here;
            }

            // At index 0 there is no previous waypoint, so the position where progress was last
            // recorded stands in as the start of the segment.
            Vector3 from = navIndex > 0 ? navPath[navIndex - 1] : navProgressPos;
            Vector3 to = navPath[navIndex];
            Vector3 seg2 = Flat(to - from);
            float slen = seg2.magnitude;
            Vector3 aim = to;
            if (slen > 0.05f)
            {
                Vector3 sdir = seg2 / slen;
                float along = Mathf.Clamp(Vector3.Dot(Flat(here - from), sdir), 0f, slen);
                Vector3 closest = from + sdir * along;
                float off = Flat(here - closest).magnitude;
                // off a long straight, aiming at the line instead of just at the
                // waypoint converges the body onto it; the lead shrinks the further
                // the body has strayed from the line
                float lead = Mathf.Lerp(1.1f, 0.35f, Mathf.Clamp01(off / (0.8f * Scale))) * Scale;
                float want = along + lead;
                if (want <= slen)
                {
                    aim = from + sdir * want;
                }
                else if (navIndex + 1 < navPath.Count &&
                         Mathf.Abs(navPath[navIndex + 1].y - to.y) < 0.6f)
                {
                    Vector3 bdir = Flat(navPath[navIndex + 1] - to);
                    float blen = bdir.magnitude;
                    aim = blen > 0.05f
                        ? to + bdir / blen * Mathf.Min(want - slen, blen) * 0.6f
                        : to;
                }
            }
            Vector3 d = Flat(aim - here);
            // If the aim point is on top of the unit the waypoint itself is used, and if that too
            // coincides, the fallback is returned.
            if (d.sqrMagnitude < 0.0001f)
            {
                d = Flat(to - here);
                if (d.sqrMagnitude < 0.0001f) return fallback;
            }
            return d.normalized;
        }

        // ----------------------------------------------------------------- death drama

        void ResetDrama()
        {
            // Every piece of death-drama state returns to its idle value.
            dThrow = Throw.None;
            dStiff = false;
            airUntil = 0f;
            airborne = false;
            prevValid = false;
            slamCount = 0;
            slamArmedUntil = 0f;
            dReachHand = null;
            settledAt = 0f;
            twitchesLeft = 0;
            breathDone = false;
        }

        /// <summary>Arms the post-mortem effects and picks a death throw for the body.
        /// recent = a killing blow was just taken; wallDeath skips the throw.</summary>
        void DramaDeath(bool recent, bool headshot, bool blast, bool violent, bool fromAct, bool wallDeath)
        {
            // A DramaK of zero or below, or a missing torso, disables all death effects.
            if (DramaK <= 0f || torso == null) return;

            // arm ground slams for the next five seconds and roll the after-death twitches
            slamArmedUntil = Time.time + 5f;
            slamCount = 0;
            prevValid = false;
            settledAt = 0f;

            // With post-mortem effects on, about 40% of deaths leave breathDone false. About 55%
            // get 1 to 3 twitches, since the integer Range excludes 4.
            breathDone = !Cfg.PostMortem.Value || Random.value > 0.6f;
            twitchesLeft = Cfg.PostMortem.Value && Random.value < 0.55f ? Random.Range(1, 4) : 0;
            if (wallDeath || !Cfg.DeathThrows.Value) return;

            Vector3 facing = FacingNow();
            bool upright = Vector3.Angle(BodyUp(), Vector3.up) < 50f;

            // Without a fresh killing blow, the only throw is a last gasp, on a 55% roll for an
            // upright unit killed by an act.
            if (!recent)
            {
                if (fromAct && upright && Random.value < 0.55f) StartThrow(Throw.LastGasp, deathDir, facing, 0.9f);
                return;
            }
            if (Random.value > Cfg.DeathThrowChance.Value) return;

            Vector3 tdir = Flat(lastHitDir);
            // With no usable hit direction, the throw goes backwards from the facing.
            tdir = tdir.sqrMagnitude > 0.0001f ? tdir.normalized : -facing;

            // heavy or explosive kills: launch the body and freeze the frame
            if (blast || (violent && (lastHitKind == HitKind.Heavy || lastHitKind == HitKind.Explosion) || lastHitKind == HitKind.Heavy))
            {
                StartThrow(Throw.Launch, tdir, facing, 0.5f);
                Cinematics.DramaticDeath(Position, 1.3f);
                Cinematics.HitStop(Position, 1f, false);
                return;
            }

            // The remaining throws need a body within 50 degrees of upright.
            if (!upright) return;

            // running at the moment of death: the body tumbles on in its direction of travel
            Vector3 v = Flat(torso.velocity);
            // Above 3.2*Scale flat speed, 75% of non-headshot deaths tumble on in the direction of
            // travel.
            if (v.magnitude > 3.2f * Scale && Random.value < 0.75f && !headshot)
            {
                dSpin = spinSign;
                StartThrow(Throw.Tumble, v.normalized, facing, 0.7f);
                Cinematics.DramaticDeath(Position, 0.9f);
                return;
            }

            // whether the shot came from behind, and which way the hit twists the body
            float fromBehind = Vector3.Dot(tdir, facing);
            Vector3 cm = lastHitRig != null ? lastHitRig.worldCenterOfMass : torso.worldCenterOfMass;
            // The vertical part of the cross product between the lever arm and the hit direction
            // gives the sign of the yaw twist. When lastHitRig is missing the lever arm is zero,
            // so dSpin falls back to spinSign.
            float spin = Vector3.Cross(cm - torso.worldCenterOfMass, tdir).y;

            Throw pick;
            float roll = Random.value;
            // Headshots crumple 60% of the time, blow back 25% and spin out 15%.
            if (headshot) pick = roll < 0.6f ? Throw.Crumple : roll < 0.85f ? Throw.Blowback : Throw.SpinOut;
            else if (fromBehind > 0.55f && roll < 0.6f) pick = Throw.Topple;
            else switch (lastHitKind)
            {
                case HitKind.HeavyMelee: pick = roll < 0.55f ? Throw.Blowback : roll < 0.85f ? Throw.Twist : Throw.SpinOut; break;
                case HitKind.Bullet:
                case HitKind.Explosion:
                    // A hit off the centre of mass by more than 0.04*Scale spins out on rolls
                    // below 0.45. Otherwise, rolls below 0.7 blow back, below 0.88 crumple, and
                    // the rest spin out.
                    pick = Mathf.Abs(spin) > 0.04f * Scale && roll < 0.45f ? Throw.SpinOut : roll < 0.7f ? Throw.Blowback : roll < 0.88f ? Throw.Crumple : Throw.SpinOut;
                    break;
                default:
                    pick = roll < 0.4f ? Throw.Twist : roll < 0.62f ? Throw.Blowback : roll < 0.82f ? Throw.SpinOut : Throw.Crumple;
                    break;
            }
            dSpin = Mathf.Abs(spin) > 0.0001f ? (spin > 0f ? 1f : -1f) : spinSign;
            // Each throw has its own strength, from 0.45 for Blowback up to 0.8 for Topple.
            StartThrow(pick, tdir, facing,
                pick == Throw.Blowback ? 0.45f : pick == Throw.SpinOut ? 0.75f : pick == Throw.Crumple ? 0.55f :
                pick == Throw.Topple ? 0.8f : pick == Throw.Twist ? 0.7f : 0.5f);
            Cinematics.DramaticDeath(Position, pick == Throw.Blowback || pick == Throw.SpinOut ? 1f : 0.7f);
            // Only Blowback and Crumple freeze the frame, for 0.8 and 0.5 respectively.
            if (pick == Throw.Blowback || pick == Throw.Crumple)
            {
                Cinematics.HitStop(Position, pick == Throw.Blowback ? 0.8f : 0.5f, false);
            }
        }
    }
}

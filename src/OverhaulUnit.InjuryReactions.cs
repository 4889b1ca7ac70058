/*
 * Turns hits into bleeding and into timed body reactions for a ragdoll unit, and drives a short
 * climb over low obstacles. Two independent slots hold the reactions: an upper-body state (nmU,
 * with its start, end and direction) and a lower-body state (nmL). EuphoriaHit, ElementTouch and
 * BlastCover fill these slots through StartUpper and StartLower. EuphoriaFixed then advances each
 * slot every tick through UpperStep or LowerStep until its end time, and calls FinishUpper or
 * FinishLower for any follow-up such as a knockdown or a roll. ResetV4 empties both slots.
 * TryClimb picks a lip and commits to it, and ClimbStep moves the body over it.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Adds to woundBleed a rate set by hit kind and damage fraction. For example, a Bullet
        /// with frac 0.5 gives 0.004 + 0.015 = 0.019, or 0.0266 on the head, before the config and
        /// resist multipliers.
        /// </summary>
        void NoteBleed(HitKind kind, float frac, bool sharp, Rigidbody rig)
        {
            // Hits of 1% of health or less never start bleeding, and neither do hits on dead units
            // or with the option off.
            if (!Cfg.BleedOut.Value || data == null || data.Dead || frac <= 0.01f) return;
            float rate;
            switch (kind)
            {
                case HitKind.Bullet:                  rate = 0.004f + frac * 0.030f; break;
                case HitKind.Pierce:                  rate = 0.003f + frac * 0.025f; break;
                case HitKind.Melee: case HitKind.HeavyMelee:
                    // Sharp melee cuts bleed almost like piercing, while blunt blows barely bleed.
                    // With frac 0.2, sharp gives 0.0074 and blunt gives 0.0008.
                    rate = sharp ? 0.003f + frac * 0.022f : frac * 0.004f; break;
                case HitKind.Heavy: case HitKind.Explosion:
                    rate = frac * 0.012f; break;
                default:                              rate = frac * 0.003f; break;
            }
            if (rig != null && rig == head) rate *= 1.4f; // exposed neck pumps harder
            // A negative BleedRate setting is clamped to zero, and a zero result then exits on the
            // next line.
            rate *= Mathf.Max(0f, Cfg.BleedRate.Value) * ResistMul(0.5f);
            if (rate <= 0f) return;
            // Wounds stack, but the total rate is capped at 0.05.
            woundBleed = Mathf.Min(0.05f, woundBleed + rate);
            // Min keeps any tick that is already due sooner, so a new wound can only bring the
            // next bleed tick forward.
            nextBleedTick = Mathf.Min(nextBleedTick, Time.time + 0.5f); // a fresh wound bleeds promptly
        }

        // ======================= NM behaviours =======================

        internal void ElementTouch(int element)
        {
            // Element touches are rate-limited to one every 1.5 seconds. Element codes other than
            // 1 and 2 set the cooldown but do nothing else.
            if (!NmOn || IsBeast || !IsAlive || torso == null || Time.time < nextElementTouch) return;
            nextElementTouch = Time.time + 1.5f;
            Vector3 fwd = FacingNow();
            switch (element)
            {
                case 1: // fire
                    // Burning starts with a random offset between -90 and 90 applied to the facing
                    // through Turn, so burning units do not all flail the same way.
                    StartUpper(NmUpper.Burning, UnityEngine.Random.Range(3f, 6f), Turn(fwd, UnityEngine.Random.Range(-90f, 90f)));
                    NmSay(SayBurning, 0.8f);
                    break;
                case 2: // electricity
                    StartUpper(NmUpper.Spasm, ShockSeconds(0.8f, 1.6f), fwd);
                    NmSay(SayZapped, 0.4f);
                    break;
            }
        }

        internal void NoteHeadshot() => headshotAt = Time.time;

        /// <summary>
        /// Ends both slots first, so held hands and any ledge hold are released before the flags
        /// are cleared. headshotAt goes well into the past.
        /// </summary>
        void ResetV4()
        {
            EndUpper(); EndLower();
            lastStand = false; lastStandUntil = 0f; headshotAt = -10f; pendingWindmill = false;
            kneelDeathUntil = 0f; pedalUntil = 0f; tumbleBudget = 0f; ledgeTried = false;
            woundBleed = 0f;
            ResetCombatV4(); ResetEyes(); ResetDuel();
        }

        /// <summary>
        /// Horizontal perpendicular to fwd. With fwd along +Z this gives +X, so adding it moves
        /// toward the right side and subtracting it moves toward the left.
        /// </summary>
        Vector3 Side(Vector3 fwd) => Vector3.Cross(Vector3.up, fwd);

        /// <summary>
        /// Trapezoid weight that ramps up over fadeIn and down over the last fadeOut. With total 1,
        /// fadeIn 0.12 and fadeOut 0.25, t=0.06 gives 0.5, t=0.5 gives 1 and t=0.9 gives 0.4.
        /// </summary>
        static float Envelope(float t, float total, float fadeIn, float fadeOut)
        {
            if (total <= 0f) return 0f;
            float a = fadeIn > 0f ? Mathf.Clamp01(t / fadeIn) : 1f;
            float b = fadeOut > 0f ? Mathf.Clamp01((total - t) / fadeOut) : 1f;
            return Mathf.Min(a, b);
        }

        // Upper/lower begin. An upper of equal or higher rank interrupts the running one.
        void StartUpper(NmUpper b, float seconds, Vector3 dir)
        {
            if (BeastStands) return;
            if (b == NmUpper.None) return;
            // Rank only protects a state that is still running. An expired state can be replaced
            // by anything, and equal rank replaces.
            if (nmU != NmUpper.None && Time.time < nmUUntil && UpperRank(b) < UpperRank(nmU)) return;
            // Old hand holds are dropped so the new state's grabs do not fight the previous ones.
            ReleaseHolds();
            if (b == NmUpper.HeadGrab || b == NmUpper.NeckGrab || b == NmUpper.Tension || b == NmUpper.Shock)
                flailUntil = Mathf.Min(flailUntil, Time.time + 0.2f); // hands are otherwise flailing
            // nmUNext at zero lets periodic effects such as the neck gurgle fire on the first
            // step.
            nmU = b; nmUStart = Time.time; nmUUntil = Time.time + seconds; nmUDir = dir; nmUNext = 0f;
        }

        /// <summary>
        /// DuckCover and any unlisted state fall to rank 1, so a running Shock, grab or Spasm
        /// ignores a blast cover.
        /// </summary>
        static int UpperRank(NmUpper b)
        {
            switch (b)
            {
                case NmUpper.Spasm: return 6;
                case NmUpper.Burning: return 5;
                case NmUpper.Shock: return 4;
                case NmUpper.NeckGrab: case NmUpper.HeadGrab: return 3;
                case NmUpper.SpineArch: case NmUpper.Tension: return 2;
                default: return 1;
            }
        }

        void EndUpper()
        {
            if (nmU != NmUpper.None) ReleaseHolds();
            nmU = NmUpper.None;
        }

        void StartLower(NmLower b, float seconds, Vector3 dir)
        {
            // While BeastStands is true, only Airborne can start.
            if (BeastStands && b != NmLower.Airborne) return;
            if (b == NmLower.None || nmL == NmLower.LedgeHang) return; // no interrupting the perch
            // Airborne can only be replaced by LedgeHang or Roll.
            if (nmL == NmLower.Airborne && b != NmLower.LedgeHang && b != NmLower.Roll) return;
            // nmLSeed is a fresh random value from 0 to 100 for each start.
            nmL = b; nmLStart = Time.time; nmLUntil = Time.time + seconds; nmLDir = dir; nmLSeed = UnityEngine.Random.value * 100f;
        }

        void EndLower()
        {
            if (nmL == NmLower.LedgeHang) ReleaseLedge();
            nmL = NmLower.None;
        }

        void NmSay(string[] lines, float chance)
        {
            // The 2.5-second cooldown is consumed even when Chatter's chance does not produce a
            // line.
            if (Time.time < nextNmLine) return;
            nextNmLine = Time.time + 2.5f;
            HeroDirector.Chatter(this, lines, chance);
        }

        // HIT: classify from geometry + HitKind, then start at most one labelled state
        // (these finish on their own). Fire/shock route here too.
        void EuphoriaHit(HitKind kind, float frac, float power, float prox, Vector3 dir, Vector3 point,
                         Rigidbody rig, bool sharp, HitSource src = HitSource.Unknown)
        {
            if (!NmOn || IsBeast || data.Dead || Mortal) return;      // mortal untouched
            if (torso == null || (unit != null && unit.IsRider)) return;
            // Artillery ignores small hits below 20% unless they are Heavy or Explosion.
            if (IsArtillery && frac < 0.2f && kind != HitKind.Heavy && kind != HitKind.Explosion) return;
            // Flattened chest direction, with the facing used when the chest is nearly vertical.
            Vector3 up = Flat(Chest); up = up.sqrMagnitude > 0.01f ? up.normalized : FacingNow();
            // With no horizontal hit direction, the push is taken as straight back against the
            // chest.
            Vector3 push = Flat(dir); push = push.sqrMagnitude > 0.0001f ? push.normalized : -up;

            // A direct child of the head's transform also counts as the head.
            bool isHeadPart = head != null && (rig == head || rig.transform.parent == head.transform);
            // Projection of the hit point onto hip->head: 0 at the hip, 1 at the head
            bool isNeck = false; float segT = 0.5f;
            if (head != null && hip != null)
            {
                Vector3 seg = head.position - hip.position;
                float l2 = Mathf.Max(0.05f, seg.magnitude);
                // Normalised projection onto the hip-to-head line. With the hip at height 0 and
                // the head at height 1, a hit at height 0.75 gives 0.75.
                segT = Vector3.Dot(point - hip.position, seg / l2) / l2;
                Vector3 neckPt = Vector3.Lerp(torso.position, head.position, 0.62f);
                // The neck needs three things: a torso or head rigidbody, a hit within 0.12 ×
                // Scale of the point 62% of the way from torso to head, and segT between 0.68 and
                // 0.9.
                isNeck = (rig == torso || isHeadPart) && Vector3.Distance(point, neckPt) < 0.12f * Scale && segT > 0.68f && segT < 0.9f;
            }
            bool isChest = rig == torso || rig == hip;
            bool chestLower = isChest && !isNeck && segT < 0.42f;
            bool chestUpper = isChest && !isNeck && segT >= 0.42f;
            // The push runs along the chest direction, meaning the blow arrived from behind.
            bool fromBehind = Vector3.Dot(push, up) > 0.4f;
            bool blunt = !sharp && (kind == HitKind.Melee || kind == HitKind.HeavyMelee || kind == HitKind.Unknown);
            bool whip = kind == HitKind.Bullet || kind == HitKind.Pierce;

            // Fire (1) and shock (2) take priority and return before any location reaction.
            int element = HitContext.Has ? HitContext.Element : 0;
            if (element == 1 && Cfg.ElementReactions.Value)
            {
                StartUpper(NmUpper.Burning, UnityEngine.Random.Range(3f, 6f), push);
                NmSay(SayBurning, 0.9f);
                return;
            }
            if (element == 2 && Cfg.ElementReactions.Value)
            {
                StartUpper(NmUpper.Spasm, ShockSeconds(0.8f, 1.8f), push);
                NmSay(SayZapped, 0.5f);
                return;
            }

            // Location reactions form a priority chain: head, then neck, back, upper-chest bullet,
            // lower chest and finally balance. Only the first match runs.
            if (isHeadPart && Cfg.InjuryGrabs.Value)
            {
                // Head hit: brief grab, maybe Woozy
                if (UnityEngine.Random.value < 0.75f) { StartUpper(NmUpper.HeadGrab, UnityEngine.Random.Range(0.9f, 1.8f), push); NmSay(SayHeadHit, 0.3f); }
                float daze = DazeMul(src);
                // The daze factor grows with damage. For example, frac 0.05 gives clamp(0.35 +
                // 0.3) = 0.65, multiplied by the hit's distance factor.
                if (Cfg5.On) daze *= Mathf.Clamp01(0.35f + frac * 6f) * HitDazeDistance(kind);
                if (Cfg.Woozy.Value)
                {
                    // Blunt head hits daze twice as often. With daze 0.5 and a blunt hit, the
                    // chance is 35% and the 2.5 to 5 second duration is scaled by 0.75.
                    if (blunt ? UnityEngine.Random.value < 0.7f * daze : UnityEngine.Random.value < 0.35f * daze)
                        StartLower(NmLower.Woozy, UnityEngine.Random.Range(2.5f, 5f) * (blunt ? 1f : 0.7f) * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(daze)), push);
                }
            }
            else if (isNeck && Cfg.InjuryGrabs.Value && frac > 0.04f)
            {
                StartUpper(NmUpper.NeckGrab, UnityEngine.Random.Range(2f, 3.5f), push);
                NmSay(SayChoke, 0.45f);
            }
            else if (fromBehind && (isChest) && Cfg.ShockAndTension.Value && frac > 0.06f && UnityEngine.Random.value < 0.75f)
            { StartUpper(NmUpper.SpineArch, UnityEngine.Random.Range(0.5f, 0.9f), push); }                       // back hit: arched spine
            else if (chestUpper && whip && Cfg.ShockAndTension.Value && frac > 0.08f && UnityEngine.Random.value < 0.6f)
            {
                // A quick jolt limited to the upper chest and to bullet or pierce hits. Its
                // follow-up happens in FinishUpper.
                StartUpper(NmUpper.Shock, UnityEngine.Random.Range(0.25f, 0.5f), push);
                muscleHoldEnd = 0f; muscleRecoverEnd = 0f; // NM muscle control must not be clobbered by a running hold
            }
            else if (chestLower && Cfg.ShockAndTension.Value && frac > 0.05f && UnityEngine.Random.value < 0.7f)
            {
                // A gut hit folds the body over the belly for 1.2 to 2.4 seconds.
                StartUpper(NmUpper.Tension, UnityEngine.Random.Range(1.2f, 2.4f), push);
                NmSay(SayGut, 0.25f);
            }
            else if (Cfg.BalanceSteps.Value)
            {
                if (blunt && frac < 0.08f && kind != HitKind.Heavy) // a light blunt shove: one balance-stepping recovery attempt
                {
                    StartLower(NmLower.Shoved, UnityEngine.Random.Range(0.6f, 1.1f), push);
                    staggerTimer = 0f; // NM stagger stays owned by the recovery
                }
                else if (frac > 0.12f && staggerTimer > 0f && UnityEngine.Random.value < 0.4f)
                { pendingWindmill = true; } // repeat staggering may windmill instead
            }
        }

        // Blast: duck and cover facing away from the blast, hands over the head; a strong blast may leave the unit woozy.
        // Artillery only reacts to a close blast.
        internal void BlastCover(Vector3 pos, float k, float radius = -1f)
        {
            if (!NmOn || !Cfg.ExplosionCover.Value || IsBeast || !IsAlive || torso == null) return;
            // Artillery only covers from blasts stronger than 0.75.
            if (IsArtillery && k <= 0.75f) return;
            if (mood == Mood.Shock) return;
            // Direction away from the blast. When the unit stands at the blast point it falls back
            // to backwards.
            Vector3 b = Flat(Position - pos); b = b.sqrMagnitude > 0.01f ? b.normalized : -FacingNow();
            // Stronger blasts keep the unit down longer: k=0 gives 0.6 seconds and k=1 gives 1.4
            // seconds.
            StartUpper(NmUpper.DuckCover, Mathf.Lerp(0.6f, 1.4f, k), b);
            // Woozy needs k above 0.55. The chance is at most 0.4 × k before the source and
            // distance factors, for example 40% at k=1 when both factors are 1.
            if (k > 0.55f && Cfg.Woozy.Value && UnityEngine.Random.value < 0.4f * k * DazeMul(SourceOfBlast()) * BlastDazeDistance(pos, radius)) StartLower(NmLower.Woozy, UnityEngine.Random.Range(1.5f, 3.5f), b);
        }

        // ---- Per-frame brain ----
        void EuphoriaFixed(float dt)
        {
            if (!NmOn || IsBeast || IsSpecialUnit || torso == null) return;
            float now = Time.time;
            // Air is probed at most every 0.08 seconds rather than every tick.
            if (now >= nextAirProbe) { nextAirProbe = now + 0.08f; ProbeAir(); }

            // Windmill after a repeated stagger, once the stagger has run out
            if (pendingWindmill && staggerTimer <= 0f)
            {
                pendingWindmill = false;
                // The windmill is dropped rather than delayed if control is low or the feet are
                // off the ground.
                if (data.ragdollControl > 0.15f && FeetOnGround()) StartLower(NmLower.Windmill, UnityEngine.Random.Range(0.5f, 0.9f), staggerDir);
            }
            // While staggering, try to topple over an edge
            if (Cfg.LedgeGrabs.Value && staggerTimer > 0f && nmL == NmLower.None && now >= nmUNext) TryTopple();

            // Each step receives the elapsed time and the full duration, which is what Envelope
            // needs.
            if (nmU != NmUpper.None)
            {
                if (now >= nmUUntil) FinishUpper();
                else UpperStep(now - nmUStart, nmUUntil - nmUStart);
            }
            if (nmL != NmLower.None)
            {
                // Airborne never ends on time. It lasts until StartLower replaces it.
                if (now >= nmLUntil && nmL != NmLower.Airborne) FinishLower();
                else LowerStep(now - nmLStart, nmLUntil - nmLStart, dt);
            }
        }

        void FinishUpper()
        {
            // The finished state is read before EndUpper clears nmU.
            NmUpper b = nmU; EndUpper();
            switch (b)
            {
                case NmUpper.Shock:
                    HoldMuscles(0.15f, 0.25f, 1.1f); // the jerk runs into stiffening through the hold's fade-out
                    // 35% of shocks end in a fall scheduled 0.1 to 0.3 seconds later, but only
                    // when the unit is currently allowed to fall.
                    if (data.canFall && data.cantFallForSeconds <= 0f && UnityEngine.Random.value < 0.35f) pendingFallAt = Time.time + UnityEngine.Random.Range(0.1f, 0.3f);
                    break;
                case NmUpper.Spasm:
                    HoldMuscles(0.2f, 0.3f, 1.2f);
                    if (data.canFall && data.cantFallForSeconds <= 0f && UnityEngine.Random.value < 0.5f) KnockDown(UnityEngine.Random.Range(0.6f, 1.2f)); // spasm may end in a fall
                    break;
                case NmUpper.Burning: // burning may end in a stop-drop-and-roll
                    // The roll is skipped when burn phases are on. The chance drops from 40% to
                    // 15% when BurnViolence is above 1.2.
                    if (!BurnPhasesOn && Cfg.Rolling.Value && UnityEngine.Random.value < ((Cfg52.BurnViolence != null && Cfg52.BurnViolence.Value > 1.2f) ? 0.15f : 0.4f) && data.canFall) { KnockDown(1.2f); StartLower(NmLower.Roll, 1.2f, FacingNow()); }
                    break;
            }
        }

        void FinishLower()
        {
            NmLower b = nmL; EndLower();
            // A quarter of woozy spells end in a knockdown lasting 0.6 to 1.2 seconds.
            if (b == NmLower.Woozy && data.canFall && data.cantFallForSeconds <= 0f && UnityEngine.Random.value < 0.25f)
                KnockDown(UnityEngine.Random.Range(0.6f, 1.2f)); // wobbling feet can still go
        }

        void UpperStep(float t, float total)
        {
            float s = Scale;
            Vector3 fwd = FacingNow();
            Vector3 side = Side(fwd);
            // Fades in over 0.12 seconds and out over the last 0.25 seconds, so each pose blends
            // in and out instead of snapping.
            float infl = Envelope(t, total, 0.12f, 0.25f);
            switch (nmU)
            {
                case NmUpper.HeadGrab:
                    {
                        if (head == null) break;
                        // Targets sit 0.085 × Scale to each side of the head, slightly forward and
                        // up, so the hands cup the head.
                        GrabAt(handL, FreeL(), head, head.position - side * 0.085f * s + fwd * 0.04f * s + Vector3.up * 0.02f * s, infl);
                        GrabAt(handR, FreeR(), head, head.position + side * 0.085f * s + fwd * 0.04f * s + Vector3.up * 0.02f * s, infl);
                        // Presses the head down and back, with a sideways sway from sin(5t).
                        head.AddForce((Vector3.down * 4.5f - fwd * 1.5f + Vector3.Cross(fwd, Vector3.up) * Mathf.Sin(t * 5f) * 2f) * infl, ForceMode.Acceleration);
                        break;
                    }
                case NmUpper.NeckGrab:
                    {
                        if (head == null) break;
                        // Throat point: 36% of the way from head to torso, pushed forward.
                        Vector3 p = Vector3.Lerp(head.position, torso.position, 0.36f) + fwd * 0.07f * s;
                        GrabAt(handL, FreeL(), head, p - side * 0.03f * s, infl);
                        GrabAt(handR, FreeR(), head, p + side * 0.03f * s + Vector3.down * 0.03f * s, infl);
                        head.AddForce((fwd * 3f * Mathf.Sin(t * 9f) + Vector3.down * 2f) * infl, ForceMode.Acceleration);
                        // Every 0.5 to 0.9 seconds this may gurgle and, if blood is enabled and
                        // the unit is not drowning, squirt blood from the throat.
                        if (Time.time >= nmUNext)
                        {
                            nmUNext = Time.time + UnityEngine.Random.Range(0.5f, 0.9f);
                            MaybeGurgle(0.6f);
                            if (Cfg.BloodEnabled.Value && BloodFXFor != null && !v5Drowning)
                                BloodFXFor.Squirt(head.position + fwd * 0.1f * s - Vector3.up * 0.04f * s, (fwd + Vector3.down * 0.4f).normalized, head.velocity, 0.35f);
                        }
                        WeaponHandler wh = data.weaponHandler;
                        if (wh != null) wh.StopAttacksFor(0.25f); // no attacking while held
                        break;
                    }
                case NmUpper.Tension:
                    {
                        // Falls back to the torso when there is no hip rigidbody.
                        Rigidbody core = hip != null ? hip : torso;
                        Vector3 grip = core.position + fwd * 0.13f * s + Vector3.up * 0.08f * s;
                        GrabAt(handL, FreeL(), core, grip - side * 0.06f * s, infl);
                        GrabAt(handR, FreeR(), core, grip + side * 0.06f * s, infl);
                        // Torso forward and down, hip back and head down together curl the body
                        // around the gut.
                        torso.AddForce((fwd * 5f + Vector3.down * 3f) * infl, ForceMode.Acceleration);
                        if (hip != null) hip.AddForce(-fwd * 3.5f * infl, ForceMode.Acceleration);
                        if (head != null) head.AddForce((fwd * 3f + Vector3.down * 3f) * infl, ForceMode.Acceleration);
                        // Attacks are blocked only during the first 60% of the tension.
                        if (t < total * 0.6f) { var wh = data.weaponHandler; if (wh != null) wh.StopAttacksFor(0.2f); }
                        break;
                    }
                case NmUpper.Shock:
                    {
                        // Frozen reaction: hold the drive to zero every frame so the aggro brain can't march the
                        // feet through it, damp the torso, and pull the hands out to the sides.
                        SetDrive(Vector3.zero, 0f, fwd, 0f, 0.1f, true, false);
                        // The damping compounds each step: angular velocity ×0.8, horizontal
                        // velocity ×0.85 and vertical velocity kept, so falling is not slowed.
                        torso.angularVelocity *= 0.8f;
                        Vector3 tv = torso.velocity; torso.velocity = new Vector3(tv.x * 0.85f, tv.y, tv.z * 0.85f);
                        Vector3 c = torso.position;
                        // Unlike the other states, the pull strength here is not faded by infl.
                        if (FreeL()) Pull(handL, c - side * 0.38f * s - Vector3.up * 0.22f * s + fwd * 0.12f * s, 45f);
                        if (FreeR()) Pull(handR, c + side * 0.38f * s - Vector3.up * 0.22f * s + fwd * 0.12f * s, 45f);
                        if (head != null) head.AddForce((-fwd * 2f + Vector3.up * 2f) * infl, ForceMode.Acceleration);	
                        break;
                    }
                case NmUpper.SpineArch:
                    {
                        // Uses the hit direction, or the facing if none was stored.
                        Vector3 away = nmUDir.sqrMagnitude > 0.01f ? nmUDir : fwd;
                        torso.AddForce((away * 7f + Vector3.up * 2f) * infl, ForceMode.Acceleration);
                        if (head != null) head.AddForce((-away * 6f + Vector3.up * 3f) * infl, ForceMode.Acceleration);
                        if (hip != null) hip.AddForce(-away * 3f * infl, ForceMode.Acceleration);
                        Vector3 arms = torso.position - away * 0.35f * s + Vector3.up * 0.25f * s;
                        if (FreeL()) Pull(handL, arms - side * 0.3f * s, 45f * infl);
                        if (FreeR()) Pull(handR, arms + side * 0.3f * s, 45f * infl);
                        Twitch(torso, t * 18f + noiseSeed, 3f * infl); // chatter of the arched spine
                        break;
                    }
                case NmUpper.DuckCover:
                    {
                        if (head == null) break;
                        Vector3 away = nmUDir.sqrMagnitude > 0.01f ? nmUDir : fwd;
                        // Drives the feet away from the blast point stored in nmUDir.
                        SetDrive(away, 0.5f * infl, away, 400f, 0.1f, true, false); // pull straight away from the blast
                        GrabAt(handL, FreeL(), head, head.position - side * 0.07f * s + Vector3.up * 0.07f * s + away * 0.02f * s, infl);
                        GrabAt(handR, FreeR(), head, head.position + side * 0.07f * s + Vector3.up * 0.07f * s + away * 0.02f * s, infl);
                        head.AddForce(Vector3.down * 5f * infl, ForceMode.Acceleration);
                        torso.AddForce((Vector3.down * 4f + away * 2f) * infl, ForceMode.Acceleration);
                        // Applied only in the first 0.1 seconds. The hold lasts total minus 0.3
                        // seconds, but at least 0.2 seconds.
                        if (t < 0.1f) HoldMuscles(0.45f, Mathf.Max(0.2f, total - 0.3f), 0.4f);
                        break;
                    }
                case NmUpper.Burning:
                    BurnFlailStep(t, total, infl);
                    break;
                case NmUpper.Spasm:
                    {
                        // Convulsions when enabled; otherwise random torque on every limb, lost control and no attacking.
                        if (Cfg5.On && Cfg5.Convulsions.Value) { ConvulseStep(t, total, infl); break; }
                        // Random torque of up to 30 per limb, scaled by the envelope.
                        float amp = 30f * infl;
                        // Rigidbodies are cached lazily on first use.
                        if (rigs == null) CacheRigs();
                        for (int i = 0; i < rigs.Length; i++)
                        {
                            Rigidbody r = rigs[i];
                            // Kinematic and severed parts are left alone.
                            if (r != null && !r.isKinematic && !severed.Contains(r)) r.AddTorque(UnityEngine.Random.onUnitSphere * amp, ForceMode.Acceleration);
                        }
                        // On about half the steps, control is capped at 0.25, which makes the loss
                        // of control intermittent.
                        data.ragdollControl = UnityEngine.Random.value < 0.5f ? Mathf.Min(data.ragdollControl, 0.25f) : data.ragdollControl;
                        SetDrive(UnityEngine.Random.insideUnitSphere, 0.35f, FacingNow(), 0f, 0.06f, true, false);
                        WeaponHandler wh = data.weaponHandler;
                        if (wh != null) wh.StopAttacksFor(0.25f);
                        // Sparks are emitted at most every 0.09 seconds.
                        if (Time.time >= burnFxAt) { burnFxAt = Time.time + 0.09f; ImpactFX.Sparks(torso.position + UnityEngine.Random.insideUnitSphere * 0.3f * s, s); }
                        break;
                    }
            }
        }

        /// <summary>
        /// A free hand holds the part with a strength clamped to 0.3–1. A busy hand is only pulled
        /// to a point 0.12 × Scale short of the target, with strength 30 × k.
        /// </summary>
        void GrabAt(Rigidbody hand, bool free, Rigidbody part, Vector3 world, float k)
        {
            // Nothing happens near the envelope's edges (k at or below 0.02) or for a missing or
            // severed hand.
            if (hand == null || part == null || severed.Contains(hand) || k <= 0.02f) return;
            if (free) HoldHand(hand, part, world, Mathf.Clamp(k, 0.3f, 1f));
            else Pull(hand, world + (hand.position - world).normalized * 0.12f * Scale, 30f * k);
        }

        // ---- Guard climbs: wall or ledge; hands find the lip; body hauls ----

        void TryClimb(float now)
        {
            // The next check is scheduled before any test, so failed checks are also limited to
            // one every 0.35 seconds.
            nextClimbCheck = now + 0.35f;
            // Climbing requires ground contact, eyes blocked for at least 0.45 seconds, and a hip
            // and legs that are intact.
            if (!BodyFree || !data.isGrounded || eyeBlockedSince <= 0f || now - eyeBlockedSince < 0.45f
                || hip == null || LegsGone || BrokenLegL || BrokenLegR) return;
            GeneralInput gi = data.input;
            Vector3 want = Vector3.zero;
            // The wanted direction comes from an active drive, otherwise from input longer than
            // 0.3.
            if (Driving && driveSpeed > 0.3f) want = driveDir;
            else if (gi != null && gi.inputDirection.sqrMagnitude > 0.09f)
                want = Flat(data.characterForwardObject.TransformDirection(gi.inputDirection));
            if (want.sqrMagnitude < 0.01f) return;
            want.Normalize();
            float sx = Scale;
            Vector3 feet = FeetPos();
            // find what is ahead first: an actual step to stand on
            float reach = 0.9f * sx, blocked = SolidCast(feet + Vector3.up * 0.3f * sx, 0.14f * sx, want, reach);
            RaycastHit hit;
            // Casts down from 2.1 × Scale above a point 0.28 × Scale past the obstacle face to
            // find its top.
            if (blocked >= reach || !BloodFX.SurfaceRay(feet + want * (blocked + 0.28f * sx) + Vector3.up * 2.1f * sx, Vector3.down, 2.1f * sx, out hit)) return;
            // The top must be walkable, with a normal.y of at least 0.7.
            if (hit.normal.y < 0.7f) return;
            float h = hit.point.y - feet.y;
            // Only steps between 0.45 and 1.55 × Scale high are climbed.
            if (h < 0.45f * sx || h > 1.55f * sx) return;
            // and the top must be lip-sized, not another wall over our heads
            float roof = 0.8f * sx;
            // Checks for open space above and behind the lip, so a low ledge under an overhang is
            // rejected.
            if (SolidCast(hit.point + Vector3.up * 0.5f * sx - want * 0.35f * sx, 0.18f * sx, want, roof) < roof) return;
            climbTop = hit.point; climbDir = want; climbStart = now;
            // Taller steps take longer. With h=1.0 at scale 1, the duration is 0.8 + 0.6 × 0.645 ≈
            // 1.19 seconds.
            climbUntil = now + Mathf.Lerp(0.8f, 1.4f, h / (1.55f * sx));
            eyeBlockedSince = 0f; // committed to this obstacle; eyes take over again afterwards
            Diag.Climbs++;
            if (UnityEngine.Random.value < 0.3f) HeroDirector.Chatter(this, SayClimb, 0.4f);
        }

        void ClimbStep(float now)
        {
            // The duration is at least 0.3 seconds, so ph never divides by a tiny span.
            float sx = Scale, total = Mathf.Max(0.3f, climbUntil - climbStart);
            float ph = Mathf.Clamp01((now - climbStart) / total);
            Vector3 side = Vector3.Cross(Vector3.up, climbDir);
            Vector3 reach = climbTop + Vector3.up * 0.05f * sx - climbDir * 0.05f * sx;
            // A busy hand pulls at half strength.
            if (handL != null && !severed.Contains(handL)) Pull(handL, reach - side * 0.2f * sx, FreeL() ? 70f : 35f);
            if (handR != null && !severed.Contains(handR)) Pull(handR, reach + side * 0.2f * sx, FreeR() ? 70f : 35f);
            // Falling is blocked for the whole climb.
            data.cantFallForSeconds = Mathf.Max(data.cantFallForSeconds, 0.3f);
            // For the first 55%, hip and torso are sprung up against the lip. After that, they are
            // pushed over it.
            if (ph < 0.55f)
            {
                Spring(hip, climbTop + Vector3.up * 0.5f * sx - climbDir * 0.3f * sx, 55f, 1.1f);
                Spring(torso, climbTop + Vector3.up * 0.95f * sx - climbDir * 0.15f * sx, 55f, 1f);
            }
            else
            {
                hip.AddForce(climbDir * 10f + Vector3.up * 4f, ForceMode.Acceleration);
                torso.AddForce(climbDir * 9f + Vector3.up * 2f, ForceMode.Acceleration);
            }
            if (kneeL != null) Pull(kneeL, climbTop - climbDir * 0.2f * sx + Vector3.up * (ph < 0.55f ? -0.25f : 0.05f) * sx - side * 0.1f * sx, 30f);
            if (kneeR != null) Pull(kneeR, climbTop - climbDir * 0.3f * sx - Vector3.up * 0.35f * sx + side * 0.1f * sx, 25f);
            SetDrive(climbDir, 0.6f, climbDir, 200f, 0.1f, true, false);
            // Zeroing climbUntil ends the climb when it is complete or when the torso has dropped
            // 1.8 × Scale below the lip.
            if (ph >= 1f || torso.position.y < climbTop.y - 1.8f * sx) climbUntil = 0f;
        }

        void ReportGuardError(Exception ex)
        {
            // Only the first three errors are logged, although the counter keeps counting.
            if (guardErrors++ < 3) Plugin.Log.LogWarning("Zero-health guard: " + ex.Message);
        }
    }
}

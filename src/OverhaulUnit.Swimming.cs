using System;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ---- water: mortally hurt in the water ----
        //
        // Head under water starts the air timer. The unit dies of the water when it runs out.
        private void WaterMortalStep(float dt)
        {
            float time = Time.time;
            float scale = Scale;
            if (wbMortalEnd <= 0f)
            {
                // Rolled once per drowning stretch: 0 marks the timer as unset, and reaching the
                // deadline resets it to 0 so the next spell rolls a fresh 3.5–7 s.
                wbMortalEnd = time + UnityEngine.Random.Range(3.5f, 7f);
            }
            // EITHER decides: the death crawl or mortal window already running, or the remaining air.
            float end = Mathf.Min(downed ? downedUntil : mortalUntil, wbMortalEnd);
            // Stops at whichever deadline comes first: the downed or mortal window already
            // running, or the air timer. EndDeathCrawl and EndMortal both run, so either state is
            // cleared whichever one was active.
            if (time >= end) { wbMortalEnd = 0f; EndDeathCrawl(); EndMortal(); return; }
            if (data.canFall) KnockDown(0.4f);
            data.ragdollControl = Mathf.Min(data.ragdollControl, 0.25f);
            if (data.weaponHandler != null) data.weaponHandler.StopAttacksFor(0.5f);
            StopDrive();
            // Control drains with the remaining air: less thrust and less of a stroke as it empties.
            float left = Mathf.Clamp01((end - time) / Mathf.Max(0.5f,
                end - wbUnderSince));
            bool under = HeadUnderWater;
            if (!Swimming)
            {
                // Flail strength goes from 0.85 with full air down to 0.15 when empty. A swimming
                // unit skips this, because the swim phases already drive the limbs.
                SwimFlail(time, scale, Mathf.Lerp(0.15f, 0.85f, left));
                if (under)
                {
                    float up = -UnityEngine.Physics.gravity.y;
                    // Lift is a fraction of gravity, so it scales with the scene's gravity
                    // setting. At left = 1 the torso gets 35% of g, and it fades to nothing as the
                    // air runs out.
                    torso.AddForce(Vector3.up * up * 0.35f * left, ForceMode.Acceleration);
                    if (head != null)
                        head.AddForce(Vector3.up * up * 0.3f * left, ForceMode.Acceleration);
                }
            }
            MaybeGurgle(0.5f);
            // Bubbles come faster as air runs out: every 0.6 s with full air, down to every 0.15 s
            // when empty, 2–7 at a time.
            WaterBubbleTick(time, under, Mathf.Lerp(0.6f, 0.15f, left), 2, 7);
        }

        // Bubbles up out of the head while under.
        private void WaterBubbleTick(float time, bool headUnder, float every, int min, int max)
        {
            if (!Cfg581.Bubbles || !headUnder || time < wbNextBubble || IsSkeletonish()) return;
            // Jitter of ×0.7–1.4 keeps bubble bursts from landing on a fixed beat.
            wbNextBubble = time + every * UnityEngine.Random.Range(0.7f, 1.4f);
            WaterFX.Bubbles(head != null
                ? head.position + head.transform.forward * (0.08f * Scale) : torso.position,
                waterTop, UnityEngine.Random.Range(min, max + 1), 0.06f * Scale);
        }

        private bool IsSkeletonish()
        {
            return IsSkeleton;
        }

        // Only in water goals, the obstacle ahead is told apart by height:
        //   an edge with water beyond it -> LEAP it,
        //   a bank low enough -> CLIMB it,
        //   a taller wall -> find a way round to the water.
        private int WaterBoundObstacle(int kind, Vector3 dir, ref Vector3 top, Vector3 normal,
            bool forced)
        {
            // Returns kind unchanged whenever leaps are off or there is no water goal, so other
            // callers see no difference.
            if (!Cfg58.BurnLeaps || !v5HasWaterGoal) return kind;
            float scale = Scale;
            float time = Time.time;
            switch (kind)
            {
                case 3:
                    Vector3 ev;
                    // A ledge with open, deep enough water beyond it becomes a leap (5), and `top`
                    // becomes the landing point on the surface.
                    if (LeapTarget(dir, out ev)) { top = ev; return 5; }
                    return kind;
                case 4:
                    {
                        float wall = WallHeight(dir, out Vector3 wtop);
                        // Banks up to 2.2 body-scales tall are climbed (1). WallHeight returns 0
                        // when nothing climbable is found, so 0 falls through to the detour.
                        if (wall > 0f && wall <= 2.2f * scale)
                        {
                            top = wtop;
                            v58Scramble = true;
                            return 1;
                        }
                        // The replan is throttled to once per 3–6 s, so standing at the same wall
                        // doesn't replan every frame.
                        if (time >= v58DetourUntil)
                        {
                            // Wall too tall from here: replan a way round for a while instead of
                            // standing in front of it.
                            v58DetourUntil = time + UnityEngine.Random.Range(3f, 6f);
                            ForceReplan();
                            if (Dbg) Thought("On fire: wall too high to climb, finding a way round "
                                + "to the water");
                        }
                        // A forced obstacle is reported as 0 while a way round is sought.
                        // Otherwise the original kind is kept.
                        return forced ? 0 : kind;
                    }
                default:
                    return kind;
            }
        }

        // Landing check for a ledge leap: open water below the edge, deep enough for the drop.
        private bool LeapTarget(Vector3 dir, out Vector3 landing)
        {
            landing = Vector3.zero;
            float scale = Scale;
            Vector3 p = hip.position;
            // Probes fan out from 0.8 to 8 units, scaled by body size. The nearest one that
            // qualifies wins.
            float[] steps = { 0.8f, 1.6f, 2.5f, 3.5f, 4.8f, 6.2f, 8f };
            for (int i = 0; i < steps.Length; i++)
            {
                Vector3 c = p + dir * (steps[i] * scale);
                float wy;
                // The surface must lie at least 0.3 scale below the hip, so the unit jumps down
                // into the water rather than wading flat.
                if (!WaterZones.OpenWaterAt(c, p.y, out wy) || wy > p.y - 0.3f * scale)
                    continue;
                // Deeper water for a higher drop: depth is measured down to the ground under the
                // surface.
                float need = Mathf.Clamp((p.y - wy) * 0.22f, 0.6f, 3f) * scale;
                // With no ground found within 60, the floor is taken as 60 below the surface,
                // which counts as deep enough.
                float gy = wy - 60f;
                Vector3 gp, gn;
                if (BloodFX.GroundBelow(new Vector3(c.x, wy + 0.05f, c.z), 60f, out gp, out gn))
                    gy = gp.y;
                if (wy - gy < need) continue;
                landing = new Vector3(c.x, wy, c.z);
                return true;
            }
            return false;
        }

        // Height of the climbable bank straight ahead, 0 = nothing climbable (a cliff or a tall
        // wall). `top` is where the unit lands on it.
        private float WallHeight(Vector3 dir, out Vector3 top)
        {
            top = Vector3.zero;
            float scale = Scale;
            Vector3 p = hip.position;
            Vector3 gp, gn;
            if (!BloodFX.GroundBelow(p + Vector3.up * 0.2f * scale, 3f * scale, out gp, out gn))
                return 0f;
            Vector3 ground = new Vector3(p.x, gp.y, p.z);
            // The wall itself, at chest height.
            RaycastHit hit;
            // A ray at chest height: nothing within 1.6 scale means no wall. Lower bumps are not
            // counted.
            if (!StaticRay(ground + Vector3.up * 1.45f * scale, dir, 1.6f * scale, out hit))
                return 0f;
            // Now find where that wall's top is: a point just over it, look down.
            Vector3 inside = ground + dir * (hit.distance + 0.2f * scale)
                + Vector3.up * 2.6f * scale;
            RaycastHit hit2;
            if (!StaticRay(inside, Vector3.down, 2.6f * scale, out hit2) || hit2.distance <= 0.05f)
                return 0f;
            top = hit2.point;
            return top.y - gp.y;
        }

        // The jump itself: a ledge is never walked off, so put one physical shove in it — up and out.
        private void StartLeap(Vector3 dir, float time)
        {
            v53VUntil = time + 0.6f;
            v53VBotch = false;
            // Speeds grow with the square root of scale, floored at 0.3, so large units don't get
            // a proportional kick. Example: scale 4 gives ×2.
            float s = Mathf.Sqrt(Mathf.Max(0.3f, Scale));
            // Out and up, scaled with the body size.
            float fw = UnityEngine.Random.Range(3.2f, 4.6f) * s;
            float up = UnityEngine.Random.Range(2.2f, 3.4f) * s;
            Vector3 impulse = dir * fw + Vector3.up * up;
            if (rigs == null) CacheRigs();
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody rb = rigs[i];
                // Kinematic and severed bodies are skipped, so only attached, simulated parts are
                // launched.
                if (rb == null || rb.isKinematic || severed.Contains(rb)) continue;
                Vector3 v = rb.velocity;
                // Rising parts get their upward speed taken off the kick, and half the flat speed
                // is cancelled, so every part leaves on much the same arc.
                Vector3 add = impulse - new Vector3(0f, Mathf.Max(0f, v.y), 0f)
                    - Flat(v) * 0.5f;
                rb.AddForce(add, ForceMode.VelocityChange);
            }
            NmSay(SayLeap, 0.85f);
            Sfx.Play(Sfx.Kind.Thud, FeetPos(), 0.35f, 0f);
            if (Dbg) Thought("On fire: jumping off the edge into the water");
        }

        // Arms windmill and knees cycle through the leap.
        private void LeapStep(float time, float k)
        {
            float scale = Scale;
            Vector3 fwd = v53VDir;
            Vector3 side = Side(fwd);
            Vector3 c = torso.position;
            SetDrive(fwd, 1f, fwd, 300f, 0.12f, true, true);
            // Arms: circling out to the sides.
            float phase = time * 12f + noiseSeed;
            if (FreeL())
                Pull(handL, c - side * 0.35f * scale + (
                    Vector3.up * Mathf.Cos(phase) + fwd * Mathf.Sin(phase)) * (0.5f * scale),
                    120f * k);
            if (FreeR())
                Pull(handR, c + side * 0.35f * scale + (
                    Vector3.up * Mathf.Cos(phase + 2.6f) + fwd * Mathf.Sin(phase + 2.6f)) * (0.5f * scale),
                    120f * k);
            // Knees cycle, half a turn apart.
            if (hip != null)
            {
                float kphase = time * 10f + noiseSeed;
                if (kneeL != null && !severed.Contains(kneeL))
                    Pull(kneeL, hip.position - Vector3.up * (0.45f * scale) - side * (0.12f * scale)
                        + (fwd * Mathf.Sin(kphase) + Vector3.up * Mathf.Cos(kphase)) * (0.3f * scale),
                        40f);
                if (kneeR != null && !severed.Contains(kneeR))
                    Pull(kneeR, hip.position - Vector3.up * (0.45f * scale) + side * (0.12f * scale)
                        + (fwd * Mathf.Sin(kphase + Mathf.PI)
                           + Vector3.up * Mathf.Cos(kphase + Mathf.PI)) * (0.3f * scale), 40f);
            }
            // A little forward carry off the ledge.
            if (time - v53VStart < 0.25f) torso.AddForce(fwd * 6f, ForceMode.Acceleration);
        }

        // ---- swimming ----------------------------------------------------------------
        //
        // WaterPhysics buoys the ragdoll but gives it nothing to move or breathe with. Deep water
        // runs a small phase machine instead: go under, kick for the surface, tread water, or
        // struggle when too weak — and climb out where a low bank is in reach.
        internal bool Swimming { get { return swimPhase != 0; } }

        private float SwimStand
        {
            // Until a dry standing height has been learned, 0.9 × scale is used.
            get { return swimDryStand > 0f ? swimDryStand : 0.9f * Scale; }
        }

        // Ground beneath the feet again: remember the standing height (smoothed), then leave the
        // swim.
        private void SwimDry()
        {
            // The standing height is learned only from a live, grounded, well-controlled pose, and
            // eased 20% per sample so one odd frame can't skew it.
            if (!data.Dead && data.isGrounded && data.ragdollControl > 0.6f
                && standHeight > 0.2f * Scale)
                swimDryStand = Mathf.Lerp(
                    swimDryStand > 0f ? swimDryStand : standHeight, standHeight, 0.2f);
            SwimStop();
        }

        // Leave the swim and unregister it with the water hooks.
        private void SwimStop()
        {
            // The hooks are told only when the registered state changes, so SwimStop can be called
            // every frame.
            if (swimRegistered)
            {
                swimRegistered = false;
                V58Hooks.SetSwimming(data, false);
            }
            swimPhase = 0;
            swimDeep = false;
        }

        private void SwimEnter(int phase, float seconds)
        {
            swimPhase = phase;
            swimPhaseAt = Time.time;
            swimPhaseUntil = Time.time + seconds;
        }

        // One number for how well the unit can swim: health, lost or broken limbs, mortal wounds,
        // drowning and ragdoll control all cut it.
        private float SwimPower()
        {
            float h = data.maxHealth > 0f
                ? Mathf.Clamp01(data.health / data.maxHealth) : 1f;
            // Health alone sets the base at 0.35–1.0. A unit with maxHealth 0 counts as full
            // health.
            float p = 0.35f + 0.65f * h;
            if (IsBeast) p *= 1.1f;
            else
            {
                // A lost arm outweighs a broken one. The else keeps both penalties from stacking
                // on the same side.
                if (LostArmL) p *= 0.55f; else if (BrokenArmL) p *= 0.82f;
                if (LostArmR) p *= 0.55f; else if (BrokenArmR) p *= 0.82f;
                if (LegsGone) p *= 0.6f; else if (LostLegL || LostLegR) p *= 0.85f;
            }
            if (Mortal) p *= 0.25f;
            if (v5Drowning) p *= 0.6f;
            // Ragdoll control scales power by 0.5–1. Example: full health, mortal, control 0 gives
            // 1 × 0.25 × 0.5 = 0.125, just above the 0.12 give-up line.
            p *= Mathf.Lerp(0.5f, 1f,
                Mathf.Clamp01(data.ragdollControl));
            return p * Cfg58.SwimStrength;
        }

        private void SwimFixed(float dt)
        {
            if (!Cfg58.Swimming || !WaterPhysics.On || data.Dead || torso == null
                || hip == null || IsArtillery
                || (unit != null && unit.IsRider))
            {
                SwimStop();
                return;
            }
            float time = Time.time;
            float scale = Scale;

            // How deep is the water right now. Throttled: no reason to probe it at 60Hz.
            if (time >= swimNextProbe)
            {
                swimNextProbe = time + 0.15f;
                Vector3 fund, fn;
                // 99 stands in for "no floor found", which counts as deep.
                float floor = 99f;
                // The floor from the hip, sampled from a little above it.
                if (BloodFX.GroundBelow(hip.position + Vector3.up * 0.3f * scale,
                        14f * scale + 4f, out fund, out fn))
                    floor = waterTop - fund.y;
                // Swim only when the water is deeper than standing height.
                // Hysteresis (0.42 in, 0.2 out) keeps a unit from flip-flopping over a bar.
                float need = Mathf.Max(SwimStand, 0.5f * scale)
                    + (swimDeep ? 0.2f : 0.42f) * scale;
                swimDeep = floor > need;
            }
            if (!swimDeep)
            {
                if (swimPhase != 0 && Dbg) Thought("Swimming: found my feet");
                SwimStop();
                return;
            }

            // Register the swim with the water hooks once.
            if (!swimRegistered)
            {
                swimRegistered = true;
                V58Hooks.SetSwimming(data, true);
            }

            // Cap the airborne timer while afloat.
            if (data.sinceGrounded > 0.95f) data.sinceGrounded = 0.95f;
            // An airborne lower-body pose has no place in the water.
            if (nmL == NmLower.Airborne) EndLower();

            float power = SwimPower();
            if (swimPhase == 0)
            {
                // Into deep water: under for a while, longer after a harder plunge; a hard
                // plunge gets a line.
                float plungeSpeed = Mathf.Max(0f, -torso.velocity.y);
                // Under for 0.6–1.3 s, plus up to 1.8 s for the plunge speed (0.16 s per m/s), all
                // scaled by PlungeTime.
                SwimEnter(1, (UnityEngine.Random.Range(0.6f, 1.3f)
                    + Mathf.Clamp(plungeSpeed * 0.16f, 0f, 1.8f)) * Cfg58.PlungeTime);
                swimNextKick = time + 0.2f;
                if (Dbg) Thought("Into deep water: going under");
                if (plungeSpeed > 2f) NmSay(SayPlunge, 0.5f);
            }

            float up = -Physics.gravity.y;
            Vector3 fwd = FacingNow();
            Vector3 side = Side(fwd);
            Vector3 pos = torso.position;
            Vector3 hp = head != null ? head.position
                : pos + Vector3.up * (0.35f * scale);
            float surf = waterTop;
            WeaponHandler arms = data.weaponHandler;

            switch (swimPhase)
            {
                // Under: flail until the timer runs out.
                case 1:
                    SwimFlail(time, scale, 0.8f);
                    if (arms != null) arms.StopAttacksFor(0.3f);
                    if (time >= swimPhaseUntil)
                    {
                        // Power below 0.12 skips kicking and goes straight to struggling (4).
                        // Otherwise the unit gets 5 s to reach the surface.
                        SwimEnter(power < 0.12f ? 4 : 2, 5f);     // tire out -> give up, or breathe
                        if (Dbg)
                            Thought(power < 0.12f
                                ? "Swimming: too weak to come back up" : "Swimming: kicking for the surface");
                    }
                    break;

                // Get the head out and try again.
                case 2:
                    {
                        // Lift toward the surface until rising fast enough, plus regular kicks.
                        float r = Mathf.Sqrt(Mathf.Max(0.3f, scale));
                        // Lift stops once the unit rises at 2.6·√scale, so it doesn't shoot out of
                        // the water.
                        if (torso.velocity.y < 2.6f * r)
                        {
                            float lift = up * (0.5f + 0.45f * Mathf.Min(power, 1.4f));
                            torso.AddForce(Vector3.up * lift, ForceMode.Acceleration);
                            hip.AddForce(Vector3.up * lift * 0.75f, ForceMode.Acceleration);
                            if (head != null)
                                head.AddForce(Vector3.up * lift * 0.5f, ForceMode.Acceleration);
                        }
                        if (time >= swimNextKick)
                        {
                            swimNextKick = time + UnityEngine.Random.Range(0.4f, 0.6f);
                            torso.AddForce(Vector3.up * (0.55f * r)
                                * Mathf.Min(power, 1.2f), ForceMode.VelocityChange);
                            hip.AddForce(Vector3.up * (0.45f * r)
                                * Mathf.Min(power, 1.2f), ForceMode.VelocityChange);
                        }
                        SwimStroke(time, scale, fwd, side, false, 1.6f);
                        SwimKick(time, scale, fwd, side, 1.3f);
                        if (arms != null) arms.StopAttacksFor(0.3f);
                        // Reaching the surface ends phase 2 at any time. The 5 s limit only pushes
                        // weak units (power < 0.3) into struggling.
                        if (hp.y > surf - 0.02f * scale)
                        {
                            SwimEnter(3, 0f);
                            swimNextDip = time + UnityEngine.Random.Range(2f, 4f);
                            if (!IsBeast) NmSay(SaySurface, 0.7f);
                            WaterFX.Splash(new Vector3(hp.x, surf, hp.z), 0.35f * scale, Vector3.up * 2f);
                            if (Dbg) Thought("Swimming: head above water");
                        }
                        else if (time >= swimPhaseUntil && power < 0.3f)
                        {
                            SwimEnter(4, 4f);   // not getting anywhere: struggle
                        }
                    }
                    break;

                // Afloat again: tread and breathe.
                case 3:
                    SwimTread(time, scale, power, up, fwd, side, surf);
                    break;

                // Exhausted: struggle, and now and then try for the surface again.
                case 4:
                    SwimFlail(time, scale, Mathf.Clamp01(power * 2f));
                    if (arms != null) arms.StopAttacksFor(0.4f);
                    if (time >= swimPhaseUntil)
                    {
                        // Retries are rolled once a second. Each one has a 50% chance, and only
                        // when power is above 0.3.
                        swimPhaseUntil = time + 1f;
                        if (power > 0.3f && UnityEngine.Random.value < 0.5f)
                            SwimEnter(2, 4f);   // caught a breath: go again
                    }
                    if (time >= swimNextLine && !IsBeast)
                    {
                        swimNextLine = time + UnityEngine.Random.Range(2.5f, 5f);
                        NmSay(SayStruggle, 0.5f);
                    }
                    break;
            }

            // Surface wake behind a moving, breathing unit's head.
            if (time >= swimNextFx && head != null && hp.y > surf - 0.4f * scale)
            {
                swimNextFx = time + UnityEngine.Random.Range(0.3f, 0.5f);
                Vector3 sp = new Vector3(hp.x, surf, hp.z);
                // Velocity goes in unnegated, so the ripple center sits ahead along the motion,
                // not behind it.
                Vector3 back = sp + Flat(torso.velocity) * 0.15f;
                float sz = 0.8f;
                float os = Flat(torso.velocity).magnitude;
                WaterFX.Ripple(back, Mathf.Clamp(sz + os * 0.4f, 0.8f, 2.2f) * scale);
                if (swimPhase == 3 && UnityEngine.Random.value < 0.35f)
                    WaterFX.Splash(sp + fwd * 0.25f * scale, 0.12f * scale, Vector3.up);
            }
        }

        // At the surface, afloat: the whole job is keeping the head up. Hold the torso near the
        // surface with a spring, dip under now and then when weak, stay upright, swim along the
        // wanted heading and climb out where a bank is in reach.
        private void SwimTread(float time, float scale, float power, float g, Vector3 fwd,
            Vector3 side, float surf)
        {
            // A climb out is in progress: keep hauling.
            if (time < swimClimbUntil)
            {
                SwimHaulOut(time, scale, power, g, Vector3.zero);
                return;
            }
            float k = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(power));
            if (power < 0.5f && time >= swimNextDip)
            {
                // Weaker units dip more often. The chance per roll is 0.6 − power: 60% at 0, 10%
                // at 0.5.
                swimNextDip = time + UnityEngine.Random.Range(1.5f, 4f) * (0.5f + power);
                if (UnityEngine.Random.value < 0.6f - power)
                {
                    swimDipUntil = time + UnityEngine.Random.Range(0.6f, 1.5f);
                    if (!IsBeast) NmSay(SayStruggle, 0.6f);
                }
            }
            bool dipping = time < swimDipUntil;

            // Hold the head up: the torso ~0.25m below the surface, bobbing on a sine so a calm
            // unit isn't a flat plank. Dipping puts it mostly under.
            float target = surf
                - (IsBeast ? 0.15f : 0.24f) * scale
                + 0.03f * scale * Mathf.Sin(time * 2.2f + noiseSeed);
            if (dipping) target -= 0.65f * scale;
            float err = target - torso.position.y;
            float vy = torso.velocity.y;
            // Spring toward the target, clamped, plus a steady share of gravity.
            float f = Mathf.Clamp(err * 28f - vy * 7f, -g * 0.5f, g * 1.3f) * k + g * 0.28f;
            torso.AddForce(Vector3.up * f, ForceMode.Acceleration);
            hip.AddForce(Vector3.up * f * 0.6f, ForceMode.Acceleration);
            if (head != null && !dipping)
                head.AddForce(Vector3.up * Mathf.Max(0f, f) * 0.3f, ForceMode.Acceleration);

            // Upright: humanoids stand up — torque scaled by power, so a weak one rolls more.
            if (!IsBeast)
            {
                // Cross(up, world up) gives the axis that rolls the body back upright. The torque
                // is zero when already upright.
                Vector3 level = Vector3.Cross(BodyUp(), Vector3.up);
                torso.AddTorque(level * (10f * k), ForceMode.Acceleration);
            }

            // Swim along the owner's desired heading.
            Vector3 want = Vector3.zero;
            GeneralInput input = data.input;
            if (input != null && data.characterForwardObject != null
                && input.inputDirection.sqrMagnitude > 0.01f)
            {
                want = Flat(data.characterForwardObject.TransformDirection(input.inputDirection));
                // Input is normalized only when longer than 1, so gentle input keeps its smaller
                // magnitude.
                if (want.sqrMagnitude > 1f) want.Normalize();
            }
            bool moving = want.sqrMagnitude > 0.04f && !dipping;
            // Driving is skipped when grounded, so shallows are left to the normal walking.
            if (moving && !data.isGrounded)
            {
                float drive = 4.2f * Mathf.Min(power, 1.3f)
                    * Mathf.Sqrt(Mathf.Max(0.3f, scale));
                torso.AddForce(want * drive, ForceMode.Acceleration);
                hip.AddForce(want * (drive * 0.8f), ForceMode.Acceleration);
                // Turn the body toward the heading.
                Vector3 f0 = Flat(torso.transform.forward);
                if (f0.sqrMagnitude > 0.01f)
                {
                    float turn = Vector3.SignedAngle(f0.normalized, want.normalized, Vector3.up);
                    torso.AddTorque(Vector3.up
                            * Mathf.Clamp(turn * 0.08f, -6f, 6f),
                        ForceMode.Acceleration);
                }
            }

            if (dipping)
            {
                SwimFlail(time, scale, 0.7f);   // under for a bubble: thrash
                return;
            }

            // A bank in reach along the heading: haul out onto it.
            if (SwimHaulOut(time, scale, power, g, moving ? want.normalized : Vector3.zero)) return;

            Vector3 heading = moving ? want.normalized : fwd;
            SwimStroke(time, scale, heading, Side(heading), moving, moving ? 1.2f : 0.9f);
            SwimKick(time, scale, heading, Side(heading), moving ? 1.6f : 1f);
        }

        private void SwimStroke(float time, float scale, Vector3 fwd, Vector3 side,
            bool moving, float speed)
        {
            if (IsBeast) return;
            Vector3 c = torso.position;
            float phase = time * Mathf.PI * 2f * speed + noiseSeed;
            if (moving)
            {
                if (FreeL())
                {
                    float p = phase;
                    Vector3 goal = c - side * (0.28f * scale)
                        + (fwd * Mathf.Cos(p) * 0.5f + Vector3.up * Mathf.Sin(p) * 0.32f) * scale;
                    Pull(handL, goal, 34f);
                }
                if (FreeR())
                {
                    float p = phase + Mathf.PI;
                    Vector3 goal = c + side * (0.28f * scale)
                        + (fwd * Mathf.Cos(p) * 0.5f + Vector3.up * Mathf.Sin(p) * 0.32f) * scale;
                    Pull(handR, goal, 34f);
                }
            }
            else
            {
                // Hands cup in front, open and close.
                float cupAmt = 0.5f + 0.5f * Mathf.Sin(phase);
                float reachAmt = 0.5f + 0.5f * Mathf.Cos(phase);
                Vector3 cup = c + fwd * ((0.18f + 0.30f * reachAmt) * scale)
                    + Vector3.up * ((0.05f - 0.12f * cupAmt) * scale);
                if (FreeL()) Pull(handL, cup - side * ((0.15f + 0.3f * cupAmt) * scale), 28f);
                if (FreeR()) Pull(handR, cup + side * ((0.15f + 0.3f * cupAmt) * scale), 28f);
            }
        }

        private void SwimKick(float time, float scale, Vector3 fwd, Vector3 side, float speed)
        {
            if (hip == null) return;
            float phase = time * Mathf.PI * 2f * speed * (IsBeast ? 1.3f : 1f) + noiseSeed * 1.7f;
            Vector3 root = hip.position - Vector3.up * (0.45f * scale) - fwd * (0.12f * scale);
            if (kneeL != null && !severed.Contains(kneeL))
                Pull(kneeL, root - side * (0.1f * scale)
                    + (fwd * Mathf.Sin(phase) * 0.18f + Vector3.up * Mathf.Cos(phase) * 0.08f)
                    * scale, 22f);
            if (kneeR != null && !severed.Contains(kneeR))
                Pull(kneeR, root + side * (0.1f * scale)
                    + (fwd * Mathf.Sin(phase + Mathf.PI) * 0.18f
                       + Vector3.up * Mathf.Cos(phase + Mathf.PI) * 0.08f) * scale, 22f);
        }

        private void SwimFlail(float time, float scale, float k)
        {
            // Near-zero strength skips the flail, so weak limbs fall limp.
            if (k <= 0.02f) return;
            Vector3 c = torso.position;
            Vector3 fwd = FacingNow();
            Vector3 side = Side(fwd);
            if (!IsBeast)
            {
                float p = time * 9f + noiseSeed;
                // Hands thrash up and out to the sides, swaying forward and back.
                if (FreeL())
                    Pull(handL, c + Vector3.up * ((0.45f + 0.15f * Mathf.Sin(p))
                            * scale)
                        - side * ((0.25f + 0.12f * Mathf.Cos(p * 1.3f)) * scale)
                        + fwd * (0.15f * Mathf.Sin(p * 0.7f) * scale), 40f * k);
                if (FreeR())
                    Pull(handR, c + Vector3.up * ((0.45f + 0.15f * Mathf.Cos(p))
                            * scale)
                        + side * ((0.25f + 0.12f * Mathf.Sin(p * 1.1f)) * scale)
                        + fwd * (0.15f * Mathf.Cos(p * 0.8f) * scale), 40f * k);
                if (head != null)
                    head.AddForce(new Vector3(Mathf.PerlinNoise(time * 3f, noiseSeed) - 0.5f, 0f,
                        Mathf.PerlinNoise(noiseSeed, time * 3f) - 0.5f) * (14f * k),
                        ForceMode.Acceleration);
            }
            SwimKick(time, scale, fwd, side, 2.2f * k);
        }

        // Climbing out onto a bank. While a climb is live the hands grab the lip, the body is
        // hauled up and over it, and a knee follows. Otherwise look ahead along `want` for a low,
        // flat bank close to the surface and start a climb there.
        private bool SwimHaulOut(float time, float scale, float power, float g, Vector3 want)
        {
            if (time < swimClimbUntil)
            {
                // t runs 0→1 over the climb. The span is floored at 0.1 s to avoid dividing by
                // zero.
                float t = Mathf.Clamp01((time - swimClimbAt)
                    / Mathf.Max(0.1f, swimClimbUntil - swimClimbAt));
                Vector3 dir = swimClimbDir;
                Vector3 side = Side(dir);
                float k = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(power));
                if (!IsBeast)
                {
                    if (FreeL())
                        Pull(handL, swimClimbTop - side * (0.22f * scale)
                            + Vector3.up * (0.04f * scale), 120f);
                    if (FreeR())
                        Pull(handR, swimClimbTop + side * (0.22f * scale)
                            + Vector3.up * (0.04f * scale), 120f);
                }
                // The lift grows the further the torso is below 0.35 scale above the lip.
                float below = Mathf.Max(0f, swimClimbTop.y + 0.35f * scale - torso.position.y);
                torso.AddForce((Vector3.up * (g * 0.9f + below * 18f)
                    + dir * (t > 0.45f ? 9f : 3f)) * k, ForceMode.Acceleration);
                hip.AddForce((Vector3.up * (g * 0.75f + below * 14f)
                    + dir * (t > 0.55f ? 9f : 2f)) * k, ForceMode.Acceleration);
                // Past halfway a knee comes up onto the lip.
                if (t > 0.5f)
                {
                    // The knee side comes from noiseSeed, so a given unit always leads with the
                    // same knee.
                    Rigidbody knee = noiseSeed % 2f > 1f ? kneeL : kneeR;
                    if (knee != null && !severed.Contains(knee))
                        Pull(knee, swimClimbTop + dir * (0.1f * scale)
                            + Vector3.up * (0.1f * scale), 45f);
                }
                SetDrive(dir, 0.6f, dir, 200f, 0.12f, true, false);
                return true;
            }
            if (want.sqrMagnitude < 0.01f || time < swimNextEdgeLook) return false;
            swimNextEdgeLook = time + 0.3f;
            Vector3 pos = torso.position;
            // A wall close ahead, facing the unit.
            RaycastHit wall;
            if (!StaticRay(pos, want, 0.75f * scale, out wall)
                || Vector3.Dot(Flat(wall.normal).normalized, -want) < 0.4f)
                return false;
            // Its top: a point just over it, look down.
            Vector3 over = pos + want * (wall.distance + 0.2f * scale)
                + Vector3.up * (1.4f * scale);
            RaycastHit lip;
            if (!StaticRay(over, Vector3.down, 2.2f * scale, out lip) || lip.distance < 0.05f)
                return false;
            // Low enough over the water and flat enough to climb onto.
            float rise = lip.point.y - waterTop;
            // The lip must lie from 0.1 below to 1.15 above the surface and slope no more than
            // 40°.
            if (rise > 1.15f * scale || rise < -0.1f * scale
                || Vector3.Angle(lip.normal, Vector3.up) > 40f)
                return false;
            swimClimbTop = lip.point;
            swimClimbDir = want;
            swimClimbAt = time;
            // Strong units climb faster, in 0.9 s against 1.6 s for weak ones, and larger units
            // take longer by √scale.
            swimClimbUntil = time + Mathf.Lerp(1.6f, 0.9f, Mathf.Clamp01(power))
                * Mathf.Sqrt(Mathf.Max(0.3f, scale));
            if (Dbg) Thought("Swimming: hauling myself out onto the bank");
            return true;
        }

        private static Transform tt0(OverhaulUnit u)
        {
            return u.torso.transform;
        }

        // Where to take hold of a downed unit: along its body from the torso toward the head.
        private Vector3 DragGrabSpot(OverhaulUnit down)
        {
            Vector3 c = down.torso.position;
            Vector3 along = Vector3.zero;
            if (down.head != null && down.hip != null)
                along = Flat(down.head.position - down.hip.position);
            else if (down.head != null)
                along = Flat(down.head.position - c);
            // A head sitting almost directly over the hip (flat distance under 0.02) gives no
            // usable direction, so the torso itself is grabbed.
            if (along.sqrMagnitude < 0.0004f) return c;
            return c + along.normalized * (0.6f * down.Scale);
        }

        private bool HandUsable(Rigidbody h)
        {
            return h != null && !severed.Contains(h);
        }
    }
}

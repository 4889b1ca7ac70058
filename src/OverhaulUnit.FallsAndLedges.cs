/*
 * Drives the lower-body reactions of a physics ragdoll unit by pushing and pulling its rigidbodies
 * toward moving targets: windmilling, woozy swaying, shoves, falls, rolls, ledge hangs and
 * topples, all dispatched from LowerStep on the current nmL state. ProbeAir starts an Airborne
 * state when the torso drops fast with no ground close below, AirborneStep records the fall until
 * ground or a timeout, and Land turns the peak fall speed into knockdown, effects, possible knee
 * breaks and an optional roll. TryLedgeGrab ray-casts for a ledge and hangs the hands from it on
 * spring joints, which LedgeStep reels in until a grip breaks or time runs out. The remaining
 * methods run last-stand aiming for ranged units while mortally hurt, death reactions such as a
 * kneeling collapse, leg pedalling and slope tumbling, and build overlay rigs for the unit's eyes.
 */
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit
    {
        /// <summary>
        /// Called each physics step with t as elapsed time in the current lower reaction and total
        /// as its length; e, from Envelope, scales most forces so they fade in and out rather than
        /// snapping on.
        /// </summary>
        void LowerStep(float t, float total, float dt)
        {
            var kk = Scale; var fwd = FacingNow(); var side = Side(fwd);
            float e = Envelope(t, total, 0.10f, 0.30f);
            switch (nmL)
            {
                case NmLower.Windmill:
                    Windmill(t, 1f * e, fwd, side);
                    var up = Flat(BodyUp());
                    // Only drives along the flattened body-up vector once its length exceeds 0.12,
                    // meaning the body is visibly tipped; an upright body gets no drive.
                    if (up.magnitude > 0.12f) SetDrive(up.normalized, 0.9f, fwd, 90f, 0.12f, always: true);
                    break;
                case NmLower.Woozy:
                {
                    // Two Perlin samples with swapped axes give independent wobbles; subtracting
                    // 0.5 centres them near zero, roughly -0.5 to 0.5.
                    float nf = Mathf.PerlinNoise(t * 0.6f, nmLSeed) - 0.5f;
                    float ns = Mathf.PerlinNoise(nmLSeed, t * 0.9f) - 0.5f;
                    var dwz = Turn(fwd, nf * 260f);
                    // Drive speed runs from 0.25 up to about 0.7 (0.25 + 0.5 × 0.9) as the second
                    // noise swings, all scaled by the envelope.
                    SetDrive(dwz, (0.25f + Mathf.Abs(ns) * 0.9f) * e, Turn(fwd, nf * 90f), 55f, 0.12f, always: true);
                    var bzc = torso.position;
                    // Hands are pulled 0.55 scaled units to either side; ns adds to one hand's
                    // height and subtracts from the other's, so one rises as the other drops.
                    if (FreeL() && !HasGrip(handL)) Pull(handL, bzc - side * 0.55f * kk + Vector3.up * (0.05f + ns * 0.2f) * kk + fwd * 0.1f * kk, 22f * e);
                    if (FreeR() && !HasGrip(handR)) Pull(handR, bzc + side * 0.55f * kk + Vector3.up * (0.05f - ns * 0.2f) * kk + fwd * 0.1f * kk, 22f * e);
                    if (head != null) head.AddForce(new Vector3(nf, -0.3f, ns) * 7f * e, ForceMode.VelocityChange);
                    // Muscle holds are throttled by nmUNext to one every 0.8 to 1.6 s, and only
                    // while no upper-body reaction is running.
                    if (Time.time >= nmUNext && nmU == NmUpper.None) { nmUNext = Time.time + UnityEngine.Random.Range(0.8f, 1.6f); HoldMuscles(0.35f, 0.12f, 0.35f); }
                    // Each step has a 5% chance to pause attacks, so a woozy unit fires only in
                    // broken bursts.
                    if (data.weaponHandler != null && UnityEngine.Random.value < 0.05f) data.weaponHandler.StopAttacksFor(0.4f);
                    break;
                }
                case NmLower.Shoved:
                {
                    // big push from somewhere: lean with it, then windmill to sell the catch
                    float u = Mathf.Clamp01(t / Mathf.Max(0.1f, total));
                    // Push speed eases from 1.2 down to 0.35 across the shove, while the facing is
                    // held opposite to the push direction.
                    SetDrive(nmLDir, Mathf.Lerp(1.2f, 0.35f, u), nmLDir * -1f, 220f, 0.12f, always: true);
                    Windmill(t, e, fwd, side);
                    break;
                }
                case NmLower.Airborne:
                    AirborneStep(t, fwd, side);
                    break;
                case NmLower.Roll:
                {
                    // Falls back to the facing when nmLDir is shorter than 0.1, since a near-zero
                    // direction gives no usable roll axis.
                    var dir = nmLDir.sqrMagnitude > 0.01f ? nmLDir : fwd;
                    // The axis lies flat and at right angles to dir; positive torque about up ×
                    // dir tips the body's top toward dir, giving a forward roll.
                    var axis = Vector3.Cross(Vector3.up, dir).normalized;
                    torso.AddTorque(axis * 24f * e, ForceMode.VelocityChange);
                    if (hip != null) { hip.AddTorque(axis * 14f * e, ForceMode.VelocityChange); hip.AddForce(dir * 2f * e, ForceMode.Acceleration); }
                    var tp2 = torso.position;
                    if (FreeL()) Pull(handL, tp2 - side * 0.1f * kk, 40f * e);
                    if (FreeR()) Pull(handR, tp2 + side * 0.1f * kk, 40f * e);
                    // Knees are pulled 0.25 scaled units ahead of the hip and slightly apart,
                    // which tucks the legs into the roll.
                    if (hip != null) { if (kneeL != null) Pull(kneeL, hip.position + dir * 0.25f * kk - side * 0.1f * kk, 30f * e); if (kneeR != null) Pull(kneeR, hip.position + dir * 0.25f * kk + side * 0.1f * kk, 30f * e); }
                    HoldMuscles(0.10f, 0.10f, 0.5f);
                    break;
                }
                case NmLower.LedgeHang:
                    LedgeStep(t, total, dt);
                    break;
                case NmLower.Topple:
                {
                    var dir = nmLDir.sqrMagnitude > 0.01f ? nmLDir : fwd;
                    // Forces act only in the first 60% of the topple; with the 0.9 s length
                    // TryTopple uses, that is the first 0.54 s.
                    if (Mathf.Clamp01(t / Mathf.Max(0.1f, total)) < 0.6f)
                    {
                        torso.AddForce((dir * 10f + Vector3.up * 4f) * e, ForceMode.Acceleration);
                        if (hip != null) hip.AddForce((Vector3.up * 9f + dir * 3f) * e, ForceMode.Acceleration);
                    }
                    // ledgePoint here holds the ground point TryTopple found past the obstacle, so
                    // the hands reach out to it.
                    var tp = ledgePoint;
                    if (FreeL()) Pull(handL, tp - side * 0.2f * kk + Vector3.up * 0.05f * kk, 55f * e);
                    if (FreeR()) Pull(handR, tp + side * 0.2f * kk + Vector3.up * 0.05f * kk, 55f * e);
                    if (head != null) head.AddForce((dir * 3f + Vector3.down * 4f) * e, ForceMode.Acceleration);
                    break;
                }
                default:
                    break;
            }
        }

        /// <summary>Both hands whipping around the torso in opposite directions.</summary>
        void Windmill(float t, float k, Vector3 fwd, Vector3 side)
        {
            float s = Scale;
            // The circle turns at 13 radians per second; noiseSeed offsets the start so units out
            // of step with each other.
            float phase = t * 13f + noiseSeed;
            var ch = torso.position + Vector3.up * 0.22f * s;
            for (int i = 0; i < 2; i++)
            {
                var h = i == 0 ? handL : handR;
                // Missing, severed or gripping hands are left alone, so a ledge grip is never torn
                // off by the flailing.
                if (h == null || severed.Contains(h) || HasGrip(h)) continue;
                float dirSign = i == 0 ? -1f : 1f;
                // The second hand runs 1.7 radians ahead of the first, so the arms never move in
                // step.
                float a = phase + i * 1.7f;
                // Each target circles at radius 0.42 scaled in the forward/up plane, centred 0.32
                // to its own side of a point 0.22 above the torso.
                var tg = ch + side * dirSign * 0.32f * s
                    + (fwd * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * 0.42f * s;
                // Free hands use Pull; a hand that is not free gets a direct velocity change of
                // ten times its offset, so it still follows.
                if (i == 0 ? FreeL() : FreeR()) Pull(h, tg, 60f * k);
                else h.AddForce((tg - h.position) * 10f * k, ForceMode.VelocityChange);
            }
        }

        // ===================================================================
        //  HIGH FALLS, LEDGES, TOPPLES
        // ===================================================================

        /// <summary>Walking off a ledge, or being shoved off one.</summary>
        void ProbeAir()
        {
            // When high falls are switched off, no Airborne state is ever started here.
            if (!Cfg.HighFalls.Value) return;
            // Bails while already falling or hanging, grounded, or dropping slower than 4.5 per
            // second; touching ground resets ledgeTried, giving each fall at most one grab
            // attempt.
            if (nmL == NmLower.Airborne || nmL == NmLower.LedgeHang || data.isGrounded || torso.velocity.y > -4.5f) { if (data.isGrounded) ledgeTried = false; return; }
            if (unit != null && unit.IsRider) return;
            if (swimPhase != 0 || (wading && torso.position.y < waterTop)) return;
            float s = Scale;
            // Ground within 2.6 scaled units below counts as a short drop and starts no fall.
            if (BloodFX.GroundBelow(torso.position, 2.6f * s, out _, out _)) return;
            // Seeds the fall stats that AirborneStep keeps raising and Land reads on impact.
            fallPeak = -torso.velocity.y;
            fallStartY = torso.position.y;
            fallHoriz = Flat(torso.velocity);
            // The 30 s length is only a ceiling; AirborneStep calls Land itself, at the latest
            // after 8 s.
            StartLower(NmLower.Airborne, 30f, fallHoriz);
            if (UnityEngine.Random.value < 0.4f) NmSay(SayFalling, 0.6f);
            // grab before tumbling: most of a death here is just flailing off
            // down the cliff face.
            if (Cfg.LedgeGrabs.Value && !ledgeTried && UnityEngine.Random.value < 0.45f) { ledgeTried = true; TryLedgeGrab(); }
        }

        void AirborneStep(float t, Vector3 fwd, Vector3 side)
        {
            var s = Scale;
            // fallPeak keeps the fastest downward speed seen, which is what Land judges the impact
            // by.
            fallPeak = Mathf.Max(fallPeak, -torso.velocity.y);
            var hv = Flat(torso.velocity);
            // Horizontal velocity is kept only while faster than 0.5, so slowing at the moment of
            // impact does not lose the roll direction.
            if (hv.sqrMagnitude > 0.25f) fallHoriz = hv;
            // Lands on grounded, on ground within 0.75 scaled units once 0.15 s have passed, or
            // after 8 s in the air.
            if (data.isGrounded || (t > 0.15f && BloodFX.GroundBelow(torso.position, 0.75f * s, out _, out _)) || t > 8f)
            { Land(); return; }
            // Runs the windmill clock 1.2 times faster, so arms flail quicker in the air.
            Windmill(t * 1.2f, 1f, fwd, side);
            if (hip != null)
            {
                float p = t * 11f + noiseSeed;
                // The two knees circle half a turn (PI) apart, so the legs pedal alternately below
                // the hip.
                if (kneeL != null && !severed.Contains(kneeL)) Pull(kneeL, hip.position - Vector3.up * 0.5f * s - side * 0.12f * s + (fwd * Mathf.Sin(p) + Vector3.up * Mathf.Cos(p)) * 0.28f * s, 35f);
                if (kneeR != null && !severed.Contains(kneeR)) Pull(kneeR, hip.position - Vector3.up * 0.5f * s + side * 0.12f * s + (fwd * Mathf.Sin(p + Mathf.PI) + Vector3.up * Mathf.Cos(p + Mathf.PI)) * 0.28f * s, 35f);
            }
            if (head != null) head.AddForce(Vector3.up * 3f, ForceMode.Acceleration);
            HoldMuscles(0.25f, 0.1f, 0.3f);
        }

        void Land()
        {
            // Fall stats are copied before EndLower runs, and Land reads only these copies
            // afterwards.
            float peak = fallPeak; var hv = fallHoriz;
            EndLower();
            float s = Scale;
            // Falls peaking below 7 end quietly with no reaction.
            if (peak < 7f) return;
            var fp = FeetPos();
            // l runs from 0 at peak 7 to 1 at peak 17; a peak of 12 gives 0.5, so KnockDown gets
            // 0.8 + 0.75 = 1.55.
            float l = Mathf.Clamp01((peak - 7f) / 10f);
            HoldMuscles(0f, 0.5f + l * 1f, 1.2f + l);
            if (data.canFall) KnockDown(0.8f + l * 1.5f);
            if (!NoDust) ImpactFX.Slam(fp, 0.4f + l * 0.6f);
            Sfx.Play(Sfx.Kind.Thud, fp, 0.6f + 0.4f * l, 0f);
            LandGrime();
            Cinematics.Shake(fp, 0.15f + l * 0.35f);
            // Above 14 a random knee breaks with severity peak / 22, so a peak of 16.5 gives 0.75;
            // beasts are exempt.
            if (peak > 14f && Cfg.BoneBreaks.Value && !IsBeast)
            {
                var k = UnityEngine.Random.value < 0.5f ? kneeL : kneeR;
                if (k != null && !IsBroken(k) && EnsureGraph())
                {
                    Break(k, Vector3.down, k.worldCenterOfMass, HitKind.Unknown, Mathf.Clamp01(peak / 22f), true);
                    // Above 18 the other knee also has a 50% chance to break.
                    if (peak > 18f)
                    {
                        var o = k == kneeL ? kneeR : kneeL;
                        if (o != null && !IsBroken(o) && UnityEngine.Random.value < 0.5f)
                            Break(o, Vector3.down, o.worldCenterOfMass, HitKind.Unknown, Mathf.Clamp01(peak / 22f), true);
                    }
                }
            }
            // A hard landing still moving sideways faster than 2.5 rolls on for 0.6 to 1 s along
            // the travel direction.
            if (Cfg.Rolling.Value && hv.magnitude > 2.5f)
                StartLower(NmLower.Roll, UnityEngine.Random.Range(0.6f, 1f), hv.normalized);
        }

        void TryLedgeGrab()
        {
            // A grab needs a head and both hands attached.
            if (head == null || handL == null || handR == null || severed.Contains(handL) || severed.Contains(handR)) return;
            float s = Scale; var fwd = FacingNow();
            var dirs = new[] { fwd, -fwd, Side(fwd), -Side(fwd) };
            var mv = -Flat(torso.velocity);
            // When moving sideways faster than 0.2, the direction opposite the motion is tried
            // first and the facing moves to second, replacing the backward direction.
            if (mv.sqrMagnitude > 0.04f) { dirs[1] = dirs[0]; dirs[0] = mv.normalized; }
            for (int i = 0; i < dirs.Length; i++)
            {
                // Casts down 1.4 scaled units from half a unit above and half a unit out from the
                // head, looking for a top surface in that direction.
                if (!BloodFX.SurfaceRay(head.position + Vector3.up * 0.5f * s + dirs[i] * 0.5f * s, Vector3.down, 1.4f * s, out var hit)) continue;
                // Rejects surfaces whose normal has an upward part below 0.7, which are too steep
                // to hold.
                if (hit.normal.y < 0.7f) continue;
                // The ledge top must sit between just below the torso and 0.6 above the head,
                // within arm's reach.
                if (hit.point.y < torso.position.y - 0.1f * s || hit.point.y > (head.position.y + 0.6f * s)) continue;
                // tuck the grip point to the back edge (hands reach a little way in)
                var gp = hit.point;
                // Steps back toward the body by 0.12 scaled units up to four times, stopping when
                // a cast misses or the height changes by 0.1 or more.
                for (int k = 0; k < 4; k++)
                {
                    if (!BloodFX.SurfaceRay(gp - dirs[i] * 0.12f * s + Vector3.up * 0.3f * s, Vector3.down, 0.5f * s, out var h2)) break;
                    if (!(Mathf.Abs(h2.point.y - gp.y) < 0.1f * s)) break;
                    gp = h2.point;
                }
                // ledgeNormal keeps the search direction, not the surface normal; LedgeStep uses
                // it for leg swing.
                ledgePoint = gp; ledgeNormal = dirs[i];
                var rt = Side(dirs[i]);
                // Hands grip 0.18 scaled units either side of the grip point, across the search
                // direction.
                ledgeL = MakeLedgeGrip(handL, gp - rt * 0.18f * s);
                ledgeR = MakeLedgeGrip(handR, gp + rt * 0.18f * s);
                // A single working grip is enough to hang; when both fail the search stops with no
                // grab.
                if (ledgeL == null && ledgeR == null) break;
                // The hang lasts 1.2 to 3.2 s unless a grip breaks sooner.
                nmL = NmLower.None; StartLower(NmLower.LedgeHang, UnityEngine.Random.Range(1.2f, 3.2f), dirs[i]);
                Diag.Grips++;
                return;
            }
        }

        /// <summary>Soft spring pulling a hand to a fixed world point. Breaks under real load.</summary>
        SpringJoint MakeLedgeGrip(Rigidbody hand, Vector3 point)
        {
            // Returns null for a missing or kinematic hand, since a joint cannot pull a kinematic
            // body.
            if (hand == null || hand.isKinematic) return null;
            var j = hand.gameObject.AddComponent<SpringJoint>();
            j.autoConfigureConnectedAnchor = false;
            j.anchor = Vector3.zero;
            // With no connected body, connectedAnchor is read as a world-space point.
            j.connectedBody = null;
            j.connectedAnchor = point;
            // the whole body hangs off this
            float lift = Mathf.Max(1f, hand.mass + torso.mass * 0.6f);
            j.spring = 260f * lift; j.damper = 18f * lift;
            j.minDistance = 0f;
            // The slack starts at the current distance so the hand is not yanked on attach;
            // LedgeStep then shortens it.
            j.maxDistance = Vector3.Distance(hand.position, point);
            j.enableCollision = false;
            j.breakForce = 900f * lift;
            return j;
        }

        /// <summary>
        /// Unity defers Destroy to the end of the frame, so the references are cleared here so null
        /// checks this frame see no grip.
        /// </summary>
        void ReleaseLedge() { if (ledgeL != null) Destroy(ledgeL); if (ledgeR != null) Destroy(ledgeR); ledgeL = ledgeR = null; }

        void LedgeStep(float t, float total, float dt)
        {
            float s = Scale;
            // A joint that exceeds its break force is destroyed by Unity and then compares equal
            // to null, so two nulls means no hold is left.
            if (ledgeL == null && ledgeR == null) { EndLower(); return; }       // a grip broke
            // Reels each grip in toward 0.03 scaled units at 4 per second, lifting the body
            // against the ledge.
            if (ledgeL != null) ledgeL.maxDistance = Mathf.MoveTowards(ledgeL.maxDistance, 0.03f * s, dt * 4f);
            if (ledgeR != null) ledgeR.maxDistance = Mathf.MoveTowards(ledgeR.maxDistance, 0.03f * s, dt * 4f);
            // KnockDown is renewed each step while hanging.
            if (data.canFall) KnockDown(0.3f);
            if (hip != null)
            {
                float p = t * 7f + noiseSeed;
                var side = Side(ledgeNormal);
                if (kneeL != null) Pull(kneeL, hip.position - Vector3.up * 0.55f * s - side * 0.1f * s + ledgeNormal * 0.15f * Mathf.Sin(p) * s, 22f);
                if (kneeR != null) Pull(kneeR, hip.position - Vector3.up * 0.55f * s + side * 0.1f * s + ledgeNormal * 0.15f * Mathf.Sin(p + 2f) * s, 22f);
            }
            if (head != null) head.AddForce(Vector3.up * 2f, ForceMode.VelocityChange);
            // Ends the hang once its random duration has passed.
            if (t >= total) EndLower();
        }

        void TryTopple()
        {
            // Pushes nmUNext 0.2 s ahead before any checks, so even a rejected topple delays the
            // next upper-body reaction.
            nmUNext = Time.time + 0.2f;
            // Needs stagger speed of at least 0.6 and a stagger direction.
            if (hip == null || staggerSpeed < 0.6f || staggerDir.sqrMagnitude < 0.01f) return;
            float s = Scale; var dir = staggerDir;
            // nothing in front: support leg unblocked
            float lim = 0.75f * s;
            // Toppling requires something within 0.75 scaled units ahead at shin height; with
            // nothing there it returns.
            float clear = SolidCast(hip.position - Vector3.up * 0.18f * s, 0.12f * s, dir, lim);
            if (clear >= lim) return;
            // gap ahead also clear, so a wall doesn't check at exactly its own distance
            float miss = 0.95f * s;
            // A cast at chest height must reach 0.95 without hitting anything, so only a low
            // obstacle trips the unit.
            if (SolidCast(torso.position + Vector3.up * 0.25f * s, 0.12f * s, dir, miss) < miss) return;
            // surface must continue underneath, otherwise we're backing off a
            // lip that's close enough - that reads as falling over by nothing.
            if (!BloodFX.SurfaceRay(hip.position + dir * (clear + 0.15f * s) + Vector3.up * 0.9f * s,
                                    Vector3.down, 1.6f * s, out var about))
                return;

            // support leg cut away from under him: topple forward
            ledgePoint = about.point;      // reuse as the lean target
            // Stagger is cleared and drive stopped so they no longer act on the body.
            staggerTimer = 0f; StopDrive();
            // A 0.9 s topple, of which LowerStep pushes for the first 0.54 s.
            StartLower(NmLower.Topple, 0.9f, dir);
            HoldMuscles(0.05f, 0.6f, 1.2f);
            if (data.canFall) KnockDown(1.3f);
        }

        // ===================================================================
        //  DEATH REFLEXES
        // ===================================================================

        /// <summary>Decide (once per upright bout) whether this ranged unit makes a
        /// last stand. Called where the mortal reaction is chosen from the roll.</summary>
        bool RollLastStand(bool violent)
        {
            // Cleared on every call, so a failed roll also cancels any earlier last stand.
            lastStand = false;
            // Only non-beast ranged units holding a weapon qualify, and only for a non-violent
            // mortal hit.
            if (!NmOn || violent || IsBeast || !brain.IsRanged || !HasWeapon()) return false;
            // The configured chance is a probability; 0.3 gives a last stand about 30% of the
            // time.
            if (UnityEngine.Random.value >= Cfg.LastStandChance.Value) return false;
            lastStand = true;
            // arms armed after the hit-flail has had its moment
            lastStandUntil = Time.time + 999f;      // re-set at hit time
            return true;
        }

        // The arms are armed once the first hit-flail has played out, so the
        // unit doesn't snap straight into "aiming" frame one. The short delay
        // lets the shove read.
        void SetLastStandWindow(float start, float duration)
        {
            // Ends the stand 45% to 70% of the duration after start; start 10 and duration 2 give
            // 10.9 to 11.4.
            if (lastStand) lastStandUntil = start + duration * UnityEngine.Random.Range(0.45f, 0.7f);
        }

        void EuphoriaMortalFixed(float dt)
        {
            if (!NmOn) return;
            float now = Time.time;
            if (lastStand)
            {
                // The stand ends when its window passes or the unit goes down.
                if (now >= lastStandUntil || downed)
                {
                    lastStand = false;
                    // arms are done; the hide sequence has to be able to take
                    // over now, and nothing else gets to restart the firing loop.
                    hideWanted = true;
                    if (data.weaponHandler != null)
                        data.weaponHandler.StopAttacksFor(Mathf.Max(1f, mortalUntil - now) + 2f);
                    BlockWeapons();
                    // and something has to actually come down out of that grip;
                    // the hide animation on its own leaves it there, firing
                    // from under its own arm.
                    if (Holding != null && UnityEngine.Random.value < Cfg.DropWeaponChance.Value)
                    {
                        // Exceptions from letting go are swallowed so the step goes on.
                        try { Holding.LetGoOfAll(); } catch { }
                    }
                }
                else
                {
                    // at whoever hurt it, else whoever is closest
                    var face = FacingNow();
                    OverhaulUnit tgt = null;
                    // The damager is preferred; a dead or unknown damager falls back to the
                    // nearest enemy within 40 scaled units.
                    if (mortalDamager != null && mortalDamager.data != null) tgt = For(mortalDamager.data);
                    if (tgt == null || !tgt.IsAlive) tgt = HeroDirector.NearestEnemy(this, Position, 40f * Scale);
                    if (tgt != null) { var d = Flat(tgt.Position - Position); if (d.sqrMagnitude > 0.01f) face = d.normalized; }
                    // Keeps the current drive direction at 40% speed while turning hard to face
                    // the target.
                    SetDrive(driveDir, driveSpeed * 0.4f, face, 260f, 0.1f, always: true);
                    AimHands(face);
                    // knees keep its balance long enough to stay upright;
                    // the AI weapon handler is gated off until this ends.
                    data.ragdollControl = Mathf.Max(data.ragdollControl, 0.5f);
                }
            }
            // Upper reactions time out at nmUUntil; only head grab, neck grab and tension are
            // stepped here.
            if (nmU != NmUpper.None && !downed)
            {
                if (now >= nmUUntil) { EndUpper(); return; }
                if (nmU == NmUpper.HeadGrab || nmU == NmUpper.NeckGrab || nmU == NmUpper.Tension)
                    UpperStep(now - nmUStart, nmUUntil - nmUStart);
            }
        }

        void EuphoriaDeathStart(bool headshot, bool fromAct)
        {
            // Any running reactions and the last stand are cleared before death reactions begin.
            EndUpper(); EndLower();
            lastStand = false;
            if (NmOn && !IsBeast)
            {
                float now = Time.time;
                // down on his knees first, then over sideways
                if (fromAct && kneesStay && hip != null)
                {
                    BeginKneel();
                    // Backdating the start by 1 s skips the kneel blend-in.
                    kneelStart = now - 1f;     // straight into it, not the blend-in
                    // The kneeling collapse lasts 3.5 to 6 s and is driven by EuphoriaDeadFixed.
                    kneelDeathUntil = now + UnityEngine.Random.Range(3.5f, 6f);
                }
                // kneesStay is used up by this death whether or not a kneel starts.
                kneesStay = false;
                // Headshots have a 55% chance of 1.2 to 2.8 s of leg pedalling.
                if (headshot && UnityEngine.Random.value < 0.55f) pedalUntil = now + UnityEngine.Random.Range(1.2f, 2.8f);
                // Gives at most 4 s of slope pushing, counted only while on a slope.
                tumbleBudget = Cfg.SlopeTumble.Value ? 4f : 0f;
            }
        }

        void EuphoriaDeadFixed(float dt)
        {
            if (!NmOn || torso == null) return;
            float now = Time.time; float s = Scale;
            // the staged collapse from front rank: still up once the first ragdoll
            // settle window closed, so it goes knee first and ends on its side
            if (kneelDeathUntil > now && kneeling)
            {
                // prog is 0 while 5 s or more remain and 1 at the end; 2.5 s left gives 0.5, an
                // angle of 50 and 0.525 for the next value.
                float prog = 1f - Mathf.Clamp01((kneelDeathUntil - now) / 5f);
                KneelPose(FacingNow(), Mathf.Lerp(25f, 75f, prog), Mathf.Lerp(0.9f, 0.15f, prog), 0.12f);
                if (head != null) head.AddForce(Vector3.down * 3f, ForceMode.VelocityChange);
            }
            else if (kneelDeathUntil > 0f && kneeling) { kneelDeathUntil = 0f; EndKneel(); }
            if (pedalUntil > now && hip != null)
            {
                // k fades pedalling from full strength at 1.5 s or more remaining to zero at the
                // end.
                float k = Mathf.Clamp01((pedalUntil - now) / 1.5f);
                float ph = now * 9f + noiseSeed;
                // A near-flat chest vector falls back to world forward so the leg swing still has
                // a direction.
                var f = Flat(Chest); f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
                if (kneeL != null) Pull(kneeL, hip.position + (f * Mathf.Sin(ph) - BodyUp() * 0.6f) * 0.35f * s, 18f * k);
                if (kneeR != null) Pull(kneeR, hip.position + (f * Mathf.Sin(ph + Mathf.PI) - BodyUp() * 0.6f) * 0.35f * s, 18f * k);
                // About 8% of steps add a twitch to the hip.
                if (UnityEngine.Random.value < 0.08f) Twitch(hip, ph, 6f * k);
            }
            // Runs each step until the tumble budget is spent.
            if (tumbleBudget > 0f) SlopeTumble(dt);
        }

        void SlopeTumble(float dt)
        {
            float now = Time.time; float s = Scale;
            // Ground is probed every 0.25 s; steps between probes reuse the stored slope.
            if (now >= nextSlopeProbe)
            {
                nextSlopeProbe = now + 0.25f;
                slopeSteep = 0f;
                // Accepts normals with an upward part between 0.2 and 0.84, slopes of roughly 33
                // to 78 degrees.
                if (BloodFX.GroundBelow(torso.position + Vector3.up * 0.3f * s, 1.2f * s, out _, out var n)
                    && n.y < 0.84f && n.y > 0.2f)
                {
                    var dn = Flat(n);
                    // Steepness is 0 at 0.84 and 1 at 0.44 or below; a normal with 0.64 upward
                    // gives 0.5.
                    if (dn.sqrMagnitude > 0.001f) { slopeDown = dn.normalized; slopeSteep = Mathf.Clamp01((0.84f - n.y) / 0.4f); }
                }
            }
            if (slopeSteep <= 0f) return;
            // Budget drains only on steps where a slope is found.
            tumbleBudget -= dt;
            var v = torso.velocity;
            if (v.magnitude > 7f) return;           // already tumbling, leave it alone
            // Velocity changes are applied every step, scaled by steepness, until the torso passes
            // 7.
            torso.AddForce(slopeDown * 7f * slopeSteep, ForceMode.VelocityChange);
            // Torque about up × slopeDown tips the torso toward the downhill side.
            var axis = Vector3.Cross(Vector3.up, slopeDown);
            torso.AddTorque(axis * 9f * slopeSteep, ForceMode.VelocityChange);
            if (hip != null) hip.AddForce(slopeDown * 4f * slopeSteep, ForceMode.VelocityChange);
        }

        // ===================================================================
        /// <summary>Used by human-by-heart mourning and the relief reading.</summary>
        internal void NoteSad(float seconds) { sadUntil = Mathf.Max(sadUntil, Time.time + seconds); }
        internal void NoteBigHit() { lastBigHit = Time.time; }

        bool FindEyes()
        {
            // Marked searched even when it fails, so the search state is set after every call.
            eyesSearched = true;
            try
            {
                var es = UnitRoot.GetComponentInChildren<EyeSpawner>(true);
                // Returns false when there is no eye spawner or it has spawned no eyes.
                if (es == null || es.spawnedEyes == null || es.spawnedEyes.Count == 0) return false;
                eyeRigs = new System.Collections.Generic.List<EyeRig>();
                for (int i = 0; i < es.spawnedEyes.Count; i++)
                {
                    var g = es.spawnedEyes[i];
                    // Eyes missing their open shape or pupil are skipped.
                    if (g == null || g.open == null || g.pupil == null) continue;
                    var r = new EyeRig { eye = g, pupil = g.pupil, pupilScale = g.pupil.localScale,
                                         pupilGo = g.pupil.gameObject, baseTarget = g.eyeTarget };
                    // An eye counts as left when its parent's local x is negative.
                    r.left = g.transform.parent != null && g.transform.parent.localPosition.x < 0f;

                    // --- overlay shape: a copy of where the eye stands when wide open
                    var oa = g.open.transform;
                    // no non-uniform guard needed: the shapes are all round-ish with
                    // even pivots, so a squashed eyelid still reads as one.
                    var ov = new GameObject("CO_EyeFX");
                    // The overlay sits beside the open-eye object under the same parent and copies
                    // its local transform.
                    ov.transform.SetParent(oa.parent, false);
                    ov.transform.localPosition = oa.localPosition;
                    ov.transform.localRotation = oa.localRotation;
                    ov.transform.localScale = oa.localScale;
                    ov.layer = g.gameObject.layer;
                    r.overlay = ov.transform;

                    // size of the patch to fill. The eye's outer rim is in the bounds
                    // - using the pupil instead trapped every shape down in a tiny middle
                    // on later eyes, where the rim mesh is currently hidden.
                    Renderer rim = null; float rimR = 0f;
                    // The largest renderer outside the pupil is taken as the rim.
                    var everyR = g.open.GetComponentsInChildren<Renderer>(true);
                    for (int ri = 0; ri < everyR.Length; ri++)
                    {
                        if (everyR[ri] == null) continue;
                        if (everyR[ri].transform.IsChildOf(g.pupil)) continue;
                        var ex = everyR[ri].bounds.extents.magnitude;
                        if (ex > rimR) { rimR = ex; rim = everyR[ri]; }
                    }
                    var host = oa.lossyScale;
                    // World extents are divided by the absolute x of the open shape's lossy scale
                    // to get a local radius; extent 0.05 at scale 0.1 gives 0.5, and the floor
                    // avoids dividing by zero.
                    var want = Mathf.Max(0.0001f, Mathf.Abs(host.x));
                    if (rim != null)
                    {
                        var b = rim.bounds;
                        r.radius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)) / want;
                        // The rim centre is stored in the overlay's local space.
                        var lc = r.overlay.InverseTransformPoint(b.center);
                        r.centre = new Vector2(lc.x, lc.y);
                    }
                    else r.radius = 0.5f;

                    // which side of the transform the pupil is on
                    var pup = g.pupil.GetComponentInChildren<Renderer>(true);
                    if (pup != null)
                    {
                        var pc = r.overlay.InverseTransformPoint(pup.bounds.center);
                        var zr = rim != null ? r.overlay.InverseTransformPoint(rim.bounds.center).z : 0f;
                        // frontSign records which side of the rim along local z the pupil lies,
                        // and frontZ keeps the pupil's local depth.
                        r.frontSign = pc.z - zr < 0f ? -1f : 1f;
                        r.frontZ = pc.z;
                    }
                    var src = pup != null ? pup.sharedMaterial : null;
                    // Without a pupil material no shapes can be built, so the eye gets no rig.
                    if (src == null) continue;
                    int layer = ov.layer;
                    r.spiral = Shape("spiral", r, EyeShapes.Spiral, src, r.radius * 0.9f, layer);
                    r.arc    = Shape("arc",    r, EyeShapes.Arc,    src, r.radius * 1.05f, layer);
                    r.brow   = Shape("brow",   r, EyeShapes.Brow,   src, r.radius * 1.15f, layer);
                    if (tearMat == null)
                    {
                        // one shared material for every unit's tears
                        tearMat = new Material(src) { name = "CO_Tear" };
                        // Colour and gloss are only set when the shader has those properties.
                        if (tearMat.HasProperty("_Color")) tearMat.color = new Color(0.45f, 0.75f, 1f, 1f);
                        if (tearMat.HasProperty("_Glossiness")) tearMat.SetFloat("_Glossiness", 0.9f);
                    }
                    r.tear   = Shape("tear",   r, EyeShapes.Tear,   tearMat, r.radius * 0.38f, layer);
                    // The lid reuses the brow shape, drawn slightly smaller at 1.10 of the radius.
                    r.lid    = Shape("lid",    r, EyeShapes.Brow,   src, r.radius * 1.10f, layer);
                    r.strain = Shape("strain", r, EyeShapes.Strain, StrainMat(src), r.radius * 0.9f, layer);
                    r.openT = oa; r.openScale = oa.localScale;
                    eyeRigs.Add(r);
                }
                // Succeeds when at least one eye produced a rig.
                return eyeRigs.Count > 0;
            }
            catch (System.Exception e)
            {
                // never let the eyes take the AI down with them
                eyeRigs = null;
                // Only the first three failures are logged.
                if (eyeErrors++ < 3) Plugin.Log.LogWarning("Expressive eyes: " + e.Message);
                return false;
            }
        }
    }
}

/*
 * Drives how a unit's ragdoll moves as it dies and after it dies, and reacts to near misses and
 * incoming fire. StartThrow applies one-time velocity kicks and stores the throw in the d-prefixed
 * fields. DramaFixed then calls ThrowStep with decaying forces until the throw's length runs out
 * or the unit stops reporting Dead, and EndThrow clears it. Once no throw is active, PostMortem
 * adds a breath and twitches. AirStep and SlamCheck run on the shared airUntil/airStart and
 * slamArmedUntil/prevVel windows, which DramaMortal and DramaHeavyHit also open. NearMiss,
 * UnderFire and AddSuppression feed the Suppression value that FireLine uses to pick voice lines.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Stores the throw kind, start time, length and directions for ThrowStep to use, then
        /// applies the opening impulses. Every impulse is scaled by m = MassFactor * DramaK, and
        /// Kick also multiplies by Scale. For example, with m = 1 and Scale = 1, a Blowback head
        /// gets a velocity change of dir*4.4 + up*1.2.
        /// </summary>
        void StartThrow(Throw t, Vector3 dir, Vector3 face, float length)
        {
            float k = DramaK, m = MassFactor * k;
            // dReachHand is cleared on every call, so only a LastGasp throw leaves a reaching hand
            // for ThrowStep.
            dThrow = t; dStart = Time.time; dLength = length; dDir = dir; dFace = face; dReachHand = null;
            Vector3 up = Vector3.up;
            // up × dir is horizontal and at right angles to dir, so torque about it pitches the
            // top of the body toward dir. If dir is vertical the axis is zero and these torques do
            // nothing.
            Vector3 axis = Vector3.Cross(up, dir);
            Diag.DeathThrows++;
            switch (t)
            {
                case Throw.Blowback:
                    Kick(torso, dir * 3.2f + up * 1.9f, m);
                    Kick(hip, dir * 2.1f + up * 1.6f, m);
                    Kick(head, dir * 4.4f + up * 1.2f, m);
                    // Legs and knees are kicked against dir while the upper body goes with it, so
                    // the body folds and the legs swing up.
                    Kick(legL, -dir * 0.9f + up * 1.6f, m);
                    Kick(legR, -dir * 0.9f + up * 1.6f, m);
                    Kick(kneeL, -dir * 2.6f + up * 2.4f, m);
                    Kick(kneeR, -dir * 2.6f + up * 2.4f, m);
                    torso.AddTorque(axis * 5.0f * m, ForceMode.VelocityChange);
                    // Opening the air window lets DramaFixed run AirStep for the next 1.4 seconds.
                    airUntil = Time.time + 1.4f; airStart = Time.time;
                    break;
                case Throw.SpinOut:
                    // The sign of dSpin sets the spin direction here and in ThrowStep.
                    torso.AddTorque(up * dSpin * 9.0f * m + axis * 1.5f * m, ForceMode.VelocityChange);
                    if (hip != null) hip.AddTorque(up * dSpin * 7.0f * m, ForceMode.VelocityChange);
                    Kick(torso, dir * 1.4f + up * 0.5f, m);
                    Kick(head, dir * 2.0f, m);
                    break;
                case Throw.Crumple:
                    Kick(head, dir * 3.6f + up * 0.6f, m);
                    Kick(torso, dir * 0.5f - up * 1.2f, m);
                    Kick(hip, -up * 1.6f, m);
                    break;
                case Throw.Topple:
                    // dStiff marks that the final MakeLimp() is still owed. ThrowStep calls it
                    // once the body tips past 70°, or EndThrow calls it if the throw ends first.
                    dStiff = true;
                    // MakeLimp gets the configured LimpCorpses value, but never less than 0.8.
                    MakeLimp(Mathf.Max(0.8f, Cfg.LimpCorpses.Value));
                    Kick(torso, dir * 1.5f, m);
                    Kick(head, dir * 2.4f, m);
                    torso.AddTorque(axis * 4.5f * m, ForceMode.VelocityChange);
                    if (hip != null) hip.AddTorque(axis * 3.0f * m, ForceMode.VelocityChange);
                    break;
                case Throw.Twist:
                    torso.AddTorque(up * dSpin * 6.5f * m + face * dSpin * 2.0f * m, ForceMode.VelocityChange);
                    Kick(torso, dir * 1.6f, m);
                    Kick(head, dir * 2.2f + up * 0.4f, m);
                    break;
                case Throw.Launch:
                    // Launch pushes the whole body through Shove instead of kicking parts one by
                    // one, and adds random torque so no two launches spin the same way.
                    Shove(up * 1.6f * m + dir * 1.2f * m, null);
                    torso.AddTorque(axis * 7.5f * m + Random.onUnitSphere * 3.0f * m, ForceMode.VelocityChange);
                    if (hip != null) hip.AddTorque(axis * 5.0f * m + Random.onUnitSphere * 2.0f * m, ForceMode.VelocityChange);
                    airUntil = Time.time + 3.0f; airStart = Time.time;
                    CameraShakeAt(torso.position, 0.35f);
                    break;
                case Throw.Tumble:
                    Kick(torso, dir * 1.6f - up * 0.4f, m);
                    Kick(head, dir * 2.2f - up * 0.3f, m);
                    Kick(kneeL, -dir * 1.4f + up * 1.2f, m);
                    Kick(kneeR, -dir * 1.2f + up * 1.4f, m);
                    torso.AddTorque(axis * 6.5f * m + up * dSpin * 1.5f * m, ForceMode.VelocityChange);
                    if (hip != null) hip.AddTorque(axis * 4.5f * m, ForceMode.VelocityChange);
                    break;
                case Throw.LastGasp:
                    // Picks a hand at random and switches to the other if the pick is null or
                    // severed. If both are unusable, dReachHand stays null and ThrowStep skips the
                    // reach.
                    Rigidbody h = Random.value < 0.5f ? handL : handR;
                    if (h == null || severed.Contains(h)) h = h == handL ? handR : handL;
                    dReachHand = (h != null && !severed.Contains(h)) ? h : null;
                    // The head is pushed back against the facing at 60% strength.
                    Kick(head, -face * 1.2f + up * 0.6f, m * 0.6f);
                    break;
            }
            // Blood spurts only for Blowback and Launch, and only if a hit landed within the last
            // 0.5 s. The spurt starts 0.12*Scale ahead of the torso's centre of mass.
            if ((t == Throw.Blowback || t == Throw.Launch) && Cfg.BloodEnabled.Value && BloodFXFor != null && Time.time - lastHitTime < 0.5f)
                BloodFXFor.Spurt(torso.worldCenterOfMass + dir * 0.12f * Scale, dir, dir, 0.7f, t == Throw.Launch);
            OverhaulManager.ReportDrama(Position, 3f);
        }

        /// <summary>
        /// Applies a mass-independent velocity change scaled by m and Scale. It skips missing,
        /// kinematic or severed parts, so calls with null limbs are harmless.
        /// </summary>
        void Kick(Rigidbody r, Vector3 v, float m)
        {
            if (r != null && !r.isKinematic && !severed.Contains(r))
                r.AddForce(v * m * Scale, ForceMode.VelocityChange);
        }

        /// <summary>
        /// PsycheGuard runs before the DramaK check, so it still runs when drama is turned off. A
        /// throw in progress takes priority over post-mortem motion, and PostMortem is only called
        /// while a breath or twitches are still pending.
        /// </summary>
        void DramaFixed(float dt)
        {
            float k = DramaK;
            PsycheGuard();
            if (k <= 0f || torso == null) return;

            if (dThrow != Throw.None) ThrowStep(k);
            else if (data.Dead)
            {
                if (twitchesLeft > 0 || !breathDone) PostMortem();
            }

            // Slams for dead bodies are checked only inside the armed window. Living bodies
            // qualify when Mortal or when ragdollControl is below 0.3. Outside these cases
            // prevValid is cleared, so the first sample after coming back in is not compared with
            // an old velocity.
            bool helpless = data.Dead || Mortal || data.ragdollControl < 0.3f;
            if (Cfg.AirFlail.Value && helpless && airUntil > Time.time) AirStep(k);
            if (Cfg.GroundSlams.Value && (data.Dead ? Time.time < slamArmedUntil : Mortal || data.ragdollControl < 0.3f)) SlamCheck(k);
            else prevValid = false;
        }

        /// <summary>
        /// Shapes an active throw each step with Acceleration-mode forces scaled by env = (1 -
        /// prog)². For example, prog 0.5 gives env 0.25, so every push fades to nothing by the end
        /// of the throw.
        /// </summary>
        void ThrowStep(float k)
        {
            float tSince = Time.time - dStart;
            // The throw ends before any force is applied once its length has passed or the unit no
            // longer reports Dead.
            if (tSince > dLength || !data.Dead) { EndThrow(); return; }
            float prog = Mathf.Clamp01(tSince / dLength);
            float env = (1f - prog) * (1f - prog);
            Vector3 up = Vector3.up;
            Vector3 axis = Vector3.Cross(up, dDir);
            Vector3 tp = torso.position;
            // axF runs sideways to the facing and sets the left and right offsets of the arm
            // targets.
            Vector3 axF = Vector3.Cross(up, dFace);
            float h = Scale;
            switch (dThrow)
            {
                case Throw.Blowback:
                    torso.AddTorque(axis * 26f * k * env, ForceMode.Acceleration);
                    // Blowback pulls each hand toward a point 0.45h behind, 0.55h above and 0.35h
                    // to the side of the torso, so the arms trail overhead.
                    DeadArm(handL, tp - dDir * 0.45f * h + up * 0.55f * h - axF * 0.35f * h, 55f * k * env);
                    DeadArm(handR, tp - dDir * 0.45f * h + up * 0.55f * h + axF * 0.35f * h, 55f * k * env);
                    break;
                case Throw.SpinOut:
                    torso.AddTorque(up * dSpin * 30f * k * env, ForceMode.Acceleration);
                    SpreadArm(handL, tp, 60f * k * env);
                    SpreadArm(handR, tp, 60f * k * env);
                    // After 35% of the throw, the hip is pushed down so the spin ends in a drop.
                    if (prog > 0.35f && hip != null) hip.AddForce(Vector3.down * 22f * k * env, ForceMode.Acceleration);
                    break;
                case Throw.Crumple:
                    if (hip != null) hip.AddForce(Vector3.down * 30f * k * env, ForceMode.Acceleration);
                    torso.AddForce(Vector3.down * 18f * k * env, ForceMode.Acceleration);
                    // Legs are pushed forward and down while the knees are pushed back, which
                    // buckles the body into a heap.
                    if (legL != null) legL.AddForce((dFace * 9f + Vector3.down * 6f) * k * env, ForceMode.Acceleration);
                    if (legR != null) legR.AddForce((dFace * 9f + Vector3.down * 6f) * k * env, ForceMode.Acceleration);
                    if (kneeL != null) kneeL.AddForce(-dFace * 4f * k * env, ForceMode.Acceleration);
                    if (kneeR != null) kneeR.AddForce(-dFace * 4f * k * env, ForceMode.Acceleration);
                    break;
                case Throw.Topple:
                    torso.AddTorque(axis * 14f * k * env, ForceMode.Acceleration);
                    // Goes limp only once, on the first step where the body's up is more than 70°
                    // from world up.
                    if (Vector3.Angle(BodyUp(), up) > 70f && dStiff) { dStiff = false; MakeLimp(); }
                    break;
                case Throw.Twist:
                    torso.AddTorque(up * dSpin * 16f * k * env, ForceMode.Acceleration);
                    if (prog > 0.2f)
                    {
                        // The knee on the side of the spin leads the fall.
                        Rigidbody lead = dSpin > 0f ? kneeL : kneeR;
                        if (lead != null) lead.AddForce((Vector3.down * 10f - dFace * 6f) * k * env, ForceMode.Acceleration);
                        if (hip != null) hip.AddForce(Vector3.down * 16f * k * env, ForceMode.Acceleration);
                        torso.AddTorque(dFace * dSpin * 12f * k * env, ForceMode.Acceleration);
                    }
                    break;
                case Throw.Tumble:
                    torso.AddTorque(axis * 20f * k * env, ForceMode.Acceleration);
                    DeadArm(handL, tp + dDir * 0.5f * h - axF * 0.3f * h - up * 0.2f * h, 35f * k * env);
                    DeadArm(handR, tp + dDir * 0.5f * h + axF * 0.3f * h - up * 0.2f * h, 35f * k * env);
                    break;
                case Throw.LastGasp:
                    // The reach fades linearly with (1 - prog) rather than with env, so it lasts
                    // longer. At prog 0.5 its strength is 0.5 against env's 0.25.
                    if (dReachHand != null) DeadArm(dReachHand, tp + up * 0.85f * h + dFace * 0.35f * h, 45f * k * (1f - prog));
                    if (head != null) head.AddForce(up * 6f * k * env, ForceMode.Acceleration);
                    break;
                // Launch has no per-step forces. Its motion in the air comes from AirStep.
                case Throw.Launch:
                    break;
            }
        }

        /// <summary>
        /// Works only on a limp body that is not being dragged. It waits at least 0.8 s after death
        /// and until speed falls below 0.6 (sqrMagnitude 0.36), then records settledAt and
        /// schedules the first twitch 0.6 to 2.2 s later.
        /// </summary>
        void PostMortem()
        {
            if (down != DownState.Limp || torso == null || DraggedBy != null) return;
            float t = Time.time;
            if (settledAt <= 0f)
            {
                if (t - DeathTime > 0.8f && torso.velocity.sqrMagnitude < 0.36f)
                {
                    settledAt = t;
                    nextTwitch = t + Random.Range(0.6f, 2.2f);
                }
                return;
            }
            float ts = t - settledAt;
            if (!breathDone)
            {
                if (ts < 0.35f)
                {
                    // sin(ts/0.35·π) rises from 0 to 1 and back over 0.35 s, giving one breath
                    // whose torso push peaks at 9 at 0.175 s.
                    torso.AddForce(Vector3.up * 9f * Mathf.Sin(ts / 0.35f * 3.14159f), ForceMode.Acceleration);
                    if (head != null) head.AddForce(Vector3.up * 5f * Mathf.Sin(ts / 0.35f * 3.14159f), ForceMode.Acceleration);
                }
                else breathDone = true;
            }
            if (twitchesLeft > 0 && t >= nextTwitch)
            {
                twitchesLeft--;
                nextTwitch = t + Random.Range(0.4f, 1.8f);
                // The integer Random.Range excludes its upper bound, so one of the four limbs is
                // chosen.
                Rigidbody part = Random.Range(0, 4) switch { 0 => kneeL, 1 => kneeR, 2 => handL, _ => handR };
                if (part != null && !severed.Contains(part) && !part.isKinematic)
                {
                    part.AddForce((Random.onUnitSphere * 0.9f + Vector3.up * 0.5f) * Scale, ForceMode.VelocityChange);
                    part.AddTorque(Random.onUnitSphere * 4f, ForceMode.VelocityChange);
                }
            }
        }

        /// <summary>
        /// If a Topple ends before the body has tipped far enough, the owed MakeLimp is done here,
        /// but only for a unit that is still dead.
        /// </summary>
        void EndThrow()
        {
            if (dStiff) { dStiff = false; if (data != null && data.Dead) MakeLimp(); }
            dThrow = Throw.None;
            dReachHand = null;
        }

        /// <summary>
        /// Hands that are gripping, missing or severed are left alone. A kp of 0.01 or less means
        /// the envelope has faded, so nothing is pulled.
        /// </summary>
        void DeadArm(Rigidbody hand, Vector3 target, float kp)
        {
            if (hand == null || severed.Contains(hand) || HasGrip(hand) || kp <= 0.01f) return;
            Pull(hand, target, kp);
        }

        /// <summary>
        /// Pulls the hand 0.75*Scale outward from the chest on the horizontal line it already lies
        /// on, and 0.15*Scale up. A hand straight above or below the chest gets a random horizontal
        /// direction instead.
        /// </summary>
        void SpreadArm(Rigidbody hand, Vector3 chest, float kp)
        {
            if (hand == null || severed.Contains(hand) || HasGrip(hand)) return;
            Vector3 d = Flat(hand.position - chest);
            if (d.sqrMagnitude < 0.0001f) d = Flat(Random.onUnitSphere);
            Pull(hand, chest + d.normalized * 0.75f * Scale + Vector3.up * 0.15f * Scale, kp);
        }

        /// <summary>
        /// The ground probe under the hip runs at most every 0.05 s, with depth max(0.35,
        /// 0.45*standHeight). Finding ground more than 0.35 s into the window cuts airUntil to 0.1
        /// s away, which ends the flail soon after landing.
        /// </summary>
        void AirStep(float k)
        {
            float t = Time.time;
            if (t >= nextAirCheck)
            {
                nextAirCheck = t + 0.05f;
                bool ground = hip != null && BloodFX.GroundBelow(hip.position, Mathf.Max(0.35f, standHeight * 0.45f), out _, out _);
                // The body does not count as airborne during the first 0.06 s, so a body that has
                // not left the ground yet does not flail.
                airborne = !ground && t - airStart > 0.06f;
                if (ground && t - airStart > 0.35f) airUntil = Mathf.Min(airUntil, t + 0.1f);
            }
            if (!airborne) return;

            float t0 = t - airStart;
            // env ramps up over the first 0.2 s and down over the last third of a second. For
            // example, t0 = 0.1 gives 0.5 at the start.
            float env = Mathf.Clamp01(t0 * 5f) * Mathf.Clamp01((airUntil - t) * 3f);
            if (env <= 0.01f) return;
            // The flail direction is horizontal velocity, falling back to the stored facing and
            // then to the current facing. lat falls back to world up when the body's up is
            // parallel to it.
            Vector3 along = Flat(torso.velocity);
            along = along.sqrMagnitude > 0.01f ? along.normalized : dFace;
            if (along.sqrMagnitude < 0.01f) along = FacingNow();
            Vector3 up = BodyUp();
            Vector3 lat = Vector3.Cross(up, along);
            if (lat.sqrMagnitude < 0.01f) lat = Vector3.Cross(Vector3.up, along);
            lat.Normalize();
            Vector3 tp = torso.position;
            float h = Scale;
            // Hands circle at 11 rad/s and legs at 8.5 rad/s. noiseSeed offsets the phase for each
            // unit, and the π offsets keep left and right limbs opposite each other.
            float ph = t0 * 11f + noiseSeed;
            float f = 50f * k * env;
            WindHand(handL, tp - lat * 0.28f * h, up, along, ph, f);
            WindHand(handR, tp + lat * 0.28f * h, up, along, ph + 3.14159f, f);
            if (hip != null)
            {
                Vector3 hp = hip.position;
                float ph2 = t0 * 8.5f + noiseSeed * 0.7f;
                Kicker(kneeL, hp - lat * 0.12f * h, up, along, ph2, 32f * k * env);
                Kicker(kneeR, hp + lat * 0.12f * h, up, along, ph2 + 3.14159f, 32f * k * env);
            }
            if (head != null)
                head.AddForce(along * Mathf.Sin(ph * 0.5f) * 3f * k * env, ForceMode.Acceleration);
        }

        /// <summary>
        /// The target lies on a circle of radius 0.55*Scale around the shoulder in the plane of up
        /// and fwd. Phase 0 is straight up and π/2 is forward.
        /// </summary>
        void WindHand(Rigidbody hand, Vector3 shoulder, Vector3 up, Vector3 fwd, float phase, float kp)
        {
            if (hand == null || severed.Contains(hand) || HasGrip(hand)) return;
            Vector3 p = shoulder + (up * Mathf.Cos(phase) + fwd * Mathf.Sin(phase)) * 0.55f * Scale;
            Pull(hand, p, kp);
        }

        /// <summary>
        /// The foot target hangs 0.5*Scale below the hip, swings ±0.3*Scale along fwd, and lifts up
        /// to 0.22*Scale during the half of the cycle where cos is positive.
        /// </summary>
        void Kicker(Rigidbody foot, Vector3 hipPos, Vector3 up, Vector3 fwd, float phase, float kp)
        {
            if (foot == null || severed.Contains(foot)) return;
            Vector3 p = hipPos - up * 0.5f * Scale + fwd * Mathf.Sin(phase) * 0.3f * Scale
                      + up * Mathf.Max(0f, Mathf.Cos(phase)) * 0.22f * Scale;
            Pull(foot, p, kp);
        }

        /// <summary>
        /// Detects an impact from two successive torso velocities. The earlier speed must exceed
        /// 5.5*√Scale (5.5 at Scale 1, 11 at Scale 4). The change dv must exceed 45% of that speed
        /// and point against it, with cosine below −0.35. For example, 8 down then 1 down gives dv
        /// = 7 up, 7 &gt; 3.6 and dot −56 &lt; −19.6, so it is a slam.
        /// </summary>
        void SlamCheck(float k)
        {
            Vector3 vel = torso.velocity;
            // While dragged, no slam fires, but prevVel keeps updating.
            if (prevValid && DraggedBy == null)
            {
                float speed = prevVel.magnitude;
                float threshold = 5.5f * Mathf.Sqrt(Scale);
                if (speed > threshold && Time.time >= nextSlam && slamCount < 3)
                {
                    Vector3 dv = vel - prevVel;
                    float dvm = dv.magnitude;
                    if (dvm > speed * 0.45f && Vector3.Dot(dv, prevVel) < -0.35f * dvm * speed)
                        Slam(prevVel, speed, threshold, k);
                }
            }
            prevVel = vel;
            prevValid = true;
        }

        /// <summary>
        /// s measures severity from 0 to 1 over the 9 m/s above the threshold. For example, speed
        /// 10 with threshold 5.5 gives s = 0.5: thud volume 0.8, meat sound at 0.65, a fracture on
        /// a dead first slam, but no hit stop or dramatic-death call.
        /// </summary>
        void Slam(Vector3 vel, float speed, float threshold, float k)
        {
            slamCount++;
            nextSlam = Time.time + 0.3f;
            Diag.Slams++;
            float s = Mathf.Clamp01((speed - threshold) / 9f);
            Vector3 p = torso.position;
            Vector3 dirN = vel.normalized;
            Sfx.Play(Sfx.Kind.Thud, p, Mathf.Lerp(0.6f, 1.0f, s));
            if (s > 0.2f) Sfx.Play(Sfx.Kind.Meat, p, 0.4f + 0.5f * s, 0.015f);
            // Fractures, hit stop and the dramatic-death call happen only on the first slam.
            if (s > 0.45f && slamCount == 1 && data.Dead) TryFracture(HitKind.Unknown, 0.25f + 0.6f * s, 1f, false, 0f, dirN, p, torso, true);
            if (Cfg.BloodEnabled.Value && BloodFXFor != null && BloodLevel > 0.2f) BloodFXFor.Spatter(p, dirN, 0.25f + 0.5f * s, HitKind.Heavy, Scale);
            // Bounce strength is divided by slamCount, so the second slam bounces at half strength
            // and the third at a third. slamCount < 3 in SlamCheck caps the count.
            float bk = Mathf.Clamp(Cfg.SlamBounce.Value, 0f, 3f) * k / slamCount;
            if (bk > 0f)
            {
                Vector3 flat = Flat(vel);
                Vector3 lateral = flat.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, flat.normalized) : Flat(Random.onUnitSphere).normalized;
                float amp = Mathf.Clamp01(s * 1.5f);
                // Upward bounce is capped at 2.6 and spin at 7 before bk and amp scale them.
                torso.AddForce(Vector3.up * Mathf.Min(speed * 0.16f, 2.6f) * bk * amp, ForceMode.VelocityChange);
                torso.AddTorque((lateral * Mathf.Min(speed * 0.4f, 7f) + Random.onUnitSphere * 2f) * bk * (0.2f + amp * 0.8f), ForceMode.VelocityChange);
                Splay(handL, p, s, bk);
                Splay(handR, p, s, bk);
                Splay(kneeL, p, s, bk);
                Splay(kneeR, p, s, bk);
                Splay(head, p, s * 0.6f, bk);
            }
            CameraShakeAt(p, 0.12f + 0.4f * s);
            if (!NoDust) ImpactFX.Slam(p - Vector3.up * 0.15f * Scale, s);
            if (s > 0.6f && slamCount == 1) Cinematics.HitStop(p, s * 0.6f);
            OverhaulManager.ReportDrama(p, 2f + 3f * s);
            if (s > 0.55f && slamCount == 1) Cinematics.DramaticDeath(p, 0.6f);
        }

        /// <summary>
        /// Pushes a part outward from the impact point and up, with strength (0.25 + s) * k, where
        /// k is the bounce factor. A part sitting exactly on the centre gets a random direction.
        /// </summary>
        void Splay(Rigidbody r, Vector3 center, float s, float k)
        {
            if (r == null || r.isKinematic || severed.Contains(r)) return;
            Vector3 from = r.position - center;
            from = from.sqrMagnitude > 0.0001f ? from.normalized : Random.onUnitSphere;
            r.AddForce((from * 2.2f + Vector3.up * 1.2f) * (0.25f + s) * k, ForceMode.VelocityChange);
        }

        static void CameraShakeAt(Vector3 pos, float amount) => Cinematics.Shake(pos, amount);

        /// <summary>
        /// Either throws the dying unit backward in one burst or gives a smaller kick for its death
        /// style and then starts a flail. The burst needs a real, non-bleed, forceful hit on a Reel
        /// or Stumble unit. It fires with chance 0.3 * DeathThrowChance * min(1.6, k), which is 30%
        /// at k = 1 and chance 1.
        /// </summary>
        void DramaMortal(Vector3 dir)
        {
            float k = DramaK;
            if (k <= 0f || torso == null) return;
            float m = MassFactor * k;
            Vector3 up = Vector3.up;
            Vector3 axis = Vector3.Cross(up, dir);

            HitKind kind = HitContext.Has ? HitContext.Kind : HitKind.Unknown;
            bool propose = Cfg.DeathThrows.Value && HitContext.Has && !HitContext.BleedTick && (style == DeathStyle.Reel || style == DeathStyle.Stumble);
            bool forceful = kind == HitKind.Bullet || kind == HitKind.Pierce || kind == HitKind.Melee || kind == HitKind.HeavyMelee;
            if (propose && forceful && hip != null && Cfg.DownedMax.Value > 0.1f && Random.value < 0.3f * Cfg.DeathThrowChance.Value * Mathf.Min(1.6f, k))
            {
                Kick(torso, dir * 3.0f + up * 1.7f, m);
                Kick(hip, dir * 2.0f + up * 1.4f, m);
                Kick(head, dir * 4.0f + up * 1.0f, m);
                Kick(legL, -dir * 0.8f + up * 1.4f, m);
                Kick(legR, -dir * 0.8f + up * 1.4f, m);
                Kick(kneeL, -dir * 2.4f + up * 2.2f, m);
                Kick(kneeR, -dir * 2.4f + up * 2.2f, m);
                torso.AddTorque(axis * 4.5f * m, ForceMode.VelocityChange);
                dFace = FacingNow();
                airStart = Time.time;
                airUntil = Time.time + 1.3f;
                // The burst arms slam detection for 3 s and resets the velocity sample. It returns
                // before StartFlail, so the two branches never both run.
                slamArmedUntil = Time.time + 3f;
                prevValid = false;
                mortalUntil = Time.time + 0.05f;
                Diag.DeathThrows++;
                Cinematics.DramaticDeath(Position, 1f);
                return;
            }

            switch (style)
            {
                case DeathStyle.Reel:
                    Kick(torso, dir * 1.4f + up * 0.3f, m);
                    Kick(head, dir * 2.4f + up * 0.5f, m);
                    torso.AddTorque(axis * 2.5f * m, ForceMode.VelocityChange);
                    break;
                case DeathStyle.Spin:
                    torso.AddTorque(up * spinSign * 7f * m, ForceMode.VelocityChange);
                    if (hip != null) hip.AddTorque(up * spinSign * 4f * m, ForceMode.VelocityChange);
                    break;
                case DeathStyle.Knees:
                    Kick(hip, -up * 1.5f, m);
                    Kick(head, dir * 1.8f, m);
                    break;
                case DeathStyle.Stumble:
                    Kick(torso, -dir * 0.6f, m);
                    Kick(head, dir * 1.6f + up * 0.4f, m);
                    break;
                default:
                    Kick(head, dir * 1.8f, m);
                    break;
            }
            StartFlail(dir, 0.9f + 0.3f * k, 1.3f + 0.3f * k);
            Cinematics.DramaticDeath(Position, 0.5f);
        }

        /// <summary>
        /// Reacts only to Heavy hits, or to explosions whose prox is above 0.25. Heavy hits get
        /// full weight; explosions are weighted by prox, so prox 0.5 gives half the torque and a
        /// shake of 0.4.
        /// </summary>
        void DramaHeavyHit(HitKind kind, float prox, Vector3 dir)
        {
            float k = DramaK;
            if (k <= 0f || torso == null) return;
            if (kind != HitKind.Heavy && !(kind == HitKind.Explosion && prox > 0.25f)) return;
            float m = MassFactor * k;
            Vector3 flat = Flat(dir);
            // A vertical hit direction has no horizontal part, so a random horizontal direction is
            // used instead.
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : Flat(Random.onUnitSphere).normalized;
            Vector3 axis = Vector3.Cross(Vector3.up, flat);
            float w = kind == HitKind.Heavy ? 1f : Mathf.Clamp01(prox);
            torso.AddTorque((axis * 5f + Random.onUnitSphere * 2f) * m * w, ForceMode.VelocityChange);
            airUntil = Time.time + 3.0f;
            airStart = Time.time;
            // Max keeps any longer slam window that is already open. Clearing prevValid stops the
            // next sample from being compared with the velocity from before the hit.
            slamArmedUntil = Mathf.Max(slamArmedUntil, Time.time + 5f);
            prevValid = false;
            CameraShakeAt(torso.position, 0.25f + 0.3f * w);
        }

        void ResetTactics()
        {
            EndPosture();
            Suppression = 0f;
            flinchUntil = 0f;
            pendingProneAt = 0f;
            coverHidden = false;
            if (coverKneel) coverKneel = false;
        }

        /// <summary>
        /// Positive amounts for artillery are scaled by clamp01(ArtilleryNerve + 0.1). The result
        /// is multiplied by the gains and Suppression is clamped to 0..1. For example, 0.3 plus
        /// 0.22 at gain 1 gives 0.52 and adds 0.0264 stress. Negative amounts lower suppression and
        /// add no stress.
        /// </summary>
        void AddSuppression(float amount)
        {
            if (amount > 0f && IsArtillery) amount *= Mathf.Clamp01(Cfg.ArtilleryNerve.Value + 0.1f);
            Suppression = Mathf.Clamp01(Suppression + amount * Mathf.Max(0f, Cfg.SuppressionGain.Value) * SuppressionGainMul);
            if (amount > 0f) AddStress(amount * 0.12f);
        }

        // A bullet passed near a squad.
        internal static void NearMiss(Vector3 point, Vector3 normal, Vector3 velocity, Rigidbody struck, int shooterTeam = -1)
        {
            // tacNear is cleared and refilled with the units the manager finds within 3 units of
            // the point.
            tacNear.Clear();
            OverhaulManager.Query(point, 3f, tacNear);

            // If the struck body belongs to a nearby unit, this was a hit rather than a miss, so
            // the miss dust and whiz are skipped.
            bool own = false;
            if (struck != null)
            {
                for (int i = 0; i < tacNear.Count; i++)
                    if (tacNear[i] != null && tacNear[i].Owns(struck)) { own = true; break; }
            }
            if (!own)
            {
                ImpactFX.Kick(point, normal, velocity);
                Camera cam = Cinematics.ActiveCamera;
                // The whiz plays only within 7 units of the camera (49 is 7 squared), with a 60%
                // chance.
                if (cam != null && (cam.transform.position - point).sqrMagnitude < 49f && Random.value < 0.6f) Sfx.Play(Sfx.Kind.Whiz, point, 0.8f);
            }

            if (!TacticsOn || !Cfg.Flinches.Value) return;
            Vector3 outward = velocity.sqrMagnitude > 0.01f ? -velocity.normalized : Vector3.zero;
            for (int i = 0; i < tacNear.Count; i++)
            {
                OverhaulUnit u = tacNear[i];
                if (u == null || !u.IsAlive || u.torso == null) continue;
                if (struck != null && u.Owns(struck)) continue;
                // When the shooter's team is known, its own units do not flinch.
                if (shooterTeam >= 0 && u.unit != null && (int)u.unit.Team == shooterTeam) continue;
                float d = Vector3.Distance(u.torso.position, point);
                // Falloff is linear from 1 at the point to 0 at 2.6*Scale. For example, d = 1.3 at
                // Scale 1 gives f = 0.5: suppression +0.16, flinch 0.675 and voice chance 0.175. A
                // unit must also have been found by the 3-unit query.
                float range = 2.6f * u.Scale;
                if (d > range) continue;
                float f = 1f - d / range;
                u.AddSuppression(0.22f * f + 0.05f);
                u.Flinch(outward.sqrMagnitude > 0.01f ? outward : Flat(point - u.torso.position), 0.35f + 0.65f * f);
                u.FireLine(0.25f * f + 0.05f);
            }
        }

        // Being the one being shot at gets attention, even on a miss.
        internal void UnderFire(OverhaulUnit shooter)
        {
            // Each call adds 0.1 suppression. Above 0.45 there is a 25% chance of a flinch toward
            // the shooter on the flat.
            if (!TacticsOn || !IsAlive) return;
            AddSuppression(0.1f);
            if (Suppression > 0.45f && shooter != null && Random.value < 0.25f) Flinch(Flat(shooter.Position - Position), 0.3f);
            FireLine(0.05f);
        }

        /// <summary>
        /// Once suppression is above 0.35, tries an under-fire voice line at most once every 5 to 9
        /// seconds, at the given chance plus 0.15.
        /// </summary>
        void FireLine(float chance)
        {
            if (Suppression > 0.35f && Time.time >= nextFireLine)
            {
                nextFireLine = Time.time + Random.Range(5f, 9f);
                Voice(Line.UnderFire, SayUnderFire, chance + 0.15f);
            }
        }
    }
}

/*
 * Drives a downed unit's ragdoll with forces and also holds its blood, weight, flail and AI-drive
 * helpers. DeathCrawlStep runs the crawl as a state machine kept in the c-prefixed fields: a beat,
 * an optional roll onto the belly, a hand-over-hand crawl toward cTarget or a wall, a reach up the
 * wall, and a final reach. The crawl finishes by calling EndDeathCrawl and zeroing downTimer.
 * CrawlCycle and PlantHand share cPlant and cPlantHand, and ReleasePlant must run before a new
 * plant or any phase change. The drive methods store intents that ApplyDrive and DriveLate later
 * write into the unit's GeneralInput.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // --- death crawl (fully physics) ------------------------------

        private void DeathCrawlStep(float dt)
        {
            // The crawl needs a torso, a hip and at least one hand. Without them it ends at once
            // and downTimer is cleared so the downed state does not linger.
            if (torso == null || hip == null || (handL == null && handR == null))
            {
                EndDeathCrawl();
                downTimer = 0f;
                return;
            }
            // t counts seconds from cPhaseStart, and every phase below times itself by it.
            float now = Time.time, t = now - cPhaseStart;
            // The 0.05 floor keeps every crawl force from reaching zero or flipping sign when the
            // config value is zero or negative.
            float s = Mathf.Max(0.05f, Cfg.CrawlStrength.Value);
            MaybeGurgle(0.5f);
            // Drama is reported at most once per second, with weight 4 at the unit's position.
            if (now >= cNextDrama) { cNextDrama = now + 1f; OverhaulManager.ReportDrama(Position, 4f); }
            switch (cPhase)
            {
                case CrawlPhase.Beat:
                    // Only during the last 40% of the beat is the head lifted, so the body lies
                    // still first.
                    if (t > cBeat * 0.6f && head != null) head.AddForce(Vector3.up * 6f * s, ForceMode.Acceleration);
                    // A chest whose dot with world up is above 0.25 means the unit lies face up
                    // and must roll before it can crawl.
                    if (t >= cBeat) Phase(Vector3.Dot(Chest, Vector3.up) > 0.25f ? CrawlPhase.Roll : CrawlPhase.Crawl);
                    break;
                case CrawlPhase.Roll:
                {
                    Vector3 up = BodyUp();
                    Vector3 head2 = Chest;
                    // side picks one roll direction from the sign of (Chest × down)·up. rate is
                    // the current spin about the body axis and damps the torque: with side 1 and
                    // rate 2 the torso gets (16 − 6)·s = 10·s.
                    float side = Vector3.Dot(Vector3.Cross(head2, Vector3.down), up) >= 0f ? 1f : -1f;
                    float rate = Vector3.Dot(torso.angularVelocity, up);
                    torso.AddTorque(up * (side * 16f - rate * 3f) * s, ForceMode.Acceleration);
                    if (hip != null) hip.AddTorque(up * (side * 11f - Vector3.Dot(hip.angularVelocity, up) * 2f) * s, ForceMode.Acceleration);
                    // The roll ends once the chest faces down (dot below −0.25), or after 1.4 s
                    // even if it never got there.
                    if (Vector3.Dot(head2, Vector3.up) < -0.25f || t > 1.4f) Phase(CrawlPhase.Crawl);
                    break;
                }
                case CrawlPhase.Crawl:
                {
                    // Flat removes height, so the target counts as reached by horizontal distance
                    // alone.
                    Vector3 toTarget = Flat(cTarget - torso.position);
                    float dist = toTarget.magnitude;
                    // For a wall target, passed is true when the torso is closer than 0.8 Scale to
                    // the wall plane along its normal, or behind it.
                    bool passed = cToWall && Vector3.Dot(torso.position - cWallPoint, cWallNormal) < 0.8f * Scale;
                    if (dist < 0.5f * Scale || passed)
                    {
                        ReleasePlant();
                        if (cToWall)
                        {
                            // The ground height under the torso is stored for CrawlWall. When
                            // nothing is found within 2 Scale below, it falls back to 0.25 Scale
                            // under the torso.
                            cGroundY = BloodFX.GroundBelow(torso.position + Vector3.up * 0.3f * Scale, 2f * Scale, out Vector3 gp, out _) ? gp.y : torso.position.y - 0.25f * Scale;
                            Phase(CrawlPhase.Wall);
                        }
                        else Phase(CrawlPhase.Last);
                    }
                    else if (now >= cEnd)
                    {
                        ReleasePlant();
                        Phase(CrawlPhase.Last);
                    }
                    else
                    {
                        // Strength is full until 3 s before cEnd and then fades to 0.4. With 1.5 s
                        // left, fade = 0.5·0.6 + 0.4 = 0.7.
                        float fade = Mathf.Clamp01((cEnd - now) / 3f) * 0.6f + 0.4f;
                        CrawlCycle(toTarget / Mathf.Max(0.001f, dist), s * fade, dt);
                    }
                    break;
                }
                case CrawlPhase.Wall:
                    CrawlWall(t, s);
                    break;
                case CrawlPhase.Last:
                {
                    float dur = 1.6f;
                    // The reaching hand is chosen once and kept, with the right hand preferred.
                    if (cReach == null) cReach = handR != null ? handR : handL;
                    if (t < dur && cReach != null)
                    {
                        float fr = t / dur;
                        Vector3 outDir;
                        if (!cToWall) { Vector3 td = Flat(cTarget - torso.position); outDir = td.normalized; }
                        else outDir = -cWallNormal;
                        // When the target lies almost straight below the torso, the flattened
                        // body-up axis stands in as the reach direction.
                        if (outDir.sqrMagnitude < 0.01f) { Vector3 down = Flat(BodyUp()); outDir = down.normalized; }
                        float wob = now * 12f;
                        // Each axis of Perlin noise minus 0.5 gives roughly ±0.05 Scale of jitter,
                        // which makes the reaching hand tremble.
                        Vector3 fan = new Vector3(Mathf.PerlinNoise(wob, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, wob) - 0.5f, Mathf.PerlinNoise(wob, 1.9f) - 0.5f) * 0.1f * Scale;
                        // Over 1.6 s the pull strength falls linearly from 55·s to 0, and the
                        // hand's target height drops from 0.3 to 0.05 Scale.
                        Pull(cReach, torso.position + outDir * 0.6f * Scale + Vector3.up * Mathf.Lerp(0.3f, 0.05f, fr) * Scale + fan, 55f * (1f - fr) * s);
                        if (head != null) head.AddForce(Vector3.up * 5f * (1f - fr) * s, ForceMode.Acceleration);
                    }
                    else { EndDeathCrawl(); downTimer = 0f; }
                    break;
                }
            }
            // Wounds are clutched in every phase except Crawl, where CrawlCycle is using the
            // hands.
            if (Cfg.WoundClutch.Value && cPhase != CrawlPhase.Crawl) ClutchWounds(0.4f);
        }

        private void CrawlCycle(Vector3 dir, float str, float dt)
        {
            // The cycle period shortens from 1.6 s at strength 0 to 1.05 s at strength 1 or more.
            float cycle = Mathf.Lerp(1.6f, 1.05f, Mathf.Clamp01(str));
            cCycle += dt / cycle;
            // cCycle runs from 0 to 1. Each wrap swaps hands and drops the old plant, so only one
            // hand is ever pinned.
            if (cCycle >= 1f) { cCycle -= 1f; cLeft = !cLeft; ReleasePlant(); }
            // A missing hand is replaced by the other one, so a one-armed unit crawls with the
            // same hand every cycle.
            Rigidbody hand = cLeft ? (handL != null ? handL : handR) : (handR != null ? handR : handL);
            if (hand == null) return;
            if (rigs == null) CacheRigs();
            Vector3 up = BodyUp();

            Vector3 flat = Flat(up);
            if (flat.sqrMagnitude > 0.01f)
            {
                // The y part of the cross product is the sine of the yaw error between body facing
                // and travel direction. It steers torso and hip, with damping on their yaw spin.
                float ang = Vector3.Cross(flat.normalized, dir).y;
                torso.AddTorque(Vector3.up * (ang * 12f - torso.angularVelocity.y * 2f) * str, ForceMode.Acceleration);
                hip.AddTorque(Vector3.up * (ang * 7f - hip.angularVelocity.y * 1.5f) * str, ForceMode.Acceleration);
            }

            Vector3 chest = torso.position + up * 0.12f * Scale;
            // For the first 42% of the cycle the hand reaches forward from 0.2 to 0.7 Scale on an
            // arc. Its height peaks at 0.13 Scale when k = 0.5 and starts and ends at −0.05 Scale.
            if (cCycle < 0.42f)
            {
                float k = cCycle / 0.42f;
                Vector3 dest = chest + dir * Mathf.Lerp(0.2f, 0.7f, k) * Scale +
                               Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.18f - 0.05f) * Scale;
                Pull(hand, dest, 75f * str);
                if (head != null) head.AddForce(Vector3.up * 9f * str, ForceMode.Acceleration);
                torso.AddForce(Vector3.up * 2f * str, ForceMode.Acceleration);
            }
            else
            {
                // For the rest of the cycle the hand is planted once per swap. If no ground was
                // found, cPlant stays null and planting is retried every frame.
                if (cPlant == null || cPlantHand != hand) PlantHand(hand, dir);
                Vector3 anchor = cPlant != null ? cPlantPoint : hand.position;
                Vector3 lean = Flat(anchor - torso.position);
                // The push mixes 60% travel direction with 40% pull toward the planted hand, so
                // the body drags itself over its anchor.
                Vector3 pushDir = lean.sqrMagnitude > 0.0001f ? (dir * 0.6f + lean.normalized * 0.4f).normalized : dir;
                // Pushing stops while flat speed is 0.75 Scale or more, which caps crawl speed.
                if (Flat(torso.velocity).magnitude < 0.75f * Scale)
                {
                    Vector3 force = pushDir * 13f * str + Vector3.up * 1.5f * str;
                    for (int i = 0; i < rigs.Length; i++)
                    {
                        Rigidbody r = rigs[i];
                        // Only parts with rigSupport of at least 1 are pushed. The reaching hand
                        // and kinematic or severed parts are left out.
                        if (r == null || r == hand || rigSupport[i] < 1f || r.isKinematic || severed.Contains(r)) continue;
                        r.AddForce(force, ForceMode.Acceleration);
                    }
                }

                // The knee opposite the active hand shoves backward and up, like a leg kick.
                Rigidbody knee = cLeft ? kneeR : kneeL;
                if (knee != null) knee.AddForce(-dir * 5f * str + Vector3.up * 2f * str, ForceMode.Acceleration);
                if (head != null) head.AddForce(Vector3.up * 5f * str, ForceMode.Acceleration);
                Twitch(cLeft ? legL : legR, Time.time * 1.7f + noiseSeed, 2f * str);
            }
        }

        private void PlantHand(Rigidbody hand, Vector3 dir)
        {
            // Any older joint is removed first, so a hand never holds two planted joints.
            ReleasePlant();
            // The probe starts 0.3 Scale above the hand and searches 1 Scale down. If it finds
            // nothing, the hand stays free.
            if (!BloodFX.GroundBelow(hand.position + Vector3.up * 0.3f * Scale, 1f * Scale, out Vector3 pos, out Vector3 normal))
                return;
            cPlantPoint = pos + normal * 0.03f * Scale;
            SpringJoint j = hand.gameObject.AddComponent<SpringJoint>();
            j.autoConfigureConnectedAnchor = false;
            j.anchor = Vector3.zero;
            // A null connectedBody anchors the spring to world space at cPlantPoint.
            j.connectedBody = null;
            j.connectedAnchor = cPlantPoint;
            // load is at least 1 and scales spring, damper and break force. For a hand of mass 1
            // and a torso of mass 5, load = 3, spring = 780 and breakForce = 2700.
            float load = Mathf.Max(1f, hand.mass + torso.mass * 0.4f);
            j.spring = 260f * load;
            j.damper = 22f * load;
            j.minDistance = 0f;
            // A 0.02 Scale slack pins the hand almost rigidly to the ground point.
            j.maxDistance = 0.02f * Scale;
            j.enableCollision = false;
            j.breakForce = 900f * load;
            cPlant = j;
            cPlantHand = hand;
            // A handprint is left 55% of the time, and only when BloodLevel is above 0.3.
            if (Cfg.Handprints.Value && BloodFXFor != null && BloodLevel > 0.3f && UnityEngine.Random.value < 0.55f)
                BloodFXFor.Handprint(pos, normal, dir, 0.2f * Scale);
        }

        private void ReleasePlant()
        {
            // The fields are cleared right away, so callers see no plant even before the component
            // is gone.
            if (cPlant != null) Destroy(cPlant);
            cPlant = null;
            cPlantHand = null;
        }

        // --- reaching up a wall ---------------------------------------

        private void CrawlWall(float t, float str)
        {
            const float dur = 2.6f;
            float fr = Mathf.Clamp01(t / dur);
            // After 2.6 s on the wall, the grips are released and the final reach takes over.
            if (t >= dur) { ReleaseGrips(); Phase(CrawlPhase.Last); return; }

            // wallPlane is the torso position projected onto the wall plane along cWallNormal.
            Vector3 wallPlane = torso.position + cWallNormal * Vector3.Dot(cWallPoint - torso.position, cWallNormal);
            Vector3 wallChest = wallPlane + cWallNormal * 0.3f * Scale;
            // The chest target sits 0.3 Scale out from the wall and sinks from 0.42 to 0.22 Scale
            // above the stored ground height as the phase runs.
            wallChest.y = cGroundY + Mathf.Lerp(0.42f, 0.22f, fr) * Scale;
            Vector3 toChest = wallChest - torso.position;
            // This is a spring toward the chest target with velocity damping. Its length is capped
            // at 9 and its upward part at 6, so the torso cannot be launched.
            Vector3 push = Vector3.ClampMagnitude(toChest * 16f - torso.velocity * 3f, 9f);
            push.y = Mathf.Min(push.y, 6f);
            // The push fades to 30% of its strength by the end of the phase.
            torso.AddForce(push * str * (1f - fr * 0.7f), ForceMode.Acceleration);

            if (cReach == null)
            {
                Wound worst = WorstWound();
                // The right hand is avoided when the worst wound is on the right arm.
                bool armWounded = worst != null && worst.rig == armR;
                cReach = handR != null && !armWounded ? handR : handL;
            }
            if (cReach == null) return;
            Vector3 side = Vector3.Cross(Vector3.up, cWallNormal).normalized * 0.18f * Scale;
            // The hand target is 0.18 Scale to the side on the wall. It slides from 0.75 down to
            // 0.2 Scale above the ground, 0.04 out from the wall.
            Vector3 dest = wallPlane + side + Vector3.up * (cGroundY - wallPlane.y) +
                           Vector3.up * Mathf.Lerp(0.75f, 0.2f, fr) * Scale + cWallNormal * 0.04f;
            Pull(cReach, dest, 85f * str);
            // One handprint is made the first time the hand comes within about 0.245 Scale of its
            // target, since 0.245² ≈ 0.06.
            if (!cPrinted && (cReach.position - dest).sqrMagnitude < 0.06f * Scale * Scale)
            {
                cPrinted = true;
                if (Cfg.Handprints.Value && BloodFXFor != null)
                    BloodFXFor.Handprint(dest - cWallNormal * 0.04f, cWallNormal, Vector3.up, 0.2f * Scale);
            }
            // After that print and past 25% of the phase, a smear under crawlWallKey follows the
            // sliding hand.
            if (cPrinted && fr > 0.25f && Cfg.Smears.Value && BloodFXFor != null)
                BloodFXFor.SmearPoint(crawlWallKey, dest - cWallNormal * 0.035f, cWallNormal, 0.13f * Scale, BloodLevel);

            if (head != null) head.AddForce((Vector3.up * 4f - cWallNormal * 2f) * str * (1f - fr), ForceMode.Acceleration);
        }

        // --- dramatic ragdoll flails ----------------------------------

        private void StartFlail(Vector3 dir, float seconds, float power)
        {
            if (Cfg.RagdollDrama.Value <= 0f || seconds <= 0f) return;
            float now = Time.time;
            // A weaker flail during an active one does not restart it. It only extends the end to
            // at least 60% of its own duration from now.
            if (now < flailUntil && power < flailPower)
            {
                flailUntil = Mathf.Max(flailUntil, now + seconds * 0.6f);
                return;
            }
            flailStart = now;
            flailUntil = now + seconds;
            flailPower = power;
            Vector3 flat = Flat(dir);
            // A zero direction falls back to flat backward from the torso.
            flailDir = flat.sqrMagnitude > 0.0001f ? flat.normalized : (-Flat(torso.transform.forward)).normalized;
        }

        private void Flail()
        {
            float now = Time.time;
            if (now >= flailUntil || torso == null) return;
            float span = flailUntil - flailStart;
            float k0 = Mathf.Clamp01((now - flailStart) / Mathf.Max(0.05f, span));
            // The envelope rises to 1 over the first sixth of the span and then decays as 1 − k0².
            // At k0 = 0.5 it is 0.75, and at the end it is 0.
            float env = Mathf.Min(1f, k0 * 6f) * (1f - k0 * k0);
            float k = Mathf.Clamp(Cfg.RagdollDrama.Value, 0f, 2.5f) * flailPower * env;
            if (k <= 0.01f) return;
            Vector3 side = Vector3.Cross(Vector3.up, flailDir);
            float phase = (now - flailStart) * 9f + noiseSeed;
            Vector3 chest = torso.position;
            // The two hands flail on opposite sides, 2.1 radians out of phase.
            FlailHand(handL, FreeL(), chest, -side, phase, k);
            FlailHand(handR, FreeR(), chest, side, phase + 2.1f, k);
            if (head != null) head.AddForce((flailDir * 6f + Vector3.up * 2f) * k * (1f - k0), ForceMode.Acceleration);
        }

        private void FlailHand(Rigidbody hand, bool free, Vector3 chest, Vector3 side, float phase, float k)
        {
            // Gripping or severed hands are not flailed.
            if (hand == null || HasGrip(hand) || severed.Contains(hand)) return;
            float s = Scale;
            Vector3 dest = chest
                + side * 0.6f * s
                + flailDir * (0.25f + 0.15f * Mathf.Sin(phase)) * s
                + Vector3.up * (0.35f + 0.3f * Mathf.Cos(phase * 1.3f)) * s;
            // Free hands get the strong Pull. Other hands get only a proportional force toward the
            // target.
            if (free) Pull(hand, dest, 70f * k);
            else hand.AddForce((dest - hand.position) * 12f * k, ForceMode.Acceleration);
        }

        private void MortalImpact(Vector3 hitDir)
        {
            if (!Cfg.PhysicsEnabled.Value || torso == null) return;
            float d = Mathf.Clamp(Cfg.RagdollDrama.Value, 0f, 2.5f);
            if (d <= 0f) return;
            Vector3 dir = Flat(hitDir);
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : (-Flat(torso.transform.forward)).normalized;
            // VelocityChange ignores mass, so the kick scales only with f. With f = 1 the torso
            // gains 1.6 m/s along dir and 0.4 m/s upward.
            float f = MassFactor * d;
            torso.AddForce(dir * 1.6f * f + Vector3.up * 0.4f * f, ForceMode.VelocityChange);
            // The torque axis is horizontal and perpendicular to dir, which tips the torso over in
            // the hit direction.
            torso.AddTorque(Vector3.Cross(Vector3.up, dir) * 2.2f * f, ForceMode.VelocityChange);
            if (head != null) head.AddForce(dir * 2.6f * f + Vector3.up * 0.8f * f, ForceMode.VelocityChange);
            StartFlail(dir, 0.75f, 1.3f);
            DramaMortal(dir);
        }

        // --- AI movement drive ----------------------------------------

        private void SetDrive(Vector3 dir, float speed, Vector3 face, float faceDegPerSec, float seconds = 0.15f,
                              bool always = false, bool sprint = false)
        {
            // The drive is set only when stagger steps are enabled or the caller forces it, and
            // never for riders.
            if (!(Cfg.StaggerSteps.Value || always)) return;
            if (unit != null && unit.IsRider) return;
            driveSprint = sprint;
            dir = Flat(dir);
            // A zero direction also clears the speed, so the drive can turn the unit without
            // moving it.
            if (dir.sqrMagnitude > 0.0001f) { driveDir = dir.normalized; driveSpeed = Mathf.Max(0f, speed); }
            else { driveDir = Vector3.zero; driveSpeed = 0f; }
            face = Flat(face);
            faceDir = face.sqrMagnitude > 0.0001f ? face.normalized : Vector3.zero;
            faceRate = faceDegPerSec;
            // The drive lasts at least 0.02 s from now. StopDrive ends it by zeroing driveUntil.
            driveUntil = Time.time + Mathf.Max(0.02f, seconds);
        }

        private void StopDrive() { driveUntil = 0f; driveSpeed = 0f; faceDir = Vector3.zero; }

        internal bool ApplyDrive(GeneralInput input)
        {
            if (!Driving || input == null || data.characterForwardObject == null) return false;
            Vector3 aim = driveDir;
            // Steering through See is skipped while mortal, staggered, on a wall or in a tackle,
            // and the raw driveDir is kept.
            if (driveSpeed > 0.05f && !Mortal && staggerTimer <= 0f && wPhase == WallPhase.None && staggerWall == false && v54Tackle == null)
                aim = See(driveDir, driveSpeed);
            float speed = driveSpeed;
            if (speed > 0.001f) speed *= AimMoveScale();
            // The world aim is turned into the local frame of the character forward object and
            // scaled by speed. Height is then discarded.
            Vector3 local = speed > 0.001f ? data.characterForwardObject.InverseTransformDirection(aim) * speed : Vector3.zero;
            local.y = 0f;
            input.inputDirection = local;
            // Sprint holds only when moving mostly forward (local z above 0.3) and AimMoveScale
            // did not slow the move.
            input.shift = driveSprint && local.z > 0.3f && speed >= driveSpeed;
            return true;
        }

        internal bool DriveLook(out Vector3 dir)
        {
            dir = faceDir;
            if (Driving)
            {
                // An aim override beats the stored facing.
                if (AimOverride(out Vector3 ad, out float ar)) { dir = ad; return true; }
                return faceDir.sqrMagnitude > 0.01f;
            }
            return false;
        }

        private void DriveLate()
        {
            if (data == null || data.Dead) return;
            // A pending hide request is applied once the unit is mortal.
            if (hideWanted && Mortal) { hideWanted = false; HideFromEnemies(true); }
            if (Driving || Mortal || Time.time < muscleRecoverEnd) data.lastPos = Vector3.zero;
            if (!Driving) return;
            GeneralInput input = data.input;
            // Input that already has control is left alone.
            if (input == null || input.hasControl) return;
            ApplyDrive(input);
            Vector3 face = faceDir;
            float rate = faceRate;
            // Artillery turns at exactly the aim rate. Other units take whichever rate is faster.
            if (AimOverride(out Vector3 ad, out float ar)) { face = ad; rate = IsArtillery ? ar : Mathf.Max(rate, ar); }
            if (face.sqrMagnitude > 0.01f && input.AllowRotationChange && input.Direction != null)
            {
                Quaternion target = Quaternion.LookRotation(face, Vector3.up);
                // The facing turns at most rate × deltaTime degrees per frame.
                input.SetRotation(Quaternion.RotateTowards(input.Direction.rotation, target, rate * Time.deltaTime));
                data.lookDirectionIntent = face;
            }
        }

        private void HideFromEnemies(bool hide)
        {
            // Nothing happens if the unit is already in the requested state. Hiding also needs its
            // config option on.
            if (hide == hiddenFromEnemies || (hide && !Cfg.HideDyingFromEnemies.Value)) return;
            try
            {
                // The GameObjectEntity lookup runs once, and a null result is cached too.
                if (!goEntityLooked) { goEntityLooked = true; goEntity = unit != null ? unit.GetComponent<Unity.Entities.GameObjectEntity>() : null; }
                if (goEntity == null) { hiddenFromEnemies = false; return; }
                Unity.Entities.EntityManager em = goEntity.EntityManager;
                Unity.Entities.Entity e = goEntity.Entity;
                if (em == null || !em.IsCreated || !em.Exists(e)) { hiddenFromEnemies = false; return; }
                if (hide)
                {
                    // The IsDead component is added only when absent, and hiddenFromEnemies is set
                    // only then. Unhiding therefore never strips a component this code did not
                    // add.
                    if (!em.HasComponent<Landfall.TABS.AI.Components.IsDead>(e))
                    {
                        em.AddComponentData(e, new Landfall.TABS.AI.Components.IsDead());
                        hiddenFromEnemies = true;
                    }
                }
                else
                {
                    if (em.HasComponent<Landfall.TABS.AI.Components.IsDead>(e))
                        em.RemoveComponent<Landfall.TABS.AI.Components.IsDead>(e);
                    hiddenFromEnemies = false;
                }
            }
            catch (Exception ex)
            {
                // Any failure clears the flag and logs a single warning per unit.
                hiddenFromEnemies = false;
                if (!warnedEcs) { warnedEcs = true; Plugin.Log.LogWarning("Couldn't hide a dying unit from enemies (" + ex.Message + "); its dying act may be cut short."); }
            }
        }

        // --- physically weighted ragdoll ------------------------------

        private void ApplyWeight()
        {
            float weight = Cfg.BodyWeight.Value;
            // Weight is skipped when disabled, while a living unit keeps ragdollControl of 0.35 or
            // more, and for special or standing beasts.
            if (weight <= 0f || (!data.Dead && data.ragdollControl >= 0.35f) || IsSpecialUnit || BeastStands) return;
            if (rigs == null) CacheRigs();
            if (!data.Dead && Mortal) weight *= 0.5f;
            // The multipliers stack. A living mortal unit that is crawling with a weight of 1 gets
            // 1 × 0.5 × 0.3 = 0.15 of gravity added.
            if ((IsCrawling && cPhase != CrawlPhase.None) || DraggedBy != null) weight *= 0.3f;
            Vector3 f = Physics.gravity * weight;
            bool inWater = wading && WaterPhysics.On;
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody r = rigs[i];
                if (r == null || r.isKinematic || severed.Contains(r)) continue;
                // Parts already falling faster than 14 m/s get no extra pull.
                if (r.velocity.y <= -14f) continue;
                // Parts below the water surface plus a 0.1 Scale margin are skipped while wading.
                if (inWater && r.position.y < waterTop + 0.1f * Scale) continue;
                r.AddForce(f, ForceMode.Acceleration);
            }
        }

        private bool FeetOnGround()
        {
            // The ground check is throttled to once per 0.08 s and returns the cached result in
            // between.
            if (Time.time < nextFeetCheck) return feetGrounded;
            nextFeetCheck = Time.time + 0.08f;
            feetGrounded = false;
            // The knees are probed from 0.15 Scale above over 0.42 Scale down. The hip probe is
            // used only when both knees are missing.
            if (kneeL != null && BloodFX.GroundBelow(kneeL.position + Vector3.up * 0.15f * Scale, 0.42f * Scale, out _, out _)) feetGrounded = true;
            else if (kneeR != null && BloodFX.GroundBelow(kneeR.position + Vector3.up * 0.15f * Scale, 0.42f * Scale, out _, out _)) feetGrounded = true;
            else if (hip != null && kneeL == null && kneeR == null && BloodFX.GroundBelow(hip.position, standHeight * 1.2f, out _, out _)) feetGrounded = true;
            return feetGrounded;
        }

        // --- blood ----------------------------------------------------

        private void AddWound(Rigidbody rig, Vector3 point, float frac, HitKind kind)
        {
            if (rig == null || !Cfg.BloodEnabled.Value) return;
            // Severity is frac × 2.2, clamped to 0–1. Bullets get at least 0.35, and anything
            // under 0.1 is dropped: frac 0.03 gives 0.066 and is ignored, unless it was a bullet.
            float sev = Mathf.Clamp01(frac * 2.2f);
            if (kind == HitKind.Bullet) sev = Mathf.Max(sev, 0.35f);
            if (sev < 0.1f) return;
            Vector3 outward = point - rig.worldCenterOfMass;
            // A hit at the centre of mass has no outward direction, so a random one is used.
            if (outward.sqrMagnitude < 1e-4f) outward = UnityEngine.Random.onUnitSphere;
            Wound w = new Wound
            {
                rig = rig,
                local = rig.transform.InverseTransformPoint(point),
                localOut = rig.transform.InverseTransformDirection(outward.normalized),
                severity = sev,
                until = Time.time + Mathf.Lerp(6f, 30f, sev) * Cfg.WoundBleedTime.Value,
                next = Time.time + 0.2f
            };
            // At five wounds, the least severe entry is overwritten by the new one, whatever the
            // new one's severity.
            if (wounds.Count >= 5)
            {
                int worst = 0;
                for (int i = 1; i < wounds.Count; i++) if (wounds[i].severity < wounds[worst].severity) worst = i;
                wounds[worst] = w;
            }
            else wounds.Add(w);
            // Only living units note the injury.
            if (!data.Dead) NoteInjury(ClutchKind.Wound, rig, point, outward, sev, w);
        }

        private Wound WorstWound(Rigidbody notOn = null)
        {
            Wound best = null;
            float bestS = 0f;
            for (int i = 0; i < wounds.Count; i++)
            {
                Wound w = wounds[i];
                // Hands, severed parts and notOn are excluded. The result is null when no wound
                // has severity above 0.
                if (w.rig == null || severed.Contains(w.rig) || w.rig == handL || w.rig == handR || w.rig == notOn) continue;
                if (w.severity > bestS) { bestS = w.severity; best = w; }
            }
            return best;
        }

        private void UpdateWounds(float time)
        {
            BloodFX fx = BloodFXFor;
            // Iterating backward keeps RemoveAt from skipping entries.
            for (int i = wounds.Count - 1; i >= 0; i--)
            {
                Wound w = wounds[i];
                // After death, bleeding stops no later than 4 + 6 × severity seconds past
                // DeathTime. A dead unit that is still crawling keeps bleeding at least 1 s ahead.
                float end = data.Dead ? Mathf.Min(w.until, DeathTime + 4f + w.severity * 6f) : w.until;
                if (data.Dead && IsCrawling) end = Mathf.Max(end, time + 1f);
                if (w.rig == null || severed.Contains(w.rig) || time > end)
                {
                    wounds.RemoveAt(i);
                    continue;
                }
                if (time < w.next) continue;
                // age scales the output down over the last 4 s before the wound ends.
                float age = Mathf.Clamp01((end - time) / 4f);
                Vector3 pt = w.rig.transform.TransformPoint(w.local);
                Vector3 nrm = w.rig.transform.TransformDirection(w.localOut);
                // Wounds above 0.45 severity squirt, with a 30% chance of a spurt sound. Milder
                // ones drip once, plus a second drip with probability equal to severity.
                if (Cfg.ArterialSpray.Value && w.severity > 0.45f)
                {
                    fx.Squirt(pt, nrm, w.rig.velocity, w.severity * 0.55f * age);
                    if (UnityEngine.Random.value < 0.3f) Sfx.Play(Sfx.Kind.Spurt, pt, 0.25f * w.severity * age);
                }
                else
                {
                    fx.Drip(pt, w.rig.velocity);
                    if (UnityEngine.Random.value < w.severity) fx.Drip(pt, w.rig.velocity);
                }
                // The next emission comes after 1.1 to 0.35 s depending on severity, 1.4 times
                // slower when dead, with ±20% jitter.
                w.next = time + Mathf.Lerp(1.1f, 0.35f, w.severity) * (data.Dead ? 1.4f : 1f) * UnityEngine.Random.Range(0.8f, 1.2f);
            }
        }

        private void MaybeGurgle(float chance)
        {
            if (Time.time < nextGurgle) return;
            // The timer resets whether or not the gurgle plays, so chance is rolled once every 1.2
            // to 2.6 s.
            nextGurgle = Time.time + UnityEngine.Random.Range(1.2f, 2.6f);
            if (UnityEngine.Random.value < chance) Sfx.Play(Sfx.Kind.Gurgle, head != null ? head.position : torso.position, UnityEngine.Random.Range(0.45f, 0.75f));
        }

        private bool HasGrip(Rigidbody hand)
        {
            if (WallGripped(hand)) return true;
            // A grip counts only while its joint still exists.
            for (int i = 0; i < grips.Count; i++)
                if (grips[i].hand == hand && grips[i].joint != null) return true;
            return false;
        }
    }
}

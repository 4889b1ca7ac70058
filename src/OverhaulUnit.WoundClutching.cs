using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// One on every unit: its broken limbs, the hands clutching its injuries,
    /// its limp body and the crawl when it goes down.
    /// </summary>
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ---- K. Clutching at wounds and failed limbs --------------------------

        // ---- L. Crawling ------------------------------------------------------

        // ---- accessors --------------------------------------------------------

        private int LimbSide(Rigidbody r)
        {
            var g = r;
            // Walks up from the part until it is at depth 1 or less, giving up after eight steps,
            // so the side is read from the part that hangs straight off the body.
            for (int k = 0; g != null && Depth(g) > 1 && k++ < 8; g = ParentOf(g)) ;
            if (g == null) return 0;
            var p = ParentOf(g);
            // The subtree under that top part decides the side: 1 and 2 are the left and right
            // leg, 3 and 4 the left and right arm, and 0 is no limb.
            var sub = Subtree(g, p);
            if (sub == null) return 0;
            // Legs are tested before arms, so a subtree that somehow holds both counts as a leg.
            if ((legL != null && sub.Contains(legL)) || (kneeL != null && sub.Contains(kneeL))) return 1;
            if ((legR != null && sub.Contains(legR)) || (kneeR != null && sub.Contains(kneeR))) return 2;
            if ((armL != null && sub.Contains(armL)) || (handL != null && sub.Contains(handL))) return 3;
            if ((armR != null && sub.Contains(armR)) || (handR != null && sub.Contains(handR))) return 4;
            return 0;
        }

        // a broken arm lets go of whatever its hand was holding
        private void DropHand(bool left)
        {
            var hh = Holding;
            if (hh == null) return;
            try
            {
                var obj = left ? hh.leftObject : hh.rightObject;
                // Any failure inside the weapon code is logged and swallowed, so a broken arm
                // never stops the rest of the update.
                if (obj != null) hh.LetGoOfWeapon(obj.gameObject);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Broken arm: " + e.Message); }
        }

        // uneven legs: the side with nothing under it cannot hold the body up;
        // the torso tips toward it on the way down, which is what people mean
        // by limping. Only while walking, only across the timer
        private void Limp()
        {
            // XOR: only one broken leg limps. With two broken legs, or none, there is no uneven
            // side to tip toward.
            if (!(BrokenLegL ^ BrokenLegR) || data.input == null) return;
            // 0.04 is a squared length, so input below 0.2 in magnitude counts as standing still.
            if (data.input.inputDirection.sqrMagnitude <= 0.04f) return;
            if (Time.time < nextLimp) return;
            // The next lurch comes 0.5 to 0.85 seconds later, which gives an uneven step rhythm.
            nextLimp = Time.time + UnityEngine.Random.Range(0.5f, 0.85f);
            HoldMuscles(0.4f, 0.10f, 0.25f);
            var leg = BrokenLegL ? kneeL : kneeR;
            // The push is a velocity change, made up of 0.5 sideways toward the broken knee and
            // 0.4 down. The sideways part is flattened so it never lifts the torso.
            if (leg != null) torso.AddForce(Flat(leg.position - torso.position).normalized * 0.5f + Vector3.down * 0.4f, ForceMode.VelocityChange);
        }

        // ---- input / animation ------------------------------------------------

        internal void LimpInput(GeneralInput input)
        {
            BurntInput(input);
            // The burn handling runs first and always runs, even when there is no limp.
            if (input == null || !(BrokenLegL ^ BrokenLegR) || data.Dead) return;
            // With one broken leg the unit gets half its walking speed and cannot sprint.
            input.inputDirection *= 0.5f;
            input.shift = false;
        }

        private static void SetLimit(ConfigurableJoint j, Fracture f)
        {
            // The other fields of each limit come from the limits stored in the fracture and only
            // the angle is widened, so they can be restored as they were.
            var hi = f.hiX; hi.limit = 170; j.highAngularXLimit = hi;
            var lo = f.loX; lo.limit = -170; j.lowAngularXLimit = lo;
            var y = f.y; y.limit = 120; j.angularYLimit = y;
            var z = f.z; z.limit = 120; j.angularZLimit = z;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
        }

        /// <summary>On a break: choose the bent angle now, relative to the
        /// parent part, so it can be held while broken.</summary>
        private void PlanDeformity(Fracture f, int side)
        {
            var rig = f.rig; var p = f.parent;
            if (p == null || rig == null) return;
            // The bend axis runs from the parent's centre of mass to the part's. When the two
            // nearly coincide there is no direction, so no deformity is planned.
            var bend = rig.worldCenterOfMass - p.worldCenterOfMass;
            if (bend.sqrMagnitude < 0.000001f) return;
            bend.Normalize();

            bool limb = side == 1 || side == 2;
            var chest = Chest;
            float toward;                       // how far the part is bent
            Vector3 turn;                       // where the part is bent to

            // Parts at depth 1 or less, next to the body, are swung sideways by 45 to 75 degrees.
            // Deeper parts fold 60 to 100 degrees toward the chest for legs, away from it for
            // everything else. Both ranges are scaled by Cfg57.Deform.
            if (Depth(rig) <= 1)
            {
                // a part close to the body: bend it sideways
                turn = Vector3.Cross(bend, chest) * (UnityEngine.Random.value < .5f ? 1f : -1f);
                toward = UnityEngine.Random.Range(45f, 75f) * Cfg57.Deform;
            }
            else
            {
                turn = limb ? chest : -chest;
                toward = UnityEngine.Random.Range(60f, 100f) * Cfg57.Deform;
            }
            // The turn direction must be at right angles to the bend. If it lies along the bend, a
            // random perpendicular is used instead, so the cross product below is never zero.
            turn = Vector3.ProjectOnPlane(turn, bend);
            if (turn.sqrMagnitude < 0.000001f) turn = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, bend);
            turn.Normalize();
            var twist = Vector3.Cross(bend, turn);

            // Legs also twist about their own axis, by 45 to 120 degrees; other parts by 25 to 70.
            // The sign of the twist is random.
            float roll = limb
                ? UnityEngine.Random.Range(45f, 120f) * Cfg57.Deform
                : UnityEngine.Random.Range(25f, 70f) * Cfg57.Deform;
            roll *= UnityEngine.Random.value < .5f ? 1f : -1f;

            var target = Quaternion.AngleAxis(toward, twist) * Quaternion.AngleAxis(roll, bend) * rig.rotation;
            // The target is stored relative to the parent, so the deformity follows the parent as
            // it moves. For example, if the parent turns 30 degrees, the target turns with it.
            f.relTarget = Quaternion.Inverse(p.rotation) * target;
            f.deform = true;
        }

        /// <summary>Holds each broken part at the angle planned for it: a damped
        /// push along the shortest way round, with part of it, scaled by mass,
        /// given back to the parent.</summary>
        private void HoldDeformities()
        {
            float now = Time.time;
            float diff = 0f;
            Vector3 axis = default(Vector3);
            for (int i = 0; i < fractures.Count; i++)
            {
                var f = fractures[i];
                if (!f.deform || f.rig == null || f.parent == null) continue;
                if (f.rig.isKinematic || severed.Contains(f.rig) || severed.Contains(f.parent)) continue;

                // how far the part has turned from the angle planned when it broke
                (f.parent.rotation * f.relTarget * Quaternion.Inverse(f.rig.rotation)).ToAngleAxis(out diff, out axis);
                // Skips near-identity rotations, where ToAngleAxis can return a NaN or degenerate
                // axis.
                if (float.IsNaN(axis.x) || float.IsInfinity(axis.x) || axis.sqrMagnitude < 0.000001f) continue;
                // ToAngleAxis gives 0 to 360 degrees. Folding it into -180 to 180 makes the push
                // go the short way round: 350 degrees becomes -10.
                if (diff > 180f) diff -= 360f;

                // Over the first 0.12 s after the break both the gain and the damping grow from
                // zero, so the part does not snap to its new angle.
                float ramp = Mathf.Clamp01((now - f.born) / 0.12f);   // eased in right after the break
                // A dead body holds its broken parts more loosely: gain 45 instead of 80.
                float gain = (data.Dead ? 45f : 80f) * ramp;
                var spin = f.rig.angularVelocity - f.parent.angularVelocity;
                // PD control. The spring term is angle in radians times the gain; the damping is
                // the relative spin times 9. The total is capped at 350.
                var pull = Vector3.ClampMagnitude(axis.normalized * (diff * Mathf.Deg2Rad) * gain - spin * 9f * ramp, 350f);
                f.rig.AddTorque(pull, ForceMode.Acceleration);
                if (!f.parent.isKinematic)
                    f.parent.AddTorque(-pull * Mathf.Clamp(f.rig.mass / Mathf.Max(0.01f, f.parent.mass), 0f, 1f) * 0.5f, ForceMode.Acceleration);
            }
        }

        // where the hand is to rest against the body: the closest point on the
        // part's colliders, with the direction out of it
        private static Vector3 SurfaceOn(Rigidbody rig, Vector3 probe, out Vector3 normal)
        {
            var best = probe;
            float bd = float.MaxValue;
            foreach (var c in rig.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger || c.attachedRigidbody != rig) continue;
                // Only these collider types support ClosestPoint; a non-convex MeshCollider does
                // not.
                if (!(c is BoxCollider || c is SphereCollider || c is CapsuleCollider ||
                      (c is MeshCollider && ((MeshCollider)c).convex))) continue;
                var p = c.ClosestPoint(probe);
                float d = (p - probe).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            // With no usable collider, the point is placed 6 cm out from the centre of mass,
            // toward the probe.
            if (bd == float.MaxValue)
            {
                normal = probe - rig.worldCenterOfMass;
                normal = normal.sqrMagnitude > 0.000001f ? normal.normalized : Vector3.up;
                return rig.worldCenterOfMass + normal * 0.06f;
            }
            var d2 = probe - best;
            // If the probe lies on or inside the surface, the normal is taken from the centre of
            // mass to the point instead.
            normal = d2.sqrMagnitude > 0.00000001f ? d2.normalized : (best - rig.worldCenterOfMass).normalized;
            return best;
        }

        // ---- death ------------------------------------------------------------

        // Puts every broken joint back as it was and forgets the breaks.
        private void HealFractures()
        {
            for (int i = 0; i < fractures.Count; i++)
            {
                var f = fractures[i];
                if (f.joint == null) continue;
                // Every field stored at the break goes back: drives, limits and motion modes.
                f.joint.angularXDrive = f.x; f.joint.angularYZDrive = f.yz; f.joint.slerpDrive = f.slerp;
                f.joint.highAngularXLimit = f.hiX; f.joint.lowAngularXLimit = f.loX;
                f.joint.angularYLimit = f.y; f.joint.angularZLimit = f.z;
                f.joint.angularXMotion = f.mx; f.joint.angularYMotion = f.my; f.joint.angularZMotion = f.mz;
            }
            fractures.Clear();
            BrokenLegL = BrokenLegR = BrokenArmL = BrokenArmR = false;
        }

        private static float ClutchChanceNow(bool dying)
        {
            // Dying raises the configured chance by half, capped at 1. For example, 0.6 becomes
            // 0.9.
            return Mathf.Clamp01(Cfg.ClutchChance.Value * (dying ? 1.5f : 1f));
        }

        /// <summary>The unit was just hurt at a place given in world space. One
        /// roll, weighted by how bad it is, decides whether it clutches it.</summary>
        private void NoteInjury(ClutchKind kind, Rigidbody rig, Vector3 worldPoint, Vector3 outDir, float severity, object reference)
        {
            if (rig == null || kind == ClutchKind.None || Cfg.ClutchChance.Value <= 0f) return;
            // A wound's weight is 0.45 plus its severity, kept between 0.5 and 1.2. A break or a
            // stump always counts 1.35.
            float sev = kind == ClutchKind.Wound
                ? Mathf.Clamp(0.45f + severity, 0.5f, 1.2f)
                : 1.35f;                                     // a break or a stump carries
            bool dying = Mortal || (data != null && data.Dead);
            if (UnityEngine.Random.value >= Mathf.Clamp01(ClutchChanceNow(dying) * sev)) return;
            SetClutch(kind, rig, worldPoint, outDir, reference);
            // A clutch made here also puts off the next random re-roll by 2.5 to 5.5 s.
            nextClutchRoll = Time.time + UnityEngine.Random.Range(2.5f, 5.5f);
        }

        private void SetClutch(ClutchKind kind, Rigidbody rig, Vector3 worldPoint, Vector3 outDir, object reference)
        {
            clutchKind = kind;
            clutchRig = rig;
            clutchRef = reference;
            // Kept in the part's local frame, so the held place moves with the body.
            clutchLocal = rig.transform.InverseTransformPoint(worldPoint);
            clutchLocalOut = rig.transform.InverseTransformDirection(outDir.sqrMagnitude > 0.0001f ? outDir.normalized : Vector3.up);
            // The limb is only worked out when the body graph is available; otherwise 0, no limb.
            clutchLimb = EnsureGraph() ? LimbSide(rig) : 0;
            Diag.Clutches++;
        }

        private void ClearClutch()
        {
            clutchKind = ClutchKind.None;
            clutchRig = null;
            clutchRef = null;
        }

        // what is held still exists and is still attached
        private bool ClutchValid()
        {
            // A held thing is only valid while it is still in its own list, so healing or removing
            // it ends the clutch.
            if (clutchKind == ClutchKind.None || clutchRig == null || severed.Contains(clutchRig)) return false;
            switch (clutchKind)
            {
                case ClutchKind.Wound:
                    var w = clutchRef as Wound;
                    return w != null && wounds.Contains(w);
                case ClutchKind.Bone:
                    var f = clutchRef as Fracture;
                    return f != null && fractures.Contains(f);
                case ClutchKind.Stump:
                    var s = clutchRef as Stump;
                    return s != null && stumps.Contains(s);
            }
            return false;
        }

        // Choose the one place to rest on: a wound that is still worth holding,
        // a broken bone or a stump.
        private void RollClutch()
        {
            float now = Time.time;
            bool dying = Mortal || data.Dead;
            // The timer is reset first, so a roll that returns early still waits for the next
            // interval.
            nextClutchRoll = now + UnityEngine.Random.Range(2.5f, 5.5f);

            // usually keep what we held, as long as it is still there
            if (ClutchValid() && UnityEngine.Random.value < 0.6f) return;

            ClearClutch();

            float chance = ClutchChanceNow(dying);
            // Failing the chance leaves the unit holding nothing until the next roll.
            if (UnityEngine.Random.value > chance) return;

            // wounds and brokenness are weighted against each other, so a
            // unit with one large wound and two broken legs is not
            // almost certain to grab the wound
            float total = 0f;
            for (int i = 0; i < wounds.Count; i++) if (WoundOk(wounds[i])) total += wounds[i].severity;
            // Each break weighs a fixed 1.1 and each stump 1.4. For example, one wound of severity
            // 1.0 against two breaks gives a total of 3.2, so the wound has a chance of about 31%.
            for (int i = 0; i < fractures.Count; i++) if (fractures[i].rig != null && !severed.Contains(fractures[i].rig)) total += 1.1f;
            for (int i = 0; i < stumps.Count; i++) if (stumps[i].parent != null && !severed.Contains(stumps[i].parent)) total += 1.4f;
            // Empty lists, or nothing that qualifies, mean nothing is clutched.
            if (total <= 0f) return;

            // Weighted pick: the same tests as above are applied in the same order, so each
            // candidate takes its own share of the total.
            float pick = UnityEngine.Random.value * total;
            for (int i = 0; i < wounds.Count; i++)
            {
                var w = wounds[i];
                if (!WoundOk(w)) continue;
                pick -= w.severity;
                if (pick <= 0f) { SetClutch(ClutchKind.Wound, w.rig, w.rig.transform.TransformPoint(w.local), w.rig.transform.TransformDirection(w.localOut), w); return; }
            }
            for (int i = 0; i < fractures.Count; i++)
            {
                var f = fractures[i];
                if (f.rig == null || severed.Contains(f.rig)) continue;
                pick -= 1.1f;
                if (pick <= 0f) { SetClutch(ClutchKind.Bone, f.rig, f.rig.transform.TransformPoint(f.breakLocal), f.rig.transform.TransformDirection(f.breakOut), f); return; }
            }
            for (int i = 0; i < stumps.Count; i++)
            {
                var s = stumps[i];
                if (s.parent == null || severed.Contains(s.parent)) continue;
                pick -= 1.4f;
                if (pick <= 0f) { SetClutch(ClutchKind.Stump, s.parent, s.parent.transform.TransformPoint(s.local), s.parent.transform.TransformDirection(s.localOut), s); return; }
            }
        }

        /// <summary>
        /// Wounds on a hand are never clutched, since the hand itself does the holding. Light
        /// wounds below 0.2 are ignored.
        /// </summary>
        private bool WoundOk(Wound w) { return w != null && w.rig != null && w.severity >= 0.2f && !severed.Contains(w.rig) && w.rig != handL && w.rig != handR; }

        private bool HandOnLimb(Rigidbody hand)
        {
            // A hand on the limb being clutched cannot reach its own injury.
            if (hand == handL) return clutchLimb == 3;
            if (hand == handR) return clutchLimb == 4;
            return false;
        }

        // One hand, tied to the held place by a spring joint that closes over
        // a short time; a light pull helps it along.
        internal void HoldHand(Rigidbody hand, Rigidbody target, Vector3 world, float strength)
        {
            if (hand == null || target == null || hand == target) return;
            if (target.isKinematic || severed.Contains(hand)) return;
            EnsureGraph();
            float now = Time.time;

            Hold h = null;
            for (int i = 0; i < holds.Count; i++) if (holds[i].hand == hand) { h = holds[i]; break; }
            // A hold whose joint is gone, or that moves to a new target, is rebuilt rather than
            // reused.
            if (h != null && (h.joint == null || h.target != target)) { DropHold(h); h = null; }

            var local = target.transform.InverseTransformPoint(world);
            if (h == null)
            {
                // Too far away at the moment of taking hold: pull towards it
                // instead of joining across the gap
                float dist = Vector3.Distance(hand.position, world);
                // Beyond 1.3 body scales no joint is made; the hand is only pulled this frame.
                if (dist > 1.3f * Scale) { Pull(hand, world, 80f * strength); return; }

                var body = ParentOf(hand);
                // Mass includes the part the hand hangs from, at least 1, so the spring and break
                // force fit the whole arm.
                float mass = Mathf.Max(1f, hand.mass + (body != null ? body.mass : 0f));
                var j = hand.gameObject.AddComponent<SpringJoint>();
                j.autoConfigureConnectedAnchor = false;
                j.anchor = Vector3.zero;
                j.connectedBody = target;
                j.connectedAnchor = local;
                j.minDistance = 0f;
                j.maxDistance = dist;         // starts where the hand is: no snap
                j.enableCollision = false;     // it ends up against the body
                j.damper = 30f * mass;        // eases closing, does not steer
                j.breakForce = 2500f * mass;

                h = new Hold { hand = hand, joint = j, target = target, made = now, startDist = dist, mass = mass };
                holds.Add(h);
            }

            // follow the held place
            h.refreshed = now;
            h.joint.connectedAnchor = local;

            // Smoothstep over 0.35 s pulls the allowed distance from where the hand started down
            // to 1.5 cm.
            float since = Mathf.Clamp01((now - h.made) / 0.35f);
            since = since * since * (3f - 2f * since);          // ease to a stop
            h.joint.maxDistance = Mathf.Lerp(h.startDist, 0.015f * Scale, since);
            h.joint.spring = 450f * h.mass * Mathf.Clamp(strength, 0.3f, 1.3f);

            // a gentle nudge towards the place, never a strike into it
            Pull(hand, world, 25f * strength);
        }

        private void DropHold(Hold h)
        {
            if (h.joint != null) UnityEngine.Object.Destroy(h.joint);
            holds.Remove(h);
        }

        private void UpdateHolds()
        {
            float now = Time.time;
            // Goes backwards so RemoveAt does not skip entries.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                var h = holds[i];
                // A hold that has not been refreshed for 0.2 s is dropped. Any hold the clutch
                // stops calling for ends on its own this way.
                if (h.joint == null || h.hand == null || h.target == null || now - h.refreshed > 0.2f ||
                    severed.Contains(h.hand) || severed.Contains(h.target))
                {
                    if (h.joint != null) UnityEngine.Object.Destroy(h.joint);
                    holds.RemoveAt(i);
                }
            }
        }

        // let go of everything at once
        private void ReleaseHolds()
        {
            for (int i = 0; i < holds.Count; i++) if (holds[i].joint != null) UnityEngine.Object.Destroy(holds[i].joint);
            holds.Clear();
        }

        // ---- clutching --------------------------------------------------------

        // The nearer free hand reaches for the place being held; the other one
        // joins it, a little beside it, when the pain is strong or the place
        // is a break or a stump.
        private void ClutchWounds(float strength)
        {
            // Rolls again on the timer, or at once if what was held is gone.
            if (Time.time >= nextClutchRoll || (clutchKind != ClutchKind.None && !ClutchValid())) RollClutch();
            if (clutchKind == ClutchKind.None || clutchRig == null) return;

            var target = clutchRig.transform.TransformPoint(clutchLocal)
                       + clutchRig.transform.TransformDirection(clutchLocalOut) * 0.03f * Scale;

            bool dying = data.Dead;
            // A dead unit can use a hand even when it is not free. The reaching hand, a gripping
            // hand and a severed hand are always left out.
            bool canL = handL != null && handL != reachHand && !HasGrip(handL) && !severed.Contains(handL) && !HandOnLimb(handL) && (dying || FreeL());
            bool canR = handR != null && handR != reachHand && !HasGrip(handR) && !severed.Contains(handR) && !HandOnLimb(handR) && (dying || FreeR());
            if (!canL && !canR) return;

            Rigidbody mine;
            if (canL && canR) mine = (handL.position - target).sqrMagnitude < (handR.position - target).sqrMagnitude ? handL : handR;
            else mine = canL ? handL : handR;

            bool broken = clutchKind != ClutchKind.Wound;

            HoldHand(mine, clutchRig, target, (broken ? 1.1f : 0.9f) * Mathf.Max(strength, 0.6f));
            var other = mine == handL ? (canR ? handR : null) : (canL ? handL : null);
            if (other != null && (strength > 0.8f || broken))
            {
                var outDir = clutchRig.transform.TransformDirection(clutchLocalOut);
                var off = Vector3.Cross(outDir, Vector3.up);
                // If the outward direction is vertical, the cross with up vanishes, so forward is
                // used instead.
                if (off.sqrMagnitude < 0.01f) off = Vector3.Cross(outDir, Vector3.forward);
                HoldHand(other, clutchRig,
                    target + off.normalized * 0.07f * Scale + Vector3.up * 0.04f * Scale,
                    (broken ? 1f : 0.8f) * Mathf.Max(strength, 0.6f));
            }

            // a broken arm is drawn in against the front of the body
            if (clutchKind == ClutchKind.Bone && !dying)
            {
                if (clutchLimb == 3 || clutchLimb == 4)
                {
                    var at = torso.position + FacingNow() * 0.22f * Scale - Vector3.up * 0.1f * Scale;
                    // The pull toward the chest is capped at 20 so a broken arm is not flung.
                    clutchRig.AddForce(Vector3.ClampMagnitude((at - clutchRig.position) * 25f * strength, 20f), ForceMode.Acceleration);
                }
            }
            if (head != null)
            {
                // the head is pushed toward the place and down, to look at it
                var dir = Flat(target - head.position);
                head.AddForce(dir.normalized * 2.5f * strength + Vector3.down * 1.5f * strength, ForceMode.Acceleration);
            }
        }

        // ---- L. limp corpses --------------------------------------------------

        // Learn which way the chest faces in the torso's own frame whenever the
        // body is upright.
        private void LearnChest()
        {
            if (torso == null || data.characterForwardObject == null) return;
            // Learns only when the torso is within 25 degrees of upright, so a fallen body does
            // not teach a wrong facing.
            if (Vector3.Angle(BodyUp(), Vector3.up) > 25f) return;
            var f = Flat(data.characterForwardObject.forward);
            if (f.sqrMagnitude < 0.01f) return;
            chestLocal = torso.transform.InverseTransformDirection(f.normalized);
        }

        private void MakeLimp() { MakeLimp(Cfg.LimpCorpses.Value); }

        // Soften every joint drive on the body towards 'value', keeping the
        // original drives so they can be restored. Broken joints are left alone.
        private void MakeLimp(float value)
        {
            // A value near 1 means no change; nothing is softened.
            if (value >= 0.999f || !Cfg.PhysicsEnabled.Value) return;
            value = Mathf.Clamp01(value);
            try
            {
                // The drives are recorded only on the first call, so later calls always scale from
                // the original values, never from values already softened.
                if (limpJoints == null)
                {
                    var list = new List<ConfigurableJoint>();
                    foreach (var rig in (holder != null && holder.AllRigs != null) ? holder.AllRigs : GetComponentsInChildren<Rigidbody>())
                    {
                        if (rig == null) continue;
                        var j = rig.GetComponent<ConfigurableJoint>();
                        if (j != null) list.Add(j);
                    }
                    limpJoints = list.ToArray();
                    limpX = new JointDrive[limpJoints.Length];
                    limpYZ = new JointDrive[limpJoints.Length];
                    limpSlerp = new JointDrive[limpJoints.Length];
                    for (int i = 0; i < limpJoints.Length; i++)
                    {
                        limpX[i] = limpJoints[i].angularXDrive;
                        limpYZ[i] = limpJoints[i].angularYZDrive;
                        limpSlerp[i] = limpJoints[i].slerpDrive;
                    }
                }
                // The springs are scaled by 'value'; the dampers keep at least
                // about half of their strength so the body does not flail.
                float spring = Mathf.Lerp(0.45f, 1f, value);
                for (int i = 0; i < limpJoints.Length; i++)
                {
                    var j = limpJoints[i];
                    // Broken joints keep the limits set by the break.
                    if (j == null || IsFractureJoint(j)) continue;
                    j.angularXDrive = Soft(limpX[i], value, spring);
                    j.angularYZDrive = Soft(limpYZ[i], value, spring);
                    j.slerpDrive = Soft(limpSlerp[i], value, spring);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Limp corpse: " + e.Message); }
        }

        private static JointDrive Soft(JointDrive d, float spring, float damper)
        {
            d.positionSpring *= spring;
            d.positionDamper *= damper;
            return d;
        }

        private void RestoreJoints()
        {
            if (limpJoints == null) return;
            for (int i = 0; i < limpJoints.Length; i++)
            {
                var j = limpJoints[i];
                if (j == null) continue;
                j.angularXDrive = limpX[i];
                j.angularYZDrive = limpYZ[i];
                j.slerpDrive = limpSlerp[i];
            }
        }

        // ---- L. the crawl -----------------------------------------------------

        private void BeginDeathCrawl()
        {
            // Without a torso, a hip or at least one hand there is no crawl; the body goes
            // straight to limp.
            if (torso == null || hip == null || (handL == null && handR == null)) { down = DownState.Limp; downTimer = 0f; return; }
            PickCrawlTarget();
            cPhase = CrawlPhase.Beat;
            cPhaseStart = Time.time;
            cBeat = UnityEngine.Random.Range(0.5f, 1.4f);
            // The crawl ends after the opening pause plus the down time. downTimer is set 10 s
            // past that so it does not end the crawl first.
            cEnd = Time.time + cBeat + downDuration;
            cCycle = 0f;
            cLeft = UnityEngine.Random.value < 0.5f;
            cPrinted = false;
            downTimer = downDuration + 10f;
            BloodLevel = Mathf.Max(BloodLevel, 0.8f);
            Diag.Crawls++;
        }

        private Vector3 AwayFromEnemies(out bool any)
        {
            any = false;
            var away = Vector3.zero;
            var p = torso.position;
            for (int i = 0; i < All.Count; i++)
            {
                var e = All[i];
                if (e == null || e == this || e.unit == null || unit == null || e.unit.Team == unit.Team || !e.IsAlive || e.torso == null) continue;
                var d = Flat(p - e.torso.position);
                float sq = d.sqrMagnitude;
                // Only enemies within 20 m count (400 is a squared distance), leaving out ones
                // that stand on the same spot.
                if (sq > 400f || sq < 0.0001f) continue;
                // d / sq has length 1/distance, so nearer enemies push harder. For example, one at
                // 2 m weighs twice one at 4 m.
                away += d / sq;
                any = true;
            }
            // With no push from enemies, the death direction is used; failing that, a random flat
            // one.
            if (away.sqrMagnitude < 0.000001f) away = deathDir;
            if (away.sqrMagnitude < 0.000001f) away = Flat(UnityEngine.Random.onUnitSphere);
            return away.normalized;
        }

        private void PickCrawlTarget()
        {
            bool any;
            var away = AwayFromEnemies(out any);
            var origin = torso.position + Vector3.up * 0.35f * Scale;
            cToWall = false;
            float best = float.MinValue;
            if (Cfg.CrawlToCover.Value)
            {
                float range = 6.5f * Scale;
                for (int i = 0; i < 16; i++)
                {
                    var dir = Quaternion.Euler(0f, i * (360f / 16f), 0f) * Vector3.forward;
                    RaycastHit hit;
                    if (!WallRay(origin, dir, range, out hit)) continue;
                    // Walls that are nearer and lie away from the enemies score higher. The away
                    // term counts for less when no enemy was found.
                    float score = (1.2f - hit.distance / range) + Vector3.Dot(dir, away) * (any ? 0.8f : 0.3f);
                    if (score <= best) continue;
                    best = score;
                    cToWall = true;
                    cWallPoint = hit.point;
                    cWallNormal = Flat(hit.normal).normalized;
                }
            }
            // A wall whose normal is nearly vertical after flattening is rejected, and the crawl
            // goes straight away from the enemies instead.
            if (cToWall && cWallNormal.sqrMagnitude > 0.5f)
                // stop a little way off the wall
                cTarget = cWallPoint + cWallNormal * 0.45f * Scale;
            else
            {
                cToWall = false;
                cTarget = torso.position + away * UnityEngine.Random.Range(3f, 5f) * Scale;
            }
        }

        private void EndDeathCrawl()
        {
            ReleasePlant();
            cPhase = CrawlPhase.None;
            cReach = null;
        }

        private void Phase(CrawlPhase p) { cPhase = p; cPhaseStart = Time.time; }
    }
}

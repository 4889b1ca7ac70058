/*
 * Handles two sets of per-unit behaviour: choosing and steering an approach route to the current
 * target, and the look and physics of burning. ApproachSteer runs the route state machine. Choose
 * picks a Direct, Lane, Flank or Wide mode by weighted random roll, and Anchor and Snap turn that
 * mode into a grounded waypoint; all of them share the ap* fields. The burn code grows a char
 * level (v5Char) capped by CharMax, and that level drives burn marks, throttled mesh deformation
 * and corpse curling. OnDotDamage, BurnPanicOther and BurnWrithe add pain, panic running and
 * flailing, and V51Always dispatches the per-state effects.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Returns null for melee units. Otherwise it builds a comma-joined status, labelled
        /// "artillery" only when the role is Artillery and IsArtillery is also true.
        /// </summary>
        internal string AimDebug()
        {
            UnitRole role = Role;
            if (role == UnitRole.Melee)
            {
                return null;
            }

            string text = (role == UnitRole.Artillery && IsArtillery) ? "artillery" : "ranged";
            float time = Time.time;
            if (artyLaying)
            {
                text += ", laying the gun (" + (time - artyLayStart).ToString("0.0") + "s)";
            }

            // aimState is shown for 0.5 s past either aim deadline. After that the code only asks
            // AimOverride and discards both of its out values.
            if (aimState != null && (time < aimRequestUntil + 0.5f || time < aimHoldUntil + 0.5f))
            {
                text = text + ", " + aimState;
            }
            else if (AimOverride(out var _, out var _))
            {
                text += ", aiming";
            }

            if (dodgeUntil > time)
            {
                text += ", clearing a gun's line";
            }

            if (guardGunUntil > time)
            {
                text += ", protecting the gun";
            }

            return text;
        }

        /// <summary>
        /// Clears the mode, target and progress flags. apNextTry, apUntil and the anchor timers are
        /// left as they are.
        /// </summary>
        internal void ResetApproach()
        {
            apMode = ApproachMode.None;
            apTarget = null;
            apHasPoint = false;
            apDone = false;
            apStage2 = false;
        }

        /// <summary>
        /// Returns true with goal set to the current waypoint while a side route is active. Every
        /// false return leaves goal at Vector3.zero, and once apDone is set it keeps returning
        /// false until the target changes.
        /// </summary>
        internal bool ApproachSteer(float dist, float attackDist, bool ranged, out Vector3 goal)
        {
            goal = Vector3.zero;
            if (!ApproachAllowed || !HasTarget)
            {
                return false;
            }

            float time = Time.time;
            Vector3 position = data.targetMainRig.position;
            if (data.targetData != apTarget)
            {
                // On a target switch the running route is kept only if it was a side mode (after
                // Direct), unfinished, and the new target stands within 6 scale units of where the
                // old one was last seen. Otherwise all progress is reset.
                bool flag = apTarget != null && apMode > ApproachMode.Direct && !apDone
                    && Flat(position - apTargetPos).magnitude < 6f * Scale;
                apTarget = data.targetData;
                if (!flag)
                {
                    apMode = ApproachMode.None;
                    apHasPoint = false;
                    apDone = false;
                    apStage2 = false;
                }
            }

            // Refreshed on every call so the next target-switch test compares against the latest
            // position.
            apTargetPos = position;
            if (apDone)
            {
                return false;
            }

            float scale = Scale;
            // Example for a ranged unit with attackDist 12 at scale 1: max(13.2, 10) = 13.2. For a
            // melee unit with attackDist 2: max(6, 5) = 6.
            float straightIn = ranged ? Mathf.Max(attackDist * 1.1f, 10f * scale) : Mathf.Max(6f * scale, attackDist * 2.5f);
            if (dist < straightIn)
            {
                Finish("close enough to go straight in");
                return false;
            }

            if (apMode == ApproachMode.None)
            {
                if (time < apNextTry)
                {
                    return false;
                }

                // The retry time is pushed back before the margin test, so a unit just outside
                // straightIn waits 1.5 s before asking again. Choose only runs when the unit is
                // more than 4 scale units beyond straightIn.
                apNextTry = time + 1.5f;
                if (dist < straightIn + 4f * scale)
                {
                    return false;
                }

                Choose(position, dist, ranged);
                if (apMode == ApproachMode.Direct)
                {
                    // Choosing Direct ends route planning for this target until the target changes
                    // or ResetApproach runs.
                    apDone = true;
                    return false;
                }
            }

            // apUntil is the deadline that Choose sets from the starting distance.
            if (time > apUntil || NavUnreachable)
            {
                Finish(NavUnreachable ? "no route that way, going straight" : "taking too long, going straight in");
                return false;
            }

            // A new waypoint is picked when none exists or when the 2–3.2 s re-anchor timer
            // lapses. In Wide stage 1 the timer is ignored, because that point is placed relative
            // to the unit's own position.
            if (!apHasPoint || (time >= apNextAnchor && (apMode != ApproachMode.Wide || apStage2)))
            {
                if (!Anchor(position, dist))
                {
                    Finish("no way round on that side");
                    return false;
                }

                apNextAnchor = time + UnityEngine.Random.Range(2f, 3.2f);
            }

            Vector3 position2 = Position;
            Vector3 a = Flat(apPoint - position2);
            // The waypoint counts as reached within 2.4 scale units. flag3 catches a Wide stage-1
            // overshoot, where the waypoint lies more than 1.5 scale units behind the unit along
            // apIn.
            bool flag2 = a.magnitude < 2.4f * scale;
            bool flag3 = apMode == ApproachMode.Wide && !apStage2 && Vector3.Dot(a, apIn) < -1.5f * scale;
            if (apMode == ApproachMode.Wide && !apStage2 && (flag2 || flag3))
            {
                apStage2 = true;
                // Stage 2 moves the point beside the target with a smaller offset. Example: dist
                // 30 gives 12, clamped to 10 at scale 1.
                apOffset = Mathf.Clamp(dist * 0.4f, 4f * scale, 10f * scale);
                if (!Anchor(position, dist))
                {
                    Finish("came round, going in");
                    return false;
                }

                a = Flat(apPoint - position2);
                // Cleared so the freshly placed stage-2 point is not taken as already reached.
                flag2 = false;
            }

            if (flag2)
            {
                Finish("reached my side, going in");
                return false;
            }

            if (apMode != ApproachMode.Lane)
            {
                Vector3 a2 = Flat(position2 - position);
                float magnitude = a2.magnitude;
                // For Flank and Wide, the route ends once the unit's bearing from the target is
                // within 50° of apAxis and it is closer than 1.4 × apOffset.
                if (magnitude > 0.1f && Vector3.Angle(a2 / magnitude, apAxis) < 50f && magnitude < apOffset * 1.4f)
                {
                    Finish("on their flank now, going in");
                    return false;
                }
            }

            goal = apPoint;
            return true;
        }

        /// <summary>
        /// Logs only the first finish of a real side route. apMode stays set, but apDone blocks
        /// further steering.
        /// </summary>
        void Finish(string why)
        {
            if (apMode > ApproachMode.Direct && !apDone && Dbg)
            {
                Thought("Approach done: " + why);
            }

            apDone = true;
            apHasPoint = false;
        }

        /// <summary>
        /// Picks a mode by weighted random roll. For side modes it also sets apAxis, apOffset and
        /// apUntil and places the first waypoint; if no waypoint can be snapped on either side, it
        /// falls back to Direct.
        /// </summary>
        void Choose(Vector3 targetPos, float dist, bool ranged)
        {
            float scale = Scale;
            Vector3 position = Position;
            Vector3 toTarget = Flat(targetPos - position);
            apIn = toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : FacingNow();
            Vector3 lateral = Vector3.Cross(Vector3.up, apIn);
            float variety = Mathf.Clamp(Cfg.ApproachVariety.Value, 0f, 3f);
            float flankFactor = Mathf.Clamp(Cfg.FlankChance.Value / 0.6f, 0f, 2f);
            int mates = 0;
            int minusSide = 0;
            int plusSide = 0;
            int idle = 0;
            apNear.Clear();
            OverhaulManager.Query(position, 22f * scale, apNear);
            for (int i = 0; i < apNear.Count; i++)
            {
                OverhaulUnit mate = apNear[i];
                // Counts living teammates within 22 scale units whose current target stands within
                // 12 units of this one. plusSide counts those approaching on the +side, minusSide
                // those on the -side, and idle those not approaching.
                if (mate != null && mate != this && mate.IsAlive && mate.unit != null && unit != null && mate.unit.Team == unit.Team
                    && mate.data != null && mate.data.targetMainRig != null
                    && Flat(mate.data.targetMainRig.position - targetPos).magnitude < 12f * scale)
                {
                    mates++;
                    if (mate.Approaching)
                    {
                        // The ±0.2 dead zone leaves out mates whose axis is nearly along the
                        // approach line; they count as mates but on neither side.
                        if (Vector3.Dot(mate.apAxis, lateral) > 0.2f)
                        {
                            plusSide++;
                        }
                        else if (Vector3.Dot(mate.apAxis, lateral) < -0.2f)
                        {
                            minusSide++;
                        }
                    }
                    else
                    {
                        idle++;
                    }
                }
            }

            // flankFactor is 1 at FlankChance 0.6. Ranged units never roll Flank or Wide. Example
            // for a melee Hothead at dist 20 with no mates and variety 1: weights are 0.6, 0.3,
            // 0.196 and 0.056, so Direct wins about 52% of the time.
            float directWeight = 0.3f;
            float laneWeight = 0.3f;
            float flankWeight = ranged ? 0f : 0.28f * flankFactor;
            float wideWeight = ranged ? 0f : 0.14f * flankFactor;
            switch (Character)
            {
            case Persona.Rookie:
            case Persona.Caretaker:
                directWeight *= 1.6f;
                flankWeight *= 0.45f;
                wideWeight *= 0.3f;
                break;
            case Persona.Veteran:
            case Persona.Stoic:
            case Persona.Leader:
                flankWeight *= 1.4f;
                wideWeight *= 1.5f;
                break;
            case Persona.Hothead:
                directWeight *= 2f;
                flankWeight *= 0.7f;
                wideWeight *= 0.4f;
                break;
            }

            if (dist < 14f * scale)
            {
                // Under 14 scale units Wide is ruled out.
                wideWeight = 0f;
                flankWeight *= 0.7f;
            }

            if (mates >= 2)
            {
                // Example: 2 mates give a crowding factor of 1.44, and 8 or more give 2.76. Direct
                // is not scaled, so crowding shifts the odds toward side routes.
                float crowding = 1f + 0.22f * Mathf.Min(mates, 8);
                laneWeight *= crowding;
                flankWeight *= crowding;
                wideWeight *= crowding;
            }

            if (idle >= 3)
            {
                directWeight *= 0.6f;
            }

            // Variety scales only the side routes, so a variety of 0 always yields Direct.
            laneWeight *= variety;
            flankWeight *= variety;
            wideWeight *= variety;
            float totalWeight = directWeight + laneWeight + flankWeight + wideWeight;
            float roll = UnityEngine.Random.value * totalWeight;
            apMode = ((roll < directWeight) ? ApproachMode.Direct : ((roll < directWeight + laneWeight) ? ApproachMode.Lane : ((roll < directWeight + laneWeight + flankWeight) ? ApproachMode.Flank : ApproachMode.Wide)));
            if (apMode == ApproachMode.Direct)
            {
                return;
            }

            // Prefers the side with fewer approaching mates, since -1 turns the axis towards the
            // minus side. On a tie it uses the side the unit already stands on, then flips that
            // with a 30% chance.
            float sideSign = (minusSide < plusSide) ? -1f : ((plusSide < minusSide) ? 1f : ((Vector3.Dot(lateral, position - targetPos) > 0f) ? 1f : -1f));
            if (plusSide == minusSide && UnityEngine.Random.value < 0.3f)
            {
                sideSign = -sideSign;
            }

            apAxis = lateral * sideSign;
            switch (apMode)
            {
            case ApproachMode.Lane:
                // Only Lane can reach here for ranged units, which is why the ranged upper bound
                // appears only in this case.
                apOffset = UnityEngine.Random.Range(2.5f, ranged ? 6f : 5.5f) * scale;
                break;
            case ApproachMode.Flank:
                // Example: dist 20 gives 9, which is then scaled by 0.85–1.2.
                apOffset = Mathf.Clamp(dist * 0.45f, 5f * scale, 12f * scale) * UnityEngine.Random.Range(0.85f, 1.2f);
                break;
            default:
                // Wide example: dist 20 gives 14, and dist 40 is clamped to 20.
                apOffset = Mathf.Clamp(dist * 0.7f, 8f * scale, 20f * scale);
                break;
            }

            // Example: dist 32 gives 15 s, or 22.5 s for Wide.
            apUntil = Time.time + (5f + dist / 3.2f) * ((apMode == ApproachMode.Wide) ? 1.5f : 1f);
            apStage2 = false;
            apHasPoint = false;
            if (!Anchor(targetPos, dist))
            {
                // Tries the mirror side before giving up. The fallback to Direct makes
                // ApproachSteer set apDone on return.
                apAxis = -apAxis;
                if (!Anchor(targetPos, dist))
                {
                    apMode = ApproachMode.Direct;
                    return;
                }
            }

            if (Dbg)
            {
                OverhaulUnit targetUnit = For(data.targetData);
                Thought("Picked my way in: " + ApproachLabel + " towards " + (targetUnit != null ? Short(targetUnit) : "the enemy")
                    + " (" + mates + " friends going for it, " + minusSide + " left / " + plusSide + " right already)");
            }

            if (apMode == ApproachMode.Wide)
            {
                HeroDirector.Chatter(this, SayGoWide, 0.3f);
            }
            else if (apMode == ApproachMode.Flank)
            {
                // Says "right" when apAxis points along +lateral, that is, when sideSign was +1.
                HeroDirector.Chatter(this, (Vector3.Dot(Vector3.Cross(Vector3.up, apIn), apAxis) > 0f) ? SayGoRight : SayGoLeft, 0.3f);
            }
        }

        /// <summary>
        /// Tries 100%, 65% and then 40% of apOffset sideways, and stores the first candidate that
        /// Snap accepts. Any mode other than Lane, Flank or Wide returns false at once.
        /// </summary>
        bool Anchor(Vector3 targetPos, float dist)
        {
            float scale = Scale;
            Vector3 position = Position;
            float[] fractions = new float[] { 1f, 0.65f, 0.4f };
            for (int i = 0; i < fractions.Length; i++)
            {
                float lat = apOffset * fractions[i];
                Vector3 raw;
                ApproachMode approachMode = apMode;
                if (approachMode != ApproachMode.Lane)
                {
                    if (approachMode != ApproachMode.Flank)
                    {
                        if (approachMode != ApproachMode.Wide)
                        {
                            return false;
                        }

                        // Wide stage 1 aims 45% of the way from the unit toward the target and off
                        // to the side. Stage 2 sits beside the target, pulled back by 10% of the
                        // lateral offset.
                        raw = (!apStage2) ? (position + apIn * (dist * 0.45f) + apAxis * lat) : (targetPos + apAxis * lat - apIn * lat * 0.1f);
                    }
                    else
                    {
                        // Flank sits beside the target, pulled back by 15% of the lateral offset.
                        raw = targetPos + apAxis * lat - apIn * lat * 0.15f;
                    }
                }
                else
                {
                    // Lane example: dist 20, scale 1, offset 4 puts the point 10 units short of
                    // the target and 4 to the side.
                    float shortOf = Mathf.Min(dist * 0.5f, 12f * scale);
                    raw = targetPos - apIn * shortOf + apAxis * lat;
                }

                if (Snap(raw, position, targetPos, out Vector3 point))
                {
                    apPoint = point;
                    apHasPoint = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Projects p onto ground that can be walked on. The probe starts 6 scale units above the
        /// highest of the three heights and reaches down 30 scale units.
        /// </summary>
        bool Snap(Vector3 p, Vector3 from, Vector3 to, out Vector3 point)
        {
            float scale = Scale;
            float top = Mathf.Max(p.y, Mathf.Max(from.y, to.y));
            // A normal.y below 0.6 rejects slopes steeper than about 53°.
            if (!Nav.Ground(new Vector3(p.x, top + 6f * scale, p.z), 30f * scale, out point, out Vector3 normal) || normal.y < 0.6f)
            {
                return false;
            }

            // Rejects points more than 4 scale units below the lower end, or more than 5 above the
            // higher end, of the unit–target pair.
            if (point.y < Mathf.Min(from.y, to.y) - 4f * scale || point.y > Mathf.Max(from.y, to.y) + 5f * scale)
            {
                return false;
            }

            // The Standable check is skipped for units larger than scale 1.8.
            if (scale <= 1.8f && !Nav.Standable(point))
            {
                return false;
            }

            // Rejects points under water deeper than 0.9 scale units.
            if (WaterZones.Any && WaterZones.SurfaceAt(point + Vector3.up * 0.1f, out float surface) && surface - point.y > 0.9f * scale)
            {
                return false;
            }

            return true;
        }

        internal float ReachForCam { get { return Reach; } }

        internal float LastHitTime { get { return lastHitTime; } }

        internal Rigidbody WeaponRigForCam
        {
            get
            {
                Weapon weapon = MainWeapon;
                // Null when the unit has no main weapon.
                return weapon == null ? null : weapon.rigidbody;
            }
        }

        /// <summary>
        /// Example: Charring 1 gives 0.82, while Charring 1.5 would give 0.92 and is capped to 0.9.
        /// </summary>
        float CharMax { get { return Mathf.Min(0.9f, 0.62f + 0.2f * Mathf.Clamp(Cfg5.Charring.Value, 0f, 1.5f)); } }

        /// <summary>
        /// Adds damage as a fraction of max health, with max health floored at 1, and applies it in
        /// batches every 0.45–0.8 s. The batch is cleared even for dead, Mortal or special units,
        /// so their pain is dropped.
        /// </summary>
        internal void OnDotDamage(float damage, bool fire)
        {
            if (!initialized || data == null || torso == null)
            {
                return;
            }

            v51DotPainAcc += damage / Mathf.Max(1f, data.maxHealth);
            float time = Time.time;
            if (time < v51NextDotPain)
            {
                return;
            }

            v51NextDotPain = time + UnityEngine.Random.Range(0.45f, 0.8f);
            float painTaken = v51DotPainAcc;
            v51DotPainAcc = 0f;
            if (data.Dead || Mortal || IsSpecialUnit)
            {
                return;
            }

            if (PsycheOn)
            {
                // Example: a batch of 5% health adds 0.025 + 0.1 = 0.125 stress, and a batch of
                // 10% or more reaches the 0.225 maximum.
                AddStress(0.025f + Mathf.Min(0.2f, painTaken * 2f));
            }

            if (fire && NmOn && Cfg.PhysicsEnabled.Value && !IsBeast)
            {
                float flail = Mathf.Clamp(Cfg5.BurnFlail.Value, 0.3f, 2f);
                torso.AddTorque(UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.6f, 1.4f) * flail, ForceMode.VelocityChange);
                if (head != null)
                {
                    head.AddForce(UnityEngine.Random.onUnitSphere * 1.2f, ForceMode.VelocityChange);
                }
            }
        }

        /// <summary>
        /// Char rises by 0.075 × setting per unit of step, 1.6× faster on corpses. Toughness above
        /// 1 slows it, down to 0.6× at toughness 2 or more. Example: setting 1 at toughness 1
        /// reaches the 0.82 cap after about 10.9 units.
        /// </summary>
        void BurnLookTick(float step)
        {
            float charSetting = Mathf.Clamp(Cfg5.Charring.Value, 0f, 1.5f);
            float time = Time.time;
            if (charSetting > 0f)
            {
                float charMax = CharMax;
                float charRate = 0.075f * charSetting * (data.Dead ? 1.6f : 1f) * Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(Toughness - 1f));
                v5Char = Mathf.Min(charMax, v5Char + step * charRate);
                // The char visuals are refreshed only after a change of more than 0.02 since they
                // were last shown.
                if (v5Char - v5CharShown > 0.02f)
                {
                    ShowChar();
                }

                if (Cfg5.BurnMarks.Value && time >= v51NextBurnMark && torso != null && ViewCull.Visible(torso.position, 3f))
                {
                    v51NextBurnMark = time + UnityEngine.Random.Range(0.3f, 0.55f) * (data.Dead ? 1.5f : 1f);
                    // Marks are placed only on a visible torso. Their strength is char as a
                    // fraction of CharMax.
                    BurnMark(v5Char / Mathf.Max(0.05f, charMax));
                }

                if (Cfg5.BurnDeform.Value && v5Char - v51DeformShown > 0.06f)
                {
                    UpdateBurnDeform();
                }
            }

            if (Cfg5.Cauterize.Value && !data.Dead)
            {
                // Bleeding halves every 1.2 units of step and maim bleeding every 3. Example: a
                // step of 1.2 halves woundBleed, and values below 0.0004 snap to 0.
                float halving = Mathf.Pow(0.5f, step / 1.2f);
                woundBleed *= halving;
                if (woundBleed < 0.0004f)
                {
                    woundBleed = 0f;
                }

                bleedTimer = Mathf.Max(0f, bleedTimer - step * 1.5f);
                bleedIntensity *= halving;
                maimBleedRate *= Mathf.Pow(0.5f, step / 3f);
            }
        }

        /// <summary>
        /// Marks a random, unsevered body rig. The mark id mix depends on the char fraction c:
        /// below 0.3 only 13 or 14; from 0.3 to 0.6 also 12; above 0.6, 15 appears only while
        /// v5Burning.
        /// </summary>
        void BurnMark(float c)
        {
            Rigidbody[] bodies = BodyRigs;
            if (bodies == null || bodies.Length == 0)
            {
                return;
            }

            Rigidbody part = bodies[UnityEngine.Random.Range(0, bodies.Length)];
            if (part == null || severed.Contains(part))
            {
                return;
            }

            float value = UnityEngine.Random.value;
            int mark;
            if (IsSkeleton)
            {
                mark = ((value < 0.6f) ? 12 : 15);
            }
            else if (c < 0.3f)
            {
                mark = ((value < 0.65f) ? 13 : 14);
            }
            else if (c < 0.6f)
            {
                mark = ((value < 0.35f) ? 13 : ((value < 0.7f) ? 14 : 12));
            }
            else
            {
                mark = ((value < 0.12f) ? 13 : ((value < 0.32f) ? 14 : ((v5Burning && value < 0.7f) ? 15 : 12)));
            }

            Vector3 at = part.worldCenterOfMass + UnityEngine.Random.insideUnitSphere * 0.12f * Scale;
            // Radius is 0.1–0.19 scale units, grown by up to 1.35× as c nears 1.
            BodyWounds.Burn(this, part, at, at + UnityEngine.Random.onUnitSphere * 0.3f * Scale, UnityEngine.Random.Range(0.1f, 0.19f) * Scale * Mathf.Lerp(0.9f, 1.35f, c), mark);
        }

        void UpdateBurnDeform()
        {
            // A per-frame counter caps deformation at two updates per frame. Calls beyond that are
            // skipped without recording, so BurnLookTick retries them later.
            if (Time.frameCount != v51DeformFrame)
            {
                v51DeformFrame = Time.frameCount;
                v51DeformsThisFrame = 0;
            }

            if (v51DeformsThisFrame >= 2)
            {
                return;
            }

            v51DeformsThisFrame++;
            v51DeformShown = v5Char;
            float amount = Mathf.Clamp01(v5Char / Mathf.Max(0.05f, CharMax)) * Mathf.Clamp(Cfg5.Charring.Value, 0f, 1.5f);
            try
            {
                SetBurnDeform(amount);
            }
            catch (Exception ex)
            {
                // Setting 99 puts the 0.06 threshold out of reach, since v5Char never exceeds 0.9.
                // Deformation stays off until RestoreBurnMeshes resets the value to 0.
                v51DeformShown = 99f;
                V5Hooks.Report("burn deform", ex);
            }

            if (!DeformActive)
            {
                v51DeformShown = 99f;
            }
        }

        void RestoreBurnMeshes()
        {
            DfRestore();
            v51DeformShown = 0f;
        }

        /// <summary>
        /// Restores burned meshes, clears the writhe, squint, charge and gait state, and chains the
        /// resets of the later burn-fire stages.
        /// </summary>
        void ResetV51()
        {
            RestoreBurnMeshes();
            v51FlailMode = -1;
            v51WritheUntil = 0f;
            v51SquintUntil = 0f;
            v51ChargeReady = false;
            v51GaitBlend = 0f;
            ResetV52Fire();
            ResetV53();
            ResetV54();
        }

        void V51Cleanup()
        {
            DfCleanup();
            V52Cleanup();
        }

        /// <summary>
        /// Walks up the parents until root, which is itself not tested. Returns true if any name
        /// starts with "CO_" under an ordinal comparison. A null root walks all the way to the
        /// scene root.
        /// </summary>
        static bool ModObject(Transform t, Transform root)
        {
            while (t != null && t != root)
            {
                if (t.name.StartsWith("CO_", StringComparison.Ordinal))
                {
                    return true;
                }

                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Value noise: hashes the 8 lattice corners around p and blends them trilinearly with
        /// faded weights, giving a result in 0..1.
        /// </summary>
        static float Noise3(Vector3 p)
        {
            int ix = Mathf.FloorToInt(p.x);
            int iy = Mathf.FloorToInt(p.y);
            int iz = Mathf.FloorToInt(p.z);
            float t = Fade(p.x - ix);
            float t2 = Fade(p.y - iy);
            float t3 = Fade(p.z - iz);
            float a = Mathf.Lerp(Hash3(ix, iy, iz), Hash3(ix + 1, iy, iz), t);
            float b = Mathf.Lerp(Hash3(ix, iy + 1, iz), Hash3(ix + 1, iy + 1, iz), t);
            float a2 = Mathf.Lerp(Hash3(ix, iy, iz + 1), Hash3(ix + 1, iy, iz + 1), t);
            float b2 = Mathf.Lerp(Hash3(ix, iy + 1, iz + 1), Hash3(ix + 1, iy + 1, iz + 1), t);
            return Mathf.Lerp(Mathf.Lerp(a, b, t2), Mathf.Lerp(a2, b2, t2), t3);
        }

        static float Fade(float t)
        {
            // Smoothstep: 0 → 0, 0.5 → 0.5, 1 → 1, with zero slope at both ends.
            return t * t * (3f - 2f * t);
        }

        static float Hash3(int x, int y, int z)
        {
            // int multiplication wraps on overflow in the default unchecked context. Masking to
            // the low 16 bits keeps the result in 0..1 even when the arithmetic shifts carry a
            // sign.
            int h = x * 374761393 + y * 668265263 + z * 1440662683;
            int mixed = (h ^ (h >> 13)) * 1274126177;
            return (float)((mixed ^ (mixed >> 16)) & 65535) / 65535f;
        }

        /// <summary>
        /// Mortal units extend the writhe window 0.35 s from now on each call and scream 15% of the
        /// time. Beasts run in random bursts. Other units get nothing here.
        /// </summary>
        void BurnPanicOther(float time)
        {
            if (!Cfg5.BurnPanic.Value)
            {
                return;
            }

            if (Mortal)
            {
                v51WritheUntil = time + 0.35f;
                if (UnityEngine.Random.value < 0.15f)
                {
                    NmSay(SayBurnScream, 0.5f);
                }
                return;
            }

            if (IsBeast && time >= v51NextBeastPanic && torso != null)
            {
                v51NextBeastPanic = time + UnityEngine.Random.Range(0.6f, 1.3f);
                // Turns up to 140° either way from the current facing. BurnRunDir replaces that
                // heading while a water goal exists.
                Vector3 dir = Turn(FacingNow(), UnityEngine.Random.Range(-140f, 140f));
                if (v5HasWaterGoal)
                {
                    dir = BurnRunDir(time, dir);
                }

                SetDrive(dir, 1f, dir, 380f, 1.4f, true, true);
                float flail = Mathf.Clamp(Cfg5.BurnFlail.Value, 0.3f, 2f);
                torso.AddTorque(UnityEngine.Random.onUnitSphere * 1.5f * flail, ForceMode.VelocityChange);
                torso.AddForce(Vector3.up * UnityEngine.Random.Range(0.5f, 1.6f) * flail, ForceMode.VelocityChange);
                ImpactFX.Embers(torso.position, Scale);
            }
        }

        /// <summary>
        /// Living Mortal units writhe only inside their window. Charred non-beast corpses curl for
        /// 14 s after death once char passes 30% of CharMax. Other living units step their gait.
        /// </summary>
        private void V51Always(float dt)
        {
            if (!Cfg5.On || torso == null || data == null)
            {
                return;
            }

            float time = Time.time;
            if (!data.Dead && Mortal && time < v51WritheUntil && NmOn)
            {
                BurnWrithe(time);
            }

            if (data.Dead && Cfg5.BurntCorpsesCurl.Value && v5Char > 0.3f * CharMax && time - DeathTime < 14f && !IsBeast)
            {
                CorpseCurl(time);
            }

            if (!data.Dead && !Mortal)
            {
                GaitStep(dt);
            }
        }

        void BurnWrithe(float time)
        {
            if (rigs == null)
            {
                CacheRigs();
            }

            float flail = Mathf.Clamp(Cfg5.BurnFlail.Value, 0f, 2f);
            float strength = 26f * flail;
            // head is part of this list, so it gets the same wobble as the hands and knees.
            Rigidbody[] limbs = new Rigidbody[] { handL, handR, kneeL, kneeR, head };
            for (int i = 0; i < limbs.Length; i++)
            {
                Rigidbody limb = limbs[i];
                if (limb != null && !limb.isKinematic && !severed.Contains(limb))
                {
                    // Offsetting by the limb index and noiseSeed desynchronises the limbs. The y
                    // term is centred on 0.35 instead of 0.5, so it leans upward.
                    Vector3 wobble = new Vector3(
                        Mathf.PerlinNoise(time * 3.1f, i * 7.3f + noiseSeed) - 0.5f,
                        Mathf.PerlinNoise(i * 3.7f + noiseSeed, time * 2.7f) - 0.35f,
                        Mathf.PerlinNoise(time * 2.9f + noiseSeed, i * 1.9f) - 0.5f);
                    // Acceleration mode makes the kick independent of mass, at 52 × flail.
                    limb.AddForce(wobble * strength * 2f, ForceMode.Acceleration);
                }
            }

            // The torso twists back and forth about the body's up axis at 4.3 rad/s. Embers follow
            // at most every 0.14 s.
            torso.AddTorque(BodyUp() * Mathf.Sin(time * 4.3f + noiseSeed) * 9f * flail, ForceMode.Acceleration);
            if (Time.time >= burnFxAt)
            {
                burnFxAt = Time.time + 0.14f;
                ImpactFX.Embers(torso.position + UnityEngine.Random.insideUnitSphere * 0.25f * Scale, Scale);
            }
        }

        void CorpseCurl(float time)
        {
            if (CorpseLocked)
            {
                return;
            }

            // Example: a char fraction of 0.8 at 2 s after death gives 1 × 0.5 = 0.5.
            float curl = Mathf.Clamp01(((v5Char / Mathf.Max(0.05f, CharMax)) - 0.3f) / 0.5f) * Mathf.Clamp01((time - DeathTime) / 4f);
            if (curl <= 0.01f)
            {
                return;
            }

            Vector3 up = BodyUp();
            Vector3 fwd = torso.transform.forward;
            Vector3 side = Vector3.Cross(up, fwd);
            Vector3 chest = torso.position + up * 0.12f * Scale;
            Vector3 top = (head != null) ? head.position : chest + up * 0.25f * Scale;
            // The hands are drawn toward a point just in front of the upper chest, 0.07 scale
            // units apart, and the knees toward a point below and in front of the hip.
            Vector3 grip = Vector3.Lerp(chest, top, 0.55f) + fwd * 0.16f * Scale;
            if (handL != null && !severed.Contains(handL))
            {
                Pull(handL, grip - side * 0.07f * Scale, 16f * curl);
            }

            if (handR != null && !severed.Contains(handR))
            {
                Pull(handR, grip + side * 0.07f * Scale, 16f * curl);
            }

            if (hip != null)
            {
                Vector3 knees = hip.position - up * 0.3f * Scale + fwd * 0.3f * Scale;
                if (kneeL != null && !severed.Contains(kneeL))
                {
                    Pull(kneeL, knees - side * 0.08f * Scale, 9f * curl);
                }

                if (kneeR != null && !severed.Contains(kneeR))
                {
                    Pull(kneeR, knees + side * 0.08f * Scale, 9f * curl);
                }
            }
        }
    }
}

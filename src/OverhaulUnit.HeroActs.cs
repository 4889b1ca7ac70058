using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Heroic acts: rescuing, comforting and guarding the downed, taking
    /// cover, charging and flanking, together with death grabs and kneeling.
    /// </summary>
    public partial class OverhaulUnit
    {
        /// <summary>
        /// Attach a hand to a nearby point, either on another body or fixed
        /// in the world, for the given number of seconds.
        /// </summary>
        private void TryGrip(Rigidbody hand, Vector3 point, Rigidbody target, float hold)
        {
            // At most two grips at once, and a hand that already holds something never takes a
            // second one.
            if (hand == null || HasGrip(hand) || grips.Count >= 2) return;
            // The squared distance is compared against a squared reach, so at Scale 1 the hand
            // must be within 0.22 of the point; anything farther is refused rather than snapped
            // to.
            if ((hand.position - point).sqrMagnitude > 0.22f * Scale * 0.22f * Scale) return; // not a reach, that is a yank
            SpringJoint j = hand.gameObject.AddComponent<SpringJoint>();
            j.autoConfigureConnectedAnchor = false;
            j.anchor = Vector3.zero;
            j.connectedBody = target;
            // on another body the anchor is stored in that body's local space;
            // without a body the world point itself is the anchor
            j.connectedAnchor = target != null ? target.transform.InverseTransformPoint(point) : point;
            // The stiffness follows the hand plus half the torso, floored at 1, so a light hand
            // still gets a usable spring: a 1.5 hand with a 10 torso gives mass 6.5, spring 1430,
            // damper 91 and breakForce 4550.
            float mass = Mathf.Max(1f, hand.mass + torso.mass * 0.5f);
            j.spring = 220f * mass;
            j.damper = 14f * mass;
            j.minDistance = 0f;
            j.maxDistance = 0.03f * Scale;     // a loose hold so it breaks like a real grab
            j.enableCollision = false;
            // A finite break force lets a hard enough pull tear the joint away, which then shows
            // up as a null joint in UpdateGrips.
            j.breakForce = 700f * mass;
            Diag.Grips++;
            // Wall grips are flagged so that UpdateGrips can loosen them over time; grips on
            // bodies keep their length.
            grips.Add(new Grip { hand = hand, joint = j, until = Time.time + hold, wall = target == null });
            // A print needs a fixed-world grip, enough blood, and a death that is actually
            // reaching for a wall, not merely a grip that happens to have no body.
            if (target == null && Cfg.Handprints.Value && BloodFXFor != null && BloodLevel > 0.2f
                && grabMode == GrabMode.Wall)
            {
                // a bloody hand on a wall leaves a print where it grabbed
                BloodFXFor.Handprint(point - wallNormal * 0.04f,
                    wallNormal, Vector3.up, 0.2f * Scale);
            }
        }

        private void UpdateGrips(float dt)
        {
            // The loop walks backwards so that RemoveAt does not skip the entry that slides into
            // the freed slot.
            for (int i = grips.Count - 1; i >= 0; i--)
            {
                Grip g = grips[i];
                // A grip ends when its joint broke or was destroyed, when the hand is gone or
                // severed, or when its time runs out.
                if (g.joint == null || g.hand == null || Time.time > g.until || severed.Contains(g.hand))
                {
                    if (g.joint != null) Destroy(g.joint);
                    grips.RemoveAt(i);
                    continue;
                }
                // a grip on a wall slowly loosens so the body slides down
                if (g.wall)
                {
                    // maxDistance grows by 0.1 per second at Scale 1, so after three seconds the
                    // slack is 0.33 instead of 0.03 and the body sags down the wall.
                    g.joint.maxDistance += 0.1f * dt * Scale;
                }
            }
        }

        private void ReleaseGrips()
        {
            for (int i = 0; i < grips.Count; i++)
            {
                if (grips[i].joint != null) Destroy(grips[i].joint);
            }
            // Clearing after the loop, rather than removing inside it, keeps the indices valid
            // while the joints are destroyed.
            grips.Clear();
            reachHand = null;
            // Holds are let go here as well, so one call frees every hand.
            ReleaseHolds();
        }

        // ------------------------------------------------------------------
        // What the body reaches for

        private void ChooseGrab()
        {
            // All three results are reset first, so an early return leaves no grab from an earlier
            // death behind.
            grabMode = GrabMode.None;
            grabAlly = null;
            reachHand = null;
            if (!Cfg.DeathGrabs.Value || (handL == null && handR == null)) return;

            if (style == DeathStyle.Wall)
            {
                // a body thrown at a wall reaches for it
                grabMode = GrabMode.Wall;
            }
            else if (Random.value < 0.4f && unit != null)
            {
                // dying near a friend, sometimes the body reaches for them
                float best = 1.9f * Scale * 1.9f * Scale;
                // The nearest living teammate within 1.9 Scale wins, because best starts at that
                // radius squared and only shrinks.
                for (int i = 0; i < All.Count; i++)
                {
                    OverhaulUnit o = All[i];
                    if (o == null || o == this || !o.IsAlive || o.unit == null
                        || o.unit.Team != unit.Team || o.torso == null) continue;
                    float d = (o.torso.position - torso.position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        grabAlly = o.torso;
                    }
                }
                if (grabAlly != null)
                {
                    grabMode = GrabMode.Ally;
                    // The fall is turned toward the chosen friend, so the reach and the direction
                    // of the fall agree.
                    deathDir = Flat(grabAlly.position - torso.position).normalized;
                }
            }

            // the hand on the other side from the worst wound reaches across for it
            Wound worst = WorstWound();
            // The wound counts as on the left when it is on the left arm, or when its world point
            // lies at negative x in torso space.
            bool leftOfHeading = worst != null && worst.rig != null
                && (worst.rig == armL || torso.transform.InverseTransformPoint(
                    worst.rig.transform.TransformPoint(worst.local)).x < 0f);
            // The right hand reaches across to a wound on the left; the left hand is used
            // otherwise, and whichever hand exists is taken when the other is missing.
            reachHand = handR != null && (leftOfHeading || handL == null) ? handR : handL;
        }

        // ------------------------------------------------------------------

        internal void StartAct(HeroAct act, OverhaulUnit ally, OverhaulUnit enemy, float seconds)
        {
            if (Dbg) Thought("Act: " + act.ToString()
                + (ally != null ? " -> " + Short(ally) : "")
                + (enemy != null ? " vs " + Short(enemy) : "")
                + " for " + seconds.ToString("0") + "s");
            // The previous act is torn down first so that its joints, kneel and drive do not leak
            // into the new one.
            EndAct();
            // the mood names what is happening now: a comfort that eases into a
            // fight takes the colour of the fight with it
            EndMood(true);
            // any held posture ends: the act brings its own pose
            EndPosture();
            // Every act starts at phase 0, with the phase clock and the total timer both measured
            // from now.
            Act = act;
            actAlly = ally;
            actEnemy = enemy;
            actStart = Time.time;
            actPhaseStart = Time.time;
            actUntil = Time.time + seconds;
            actPhase = 0;
            Diag.Heroics++;
            // protecting somebody is worth more drama than any other act
            Vector3 where = Position;
            if (act == HeroAct.Rescue || act == HeroAct.Sacrifice)
                OverhaulManager.ReportDrama(where, 5f);
            else
                OverhaulManager.ReportDrama(where, 3f);
        }

        internal void StartCover(Vector3 spot, float seconds)
        {
            StartAct(HeroAct.Cover, null, null, seconds);
            actPoint = spot;
            // The first cover check is held off for two seconds so the body can reach the spot
            // before it is tested.
            nextCoverCheck = Time.time + 2f;
        }

        internal void EndAct()
        {
            // Each joint is destroyed before its reference is cleared; clearing the field alone
            // would leave the spring pulling on the body.
            if (dragJoint != null) Destroy(dragJoint);
            dragJoint = null;
            dragHand = null;
            if (dragJoint2 != null) Destroy(dragJoint2);
            dragJoint2 = null;
            dragHand2 = null;
            dragShoulder = false;
            // A claim on the ally is cleared only when this unit holds it, so a claim taken by
            // another helper is left in place.
            if (actAlly != null && actAlly.DraggedBy == this) actAlly.DraggedBy = null;
            if (actAlly != null && actAlly.ComfortedBy == this) actAlly.ComfortedBy = null;
            if (actAlly != null && actAlly.TreatedBy == this) actAlly.TreatedBy = null;
            if (Act == HeroAct.Cover)
            {
                Cover.Release(this);
                // the aim goes with the act: a body that leaves cover must not
                // keep leaning out of it
                EndCoverPeek();
            }
            // Kneel and drive are stopped only when an act was running, so calling EndAct when
            // idle changes nothing but the act fields.
            if (Act != HeroAct.None)
            {
                EndKneel();
                StopDrive();
            }
            Act = HeroAct.None;
            actAlly = null;
            actEnemy = null;
        }

        /// <summary>Nobody goes away while somebody is bent over them.</summary>
        internal void ExtendDowned(float seconds)
        {
            if (!Downed) return;
            // Each extension is capped at DownedMax plus 8 seconds after going down, so a crowd of
            // helpers cannot keep a body alive forever.
            downedUntil = Mathf.Min(downedUntil + seconds, downedStart + Cfg.DownedMax.Value + 8f);
        }

        private static Vector3 FlatTo(Vector3 from, Vector3 to)
        {
            Vector3 d = Flat(to - from);
            // Near-zero offsets give Vector3.zero rather than a NaN from normalizing, and callers
            // test for that zero.
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.zero;
        }

        private void HeroStep(float dt)
        {
            float now = Time.time;
            // The act ends when time runs out, when this unit dies, or when it loses its legs,
            // before any per-act step runs.
            if (now > actUntil || !IsAlive || LegsGone)
            {
                EndAct();
                return;
            }

            Vector3 me = Position;
            // going to the downed can be limited to directed scenes
            bool needsAlly = Act == HeroAct.Rescue || Act == HeroAct.Guard
                || (Act == HeroAct.Comfort && actPhase == 0 && actAlly != null
                    && Flat(actAlly.Position - me).magnitude > 4.5f * Scale);
            // Acts that need to reach the downed are dropped when helping is limited to directed
            // scenes, unless drag-to-cover or test mode allows them.
            if (needsAlly && Cfg.HelpDownedOnlyWithDirector.Value
                && !Cfg.DragToCover.Value && !Cinematics.Directing && !Cfg.TestMode.Value)
            {
                EndAct();
                return;
            }

            switch (Act)
            {
                case HeroAct.Rescue: RescueStep(now, me); break;
                case HeroAct.Comfort: ComfortStep(now, me); break;
                case HeroAct.Cover: CoverStep(now, me); break;
                case HeroAct.Heal: HealStep(now, me); break;
                case HeroAct.Pickup: PickupStep(now, me); break;
                case HeroAct.Retreat: RetreatStep(now, me); break;
                case HeroAct.Execute: ExecuteStep(now, me); break;
                case HeroAct.Guard:
                    // Guarding ends when the ally gets up or dies, or when somebody starts
                    // dragging them.
                    if (actAlly == null || !actAlly.Downed || actAlly.DraggedBy != null) { EndAct(); break; }
                    OverhaulUnit gn = HeroDirector.NearestEnemy(this, actAlly.Position, 14f * Scale);
                    // The post faces the nearest enemy within 14 Scale, or this guard's own side
                    // when there is none, and falls back to the torso's facing when the two points
                    // coincide.
                    Vector3 ward = gn != null ? FlatTo(actAlly.Position, gn.Position) : FlatTo(actAlly.Position, me);
                    if (ward == Vector3.zero) ward = Flat(torso.transform.forward).normalized;
                    Vector3 post = Flat(actAlly.Position + ward * 0.9f * Scale - me);
                    float gd = post.magnitude;
                    // Speed scales with the distance to the post and reaches full at 0.8 Scale, so
                    // the guard slows down as it settles.
                    SetDrive(post, Mathf.Clamp01(gd / (0.8f * Scale)) * 1f, ward,
                        220f, 0.2f, true, gd > 3f * Scale);
                    break;
                case HeroAct.Sacrifice:
                case HeroAct.LastStand:
                case HeroAct.Avenge:
                case HeroAct.Assist:
                    if (actEnemy == null || !actEnemy.IsAlive) { EndAct(); break; }
                    Vector3 goal = actEnemy.Position;
                    if (Act == HeroAct.Assist && actAlly != null && actAlly.IsAlive)
                    {
                        // get on the other side of the one who is fighting
                        Vector3 toFoe = FlatTo(actAlly.Position, goal);
                        Vector3 side = Vector3.Cross(Vector3.up, toFoe);
                        // The side vector is flipped to point toward this unit, so the flanker
                        // curls around on its own side instead of crossing the enemy's front.
                        if (Vector3.Dot(me - goal, side) < 0f) side = -side;
                        goal += side * 1.2f * Scale;
                    }
                    Vector3 to = Flat(goal - me);
                    float d = to.magnitude;
                    // The attack distance is floored at 0.5 so that a zero or missing value still
                    // gives a stopping radius.
                    float reach = unit != null ? Mathf.Max(0.5f, unit.m_AttackDistance) : 1f;
                    // The charge stops once it is inside the attack reach plus a margin, handing
                    // over to normal fighting; for example reach 1.5 at Scale 1 stops at 2.15.
                    if (d < reach * 1.1f + 0.5f * Scale) { EndAct(); break; }
                    SetDrive(to, 1f, FlatTo(me, actEnemy.Position), 260f, 0.2f, true, true);
                    break;
                default: EndAct(); break;
            }
        }

        // ------------------------------------------------------------------
        // Comfort: kneel beside the dying, hold a hand, speak

        private void ComfortStep(float now, Vector3 me)
        {
            OverhaulUnit tgt = actAlly;
            if (tgt == null || tgt.torso == null) { EndAct(); return; }
            if (!tgt.Downed)
            {
                // they died while being held: grieve, and sometimes go after
                // the nearest enemy
                bool gone = tgt.data != null && tgt.data.Dead && actPhase == 1;
                // The act is ended before Avenge starts, so the new act begins from a clean state.
                EndAct();
                if (gone)
                {
                    HeroDirector.Say(this, HeroDirector.SayGrief);
                    OverhaulUnit killer = HeroDirector.NearestEnemy(this, me, 20f * Scale);
                    if (killer != null && !brain.IsRanged && Random.value < 0.55f)
                        StartAct(HeroAct.Avenge, tgt, killer, 6f);
                }
                return;
            }
            // an enemy this close breaks the comfort
            if (HeroDirector.NearestEnemy(this, me, 3f * Scale) != null && actPhase == 1)
            {
                HeroDirector.Say(this, HeroDirector.SayGetOff);
                EndAct();
                return;
            }
            Vector3 at = tgt.torso.position;
            Vector3 toThem = Flat(at - me);
            float d = toThem.magnitude;
            if (actPhase == 0)
            {
                // The approach gives up after 7 seconds, or when somebody else already comforts or
                // drags the ally.
                if (now - actStart > 7f || (tgt.ComfortedBy != null && tgt.ComfortedBy != this)
                    || tgt.DraggedBy != null)
                {
                    EndAct();
                    return;
                }
                // the head end of the body, so the knee lands where a kneeling
                // person puts it rather than squared up to the middle of them
                Vector3 up = tgt.head != null && tgt.hip != null ? Flat(tgt.head.position - tgt.hip.position) : Vector3.zero;
                // A body with no usable head-to-hip line falls back on the direction back toward
                // this unit.
                up = up.sqrMagnitude > 0.01f ? up.normalized : -toThem.normalized;
                Vector3 side = Vector3.Cross(Vector3.up, up);
                // The kneeling side is chosen as the one nearer to this unit, so it never walks
                // around the body.
                if (Vector3.Dot(side, me - at) < 0f) side = -side;
                Vector3 knee = Flat(at + side * 0.85f * Scale + up * 0.1f * Scale - me);
                float kd = knee.magnitude;
                // After 5 seconds anywhere within 1.2 Scale counts as close enough, so a blocked
                // knee spot cannot stall the scene.
                if (kd > 0.35f * Scale && !(now - actStart > 5f && d < 1.2f * Scale))
                {
                    SetDrive(knee, kd < 1.2f * Scale ? 0.5f : 1f, kd > 1.5f * Scale ? knee : toThem,
                        240f, 0.2f, true, kd > 2.5f * Scale);
                    return;
                }
                actPhase = 1;
                actPhaseStart = now;
                BeginKneel();
                tgt.ComfortedBy = this;
                tgt.ExtendDowned(4f);
                // hold for as long as they can last, within a few seconds' bounds
                actUntil = now + Mathf.Clamp(tgt.downedUntil - now + 1f, 3f, 14f);
                nextActLine = now + Random.Range(0.2f, 0.8f);
                OverhaulManager.ReportDrama(me, 6f);
            }
            // The claim is taken again every step in case it was cleared while the comfort went
            // on.
            if (tgt.ComfortedBy == null) tgt.ComfortedBy = this;
            SetDrive(Vector3.zero, 0f, toThem, 160f, 0.2f, true, false);
            // The kneel is started again if something outside ended it while the hold was still
            // running.
            if (!kneeling) BeginKneel();
            KneelPose(toThem, 34f + Mathf.Sin(now * 2.5f + noiseSeed) * 8f, 1f, 0.12f);
            Vector3 hold = tgt.WoundPoint() + Vector3.up * 0.06f * Scale;
            // The bob is applied in opposite directions to the two hands, so they rock against
            // each other instead of moving as one.
            Vector3 bob = Mathf.Sin(now * 5f + noiseSeed) * 0.03f * Scale * Vector3.up;
            // which side reads as holding them: directly across, not behind
            Vector3 across = Vector3.Cross(Vector3.up, toThem.normalized);
            if (handL != null) Pull(handL, hold + bob + across * 0.06f * Scale, 45f);
            if (handR != null) Pull(handR, hold - bob - across * 0.06f * Scale, 45f);
            if (head != null) head.AddForce(toThem.normalized * 3f + Vector3.down * 2f, ForceMode.Acceleration);
            if (now >= nextActLine)
            {
                nextActLine = now + Random.Range(1.8f, 2.8f);
                HeroDirector.Say(this, HeroDirector.SayComfort);
            }
        }

        // ------------------------------------------------------------------
        // Cover: get behind, peek

        private void CoverStep(float now, Vector3 me)
        {
            OverhaulUnit foe = HeroDirector.NearestEnemy(this, me, 40f * Scale);
            if (foe == null) { EndAct(); return; }
            Vector3 f = foe.Position;
            // An enemy inside 4 Scale makes the cover pointless, so the act ends.
            if (Flat(f - me).magnitude < 4f * Scale) { EndAct(); return; }

            if (now >= nextCoverCheck)  // checked only every so often: the cover test is a physics cast
            {
                nextCoverCheck = now + Random.Range(1.5f, 2.5f);
                // Cover is only tested once the body is at the spot; on the way there the spot is
                // not expected to cover it yet.
                if (actPhase == 1 && !Cover.StillCovers(this, actPoint, f))
                {
                    EndAct();
                    return;
                }
            }
            Vector3 to = Flat(actPoint - me);
            float d = to.magnitude;
            Vector3 foeDir = FlatTo(me, f);

            if (actPhase == 0)
            {
                if (now - actStart > 8f) { EndAct(); return; }
                if (d > 0.6f * Scale)
                {
                    // head for the spot along a path, facing the way while far
                    // and the enemy once close
                    Vector3 heading = NavDir(actPoint, to / Mathf.Max(0.001f, d));
                    SetDrive(heading, 1f, d > 2f * Scale ? heading : foeDir,
                        220f, 0.2f, true, d > 3f * Scale);
                    return;
                }
                actPhase = 1;
                actPhaseStart = now;
                if (Random.value < 0.5f) HeroDirector.Say(this, HeroDirector.SayInCover);
            }

            // at the spot
            if (d > 0.5f * Scale)
            {
                // drifted off the spot: step back onto it without peeking
                EndCoverPeek();
                SetDrive(to, 0.4f, foeDir, 200f, 0.2f, true);
                HoldMuscles(0.7f, 0.25f, 0.3f);
            }
            else CoverPeek(now, foeDir);
        }

        internal Rigidbody WoundRig()
        {
            Wound w = WorstWound();
            // With no wound on a rig, the torso stands in for the wounded part.
            return w != null && w.rig != null ? w.rig : torso;
        }

        internal Vector3 WoundPoint()
        {
            Wound w = WorstWound();
            if (w != null && w.rig != null)
                return w.rig.transform.TransformPoint(w.local);
            return torso != null ? torso.position : Position;
        }

        // ------------------------------------------------------------------
        // Rescue: reach the fallen man and take him to where the bullets end

        private void RescueStep(float now, Vector3 me)
        {
            OverhaulUnit tgt = actAlly;
            if (tgt == null || !tgt.Downed || tgt.torso == null
                // a rescuer hurt this badly does not carry anybody
                || (data.maxHealth > 0f && data.health < data.maxHealth * 0.25f))
            {
                EndAct();
                return;
            }
            // under heavy fire the rescue is abandoned
            if (Cfg5.On && (Suppression > 0.9f
                || (Suppression > 0.75f && HealthFrac < 0.55f)
                || (actPhase == 0 && Suppression > 0.8f && Confidence < 0.35f)))
            {
                if (Dbg) Why("too much fire to reach " + Short(tgt)+ " (suppression " + Suppression.ToString("0.00") + "): leaving them");
                EndAct();
                return;
            }
            Vector3 at = tgt.torso.position + Vector3.up * 0.1f * tgt.Scale;
            Vector3 toward = Flat(at - me);
            float dist = toward.magnitude;

            if (actPhase == 0)
            {
                // somebody else got there first, or nothing got better
                if (tgt.DraggedBy != null && tgt.DraggedBy != this) { EndAct(); return; }
                if (now - actStart > 7f) { EndAct(); return; }
                // reach for the spot to grab, not the middle of the body
                Vector3 reach = Flat(DragGrabSpot(tgt) - me);
                // Once 3.5 seconds have passed, being within 0.95 of the body counts as attached,
                // so an unreachable grab spot does not stall the rescue.
                bool attached = reach.magnitude < 0.55f * Scale
                    || (now - actStart > 3.5f && dist <= 0.95f * Scale);
                if (!attached && dist > 0.95f * Scale)
                {
                    SetDrive(toward, 1f, toward, 240f, 0.2f, true, dist > 2.5f * Scale);
                    return;
                }
                if (!attached && reach.magnitude > 0.05f)
                {
                    SetDrive(reach.normalized, 0.6f, toward, 240f, 0.2f, true);
                    return;
                }

                // a hand that is already holding, or is needed to brace a wound,
                // stays where it is: grabbing is optional, carry works either way
                dragHand = FreeR() ? handR : (FreeL() ? handL : (handR != null ? handR : handL));
                if (dragHand == null) { EndAct(); return; }

                // size wins
                float ratio = TotalMass / Mathf.Max(1f, tgt.TotalMass);
                if (ratio < 0.35f)
                {
                    HeroDirector.Chatter(this, SayTooHeavy, 0.6f);
                    EndAct();
                    return;
                }
                rescueSpeed = Mathf.Clamp(0.3f + 0.55f * ratio, 0.3f, 1f);

                // a shoulder carry suits a carrier clearly heavier than the
                // wounded: the carrier keeps his feet, and the wounded one's
                // limbs hang free instead of being hauled
                carrying = Cfg.ShoulderCarry.Value && NmOn && ratio > 1.1f && tgt.hip != null
                    && UnityEngine.Random.value < 0.35f;
                // The spring joint is built for a shoulder carry, or when the shoulder grip fails;
                // a successful shoulder grip instead gets a 12 percent faster speed.
                if (carrying || !ShoulderGrip(tgt, ratio))
                {
                    Rigidbody pull = carrying ? tgt.hip : tgt.torso;
                    Vector3 grip = carrying ? pull.position : at;
                    SpringJoint j = pull.gameObject.AddComponent<SpringJoint>();
                    j.autoConfigureConnectedAnchor = false;
                    j.anchor = pull.transform.InverseTransformPoint(grip);
                    // A shoulder carry ties the hip to a point 0.3 above the carrier's torso; a
                    // drag ties the torso to the dragging hand.
                    j.connectedBody = carrying ? torso : dragHand;
                    j.connectedAnchor = carrying
                        ? torso.transform.InverseTransformPoint(torso.position + Vector3.up * 0.3f * Scale)
                        : Vector3.zero;
                    // the spring scales with the masses being pulled together
                    float mass = Mathf.Max(1f, tgt.torso.mass + dragHand.mass);
                    j.spring = 350f * mass;
                    j.damper = 30f * mass;
                    j.minDistance = 0f;
                    j.maxDistance = 0.12f * Scale;
                    j.enableCollision = false;
                    j.breakForce = 4000f * mass;
                    dragJoint = j;
                }
                else
                {
                    rescueSpeed = Mathf.Clamp(rescueSpeed * 1.12f, 0.3f, 1f);
                }

                // The claim is made only after the joint exists, which is what stops other
                // rescuers from taking the same body.
                tgt.DraggedBy = this;
                tgt.ExtendDowned(5f);
                actPhase = 1;
                actPhaseStart = now;
                actUntil = now + Random.Range(4f, 6.5f);

                OverhaulUnit t = HeroDirector.NearestEnemy(this, me, 25f * Scale);
                Vector3 safe;
                // Cover away from the nearest enemy is tried first, and a generic safe point is
                // used when there is no enemy or no cover.
                if (t == null || !Cover.Find(this, t.Position, 9f * Scale, false, 0f, out safe))
                    safe = HeroDirector.SafePoint(this, 7f * Scale);
                actPoint = safe;
                HeroDirector.Say(this, HeroDirector.SayRescue);
                // a rescue is a moment worth the drama
                OverhaulManager.ReportDrama(me, 6f);
                return;
            }

            // --- carrying ---
            if (dragJoint == null) { EndAct(); return; }
            Vector3 toSafe = Flat(actPoint - me);
            // The carry ends on arrival within 0.8 Scale, or after 6.5 seconds in this phase no
            // matter where the carrier is.
            if (toSafe.magnitude < 0.8f * Scale || now - actPhaseStart > 6.5f)
            {
                // made it: the rescuer sometimes stays to comfort the one
                // carried out
                OverhaulUnit saved = actAlly;
                EndAct();
                if (saved != null && saved.Downed
                    && Random.value < Mathf.Clamp01(Cfg.ComfortChance.Value * 1.4f))
                {
                    StartAct(HeroAct.Comfort, saved, null, Random.Range(4f, 7f));
                    // StartAct resets the phase to 0, so the knee approach is skipped by setting
                    // phase 1 right after it.
                    actPhase = 1;
                    actPhaseStart = Time.time;
                    // the comfort starts right here, timed from now
                    actUntil = Time.time + Mathf.Clamp(
                        saved.downedUntil - Time.time + 1f, 3f, 14f);
                    saved.ComfortedBy = this;
                    nextActLine = Time.time + 0.3f;
                }
                return;
            }
            // walk a path to the safe spot
            Vector3 cdir = NavDir(actPoint, toSafe.normalized);
            if (carrying)
            {
                // shoulder carry: the wounded body rides on the carrier's
                // shoulder while the carrier walks
                SetDrive(cdir, rescueSpeed * 0.9f, cdir, 220f, 0.2f, true);
                Vector3 shoulder = torso.position + Vector3.up * 0.32f * Scale
                    + Vector3.Cross(Vector3.up, cdir) * 0.12f * Scale;
                Spring(tgt.hip, shoulder, 70f, 1f);
                Spring(tgt.torso, shoulder - cdir * 0.35f * Scale - Vector3.up * 0.2f * Scale, 35f, 0.9f);
                if (tgt.head != null) tgt.head.AddForce(Vector3.down * 4f - cdir * 2f, ForceMode.Acceleration);
                // a free arm holds him at the hip
                if (FreeL()) HoldHand(handL, tgt.hip, tgt.hip.position + cdir * 0.1f * Scale, 0.7f);
            }
            else
            {
                SetDrive(cdir, rescueSpeed * 0.8f, toward, 200f, 0.2f, true);
                // both hands, when the second grip was taken
                if (dragHand2 != null)
                {
                    Transform ctt = tgt.torso.transform;
                    Pull(dragHand, ctt.TransformPoint(dragAnchorA) + Vector3.up * 0.04f, 45f);
                    Pull(dragHand2, ctt.TransformPoint(dragAnchorB) + Vector3.up * 0.04f, 45f);
                    return;
                }
                // hold the grip itself, wherever the body has gone to
                if (dragHand != null)
                {
                    Pull(dragHand, (dragShoulder ? tt0(tgt).TransformPoint(dragAnchorA) : at)
                        + Vector3.up * 0.05f, 40f);
                }
            }
        }

        // ------------------------------------------------------------------
        // Kneeling
        //
        // BeginKneel records the floor under the hip and the heights of the
        // hip, torso and head above it; later reads work in those units.

        private void LearnStance()
        {
            // the height of this body's hip above the floor under it, taken
            // while nothing is forcing the stance (not a fall, not kneeling)
            if (hip == null || torso == null) return;
            // The stance is only learned while the body stands under full control and is not
            // dying, kneeling, staggered or recovering its muscles.
            if (data.ragdollControl < 0.9f || Mortal || kneeling) return;
            if (staggerTimer > 0f || Time.time < muscleRecoverEnd) return;
            Vector3 ground, _n;
            if (!BloodFX.GroundBelow(hip.position + Vector3.up * 0.2f * Scale,
                    (IsBeast ? 8f : 4f) * Scale, out ground, out _n)) return;
            float h = hip.position.y - ground.y;
            // Readings outside a plausible hip height are thrown away rather than averaged in.
            if (h <= 0.3f * Scale || h >= (IsBeast ? 7f : 3f) * Scale) return;
            // a beast's reference rises quickly but a lower reading only pulls
            // it down slowly
            float k = IsBeast && healthyHipH > 0f && h < healthyHipH ? 0.03f : 0.3f;
            healthyHipH = healthyHipH > 0f ? Mathf.Lerp(healthyHipH, h, k) : h;
            healthyTorsoUp = torso.position.y - hip.position.y;
            healthyHeadUp = head != null ? head.position.y - torso.position.y : 0f;
        }

        internal void BeginKneel()
        {
            if (hip == null || torso == null) return;
            float s = Scale;

            Vector3 ground, n;
            if (BloodFX.GroundBelow(hip.position + Vector3.up * 0.2f * s, 4f * s, out ground, out n))
            {
                kneelGroundY = ground.y;
                // The measured hip height is clamped to between 0.55 and 3 Scale.
                kneelHipH = Mathf.Clamp(hip.position.y - ground.y, 0.55f * s, 3f * s);
            }
            else
            {
                // floor unknown: assume a standing hip, never sink it through the floor
                kneelHipH = 0.9f * s;
                kneelGroundY = hip.position.y - kneelHipH;
            }

            // the torso's height over the hip and the head's over the torso
            float up = torso.position.y - hip.position.y;
            float hd = head != null ? head.position.y - torso.position.y : 0f;
            // a body measured collapsed falls back on the stance it learned
            // while standing
            if (healthyHipH > 0f && kneelHipH < healthyHipH * 0.9f)
            {
                kneelHipH = healthyHipH;
                up = healthyTorsoUp;
                hd = healthyHeadUp;
            }
            // The torso and head offsets are bounded as fractions of the hip height, so a bent
            // reading cannot produce an impossible pose.
            kneelTorsoUp = Mathf.Clamp(up, 0.25f * kneelHipH, 0.9f * kneelHipH);
            kneelHeadUp = head != null
                ? Mathf.Clamp(hd, 0.15f * kneelHipH, 0.8f * kneelHipH)
                : 0.35f * kneelHipH;

            kneelAnchor = hip.position;
            // Grounding is delayed by a quarter of a second after the kneel begins.
            kneelGroundAt = Time.time + 0.25f;
            kneelStart = Time.time;
            kneeling = true;
        }

        /// <summary>One line per fact the kneel has to hold, for diagnostics.</summary>
        internal string KneelReport()
        {
            if (!kneeling || hip == null || torso == null) return "not kneeling";
            // The hip height is floored at 0.01 so the ratios never divide by zero; -1 in the
            // report marks a missing knee or head.
            float hipH = Mathf.Max(0.01f, kneelHipH);
            float hipUp = (hip.position.y - kneelGroundY) / hipH;
            float back = Vector3.Angle(BodyUp(), Vector3.up);
            float kl = kneeL != null ? (kneeL.position.y - kneelGroundY) / hipH : -1f;
            float kr = kneeR != null ? (kneeR.position.y - kneelGroundY) / hipH : -1f;
            float hd = head != null ? (head.position.y - kneelGroundY) / hipH : -1f;
            return string.Format("hip {0:0.00}H (want 0.52) | back tilt {1:0}deg | shins {2:0.00}/{3:0.00}H | head {4:0.00}H | H={5:0.00} muscle {6:0.00} t={7:0.0}s",
                hipUp, back, kl, kr, hd, hipH, data.ragdollControl,
                Time.time - kneelStart);
        }

        internal void EndKneel()
        {
            kneeling = false;
        }
    }
}

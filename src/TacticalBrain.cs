/*
 * Works out, each frame, which way one TABS unit walks and faces, and at what pace, then writes
 * the result into its GeneralInput. Steer starts from the enemy direction and layers sources over
 * it in a fixed order: squad or own-plan directives, melee or ranged tactics, hesitation,
 * formation, scatter, crowd spacing, hunting, routes, navigation, obstacle and stuck handling, and
 * edge hazards. Later layers overwrite or blend earlier ones. Event callbacks such as OnSwing,
 * OnAllyDied and GameDirection only set timers and vectors that later Steer calls read. Init must
 * run before Steer, and TryLookOverride reports the facing chosen by the most recent Steer.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.TeamManagement;
using UnityEngine;

namespace CinematicOverhaul
{
    public class TacticalBrain
    {
        /// <summary>
        /// Cached in Init; api is fetched again lazily by the properties if it is still null.
        /// </summary>
        OverhaulUnit ou;
        DataHandler data;
        Unit unit;
        UnitAPI api;

        /// <summary>
        /// Set from movement IDs 1, 2 and 3 in Init; they stay false when the unit has no
        /// MovementHandler or move list.
        /// </summary>
        bool canRun, canSprint, canWalk;
        /// <summary>
        /// phase is a random per-unit offset, so the footwork sine of different units is out of
        /// step; strafeSign (±1) picks the side for strafes, sidesteps and rotated avoidance
        /// probes.
        /// </summary>
        float phase, strafeSign = 1f;

        /// <summary>
        /// The first three count down by frame time; nextCast is an absolute Time.time before which
        /// Avoid casts nothing.
        /// </summary>
        float strafeTimer, recoilTimer, avoidTimer, nextCast;
        /// <summary>
        /// Shared by obstacle avoidance, hesitation and unstick; it wins over the steering result
        /// whenever avoidTimer is running.
        /// </summary>
        Vector3 avoidDir;

        /// <summary>
        /// Facing written by Steer and read through TryLookOverride; it expires 0.25 s after it was
        /// set.
        /// </summary>
        Vector3 lookOverride;
        bool hasLookOverride;
        float lookOverrideUntil;

        Vector3 gameDir;
        /// <summary>
        /// Starts at -10 so gameDir is ignored until GameDirection has been called at least once.
        /// </summary>
        float gameDirTime = -10f;

        /// <summary>
        /// Position sampled once per second by Unstick to measure progress.
        /// </summary>
        Vector3 stuckAnchor;
        float stuckCheck;
        int stuckStrikes, stuckRepeats;

        /// <summary>
        /// nextSpaceCheck throttles the crowd queries whose results are cached in spaceVec, burnVec
        /// and trailing.
        /// </summary>
        float nextSpaceCheck;
        Vector3 spaceVec, burnVec;
        bool trailing;

        /// <summary>
        /// Starts far in the past so the first stuck event is never counted as a repeat.
        /// </summary>
        float lastStuckAt = -100f;
        Vector3 lastStuckPos;

        float hesitateTimer;
        /// <summary>
        /// Tracks whether this brain pressed shift, so ClearSprint releases only a sprint it
        /// started itself.
        /// </summary>
        bool wasSprinting;

        /// <summary>
        /// The squad order as this unit currently perceives it; a new order is adopted only once
        /// pendingAt passes.
        /// </summary>
        Squad seenSquad;
        SquadOrder seenOrder;
        float seenOrderSince = -1f;
        float pendingAt;

        /// <summary>
        /// Bit set of the DbgXxx flags, cleared at the start of every Steer and read by DebugSteer.
        /// </summary>
        int dbgFlags;

        /// <summary>
        /// Distinct powers of two, so several states can be combined in dbgFlags at once.
        /// </summary>
        const int DbgCharging = 1;
        const int DbgFootwork = 2;
        const int DbgRecoil = 4;
        const int DbgDuel = 8;
        const int DbgStrafe = 16;
        const int DbgHesitate = 32;
        const int DbgTraffic = 64;
        const int DbgNavPath = 128;
        const int DbgAvoid = 256;
        const int DbgHazard = 512;
        const int DbgWounded = 1024;
        const int DbgHunt = 2048;
        const int DbgAim = 4096;
        const int DbgEnvelope = 8192;
        const int DbgSurround = 16384;
        const int DbgOwnPlan = 32768;

        /// <summary>
        /// Turns dbgFlags into readable words, trimming the last space; gives an empty string when
        /// no flag is set.
        /// </summary>
        public string DebugSteer
        {
            get
            {
                int f = dbgFlags;
                if (f == 0) return "";
                StringBuilder sb = new StringBuilder(48);
                if ((f & DbgCharging) != 0) sb.Append("charging ");
                if ((f & DbgFootwork) != 0) sb.Append("footwork ");
                if ((f & DbgRecoil) != 0) sb.Append("stepping back ");
                if ((f & DbgDuel) != 0) sb.Append("duel ");
                if ((f & DbgStrafe) != 0) sb.Append("strafing ");
                if ((f & DbgHesitate) != 0) sb.Append("hesitating ");
                if ((f & DbgTraffic) != 0) sb.Append("ally in the way ");
                if ((f & DbgNavPath) != 0) sb.Append("following route ");
                if ((f & DbgAvoid) != 0) sb.Append("avoiding obstacle ");
                if ((f & DbgHazard) != 0) sb.Append("edge ahead ");
                if ((f & DbgWounded) != 0) sb.Append("wounded/slow ");
                if ((f & DbgHunt) != 0) sb.Append("hunting ");
                if ((f & DbgEnvelope) != 0) sb.Append("own route ");
                if ((f & DbgAim) != 0) sb.Append("aiming ");
                if ((f & DbgSurround) != 0) sb.Append("coming round the side ");
                if ((f & DbgOwnPlan) != 0) sb.Append("own move ");
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Fetches UnitAPI again if Init ran before the component existed; false when there is no
        /// api.
        /// </summary>
        public bool IsPossessed
        {
            get
            {
                if (api == null && unit != null) api = unit.GetComponent<UnitAPI>();
                return api != null && api.IsPossessed;
            }
        }

        public bool IsRanged
        {
            get
            {
                if (api == null && unit != null) api = unit.GetComponent<UnitAPI>();
                return api != null && api.IsRangedUnit;
            }
        }

        /// <summary>
        /// Caches the owner's references, randomises phase and strafe side, and reads which
        /// movement modes the unit has.
        /// </summary>
        public void Init(OverhaulUnit owner)
        {
            ou = owner; data = owner.data; unit = owner.unit;
            if (unit != null) api = unit.GetComponent<UnitAPI>();
            phase = UnityEngine.Random.value * 100f;
            strafeSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            MovementHandler mh = data.GetComponent<MovementHandler>();
            if (mh != null && mh.movementData != null && mh.movementData.moves != null)
            {
                foreach (MovementInstance m in mh.movementData.moves)
                {
                    if (m == null) continue;
                    if (m.ID == 1) canRun = true;
                    if (m.ID == 2) canSprint = true;
                    if (m.ID == 3) canWalk = true;
                }
            }
            Reset();
        }

        /// <summary>
        /// Clears transient timers and the perceived squad; strafeTimer, stuckRepeats and the
        /// cached vectors keep their values.
        /// </summary>
        public void Reset()
        {
            recoilTimer = avoidTimer = hesitateTimer = 0f;
            stuckStrikes = 0;
            hasLookOverride = false;
            wasSprinting = false;
            seenSquad = null;
        }

        /// <summary>
        /// Stores a flat, normalised direction to the enemy from outside; near-zero vectors are
        /// ignored. Steer uses it for 0.5 s after the call.
        /// </summary>
        public void GameDirection(Vector3 d)
        {
            d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) return;
            gameDir = d.normalized;
            gameDirTime = Time.time;
        }

        public void OnJoinSquad(Squad s)
        {
            seenSquad = s;
            seenOrder = s.order;
            seenOrderSince = s.orderSince;
        }

        /// <summary>
        /// Delays how soon a changed squad order is noticed. For a leader 10 m away the delay is
        /// 0.1–0.45 s plus 10 × 0.04 = 0.4 s, so 0.5–0.85 s. The leader itself sees the change at
        /// once.
        /// </summary>
        public SquadOrder SeenOrder(Squad s)
        {
            if (s != seenSquad) OnJoinSquad(s);
            if (s.orderSince != seenOrderSince || s.order != seenOrder)
            {
                // A pendingAt of zero means no change is waiting; a further change made while one
                // is pending keeps the first deadline.
                if (pendingAt <= 0f)
                {
                    // Without a leader the distance term is zero, leaving only the random delay.
                    float dist = s.leader != null ? (s.leader.Position - ou.Position).magnitude : 0f;
                    pendingAt = Time.time + UnityEngine.Random.Range(0.1f, 0.45f) + dist * 0.04f;
                }
                if (Time.time >= pendingAt || s.leader == ou)
                {
                    seenOrder = s.order;
                    seenOrderSince = s.orderSince;
                    pendingAt = 0f;
                }
            }
            return seenOrder;
        }

        /// <summary>
        /// A chance to step back after a swing, used only when melee duels are off. With
        /// RecoilChance 0.3 and aggression 1 the factor clamps to 1, giving 0.3; with aggression
        /// 2.5 it clamps to 0.1, giving 0.03.
        /// </summary>
        public void OnSwing()
        {
            if (Cfg.MeleeDuels == null || !Cfg.MeleeDuels.Value)
            {
                if (Cfg.AIEnabled.Value && UnityEngine.Random.value < Cfg.RecoilChance.Value * Mathf.Clamp(2f - Cfg.MeleeAggression.Value, 0.1f, 1.5f))
                {
                    recoilTimer = UnityEngine.Random.Range(0.25f, 0.45f);
                    strafeSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                }
            }
        }

        /// <summary>
        /// Applies only to wounded units at or below 55% health. The chance is 0.35 divided by
        /// aggression, floored at 0.5: aggression 0.5 gives 0.7, aggression 2 gives 0.175, and
        /// ranged units always get 0.35.
        /// </summary>
        public void OnAllyDied(Vector3 where)
        {
            if (!Cfg.MoraleReactions.Value || ou.IsArtillery) return;
            if (data == null || data.Dead || data.health > data.maxHealth * 0.55f) return;
            float chance = 0.35f / Mathf.Max(0.5f, IsRanged ? 1f : Cfg.MeleeAggression.Value);
            if (UnityEngine.Random.value >= chance) return;
            hesitateTimer = UnityEngine.Random.Range(0.4f, 0.9f);
            if (OverhaulUnit.Dbg) ou.Thought("An ally died next to me while I'm hurt: hesitating, backing away from the spot");
            Vector3 away = OverhaulUnit.Flat(ou.Position - where);
            // If the death happened right on top of the unit, it backs away along its own facing
            // instead.
            avoidDir = away.sqrMagnitude > 0.01f ? away.normalized : -OverhaulUnit.Flat(data.characterForwardObject.forward).normalized;
        }

        /// <summary>
        /// The direction is always written out, but it is valid only while the boolean is true.
        /// </summary>
        public bool TryLookOverride(out Vector3 dir)
        {
            dir = lookOverride;
            return hasLookOverride && Time.time < lookOverrideUntil;
        }

        /// <summary>
        /// Runs once per frame. Each stage below may replace move, pace or wantSprint, so the order
        /// of the stages decides priority.
        /// </summary>
        public void Steer(UnitAPI api, GeneralInput input, float speed)
        {
            hasLookOverride = false;
            dbgFlags = 0;
            if (unit == null || data.characterForwardObject == null) return;
            // Riders, airborne units and units held still must not keep a sprint they started, so
            // shift is released before leaving.
            if (unit.IsRider || !data.isGrounded || Ref.DontMoveFor(data) > 0f) { ClearSprint(input); return; }

            bool hasTarget = data.targetData != null && !data.targetData.Dead && data.targetMainRig != null;
            bool ranged = api.IsRangedUnit;
            bool artillery = ou.IsArtillery;

            Vector3 aim; float aimDur;
            bool aimOn = ou.AimOverride(out aim, out aimDur);

            // A ranged unit with a target continues even at zero speed, so it can strafe in place.
            if (speed == 0f && !(ranged && hasTarget)) { ClearSprint(input); return; }

            float dt = Time.deltaTime;
            float S = ou.Scale;
            Transform cf = data.characterForwardObject;
            Vector3 fwd = OverhaulUnit.Flat(cf.forward).normalized;
            Vector3 pos = ou.Position;

            // Direction priority: a recent GameDirection, then the flat line to the target rig,
            // then the unit's own facing.
            Vector3 toEnemy = Time.time - gameDirTime < 0.5f ? gameDir : Vector3.zero;
            if (toEnemy == Vector3.zero && hasTarget) toEnemy = OverhaulUnit.Flat(data.targetMainRig.position - pos).normalized;
            if (toEnemy == Vector3.zero) toEnemy = fwd;
            // Cross(up, toEnemy) is the horizontal vector to the right of the enemy direction;
            // strafeSign flips it to the left.
            Vector3 strafeDir = Vector3.Cross(Vector3.up, toEnemy);

            float dist = hasTarget ? data.distanceToTarget : float.MaxValue;
            float atkDist = Mathf.Max(0.5f, unit.m_AttackDistance);
            float hp = data.maxHealth > 0f ? data.health / data.maxHealth : 1f;
            // The wounded state starts below 28% health and reduces pace, prevents sprinting and
            // blocks charges and pressing.
            bool wounded = Cfg.WoundedBehaviour.Value && hp < 0.28f;
            // Engaged means within 1.6 times attack distance, for example 3.2 m when atkDist is 2.
            bool engaged = hasTarget && dist <= atkDist * 1.6f;
            // Coordination radius: with S = 1 and atkDist 2, it is max(6, 5) = 6.
            float coordRange = Mathf.Max(6f * S, atkDist * 2.5f);

            // A negative speed means retreat, so the base move points away from the enemy.
            Vector3 move = speed < 0f ? -toEnemy : toEnemy;
            float pace = Mathf.Abs(speed) > 0f ? 1f : 0f;
            bool wantSprint = false;
            bool faceMove = false;
            bool planned = false;

            // A squad directive takes precedence; the unit's own plan is asked only when no squad
            // directive is active.
            Directive dir2 = SquadCommander.DirectiveFor(ou, toEnemy, dist, coordRange);
            if (!dir2.active)
            {
                dir2 = ou.MindDirective(toEnemy, dist, atkDist, ranged, canSprint && !wounded);
                if (dir2.active) dbgFlags |= DbgOwnPlan;
            }
            if (dir2.active)
            {
                move = dir2.move;
                pace = dir2.pace;
                wantSprint = dir2.sprint && canSprint && !wounded;
                faceMove = dir2.faceMove;
                planned = true;
            }
            else if (!ranged)
            {
                float agg = Mathf.Clamp(Cfg.MeleeAggression.Value, 0.2f, 3f);
                // Charge window: with ChargeDistance 10, S = 1 and aggression 1, Lerp gives 1.2,
                // so sprinting happens between 0.9 × atkDist and 12 m.
                if (Cfg.Charges.Value && canSprint && hasTarget && !wounded && data.CanSeeTarget
                    && dist < Cfg.ChargeDistance.Value * S * Mathf.Lerp(0.8f, 1.6f, Mathf.Clamp01(agg - 0.5f))
                    && dist > atkDist * 0.9f)
                {
                    wantSprint = true;
                    dbgFlags |= DbgCharging;
                }
                if (engaged && Cfg.Footwork.Value > 0f)
                {
                    dbgFlags |= DbgFootwork;
                    // Side-to-side sway. Wounded units sway 1.4 times more, and higher aggression
                    // reduces the sway.
                    float sw = Mathf.Sin(Time.time * 1.7f + phase) * Cfg.Footwork.Value * (wounded ? 1.4f : 1f) / Mathf.Max(0.6f, agg);
                    move += strafeDir * sw;
                }
                if (engaged && hasTarget && agg > 0.8f && !wounded)
                {
                    // Press example: with atkDist 2 and dist 2.5, press = (2.5 − 1.1) / 2 = 0.7.
                    // At aggression 1 this adds toEnemy × 0.126 and raises pace to at least 0.74.
                    float press = Mathf.Clamp01((dist - atkDist * 0.55f) / Mathf.Max(0.3f, atkDist));
                    move += toEnemy * press * 0.45f * (agg - 0.6f);
                    pace = Mathf.Max(pace, 0.6f + 0.2f * press);
                }
                if (recoilTimer > 0f)
                {
                    dbgFlags |= DbgRecoil;
                    recoilTimer -= dt;
                    // Recoil replaces everything above with a diagonal step back toward the strafe
                    // side.
                    move = (-toEnemy) * 0.85f + strafeDir * strafeSign * 0.45f;
                    wantSprint = false;
                }
                // When a duel takes over, any recoil is cancelled. Outside engagement range the
                // duel also counts as planned, which turns off formation, hunting and routing
                // below.
                if (hasTarget && ou.DuelSteer(toEnemy, dist, atkDist, engaged, ref move, ref pace, ref wantSprint))
                {
                    dbgFlags |= DbgDuel;
                    recoilTimer = 0f;
                    if (!engaged) planned = true;
                }
            }
            else if (hasTarget && Cfg.RangedStrafe.Value && canWalk && !artillery)
            {
                if (speed <= 0f) dbgFlags |= DbgStrafe;
                // Every 1.4–3.2 s a new interval starts, and 60% of the time the strafe side
                // flips.
                strafeTimer -= dt;
                if (strafeTimer <= 0f)
                {
                    strafeTimer = UnityEngine.Random.Range(1.4f, 3.2f);
                    if (UnityEngine.Random.value < 0.6f) strafeSign = -strafeSign;
                }
                if (speed == 0f)
                {
                    // A unit that cannot see its target strafes twice as wide and fast, for
                    // example 0.9 instead of 0.45.
                    float w = data.CanSeeTarget ? 0.45f : 0.9f;
                    move = strafeDir * strafeSign * w;
                    pace = w;
                }
                else if (speed < 0f)
                {
                    move = -toEnemy + strafeDir * strafeSign * 0.5f;
                }
            }

            if (hesitateTimer > 0f)
            {
                dbgFlags |= DbgHesitate;
                hesitateTimer -= dt;
                // Hesitation is 80% the escape direction from OnAllyDied and 20% the current
                // intent.
                move = avoidDir * 0.8f + move * 0.2f;
                wantSprint = false;
            }

            bool inFormation = false;
            // Formation applies only when nothing higher-priority is steering and the formation
            // lease has not expired.
            if (Cfg.Formations.Value && !planned && !engaged && hesitateTimer <= 0f && recoilTimer <= 0f && ou.FormationUntil > Time.time && pace > 0f)
            {
                Vector3 toSlot = OverhaulUnit.Flat(ou.FormationSlot - pos);
                float d = toSlot.magnitude;
                Vector3 fw = ou.FormationFacing;
                float ahead = Vector3.Dot(pos - ou.FormationSlot, fw);
                Vector3 mv = fw * 0.8f;
                // The pull toward the slot starts beyond 0.35 S. At d = 1 and S = 1 it adds 0.5 ×
                // 1.3 = 0.65 toward the slot on top of 0.8 along the facing.
                if (d > 0.35f * S) mv += (toSlot / d) * Mathf.Clamp01(d / (2f * S)) * 1.3f;
                move = mv;
                // Units ahead of the slot slow to 0.3, units more than 2.5 S behind go at full
                // pace, and units 4 S behind may sprint.
                pace = ahead > 0.8f * S ? 0.3f : (ahead < -2.5f * S ? 1.0f : 0.75f);
                wantSprint = ahead < -4f * S && canSprint;
                inFormation = true;
            }

            if (ou.ScatterUntil > Time.time && pace > 0f && !engaged && !artillery)
            {
                Vector3 away = OverhaulManager.Separation(ou, 3.5f * S);
                Vector3 esc;
                bool way = ou.ScatterWay(out esc);
                if (way)
                {
                    // With an escape route the unit runs for it; without one it pushes away from
                    // nearby allies and sidesteps.
                    move = esc * 1.5f + move * 0.25f + away * 0.8f;
                    pace = Mathf.Max(pace, 0.95f);
                    wantSprint = canSprint && !wounded;
                    faceMove = true;
                }
                else
                {
                    move += away * 1.6f + strafeDir * strafeSign * 0.35f;
                }
            }

            if (Cfg.Separation.Value > 0f && pace > 0f)
            {
                Vector3 close = OverhaulManager.Separation(ou, 1.3f * S);
                // Spacing is weaker while planned, in formation or following a path, so it does
                // not fight those.
                move += close * Cfg.Separation.Value * (planned ? 0.45f : inFormation ? 0.5f : 0.9f) * (ou.HasPath ? 0.35f : 1f);
                if (!ranged && hasTarget && !engaged && !planned)
                {
                    Vector3 toTgt = OverhaulUnit.Flat(data.targetMainRig.position - pos);
                    // When an ally stands in the line toward the target, the unit steps sideways
                    // around it.
                    if (OverhaulManager.AllyBlocking(ou, toTgt, 2.6f * S))
                    {
                        dbgFlags |= DbgTraffic;
                        move += strafeDir * strafeSign * 0.8f;
                    }
                }
            }

            if (Cfg5.On && pace > 0f)
            {
                if (Time.time >= nextSpaceCheck)
                {
                    // Neighbour queries are refreshed every 0.15–0.25 s; between refreshes the
                    // cached vectors are reused.
                    nextSpaceCheck = Time.time + UnityEngine.Random.Range(0.15f, 0.25f);
                    spaceVec = !engaged && !inFormation && Cfg5.PersonalSpace.Value > 0.1f
                        ? OverhaulManager.Separation(ou, Cfg5.PersonalSpace.Value * S) : Vector3.zero;
                    trailing = !engaged && !planned && !inFormation && Cfg5.NoTrailing.Value
                        && OverhaulManager.AllyBlocking(ou, OverhaulUnit.Flat(move), 4.5f * S);
                    // Burning allies repel the unit only when a burn was seen within the last 0.6
                    // s and this unit is not itself burning.
                    burnVec = Cfg5.AvoidBurning.Value && !ou.V5Burning && Time.time - OverhaulUnit.LastBurnSeen < 0.6f
                        ? OverhaulManager.BurningRepel(ou, 4.5f * S) : Vector3.zero;
                }
                if (!engaged && !inFormation) move += spaceVec * 0.6f * (planned ? 0.4f : 1f) * (ou.HasPath ? 0.5f : 1f);
                if (trailing && !engaged && !planned && !inFormation)
                {
                    dbgFlags |= DbgTraffic;
                    move += strafeDir * strafeSign * 0.55f;
                }
                move += burnVec * 2.2f;
            }

            bool huntChase = false;
            Vector3 huntAt = Vector3.zero;
            float huntSpeed;
            bool huntPause;
            Vector3 huntFace;
            // Hunting applies only when free of plans, engagement, formation, hesitation and
            // recoil.
            if (!planned && !engaged && !inFormation && hesitateTimer <= 0f && recoilTimer <= 0f
                && ou.HuntSteer(out huntAt, out huntSpeed, out huntPause, out huntFace))
            {
                dbgFlags |= DbgHunt;
                // A hunt pause stops the unit where it is and returns early. An aim target takes
                // priority over the hunt's facing.
                if (huntPause)
                {
                    input.inputDirection = Vector3.zero;
                    ClearSprint(input);
                    if (aimOn)
                    {
                        dbgFlags |= DbgAim;
                        hasLookOverride = true; lookOverride = aim; lookOverrideUntil = Time.time + 0.25f;
                        return;
                    }
                    if (huntFace.sqrMagnitude > 0.01f)
                    {
                        hasLookOverride = true; lookOverride = huntFace.normalized; lookOverrideUntil = Time.time + 0.25f;
                    }
                    return;
                }
                huntChase = true;
                pace = huntSpeed;
                wantSprint = false;
                Vector3 want = OverhaulUnit.Flat(huntAt - pos);
                if (want.sqrMagnitude > 0.01f) move = want.normalized;
            }

            bool ownRoute = false;
            Vector3 routeAt = Vector3.zero;
            if (!huntChase && hasTarget && !planned && !engaged && !inFormation && hesitateTimer <= 0f && recoilTimer <= 0f
                && pace > 0.05f && !ranged && ou.SpreadSteer(out routeAt))
            {
                ownRoute = true;
                dbgFlags |= DbgEnvelope;
                Vector3 want = OverhaulUnit.Flat(routeAt - pos);
                if (want.sqrMagnitude > 0.01f) move = want.normalized;
                faceMove = true;
            }
            else if (!huntChase && hasTarget && !planned && !engaged && !inFormation && hesitateTimer <= 0f && recoilTimer <= 0f
                && pace > 0.05f && !artillery)
            {
                if ((!ranged || speed > 0f) && ou.ApproachSteer(dist, atkDist, ranged, out routeAt))
                {
                    ownRoute = true;
                    dbgFlags |= DbgEnvelope;
                    Vector3 want = OverhaulUnit.Flat(routeAt - pos);
                    if (want.sqrMagnitude > 0.01f) move = want.normalized;
                    // Hurrying melee units sprint on approach while more than 8 S from the target.
                    if (!ranged && canSprint && !wounded && dist > 8f * S && ou.ApproachHurry) wantSprint = true;
                    faceMove = true;
                }
            }

            if (hasTarget && !planned && !huntChase && !ownRoute && !inFormation && hesitateTimer <= 0f && recoilTimer <= 0f
                && pace > 0.05f && !ranged
                && ou.MindSurround(dist, atkDist, out Vector3 surroundAt))
            {
                Vector3 want = OverhaulUnit.Flat(surroundAt - pos);
                if (want.sqrMagnitude > 0.04f)
                {
                    dbgFlags |= DbgSurround;
                    Vector3 cur = OverhaulUnit.Flat(move);
                    // Blends 70% toward the surround point, so the unit curves round the side
                    // rather than turning sharply.
                    move = Vector3.Lerp(cur.sqrMagnitude > 0.0001f ? cur.normalized : toEnemy,
                        want.normalized, 0.7f);
                }
            }

            move.y = 0f;
            // A zero move becomes a tiny enemy direction, so Normalize yields toEnemy instead of
            // zero.
            if (move.sqrMagnitude < 0.0001f) move = toEnemy * 0.01f;
            move.Normalize();

            if (Cfg.SmartNav.Value && pace > 0.05f && !engaged && hesitateTimer <= 0f && recoilTimer <= 0f)
            {
                // Navigation target priority: hunt point, route point, target rig, or else 12 S
                // straight ahead for a planned or targetless unit.
                Vector3 dest = huntChase ? huntAt : ownRoute ? routeAt
                    : (hasTarget && !planned ? data.targetMainRig.position : pos + move * 12f * S);
                Vector3 desired = ou.NavDir(dest, move);
                // The navigation result replaces move only when a path exists; otherwise move is
                // unchanged.
                if (ou.HasPath)
                {
                    dbgFlags |= DbgNavPath;
                    move = desired;
                    faceMove = true;
                }
            }

            if (!engaged && !huntChase && pace > 0.05f && hesitateTimer <= 0f && recoilTimer <= 0f
                && ou.ScatterUntil <= Time.time)
            {
                if (!ranged || speed > 0f)
                {
                    // Weight for OwnWay's adjustment: none while planned, reduced on routes or in
                    // formation, and cut to 30% while following a path.
                    float g = (planned ? 0f : ownRoute ? 0.35f : inFormation ? 0.4f : 1f) * (ou.HasPath ? 0.3f : 1f);
                    Vector3 pressAt = hasTarget ? data.targetMainRig.position - pos : move;
                    move = ou.OwnWay(move, pressAt, hasTarget, dist, coordRange, g, ref pace, wantSprint);
                    move.y = 0f;
                    if (move.sqrMagnitude > 0.0001f) move.Normalize();
                }
            }

            if (Cfg.Eyes.Value)
            {
                // With Eyes on, stuck checks run first and ou.See adjusts the final direction.
                // Without Eyes, sphere-cast avoidance runs before the stuck check.
                Unstick(speed, engaged || pace < 0.3f, move, S, dt);
                if (avoidTimer > 0f)
                {
                    dbgFlags |= DbgAvoid;
                    avoidTimer -= dt;
                    move = avoidDir;
                }
                if (pace > 0f && !engaged) move = ou.See(move, pace, ou.HasPath);
            }
            else
            {
                if (Cfg.ObstacleAvoidance.Value && pace > 0f) move = Avoid(move, pos, S, dt);
                else if (avoidTimer > 0f) avoidTimer -= dt;
                Unstick(speed, engaged || pace < 0.3f, move, S, dt);
                if (avoidTimer > 0f) move = avoidDir;
            }

            // Face the move when a route asks for it, or when a melee unit is heading more than
            // 20° off the enemy line and is still more than atkDist + 2 S away.
            if (!engaged && pace > 0.05f && (faceMove || (!ranged && Vector3.Angle(move, toEnemy) > 20f && dist > atkDist + 2f * S)))
            {
                hasLookOverride = true;
                lookOverride = move;
                lookOverrideUntil = Time.time + 0.25f;
            }

            if (aimOn)
            {
                dbgFlags |= DbgAim;
                hasLookOverride = true;
                lookOverride = aim;
                lookOverrideUntil = Time.time + 0.25f;
                // Aiming overrides the facing chosen above and slows the unit by AimMoveScale.
                pace *= ou.AimMoveScale();
                wantSprint = false;
            }

            if (wounded)
            {
                dbgFlags |= DbgWounded;
                // Applied after aiming, so the two slowdowns multiply.
                pace *= 0.78f;
            }

            if (pace > 0.05f && Cfg.AvoidHazards.Value && ou.EdgeAhead(move))
            {
                dbgFlags |= DbgHazard;
                Vector3 safe = Vector3.zero;
                // Tries turns of 45° and then 90°, mirrored by strafeSign. If every turn leads
                // over an edge, pace drops to zero.
                float[] alts = { 45f, -45f, 90f, -90f };
                for (int i = 0; i < alts.Length; i++)
                {
                    Vector3 c = Quaternion.Euler(0f, alts[i] * strafeSign, 0f) * move;
                    if (!ou.EdgeAhead(c)) { safe = c; break; }
                }
                if (safe.sqrMagnitude > 0.01f)
                {
                    move = safe.normalized;
                    pace = Mathf.Min(pace, 0.6f);
                    wantSprint = false;
                }
                else
                {
                    pace = 0f;
                    wantSprint = false;
                }
            }
            else if (pace > 0.55f && Cfg.AvoidHazards.Value && ou.EdgeFarAhead(move))
            {
                dbgFlags |= DbgHazard;
                pace = 0.5f;
                wantSprint = false;
            }

            Vector3 local = cf.InverseTransformDirection(move);
            local.y = 0f;
            // A direction with no horizontal component leaves the input as it was.
            if (local.sqrMagnitude < 0.0001f) return;

            local = local.normalized * Mathf.Clamp01(pace);
            // Moving backward or purely sideways (z ≤ 0) needs the walk mode, and moving forward
            // needs run or sprint. If a needed mode is missing, no direction is written.
            bool walkOk = !(local.z <= 0f && local.sqrMagnitude > 0f && !canWalk);
            bool runOk = !(local.z > 0f && !canRun && !canSprint);
            if (walkOk && runOk)
            {
                input.inputDirection = local;

                // Sprint is pressed only when the move is mostly forward, with local z above 0.3.
                if (wantSprint && local.z > 0.3f)
                {
                    input.shift = true;
                    wasSprinting = true;
                }
                else
                {
                    ClearSprint(input);
                }
                return;
            }

            // When the move cannot be performed while aiming, the unit stands still instead of
            // keeping an old input.
            if (aimOn) { input.inputDirection = Vector3.zero; ClearSprint(input); }
        }

        /// <summary>
        /// Releases shift only if this brain pressed it.
        /// </summary>
        void ClearSprint(GeneralInput input)
        {
            if (wasSprinting) { input.shift = false; wasSprinting = false; }
        }

        /// <summary>
        /// One hit buffer shared by every brain; a cast with more than 12 hits is cut short.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[12];
        /// <summary>
        /// Probe angles in increasing order, mirrored by strafeSign in Avoid.
        /// </summary>
        static readonly float[] angles = { 35f, -35f, 70f, -70f, 110f, -110f };

        /// <summary>
        /// Casts at most every 0.12–0.2 s, and no more once 160 casts have been made this frame.
        /// The first clear rotated probe is held for 0.5 s; if every probe is blocked, the unit
        /// reverses for 0.6 s and switches side.
        /// </summary>
        Vector3 Avoid(Vector3 desired, Vector3 origin, float s, float dt)
        {
            if (avoidTimer > 0f) { avoidTimer -= dt; return desired; }
            if (Time.time < nextCast || TacticalAI.CastsThisFrame > 160) return desired;
            nextCast = Time.time + UnityEngine.Random.Range(0.12f, 0.2f);
            float range = 1.8f * s;
            if (!Blocked(origin, desired, s, range)) return desired;
            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 c = Quaternion.Euler(0f, angles[i] * strafeSign, 0f) * desired;
                if (!Blocked(origin, c, s, range))
                {
                    avoidDir = c;
                    avoidTimer = 0.5f;
                    return c;
                }
            }
            avoidDir = -desired;
            avoidTimer = 0.6f;
            strafeSign = -strafeSign;
            return avoidDir;
        }

        /// <summary>
        /// Checks at the given origin and again just below the hip, so low obstacles are also
        /// caught.
        /// </summary>
        bool Blocked(Vector3 origin, Vector3 dir, float s, float range)
        {
            if (Cast(origin, dir, 0.3f * s, range)) return true;
            if (ou.hip != null && Cast(ou.hip.position - Vector3.up * 0.25f * s, dir, 0.25f * s, range)) return true;
            return false;
        }

        /// <summary>
        /// Ignores colliders with rigidbodies, hits at zero distance (casts that start overlapping)
        /// and surfaces with normal.y above 0.6, which are gentle enough slopes.
        /// </summary>
        static bool Cast(Vector3 origin, Vector3 dir, float radius, float range)
        {
            TacticalAI.CastsThisFrame++;
            int n = Physics.SphereCastNonAlloc(origin, radius, dir, hits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null) continue;
                if (h.collider.attachedRigidbody != null) continue;
                if (h.distance <= 0f) continue;
                if (h.normal.y > 0.6f) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checked once a second. Two slow seconds in a row, each under 0.3 S of movement, trigger
        /// recovery. Targeting zero speed, engaging or losing ragdoll control resets the count.
        /// </summary>
        void Unstick(float speed, bool engaged, Vector3 fwd, float s, float dt)
        {
            stuckCheck -= dt;
            if (stuckCheck > 0f) return;
            stuckCheck = 1f;
            Vector3 pos = ou.Position;
            float moved = OverhaulUnit.Flat(pos - stuckAnchor).magnitude;
            stuckAnchor = pos;
            if (speed == 0f || engaged || data.ragdollControl < 0.8f)
            {
                stuckStrikes = 0;
                return;
            }
            bool blocked = moved < 0.3f * s;
            if (blocked) stuckStrikes++;
            else stuckStrikes = 0;
            if (stuckStrikes < 2) return;
            stuckStrikes = 0;
            int rep = 1;
            if (Cfg5.On && Cfg5.SmarterUnstick.Value)
            {
                // A repeat is a stuck event within 10 s of the last one and within 2.5 S of the
                // same spot. rep is 1 for a first event, so each repeat escalates the response.
                if (Time.time - lastStuckAt < 10f && OverhaulUnit.Flat(pos - lastStuckPos).magnitude < 2.5f * s) stuckRepeats++;
                else stuckRepeats = 0;
                lastStuckAt = Time.time;
                lastStuckPos = pos;
                rep = stuckRepeats + 1;
            }
            ou.ForceReplan();
            // After the fourth stuck event in a row, the unit abandons its approach and goal and
            // backs straight off for 1.2–1.8 s.
            if (rep >= 4)
            {
                if (OverhaulUnit.Dbg) ou.Thought("Stuck here " + rep + " times: giving up on this way in, backing off and taking another route or enemy");
                stuckRepeats = 0;
                ou.ResetApproach();
                ou.UnstickGoElsewhere();
                avoidDir = -fwd;
                avoidTimer = UnityEngine.Random.Range(1.2f, 1.8f);
                return;
            }
            // After the third, it resets the approach and turns away by 120–160°.
            if (rep == 3)
            {
                if (OverhaulUnit.Dbg) ou.Thought("Stuck here again: backing off, then trying a new way in");
                ou.ResetApproach();
                strafeSign = -strafeSign;
                avoidDir = (Quaternion.Euler(0f, UnityEngine.Random.Range(120f, 160f) * strafeSign, 0f) * fwd).normalized;
                avoidTimer = UnityEngine.Random.Range(1.4f, 2f);
                return;
            }
            if (OverhaulUnit.Dbg) ou.Thought("Stuck for 2s (moved " + moved.ToString("0.00") + "m): re-planning the route and side-stepping" + (rep == 2 ? " the other way" : ""));
            strafeSign = -strafeSign;
            avoidDir = Quaternion.Euler(0f, UnityEngine.Random.Range(90f, 140f) * strafeSign, 0f) * fwd;
            // At rep 1 or 2 it side-steps 90–140°, and at rep 2 the side-step lasts 1.4 times
            // longer.
            avoidTimer = UnityEngine.Random.Range(0.9f, 1.4f) * (rep == 2 ? 1.4f : 1f);
        }
    }
}

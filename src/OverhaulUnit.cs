/*
 * Gives each battle unit its own targeting mind: it scores nearby enemies, takes over the game's
 * choice of foe and walking pace while it holds its own pick, and issues short dodge, disengage
 * and reposition moves. MindTick runs per tick: it samples top speed, drops an override that is no
 * longer valid, runs Evaluate on a jittered timer behind a shared budget, refreshes distance and
 * sight facts, calls DecideMoves, then writes the pace through its ref argument. Callers read the
 * outcome through MindOverride, MindLook, MindDirective and MindSurround, and MindAttackedBy
 * schedules an early rethink. All of these share the im-prefixed fields, which MindInit rolls once
 * before first use. The rest of the file exposes physical-state and persona properties, several of
 * them looked up lazily and cached.
 */
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit
    {
        /// <summary>
        /// The speed argument is a pace multiplier: it is read only by the spacing branch (speed
        /// &gt; 0), overwritten with 1, 0 or -1 by the other branches, and left as passed in when
        /// no branch applies.
        /// </summary>
        internal void MindTick(ref float speed)
        {
            // When the mind cannot run, any override is released with no reason (so no thought is
            // logged), the game's own target takes over, and speed is left untouched.
            if (!MindUsable) { if (imOverride) MindDrop(null); return; }
            // Traits are rolled lazily on the first usable tick, so the persona and config are
            // read only once the unit is alive and set up.
            if (!imInit) MindInit();
            float now = UnityEngine.Time.time;
            // Top speed is sampled only while grounded and in control.
            if (data.mainRig != null && data.isGrounded && data.ragdollControl > 0.8f
                && staggerTimer <= 0f)
            {
                Vector3 vel = data.mainRig.velocity; vel.y = 0f;
                // A slowly decaying peak: the stored value shrinks by 2% per second unless a
                // faster sample replaces it, and samples are capped at 22. Example: peak 10 with
                // deltaTime 0.02 decays to 9.996, while a horizontal speed of 12 lifts it to 12.
                imTopSpeed = UnityEngine.Mathf.Max(imTopSpeed * (1f - 0.02f * UnityEngine.Time.deltaTime),
                    UnityEngine.Mathf.Min(vel.magnitude, 22f));
            }
            // When another system owns the body, the override is given up and no evaluation runs
            // this tick.
            bool mindEval = MindCanRetarget;
            if (!mindEval && imOverride) MindDrop("busy");
            // The override is dropped when its target is dead, lost its body parts, or is now on
            // this unit's own team.
            if (imOverride && (imTarget == null || !imTarget.IsAlive
                || imTarget.data == null || imTarget.unit == null
                || imTarget.unit.Team == unit.Team || imTarget.data.mainRig == null))
            {
                MindDrop("my enemy is down");
                // Forces the next evaluation to be due at once, so a replacement is sought this
                // tick if retargeting and the budget allow it.
                imNextEval = now;
            }
            // Two triggers: the regular timer, or a pending early rethink (imRethinkAt > 0, set by
            // MindAttackedBy or MaybeDisengage). Budget is only asked when one is due; if it
            // refuses, both stay due and are retried on the next tick.
            if (mindEval && (now >= imNextEval
                || (imRethinkAt > 0f && now >= imRethinkAt)) && Minds.Budget())
            {
                // Clears the pending rethink so a later hit can schedule a new one.
                imRethinkAt = -1f;
                // Jittered interval divided by the rethink setting, so higher settings think more
                // often. Example: imEvery 1.6 with Rethink 1 gives the next evaluation 1.28 to 2.0
                // s later.
                imNextEval = now + imEvery * UnityEngine.Random.Range(0.8f, 1.25f)
                    / Cfg59.Rethink;
                Evaluate(now);
            }
            // Distance, range and sight are refreshed every tick while overriding, even when no
            // evaluation ran.
            if (imOverride) UpdateTargetFacts(now);
            DecideMoves(now, brain.IsRanged);
            // A dodge or a disengage runs at full pace.
            if (imDodgeUntil > now || imDisengageUntil > now) { speed = 1f; return; }
            // The pace logic below runs only when no dodge or disengage returned early.
            bool ranged = brain.IsRanged;
            if (imOverride)
            {
                float r = Reach;
                if (!ranged)
                {
                    // The melee stand-off is the larger of the unit's preferred distance (ignored
                    // at 0.1 or below) and 75% of reach. Example: reach 2 and no preference give
                    // 1.5, so the unit walks at full pace beyond 1.5 and stops inside it.
                    float stand = UnityEngine.Mathf.Max(
                        unit.m_PreferedDistance > 0.1f ? unit.m_PreferedDistance : 0f,
                        r * 0.75f);
                    speed = imDist > stand ? 1f : 0f;
                }
                else if (!IsArtillery)
                {
                    // Ranged units close in until they see their mark within the
                    // preferred distance, back off when a cautious one is crowded,
                    // and otherwise hold.
                    float halt = r * imPref;
                    // Example: reach 20 and imPref 0.8 give a halt of 16; a visible mark at 5
                    // (under 6) makes a unit with caution 0.6 back up, while one with caution 0.5
                    // holds.
                    if (!imSee || imDist > halt) speed = 1f;
                    else if (imDist < r * 0.3f && imCaution > 0.55f) speed = -1f;
                    else speed = 0f;
                }
            }
            else if (ranged && !IsArtillery && Cfg59.RangedSpacing && speed > 0f
                && HasTarget && data.CanSeeTarget
                && data.distanceToTarget <= Reach * imPref)
            {
                // Without an override, a ranged unit whose own game target is visible inside reach
                // times imPref stops advancing; this only ever lowers a positive pace.
                speed = 0f;
            }
        }

        /// <summary>
        /// Refreshes the cached distance, range and sight facts about imTarget; the caller must
        /// ensure imTarget is not null.
        /// </summary>
        private void UpdateTargetFacts(float time)
        {
            OverhaulUnit tgt = imTarget;
            Vector3 n = tgt.Position - Position;
            // Surface distance rather than torso to torso.
            imDist = UnityEngine.Mathf.Max(0f, Flat(n).magnitude - 0.35f * tgt.Scale);
            imInRange = imDist <= Reach;
            // Sight checks are rechecked only on a new target or every 0.25 to 0.45 s, so imSee
            // can lag behind by that much.
            if (imSeeOf != tgt || time >= imNextSee)
            {
                imSeeOf = tgt;
                imNextSee = time + UnityEngine.Random.Range(0.25f, 0.45f);
                imSee = Minds.LineOfSight(this, tgt);
            }
        }

        // --- the decision (serial, every candidate via the manager) ---
        private void Evaluate(float time)
        {
            // imEcs is the game's current pick, recorded by MindOverride; without a valid enemy
            // there, the mind gives up any override and makes no pick of its own.
            OverhaulUnit natural = For(imEcs);
            if (natural == null || natural.unit == null || natural.unit.Team == unit.Team
                || !natural.IsAlive)
            {
                MindDrop(null);
                return;
            }
            // Attacker counts are refreshed first so the per-candidate RangedOn and MeleeOn values
            // below are current.
            Minds.RefreshCounts();
            float sc = Scale, r = Reach;
            bool ranged = brain.IsRanged, artillery = IsArtillery;
            // Fast means a top speed above 8.5 times the square root of scale (scale floored at
            // 0.5), once 3 s of battle have passed. Example: scale 1 needs 8.5, scale 4 needs 17.
            bool fast = imTopSpeed > 8.5f * UnityEngine.Mathf.Sqrt(
                UnityEngine.Mathf.Max(0.5f, sc)) && OverhaulManager.BattleTime > 3f;
            // Big covers large units and, after 6 s, any unit whose peak speed stayed under 3.
            bool big = sc > 1.35f || (imTopSpeed < 3f && OverhaulManager.BattleTime > 6f);
            Vector3 me = Position;
            float dNat = Flat(natural.Position - me).magnitude;
            // Ranged units scan at least 1.15 times reach and far enough to include the game's
            // pick. Melee scans 1.7 times the pick's distance plus 6 times scale, clamped between
            // 10 and 40 times scale. Example: scale 1 with the pick 8 away scans 19.6.
            float scanR = ranged
                ? UnityEngine.Mathf.Max(r * 1.15f, dNat + 4f * sc)
                : UnityEngine.Mathf.Clamp(dNat * 1.7f + 6f * sc, 10f * sc, 40f * sc);
            // Big melee units look less far. Example: the 19.6 above shrinks to 8 * 1.3 + 5 =
            // 15.4.
            if (big && !ranged) scanR = UnityEngine.Mathf.Min(scanR, dNat * 1.3f + 5f * sc);
            // The candidate list and imCosts share indices: imCosts[i] is the cost of imCands[i].
            imScan.Clear(); OverhaulManager.Query(me, scanR, imScan);
            imCands.Clear();
            int my = TeamId;
            // Any enemy in the live scan may be the unit's next fight.
            for (int i = 0; i < imScan.Count; i++)
            {
                OverhaulUnit h = imScan[i];
                // Teammates, the dead, units lacking body data and units in water are skipped.
                if (h == null || h == this || h.unit == null
                    || (int)h.unit.Team == my || !h.IsAlive || h.data == null
                    || h.data.mainRig == null || h.InWaterAny) continue;
                imCands.Add(h);
            }
            // The game's pick and a living current target are added even if the scan missed them
            // or they are in water, so both are scored on every evaluation.
            if (!imCands.Contains(natural)) imCands.Add(natural);
            if (imTarget != null && imTarget.IsAlive && !imCands.Contains(imTarget))
                imCands.Add(imTarget);
            // Only the nearest 14 are compared, plus the game's pick and the
            // current target.
            if (imCands.Count > 14)
            {
                // Sorted by squared flat-and-height distance, the nearest 14 are kept, then the
                // game's pick and current target are added back, so the list can hold up to 16.
                imCands.Sort((a, b) => (a.Position - me).sqrMagnitude
                    .CompareTo((b.Position - me).sqrMagnitude));
                OverhaulUnit keepNat = natural, keepWasHer = imTarget;
                imCands.RemoveRange(14, imCands.Count - 14);
                if (!imCands.Contains(keepNat)) imCands.Add(keepNat);
                if (keepWasHer != null && keepWasHer.IsAlive && !imCands.Contains(keepWasHer))
                    imCands.Add(keepWasHer);
            }
            Vector3 facing = FacingNow();
            // Cross(up, facing) is the unit's right-hand side in Unity's axes; a positive imSide
            // later favours foes to the right.
            Vector3 side = Vector3.Cross(Vector3.up, facing);
            float eye = Cfg59.Unpredict;
            // Allies already attacking one mark make it dearer past the tolerance.
            float p = 5f * sc * Cfg59.CrowdLimit;
            float hp = data.maxHealth > 0f ? UnityEngine.Mathf.Clamp01(data.health / data.maxHealth) : 1f;
            // This mark's attacker count may include this unit itself: the current target while
            // overriding, otherwise the game's pick. One is subtracted for it below.
            OverhaulUnit retreatMarkAware = imOverride ? imTarget : natural;
            imCosts.Clear();
            for (int i = 0; i < imCands.Count; i++)
            {
                OverhaulUnit o = imCands[i];
                Vector3 toO = Flat(o.Position - me);
                float dist = UnityEngine.Mathf.Max(0f, toO.magnitude - 0.35f * o.Scale);
                // Every foe costs its distance, weighted by how the unit moves.
                float c = dist * (big ? 1.5f : (fast ? 0.7f : 1f));
                int p59 = ranged ? Minds.RangedOn(o.data) : Minds.MeleeOn(o.data);
                if (retreatMarkAware == o && p59 > 0) p59--;
                // Melee: an unattacked foe costs caution times 1.5, up to imTol attacking allies
                // lower the cost by imCoop times 1.5 each, and each ally beyond that adds p.
                // Example: imTol 2 and 3 attackers with p 5 add 5.
                if (!ranged && !artillery)
                {
                    if (p59 == 0) c += imCaution * 1.5f;
                    else if (p59 <= imTol) c -= imCoop * 1.5f * p59;
                    else c += (p59 - imTol) * p;
                }
                else if (ranged && !artillery) c += p59 * 1.2f;
                // A foe targeting this unit is cheaper, most of all at weapons range.
                if (o.data.targetData == data)
                {
                    // Proximity factor: full within 2.5 reach plus 1.5 scale, 0.4 within 10 scale,
                    // 0.1 beyond. Example: melee reach 2 at scale 1 gives full weight within 6.5,
                    // a discount of 5.4 with imThreatW 0.6.
                    float close = dist < r * 2.5f + 1.5f * sc ? 1f
                        : dist < 10f * sc ? 0.4f : 0.1f;
                    c -= 9f * imThreatW * close * (ranged ? 0.6f : 1f);
                }
                // The last attacker reported by MindAttackedBy stays cheaper for 4 s after the
                // hit.
                if (o == imThreatBy && time - imThreatAt < 4f) c -= 6f * imThreatW;
                // Friend counts are taken only for the first 10 entries plus the game's pick,
                // bounding FriendsNear calls. After a sort those are the nearest; otherwise they
                // follow scan order. Artillery prefers packed foes (capped at 8), other units
                // prefer foes with at most one friend near.
                if (i < 10 || o == natural)
                {
                    int crowd = Minds.FriendsNear(o, 6f * sc);
                    if (artillery) c -= UnityEngine.Mathf.Min(crowd, 8) * 2f;
                    else if (crowd <= 1) c -= imFlank * 5f * (fast ? 1.5f : 1f);
                    else c += imFlank * UnityEngine.Mathf.Min(crowd, 8) * 0.5f;
                }
                if (fast)
                {
                    // Fast units favour ranged and artillery foes, more so with a flanking bent.
                    if (o.brain.IsRanged || o.IsArtillery) c -= 4f * (0.5f + imFlank);
                }
                float hpO = o.data.maxHealth > 0f
                    ? UnityEngine.Mathf.Clamp01(o.data.health / o.data.maxHealth) : 1f;
                // Missing health makes a foe cheaper by up to 4 times imFinish; a downed foe costs
                // more unless imFinish is near 1.
                c -= (1f - hpO) * 4f * imFinish;
                if (o.Downed) c += 5f * (1f - imFinish);
                if (ranged)
                {
                    // Ranged hold is weapons range.
                    if (dist > r) c += (dist - r) * 1.5f;
                    if (OverhaulManager.AllyBlocking(this, toO,
                        UnityEngine.Mathf.Min(dist, 14f * sc))) c += 3f;
                }
                if (toO.sqrMagnitude > 0.01f)
                    c -= imSide * Vector3.Dot(toO.normalized, side) * 2.5f;
                // Per-pair liking and fresh noise are both scaled by the unpredictability setting,
                // so a setting of 0 removes both.
                c += Fancy(o) * 2.5f * eye
                    + UnityEngine.Random.Range(-0.6f, 0.6f) * eye;
                // Stickiness: the mark counted as this unit's own gets 5 off while the commitment
                // window lasts and 2.5 off after it.
                if (o == retreatMarkAware) c -= time < imCommitUntil ? 5f : 2.5f;
                // Low health weights distance up.
                if (hp < 0.5f) c += dist * imCaution * 0.4f;
                imCosts.Add(c);
            }
            // Ranged units must SEE their mark; a blind pick costs more.
            if (ranged && imCands.Count > 1)
            {
                // Up to two rounds: when the cheapest pick has no line of sight it gets 8 added
                // and the next cheapest is checked. A third blind pick is not tested.
                for (int g = 0; g < 2; g++)
                {
                    int bi = Best();
                    if (bi < 0 || Minds.LineOfSight(this, imCands[bi])) break;
                    imCosts[bi] += 8f;
                }
            }
            int pick = Best();
            if (pick < 0) return;
            OverhaulUnit pickO = imCands[pick];
            // When the game's own pick wins, the override is handed back and the game keeps
            // targeting.
            if (pickO == natural)
            {
                if (imOverride) MindDrop("the game's pick is mine too");
                return;
            }
            // The commitment window restarts only on a switch; picking the same target again does
            // not extend it.
            if (pickO != imTarget)
            {
                imCommitUntil = time + imCommit;
                if (Dbg) Thought("Picked my own fight: " + Short(pickO)
                    + " instead of " + Short(natural));
            }
            imTarget = pickO; imOverride = true;
            // Facts are filled at once so the pace logic in the same tick sees the new target.
            UpdateTargetFacts(time);
        }

        /// <summary>
        /// Returns the index of the lowest cost, the first one on ties, or -1 for an empty list.
        /// Being static, it reads imCosts, which is therefore one list shared by every unit, so
        /// each Evaluate must finish before another unit's starts.
        /// </summary>
        private static int Best()
        {
            int best = -1; float bc = float.MaxValue;
            for (int k = 0; k < imCosts.Count; k++)
                if (imCosts[k] < bc) { bc = imCosts[k]; best = k; }
            return best;
        }

        // --- PatchPickTarget / PatchHandleAttack overrides ---
        internal bool MindOverride(DataHandler ecsTarget, out OverhaulUnit target,
            out float dist, out bool inRange, out bool see)
        {
            // The game's target is recorded on every call, even when false is returned, so the
            // next Evaluate compares against it.
            imEcs = ecsTarget;
            target = null; dist = 0f; inRange = false; see = false;
            // False hands the choice back to the game: no valid override, or (below) the game
            // already aims at the same unit.
            if (!imOverride || imTarget == null || !MindUsable
                || imTarget.data == null || imTarget.data.mainRig == null
                || !imTarget.IsAlive) return false;
            if (ecsTarget == imTarget.data) return false;
            OverhaulUnit u = For(ecsTarget);
            // Comparing by team catches the game's target having become a teammate.
            if (u != null && u.unit != null && unit != null && u.unit.Team == unit.Team)
            {
                // Never fight a friend: the override yields, engine untouched.
                MindDrop(null);
                return false;
            }
            target = imTarget;
            // On success, the out values are the cached facts from UpdateTargetFacts, which may be
            // up to a tick old.
            dist = imDist; inRange = imInRange; see = imSee;
            return true;
        }

        internal bool MindOverriding
        {
            get { return imOverride && imTarget != null; }
        }

        internal bool MindInRange
        {
            get { return imInRange; }
        }
        internal bool MindSees
        {
            get { return imSee; }
        }

        /// <summary>
        /// Gives the flat unit direction to the mind's own target; false when there is no override
        /// or the two stand within 0.01 of each other.
        /// </summary>
        internal bool MindLook(out Vector3 dir)
        {
            dir = Vector3.zero;
            if (!imOverride || imTarget == null || torso == null || !MindUsable) return false;
            dir = Flat(imTarget.Position - Position);
            if (dir.sqrMagnitude < 0.0001f) return false;
            dir.Normalize();
            return true;
        }

        // An enemy hitting the unit is remembered as a threat and prompts a
        // rethink after the unit's reaction time.
        internal void MindAttackedBy(Rigidbody enemyTorso)
        {
            // The attacker is resolved from its torso through the parent Unit. Hits from the
            // current target are ignored, since that foe is already being fought.
            if (!imInit || enemyTorso == null || !Minds.On) return;
            Unit eu = enemyTorso.GetComponentInParent<Unit>();
            if (eu == null || eu.data == null) return;
            OverhaulUnit attacker = For(eu.data);
            if (attacker == null || attacker == imTarget) return;
            imThreatBy = attacker; imThreatAt = UnityEngine.Time.time;
            // Only a rethink not already pending is scheduled, so repeated hits do not keep
            // pushing it later. Example: imReact 0.5 and a hit at 10 s give a rethink at 10.5 s.
            if (imRethinkAt < 0f)
                imRethinkAt = UnityEngine.Time.time + imReact;
        }

        // --- the mind's gates, traits and target bias ---

        // The mind runs only while minds are on, the body is set up and alive, and no player
        // possesses the unit.
        private bool MindUsable
        {
            get
            {
                return Minds.On && initialized && data != null && unit != null && torso != null
                    && IsAlive && !brain.IsPossessed;
            }
        }

        // A new target is picked only with own targeting on and nothing else owning the body: no
        // act, mood, stagger, wall catch or drag.
        private bool MindCanRetarget
        {
            get
            {
                return Minds.TargetsOn && Act == HeroAct.None && mood == Mood.None
                    && staggerTimer <= 0f && wPhase == WallPhase.None && DraggedBy == null;
            }
        }

        // Rolls the unit's lasting tendencies once. Unpredictability sets how far each strays from
        // the middle (0 = all alike), and the persona leans a few of them.
        private void MindInit()
        {
            // Set first so a traits roll happens only once per unit.
            imInit = true;
            // The spread is clamped to 0 to 2, while persona leanings scale with it only up to 1.
            float u = UnityEngine.Mathf.Clamp(Cfg59.Unpredict, 0f, 2f);
            float lean = UnityEngine.Mathf.Min(1f, u);
            imAggro = MindTrait(0.5f, u); imCaution = MindTrait(0.5f, u); imCoop = MindTrait(0.5f, u);
            imFlank = MindTrait(0.4f, u); imFinish = MindTrait(0.5f, u); imThreatW = MindTrait(0.6f, u);
            imEye = MindTrait(0.5f, u);
            switch (Character)
            {
                case Persona.Hothead: imAggro += 0.3f * lean; imCaution -= 0.3f * lean; break;
                case Persona.Rookie: imCaution += 0.3f * lean; imAggro -= 0.2f * lean; imEye -= 0.2f * lean; break;
                case Persona.Veteran: imEye += 0.3f * lean; imFinish += 0.2f * lean; break;
                case Persona.Caretaker: imCoop += 0.3f * lean; break;
                case Persona.Leader: imCoop += 0.2f * lean; imThreatW += 0.2f * lean; break;
                case Persona.Stoic: imCaution -= 0.1f * lean; imThreatW -= 0.2f * lean; break;
            }
            // Clamped after the persona shifts, which can push a trait past 0 or 1.
            imAggro = UnityEngine.Mathf.Clamp01(imAggro); imCaution = UnityEngine.Mathf.Clamp01(imCaution);
            imCoop = UnityEngine.Mathf.Clamp01(imCoop); imEye = UnityEngine.Mathf.Clamp01(imEye);
            imFinish = UnityEngine.Mathf.Clamp01(imFinish); imThreatW = UnityEngine.Mathf.Clamp01(imThreatW);
            // Flanker or brawler leaning to one side, -1 to 1.
            imSide = UnityEngine.Random.Range(-1f, 1f) * lean;
            // Friends it is happy to share a foe with: team players take two, loners one.
            imTol = imCoop >= 0.5f ? 2 : 1;
            // Ranged hold as a share of reach: careful shooters stay near the edge of range.
            imPref = UnityEngine.Mathf.Clamp(0.6f + 0.3f * imCaution + UnityEngine.Random.Range(-0.05f, 0.05f) * u, 0.5f, 0.95f);
            // Seconds between rethinks, how long a new pick is held, and how fast a hit is noticed.
            imEvery = UnityEngine.Mathf.Lerp(2.2f, 1.2f, imEye) * UnityEngine.Random.Range(0.9f, 1.1f);
            // Commitment runs from 2 s for calm units to 4.5 s for the most aggressive; reaction
            // from 0.8 s down to 0.25 s with a sharper eye. Example: imEye 0.5 gives about 1.7 s
            // between rethinks and a 0.525 s reaction.
            imCommit = UnityEngine.Mathf.Lerp(2f, 4.5f, imAggro);
            imReact = UnityEngine.Mathf.Lerp(0.8f, 0.25f, imEye);
            // Health share below which a unit left alone with attackers backs out.
            imRetreatHp = UnityEngine.Mathf.Lerp(0.2f, 0.45f, imCaution);
            // The first evaluation is spread over one interval so units do not all think at once.
            imNextEval = UnityEngine.Time.time + UnityEngine.Random.Range(0f, imEvery);
        }

        /// <summary>
        /// Draws a value within half the spread either side of mid, clamped to 0 to 1. Example: mid
        /// 0.5 with spread 2 can land anywhere and hits the edges often.
        /// </summary>
        private static float MindTrait(float mid, float spread)
        {
            return UnityEngine.Mathf.Clamp01(mid + UnityEngine.Random.Range(-0.5f, 0.5f) * spread);
        }

        // Hands targeting back to the game; a given reason is kept as a thought.
        private void MindDrop(string reason)
        {
            // A thought is logged only with a reason, an active override and debugging on.
            // Clearing imSeeOf forces a fresh sight check on the next target.
            if (reason != null && imOverride && Dbg) Thought("Back to the game's pick: " + reason);
            imOverride = false; imTarget = null; imInRange = false; imSeeOf = null;
        }

        // This unit's lasting liking for one foe, -1 (favoured) to 1 (avoided). The same pair
        // always gets the same value, so it does not flicker between evaluations.
        private float Fancy(OverhaulUnit o)
        {
            // unchecked lets the multiplications wrap. The low 16 bits, 0 to 65535, divided by
            // 32767.5 and shifted by 1, span -1 to 1.
            unchecked
            {
                int h = GetInstanceID() * 73856093 ^ o.GetInstanceID() * 19349663;
                h ^= h >> 13; h *= 1274126177; h ^= h >> 16;
                return (h & 0xffff) / 32767.5f - 1f;
            }
        }
        
        // --- moves: interrupts and advice, never a hold on the joints ---
        private void DecideMoves(float time, bool ranged)
        {
            // An act or mood owns the body, so every pending move is cancelled and none is
            // started.
            if (mood != Mood.None || Act != HeroAct.None)
            {
                imDodgeUntil = 0f; imDisengageUntil = 0f; imRepositionUntil = 0f;
                return;
            }
            float sc = Scale;
            // --- steerable dodge from falling bombs ---
            if (Cfg59.DodgeBombs && !IsBeast && sc <= 2.2f && time >= imNextDodge && imDodgeUntil <= time)
            {
                // Bomb checks run every 0.12 to 0.28 s, not every tick.
                imNextDodge = time + UnityEngine.Random.Range(0.12f, 0.28f);
                Vector3 impact; float tl;
                // Only a bomb landing within 1.5 times scale and under 2.6 s away counts.
                if (AerialBombing.IncomingNear(Position, 1.5f * sc, out impact, out tl)
                    && tl < 2.6f)
                {
                    // The impact point is rounded to sevenths of a unit and combined into a key,
                    // so one impact gets a single dodge roll however often it is polled.
                    int k = UnityEngine.Mathf.RoundToInt(impact.x * 7f) * 7919
                        + UnityEngine.Mathf.RoundToInt(impact.z * 7f);
                    if (k != imDodgeKey)
                    {
                        imDodgeKey = k;
                        // Example: imEye 0.5, imAggro 0.5, melee gives 0.25 + 0.275 - 0.075 =
                        // 0.45.
                        float chance = 0.25f + 0.55f * imEye
                            + (ranged ? 0.1f : 0f) - imAggro * 0.15f;
                        if (UnityEngine.Random.value < chance)
                        {
                            Vector3 away = Flat(Position - impact);
                            // Standing almost on the impact point gives a random flat direction
                            // instead.
                            if (away.sqrMagnitude < 0.04f) away = Flat(UnityEngine.Random.onUnitSphere);
                            // Up to 40 degrees of jitter either way, leaning up to 20 more toward
                            // the unit's side.
                            float jit = UnityEngine.Random.Range(-40f, 40f) + imSide * 20f;
                            away = UnityEngine.Quaternion.Euler(0f, jit, 0f) * away.normalized;
                            imDodgeDir = away.normalized;
                            // The run lasts the time to impact plus 0.4 to 1.1 s, clamped to 0.8
                            // to 3.2 s.
                            imDodgeUntil = time + UnityEngine.Mathf.Clamp(
                                tl + UnityEngine.Random.Range(0.4f, 1.1f), 0.8f, 3.2f);
                            if (Dbg) Thought("Bomb coming down on me: running for it");
                        }
                    }
                }
            }
            // --- disengage (Hothead mostly refuses) ---
            if (Cfg59.Disengage && !IsArtillery && !IsBeast && sc <= 2.2f && time >= imNextDisengage
                && imDisengageUntil <= time && imDodgeUntil <= time)
            {
                // Checked every 0.6 to 1.1 s, and never while a dodge or disengage is running.
                imNextDisengage = time + UnityEngine.Random.Range(0.6f, 1.1f);
                MaybeDisengage(time, sc);
            }
            // --- ranged spacing: hold to the side instead of walking in ---
            if (ranged && Cfg59.RangedSpacing && !IsArtillery && HasTarget && time >= imNextReposition
                && imRepositionUntil <= time)
            {
                // Uses the game's own target distance and rig, not the override, and only once
                // within 1.05 times reach.
                imNextReposition = time + UnityEngine.Random.Range(0.9f, 1.6f);
                float dist = data.distanceToTarget;
                if (dist <= Reach * 1.05f)
                    MaybeReposition(time, data.targetMainRig.position - Position, dist, sc);
            }
        }

        // Steers the unit's own Movement during dodge/disengagement/reposition;
        // the manager asks each decision point and uses what is non-zero.
        internal Directive MindDirective(Vector3 toTarget, float dist, float attackDist,
            bool ranged, bool canSprint)
        {
            // Priority is dodge, then disengage, then reposition; the default Directive is
            // inactive, so the caller keeps its own steering.
            Directive none = new Directive { };
            if (!imInit || !MindUsable) return none;
            if (mood != Mood.None || Act != HeroAct.None) return none;
            float n = UnityEngine.Time.time, scale = Scale;
            // The dodge blends in half-weight separation from neighbours within 2 times scale.
            if (imDodgeUntil > n)
                return new Directive { active = true,
                    move = imDodgeDir + OverhaulManager.Separation(this, 2f * scale) * 0.5f,
                    pace = 1f, sprint = canSprint, faceMove = true };
            // Disengaging sprints only for cautious units.
            if (imDisengageUntil > n)
                return new Directive { active = true,
                    move = imDisengageDir + OverhaulManager.Separation(this, 1.6f * scale) * 0.6f,
                    pace = 1f, sprint = canSprint && imCaution > 0.5f, faceMove = true };
            // Repositioning walks at 0.65 pace and keeps facing the target.
            if (imRepositionUntil > n && ranged)
                return new Directive { active = true, move = imRepositionDir,
                    pace = 0.65f, sprint = false, faceMove = false };
            return none;
        }

        // --- disengage decision (serial, per-unit timer) ---
        private void MaybeDisengage(float time, float scale)
        {
            // Hothead mostly refuses.
            if (Character == Persona.Hothead && UnityEngine.Random.value < 0.8f) return;
            // The first scan counts teammates within 7 times scale and enemies targeting this unit
            // within 5 times scale, keeping the enemies' summed positions.
            Vector3 me = Position;
            imScan2.Clear();
            OverhaulManager.Query(me, 7f * scale, imScan2);
            int adj = 0, myFriends = 0;
            Vector3 advSum = Vector3.zero, frSum = Vector3.zero;
            for (int i = 0; i < imScan2.Count; i++)
            {
                OverhaulUnit h = imScan2[i];
                if (h == null || h == this || h.unit == null || !h.IsAlive) continue;
                if (h.unit.Team == unit.Team) { myFriends++; frSum += h.Position; continue; }
                if (h.data == null || h.data.targetData != data) continue;
                if (Flat(h.Position - me).magnitude < 5f * scale) { adj++; advSum += h.Position; }
            }
            float hp = data.maxHealth > 0f
                ? UnityEngine.Mathf.Clamp01(data.health / data.maxHealth) : 1f;
            // Outnumbered = a real disadvantage vs nearby adds, not a number.
            bool outnumbered = adj >= 3 && !(myFriends > adj - 2);
            // Hurt means health under imRetreatHp with at least one attacker and fewer than two
            // friends near.
            bool hurt = hp < imRetreatHp && adj >= 1 && myFriends < 2;
            if (!outnumbered && !hurt) return;
            // Example: caution 0.5, aggression 0.5 and hurt give 0.3 + 0.25 - 0.15 + 0.15 = 0.55.
            float chance = 0.3f + imCaution * 0.5f - imAggro * 0.3f + (hurt ? 0.15f : 0f);
            if (UnityEngine.Random.value >= chance) return;
            // Escape direction: away from the adverse mass, toward friends.
            Vector3 send = adj > 0 ? Flat(me - advSum / (float)adj)
                : -FacingNow();
            if (send.sqrMagnitude < 0.01f) send = -FacingNow();
            send.Normalize();
            imScan2.Clear();
            // A second scan of radius 12 times scale, centred 8 times scale along the escape line,
            // looks for teammates to run toward.
            OverhaulManager.Query(me + send * (8f * scale), 12f * scale, imScan2);
            Vector3 frSum2 = Vector3.zero; int frC = 0;
            for (int i = 0; i < imScan2.Count; i++)
            {
                OverhaulUnit h = imScan2[i];
                if (h == null || h == this || h.unit == null || !h.IsAlive) continue;
                if (h.unit.Team != unit.Team) continue;
                frSum2 += h.Position; frC++;
            }
            Vector3 dir = send;
            // Friends more than one unit away bend the escape toward their centroid, weighted 0.8
            // against 0.6 for the escape line.
            if (frC > 0)
            {
                Vector3 toFriends = Flat(frSum2 / frC - me);
                if (toFriends.sqrMagnitude > 1f)
                    dir = (send * 0.6f + toFriends.normalized * 0.8f).normalized;
            }
            // The final direction gets up to 25 degrees of jitter and lasts 1.4 to 2.8 s.
            imDisengageDir = (UnityEngine.Quaternion.Euler(
                0f, UnityEngine.Random.Range(-25f, 25f), 0f) * dir).normalized;
            imDisengageUntil = time + UnityEngine.Random.Range(1.4f, 2.8f);
            // A rethink is scheduled 0.3 s before the retreat ends and the override is dropped, so
            // the game targets in the meantime.
            imRethinkAt = imDisengageUntil - 0.3f;
            MindDrop(null);
            if (Dbg) Thought(outnumbered
                ? "Outnumbered " + adj + " to " + (myFriends + 1) + ": backing out towards my friends"
                : "Hurt and alone: pulling back to find help");
        }

        // --- reposition decision (ranged) ---
        private void MaybeReposition(float time, Vector3 toTarget, float dist, float scale)
        {
            // Picks a short side-step for a ranged unit at the game's target, or nothing.
            Vector3 fwd = Flat(toTarget);
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            bool blocked = OverhaulManager.AllyBlocking(this, fwd * dist, UnityEngine.Mathf.Min(dist, 14f * scale));
            bool blind = imOverride ? !imSee : !data.CanSeeTarget;
            imScan2.Clear();
            // Only the first ranged teammate the query returns within 1.6 times scale is kept.
            OverhaulManager.Query(Position, 1.6f * scale, imScan2);
            OverhaulUnit nearestRanged = null;
            for (int i = 0; i < imScan2.Count; i++)
            {
                OverhaulUnit h = imScan2[i];
                if (h == null || h == this || h.unit == null || !h.IsAlive) continue;
                if (h.unit.Team == unit.Team && h.brain.IsRanged) { nearestRanged = h; break; }
            }
            // Side defaults to the imSide sign; beside a ranged teammate it steps away from them,
            // otherwise it flips 30% of the time.
            float side = imSide >= 0f ? 1f : -1f;
            if (nearestRanged != null)
                side = UnityEngine.Vector3.Dot(Position - nearestRanged.Position, right) >= 0f ? 1f : -1f;
            else if (UnityEngine.Random.value < 0.3f) side = -side;
            string why = null;
            Vector3 dir = Vector3.zero;
            if (blocked && UnityEngine.Random.value < 0.75f)
            {
                dir = right * side;
                why = "a friend is in my line of fire: stepping aside";
            }
            else if (blind && UnityEngine.Random.value < 0.6f)
            {
                dir = right * side + fwd * 0.35f;
                why = "can't see them from here: moving for a clear shot";
            }
            else if (nearestRanged != null && UnityEngine.Random.value < 0.55f)
            {
                dir = right * side + fwd * UnityEngine.Random.Range(-0.3f, 0.2f);
                why = "too close to a friend: spreading out";
            }
            else if (UnityEngine.Random.value < 0.05f + 0.06f * (1f - imCaution))
            {
                dir = right * (UnityEngine.Random.value < 0.5f ? 1f : -1f)
                    + fwd * UnityEngine.Random.Range(-0.4f, 0.2f);
                why = "shifting to a new spot";
            }
            // With no reason chosen, any earlier reposition state is left as it was.
            if (why == null) return;
            imRepositionDir = dir.normalized;
            imRepositionUntil = time + UnityEngine.Random.Range(0.7f, 1.5f);
            if (Dbg) Thought(why);
        }

        // --- surround: melee units with allies already on the target aim
        //     past a friend onto the empty lane; returns true while the plan
        //     owns the pick. ---
        internal bool MindSurround(float dist, float reach, out Vector3 goal)
        {
            // Only melee non-beast units with a game target use this.
            goal = Vector3.zero;
            if (!Cfg59.Surround || !MindUsable || brain.IsRanged || !HasTarget || IsBeast)
                return false;
            float scale = Scale;
            // The plan holds only between 1.15 times reach and 3.5 times reach plus 3 times scale.
            // Example: reach 2 at scale 1 gives 2.3 to 10; outside that the cached goal is
            // cleared.
            if (dist < reach * 1.15f || dist > reach * 3.5f + 3f * scale)
            {
                imSurroundHas = false;
                return false;
            }
            float now = UnityEngine.Time.time;
            // The goal is recomputed every 0.3 to 0.5 s; between recomputes the cached result is
            // returned. An early false here stays false until the next recompute.
            if (now >= imSurroundAt)
            {
                imSurroundAt = now + UnityEngine.Random.Range(0.3f, 0.5f);
                imSurroundHas = false;
                DataHandler tgtData = data.targetData;
                OverhaulUnit tgt = For(tgtData);
                if (tgt == null || tgt.torso == null) return false;
                Vector3 center = tgt.Position;
                Vector3 myDir = Flat(Position - center);
                if (myDir.sqrMagnitude < 0.01f) return false;
                myDir.Normalize();
                imScan2.Clear();
                // Scans around the target for living melee teammates on that same target, finding
                // the one whose bearing is closest to this unit's.
                OverhaulManager.Query(center, 6f * UnityEngine.Mathf.Max(scale, tgt.Scale), imScan2);
                int n = 0;
                float bestAbs = 360f;
                float blockSign = 1f;
                for (int i = 0; i < imScan2.Count; i++)
                {
                    OverhaulUnit h = imScan2[i];
                    if (h == null || h == this || h.unit == null || unit == null) continue;
                    if (h.unit.Team != unit.Team || !h.IsAlive || h.brain.IsRanged) continue;
                    if (h.data == null || h.data.targetData != tgtData) continue;
                    Vector3 hd = Flat(h.Position - center);
                    if (hd.sqrMagnitude < 0.01f) continue;
                    n++;
                    float ang = UnityEngine.Vector3.SignedAngle(hd, myDir, UnityEngine.Vector3.up);
                    float a = UnityEngine.Mathf.Abs(ang);
                    if (a < bestAbs) { bestAbs = a; blockSign = ang >= 0f ? 1f : -1f; }
                }
                if (n == 0) return false;
                // The wanted gap is an even share of the circle for n + 1 attackers, capped at 150
                // degrees and scaled by 0.85. Example: n 2 gives 102; a friend 30 degrees away
                // gives a push of min(60, 72) = 60.
                float gapTarget = UnityEngine.Mathf.Min(150f, 360f / (n + 1)) * 0.85f;
                if (bestAbs >= gapTarget) return false;
                float push = UnityEngine.Mathf.Min(60f, gapTarget - bestAbs) * blockSign;
                // The push continues the rotation from that friend's bearing to this unit's,
                // widening the gap.
                Vector3 newDir = UnityEngine.Quaternion.Euler(0f, push, 0f) * myDir;
                // The goal sits on a ring of 0.9 times reach plus the target's body radius.
                imSurroundGoal = center + newDir * (reach * 0.9f + 0.35f * tgt.Scale);
                imSurroundHas = true;
                if (Dbg) Why("friends already on that side: coming round");
            }
            if (!imSurroundHas) return false;
            goal = imSurroundGoal;
            return true;
        }

        // ---- physical state ----
        public bool LegsGone { get { return LostLegL || LostLegR || (BrokenLegL && BrokenLegR); } }
        /// <summary>
        /// World direction of the torso's local chest axis, or world forward with no torso.
        /// </summary>
        private Vector3 Chest
        {
            get { return torso != null ? torso.transform.TransformDirection(chestLocal) : Vector3.forward; }
        }
        private bool Flailing { get { return UnityEngine.Time.time < flailUntil; } }

        public bool Driving { get { return driveUntil > UnityEngine.Time.time && data != null && !data.Dead; } }

        private float MassFactor
        {
            get
            {
                // A negative massFactor means not yet computed; the result is cached until it is
                // set negative again.
                if (massFactor < 0f)
                {
                    if (rigs == null) CacheRigs();
                    float mass = 0f;
                    for (int index = 0; index < rigs.Length; index++)
                        if (rigs[index] != null) mass += rigs[index].mass;
                    mass = UnityEngine.Mathf.Max(1f, mass);
                    // The rig mass joins a running average capped at 200 samples, and the factor
                    // is the square root of average over own mass, clamped to 0.35 to 1.3.
                    // Example: average 80 and mass 160 give about 0.71.
                    avgMass = (avgMass * massSamples + mass) / (massSamples + 1);
                    massSamples = UnityEngine.Mathf.Min(massSamples + 1, 200);
                    massFactor = UnityEngine.Mathf.Clamp(
                        UnityEngine.Mathf.Sqrt(avgMass / mass), 0.35f, 1.3f);
                }
                return massFactor;
            }
        }

        // ---- properties ----
        public bool InAct { get { return Act != HeroAct.None; } }
        internal OverhaulUnit ActAlly { get { return actAlly; } }
        internal bool Kneeling { get { return kneeling; } }
        // Down only while mortal.
        public bool Downed { get { return downed && Mortal; } }
        public float DownTime { get { return downedStart; } }

        public bool Mortal { get { return mortalUntil > 0f; } }

        public Transform UnitRoot { get { return unit != null ? unit.transform : transform.root; } }

        public bool Maimed { get { return LostLegL || LostLegR || LostArmL || LostArmR; } }
        /// <summary>
        /// A unit that is mortal counts as not alive here, though its data may not be dead.
        /// </summary>
        public bool IsAlive { get { return data != null && !data.Dead && !Mortal; } }
        /// <summary>
        /// Falls back to the object's own position without a torso.
        /// </summary>
        public Vector3 Position { get { return torso != null ? torso.position : transform.position; } }

        public bool IsCrawling { get { return down == DownState.Crawl && downTimer > 0f && !downPending; } }
        private HoldingHandler Holding
        {
            get
            {
                // The lookup runs once; a missing handler is cached as null too.
                if (!holdingLooked)
                {
                    holdingLooked = true;
                    holding = data != null ? data.GetComponent<HoldingHandler>() : null;
                }
                return holding;
            }
        }

        internal bool WallCatching { get { return wPhase != WallPhase.None; } }

        public Persona Character
        {
            get
            {
                // The persona is rolled once on first read and kept.
                if (!personaSet) { personaSet = true; persona = RollPersona(); }
                return persona;
            }
        }

        // Personality nerve bias.
        private float NerveBias
        {
            get
            {
                // Rookie is the only persona with a negative bias.
                switch (Character)
                {
                    case Persona.Veteran: return 0.3f;
                    case Persona.Leader: return 0.25f;
                    case Persona.Hothead: case Persona.Stoic: return 0.2f;
                    case Persona.Joker: return 0.05f;
                    case Persona.Rookie: return -0.3f;
                    default: return 0f;
                }
            }
        }

        internal float FlinchMul
        {
            get
            {
                // Multiplies flinching: Rookies flinch most, Stoics least.
                switch (Character)
                {
                    case Persona.Veteran: return 0.6f;
                    case Persona.Stoic: return 0.5f;
                    case Persona.Rookie: return 1.5f;
                    case Persona.Hothead: return 0.7f;
                    case Persona.Leader: return 0.7f;
                    default: return 1f;
                }
            }
        }
        internal float CrouchMul
        {
            get
            {
                // Hotheads are least inclined to crouch, Veterans most.
                switch (Character)
                {
                    case Persona.Veteran: return 1.5f;
                    case Persona.Leader: return 1.2f;
                    case Persona.Rookie: return 1.2f;
                    case Persona.Hothead: return 0.25f;
                    case Persona.Joker: return 0.8f;
                    default: return 1f;
                }
            }
        }
        internal float ProneMul
        {
            get
            {
                // Rookies go prone most readily, Hotheads least.
                switch (Character)
                {
                    case Persona.Rookie: return 1.7f;
                    case Persona.Veteran: return 0.9f;
                    case Persona.Hothead: return 0.3f;
                    case Persona.Stoic: return 0.7f;
                    case Persona.Leader: return 0.7f;
                    default: return 1f;
                }
            }
        }
    }
}

/*
 * Chooses and commits a unit's fire position, steers it around nearby obstacles and drops, and
 * keeps cached unit worth and team strength for morale. Think fills the shared cands list through
 * TryCandidate, which filters each spot and scores it with Evaluate. The best spot replaces the
 * current base only by a clear margin, and SetSpot commits it, resetting arrival and progress
 * state only on a real move. See steers using probe distances that Look caches in eyeDist; they
 * are refreshed on a jittered cadence or a sharp heading change, within a per-frame cast budget
 * shared by all units. RefreshMorale totals team strength at most every 0.5 seconds from Worth,
 * which is cached per unit for 5 seconds.
 */
using System;
using UnityEngine;
using Landfall.TABS;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ---------- Brain: every think takes the best of rings of candidate spots around me,
        // scored by sight, cover, height, distance and nearby enemies.
        private void Think(Vector3 threatPos, OverhaulUnit threat)
        {
            Vector3 toThreat = Flat(threatPos - Position);
            Directive cd = SquadCommander.DirectiveFor(this, toThreat.normalized, data.distanceToTarget,
                20f * Scale);
            // A squad directive to sprint cancels the fire spot and skips the whole search.
            if (cd.active && cd.sprint) { DropSpot(); return; }
            float sc = Scale;
            // The floor of 6 scaled metres gives short-reach units a usable standoff: at Scale 1
            // with attack distance 4, range is 6.
            float range = Mathf.Max(6f * sc, unit.m_AttackDistance);
            Vector3 ground = FeetPos();
            float myGround = ground.y;
            // Threat ground defaults to 1 scaled metre below the threat position and is replaced
            // by the ground found within 4 scaled metres below a point 0.3 above it.
            float tGround = threatPos.y - 1f * sc;
            if (Nav.Ground(threatPos + Vector3.up * 0.3f, 4f * sc, out Vector3 tHit, out _)) tGround = tHit.y;
            // cands is reused across thinks, so it must be emptied before anything is appended.
            cands.Clear();
            var cur = Evaluate(ground, threatPos, tGround, range, ground, true);
            // Committed tactical spot gets a head start so we don't dance between plans.
            if (tacHas)
            {
                // When a spot is held, it goes in first, so cands[0] is the held spot; otherwise
                // it is cur. The stay score and the keep-plan branch rely on this order.
                var held = Evaluate(tacSpot, threatPos, tGround, range, ground, true);
                held.score += 0.2f;
                cands.Add(held);
            }
            cands.Add(cur);
            // Near ring, far ring, a step toward the threat when out of range, the push
            // candidates, then the high-ground probes.
            Vector3 isToThreat = Flat(threatPos - ground).normalized;
            // A random seed turns the rings on every think, so repeated thinks sample different
            // bearings. The far ring is offset by 30 degrees to sit between the near ring's
            // spokes.
            float seed = UnityEngine.Random.value * 360f;
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = Quaternion.Euler(0f, seed + i * 60f, 0f) * Vector3.forward;
                // The ground probe starts 2.2 scaled metres above own ground, so ledges and steps
                // up to that height can yield candidates.
                TryCandidate(ground + d * 4f * sc, myGround + 2.2f * sc, threatPos, tGround, range, ground);
            }
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = Quaternion.Euler(0f, seed + 30f + i * 60f, 0f) * Vector3.forward;
                TryCandidate(ground + d * 8.5f * sc, myGround + 2.2f * sc, threatPos, tGround, range, ground);
            }
            float tdist = Flat(threatPos - ground).magnitude;
            // Advance step when beyond 85% of range: it moves tdist minus 70% of range, capped at
            // 14. With range 20 and tdist 20, the step is 6 and the spot lands at 14, which is 70%
            // of range; with tdist 30 the cap of 14 applies.
            if (tdist > range * 0.85f)
                TryCandidate(ground + isToThreat * Mathf.Min(tdist - range * 0.7f, 14f * sc),
                    myGround + 2.2f * sc, threatPos, tGround, range, ground);
            PushCandidates(ground, threatPos, tGround, range);
            if (Cfg.SeekHighGround.Value)
                for (int i = 0; i < 4; i++)
                {
                    // High-ground probes pick a random bearing and a distance of 5 to 14 scaled
                    // metres, starting 9 scaled metres up so roofs and ledges can be found.
                    Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                    TryCandidate(ground + d * UnityEngine.Random.Range(5f, 14f) * sc,
                        myGround + 9f * sc, threatPos, tGround, range, ground);
                }
            // Strict greater-than keeps the earlier entry on ties, so the held spot or the current
            // position wins a tie.
            Candidate best = cands[0];
            for (int i = 1; i < cands.Count; i++)
                if (cands[i].score > best.score) best = cands[i];
            DebugSpotsFrom(cands);
            // The stay score includes the held spot's 0.2 head start when committed, or is the
            // score of standing right here.
            float stayScore = tacHas ? cands[0].score : cur.score;
            // A best spot within 1 scaled metre of the base counts as the same position.
            bool atCurrent = Flat(best.p - (tacHas ? tacSpot : ground)).magnitude < 1f * sc;
            // Compare against the current base: moving needs a clear margin.
            if (!atCurrent && best.score < stayScore + 0.6f)
            {
                // Example: best 3.0 against here 2.6 falls short of the 3.2 needed, so the unit
                // stays; 3.3 would move it.
                if (Dbg) Thought("Staying put: best of " + cands.Count + " spots scores "
                    + best.score.ToString("0.0") + ", here " + stayScore.ToString("0.0") + " (needs +0.6 to move)");
                // Without a commitment, the current spot is adopted only when it scores above 2.5.
                // With one, the held base stays but takes the re-evaluated plan and lean from
                // cands[0].
                if (!tacHas)
                {
                    if (cur.score > 2.5f) { SetSpot(ground, cur.plan, null); tacLean = cur.leanSide; }
                    // else adopt nothing: a low-scoring spot isn't worth guarding.
                }
                else { tacPlan = cands[0].plan; tacLean = cands[0].leanSide; }
                return;
            }
            // Best is the base itself, so only the plan and lean change. When nothing was held
            // yet, SetSpot still treats this as a move, resetting arrival state and counting a
            // relocation, but without a callout.
            if (atCurrent) { if (tacHas) tacPlan = best.plan; else SetSpot(best.p, best.plan, null); tacLean = best.leanSide; return; }
            // New fire position. When pushing forward, let moving teammates go first (bounding).
            float distOurs = Flat(threatPos - (tacHas ? tacSpot : ground)).magnitude;
            float distNext = Flat(threatPos - best.p).magnitude;
            // Pushing means the new spot is more than 2 scaled metres closer to the threat: going
            // from 18 to 15 metres away is pushing, going from 18 to 17 is not.
            bool pushing = distOurs - distNext > 2f * sc;
            // The bounding wait only applies after arriving at a held spot. The next think is
            // delayed 0.8 to 1.6 seconds so the question is asked again shortly.
            if (pushing && tacHas && tacArrived && WaitForBound())
            {
                if (Dbg) Thought("Want to push forward, waiting for a teammate to move first (bounding)");
                PushCall(false);
                tacNextThink = Time.time + UnityEngine.Random.Range(0.8f, 1.6f);
                return;
            }
            // Callout priority: high ground when the spot is more than 1.5 scaled metres above own
            // ground, then moving from exposed to cover, then cover, then a new angle.
            string[] lines = best.height - myGround > 1.5f * sc ? SayHighGround
                : (cur.exposed && best.cover ? SayExposed
                : (best.cover ? SayToCover : SayAngle));
            // A push gives its own call and clears the lines, so SetSpot stays silent and only one
            // callout is heard.
            if (pushing) { PushCall(true); lines = null; }
            if (Dbg) Why((best.height - myGround > 1.5f * sc ? "high ground, " : "") + (best.cover ? "has cover" : "open") + (cur.exposed ? ", I'm exposed here" : "") + (pushing ? ", pushing forward" : "") + ", score " + best.score.ToString("0.0") + " vs here " + stayScore.ToString("0.0") + " (" + cands.Count + " spots checked)");
            SetSpot(best.p, best.plan, lines);
            tacLean = best.leanSide;
        }

        // ---------- Fire spot commitment
        private void SetSpot(Vector3 p, FirePlan plan, string[] lines)
        {
            // Re-committing the SAME base (only the plan/lean differed) is not a relocation.
            bool moved = !(tacHas && Flat(p - tacSpot).magnitude <= 1f * Scale);
            // Spot and plan are always overwritten; the tracking state below resets only on an
            // actual relocation.
            tacHas = true; tacSpot = p; tacPlan = plan;
            if (moved)
            {
                // Arrival, callout and progress tracking restart for the new base.
                tacArrived = false; tacSaidIn = false; tacMoveStart = Time.time; tacBestDist = float.MaxValue;
                tacProgressAt = Time.time;
                // The path led to the old base and is discarded.
                ClearPath();
                Diag.Relocations++;
                if (Dbg) Thought("New fire position: " + plan + ", " + Flat(p - Position).magnitude.ToString("0.0") + "m away");
                // Null lines (re-commits or pushes) relocate without a voice line.
                if (lines != null) Voice(Line.UnderFire, lines, 0.4f);
            }
        }

        // One candidate position: reject steep or too low ground, known bad spots, ground
        // that can't be stood on, or a teammate's committed spot.
        private void TryCandidate(Vector3 around, float probeY, Vector3 threatPos, float threatGround,
            float range, Vector3 me)
        {
            // The downward cast reaches 6 scaled metres below the candidate height. It rejects
            // spots with no ground, with a slope where normal.y is under 0.7 (steeper than about
            // 45.6 degrees), or more than 1.3 scaled metres below own feet.
            if (!Nav.Ground(new Vector3(around.x, probeY, around.z), probeY - around.y + 6f * Scale,
                out Vector3 p, out Vector3 nrm) || nrm.y < 0.7f || p.y < me.y - 1.3f * Scale)
                return;
            // Known bad spots exclude anything within 2 scaled metres (squared distance 4 at Scale
            // 1).
            for (int i = 0; i < badSpots.Count; i++)
                if ((badSpots[i] - p).sqrMagnitude < 4f * Scale * Scale) return;
            // Units larger than Scale 1.8 skip the standability test.
            if (Scale <= 1.8f && !Nav.Standable(p)) return;
            // Any other unit's committed spot blocks candidates within about 1.3 scaled metres
            // (square root of 1.7). No team check is made.
            for (int i = 0; i < All.Count; i++)
            {
                OverhaulUnit o = All[i];
                if (o == null || o == this || !o.tacHas) continue;
                if ((o.tacSpot - p).sqrMagnitude < 1.7f * Scale * Scale) return;
            }
            // Candidates are scored with current false, so they never get the stay bonus.
            cands.Add(Evaluate(p, threatPos, threatGround, range, me, false));
        }

        /// <summary>
        /// Scores a spot as a sum of distance fit, sight lines, cover, lean-out, height over the
        /// threat, visible ranged enemies, nearby melee, travel cost and stay bonus, then picks the
        /// firing plan. Higher is better; typical totals run around 0 to 8.
        /// </summary>
        private Candidate Evaluate(Vector3 p, Vector3 threatPos, float threatGround, float range, Vector3 me, bool current)
        {
            float sc = Scale;
            Candidate c = new Candidate { p = p, height = p.y };
            // Eye, chest and waist heights are 1.45, 0.95 and 0.4 scaled metres above the ground
            // point.
            Vector3 eye = p + Vector3.up * 1.45f * sc;
            Vector3 chest = p + Vector3.up * 0.95f * sc;
            Vector3 waist = p + Vector3.up * 0.4f * sc;
            Vector3 toThreat = Flat(threatPos - p);
            float d = toThreat.magnitude;
            // A spot directly under the threat has no flat direction, so the current facing is
            // used instead of dividing by a near-zero length.
            Vector3 dirToThreat = d > 0.01f ? toThreat / d : FacingNow();

            float s = 0f;
            s += DistanceScore(d, range);
            // Sight rays stop 0.6 scaled metres short of the threat position, so only obstructions
            // before that point count.
            bool hasEye = !Nav.Solid(eye, threatPos - eye, Vector3.Distance(eye, threatPos) - 0.6f * sc, out _);
            bool hasChest = !Nav.Solid(chest, threatPos - chest, Vector3.Distance(chest, threatPos) - 0.6f * sc, out _);
            // Sight weights: both lines give +2.4, eye only gives +1.5, chest only gives +0.9, and
            // neither gives -1.5.
            if (hasEye) s += 1.5f;
            if (hasChest) s += 0.9f;
            if (!hasEye && !hasChest) s -= 1.5f;                       // nothing to see: worthless
            // Cover means solid geometry within 1.7 scaled metres toward the threat.
            bool wallW = Nav.Solid(waist, dirToThreat, 1.7f * sc, out _);
            bool wallC = Nav.Solid(chest, dirToThreat, 1.7f * sc, out _);
            // The lean search runs only when the spot is fully blind, has walls at waist and
            // chest, and the eye is blocked within 1.2 scaled metres.
            if (Cfg.SmartCover.Value && !hasEye && !hasChest && wallW && wallC
                && Nav.Solid(eye, dirToThreat, 1.2f * sc, out _))
            {
                // No clean line and a real wall ahead: find a side of the cover from which
                // the eye can see the threat, so the unit can lean out for the volley.
                Vector3 rt = Vector3.Cross(Vector3.up, dirToThreat);
                // A random side is tried first, then the other. The first side where the eye can
                // shift 0.75 scaled metres clear and then see the threat wins +1.9 and sets
                // leanSide.
                float want = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                for (int att = 0; att < 2; att++)
                {
                    Vector3 v = rt * want * 0.75f * sc;
                    if (!Nav.Solid(eye, v, 0.75f * sc, out _)
                        && !Nav.Solid(eye + v, threatPos - (eye + v), Vector3.Distance(eye + v, threatPos) - 0.6f * sc, out _))
                    { c.leanSide = v; s += 1.9f; break; }
                    want = -want;
                }
            }
            // Only a waist-height wall counts as cover; a chest wall with sight over it adds 0.7
            // more.
            c.cover = wallW;
            if (wallW) s += 1.3f;
            if (wallC && hasEye) s += 0.7f;

            // Height over the threat's ground is clamped from -3 to 7 scaled metres. At Scale 1
            // and weight 1, a non-gunner 5 metres up gains 2.1 and 10 metres up gains 2.94 from
            // the clamp; 4 metres below costs 0.6 after clamping to -3.
            float rel = Mathf.Clamp(p.y - threatGround, -3f, 7f * sc);
            s += rel > 0f ? rel * (IsGunner ? 0.32f : 0.42f) * Cfg.HighGroundWeight.Value / sc
                          : rel * 0.2f;

            int enemiesAbove = 0, ranged = 0;
            psyNear.Clear();
            // psyNear is a shared scratch list, refilled with units within 40 scaled metres.
            OverhaulManager.Query(p, 40f * sc, psyNear);
            OverhaulUnit threat = null;
            float nearMelee = float.MaxValue;
            for (int pi = 0; pi < psyNear.Count; pi++)
            {
                OverhaulUnit e = psyNear[pi];
                if (e == null || !e.IsAlive || e.unit == null || unit == null
                    || e.unit.Team == unit.Team || e.torso == null) continue;
                float de = Flat(e.Position - p).magnitude;
                // Melee enemies only record the nearest one. At most 3 ranged enemies beyond 3
                // metres (unscaled) are checked, each counted when the spot's eye has a clear line
                // to its torso.
                if (!e.brain.IsRanged) { if (de < nearMelee) { nearMelee = de; threat = e; } continue; }
                if (ranged >= 3 || de <= 3f) continue;
                ranged++;
                Vector3 etop = e.torso.position;
                if (!Nav.Solid(eye, etop - eye, Vector3.Distance(eye, etop) - 0.6f, out _)) enemiesAbove++;
            }
            // Two or more such visible enemies without waist cover mark the spot as exposed.
            c.exposed = enemiesAbove >= 2 && !wallW;
            // Each visible ranged enemy costs 0.4 in the open or 0.15 behind cover, times 0.6 plus
            // Suppression: 3 enemies in the open at Suppression 0.5 cost 1.32.
            s -= enemiesAbove * (wallW ? 0.15f : 0.4f) * (0.6f + Suppression);
            // A melee enemy within 8 scaled metres costs 0.55 per scaled metre inside that radius:
            // at 3 metres and Scale 1 that is 2.75.
            if (threat != null && nearMelee < 8f * sc) s -= (8f * sc - nearMelee) / sc * 0.55f;
            float distMe = Flat(p - me).magnitude;
            // Travel costs 0.07 per scaled metre, so a spot 10 metres away loses 0.7.
            s -= distMe / sc * 0.07f;
            // The current base gets the stay bonus, capped at 0.5 when it has no sight line and no
            // lean side.
            if (current) { s += (hasEye || hasChest || c.leanSide.sqrMagnitude > 0.0001f) ? StayBonus() : Mathf.Min(0.5f, StayBonus()); }
            // Plans go by priority: Lean, then Ledge for gunners behind cover, then Peek over
            // cover, then Kneel, then Stand. Kneel is chosen under suppression, for veterans, or
            // on a coin flip.
            if (c.leanSide.sqrMagnitude > 0.0001f)
            {
                c.plan = FirePlan.Lean; s += 0.3f;
            }
            else if (wallW && IsGunner && hasChest && Cfg.ProneBehindCover.Value)
            {
                c.plan = FirePlan.Ledge; s += 0.4f;
            }
            else if (wallW && hasEye)
            {
                c.plan = FirePlan.Peek;
            }
            else if (hasChest && (Suppression > 0.3f || Character == Persona.Veteran || UnityEngine.Random.value < 0.5f))
            {
                c.plan = FirePlan.Kneel;
            }
            else
            {
                c.plan = FirePlan.Stand;
            }

            c.score = s;
            return c;
        }

        // ---------- Eyes
        // Sphere probes fanned around the desired heading; the distances are cached and
        // re-looked on a cadence or when the desired heading turns sharply.

        internal static float SolidCast(Vector3 from, float radius, Vector3 dir, float range)
        {
            // The mask ~4 leaves out layer 2. Hits beyond the capacity of the static eyeHits
            // buffer are dropped.
            int n = Physics.SphereCastNonAlloc(from, radius, dir, eyeHits, range,
                ~4, QueryTriggerInteraction.Ignore);
            // Returns the nearest hit that is not a trigger, has no attached rigidbody, has a
            // positive distance and has a normal.y below 0.6. Otherwise it returns the full range.
            float best = range;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = eyeHits[i];
                Collider c = h.collider;
                if (c == null || c.isTrigger || c.attachedRigidbody != null) continue;
                if (h.distance <= 0f || h.normal.y >= 0.6f) continue;  // overlaps and floors don't block
                if (h.distance < best) best = h.distance;
            }
            return best;
        }

        // Origin is pulled back a little so a wall the probe is INSIDE still reads at distance
        // ~0 instead of "clear to infinity".
        private static float EyeCast(Vector3 from, float radius, Vector3 dir, float range, float back)
        {
            // Example: with back 0.58 and a wall enclosing the start point, the cast from the
            // pulled-back origin hits at about 0.58, so the result is 0. It is clamped to 0 to
            // range.
            return Mathf.Clamp(SolidCast(from - dir * back, radius, dir, range + back) - back, 0f, range);
        }

        // Sphere probe cross-checked by a thin line a little higher: the sphere's hit only
        // counts when the line is blocked near it too, otherwise the way reads as open.
        private float Probe(Vector3 from, float radius, Vector3 dir, float range)
        {
            // The pull-back is the radius plus 0.3 scaled metres, so the sphere starts clear of
            // anything the body is pressed against.
            float back = radius + 0.3f * Scale;
            float d = EyeCast(from, radius, dir, range, back);   // sphere: the body's cross-section
            if (d >= range) return range;
            float thin = EyeCast(from + Vector3.up * 0.38f * Scale, 0.05f * Scale, dir, range, back);
            return thin < d + 0.3f * Scale ? d : range;          // near-edge hits: trust the line
        }

        // Global budget: per frame, all probes of all units
        private static bool EyeBudget(int n)
        {
            // The counters are static, so all units share one budget. It resets on the first
            // request of each frame.
            if (Time.frameCount != eyeFrame) { eyeFrame = Time.frameCount; eyeCasts = 0; }
            // The cap is never below 60 casts. A request that would exceed it is refused whole,
            // not partly granted.
            if (eyeCasts + n > Mathf.Max(60, Cfg.EyeCastsPerFrame.Value)) return false;
            eyeCasts += n;
            return true;
        }

        private void Look(Vector3 desired, float speed)
        {
            float sc = Scale;
            // Look-ahead grows with speed clamped to 0 to 1: at speed 0.5 and Scale 1 it is 4.8
            // metres.
            eyeRange = Mathf.Lerp(3.4f, 6.2f, Mathf.Clamp01(speed)) * sc;
            // chest-height sphere (body width)
            Vector3 eye = hip != null ? hip.position : torso.position - Vector3.up * 0.3f * sc;
            Vector3 feet = FeetPos();
            // Chest and waist probes take their heights from the feet and their horizontal
            // position from the hip or torso.
            Vector3 chest = new Vector3(eye.x, feet.y + 0.8f * sc, eye.z);
            Vector3 waist = new Vector3(eye.x, feet.y + 0.32f * sc, eye.z);
            // See treats index 0 as the desired heading itself.
            for (int i = 0; i < EyeAngles.Length; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, EyeAngles[i], 0f) * desired;
                float dist = Probe(chest, 0.28f * sc, dir, eyeRange);
                // The front directions also probe at waist height for low obstacles.
                if (i <= 4 && dist > 0.5f * sc)
                    dist = Mathf.Min(dist, Probe(waist, 0.15f * sc, dir, eyeRange));
                // Drops and deep water end a front direction just like a wall.
                if (i <= 4 && Cfg.AvoidHazards.Value && dist > 0.6f * sc)
                {
                    // Hazard checks reach up to 3.3 scaled metres for indices 0 to 2 and 1.1 for
                    // indices 3 and 4, never past the obstacle distance.
                    float lim = Mathf.Min(dist, (i <= 2 ? 3.3f : 1.1f) * sc);
                    float lastY = feet.y;
                    // Up to three 1.1-metre steps, each cast down 3.4 from 1.4 above the previous
                    // step's ground. Missing ground, a drop over 1.8 or water deeper than the
                    // setting cuts the distance to 0.55 before that step: a drop found at 2.2
                    // gives 1.65.
                    for (int k = 1; k <= 3; k++)
                    {
                        float f = Mathf.Min(1.1f * k * sc, lim);
                        if (!Nav.Ground(new Vector3(eye.x, lastY + 1.4f * sc, eye.z) + dir * f,
                            3.4f * sc, out Vector3 hit, out _)
                            || lastY - hit.y > 1.8f * sc
                            || (Cfg.AvoidWaterDeeperThan.Value > 0f && WaterZones.Any
                                && WaterZones.SurfaceAt(hit, out float wsurf)
                                && wsurf - hit.y > Cfg.AvoidWaterDeeperThan.Value * sc))
                        { dist = Mathf.Max(0f, f - 0.55f * sc); break; }
                        // Tracking the last ground height lets gentle slopes chain step by step
                        // without reading as drops.
                        lastY = hit.y;
                        if (f >= lim) break;
                    }
                }
                eyeDist[i] = dist;
            }
            eyeValid = true;
        }

        internal Vector3 See(Vector3 desired, float speed) => See(desired, speed, false);

        /// <summary>
        /// Returns the steering direction: the desired heading, or a swerve to the best-scoring
        /// fanned direction from the cached probes.
        /// </summary>
        internal Vector3 See(Vector3 desired, float speed, bool onPath)
        {
            // When eyes are off, the torso is missing or no battle is running, the desired heading
            // passes through unchanged.
            if (!Cfg.Eyes.Value || torso == null || !OverhaulManager.InBattle) return desired;
            desired.y = 0f;
            if (desired.sqrMagnitude < 0.0001f) return desired;
            desired.Normalize();
            float now = Time.time;
            // Re-look when the cache is stale or the desired heading has turned.
            if (now >= eyeNextLook || !eyeValid || Vector3.Angle(desired, eyeLastDesired) > 30f)
            {
                // A refused budget leaves eyeNextLook untouched, so the next call retries while
                // the old cache is used.
                if (EyeBudget(30))
                {
                    Look(desired, speed);
                    eyeLastDesired = desired; eyeNextLook = now + UnityEngine.Random.Range(0.12f, 0.2f);
                }
            }
            if (!eyeValid) return desired;
            // Directions are built around the heading the cache was measured for, since eyeDist
            // belongs to that fan.
            Vector3 basePref = eyeLastDesired;
            float range = Mathf.Max(0.1f, eyeRange);
            // The clearance needed grows from 0.8 to 1.35 scaled metres with speed.
            float need = Mathf.Lerp(0.8f, 1.35f, Mathf.Clamp01(speed)) * Scale;
            if (onPath)
            {
                float stallBar = Mathf.Lerp(0.9f, 1.3f, Mathf.Clamp01(speed)) * Scale;
                if (eyeDist[0] < 0.6f * Scale)
                {
                    // After 0.8 seconds blocked within 0.6 metres ahead, a replan is forced.
                    // Setting the timestamp 1.5 seconds ahead means continued blocking triggers
                    // the next replan after 2.3 more seconds.
                    if (eyeBlockedSince <= 0f) eyeBlockedSince = now;
                    else if (now - eyeBlockedSince > 0.8f) { eyeBlockedSince = now + 1.5f; ForceReplan(); }
                }
                else eyeBlockedSince = 0f;
                // Ahead is clear enough, so the path's heading is kept.
                if (eyeDist[0] >= stallBar) return desired;        // path is clear ahead - trust it
            }
            int best = 0;
            float bestScore = float.MinValue;
            bool stick = now < eyeCommitUntil;
            for (int i = 0; i < EyeAngles.Length; i++)
            {
                float dist = eyeDist[i];
                Vector3 dirI = Quaternion.Euler(0f, EyeAngles[i], 0f) * basePref;
                // Example with range 4 and need 1: straight ahead with 0.5 clear scores 1.3 - 5 =
                // -3.7, while 30 degrees off and fully clear scores about 1.13 + 0.9 = 2.03 and
                // wins.
                float sc = Vector3.Dot(dirI, desired) * 1.3f;          // dimension 1: stay on-task
                float fd = dist / range;
                sc = dist < need ? sc - 5f : sc + fd * 0.9f;           // dimension 2: forward distance
                // Within 0.6 seconds of a swerve, directions within about 26 degrees of the last
                // choice get +0.4, which damps flip-flopping.
                if (stick && Vector3.Dot(dirI, eyeChosen) > 0.9f) sc += 0.4f; // stick to the recent choice
                if (EyeAngles[i] != 0f && (EyeAngles[i] > 0f ? 1f : -1f) == eyeSide) sc += 0.15f; // last-side tiebreak
                // Strict greater-than keeps the lower index on ties.
                if (sc > bestScore) { bestScore = sc; best = i; }
            }
            if (!onPath)
            {
                // Off a path, blocking closer than half the range or 2.4 scaled metres gets the
                // same 0.8-second timer, but a replan happens only if no path exists.
                if (eyeDist[0] < Mathf.Min(range * 0.5f, 2.4f * Scale))
                {
                    if (eyeBlockedSince <= 0f) eyeBlockedSince = now;
                    else if (now - eyeBlockedSince > 0.8f) { eyeBlockedSince = now + 1.5f; if (!HasPath) ForceReplan(); }
                }
                else eyeBlockedSince = 0f;
            }
            // Choosing index 0 returns the new desired heading exactly and does not start a
            // commitment.
            if (best == 0) return desired;
            Vector3 r = eyeChosen = Quaternion.Euler(0f, EyeAngles[best], 0f) * basePref;
            eyeSide = EyeAngles[best] > 0f ? 1f : -1f;
            eyeCommitUntil = now + 0.6f;
            Diag.Swerves++;
            return r;
        }

        // ---------- Unit worth and morale
        private float Worth()
        {
            // The cache counts only while positive, and WorthNow's fallbacks keep it positive.
            if (worthCache > 0f && Time.time - worthAt < 5f) return worthCache;
            worthAt = Time.time;
            worthCache = WorthNow();
            return worthCache;
        }

        private float WorthNow()
        {
            float raw = 0f;
            try
            {
                // Any exception from the cost lookup is swallowed and the fallback below applies.
                if (unit != null && unit.unitBlueprint != null) raw = unit.unitBlueprint.GetUnitCost(true);
            }
            catch { }
            // The fallback is the max health with a floor of 20, or 100 without data.
            if (raw <= 0f) raw = data != null ? Mathf.Max(20f, data.maxHealth) : 100f;
            return raw;
        }

        private static void RefreshMorale()
        {
            float now = Time.time;
            // Team totals are static and rebuilt at most every 0.5 seconds, however many units
            // call this.
            if (now - moraleAt < 0.5f) return;
            moraleAt = now;
            blueStr = 0f; redStr = 0f; blueAlive = 0; redAlive = 0;
            float blueRaw = 0f, redRaw = 0f;
            for (int i = 0; i < All.Count; i++)
            {
                OverhaulUnit u = All[i];
                // Dead and downed units add nothing to either side.
                if (u == null || u.unit == null || !u.IsAlive || u.Downed) continue;
                float w = u.Worth();
                float hp = u.data != null && u.data.maxHealth > 0f
                    ? Mathf.Clamp01(u.data.health / u.data.maxHealth) : 1f;
                // Strength is worth to the power 0.8, scaled 0.35 to 1 by health: worth 100 at
                // half health gives about 39.8 × 0.675 ≈ 26.9. Any team other than Blue is summed
                // as red.
                float str = Mathf.Pow(w, 0.8f) * (0.35f + 0.65f * hp);
                if (u.unit.Team == Team.Blue) { blueStr += str; blueAlive++; blueRaw += w; }
                else { redStr += str; redAlive++; redRaw += w; }
            }
            // A side with no living units reports an average worth of 100.
            blueAvg = blueAlive > 0 ? blueRaw / blueAlive : 100f;
            redAvg = redAlive > 0 ? redRaw / redAlive : 100f;
        }

        private void MoraleTick()
        {
            // A victorious unit stops panicking: clear the fear state, end cower/panic moods
            // and get up from prone.
            if (Victorious)
            {
                Suppression = 0f;
                // Stress decays by 0.5 per second while victorious, floored at 0.
                Stress = Mathf.Max(0f, Stress - 0.5f * Time.deltaTime);
                if (mood == Mood.Cower || mood == Mood.Panic) EndMood(true);
                if (posture == Posture.Prone) EndPosture();
                pendingProneAt = 0f;
            }
        }
        /// <summary>
        /// The standoff shrinks from 90% of range at PushDrive 0 to 45% at PushDrive 1.
        /// </summary>
        private float PushStandoff(float range) => range * Mathf.Lerp(0.9f, 0.45f, PushDrive);
        /// <summary>
        /// Peaks at 2 at the standoff distance. With range 20 and PushDrive 0 (standoff 18): d 4
        /// scores 1.4, d 10 scores 1.68, and d 20 scores 1.78 minus 1 for being past 95% of range,
        /// which is 0.78.
        /// </summary>
        private float DistanceScore(float d, float range)
        {
            float stand = PushStandoff(range); float d01 = PushDrive;
            if (d < range * 0.3f) return 2f - (range * 0.3f - d) / range * 6f;
            if (d <= stand) return 2f - (stand - d) / range * 0.8f;
            float s = 2f - (d - stand) / range * Mathf.Lerp(2.2f, 6.5f, d01);
            if (d > range * 0.95f) s -= 1f;
            return s;
        }
        private void RollHold()
        {
            float conf = Confidence;
            // The hold lasts 1.8 to 4 seconds, times 1.3 at no confidence down to 0.7 at full,
            // plus 2.5 seconds per unit of Suppression.
            tacHoldFor = UnityEngine.Random.Range(1.8f, 4f) * Mathf.Lerp(1.3f, 0.7f, conf) + Suppression * 2.5f;
        }
        private float StayBonus()
        {
            // The stay bonus is 0.5 before arrival, and 3 (3.4 over 0.6 suppression) while holding
            // or pinned.
            if (!tacArrived) return 0.5f;
            float since = Time.time - tacArrivedAt;
            if (since < tacHoldFor || Suppression > 0.6f) return 3f + (Suppression > 0.6f ? 0.4f : 0f);
            // After the hold, erosion ramps up over 3 seconds to 2.4 times PushDrive with a floor
            // of 0.35. The bonus then ends at -1.9 at PushDrive 1 or -0.34 at PushDrive 0, which
            // drives the unit on.
            float erosion = Mathf.Clamp01((since - tacHoldFor) / 3f) * 2.4f * Mathf.Max(0.35f, PushDrive);
            return 0.5f - erosion;
        }

        /// <summary>
        /// Adds flanking spots when the eye line is blocked, then forward spots when PushDrive is
        /// at least 0.12: a fan of advances and spots just short of walls along the way.
        /// </summary>
        private void PushCandidates(Vector3 me, Vector3 threatPos, float threatGround, float range)
        {
            float sc = Scale;
            Vector3 eye = me + Vector3.up * 1.45f * sc;
            // Blocked sight tries lateral offsets of 4, 8 and 13 scaled metres on each side, each
            // with up to 4 metres of forward jitter.
            if (Nav.Solid(eye, threatPos - eye, Vector3.Distance(eye, threatPos) - 0.6f * sc, out RaycastHit _))
            {
                Vector3 d0 = Flat(threatPos - me);
                if (d0.sqrMagnitude > 0.01f)
                {
                    d0.Normalize();
                    Vector3 rt = Vector3.Cross(Vector3.up, d0);
                    float[] offs = { 4f, -4f, 8f, -8f, 13f, -13f };
                    for (int i = 0; i < offs.Length; i++)
                        TryCandidate(me + rt * offs[i] * sc
                            + d0 * UnityEngine.Random.Range(0f, 4f) * sc,
                            me.y + 2.2f * sc, threatPos, threatGround, range, me);
                }
            }
            if (PushDrive < 0.12f) return;
            Vector3 to = Flat(threatPos - me); float dist = to.magnitude;
            if (dist < 0.5f) return; to /= dist; float my = me.y;
            // The advance stops 35% of range short of the threat and is capped at 14. With range
            // 20, a distance of 9 leaves 2, below the 2.5 minimum, so no forward spots are added.
            float forward = Mathf.Min(dist - range * 0.35f, 14f * sc);
            if (forward < 2.5f * sc) return;
            float[] angles = { -50f, -25f, 0f, 25f, 50f };
            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, angles[i] + UnityEngine.Random.Range(-8f, 8f), 0f) * to;
                float step = Mathf.Min(forward, UnityEngine.Random.Range(4.5f, 9f) * sc);
                TryCandidate(me + dir * step, my + 2.2f * sc, threatPos, threatGround, range, me);
            }
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-45f, 45f), 0f) * to;
                // Rays at knee height that hit a wall beyond 2.5 scaled metres put a candidate
                // 0.85 metres in front of the wall, on the near side.
                if (Nav.Solid(me + Vector3.up * 0.6f * sc, dir, Mathf.Min(forward + 2f * sc, 16f * sc), out RaycastHit bhit)
                    && bhit.distance > 2.5f * sc)
                    TryCandidate(bhit.point - dir * 0.85f * sc, my + 2.2f * sc, threatPos, threatGround, range, me);
            }
        }

        // ---------- Edges
        internal bool EdgeAhead(Vector3 dir)
        {
            dir = Flat(dir);
            if (dir.sqrMagnitude < 0.0001f || torso == null) return false;
            dir.Normalize();
            float now = Time.time;
            // A result younger than 0.15 seconds is reused while the direction stays within about
            // 26 degrees.
            if (now < edgeCheckAt && Vector3.Dot(dir, edgeDir) > 0.9f) return edgeLast;
            edgeCheckAt = now + 0.15f;
            edgeDir = dir;
            Vector3 feet = FeetPos();
            float sc = Scale;
            Vector3 probe = feet + dir * 1.1f * sc + Vector3.up * 1f * sc;
            bool edge;
            // The cast reaches 1.8 scaled metres below the feet. Missing ground or ground more
            // than 1.6 below the feet counts as an edge.
            if (!Nav.Ground(probe, 2.8f * sc, out Vector3 g, out _)) edge = true;
            else edge = g.y < feet.y - 1.6f * sc;
            return (edgeLast = edge);
        }

        internal bool EdgeFarAhead(Vector3 dir)
        {
            dir = Flat(dir);
            if (dir.sqrMagnitude < 0.0001f || torso == null) return false;
            dir.Normalize();
            float now = Time.time;
            if (now < edgeFarAt && Vector3.Dot(dir, edgeFarDir) > 0.9f) return edgeFarLast;
            edgeFarAt = now + 0.2f;
            edgeFarDir = dir;
            // Reset before the loop, so stopping at a wall reports no edge.
            edgeFarLast = false;
            Vector3 feet = FeetPos();
            float sc = Scale;
            // Wall cut: nothing past solid waist/chest cover even if the floor is low.
            float block = SolidCast(feet + Vector3.up * 0.8f * sc, 0.1f * sc, dir, 3.3f * sc);
            float lastY = feet.y;
            for (int k = 1; k <= 3; k++)   // 1.1m steps, up to 3.3m
            {
                float f = 1.1f * k * sc;
                if (f > block) break;
                // Each step casts from 1.4 above the previous ground, so drops are measured per
                // step. Ground at 0, -0.8 and -2.6 flags an edge on the third step, a drop of 1.8.
                Vector3 probe = feet + dir * f; probe.y = lastY + 1.4f * sc;
                if (!Nav.Ground(probe, 3.4f * sc, out Vector3 g, out _)) { edgeFarLast = true; break; }
                if (lastY - g.y > 1.6f * sc) { edgeFarLast = true; break; }
                lastY = g.y;
            }
            return edgeFarLast;
        }

        // Bounding: hold a forward push while enough nearby ranged teammates are still
        // moving to their own new spots, but never wait longer than a short window.
        private bool WaitForBound()
        {
            if (unit == null) return false;
            float now = Time.time;
            // A new window opens once 4 seconds have passed since the last one began. Waiting is
            // allowed only in its first 1.8 seconds, then refused until the window renews.
            if (now - boundWaitSince > 4f) boundWaitSince = now;
            if (now - boundWaitSince > 1.8f) return false;
            int mates = 0, moving = 0;
            psyNear.Clear();
            OverhaulManager.Query(Position, 12f * Scale, psyNear);
            for (int i = 0; i < psyNear.Count; i++)
            {
                OverhaulUnit o = psyNear[i];
                if (o == null || o == this || !o.IsAlive || o.unit == null
                    || o.unit.Team != unit.Team || !o.brain.IsRanged) continue;
                mates++;
                // A teammate counts as moving when committed, not arrived, and started within 5
                // seconds.
                if (o.tacHas && !o.tacArrived && now - o.tacMoveStart < 5f) moving++;
            }
            // With fewer than two ranged teammates nearby, there is no bounding.
            if (mates < 2) return false;
            // Waits when at least 45% are moving: 2 of 4 waits, 1 of 3 does not.
            return (float)moving / mates >= 0.45f;
        }

        private void PushCall(bool moving)
        {
            // Calls are throttled to one per 6 to 11 seconds; throttled calls are silently
            // dropped.
            if (Time.time < nextPushCall) return;
            nextPushCall = Time.time + UnityEngine.Random.Range(6f, 11f);
            Voice(Line.UnderFire, moving ? SayPush : SayBound, moving ? 0.35f : 0.2f);
        }

        // Seconds until the weapon is ready again; 0 when it already is.
        private static float Recovery(Weapon w)
        {
            if (w == null) return 0f;
            // A cooldown of 2 with the counter at 0.5 leaves 1.5 seconds.
            return Mathf.Max(0f, w.internalCooldown - w.internalCounter);
        }

        // Rigidbody of the left-hand object when it is a shield (or anything that isn't a weapon).
        private Rigidbody ShieldRig()
        {
            HoldingHandler h = Holding;
            if (h == null || h.leftObject == null) return null;
            GameObject wo = h.leftObject.gameObject;
            // The name check ignores case. The left object's Rigidbody is returned, or null if it
            // has none.
            if (wo.name.ToLowerInvariant().Contains("shield") || wo.GetComponent<Weapon>() == null)
                return wo.GetComponent<Rigidbody>();
            return null;
        }
    }
}

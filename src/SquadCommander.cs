using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Squads and speech. While a battle runs with the tactical AI on, each team's units are
    // grouped into squads around a leader, and every squad gets an order chosen from the fight:
    // advance, flank, hold, charge, fall back or engage. Members take a new order a moment after
    // the leader calls it (TacticalBrain.SeenOrder) and steer by it through DirectiveFor. Every
    // spoken line of the battle ends in SayAt and is drawn over the speaker's head.
    public class SquadCommander : MonoBehaviour
    {
        private static SquadCommander inst;

        private readonly List<Squad> squads = new List<Squad>();
        private readonly Dictionary<OverhaulUnit, Squad> squadOf = new Dictionary<OverhaulUnit, Squad>();
        private readonly List<OverhaulUnit> loose = new List<OverhaulUnit>(64);
        private float nextPlan;
        private int nextId;

        // Squads hold two to six units; a loose unit joins a squad whose middle is this close.
        private const int MaxSquad = 6;
        private const float JoinRange = 9f;

        private class Line
        {
            public OverhaulUnit u;
            public string text;
            public float born, until;
        }

        private readonly List<Line> lines = new List<Line>();
        private GUIStyle style;

        public static readonly string[] ShoutAdvance = { "Move up!", "Advance!", "Forward!", "Push up!", "On me, let's go!" };
        public static readonly string[] ShoutFlank = { "Flank them!", "Go round the side!", "Take the flank!", "Hit them from the side!" };
        public static readonly string[] ShoutHold = { "Hold here!", "Hold the line!", "Stand fast!", "Fire at will!" };
        public static readonly string[] ShoutCharge = { "CHARGE!", "At them!", "Attack! Attack!", "Now! Go, go, go!" };
        public static readonly string[] ShoutFallBack = { "Fall back!", "Retreat! Retreat!", "Pull back!", "Back! Get back!" };
        public static readonly string[] ShoutEngage = { "Engage!", "Get stuck in!", "Take them!", "Fight!" };

        // Squads only exist while a battle runs with the AI on.
        private static bool Active => Cfg.AIEnabled.Value && OverhaulManager.InBattle;

        private static Camera Cam => Cinematics.ActiveCamera != null ? Cinematics.ActiveCamera : Camera.main;

        void Awake()
        {
            inst = this;
        }

        /// <summary>
        /// The squad's directive for this member; the default (inactive) Directive when the unit
        /// has no squad or its order leaves it to its own steering.
        /// </summary>
        internal static Directive DirectiveFor(OverhaulUnit u, Vector3 toEnemy, float dist, float coordRange)
        {
            Directive none = default(Directive);
            // A unit busy with an act of its own (a rescue, a sacrifice, treatment) is left to it.
            if (inst == null || u == null || !Active || u.brain == null || !u.IsAlive || u.InAct) return none;
            if (!inst.squadOf.TryGetValue(u, out Squad s) || s == null) return none;
            SquadOrder order = u.brain.SeenOrder(s);
            float sc = Mathf.Max(0.5f, u.Scale);
            Vector3 toE = OverhaulUnit.Flat(toEnemy);
            toE = toE.sqrMagnitude > 0.0001f ? toE.normalized : s.facing;
            Vector3 toC = OverhaulUnit.Flat(s.centroid - u.Position);
            float spread = toC.magnitude;
            // With Formations on, a member straying more than 5 m (scaled) from the squad's
            // middle is pulled back, fully by 10 m.
            Vector3 keep = Cfg.Formations.Value && spread > 5f * sc ? toC / spread * Mathf.Clamp01((spread - 5f * sc) / (5f * sc)) : Vector3.zero;
            switch (order)
            {
                case SquadOrder.Advance:
                    // Within coordination range the unit fights by its own steering.
                    if (dist <= coordRange) return none;
                    return new Directive { active = true, move = s.moveDir + keep * 0.8f, pace = s.pace };
                case SquadOrder.Flank:
                {
                    if (dist <= coordRange) return none;
                    Vector3 side = Vector3.Cross(Vector3.up, toE) * s.side;
                    // Wide while far out, curling in as the distance closes.
                    float wide = Mathf.Clamp01((dist - coordRange) / Mathf.Max(1f, coordRange * 2f));
                    Vector3 mv = toE * (1f - wide * 0.6f) + side * (0.45f + wide * 0.9f);
                    return new Directive { active = true, move = mv.normalized + keep * 0.4f, pace = 1f, faceMove = true };
                }
                case SquadOrder.Hold:
                    if (dist <= coordRange) return none;
                    if (spread > 4f * sc) return new Directive { active = true, move = toC / spread, pace = 0.6f };
                    // Ranged holders keep their own footwork so they still find a line of fire.
                    if (s.ranged) return none;
                    return new Directive { active = true, move = toE, pace = 0f };
                case SquadOrder.Charge:
                    // The last few metres are the unit's own, so its swing and footwork work.
                    if (dist <= coordRange * 0.35f) return none;
                    return new Directive { active = true, move = toE + keep * 0.3f, pace = 1f, sprint = true, faceMove = true };
                case SquadOrder.FallBack:
                {
                    Vector3 back = OverhaulUnit.Flat(s.objective - u.Position);
                    if (back.magnitude < 1.5f * sc) return new Directive { active = true, move = toE, pace = 0f };
                    return new Directive
                    {
                        active = true, move = back.normalized - toE * 0.3f, pace = 1f,
                        sprint = dist < coordRange * 1.5f, faceMove = true,
                    };
                }
                default:
                    return none;
            }
        }

        /// <summary>Whether a speaker is close enough to the camera for its line to be shown.</summary>
        internal static bool InEarshot(OverhaulUnit u)
        {
            if (u == null) return false;
            Camera cam = Cam;
            if (cam == null) return true;
            float range = Cfg.CalloutRange != null ? Cfg.CalloutRange.Value : 30f;
            return (HeadPoint(u) - cam.transform.position).sqrMagnitude <= range * range;
        }

        /// <summary>A spoken line: shown over the speaker's head for a few seconds.</summary>
        internal static void SayAt(OverhaulUnit u, string text)
        {
            if (inst == null || u == null || string.IsNullOrEmpty(text)) return;
            float now = Time.unscaledTime;
            // A new line from the same speaker replaces the old one.
            for (int i = inst.lines.Count - 1; i >= 0; i--)
                if (inst.lines[i].u == u) inst.lines.RemoveAt(i);
            if (inst.lines.Count >= 24) inst.lines.RemoveAt(0);
            // Longer lines stay up longer: 2.2 s plus 0.05 s a letter, at most 4.5 s.
            inst.lines.Add(new Line { u = u, text = text, born = now, until = now + Mathf.Min(4.5f, 2.2f + text.Length * 0.05f) });
        }

        private static Vector3 HeadPoint(OverhaulUnit u)
        {
            float sc = Mathf.Max(0.5f, u.Scale);
            if (u.data != null && u.data.head != null) return u.data.head.position + Vector3.up * 0.35f * sc;
            return u.Position + Vector3.up * 1.1f * sc;
        }

        void Update()
        {
            if (!Active)
            {
                if (squads.Count > 0) Disband();
                return;
            }
            float now = Time.time;
            if (now < nextPlan) return;
            nextPlan = now + 0.5f;
            Prune();
            Form();
            for (int i = 0; i < squads.Count; i++) Plan(squads[i], now);
        }

        private void Disband()
        {
            squads.Clear();
            squadOf.Clear();
        }

        // Animals keep out of squads: they neither call orders nor take them.
        private static bool Eligible(OverhaulUnit u)
        {
            return u != null && u.IsAlive && u.unit != null && u.torso != null && !u.IsArtillery
                && !u.unit.IsRider && !u.brain.IsPossessed && !u.IsBeast;
        }

        // Drops the dead and the gone, hands leadership on and dissolves empty squads.
        private void Prune()
        {
            for (int i = squads.Count - 1; i >= 0; i--)
            {
                Squad s = squads[i];
                for (int k = s.members.Count - 1; k >= 0; k--)
                {
                    OverhaulUnit m = s.members[k];
                    if (Eligible(m)) continue;
                    s.members.RemoveAt(k);
                    if (m != null) squadOf.Remove(m);
                }
                if (s.members.Count == 0) { squads.RemoveAt(i); continue; }
                if (s.leader == null || !s.members.Contains(s.leader)) s.leader = PickLeader(s);
            }
            // Registry entries of destroyed units.
            if (squadOf.Count > 0)
            {
                loose.Clear();
                foreach (var kv in squadOf) if (kv.Key == null || !kv.Value.members.Contains(kv.Key)) loose.Add(kv.Key);
                for (int i = 0; i < loose.Count; i++) squadOf.Remove(loose[i]);
            }
        }

        // The healthiest member closest to the middle leads.
        private static OverhaulUnit PickLeader(Squad s)
        {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < s.members.Count; i++) c += s.members[i].Position;
            c /= s.members.Count;
            OverhaulUnit best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < s.members.Count; i++)
            {
                OverhaulUnit m = s.members[i];
                float hp = m.data.maxHealth > 0f ? m.data.health / m.data.maxHealth : 1f;
                float score = hp * 10f - OverhaulUnit.Flat(m.Position - c).magnitude;
                if (score > bestScore) { bestScore = score; best = m; }
            }
            return best;
        }

        // Loose units join a nearby squad of their team and kind, or band together into a new one.
        private void Form()
        {
            loose.Clear();
            var all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                if (Eligible(u) && !squadOf.ContainsKey(u)) loose.Add(u);
            }
            for (int i = 0; i < loose.Count; i++)
            {
                OverhaulUnit u = loose[i];
                if (u == null || squadOf.ContainsKey(u)) continue;
                int team = HeroDirector.TeamOf(u);
                bool ranged = u.brain.IsRanged;
                float sc = Mathf.Max(0.5f, u.Scale);
                Squad join = null;
                float best = JoinRange * sc;
                for (int k = 0; k < squads.Count; k++)
                {
                    Squad s = squads[k];
                    if (s.team != team || s.ranged != ranged || s.members.Count >= MaxSquad || s.order == SquadOrder.FallBack) continue;
                    float d = OverhaulUnit.Flat(s.centroid - u.Position).magnitude;
                    if (d < best) { best = d; join = s; }
                }
                if (join != null) { Add(join, u); continue; }
                // A new squad needs at least one more loose unit of the same team and kind close by.
                Squad made = null;
                for (int k = i + 1; k < loose.Count; k++)
                {
                    OverhaulUnit o = loose[k];
                    if (o == null || squadOf.ContainsKey(o) || HeroDirector.TeamOf(o) != team || o.brain.IsRanged != ranged) continue;
                    if (OverhaulUnit.Flat(o.Position - u.Position).magnitude > JoinRange * sc) continue;
                    if (made == null)
                    {
                        made = new Squad
                        {
                            id = ++nextId, team = team, ranged = ranged, order = SquadOrder.Advance,
                            orderSince = Time.time, scale = sc, side = Random.value < 0.5f ? -1 : 1,
                        };
                        squads.Add(made);
                        Add(made, u);
                        made.leader = u;
                    }
                    Add(made, o);
                    if (made.members.Count >= MaxSquad) break;
                }
                if (made != null) Centre(made);
            }
        }

        private void Add(Squad s, OverhaulUnit u)
        {
            s.members.Add(u);
            s.startCount++;
            squadOf[u] = s;
            u.brain.OnJoinSquad(s);
        }

        private static void Centre(Squad s)
        {
            Vector3 c = Vector3.zero;
            float sc = 0f, reach = 0f;
            for (int i = 0; i < s.members.Count; i++)
            {
                OverhaulUnit m = s.members[i];
                c += m.Position;
                sc += m.Scale;
                reach += m.unit != null ? m.unit.m_AttackDistance : 2f;
            }
            int n = Mathf.Max(1, s.members.Count);
            s.centroid = c / n;
            s.scale = Mathf.Max(0.5f, sc / n);
            s.range = Mathf.Max(1f, reach / n);
        }

        // Reads the fight around the squad and picks its order.
        private void Plan(Squad s, float now)
        {
            Centre(s);
            // The nearest enemy, and how many enemies and friends stand within 15 m.
            float sc = s.scale;
            float best = float.MaxValue;
            Vector3 bestPos = s.centroid;
            bool bestRanged = false;
            int enemies = 0, friends = 0;
            var all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit o = all[i];
                if (o == null || !o.IsAlive || o.unit == null || o.torso == null) continue;
                float d = OverhaulUnit.Flat(o.Position - s.centroid).magnitude;
                if (HeroDirector.TeamOf(o) == s.team)
                {
                    if (d < 15f * sc) friends++;
                    continue;
                }
                if (d < 15f * sc) enemies++;
                if (d < best) { best = d; bestPos = o.Position; bestRanged = o.brain.IsRanged; }
            }
            s.nearestEnemy = best;
            s.nearestEnemyPos = bestPos;
            Vector3 toE = OverhaulUnit.Flat(bestPos - s.centroid);
            if (toE.sqrMagnitude > 0.01f) s.facing = toE.normalized;

            SquadOrder want = Choose(s, now, best, enemies, friends, bestRanged);
            if (want != s.order) SetOrder(s, want, now);

            // Where the order heads.
            switch (s.order)
            {
                case SquadOrder.FallBack:
                    if (s.fallbackTo != null && s.fallbackTo.members.Count > 0)
                        s.objective = s.fallbackTo.centroid;
                    break;
                case SquadOrder.Flank:
                    s.objective = s.flankFocus;
                    s.moveDir = s.facing;
                    break;
                default:
                    s.objective = bestPos;
                    s.moveDir = s.facing;
                    break;
            }
            // With Formations on the squad advances together: stragglers more than 6 m behind
            // the leader slow the rest.
            s.pace = s.ranged ? 0.8f : 1f;
            if (Cfg.Formations.Value && s.leader != null && s.order == SquadOrder.Advance)
                for (int i = 0; i < s.members.Count; i++)
                {
                    float behind = Vector3.Dot(s.leader.Position - s.members[i].Position, s.facing);
                    if (behind > 6f * sc) { s.pace = 0.55f; break; }
                }
            s.planned = true;
        }

        private static SquadOrder Choose(Squad s, float now, float dist, int enemies, int friends, bool enemyRanged)
        {
            float sc = s.scale;
            float held = now - s.orderSince;
            if (dist == float.MaxValue) return SquadOrder.Hold;
            int alive = s.members.Count;
            float losses = s.startCount > 0 ? 1f - (float)alive / s.startCount : 0f;

            // Falling back runs its course: until the squad has reached its rally point, at
            // least five seconds, then it regroups where it stands.
            if (s.order == SquadOrder.FallBack)
            {
                bool there = OverhaulUnit.Flat(s.centroid - s.objective).magnitude < 3f * sc;
                if (held < 5f || (!there && held < 12f && dist < 30f * sc)) return SquadOrder.FallBack;
                return SquadOrder.Hold;
            }
            // Half the squad lost and the enemy as many or more close by: fall back.
            if (Cfg.Retreats.Value && losses >= 0.5f && enemies >= alive && dist < 25f * sc && held > 2f)
                return SquadOrder.FallBack;

            float contact = Mathf.Max(3f * sc, s.range * 1.6f);
            if (s.ranged)
                // Shooters stand and fire once the enemy is in reach; otherwise they move up.
                return dist <= Mathf.Max(8f * sc, s.range * 1.1f) ? SquadOrder.Hold : SquadOrder.Advance;

            if (dist <= contact) return SquadOrder.Engage;
            // A regrouping squad holds briefly before it moves again.
            if (s.order == SquadOrder.Hold && held < 3f) return SquadOrder.Hold;
            if (Cfg.Charges.Value && dist <= Cfg.ChargeDistance.Value * sc * 1.5f) return SquadOrder.Charge;
            // A flank keeps going while there is room for it, for up to 15 s.
            if (s.order == SquadOrder.Flank && dist > 10f * sc && held < 15f) return SquadOrder.Flank;
            if (Cfg.Flanking.Value && !s.flankTried && dist < 40f * sc && dist > 12f * sc)
            {
                s.flankTried = true;
                // Shooters are worth going round: the chance doubles against them.
                s.flankRanged = enemyRanged;
                float chance = Mathf.Clamp01(Cfg.FlankChance.Value * (enemyRanged ? 2f : 1f));
                if (Random.value < chance) return SquadOrder.Flank;
            }
            return SquadOrder.Advance;
        }

        private void SetOrder(Squad s, SquadOrder order, float now)
        {
            s.order = order;
            s.orderSince = now;
            if (order == SquadOrder.Flank)
            {
                s.flankFocus = s.nearestEnemyPos;
                s.side = Random.value < 0.5f ? -1 : 1;
            }
            if (order == SquadOrder.FallBack)
            {
                // Back towards the nearest friendly squad that is not itself falling back, or
                // straight away from the enemy.
                s.fallbackTo = null;
                float best = 60f * s.scale;
                for (int i = 0; i < squads.Count; i++)
                {
                    Squad o = squads[i];
                    if (o == s || o.team != s.team || o.order == SquadOrder.FallBack) continue;
                    float d = OverhaulUnit.Flat(o.centroid - s.centroid).magnitude;
                    if (d < best) { best = d; s.fallbackTo = o; }
                }
                s.objective = s.fallbackTo != null ? s.fallbackTo.centroid : s.centroid - s.facing * 15f * s.scale;
                HeroDirector.OnFallBack(s);
            }
            if (Plugin.Log != null && Cfg.DebugLog != null && Cfg.DebugLog.Value)
                Plugin.Log.LogInfo("Squad " + s.id + " (team " + s.team + ", " + s.members.Count + "): " + order);
            Shout(s, order, now);
        }

        // The leader calls the order out, now and then: at most every 4 s, and not every time
        // for the quieter orders.
        private static void Shout(Squad s, SquadOrder order, float now)
        {
            OverhaulUnit who = s.leader;
            if (who == null || !Cfg.BattleChatter.Value || now - s.lastShout < 4f) return;
            bool loud = order == SquadOrder.Charge || order == SquadOrder.FallBack;
            if (!loud && Random.value > 0.6f) return;
            if (!InEarshot(who)) return;
            string[] bank;
            switch (order)
            {
                case SquadOrder.Flank: bank = ShoutFlank; break;
                case SquadOrder.Hold: bank = ShoutHold; break;
                case SquadOrder.Charge: bank = ShoutCharge; break;
                case SquadOrder.FallBack: bank = ShoutFallBack; break;
                case SquadOrder.Engage: bank = ShoutEngage; break;
                default: bank = ShoutAdvance; break;
            }
            s.lastShout = now;
            HeroDirector.Say(who, bank);
        }

        void OnGUI()
        {
            if (lines.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = lines.Count - 1; i >= 0; i--)
                if (now >= lines[i].until || lines[i].u == null) lines.RemoveAt(i);
            if (Cfg.Callouts == null || !Cfg.Callouts.Value || lines.Count == 0) return;
            // Drawn in the Repaint pass only.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Camera cam = Cam;
            if (cam == null) return;
            if (style == null)
                style = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            float range = Mathf.Max(1f, Cfg.CalloutRange.Value);
            // A 1080 px screen gives 20 px text at scale 1.
            float baseSize = Mathf.Max(9f, Screen.height / 54f) * Mathf.Clamp(Cfg.CalloutScale.Value, 0.3f, 4f);
            Vector3 camPos = cam.transform.position;
            for (int i = 0; i < lines.Count; i++)
            {
                Line l = lines[i];
                if (l.u.torso == null) continue;
                Vector3 head = HeadPoint(l.u);
                float d = (head - camPos).magnitude;
                if (d > range) continue;
                Vector3 sp = cam.WorldToScreenPoint(head);
                if (sp.z <= 0f) continue;
                // Fades in over a sixth of a second, out over the last half second, and out
                // over the outer quarter of the callout range.
                float fade = Mathf.Clamp01((now - l.born) * 6f) * Mathf.Clamp01((l.until - now) * 2f)
                             * Mathf.Clamp01((range - d) / (range * 0.25f));
                if (fade <= 0.01f) continue;
                style.fontSize = Mathf.RoundToInt(baseSize * Mathf.Lerp(1.15f, 0.7f, d / range));
                Vector2 size = style.CalcSize(new GUIContent(l.text));
                // Rises a little as it ages.
                float x = sp.x - size.x * 0.5f;
                float y = Screen.height - sp.y - size.y - (now - l.born) * 6f;
                style.normal.textColor = new Color(0f, 0f, 0f, 0.75f * fade);
                GUI.Label(new Rect(x + 1.5f, y + 1.5f, size.x + 4f, size.y), l.text, style);
                style.normal.textColor = new Color(1f, 0.96f, 0.85f, fade);
                GUI.Label(new Rect(x, y, size.x + 4f, size.y), l.text, style);
            }
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // AI heroics: bodyguards standing over a downed man, rescuers dragging him to safety or
    // staying with him, avenging their dead, last stands, a sacrifice when a squad falls back,
    // and ally assists. Runs on a throttled pass (every 0.35s, up to 24 units per pass)
    // rather than per frame.
    public class HeroDirector : MonoBehaviour
    {
        // One-shot roll gates, keyed on the downed man or the unit, so each is judged once.
        private readonly HashSet<OverhaulUnit> rolledRescue = new HashSet<OverhaulUnit>();
        private readonly HashSet<OverhaulUnit> rolledGuard = new HashSet<OverhaulUnit>();
        private readonly HashSet<OverhaulUnit> rolledStand = new HashSet<OverhaulUnit>();
        private readonly Dictionary<OverhaulUnit, float> assistRolled = new Dictionary<OverhaulUnit, float>();

        // Cover is rolled once per unit within a 4s window.
        private readonly Dictionary<OverhaulUnit, float> coverRolled = new Dictionary<OverhaulUnit, float>();

        // Per-team centre this tick (average alive position), used by the self-preservation bias
        // in SafePoint. Empty until the first pass has tallied; SafePoint then does without it.
        private readonly Dictionary<int, Vector3> teamCentre = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, int> teamCount = new Dictionary<int, int>();

        // One-shot per downed man (2s gate): stay near him when nobody else is around.
        private readonly Dictionary<OverhaulUnit, float> nearRolled = new Dictionary<OverhaulUnit, float>();

        // Speech banks.
        public static readonly string[] SayRescue =
        {
            "I've got you!", "Hang on, I'm here!", "Stay with me!", "Get him out of here!",
            "Don't you die on me!", "I'm not leaving you!",
        };
        public static readonly string[] SayGuard =
        {
            "Stay down! I've got you!", "Nobody touches him!", "I'm right here!", "Cover him!", "Back off! BACK OFF!",
        };
        public static readonly string[] SaySacrifice =
        {
            "Go! I'll hold them!", "Get out of here! GO!", "I'll buy you time!", "Run! I've got this!",
            "Nobody gets past me!", "For the fallen!",
        };
        public static readonly string[] SayLastStand =
        {
            "Is that all you've got?!", "I'm not done yet!", "Come on then!", "Take me if you can!", "Not like this!",
        };
        public static readonly string[] SayAvenge =
        {
            "You'll pay for that!", "NO! You monster!", "Avenge him!", "I'll kill you!", "For him!",
        };
        // Idle lines for a man standing over a downed ally (sustained comfort), and grief when
        // one dies.
        public static readonly string[] SayComfort =
        {
            "No, no, no... don't die on me!", "Stay with me! Look at me!", "MEDIC! I need a medic here!",
            "Come on, breathe! Breathe!", "You're gonna be fine... you're gonna be fine.", "Don't you close your eyes!",
            "Hold on, help's coming!", "Keep pressure on it!", "Not you too... please...", "Hey! HEY! Stay awake!",
            "I've got you, I've got you...", "You're going home, you hear me?", "Don't you dare die on me!",
            "Somebody help him!", "It's gonna be okay... it's gonna be okay.", "Look at me. You're okay. You're okay.",
            "Shh, shh... I'm here.", "Just breathe, alright? Just breathe.",
        };
        public static readonly string[] SayGrief =
        {
            "NOOOO!", "No... no, no, no...", "He's gone...", "No! NO!", "Damn it... DAMN IT!", "I'm sorry... I'm so sorry...", "Why?!",
        };
        public static readonly string[] SayGetOff =
        {
            "Get away from him!", "Back off!", "Not him!", "You want him? Come through me!",
        };
        public static readonly string[] SayInCover =
        {
            "In cover!", "Behind the wall!", "Covering fire!", "Keep your heads down!", "I've got a position!", "Suppressing!",
        };
        public static readonly string[] SayTakeCover =
        {
            "Take cover!", "Get down!", "Find cover!", "I'm hit, I'm getting down!", "Cover! Cover!",
        };
        public static readonly string[] SayPain =
        {
            "Argh!", "I'm hit!", "Agh! God!", "AAAGH!", "I'm hit! I'm hit!", "It hurts!", "Ugh...", "Son of a...!", "Augh!", "Dammit!",
        };
        public static readonly string[] SayPainArm =
        {
            "My arm!", "Argh, my arm!", "I can't feel my arm!", "They got my arm!",
        };
        public static readonly string[] SayPainLeg =
        {
            "My leg! My leg!", "I can't walk!", "Argh, my leg!", "They got my leg!",
        };
        public static readonly string[] SayDowned =
        {
            "Help... help me...", "Medic...", "I can't feel my legs...", "I don't wanna die...", "It's so cold...", "Mom...",
            "Somebody... please...", "Tell my family...", "I can't see...", "Is it bad? Is it bad?", "Don't leave me here...", "I'm sorry...",
        };
        public static readonly string[] SayManDownNear =
        {
            "Man down!", "MEDIC!", "He's hit! He's hit!", "Man down, man down!", "Get him out of there!",
        };
        public static readonly string[] SayKill =
        {
            "Got one!", "He's down!", "Target down!", "Stay down!", "One less!", "Got him!",
        };
        public static readonly string[] SayAssist =
        {
            "I'm coming!", "Hold on, I'm with you!", "Two on one? Not today!", "Got your back!", "Help him!",
        };

        // Lines from friends further off a downed man.
        public static readonly string[] SayComfortFar =
        {
            "Hang in there!", "It's gonna be okay!", "Stay down, we'll get you!", "Hold on, buddy!", "Don't you quit on me!",
            "Medic! Man down!", "You're gonna make it!", "Stay with us!",
        };

        // Reused buffer for enemy queries (main thread only) to avoid per-call allocations.
        private static readonly List<OverhaulUnit> near = new List<OverhaulUnit>(32);

        private static float nextChatter;   // everyone's one shared breather against fast-kill spam

        // Gated entry for every spontaneous line from this file.
        private static bool On
        {
            // This one gate covers all spontaneous lines and acts, and its turning off triggers
            // the reset in Update.
            get { return (Cfg.AIEnabled.Value && Cfg.Heroics.Value) && OverhaulManager.InBattle; }
        }

        // Spontaneous chatter, throttled, only when someone's around to hear it.
        internal static void Chatter(OverhaulUnit who, string[] lines, float chance)
        {
            if (who == null || who.Mute || !On || !Cfg.BattleChatter.Value || Time.unscaledTime < nextChatter) return;
            // A chance of 1 always passes, and a chance of 0 passes only if Random.value returns
            // exactly 0.
            if (Random.value > chance) return;
            if (!SquadCommander.InEarshot(who)) return;
            // The timer is static and shared by all speakers, so after any line everyone stays
            // quiet for 0.45s.
            nextChatter = Time.unscaledTime + 0.45f;
            Say(who, lines);
        }

        // Wounded-grunt reeling: generic pain goes through Voice, limb-specific lines through Chatter.
        internal static void Pain(OverhaulUnit u, float frac, int limb)
        {
            // Hits under 20% of the scale never produce a pain line.
            if (frac < 0.2f) return;
            var b = limb == 1 || limb == 2 ? SayPainLeg : limb == 3 || limb == 4 ? SayPainArm : SayPain;
            // Frac 0.5 gives 0.25, frac 0.9 clamps to 0.35, and frac 0.2 gives the 0.1 floor.
            float tr = Mathf.Clamp(frac * 0.5f, 0.1f, 0.35f);
            if (b == SayPain) u.Voice(OverhaulUnit.Line.Hurt, b, tr);
            else Chatter(u, b, tr * u.TalkMul);
        }

        // The squad: when a man goes down a nearby squadmate shouts, so the squad reads as a
        // unit reacting to one of its own.
        internal static void ManDown(OverhaulUnit down)
        {
            if (!On || down == null) return;
            // This local `near` hides the static query buffer inside this method.
            var near = ClosestReadyFriend(down, 12f * down.Scale, 0f);   // only someone who can actually cover
            if (near != null) Chatter(near, SayManDownNear, 0.6f);
        }

        void Awake()
        {
            inst = this;
            OverhaulManager.UnitDied += OnUnitDied;
        }

        void OnDestroy() { OverhaulManager.UnitDied -= OnUnitDied; }

        /// <summary>
        /// A value of -1 marks a registry entry with no underlying unit.
        /// </summary>
        internal static int TeamOf(OverhaulUnit u) { return u.unit != null ? (int)u.unit.Team : -1; }

        // The live instance, for the team centres used by SafePoint.
        private static HeroDirector inst;

        internal static void Say(OverhaulUnit who, string[] lines)
        {
            if (who != null && who.Mute) return;   // AnimalsSilent: animals say nothing
            // Random.Range with ints excludes the upper bound, so every index is reachable. Each
            // bank must be non-empty.
            SquadCommander.SayAt(who, lines[Random.Range(0, lines.Length)]);
        }

        // A point to shepherd someone toward: `dist` from u, biased away from every enemy
        // within 30m (closer ones weigh more) with a touch of pull back toward his own
        // team's centre (self-preservation). Directly behind u if there's no enemy to run from.
        internal static Vector3 SafePoint(OverhaulUnit u, float dist)
        {
            Vector3 p = u.Position, pull = Vector3.zero;
            foreach (var e in OverhaulUnit.All) {
                if (e == null || !e.IsAlive || e.unit == null || u.unit == null || e.unit.Team == u.unit.Team) continue;
                if (e.torso == null) continue;   // registry entry alive while body not
                Vector3 dx = OverhaulUnit.Flat(p - e.Position);
                float d2 = dx.sqrMagnitude;
                // Each enemy term is dx/d², so its length is 1/d. An enemy at 5m weighs 0.2 and
                // one at 20m weighs 0.05. 900 is 30² for the 30m reach, and the 0.01 floor skips
                // an enemy standing on the same spot, which would divide by nearly zero.
                if (d2 < 900f && d2 > 0.01f) pull += dx / d2;
            }
            // The team-centre pull is a fixed 0.05 against enemy terms of 1/d. A single enemy at
            // 10m weighs 0.1 and outweighs it, so the centre only steers when enemies are far off
            // or their pulls cancel out.
            if (inst != null && inst.teamCentre.TryGetValue(TeamOf(u), out Vector3 c)) {
                Vector3 dx = OverhaulUnit.Flat(c - p);
                if (dx.sqrMagnitude > 1f) pull += dx.normalized * 0.05f;
            }
            // With no enemy pull and no centre pull, fall back to straight behind the man's facing
            // so the result still has a direction to normalise.
            if (pull.sqrMagnitude < 1e-6f) pull = -OverhaulUnit.Flat(u.torso.transform.forward);
            return p + pull.normalized * dist;
        }

        internal static OverhaulUnit NearestEnemy(OverhaulUnit u, Vector3 p, float range)
        {
            OverhaulUnit best = null; float bd = range * range;
            near.Clear();
            OverhaulManager.Query(p, range, near);
            foreach (var e in near) {
                if (e == null || !e.IsAlive || e.unit == null || u.unit == null || e.unit.Team == u.unit.Team) continue;
                float d = OverhaulUnit.Flat(e.Position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        private static int EnemiesNear(OverhaulUnit u, Vector3 p, float range, out OverhaulUnit biggest)
        {
            biggest = null; float bs = 0f; int n = 0;
            near.Clear();
            OverhaulManager.Query(p, range, near);
            foreach (var e in near) {
                if (e == null || !e.IsAlive || e.unit == null || u.unit == null || e.unit.Team == u.unit.Team) continue;   // queries aren't IsAlive-filtered
                n++;
                // Scale² differences beat the 0.1 jitter except near ties. Scales 1.0 and 1.1
                // differ by 0.21, so the bigger one always wins.
                float s = e.Scale * e.Scale + Random.value * 0.1f;   // jitter so equal-size ties don't always pick registry order
                if (s > bs) { bs = s; biggest = e; }
            }
            return n;
        }

        internal static int ActCount(int team, HeroAct act)
        {
            int n = 0;
            for (int i = 0; i < OverhaulUnit.All.Count; i++) { var x = OverhaulUnit.All[i]; if (x != null && x.Act == act && TeamOf(x) == team) n++; }
            return n;
        }

        // A man who can take a heroic act: alive, on foot, not already busy, not crippled.
        // Drivers are only allowed while crouched.
        internal static bool Ready(OverhaulUnit u)
        {
            // All of these must hold, so a single disqualifier keeps a man out of every heroic
            // act.
            return u != null && u.IsAlive && !u.IsArtillery && !u.InAct && !u.InMood &&
                (!u.Driving || u.Crouched) && u.unit != null && !u.unit.IsRider && u.torso != null && !u.LegsGone && !u.Maimed && u.data.isGrounded;
        }

        void Update()
        {
            if (!On)
            {
                // After battle ends, the reset runs once, then the early return keeps later frames
                // cheap.
                if (!wasBattle) return;
                wasBattle = false;
                rolledRescue.Clear(); rolledGuard.Clear(); rolledStand.Clear();
                assistRolled.Clear(); coverRolled.Clear(); nearRolled.Clear();
                Cover.ClearAll();
                // Running acts are ended so nobody carries an act into the next battle.
                foreach (var u in OverhaulUnit.All) if (u != null && u.InAct) u.EndAct();
                return;
            }
            wasBattle = true;
            // One pass per 0.35s, and at most 24 units judged per pass (ring cursor).
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.35f;
            var all = OverhaulUnit.All;
            if (all.Count == 0) return;
            Tally(all);
            for (int i = 0; i < all.Count; i++)
            {
                var d = all[i];
                // Downed men are all checked every pass, not limited by the 24-unit cap.
                if (d != null && d.Downed && d.DraggedBy == null) ConsiderDowned(d);   // being dragged = already in rescue
            }
            int n = Mathf.Min(all.Count, 24);
            for (int i = 0; i < n; i++)
            {
                // The cursor advances before each read and wraps on the current count, so a
                // shrunken list never indexes past its end. With 10 units and n = 10, every unit
                // is judged exactly once per pass.
                cursor = (cursor + 1) % all.Count;
                var u = all[cursor];
                if (Ready(u)) ConsiderUnit(u);
            }
        }

        private int cursor;
        private float nextTick;
        private bool wasBattle;   // true → the next pass outside battle clears the roll gates and ends running acts

        // Per-team alive count and centre for this pass.
        private void Tally(List<OverhaulUnit> all)
        {
            teamCentre.Clear(); teamCount.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                var u = all[i];
                if (u == null || !u.IsAlive || u.torso == null) continue;
                int t = TeamOf(u);
                teamCentre.TryGetValue(t, out var c); teamCount.TryGetValue(t, out var n);
                teamCentre[t] = c + u.Position; teamCount[t] = n + 1;
            }
            // Copy the keys first, because writing to teamCentre while enumerating its
            // dictionary's key collection would throw.
            var keys = new List<int>(teamCount.Keys);
            // Max(1, …) only guards the division, since every counted key has at least one unit.
            foreach (var k in keys) teamCentre[k] /= Mathf.Max(1, teamCount[k]);
        }

        private void NearbyComfort(OverhaulUnit down)
        {
            float now = Time.time;
            // The stamp is written before the comforted/dragged check, so even a skipped man is
            // looked at again only after 2s.
            if (nearRolled.TryGetValue(down, out float prev) && now - prev < 2f) return;   // re-roll once per 2s
            nearRolled[down] = now;
            float s = down.Scale;
            Vector3 p = down.Position;
            if (down.ComfortedBy != null || down.DraggedBy != null) return;
            bool enemyNear = NearestEnemy(down, p, 6f * s) != null;
            var near = ClosestReadyFriend(down, 3.5f * s, 0.3f);
            if (!enemyNear && near != null && NearestEnemy(near, near.Position, 5f * s) == null &&
                Random.value < Mathf.Clamp(Cfg.ComfortChance.Value * 2f, 0f, 0.6f) &&
                ActCount(TeamOf(down), HeroAct.Comfort) < 2)
            {
                near.Why("closest healthy friend of downed " + OverhaulUnit.Short(down) + ", no enemy within 6m");
                near.StartAct(HeroAct.Comfort, down, null, 10f);
            }
            else
            {
                var far = ClosestReadyFriend(down, 9f * s, 0f);   // otherwise just one witness line
                if (far != null) Chatter(far, SayComfortFar, 0.35f);
            }
        }

        private void ConsiderDowned(OverhaulUnit down)
        {
            // When helping the downed is tied to the director and drag-to-cover is off, outside
            // direction only the lighter comfort path runs.
            if (Cfg.HelpDownedOnlyWithDirector.Value && !Cfg.DragToCover.Value && !Cinematics.Directing) { NearbyComfort(down); return; }
            int team = TeamOf(down);
            float s = down.Scale;
            Vector3 p = down.Position;
            // Rescue: the first time this downed man is noticed with a friend near, roll once
            // for that squadmate to drag him out or stay with him.
            if (!rolledRescue.Contains(down))
            {
                var rescuer = ClosestReadyFriend(down, 11f * s, 0.4f);
                if (rescuer != null)
                {
                    // The gate is set only once a rescuer is found, so a man downed with nobody
                    // near is retried on later passes. A failed roll here still falls through to
                    // the bodyguard check below.
                    rolledRescue.Add(down);
                    bool armed = NearestEnemy(down, p, 8f * s) != null;
                    float rc = Cfg.RescueChance.Value;
                    if (Cfg5.On)   // a ranged enemy within 30m also counts as a threat; the rescuer's confidence and suppression scale the chance
                    {
                        var rg = NearestEnemy(down, p, 30f * s);
                        if (rg != null && rg.brain.IsRanged) { armed = true; rc *= 1.5f; }
                        // Confidence 0..1 maps to 0.5..1.3, and heavy suppression (>0.75) cuts the
                        // chance to a fifth. For example, with a base of 0.4, a ranged threat
                        // gives 0.6, and confidence 0.5 (×0.9) gives 0.54.
                        rc *= Mathf.Lerp(0.5f, 1.3f, rescuer.Confidence) * (rescuer.Suppression > 0.75f ? 0.2f : 1f);
                    }
                    if (armed && Random.value < rc && ActCount(team, HeroAct.Rescue) < 3)
                    {
                        rescuer.Why("closest friend of downed " + OverhaulUnit.Short(down) + ", enemies within 8m: drag them to safety");
                        rescuer.StartAct(HeroAct.Rescue, down, null, 13f);
                        Say(rescuer, SayRescue);
                        return;
                    }
                    else if (!armed && Random.value < Cfg.ComfortChance.Value && ActCount(team, HeroAct.Comfort) < 2)
                    {
                        rescuer.Why("closest friend of downed " + OverhaulUnit.Short(down) + ", area is quiet");
                        rescuer.StartAct(HeroAct.Comfort, down, null, 14f);
                        return;
                    }
                    else if (!armed && Random.value < Cfg.RescueChance.Value * 0.4f && ActCount(team, HeroAct.Rescue) < 3)   // a quiet area still sometimes gets a rescue
                    {
                        rescuer.Why("closest friend of downed " + OverhaulUnit.Short(down));
                        rescuer.StartAct(HeroAct.Rescue, down, null, 13f);
                        Say(rescuer, SayRescue);
                        return;
                    }
                }
            }
            // Bodyguard: with enemies around, roll once for a squadmate to stand over him
            if (!Cfg.Bodyguards.Value || rolledGuard.Contains(down) || NearestEnemy(down, p, 9f * s) == null) return;
            var guard = ClosestReadyFriend(down, 6f * s, 0.3f);
            if (guard != null)
            {
                rolledGuard.Add(down);
                if (Random.value < 0.35f && ActCount(team, HeroAct.Guard) < 2)
                {
                    guard.Why("enemies near downed " + OverhaulUnit.Short(down) + ", standing over them");
                    guard.StartAct(HeroAct.Guard, down, null, Random.Range(5f, 9f));
                    Say(guard, SayGuard);
                }
            }
        }

        // Nearest ready squadmate of `down` within range, with at least minHealth of his max health.
        internal static OverhaulUnit ClosestReadyFriend(OverhaulUnit down, float range, float minHealth)
        {
            OverhaulUnit best = null; float bd = range * range;
            Vector3 p = down.Position;
            foreach (var o in OverhaulUnit.All)
            {
                // minHealth is a fraction of max health, so 0.4 requires at least 40%. Units with
                // no max health are never chosen.
                if (o == down || !Ready(o) || down.unit == null || o.unit.Team != down.unit.Team || o.data.maxHealth <= 0f || o.data.health < o.data.maxHealth * minHealth) continue;
                float d = OverhaulUnit.Flat(o.Position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        private void ConsiderUnit(OverhaulUnit u)
        {
            int team = TeamOf(u);
            float s = u.Scale;
            Vector3 p = u.Position;
            // A zero max health counts as full health here.
            float hp = u.data.maxHealth > 0f ? u.data.health / u.data.maxHealth : 1f;
            bool melee = !u.brain.IsRanged;

            // Cover: ranged men, and badly hurt melee men
            if (Cfg.UseCover.Value && (!melee || hp < 0.35f))
            {
                // Ranged men handled by the fire-position system are left to it.
                if (melee || !Cfg.FirePositions.Value || !Cfg.TacticsEnabled.Value || u.brain.IsPossessed || !(u.Scale <= 1.8f))
                {
                    if (!coverRolled.TryGetValue(u, out float ft) || Time.time - ft > 4f)
                    {
                        // The stamp is written before the enemy search, so even a unit with no
                        // enemy in range waits 4s before the next cover check.
                        coverRolled[u] = Time.time;   // judged once per 4s window, hit or miss
                        var nr = NearestEnemy(u, p, 35f * s);
                        if (nr != null)
                        {
                            float d = OverhaulUnit.Flat(nr.Position - p).magnitude;
                            // Reach is at least 4m × scale, even for units whose attack distance
                            // is shorter.
                            float rmax = Mathf.Max(4f * s, u.unit.m_AttackDistance);
                            // Badly hurt units hide only when the enemy is beyond 5m × scale, and
                            // only 60% of the time.
                            if (hp < 0.35f && d > 5f * s && Random.value < 0.6f)
                            {
                                if (Cover.Find(u, nr.Position, 9f * s, false, 0f, out var cp))
                                {
                                    u.Why("badly hurt (" + (hp * 100f).ToString("0") + "%), hiding from " + OverhaulUnit.Short(nr));
                                    u.StartCover(cp, 12f);
                                    Chatter(u, SayTakeCover, 0.6f);
                                    return;
                                }
                            }
                            else if (!melee && d < rmax * 1.5f && d > 5f * s && Cover.Find(u, nr.Position, 8f * s, true, Mathf.Min(rmax * 0.85f, d), out var fp))
                            {
                                u.Why("found cover I can shoot from, " + d.ToString("0") + "m from " + OverhaulUnit.Short(nr));
                                u.StartCover(fp, Random.Range(12f, 22f));
                                Chatter(u, SayTakeCover, 0.25f);
                                return;
                            }
                        }
                    }
                }
            }

            // Last stand: once per melee unit, while engaged.
            if (Cfg.Sacrifices.Value && melee && !rolledStand.Contains(u))
            {
                var nr = EnemiesNear(u, p, 8f * s, out var big);
                teamCount.TryGetValue(team, out int ours); int theirs = 0;
                foreach (var kv in teamCount) if (kv.Key != team) theirs += kv.Value;
                // Desperate needs both under 25% health and at least two enemies within 8m.
                bool desperate = hp < 0.25f && nr >= 2;
                // Only counts from this pass's tally are used, for example 10 alive on our side
                // against 30 or more in total from all other teams. Team -1 (no unit) is tallied
                // like any other key.
                bool outnumbered = ours > 0 && theirs >= ours * 3 && nr >= 1;
                if ((desperate || outnumbered) && big != null)
                {
                    // The gate is set whether or not the 30% roll hits, so each unit gets one
                    // last-stand chance per battle.
                    rolledStand.Add(u);
                    if (Random.value < 0.3f)
                    {
                        u.Why(desperate ? "almost dead with " + nr + " enemies around" : "my team is outnumbered 3 to 1");
                        u.StartAct(HeroAct.LastStand, null, big, 6f);
                        Say(u, SayLastStand);
                        return;
                    }
                }
            }

            // Ally assist: a man with no enemy close goes to help a squadmate fighting 2+ enemies.
            if (Cfg.AssistAllies.Value && NearestEnemy(u, p, 3.5f * s) == null)
            {
                near.Clear();
                OverhaulManager.Query(p, 12f * s, near);
                // Iterate a copy, because EnemiesNear inside the loop clears and refills the
                // shared `near` buffer.
                foreach (var o in near.ToArray())
                {
                    if (o == u || o == null || !o.IsAlive || o.unit == null || TeamOf(o) != team) continue;
                    // The 4s gate is keyed on the ally being helped, not on the helper.
                    if (assistRolled.TryGetValue(o, out float t) && Time.time - t < 4f) continue;
                    var en = EnemiesNear(o, o.Position, 2.6f * o.Scale, out var en2);
                    if (en < 2 || en2 == null) continue;
                    // After the first ally who qualifies is judged, the loop stops, so one unit
                    // assists at most one ally per pass.
                    assistRolled[o] = Time.time;   // judged once per ally, hit or miss
                    if (Random.value < 0.45f && ActCount(team, HeroAct.Assist) < 4)
                    {
                        u.Why(OverhaulUnit.Short(o) + " is fighting 2+ enemies and I'm free");
                        u.StartAct(HeroAct.Assist, o, en2, 6f);
                        if (Random.value < 0.6f) Say(u, SayAssist);
                    }
                    break;
                }
            }
        }

        private void OnUnitDied(OverhaulUnit dead)
        {
            if (!On || !Cfg.Avenge.Value || dead == null || dead.unit == null) return;
            // Who killed him: his last damager
            OverhaulUnit killer = null;
            if (dead.LastDamager != null && dead.LastDamager.data != null)
                killer = dead.LastDamager.data.GetComponent<OverhaulUnit>();
            if (killer != null && killer.IsAlive) Chatter(killer, SayKill, 0.15f);
            // If the last damager is unknown or already dead, the nearest living enemy within 6m
            // stands in as the killer.
            if (killer == null || !killer.IsAlive) killer = NearestEnemy(dead, dead.Position, 6f * dead.Scale);
            if (killer == null) return;
            // A nearby able melee squadmate may avenge him
            near.Clear();
            OverhaulManager.Query(dead.Position, 6f * dead.Scale, near);
            // Iterate a snapshot so the loop does not depend on the shared buffer staying
            // unchanged while acts start.
            foreach (var o in near.ToArray())
            {
                // Avengers must be melee and above 55% health.
                if (o == dead || !Ready(o) || TeamOf(o) != TeamOf(dead) || o.brain.IsRanged || o.data.health <= o.data.maxHealth * 0.55f) continue;
                if (Random.value < 0.22f)
                {
                    o.Why(OverhaulUnit.Short(dead) + " was just killed next to me");
                    o.StartAct(HeroAct.Avenge, dead, killer, 5f);
                    Say(o, SayAvenge);
                    return;
                }
            }
        }

        // Called when a squad falls back: the squad's healthiest melee member may set himself
        // between them and the enemy while they pull out.
        internal static void OnFallBack(Squad s)
        {
            // 65% of fallbacks proceed. Squads of one never sacrifice.
            if (!On || !Cfg.Sacrifices.Value || s == null || s.members.Count < 2 || Random.value > 0.65f) return;
            OverhaulUnit best = null; float bh = 0f;
            foreach (var u in s.members)
                if (Ready(u) && !u.brain.IsRanged && u.data.maxHealth > 0) { float h = u.data.health / u.data.maxHealth; if (h > bh) { bh = h; best = u; } }
            // The healthiest member must be at least 30% health.
            if (best == null || bh < 0.3f) return;
            var e = NearestEnemy(best, best.Position, 25f * best.Scale);
            if (e == null) return;
            best.Why("my squad is falling back and I'm the healthiest");
            best.StartAct(HeroAct.Sacrifice, null, e, 8f);
            Say(best, SaySacrifice);
        }
    }
}

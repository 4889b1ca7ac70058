/*
 * Runs two periodic squad behaviours over TeamCache.Teams while a battle is on and both the AI and
 * physics options are enabled. One pairs wounded units with a nearby teammate who can treat them.
 * The other gathers nearby units of the same kind into shaped formations that face the nearest
 * enemy. Tick is the entry point and must be called repeatedly; each behaviour runs at most every
 * half second on its own timer, and an exception is logged rather than propagated. Formation work
 * reuses static lists and sets across calls, so it is not reentrant, and Clear empties the
 * call-out history and those scratch collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Tactics across units: squad crew keep the wounded alive, and squads hold
    // their ground instead of thinning out or running.
    static class CombatDirector
    {
        /// <summary>
        /// Time.time deadlines for the next medic pass and the next formation pass; both start at
        /// zero, so the first qualifying Tick runs both.
        /// </summary>
        static float nextTick, nextFormation;
        static int errors;

        public static void Tick()
        {
            // When disabled, the timers are left untouched, so a pass whose deadline has gone by
            // runs as soon as the conditions hold again.
            if (!OverhaulManager.InBattle || !Cfg.AIEnabled.Value || !Cfg.PhysicsEnabled.Value) return;
            float now = Time.time;
            if (now >= nextTick)
            {
                nextTick = now + 0.5f;
                // The deadline moves on even when medics are off or the pass throws, so a failing
                // pass is retried at most twice a second.
                try { if (Cfg.Medics.Value) AssignMedics(now); } catch (Exception e) { Report(e); }
            }
            if (now < nextFormation) return;
            nextFormation = now + 0.5f;
            try { if (Cfg.Formations.Value) Formations(now); } catch (Exception e) { Report(e); }
        }

        static void Report(Exception e)
        {
            // Post-increment means the check sees 0 to 4, so at most five warnings are logged in
            // total; errors is never reset, not even by Clear.
            if (errors++ < 5) Plugin.Log.LogWarning("Combat director: " + e);
        }

        // ---- medics ----

        static int CareCount(int team)
        {
            // Counts units of the team that are currently in a Heal or Rescue act, which is how
            // AssignMedics measures carers already committed.
            int n = 0;
            foreach (OverhaulUnit u in OverhaulUnit.All)
                if (u != null && u.TeamId == team && (u.Act == HeroAct.Heal || u.Act == HeroAct.Rescue)) n++;
            return n;
        }

        static bool Free(OverhaulUnit u)
        {
            // A helper must be alive, grounded and on foot, not mounted, a beast, artillery or
            // possessed, free of acts and moods, with working legs, and above 55% health so it is
            // not nearly as hurt as its patient.
            return u != null && u.IsAlive && !u.IsArtillery && !u.InAct && !u.InMood && u.AIFree
                && u.unit != null && !u.unit.IsRider && !u.IsBeast && !u.brain.IsPossessed
                && !u.LegsGone && !u.Maimed && u.data.isGrounded && u.HealthFrac > 0.55f;
        }

        static void AssignMedics(float now)
        {
            foreach (var kv in TeamCache.Teams)
            {
                var squad = kv.Value;
                // Treatment needs a patient and at least one other member.
                if (squad.Count < 2) continue;
                // cap is at least one even if MaxRescuers is zero or negative; with cap 2 and one
                // carer already working, only one new treatment can start this pass.
                int busy = CareCount(kv.Key), cap = Mathf.Max(1, Cfg.MaxRescuers.Value);
                for (int i = 0; i < squad.Count && busy < cap; i++)
                {
                    var wounded = squad[i];
                    if (wounded == null || wounded.TreatedBy != null
                        || wounded.IsBeast || wounded.InAct || wounded.Mortal) continue;
                    // A wound worth treating: badly hurt, or still bleeding.
                    if (!(wounded.HealthFrac < 0.6f || wounded.BleedRateNow > 0.004f)) continue;
                    // Random.value lies in [0,1], so each qualifying wounded unit has about a 35%
                    // chance per half-second pass of being considered at all.
                    if (UnityEngine.Random.value > 0.35f) continue; // not everyone who can, does
                    // Nobody is treated with an enemy at arm's length.
                    if (TeamCache.NearestEnemy(wounded, out float woundedEnemy) != null
                        && woundedEnemy < 4.5f * wounded.Scale) continue;

                    OverhaulUnit medic = null;
                    // Reach scales with the wounded unit's size; for example, MedicRange 10 and
                    // Scale 1.5 accept helpers up to 15 away.
                    float best = float.MaxValue, reach = Cfg.MedicRange.Value * wounded.Scale;
                    for (int j = 0; j < squad.Count; j++)
                    {
                        var m = squad[j];
                        if (m == wounded || !Free(m) || !m.CanTreat) continue;
                        float d = OverhaulUnit.Flat(m.Position - wounded.Position).magnitude;
                        if (d > reach) continue;
                        // A helper needs a little more clearance from enemies than the patient: 5
                        // times its scale against 4.5.
                        if (TeamCache.NearestEnemy(m, out float medicEnemy) != null
                            && medicEnemy < 5f * m.Scale) continue;
                        // Persona weights bias ranking but not the reach check above: a Caretaker
                        // 8 away ranks as 4 and beats an ordinary medic 5 away, while a Hothead 3
                        // away ranks as 6 and loses to it.
                        if (m.Character == OverhaulUnit.Persona.Caretaker) d *= 0.5f;
                        if (m.Character == OverhaulUnit.Persona.Hothead) d *= 2f;
                        if (d < best) { best = d; medic = m; }
                    }
                    // With no eligible helper, the wounded unit stays untreated and may be picked
                    // again on a later pass.
                    if (medic != null)
                    {
                        medic.Why("closest free medic to wounded " + OverhaulUnit.Short(wounded));
                        medic.BeginTreatment(wounded);
                        // Counting the new carer here keeps the cap honest within this pass.
                        busy++;
                    }
                }
            }
        }

        // ---- squads: hold the line, don't thin out ----

        static readonly List<OverhaulUnit> pool = new List<OverhaulUnit>(64);
        static readonly List<OverhaulUnit> group = new List<OverhaulUnit>(16);
        /// <summary>
        /// Units already placed in a group during the current team's passes, so a unit joins at
        /// most one formation across the ranged and melee passes.
        /// </summary>
        static readonly HashSet<OverhaulUnit> used = new HashSet<OverhaulUnit>();
        /// <summary>
        /// The last time each unit called the form-up line; entries persist until Clear.
        /// </summary>
        static readonly Dictionary<OverhaulUnit, float> formLine = new Dictionary<OverhaulUnit, float>();

        /// <summary>
        /// Groups of fewer than three are never shaped, so a configured size of 2 effectively turns
        /// formations off.
        /// </summary>
        static int MaxFormation => Cfg5.On ? Mathf.Clamp(Cfg5.MaxFormationSize.Value, 2, 12) : 12;

        static void Formations(float now)
        {
            foreach (var kv in TeamCache.Teams)
            {
                var squad = kv.Value;
                if (squad.Count < 3) continue;
                used.Clear();
                // Pass 0 gathers ranged units and pass 1 melee units, so the two kinds never share
                // a formation.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool ranged = pass == 0;
                    pool.Clear();
                    for (int i = 0; i < squad.Count; i++)
                    {
                        var u = squad[i];
                        // Scattering units, big units above scale 2 and mounted or possessed units
                        // are left out of the pool.
                        if (u == null || !u.AIFree || u.brain.IsPossessed || u.IsBeast || u.Scale > 2f
                            || u.brain.IsRanged != ranged || u.IsArtillery || u.unit == null || u.unit.IsRider
                            || u.ScatterUntil >= now) continue;
                        pool.Add(u);
                    }
                    // Greedy clustering: each unused unit, in pool order, seeds a group of unused
                    // units within 7 times its scale, itself included at distance zero.
                    for (int s = 0; s < pool.Count; s++)
                    {
                        var seed = pool[s];
                        if (used.Contains(seed)) continue;
                        group.Clear();
                        float reach = 7f * seed.Scale;
                        for (int i = 0; i < pool.Count; i++)
                        {
                            var u = pool[i];
                            if (used.Contains(u) || OverhaulUnit.Flat(u.Position - seed.Position).magnitude >= reach) continue;
                            group.Add(u);
                            // Units past the cap stay unused and can seed or join a later group.
                            if (group.Count >= MaxFormation) break;
                        }
                        // A group smaller than three is dropped without marking its members, so
                        // they may still join a group seeded later.
                        if (group.Count >= 3)
                        {
                            for (int i = 0; i < group.Count; i++) used.Add(group[i]);
                            Shape(group, ranged, now);
                        }
                    }
                }
            }
        }

        static readonly List<Vector3> slots = new List<Vector3>(16);
        static readonly List<OverhaulUnit> free = new List<OverhaulUnit>(16);

        static void Shape(List<OverhaulUnit> g, bool ranged, float now)
        {
            // Averages position, scale and suppression over the group and keeps the longest attack
            // distance, taking 2 for a member without a unit.
            Vector3 c = Vector3.zero;
            float scale = 0f, supp = 0f, weapon = 0f;
            for (int i = 0; i < g.Count; i++)
            {
                c += g[i].Position;
                scale += g[i].Scale;
                supp += g[i].Suppression;
                weapon = Mathf.Max(weapon, g[i].unit != null ? g[i].unit.m_AttackDistance : 2f);
            }
            c /= g.Count; scale /= g.Count; supp /= g.Count;
            // Distance is measured from the centroid; g[0] only supplies the team.
            var enemy = NearestEnemyTo(g[0], c, out float toEnemy);
            if (enemy == null) return;

            // Ranged groups stop shaping within max(8×scale, 1.15×longest reach), so scale 1 with
            // reach 10 gives 11.5; melee groups stop within 12×scale.
            float holding = ranged ? Mathf.Max(8f * scale, weapon * 1.15f) : 12f * scale;
            if (toEnemy < holding) return; // already at the fight

            bool blast = OverhaulManager.ExplosionNear(c, 6f);
            // High average suppression or an explosion within 6 breaks the group up instead;
            // ScatterUntil keeps members out of the pool for 5 to 7.5 seconds, and FormationUntil
            // 0 drops any slot they held.
            if (supp > Cfg.ScatterThreshold.Value || blast)
            {
                for (int i = 0; i < g.Count; i++)
                {
                    g[i].ScatterUntil = now + UnityEngine.Random.Range(5f, 7.5f);
                    g[i].FormationUntil = 0f;
                }
                OverhaulUnit.ScatterGroup(g, enemy.Position, true, now + 7.5f);
                // Say it once, from one of them, not all of them at once.
                HeroDirector.Chatter(g[UnityEngine.Random.Range(0, g.Count)], OverhaulUnit.SayScatter, 0.8f);
                return;
            }

            Vector3 fwd = OverhaulUnit.Flat(enemy.Position - c);
            // An enemy almost straight above or below the centroid gives no usable facing.
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            // side is the horizontal perpendicular to the facing, the axis the lines spread along.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // Spacing has a floor of 0.8 before scaling; standOff places the front of the shape
            // 2×scale ahead of the centroid.
            float ds = Mathf.Max(0.8f, Cfg.FormationSpacing.Value) * scale;
            float standOff = 2f * scale;

            slots.Clear();
            if (ranged)
            {
                // Two echelon lines with the long axis across the facing. Order
                // along the line by where each one stands now, so nobody has to
                // cross the formation to reach their slot.
                g.Sort((a, b) => Vector3.Dot(a.Position - c, side).CompareTo(Vector3.Dot(b.Position - c, side)));
                // Up to six stand in a single line; bigger squads keep two
                // echelons and split them evenly between the ranks.
                int back = g.Count <= 6 ? g.Count : Mathf.CeilToInt(g.Count / 2f);
                // With 7 units, back is 4: even indices form the front line with idx 0 to 3 and
                // odd indices the rear with idx 0 to 2, shifted half a spacing sideways and 1.1
                // spacings back.
                for (int i = 0; i < g.Count; i++)
                {
                    int line = i % 2;                 // alternate front, rear so order along the line holds
                    int idx = i / 2;
                    int perLine;
                    if (g.Count <= 6) { line = 0; idx = i; perLine = g.Count; }
                    else perLine = line == 0 ? back : g.Count - back;
                    // Centres each line on the centroid: with four per line and spacing 1, idx 0
                    // to 3 give offsets -1.5, -0.5, 0.5 and 1.5.
                    float lat = (idx - (perLine - 1) * 0.5f) * ds + (line == 1 ? ds * 0.5f : 0f);
                    slots.Add(c + fwd * standOff - fwd * line * ds * 1.1f + side * lat);
                }
                // Slots were built in sorted order, so slot i goes to the unit i-th along the side
                // axis.
                for (int i = 0; i < g.Count; i++) Assign(g[i], slots[i], fwd, now);
            }
            else
            {
                // Staggered wedge opening toward the enemy (apex forward, swept
                // back). Pair up left/right edge positions from the apex back.
                slots.Add(c + fwd * standOff);
                // With 4 units the slots are the apex, a left and right pair in row 1, then a lone
                // left slot in row 2, each row 0.8 spacings further back and 0.75 further out.
                int row = 1;
                while (slots.Count < g.Count)
                {
                    slots.Add(c + fwd * (standOff - row * ds * 0.8f) - side * row * ds * 0.75f);
                    if (slots.Count < g.Count)
                        slots.Add(c + fwd * (standOff - row * ds * 0.8f) + side * row * ds * 0.75f);
                    row++;
                }
                // Each soldier takes the nearest free slot, so nobody crosses the
                // whole formation just to reach theirs.
                free.Clear(); free.AddRange(g);
                // Slots are filled in order, apex first, each by the closest unit still free;
                // there are as many slots as units, so everyone gets one.
                for (int s = 0; s < slots.Count; s++)
                {
                    int best = -1; float bd = float.MaxValue;
                    for (int i = 0; i < free.Count; i++)
                    {
                        float d = OverhaulUnit.Flat(free[i].Position - slots[s]).sqrMagnitude;
                        if (d < bd) { bd = d; best = i; }
                    }
                    if (best >= 0) { Assign(free[best], slots[s], fwd, now); free.RemoveAt(best); }
                }
            }

            // One man in the squad calls the line; nobody says it every shaping pass.
            var who = g[UnityEngine.Random.Range(0, g.Count)];
            // A random member calls the line only if it has not done so in the last 25 seconds.
            if (!formLine.TryGetValue(who, out float last) || now - last > 25f)
            {
                formLine[who] = now;
                HeroDirector.Chatter(who, OverhaulUnit.SayFormUp, 0.15f);
            }
        }

        /// <summary>
        /// Accepts only ground whose normal has y of at least 0.6, roughly slopes under 53 degrees,
        /// and checks the straight path at floor height from the unit's current spot.
        /// </summary>
        static void Assign(OverhaulUnit u, Vector3 slot, Vector3 facing, float now)
        {
            // Snap the slot to level enough ground the body fits on.
            if (Nav.Ground(slot + Vector3.up * 2f, 5f, out Vector3 floor, out Vector3 normal)
                && normal.y >= 0.6f && Nav.BodyFits(floor))
            {
                // Only a slot the unit can reach in a straight line from where it stands.
                if (Nav.LineClear(new Vector3(u.Position.x, floor.y, u.Position.z), floor))
                {
                    slot = floor;
                    // The 0.8-second hold outlasts the half-second pass interval, so a group that
                    // keeps qualifying gets a new slot before the old one lapses.
                    u.FormationSlot = slot; u.FormationFacing = facing; u.FormationUntil = now + 0.8f;
                    return;
                }
            }
            u.FormationUntil = 0f; // no walkable ground: hold instead of fighting the walls
        }

        /// <summary>
        /// Compares squared distances over every other team and takes one square root at the end;
        /// dist stays float.MaxValue when no enemy exists.
        /// </summary>
        static OverhaulUnit NearestEnemyTo(OverhaulUnit friend, Vector3 p, out float dist)
        {
            dist = float.MaxValue;
            OverhaulUnit best = null;
            int team = friend.TeamId;
            float bestD = float.MaxValue;
            foreach (var kv in TeamCache.Teams)
            {
                if (kv.Key == team) continue; // same team
                var list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    float d = OverhaulUnit.Flat(list[i].Position - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = list[i]; }
                }
            }
            if (best != null) dist = Mathf.Sqrt(bestD);
            return best;
        }

        /// <summary>
        /// Timers and the error count are left as they are.
        /// </summary>
        public static void Clear()
        {
            formLine.Clear();
            used.Clear();
            pool.Clear();
        }
    }
}

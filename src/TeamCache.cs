/*
 * Groups living units by team id and keeps a list of weapons nobody carries. Team data is rebuilt
 * at most every 0.25 s unless forced, and weapon data every 3 s. Reading Teams, NearestEnemy,
 * LooseWeapons or IsHeld triggers the rebuild lazily, so callers may see results up to that old.
 * Clear resets both timers, so the next read rebuilds at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>Team composition, rebuilt only a few times a second instead of per caller.</summary>
    internal static class TeamCache
    {
        /// <summary>
        /// Maps a team id to its living units that have a torso and unit; the lists belong to the
        /// cache and their contents change on each rebuild.
        /// </summary>
        private static readonly Dictionary<int, List<OverhaulUnit>> teams = new Dictionary<int, List<OverhaulUnit>>();
        /// <summary>
        /// Holds emptied team lists so a rebuild reuses them instead of allocating new ones.
        /// </summary>
        private static readonly Stack<List<OverhaulUnit>> spare = new Stack<List<OverhaulUnit>>();
        private static float nextRefresh;

        public static Dictionary<int, List<OverhaulUnit>> Teams { get { Refresh(); return teams; } }

        public static void Refresh(bool force = false)
        {
            float t = Time.time;
            // After a rebuild at t=10.0, nextRefresh is 10.25, so a call at t=10.1 returns the
            // existing data.
            if (!force && t < nextRefresh) return;
            nextRefresh = t + 0.25f;

            // Each list is emptied and pushed to spare before teams is cleared, so the same List
            // objects are refilled below.
            foreach (var kv in teams)
            {
                kv.Value.Clear();
                spare.Push(kv.Value);
            }
            teams.Clear();

            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit o = all[i];
                if (o == null || !o.IsAlive || o.torso == null || o.unit == null) continue;
                int t2 = o.TeamId;
                List<OverhaulUnit> list;
                if (!teams.TryGetValue(t2, out list))
                {
                    list = spare.Count > 0 ? spare.Pop() : new List<OverhaulUnit>(64);
                    teams[t2] = list;
                }
                list.Add(o);
            }
        }

        /// <summary>Nearest living unit across all other teams.</summary>
        public static OverhaulUnit NearestEnemy(OverhaulUnit me, out float dist)
        {
            Refresh();
            dist = float.MaxValue;
            OverhaulUnit best = null;
            // Returns null with dist still at float.MaxValue when me or its unit is missing, or
            // when no other team has a living unit.
            if (me == null || me.unit == null) return null;
            int team = me.TeamId;
            Vector3 at = me.Position;
            float bestD = float.MaxValue;
            foreach (var kv in teams)
            {
                if (kv.Key == team) continue;
                List<OverhaulUnit> list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    OverhaulUnit o = list[i];
                    if (o == null || !o.IsAlive) continue;
                    // Squared flat distances are compared, so only the winner needs the square
                    // root taken below.
                    float d = OverhaulUnit.Flat(o.Position - at).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = o; }
                }
            }
            if (best != null) dist = Mathf.Sqrt(bestD);
            return best;
        }

        // ---- loose weapons -------------------------------------------------
        // Weapons nobody carries, rebuilt every 3 s: Holdables with a Weapon
        // component that are not held by any living unit.

        private static readonly List<Holdable> loose = new List<Holdable>(64);
        /// <summary>
        /// Holds the instance ids of objects in either hand of any living unit; weapons found here
        /// or flagged held are left out of the loose list.
        /// </summary>
        private static readonly HashSet<int> held = new HashSet<int>();
        private static float nextLoose;

        private static void RefreshLoose()
        {
            float t = Time.time;
            if (t < nextLoose) return;
            nextLoose = t + 3f;
            loose.Clear();
            held.Clear();

            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit o = all[i];
                if (o == null || o.data == null || o.data.Dead) continue;
                HoldingHandler h = o.data.GetComponent<HoldingHandler>();
                if (h == null) continue;
                if (h.rightObject != null) held.Add(h.rightObject.GetInstanceID());
                if (h.leftObject != null) held.Add(h.leftObject.GetInstanceID());
            }

            // Any exception in the scan is swallowed, leaving loose with whatever was added before
            // it.
            try
            {
                Holdable[] all2 = UnityEngine.Object.FindObjectsOfType<Holdable>();
                for (int i = 0; i < all2.Length; i++)
                {
                    Holdable h = all2[i];
                    if (h == null || h.held || held.Contains(h.GetInstanceID())) continue;
                    if (h.GetComponent<Weapon>() != null) loose.Add(h);
                }
            }
            catch { }
        }

        public static List<Holdable> LooseWeapons()
        {
            RefreshLoose();
            return loose;
        }

        public static bool IsHeld(Holdable h)
        {
            RefreshLoose();
            // Uses the held set from the last rebuild, so a weapon picked up since then counts as
            // held only through h.held.
            return h != null && (h.held || held.Contains(h.GetInstanceID()));
        }

        public static void Clear()
        {
            teams.Clear();
            loose.Clear();
            held.Clear();
            // Zero timers make the next read rebuild, because Time.time is never below zero.
            nextRefresh = nextLoose = 0f;
        }
    }
}

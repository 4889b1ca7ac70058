using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>Battle check: one hero at a time is put down, a nearby hero is
    /// sent to care for them, and the camera is focused on the scene.</summary>
    public class TestDirector : MonoBehaviour
    {
        private readonly List<OverhaulUnit> pool = new List<OverhaulUnit>();
        private float nextStage;
        private int step;
        private float nextTele;
        private readonly Dictionary<OverhaulUnit, HeroAct> lastAct = new Dictionary<OverhaulUnit, HeroAct>();
        private bool wasBattle;

        private static void Log(string s) => Plugin.Log.LogInfo("[Test] " + s);

        private void Update()
        {
            if (!Cfg.TestMode.Value) return;
            // While out of battle the first-scene timer keeps being pushed 3 s ahead, so the first
            // scene comes 3 s after battle starts.
            if (!OverhaulManager.InBattle) { if (wasBattle) Log("Battle over."); wasBattle = false; nextStage = Time.time + 3f; return; }
            if (!wasBattle)
            {
                wasBattle = true;
                step = 0;
                lastAct.Clear();
                Log("Battle started, " + OverhaulUnit.All.Count + " units. First scene in 3 s.");
            }

            if (Time.time >= nextStage)
            {
                // Scenes are spaced at least 6 s apart whatever the configured interval.
                nextStage = Time.time + Mathf.Max(6f, Cfg.TestInterval.Value);
                HeroAct act = (step % 2 == 0) ? HeroAct.Rescue : HeroAct.Comfort;
                // The step only advances on success, so Rescue (a drag or shoulder carry) and
                // Comfort alternate across staged scenes, not attempts.
                if (Stage(act)) step++;
                else nextStage = Time.time + 2f; // retry soon when no scene could be staged
            }

            if (Time.time >= nextTele) { nextTele = Time.time + 1f; Telemetry(); }
        }

        /// <summary>Pick a hero away from any enemy, down them, and point a nearby hero at them.</summary>
        private bool Stage(HeroAct act)
        {
            pool.Clear();
            foreach (OverhaulUnit o in OverhaulUnit.All)
            {
                if (o == null || !o.IsAlive || o.InAct || o.unit == null || o.unit.IsRider || o.hip == null) continue;
                // Radii scale with the unit's size: a unit of scale 2 needs no enemy within 18 m
                // and a ready friend within 30 m.
                if (HeroDirector.NearestEnemy(o, o.Position, 9f * o.Scale) != null) continue;
                if (HeroDirector.ClosestReadyFriend(o, 15f * o.Scale, 0f) == null) continue;
                pool.Add(o);
            }
            if (pool.Count == 0)
            {
                Log("No unit away from the enemy with a friend nearby; trying again shortly.");
                return false;
            }
            OverhaulUnit inj = pool[Random.Range(0, pool.Count)];
            // Same search as the pool filter, so the rescuer found there is expected to be found
            // again.
            OverhaulUnit rescuer = HeroDirector.ClosestReadyFriend(inj, 15f * inj.Scale, 0f);
            // The rescuer is sent only after the downing succeeds.
            if (!inj.ForceDowned()) { Log("Couldn't put " + Name(inj) + " down."); return false; }
            rescuer.StartAct(act, inj, null, 9f);
            Log(string.Format("Scene {0}: {1} downed, {2} sent to {3} ({4:0.0} m away).",
                step + 1, Name(inj), Name(rescuer), act, OverhaulUnit.Flat(rescuer.Position - inj.Position).magnitude));

            // focus the camera on the downed hero for the length of the scene
            Cinematics.TestFocus(inj, Mathf.Max(6f, Cfg.TestInterval.Value) - 1f);
            return true;
        }

        private void Telemetry()
        {
            foreach (OverhaulUnit o in OverhaulUnit.All)
            {
                if (o == null) continue;
                HeroAct a = o.Act; HeroAct prev;
                // Units not yet seen read as the default act, so a unit first seen idle logs
                // nothing.
                lastAct.TryGetValue(o, out prev);
                if (a != prev)
                {
                    lastAct[o] = a;
                    if (a != HeroAct.None)
                        Log(Name(o) + " starts " + a + (o.ActAlly != null ? " for " + Name(o.ActAlly) : ""));
                    else if (prev != HeroAct.None)
                        Log(Name(o) + " ends " + prev + (o.IsAlive ? "" : " (down/dead)"));
                }
                // These two lines log every telemetry tick, once a second, while the state lasts.
                if (o.Kneeling) Log(Name(o) + " kneeling: " + o.KneelReport());
                if (o.Downed && (o.ComfortedBy != null || o.DraggedBy != null))
                    Log(Name(o) + " downed, " + (o.DraggedBy != null ? "dragged by " + Name(o.DraggedBy) : "comforted by " + Name(o.ComfortedBy)));
            }
        }

        private static string Name(OverhaulUnit u)
        {
            if (u == null) return "?";
            string n = u.unit != null ? u.unit.name.Replace("(Clone)", "").Trim() : u.name;
            // The low 16 bits of the instance id keep the tag short; two units can share it.
            return n + "#" + (u.GetInstanceID() & 0xFFFF) + "/t" + (u.unit != null ? (int)u.unit.Team : -1);
        }
    }
}

// The start: loads the plug-in, runs a small battle frame by frame and prints what happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = Path.Combine(Directory.GetCurrentDirectory(), "config");
            string red = "melee:4,ranged:2", blue = "melee:5";
            int frames = 3600, seed = 1;
            bool possess = false;
            var keys = new Dictionary<int, List<KeyCode>>();
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--config": config = v; i++; break;
                    case "--red": red = v; i++; break;
                    case "--blue": blue = v; i++; break;
                    case "--frames": frames = int.Parse(v); i++; break;
                    case "--seed": seed = int.Parse(v); i++; break;
                    case "--possess": possess = true; break;
                    case "--keys":
                        foreach (string k in v.Split(','))
                        {
                            string[] p = k.Split('@');
                            int f = int.Parse(p[1]);
                            if (!keys.TryGetValue(f, out var l)) keys[f] = l = new List<KeyCode>();
                            l.Add((KeyCode)Enum.Parse(typeof(KeyCode), p[0], true));
                        }
                        i++; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            UnityEngine.Random.InitState(seed);
            Host.Load(config);
            Host.Battle(red, blue, possess);

            // The screen is shown as the lines that appear on it (a full dump each frame runs to megabytes
            // once the AI debug view is on); the battle's outcome as soon as one team is wiped out.
            var onScreen = new HashSet<string>();
            var burns = new Dictionary<DamageOverTimeEffect, float>();   // each fire on a unit and the longest burn seen
            // Each unit's lower-body reflex (topple, roll, ledge hang, airborne, windmill...), printed as it starts.
            // A downed or dead body sliding down a steep slope is printed as SlopeTumble.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var reflexField = typeof(CinematicOverhaul.OverhaulUnit).GetField("nmL", flags);
            var steepField = typeof(CinematicOverhaul.OverhaulUnit).GetField("slopeSteep", flags);
            var tumbleField = typeof(CinematicOverhaul.OverhaulUnit).GetField("tumbleBudget", flags);
            var reflexes = new Dictionary<CinematicOverhaul.OverhaulUnit, string>();
            Team? winner = null;
            int nextSecond = 1;
            float slowFrom = -1f, slowest = 1f;   // each slow-down (slow motion, hit-stop) is printed as it ends, with its lowest time scale
            for (int f = 1; f <= frames; f++)
            {
                if (keys.TryGetValue(f, out var press))
                    foreach (KeyCode k in press) { Console.WriteLine("[key] " + k + " at frame " + f); EngineLoop.PressKey(k); }
                EngineLoop.Frame();
                var screen = new HashSet<string>(Host.ScreenText().Split('\n'));
                screen.Remove("");
                foreach (string line in screen) if (!onScreen.Contains(line)) Console.WriteLine("[screen] " + line);
                onScreen = screen;
                foreach (CinematicOverhaul.OverhaulUnit u in CinematicOverhaul.OverhaulUnit.All)
                {
                    if (u == null) continue;
                    string r = reflexField.GetValue(u).ToString();
                    if (r == "None" && (float)steepField.GetValue(u) > 0f && (float)tumbleField.GetValue(u) > 0f) r = "SlopeTumble";
                    if (r != "None" && (!reflexes.TryGetValue(u, out string was) || was != r)) Console.WriteLine("[reflex] " + u.name + ": " + r + " at t=" + Time.time.ToString("0.0") + "s");
                    reflexes[u] = r;
                }
                if (Time.timeScale < 0.99f) { if (slowFrom < 0f) slowFrom = Time.time; slowest = Mathf.Min(slowest, Time.timeScale); }
                else if (slowFrom >= 0f)
                {
                    Console.WriteLine("[time] slowed to timeScale=" + slowest.ToString("0.00") + " from t=" + slowFrom.ToString("0.0") + "s to " + Time.time.ToString("0.0") + "s");
                    slowFrom = -1f; slowest = 1f;
                }
                if (winner == null && (winner = GameWorld.Winner()) != null)
                    Console.WriteLine("[battle] " + winner.Value + " wins at t=" + Time.time.ToString("0.0") + "s");
                if (Time.time >= nextSecond)
                {
                    nextSecond = Mathf.FloorToInt(Time.time) + 1;
                    foreach (DamageOverTimeEffect fire in UnityEngine.Object.FindObjectsOfType<DamageOverTimeEffect>())
                        if (fire.transform.parent != null) burns[fire] = Mathf.Max(fire.effectTime, burns.TryGetValue(fire, out float t) ? t : 0f);
                    Camera cam = Host.ActiveCamera;
                    // crushed: bodies whose crush sensor is feeling a weight on them now; clutching: hands
                    // of living units held to their own body (a wound pressed, a broken bone cradled);
                    // carried: hips tied to another unit's torso (a shoulder carry).
                    SpringJoint[] springs = UnityEngine.Object.FindObjectsOfType<SpringJoint>().Where(j => j.connectedBody != null).ToArray();
                    Console.WriteLine(string.Format("[status] t={0:0.0}s red={1} blue={2} timeScale={3:0.00} camera={4} at {5} crushed={6} clutching={7} carried={8}",
                        Time.time, GameWorld.Alive(Team.Red), GameWorld.Alive(Team.Blue), Time.timeScale,
                        cam != null ? cam.name : "none", cam != null ? cam.transform.position.ToString() : "-",
                        UnityEngine.Object.FindObjectsOfType<CinematicOverhaul.CrushStay>().Length,
                        springs.Count(j => j.transform.root == j.connectedBody.transform.root && j.GetComponentInParent<DataHandler>() is DataHandler d && !d.Dead),
                        springs.Count(j => j.transform.root != j.connectedBody.transform.root && j.name == "Hip" && j.connectedBody.name == "Torso")));
                }
            }
            Console.WriteLine("[battle] " + (winner.HasValue ? winner.Value + " won" : "no winner") + "; at the end after " + Time.time.ToString("0.0")
                + "s red=" + GameWorld.Alive(Team.Red) + " blue=" + GameWorld.Alive(Team.Blue));

            Console.WriteLine("[summary] plug-in objects:");
            foreach (var kv in Host.PluginObjects()) Console.WriteLine("  " + kv.Key + " x" + kv.Value);
            Console.WriteLine("[summary] particles emitted per system:");
            foreach (var kv in Host.ParticlesEmitted()) Console.WriteLine("  " + kv.Key + ": " + kv.Value);
            var faded = Resources.FindObjectsOfTypeAll<Material>().Select(m => m.name).Where(n => n.StartsWith("CO_Faded_")).Distinct().OrderBy(n => n);
            Console.WriteLine("[summary] smoke drawn see-through: " + (faded.Any() ? string.Join(", ", faded) : "none"));
            // Gore pieces still on the field, by name: how many and their mean longest side (BoneSize, GoreBitSize).
            var pieces = Resources.FindObjectsOfTypeAll<Renderer>().Where(r => r.gameObject.activeInHierarchy
                && new[] { "CO_Bone", "CO_BoneShard", "CO_Chunk", "CO_FleshStrip" }.Contains(r.gameObject.name)).GroupBy(r => r.gameObject.name).OrderBy(g => g.Key)
                .Select(g => g.Key + " x" + g.Count() + " " + g.Average(r => Mathf.Max(r.bounds.size.x, Mathf.Max(r.bounds.size.y, r.bounds.size.z))).ToString("0.000") + " m");
            Console.WriteLine("[summary] gore pieces: " + (pieces.Any() ? string.Join(", ", pieces) : "none"));
            Console.WriteLine("[summary] fires on units: " + (burns.Count > 0 ? burns.Count + ", burning " + string.Join(", ", burns.Values.Select(t => t.ToString("0.0") + " s")) : "none"));
            Console.WriteLine("[summary] sounds played per clip:");
            foreach (var kv in AudioSource.PlayedByClip().OrderBy(k => k.Key)) Console.WriteLine("  " + kv.Key + ": " + kv.Value);
            Console.WriteLine("[summary] config file: " + Host.ConfigFile);
            Console.WriteLine("[summary] engine errors: " + EngineLoop.Errors.Count);
            foreach (Exception e in EngineLoop.Errors.Take(5)) Console.WriteLine("[engine error] " + e.GetType().Name + ": " + e.Message);
            // Leaving the battle resets the plug-in's battle state and clears its blood and gibs.
            string during = Host.ActiveParts();
            GameWorld.SetState(GameState.Inactive);
            EngineLoop.Frame();
            EngineLoop.Frame();
            Console.WriteLine("[after battle] left the battle: " + Host.ActiveParts() + " (before leaving: " + during + ")");
            return 0;
        }
    }
}

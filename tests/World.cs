// The plug-in started once per test run, the way example/ starts it, and a fresh battle per test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.TeamManagement;
using UnityEngine;
using Xunit;

namespace CinematicOverhaul.Tests
{
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<Started> { }

    public sealed class Started { public Started() { World.Start(); } }

    public static class World
    {
        public static readonly List<string> Log = new List<string>();
        public static string ConfigDir;
        static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            ManualLogSource.LineWritten += l => { lock (Log) Log.Add(l); };
            ConfigDir = Path.Combine(Path.GetTempPath(), "co-tests-" + Environment.ProcessId);
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            UnityEngine.Random.InitState(7);
            Host.Load(ConfigDir);
            GameWorld.Setup();
            // Runs that repeat: blood is painted on the main thread, and the sounds, synthesized
            // on a worker, are in place before the first test.
            Cfg.ThreadedBlood.Value = false;
            // The frames run while waiting don't depend on how fast the worker is: one frame starts
            // it, the wait is on the clock, and the next frames take up the bank.
            EngineLoop.Frame();
            Sfx sfx = UnityEngine.Object.FindObjectOfType<Sfx>();
            var done = typeof(Sfx).GetField("synthDone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!(bool)done.GetValue(sfx) && clock.Elapsed.TotalSeconds < 60) System.Threading.Thread.Sleep(5);
            for (int i = 0; i < 10 && !Log.Any(l => l.Contains("sounds synthesized")); i++) EngineLoop.Frame();
        }

        // Ends any battle, removes its units, spawns the given teams from the same random state and
        // enters Battle.
        public static void Battle(string red, string blue, int frames = 1)
        {
            End();
            UnityEngine.Random.InitState(7);
            Host.Red.Clear(); Host.Blue.Clear();
            Host.Red.AddRange(Host.SpawnTeam(Team.Red, red, -8f));
            Host.Blue.AddRange(Host.SpawnTeam(Team.Blue, blue, 8f));
            GameWorld.SetState(GameState.Battle);
            Frames(frames);
        }

        public static void End()
        {
            if (GameWorld.State == GameState.Battle) { GameWorld.SetState(GameState.Inactive); Frames(1); }
            foreach (DataHandler d in TeamSystem.Units.ToArray())
                if (d != null) UnityEngine.Object.Destroy(d.transform.root.gameObject);
            TeamSystem.Clear();
            Time.timeScale = 1f;
            Frames(1);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }

        public static void Press(KeyCode k) { EngineLoop.PressKey(k); EngineLoop.Frame(); }

        public static int LogMark() { lock (Log) return Log.Count; }

        public static List<string> LogSince(int mark) { lock (Log) return Log.Skip(mark).ToList(); }

        public static bool LoggedSince(int mark, string text) => LogSince(mark).Any(l => l.Contains(text));

        public static OverhaulUnit Unit(DataHandler d) => d.GetComponent<OverhaulUnit>() ?? d.GetComponentInParent<OverhaulUnit>();

        public static string Screen() => Host.ScreenText();

        // Runs frames until the condition holds or the frame budget is spent.
        public static bool Until(Func<bool> cond, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++) { if (cond()) return true; EngineLoop.Frame(); }
            return cond();
        }
    }
}

// Jobs J01-J03: the plug-in's start, its settings file, and the battle state with its hotkeys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CinematicOverhaul.Tests
{
    /// <summary>
    /// Joining the "plugin" collection shares the Started fixture, so the plug-in starts once for
    /// the run, and xUnit does not run these tests in parallel with each other.
    /// </summary>
    [Collection("plugin")]
    public class StartTests
    {
        [Fact]
        public void J01_StartBindsSettingsPatchesHooksAndBuildsTheHostObject()
        {
            List<string> log;
            // The log is copied under the same lock that the LineWritten handler uses to append,
            // so later searches see a fixed list.
            lock (World.Log) log = World.Log.ToList();
            // Only lines logged before the loaded line count as start-up output, which is why the
            // next assertion takes exactly that many lines.
            int loaded = log.FindIndex(l => l.Contains(Plugin.NAME + " " + Plugin.VERSION + " loaded."));
            Assert.True(loaded >= 0, "no loaded line");
            // Every hook target was found and patched: the start logged no warning or error.
            Assert.DoesNotContain(log.Take(loaded), l => l.StartsWith("[Warning") || l.StartsWith("[Error") || l.StartsWith("[Fatal"));

            // FindObjectsOfTypeAll also returns hidden objects, which a HideAndDontSave host would
            // be. Single fails on both zero and duplicate hosts.
            GameObject host = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "CinematicOverhaul");
            Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
            Type[] parts =
            {
                typeof(OverhaulManager), typeof(BloodFX), typeof(BloodStreams), typeof(ScreenFX), typeof(ImpactFX), typeof(Cinematics),
                typeof(SquadCommander), typeof(Sfx), typeof(HeroDirector), typeof(TestDirector), typeof(GraphicsFX), typeof(AIDebug),
                typeof(FxLights), typeof(GroundScars), typeof(Aftermath), typeof(AerialBombing)
            };
            // Each listed component type must be attached to that one host object.
            foreach (Type t in parts) Assert.True(host.GetComponent(t) != null, t.Name + " missing on the host object");

            // Only patches whose owners include this plug-in's GUID are kept, so patches owned by
            // other Harmony instances cannot satisfy the list.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            // Names are built as declaring type plus method name, so overloads of a method produce
            // the same string.
            foreach (string t in new[] { "HealthHandler.TakeDamage", "HealthHandler.Die", "DataHandler.Start", "CollisionWeapon.OnCollisionEnter",
                "ProjectileHit.DoGameplayEffects", "Explosion.Explode", "UnitAPI.SetMovementSpeed", "UnitAPI.SetAttackTarget", "Unit.Attack",
                "Water.OnTriggerStay", "StandingHandler.BatchedFixedUpdate", "RangeWeapon.SetProjectileStats", "RemoveAfterSeconds.Start" })
                Assert.Contains(t, patched);

            // The DataHandler.Start hook joins every spawned unit.
            World.Battle("melee:1", "melee:1", 2);
            // World.Unit looks for the OverhaulUnit first on the unit and then on its parents.
            Assert.NotNull(World.Unit(Host.Red[0]));
        }

        [Fact]
        public void J02_EverySectionIsWrittenAndReadBackOnTheNextStart()
        {
            // Carriage returns are removed so the "\n"-prefixed key checks also match a file
            // written with CRLF line endings.
            string text = File.ReadAllText(Host.ConfigFile).Replace("\r", "");
            foreach (ConfigDefinition d in Host.Plugin.Config.Keys)
            {
                Assert.Contains("[" + d.Section + "]", text);
                Assert.Contains("\n" + d.Key + " = ", text);
            }
            Assert.Contains("\nConfigVersion = 430\n", text);
            Assert.Contains("\nSettingsVersion = 5.9.1\n", text);

            // The current blood amount is saved so the finally block can restore it.
            float blood = Cfg.BloodAmount.Value;
            try
            {
                Cfg.BloodAmount.Value = 1.7f;
                Cfg.AAMode.Value = "SMAA";
                // The mark is the current log length, so the LoggedSince checks only see lines
                // from the rebind below.
                int mark = World.LogMark();
                Settings.BindAll(new ConfigFile(Host.ConfigFile, false));   // the next start reads the same file
                Assert.Equal(1.7f, Cfg.BloodAmount.Value);
                Assert.Equal("SMAA", Cfg.AAMode.Value);
                // If the values written above came back unchanged and no upgrade or migration line
                // was logged, the file round-tripped as it is.
                Assert.False(World.LoggedSince(mark, "Config updated"), "an upgraded file was upgraded again");
                Assert.False(World.LoggedSince(mark, "Settings:"), "a migrated file was migrated again");
            }
            finally
            {
                // The settings are bound back to the plug-in's own ConfigFile, so later tests do
                // not read entries tied to the temporary file.
                Settings.BindAll(Host.Plugin.Config);
                Cfg.BloodAmount.Value = blood;
                Cfg.AAMode.Value = "Auto";
            }
        }

        [Fact]
        public void J03_BattleStateIsTrackedAndClearedAndHotkeysToast()
        {
            World.Battle("melee:2,ranged:1", "melee:2", 30);
            Assert.True(OverhaulManager.InBattle);
            Assert.True(OverhaulManager.BattleTime > 0.3f);
            // Three frames after the death give the manager time to record a moment with the kill
            // flag set.
            Host.Red[0].healthHandler.Die(null);
            World.Frames(3);
            Assert.Contains(OverhaulManager.Moments, m => m.kill);

            // F5 flips the AI setting, and the finally block puts the original value back even if
            // an assertion fails.
            bool ai = Cfg.AIEnabled.Value;
            try
            {
                World.Press(KeyCode.F5);
                Assert.Equal(!ai, Cfg.AIEnabled.Value);
                Assert.Contains("Tactical AI " + (ai ? "OFF" : "ON"), World.Screen());
            }
            finally { Cfg.AIEnabled.Value = ai; }
            World.Press(KeyCode.F6);
            Assert.Contains("Blood cleared", World.Screen());

            // Leaving the battle leaves no facing-weapon cache or impact particles behind.
            var facing = (System.Collections.IDictionary)typeof(OverhaulUnit).GetField("facingWeapons", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // This holds the dictionary object itself, so the check at the end shows that this
            // same dictionary was emptied. It waits up to 600 frames.
            Assert.True(World.Until(() => facing.Count > 0, 600), "no ranged weapon looked at");
            // A blast behind the red line throws dust whatever the fight has done so far.
            var shell = new GameObject("Cannon Shell");
            // Red spawns at z = -8, so z = -14 is 6 units behind the red line.
            shell.transform.position = new Vector3(0f, 0.2f, -14f);
            shell.AddComponent<Explosion>();
            ParticleSystem puffs = null;
            // The lambda stores the particle system in puffs so it can be checked again after the
            // battle ends. It waits up to 900 frames.
            Assert.True(World.Until(() => (puffs = Resources.FindObjectsOfTypeAll<ParticleSystem>().FirstOrDefault(p => p.name == "CO_Puffs")) != null
                && puffs.particleCount > 0, 900), "no impact puffs");

            // End leaves the Battle state, runs a frame, destroys every unit root and clears the
            // team system.
            World.End();
            Assert.False(OverhaulManager.InBattle);
            Assert.Equal(0f, OverhaulManager.BattleTime);
            Assert.Empty(OverhaulManager.Moments);
            Assert.Equal(0, facing.Count);
            Assert.Equal(0, puffs.particleCount);
        }
    }
}

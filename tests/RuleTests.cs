// Rules the jobs rest on: settings upgrades, list-limited settings, hit classification, missing hooks,
// kill bursts and the final kill, the spatial grid and route search around the wall.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace CinematicOverhaul.Tests
{
    // Binds the plug-in's settings classes to another file, in Plugin.Awake's order.
    internal static class Settings
    {
        /// <summary>
        /// Binds every settings class against one ConfigFile, so the Cfg entries read afterwards
        /// carry the values loaded from that file. The same file is also what the upgrade and
        /// migration steps rewrite.
        /// </summary>
        public static void BindAll(ConfigFile c)
        {
            Cfg.Bind(c); Cfg5.Bind(c); Cfg52.Bind(c); Cfg53.Bind(c); Cfg54.Bind(c); Cfg55.Bind(c);
            Cfg56.Bind(c); Cfg57.Bind(c); Cfg58.Bind(c); Cfg581.Bind(c); Cfg59.Bind(c);
        }

        // Writes an old file, hands its path to body, then binds back to the plug-in's own file.
        public static void WithFile(string text, Action<string> body)
        {
            // A GUID-named directory per call keeps repeated runs from sharing an old.cfg. It also
            // means the recursive delete below removes only this call's files.
            string dir = Path.Combine(Path.GetTempPath(), "co-old-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "old.cfg");
            // The texts use '|' as the line break so each file fits on one source line. '||'
            // leaves a blank line between sections, so "ConfigVersion = 150||[4. Cinematics]" ends
            // one section and opens the next.
            File.WriteAllText(path, text.Replace("|", "\n"));
            // The finally rebinds the plug-in's own config even when an assertion throws, so later
            // tests don't read the temp file's values. The directory is deleted only after that
            // rebind.
            try { body(path); }
            finally { BindAll(Host.Plugin.Config); Directory.Delete(dir, true); }
        }
    }

    /// <summary>
    /// Sharing the "plugin" collection makes xUnit run these classes one after another, not in
    /// parallel. That matters because they change static settings, Time.timeScale and the host's
    /// team lists.
    /// </summary>
    [Collection("plugin")]
    public class RuleTests
    {
        // ---------------- settings ----------------

        [Fact]
        public void OldFileClimbsTheUpgradeChainOnceTo430()
        {
            // A version-150 file holding values that the chain rewrites. The asserts below check
            // each of those values after all six steps have run.
            Settings.WithFile("[0. Internal]|ConfigVersion = 150||[4. Cinematics]|KillSlowMo = true|SlowMoCooldown = 8||"
                + "[3. Tactical AI]|RecoilChance = 0.3||[7. Sound]|Volume = 0.9||[16. Blood Fluid]|LiquidPools = true|", path =>
            {
                // LogMark records a position in the log so that LogSince and LoggedSince look only
                // at lines written after it.
                int mark = World.LogMark();
                Settings.BindAll(new ConfigFile(path, false));
                // Each upgrade logs one line, and the lines must name these versions in this
                // order. A skipped or repeated step therefore breaks either the count or the
                // per-index check.
                string[] steps = { "2.0.0", "2.6.0", "3.0.0", "4.0.0", "4.2.0", "4.13.0" };
                List<string> ups = World.LogSince(mark).Where(l => l.Contains("Config updated for ")).ToList();
                Assert.Equal(steps.Length, ups.Count);
                for (int i = 0; i < steps.Length; i++) Assert.Contains("Config updated for " + steps[i] + ":", ups[i]);
                // 430 is the stamp left after the last step; it is the value the second bind below
                // relies on.
                Assert.Equal(430, Cfg.ConfigVersion.Value);
                Assert.False(Cfg.KillSlowMo.Value);
                Assert.Equal(5f, Cfg.SlowMoCooldown.Value);
                Assert.Equal(0.08f, Cfg.RecoilChance.Value);
                Assert.Equal(0.5f, Cfg.SoundVolume.Value);
                Assert.False(Cfg.LitPools.Value);
                Assert.Equal(1f, Cfg.DismemberChance.Value);             // 0.6 from the 1.7 branch, restored by 4.2.0
                Assert.Equal(BloodPalette.DefaultFresh, Cfg.BloodColor.Value);
                Assert.True(Cfg.RagdollDrama.Value >= 2f);
                // The new version is written back into the file itself, not only held in memory.
                // This is why binding the same file again runs no step.
                Assert.Contains("\nConfigVersion = 430\n", File.ReadAllText(path));

                // The next start leaves the upgraded file and what the user set since alone.
                Cfg.KillSlowMo.Value = true;
                mark = World.LogMark();
                // With ConfigVersion already 430 no step logs. KillSlowMo keeps the true set after
                // the upgrade instead of being pushed back to false.
                Settings.BindAll(new ConfigFile(path, false));
                Assert.False(World.LoggedSince(mark, "Config updated"));
                Assert.True(Cfg.KillSlowMo.Value);
            });
        }

        [Fact]
        public void OldDefaultsMoveToTheNew591DefaultsOnce()
        {
            // Starts at 430 so only the 5.9.1 default migration applies. FireLength 2.2 and
            // BurnDamage 0.55 sit in different sections, yet both are moved to 5.5 and 1.
            Settings.WithFile("[0. Internal]|ConfigVersion = 430||[29. Fire, Dust & Daze]|FireLength = 2.2|BurnViolence = 2.0||"
                + "[24. Fire, Water & Shock]|BurnDamage = 0.55|", path =>
            {
                int mark = World.LogMark();
                Settings.BindAll(new ConfigFile(path, false));
                Assert.Equal(5.5f, Cfg52.FireLength.Value);
                Assert.Equal(2.0f, Cfg52.BurnViolence.Value);           // a value of the user's own stays
                Assert.Equal(1f, Cfg5.BurnDamage.Value);
                // SettingsVersion is a stamp separate from ConfigVersion; once it reads 5.9.1,
                // later binds skip this migration.
                Assert.Equal("5.9.1", Cfg52.SettingsVersion.Value);
                Assert.True(World.LoggedSince(mark, "Settings: FireLength 2.2 -> 5.5 (new default in 5.9.1)"));
                Assert.True(World.LoggedSince(mark, "Settings: BurnDamage 0.55 -> 1"));

                // Once stamped, an old value typed back in by hand is kept.
                Cfg52.FireLength.Value = 2.2f;
                mark = World.LogMark();
                // The assert after this rebind checks that no "Settings:" line appears at all, so
                // the stamp stops every migration, not only FireLength's.
                Settings.BindAll(new ConfigFile(path, false));
                Assert.Equal(2.2f, Cfg52.FireLength.Value);
                Assert.False(World.LoggedSince(mark, "Settings:"));
            });
        }

        [Fact]
        public void ListLimitedSettingsOutsideTheirListReadAsTheDefault()
        {
            // FilmTonemapping's ACES is accepted and kept. The other three values read back as
            // their defaults: Auto, DirectorOnly and Multiply.
            Settings.WithFile("[19. Graphics]|AAMode = DLSS|FilmTonemapping = ACES|MotionBlur = Always||[2. Blood]|DecalBlend = Screen|", path =>
            {
                Settings.BindAll(new ConfigFile(path, false));
                Assert.Equal("Auto", Cfg.AAMode.Value);
                Assert.Equal("ACES", Cfg.FilmTonemapping.Value);
                Assert.Equal("DirectorOnly", Cfg.MotionBlurMode.Value);
                Assert.Equal("Multiply", Cfg.DecalBlend.Value);
            });
        }

        // ---------------- hit classification ----------------

        static readonly List<GameObject> made = new List<GameObject>();

        /// <summary>
        /// Every object made here is recorded in made, so the finally below can destroy it
        /// whichever assert fails first.
        /// </summary>
        static T Make<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Keeps the kind and power from HitClassifier.Projectile and discards its vector output.
        /// </summary>
        static HitKind Projectile(ProjectileHit p, out float power)
        {
            HitClassifier.Projectile(p, out HitKind kind, out power, out Vector3 _);
            return kind;
        }

        static HitKind Weapon(CollisionWeapon w, float speed, out float power, out bool sharp)
        {
            var c = new Collision();
            // Collision exposes no setter for its relative velocity, so the private field is set
            // by reflection. The speed argument becomes the size of that velocity along z.
            typeof(Collision).GetField("m_RelativeVelocity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, new Vector3(0f, 0f, speed));
            HitClassifier.Weapon(w, c, out HitKind kind, out power, out sharp);
            return kind;
        }

        [Fact]
        public void HitsAreClassifiedByObjectNameBeforeMechanics()
        {
            // Clear runs before and after, so whatever HitClassifier holds from other calls
            // neither leaks into this test nor out of it.
            HitClassifier.Clear();
            try
            {
                float power;
                Assert.Equal(HitKind.Bullet, Projectile(Make<ProjectileHit>("Musket Ball(Clone)"), out power));
                ProjectileHit boulder = Make<ProjectileHit>("Boulder");
                boulder.force = 3000f;
                // A Boulder with force 3000 classifies as Heavy with power 2 (checked to three
                // decimals).
                Assert.Equal(HitKind.Heavy, Projectile(boulder, out power));
                Assert.Equal(2f, power, 3);
                ProjectileHit harpoon = Make<ProjectileHit>("Harpoon");
                harpoon.force = 5000f;                                     // the name wins over the force
                Assert.Equal(HitKind.Pierce, Projectile(harpoon, out power));
                ProjectileHit fast = Make<ProjectileHit>("Thing");
                fast.gameObject.AddComponent<MoveTransform>().velocity = new Vector3(0f, 0f, 120f);
                Assert.Equal(HitKind.Bullet, Projectile(fast, out power)); // no telling name: speed and damage
                // A name with no telling word and no MoveTransform speed still comes out as
                // Pierce.
                Assert.Equal(HitKind.Pierce, Projectile(Make<ProjectileHit>("Blob"), out power));

                CollisionWeapon sword = Make<CollisionWeapon>("Knight Sword(Clone)");
                sword.gameObject.AddComponent<Rigidbody>().mass = 3f;
                sword.gameObject.AddComponent<MeleeWeapon>();
                // The sword's name plus its MeleeWeapon component give Melee at speed 9 with mass
                // 3, and the hit counts as sharp.
                Assert.Equal(HitKind.Melee, Weapon(sword, 9f, out power, out bool sharp));
                Assert.True(sharp);
                CollisionWeapon barrel = Make<CollisionWeapon>("Barrel");
                barrel.gameObject.AddComponent<Rigidbody>().mass = 40f;
                // The same mass-40 barrel is Heavy at speed 10, while the call below at speed 1
                // drops it to Melee. For a given weapon, speed decides between the two.
                Assert.Equal(HitKind.Heavy, Weapon(barrel, 10f, out power, out sharp));
                Assert.Equal(HitKind.Melee, Weapon(barrel, 1f, out power, out sharp));   // barely moving: an ordinary blow
                Assert.Equal(1f, power);

                // ElementOf gives 1 for a fire name and 0 for a plain name. "Storm Fire" contains
                // both words and gets 2.
                Assert.Equal(1, HitClassifier.ElementOf("Fire Arrow(Clone)"));
                Assert.Equal(2, HitClassifier.ElementOf("Storm Fire"));    // electric is checked first
                Assert.Equal(0, HitClassifier.ElementOf("Arrow"));
                // Pointed is true for a pike and false for a sword.
                Assert.True(HitClassifier.Pointed("Pike(Clone)"));
                Assert.False(HitClassifier.Pointed("Knight Sword"));
            }
            finally
            {
                foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
                made.Clear();
                HitClassifier.Clear();
                // Unity's Destroy takes effect at the end of the frame, so one frame is stepped to
                // remove the objects before the next test runs.
                World.Frames(1);
            }
        }

        // ---------------- missing hook targets ----------------

        public static void NotAGameMethod() { }

        /// <summary>
        /// The hook helpers are private static and reached by reflection. args must match each
        /// helper's own parameter list, which is why the three calls below pass different counts of
        /// nulls.
        /// </summary>
        static void CallPrivate(Type t, string name, params object[] args)
            => t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

        [Fact]
        public void MissingHookTargetIsLoggedAndSkipped()
        {
            const string id = "co.tests.missing";
            var h = new Harmony(id);
            // AccessTools.Method returns null for a name the type lacks; that null is the target
            // each helper must cope with.
            MethodInfo missing = AccessTools.Method(typeof(HealthHandler), "TakeDamageRenamed");
            Assert.Null(missing);
            int mark = World.LogMark();
            // Each of the three helpers is handed the null target and logs its own wording, which
            // the three asserts check word for word.
            CallPrivate(typeof(Hooks), "TryPatch", h, missing, "TakeDamage_Prefix", null, null);
            CallPrivate(typeof(HooksV4), "Patch", h, missing, "Attack_Block", null);
            CallPrivate(typeof(V59Hooks), "Patch", h, missing, "SetMovementSpeed_Prefix");
            Assert.True(World.LoggedSince(mark, "Hook target not found (TakeDamage_Prefix); that feature is disabled."));
            Assert.True(World.LoggedSince(mark, "Hook target not found for Attack_Block; that feature is off."));
            Assert.True(World.LoggedSince(mark, "hook target for SetMovementSpeed_Prefix not found"));
            // A target whose patch fails is logged too, and nothing is patched under this id.
            CallPrivate(typeof(Hooks), "TryPatch", h, typeof(RuleTests).GetMethod(nameof(NotAGameMethod)), "NoSuchPrefix", null, null);
            // The failure line names the target as Type.Method.
            Assert.True(World.LoggedSince(mark, "Failed to patch RuleTests.NotAGameMethod"));
            // GetAllPatchedMethods lists every method patched in the process. None may list this
            // id as an owner, so neither the null targets nor the failed call left a patch behind.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(id));
        }

        // ---------------- kill bursts and the final kill ----------------

        [Fact]
        public void FourthDeathInsideTheBurstWindowCountsBig()
        {
            World.Battle("melee:6", "melee:1", 70);   // over 0.6 s since any earlier death
            var bigs = new List<bool>();
            // KillHappened reports each death's position and whether it counted as big; only the
            // flag is kept, in arrival order.
            Action<Vector3, bool> note = (p, big) => bigs.Add(big);
            // The handler is removed in the finally so the static event doesn't keep firing into
            // this list during later tests.
            OverhaulManager.KillHappened += note;
            try
            {
                // Five red units die in one loop without a frame between them, so all five fall
                // inside one burst window.
                for (int i = 0; i < 5; i++) Host.Red[i].healthHandler.Die(null);
                World.Frames(3);
            }
            finally { OverhaulManager.KillHappened -= note; }
            // The first three deaths are ordinary. The fourth makes it count as big, and the fifth
            // counts as big too.
            Assert.Equal(new[] { false, false, false, true, true }, bigs);
        }

        [Fact]
        public void LastOfATeamDownTriggersTheFinalKillAndVictory()
        {
            // Red has a single unit, so its death ends the team and should start the final kill.
            World.Battle("melee:1", "melee:2", 10);
            try
            {
                // Time runs at normal speed before the death, so a drop below 0.5 afterwards comes
                // from the kill.
                Assert.Equal(1f, Time.timeScale);
                Host.Red[0].healthHandler.Die(null);
                Assert.True(World.Until(() => Time.timeScale < 0.5f, 40), "no final-kill slow motion");
                // pendingCelebrateAt is private. A value above zero on every blue survivor means
                // each one has a victory scheduled.
                FieldInfo celebrate = typeof(OverhaulUnit).GetField("pendingCelebrateAt", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (DataHandler d in Host.Blue) Assert.True((float)celebrate.GetValue(World.Unit(d)) > 0f, "a survivor has no victory pending");
            }
            finally { World.End(); }
        }

        // ---------------- spatial grid ----------------

        [Fact]
        public void GridQueryFindsExactlyTheUnitsWithinTheRadiusOnTheGround()
        {
            World.End();
            // Ends any battle and empties both lists, so the twelve units spawned here are the
            // only ones counted.
            Host.Red.Clear(); Host.Blue.Clear();
            Host.Red.AddRange(Host.SpawnTeam(Team.Red, "melee:6", -8f));
            Host.Blue.AddRange(Host.SpawnTeam(Team.Blue, "melee:6", 8f));
            World.Frames(20);   // units joined and the grid rebuilt (every 0.2 s)
            // Only units that are alive and have a torso are compared against the query.
            var living = OverhaulUnit.All.Where(o => o != null && o.IsAlive && o.torso != null).ToList();
            Assert.Equal(12, living.Count);

            // One point is lifted 5 m, one is the origin with a wide 9.5 m radius, one is centred
            // on a blue unit and one is a small 1.2 m circle.
            var queries = new[]
            {
                (World.Unit(Host.Red[1]).torso.position + Vector3.up * 5f, 4f),   // height is ignored
                (new Vector3(0f, 0f, 0f), 9.5f),
                (World.Unit(Host.Blue[4]).torso.position, 2.5f),
                (new Vector3(-4.4f, 0f, -8.1f), 1.2f),
            };
            int most = 0;
            foreach (var (p, r) in queries)
            {
                var got = new List<OverhaulUnit>();
                OverhaulManager.Query(p, r, got);
                foreach (OverhaulUnit o in living)
                {
                    // Distance is measured on the ground plane. A 0.3 m band at the edge accepts
                    // either outcome: with r = 4, a unit at 3.6 m must be found, one at 4.4 m must
                    // not, and one at 3.8 m is free.
                    Vector3 d = o.torso.position - p; d.y = 0f;
                    if (d.magnitude < r - 0.3f) Assert.Contains(o, got);
                    if (d.magnitude > r + 0.3f) Assert.DoesNotContain(o, got);
                }
                // No unit may be returned twice by one query.
                Assert.Equal(got.Count, got.Distinct().Count());
                most = Math.Max(most, got.Count);
            }
            // At least one query must find three or more units, so an empty result from every
            // query can't pass.
            Assert.True(most >= 3);
            World.End();
        }

        // ---------------- route search ----------------

        [Fact]
        public void NavFindsARouteAroundTheWall()
        {
            World.End();
            // The wall stands at x = -10 from z = -8 to z = 8, 3 m high.
            Vector3 from = new Vector3(-12.5f, 0f, 0f), to = new Vector3(-7.5f, 0f, 0f);
            // The straight line at z = 0 from x = -12.5 to -7.5 crosses x = -10, so LineClear must
            // report it blocked.
            Assert.False(Nav.LineClear(from, to));
            Nav.Search s = Nav.Begin(from, to);
            bool done = false;
            // Step runs with a budget of 400 per call and returns true when the search ends. A
            // frame passes between calls, and 600 calls bound the loop.
            for (int i = 0; i < 600 && !done; i++) { done = Nav.Step(s, 400); if (!done) World.Frames(1); }
            Assert.True(done && s.reached, "no route found");
            List<Vector3> path = s.path;
            // The last point must lie within 1.3 m of the goal.
            Assert.True(Vector3.Distance(path[path.Count - 1], to) < 1.3f);
            // At least one point must pass beyond an end of the wall.
            Assert.Contains(path, p => p.z < -8f || p.z > 8f);
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 a = path[i - 1], b = path[i];
                // Offsets from x = -10 with the same sign (a product of 0 or more) put both ends
                // on one side, so that segment can't cross the wall plane.
                if ((a.x + 10f) * (b.x + 10f) >= 0f) continue;
                // Interpolates z where the segment meets x = -10. For example, from (-12, z 9) to
                // (-8, z 9) gives t = 2 / 4 = 0.5 and z = 9, outside the wall's -8..8 span.
                float z = Mathf.Lerp(a.z, b.z, (-10f - a.x) / (b.x - a.x));
                Assert.True(z < -8f || z > 8f, "the route passes through the wall at z " + z);
            }
        }

        // Formations: every cluster of a team's melee units gets its own wedge in the same tick.
        [Fact]
        public void EachMeleeClusterFormsItsOwnWedge()
        {
            // Red starts empty and blue gets one melee unit. The six red spawns below form two
            // groups of three, about 20 m apart.
            World.Battle("", "melee:1");
            var red = new List<DataHandler>();
            foreach (float x in new[] { -12f, -11f, -10f, 10f, 11f, 12f })
                red.Add(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(x, 0f, -20f), Vector3.forward));
            bool both = World.Until(() =>
            {
                // FormationUntil later than Time.time means the unit is currently held in a
                // formation.
                bool[] held = red.Select(d => World.Unit(d).FormationUntil > Time.time).ToArray();
                // Both groups must each have a held unit within the same poll, which Until repeats
                // for up to 300 frames.
                return held.Take(3).Any(h => h) && held.Skip(3).Any(h => h);
            }, 300);
            Assert.True(both, "only one wedge formed");
        }
    }
}

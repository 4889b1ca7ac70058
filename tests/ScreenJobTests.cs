// Jobs J26-J46: blood on surfaces and bodies, the camera and screen, lights, particles, scars,
// aftermath, bombing, sound and the debug view, each through the plug-in as example/ starts it.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace CinematicOverhaul.Tests
{
    [Collection("plugin")]
    public class ScreenJobTests
    {
        // A hit through the game's own damage path (HealthHandler.TakeDamage, patched by the plug-in).
        static void Hit(DataHandler d, float damage, Vector3 dir) => d.healthHandler.TakeDamage(damage, dir);

        static DataHandler Red(int i) => Example.Host.Red[i];
        static DataHandler Blue(int i) => Example.Host.Blue[i];

        // A game blast; the stand-in fires automatic blasts in Start, through the patched Explode.
        static Explosion Blast(string name, Vector3 at, float damage, float radius)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            Explosion e = go.AddComponent<Explosion>();
            e.damage = damage;
            e.radius = radius;
            return e;
        }

        static List<GameObject> Live(string name) =>
            Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g != null && g.name == name && g.activeInHierarchy).ToList();

        static long Emitted(string name) =>
            Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(p => p != null && p.name == name).Sum(p => p.emittedCount);

        static bool HasVerts(GameObject g)
        {
            MeshFilter mf = g.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null && mf.sharedMesh.vertices.Any(v => v != Vector3.zero);
        }

        static int Plays(string prefix) => AudioSource.PlayedByClip().Where(k => k.Key.StartsWith(prefix)).Sum(k => k.Value);

        static Camera MainCam => GameWorld.MainCamera;

        // J26: a hit sprays droplets and mist, and the spatter lands on the ground as splats, which go
        // into the liquid blood layer ("CO_BloodTile" sheets).
        [Fact]
        public void J26_HitSpraysDropletsAndSpatterLandsAsSplats()
        {
            World.Battle("melee:2", "melee:2");
            long drops = Emitted("BloodDroplets"), mist = Emitted("BloodMist");
            Hit(Red(0), 40f, Vector3.forward);
            World.Frames(60);
            Assert.True(Emitted("BloodDroplets") > drops, "no droplets emitted");
            Assert.True(Emitted("BloodMist") > mist, "no mist emitted");
            Assert.Contains(Live("CO_BloodTile"), HasVerts);
        }

        // J27: a dead body settles and bleeds a pool into the liquid layer, which spreads over the ground tiles.
        [Fact]
        public void J27_DeadBodyBleedsPoolIntoFluidLayer()
        {
            World.Battle("melee:2", "melee:2");
            OverhaulUnit u = World.Unit(Red(0));
            Hit(Red(0), 1000f, Vector3.forward);
            Assert.True(World.Until(() => Red(0).Dead, 900), "unit did not die");
            Assert.True(World.Until(() => u.PoolCount > 0, 900), "no pool under the body");
            Vector3 at = u.LastPoolCenter;
            Assert.True(World.Until(() => Live("CO_BloodTile").Any(t => HasVerts(t)
                && t.GetComponent<MeshRenderer>().bounds.SqrDistance(at) < 0.25f), 300), "no fluid tile under the pool");
        }

        // J28: a strong hit throws a blood stream drawn with a pooled "CO_Stream" line.
        [Fact]
        public void J28_StrongHitThrowsStream()
        {
            World.Battle("melee:2", "melee:2");
            Hit(Red(0), 60f, Vector3.forward);
            Assert.True(World.Until(() => Live("CO_Stream").Any(g => g.GetComponent<LineRenderer>().positionCount > 1), 30));
        }

        // J29: severed, bleeding parts sliding on the ground leave a smear ribbon.
        [Fact]
        public void J29_SlidingGoreLeavesSmearRibbon()
        {
            World.Battle("melee:3", "melee:3");
            Blast("Cannon Shell", Red(1).mainRig.position + new Vector3(0.3f, -0.6f, 0.3f), 900f, 3f);
            Assert.True(World.Until(() => Live("CO_SmearRibbon").Any(HasVerts), 600), "no smear ribbon");
        }

        // J30: a hit leaves a wound mesh on the victim's body, and spray splashes a bystander.
        [Fact]
        public void J30_HitLeavesWoundOnBodyAndSplashesBystander()
        {
            World.Battle("melee:1", "melee:1");
            Vector3 at = Red(0).transform.position + Vector3.right * 0.9f;
            DataHandler bystander = GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(at.x, 0f, at.z), Vector3.back);
            World.Frames(2);
            Hit(Red(0), 45f, Vector3.right);
            World.Frames(5);
            Assert.Contains(Red(0).GetComponentsInChildren<Transform>(), t => t.name == "CO_Wounds" && HasVerts(t.gameObject));
            // The spray's direction is random: a few more hits (healed in between) until one lands on the bystander.
            bool splashed = false;
            for (int i = 0; i < 12 && !splashed; i++)
            {
                Red(0).health = Red(0).maxHealth;
                Hit(Red(0), 20f, Vector3.right);
                World.Frames(3);
                splashed = bystander.GetComponentsInChildren<Transform>().Any(t => t.name == "CO_Wounds" && HasVerts(t.gameObject));
            }
            Assert.True(splashed, "no splatter on the bystander");
        }

        // J30: a body lying in the pool it bleeds gets soaked (a soak mark, cell 11, on its hips or chest).
        [Fact]
        public void J30_BodyLyingInItsPoolIsSoaked()
        {
            World.Battle("melee:1", "");
            OverhaulUnit u = World.Unit(Red(0));
            Hit(Red(0), 1000f, Vector3.forward);
            Assert.True(World.Until(() => u.PoolCount > 0, 1200), "no pool under the body");
            static IEnumerable<object> Of(object o, string name) =>
                ((System.Collections.IEnumerable)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(o)).Cast<object>();
            bool Soaked() => u.GetComponent<BodyWounds>() is BodyWounds w
                && Of(w, "parts").Any(p => Of(p, "marks").Any(m => (int)m.GetType().GetField("cell").GetValue(m) == 11));
            Assert.True(World.Until(Soaked, 600), "the body lying in its pool is not soaked");
        }

        // J31: weapon hits in the fight soak blood into the clothes: a "CO_Stain" skinned overlay on the body.
        [Fact]
        public void J31_WeaponHitsSoakStainIntoClothes()
        {
            World.Battle("melee:2", "melee:2");
            Assert.True(World.Until(() => Example.Host.Red.Concat(Example.Host.Blue).Any(d => d != null
                && d.transform.root.GetComponentsInChildren<SkinnedMeshRenderer>().Any(r => r.name == "CO_Stain" && r.sharedMesh != null)), 1800));
        }

        // J32: F6 wipes the blood (toast, splats emptied); leaving the battle wipes it too.
        [Fact]
        public void J32_F6AndBattleEndClearBlood()
        {
            World.Battle("melee:2", "melee:2");
            Hit(Red(0), 45f, Vector3.forward);
            World.Frames(60);
            Assert.Contains(Live("CO_BloodTile"), HasVerts);
            World.Press(KeyCode.F6);
            World.Frames(1);
            Assert.Contains("Blood cleared", World.Screen());
            Assert.Empty(Live("CO_BloodTile"));

            Hit(Red(1), 45f, Vector3.forward);
            World.Frames(60);
            Assert.Contains(Live("CO_BloodTile"), HasVerts);
            World.End();
            Assert.Empty(Live("CO_BloodTile"));
        }

        // J32: the map loads as a scene, as at the start; the scene load wipes the blood.
        [Fact]
        public void J32_LoadingTheMapAsASceneClearsBlood()
        {
            World.Battle("melee:2", "melee:2");
            Hit(Red(0), 45f, Vector3.forward);
            World.Frames(60);
            Assert.Contains(Live("CO_BloodTile"), HasVerts);
            GameWorld.LoadMap();
            World.Frames(1);
            Assert.Empty(Live("CO_BloodTile"));
        }

        // J33: the film look grades the main camera (grade and tonemap volumes); F8 turns the grade off.
        [Fact]
        public void J33_F8TogglesFilmGrade()
        {
            World.Battle("melee:2", "melee:2", 5);
            PostProcessVolume grade = Resources.FindObjectsOfTypeAll<PostProcessVolume>().Single(v => v.name == "CinematicOverhaul.Grade");
            PostProcessVolume tone = Resources.FindObjectsOfTypeAll<PostProcessVolume>().Single(v => v.name == "CinematicOverhaul.Tonemap");
            Grain grain = grade.profile.settings.OfType<Grain>().Single();
            Assert.True(grain.intensity.value > 0.05f);
            try
            {
                World.Press(KeyCode.F8);
                World.Frames(1);
                Assert.Contains("Film look OFF", World.Screen());
                Assert.False(Cfg.CinematicGrade.Value);
                Assert.True(grain.intensity.value < 0.01f, "grain " + grain.intensity.value);
                Assert.Equal(0f, tone.weight);
                Cfg.FilmTonemapping.Value = "ACES";
                World.Frames(1);
                Assert.Equal(1f, tone.weight);
            }
            finally { Cfg.CinematicGrade.Value = true; Cfg.FilmTonemapping.Value = "Off"; World.Frames(1); }
        }

        // J34: F7 slides black bars in at the top and bottom of the screen.
        [Fact]
        public void J34_F7DrawsLetterbox()
        {
            World.Battle("melee:2", "melee:2");
            try
            {
                World.Press(KeyCode.F7);
                World.Frames(40);
                var bars = GUI.Drawn.Where(d => d.Kind == "Texture" && d.Rect.width >= Screen.width && d.Rect.height > Screen.height * 0.09f).ToList();
                Assert.Contains(bars, b => b.Rect.y == 0f);
                Assert.Contains(bars, b => Mathf.Abs(b.Rect.yMax - Screen.height) < 1f);
            }
            finally { Cfg.Letterbox.Value = false; World.Frames(40); }
        }

        // J35: a blast near the camera shakes it through a CamShaker on the active camera.
        [Fact]
        public void J35_BlastShakesCamera()
        {
            World.Battle("melee:2", "melee:2");
            Blast("Cannon Shell", new Vector3(0f, 0.2f, -14f), 300f, 4f);
            Assert.True(World.Until(() =>
            {
                CamShaker s = Cinematics.ActiveCamera.GetComponent<CamShaker>();
                return s != null && s.Active && s.Rot.sqrMagnitude > 0.01f;
            }, 20));
        }

        // J36: the kill that wipes out a team plays in slow motion (final-kill camera).
        [Fact]
        public void J36_FinalKillSlowsTime()
        {
            World.Battle("melee:1", "melee:1");
            Hit(Blue(0), 1000f, Vector3.back);
            Assert.True(World.Until(() => Time.timeScale < 0.5f, 900), "timeScale " + Time.timeScale);
            Assert.True(World.Until(() => Time.timeScale > 0.99f, 900), "timeScale did not recover");
        }

        // J37: F9 hands the view to the director camera, F10 cuts to a new shot (gore by it spatters its lens), F9 hands it back.
        [Fact]
        public void J37_F9DirectorCameraF10NextShot()
        {
            World.Battle("melee:3", "melee:3", 10);
            try
            {
                World.Press(KeyCode.F9);
                Camera dir = Cinematics.ActiveCamera;
                Assert.Equal("CinematicOverhaul.DirectorCam", dir.name);
                Assert.True(dir.enabled);
                Assert.False(MainCam.enabled);
                World.Frames(30);
                Vector3 before = dir.transform.position;
                Quaternion rot = dir.transform.rotation;
                World.Press(KeyCode.F10);
                Assert.True((dir.transform.position - before).magnitude > 0.5f || Quaternion.Angle(rot, dir.transform.rotation) > 10f,
                    "no cut on F10");
                // Gore bursting right by the director camera spatters its lens.
                var drops = (System.Collections.IList)typeof(ScreenFX).GetField("drops", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .GetValue(UnityEngine.Object.FindObjectsOfType<ScreenFX>()[0]);
                ScreenFX.ClearLens();
                BloodFX.Instance.GoreBurst(dir.transform.position + dir.transform.forward * 1.2f, dir.transform.forward, 1f);
                Assert.NotEmpty(drops);
                World.Press(KeyCode.F9);
                Assert.Same(MainCam, Cinematics.ActiveCamera);
                Assert.True(MainCam.enabled);
            }
            finally { if (Cinematics.Directing) World.Press(KeyCode.F9); }
        }

        // J38: possessing a unit gives its first-person view; a hit kicks the view and puts blood on the lens.
        [Fact]
        public void J38_PossessedUnitHitBloodiesLens()
        {
            World.Battle("melee:2", "melee:2");
            UnitAPI api = Red(0).GetComponentInParent<UnitAPI>() ?? Red(0).GetComponentInChildren<UnitAPI>();
            api.IsPossessed = true;
            try
            {
                Assert.True(World.Until(() => Cinematics.FPUnit == World.Unit(Red(0)), 40), "no first-person unit");
                Hit(Red(0), 35f, Vector3.forward);
                World.Frames(2);
                var screenFx = GUI.Drawn.Where(d => d.Kind == "Texture" && d.Depth == -900).ToList();
                Assert.Contains(screenFx, d => d.Rect.height >= Screen.height || d.Rect.width >= Screen.width); // red edge on the hit side
                Assert.Contains(screenFx, d => Mathf.Abs(d.Rect.width - d.Rect.height) < 0.5f && d.Rect.width < Screen.height * 0.2f); // drops on the lens
                CamShaker s = Cinematics.ActiveCamera.GetComponent<CamShaker>();
                Assert.True(s != null && s.Active, "no view kick");
                // A blast close by rings in the unit's ears (heard where the view is, at its head).
                int rings = Plays("CO_Ring");
                Blast("Grenade", Red(0).mainRig.position + Vector3.right * 2f, 30f, 0.5f);
                World.Frames(2);
                Assert.True(Plays("CO_Ring") > rings, "no ringing");
            }
            finally { api.IsPossessed = false; World.Frames(30); }
        }

        // J39: the graphics preset is applied to the engine's quality settings and logged.
        [Fact]
        public void J39_GraphicsPresetApplied()
        {
            World.Battle("melee:1", "melee:1");
            int mark = World.LogMark();
            try
            {
                Cfg.Graphics.Value = GraphicsPreset.Low;
                World.Frames(2);
                Assert.True(World.LoggedSince(mark, "Graphics: Low applied"));
                float low = QualitySettings.shadowDistance;
                Cfg.Graphics.Value = GraphicsPreset.Ultra;
                World.Frames(2);
                Assert.True(World.LoggedSince(mark, "Graphics: Ultra applied"));
                Assert.True(QualitySettings.shadowDistance > low, low + " -> " + QualitySettings.shadowDistance);
            }
            finally { Cfg.Graphics.Value = GraphicsPreset.High; World.Frames(2); }
        }

        // J40: a blast lights the scene with a pooled point light.
        [Fact]
        public void J40_BlastFlashesLight()
        {
            World.Battle("melee:2", "melee:2");
            Blast("Cannon Shell", new Vector3(0f, 0.2f, -14f), 300f, 4f);
            Assert.True(World.Until(() => Resources.FindObjectsOfTypeAll<Light>()
                .Any(l => l.name.StartsWith("CO_FxLight") && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.5f
                          && l.type == LightType.Point), 10));
        }

        // J41: a blast on the ground throws dust, smoke and clods from the impact particle systems.
        [Fact]
        public void J41_BlastEmitsImpactParticles()
        {
            World.Battle("melee:2", "melee:2");
            long puffs = Emitted("CO_Puffs"), clods = Emitted("CO_Clods"), smoke = Emitted("CO_Smoke");
            Blast("Cannon Shell", new Vector3(0f, 0.2f, -14f), 300f, 4f);
            World.Frames(10);
            Assert.True(Emitted("CO_Puffs") > puffs, "no dust");
            Assert.True(Emitted("CO_Clods") > clods, "no clods");
            Assert.True(Emitted("CO_Smoke") + Emitted("CO_GunSmoke") + Emitted("CO_SmokeColumn") > smoke, "no smoke");
        }

        // J40, J41: a musket shot flashes a light and puffs gun smoke at the muzzle.
        [Fact]
        public void J41_GunFireFlashesAndSmokesAtTheMuzzle()
        {
            World.Battle("gun:1", "melee:1");
            var musket = (RangeWeapon)Example.Host.Red[0].weaponHandler.rightWeapon;
            Rigidbody target = Example.Host.Blue[0].mainRig;
            long smoke = Emitted("CO_GunSmoke");
            musket.internalCounter = musket.internalCooldown;
            musket.Attack(target.position, target, Vector3.zero);
            World.Frames(1);
            Assert.Contains(Resources.FindObjectsOfTypeAll<Light>(), l => l.name.StartsWith("CO_FxLight") && l.enabled
                && l.gameObject.activeInHierarchy && l.intensity > 0.5f && (l.transform.position - musket.transform.position).magnitude < 1.5f);
            World.Frames(5);
            Assert.True(Emitted("CO_GunSmoke") > smoke, "no muzzle smoke");
        }

        // J42: a gunpowder blast scorches the ground; a "Rock" blast does not; footprints, cleared by F6.
        [Fact]
        public void J42_GunpowderBlastScorchesGround()
        {
            World.Battle("melee:2", "melee:2");
            int before = Live("CO_Scorch").Count;
            Blast("Boulder Rock", new Vector3(4f, 0.2f, -14f), 300f, 4f);
            World.Frames(5);
            Assert.Equal(before, Live("CO_Scorch").Count);
            Blast("Cannon Shell", new Vector3(-4f, 0.2f, -14f), 300f, 4f);
            World.Frames(5);
            Assert.Contains(Live("CO_Scorch"), HasVerts);

            // A unit walking out of a corpse's blood leaves footprints; F6 clears them with the blood.
            var scars = UnityEngine.Object.FindObjectsOfType<GroundScars>()[0];
            var prints = typeof(GroundScars).GetField("pCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(0f, 0f, -30f), Vector3.forward);
            Hit(Red(0), 1000f, Vector3.forward);
            Hit(Red(1), 1000f, Vector3.forward);
            World.Until(() => Red(0).Dead, 1200);
            World.Frames(180);
            Vector3 at = Red(0).mainRig.position;
            GameWorld.Spawn(UnitKind.Melee, Team.Blue, new Vector3(at.x, 0f, at.z), Vector3.back);
            Assert.True(World.Until(() => (int)prints.GetValue(scars) > 0, 900), "no footprints");
            World.Press(KeyCode.F6);
            Assert.Equal(0, (int)prints.GetValue(scars));
        }

        // J43: after a team falls the aftermath plays: the "... FALLEN" caption and crows.
        [Fact]
        public void J43_AftermathCaptionAndCrows()
        {
            World.Battle("melee:1", "melee:2");
            Hit(Red(0), 1000f, Vector3.forward);
            Assert.True(World.Until(() => World.Screen().Contains("RED") && World.Screen().Contains("FALLEN"), 1500), "no caption");
            Assert.True(World.Until(() => Live("CO_Crow").Any(), 600), "no crows");
        }

        // J44: B calls a bombing run (planes, falling bombs, blasts); M starts the mortars.
        [Fact]
        public void J44_BombingRunAndMortars()
        {
            World.Battle("melee:6", "melee:6", 10);
            int mark = World.LogMark();
            try
            {
                World.Press(KeyCode.M);
                Assert.Contains("Mortars", World.Screen());
                Assert.True(World.Until(() => Live("CO_MortarShell").Any(), 900), "no mortar shell");
                World.Press(KeyCode.M);
                Assert.Contains("Mortars stopped", World.Screen());

                World.Press(KeyCode.B);
                Assert.Contains("inbound", World.Screen());
                Assert.True(World.Until(() => Live("CO_Bomber").Any(), 60), "no bomber");
                Assert.True(World.Until(() => Live("CO_AerialBlast").Any(), 1200), "no bomb blast");
                Assert.True(World.LoggedSince(mark, "Bombing run:"));
            }
            finally { World.Press(KeyCode.N); }
        }

        // J45: the sounds are synthesized at start and played on hits and gore.
        [Fact]
        public void J45_SoundsSynthesizedAndPlayedOnHits()
        {
            Assert.True(World.Until(() => World.LoggedSince(0, "sounds synthesized"), 600), "no synthesis");
            World.Battle("melee:2", "melee:2");
            int plays = Plays("CO_");
            Hit(Red(0), 40f, Vector3.forward);
            World.Frames(30);
            Assert.True(Plays("CO_") > plays);
            Assert.Contains(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.name.StartsWith("CO_Sfx") && s.clip != null);
        }

        // J46: F3 shows the AI debug view with its panel, F2 watches a unit; with DebugLog the Diag summary is logged.
        [Fact]
        public void J46_F3DebugViewF2WatchAndDiagLog()
        {
            World.Battle("melee:2", "melee:2", 10);
            try
            {
                World.Press(KeyCode.F3);
                World.Frames(1);
                Assert.Contains("AI debug  (", World.Screen());
                Input.SetMousePosition(MainCam.WorldToScreenPoint(Red(0).mainRig.position));
                World.Press(KeyCode.F2);
                World.Frames(1);
                Assert.Contains("Watching", World.Screen());
            }
            finally { Cfg.AIDebugOverlay.Value = false; World.Frames(1); }

            int mark = World.LogMark();
            try
            {
                Cfg.DebugLog.Value = true;
                Hit(Red(1), 20f, Vector3.forward);
                // Within 20 s, however long ago an earlier test with DebugLog on had its summary.
                Assert.True(World.Until(() => World.LoggedSince(mark, "Physics (last 20s):"), 60 * 21));
            }
            finally { Cfg.DebugLog.Value = false; }
        }
    }
}

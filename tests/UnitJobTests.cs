// One test per unit job (J04-J25 of the jobs list), each through the plug-in as the program joins it:
// the game's own hit paths (ProjectileHit.DoGameplayEffects, Explosion.Explode, Unit.Attack,
// MeleeWeapon.Attack), the battle loop ticking frames, and the OverhaulUnit the DataHandler.Start hook
// attached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace CinematicOverhaul.Tests
{
    /// <summary>
    /// Being in the "plugin" collection makes xUnit run these tests one after another rather than
    /// alongside the others in it. Each test drives the same World, Host, Cfg entries and static
    /// plug-in state, and several read private fields mid-run, so no two may overlap.
    /// </summary>
    [Collection("plugin")]
    public class UnitJobTests
    {
        // ---- small helpers: the game's own hit paths, settings restored after use, private state ----

        sealed class Restore<T> : IDisposable
        {
            /// <summary>
            /// The entry being overridden and its value as it was read at construction, which
            /// Dispose writes back.
            /// </summary>
            readonly ConfigEntry<T> e; readonly T old;
            /// <summary>
            /// The current value is read before the new one is set, so Dispose restores whatever
            /// was there, including a value an enclosing With had set; nested usings therefore
            /// unwind in reverse order back to the starting setting.
            /// </summary>
            public Restore(ConfigEntry<T> e, T v) { this.e = e; old = e.Value; e.Value = v; }
            public void Dispose() { e.Value = old; }
        }
        /// <summary>
        /// Meant for a using statement, so the setting is put back even when an assertion inside
        /// the block throws. For example, With(Cfg.HeadshotMultiplier, 2f) holds 2 only for the one
        /// Shoot call and then returns to the earlier value.
        /// </summary>
        static IDisposable With<T>(ConfigEntry<T> e, T v) => new Restore<T>(e, v);

        /// <summary>
        /// Instance and static, public and non-public, so one set of flags reaches private fields
        /// such as staggerTimer as well as static ones such as SquadCommander's inst.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Walks from the runtime type up through each base type, with DeclaredOnly at every level,
        /// because GetField on a derived type does not return a base class's private members. At
        /// each level a field wins over a property of the same name. If nothing matches anywhere,
        /// it throws MissingMemberException naming the runtime type and the member.
        /// </summary>
        static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, All | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(o);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }
        /// <summary>
        /// The cast unboxes a value-type field, so asking for the wrong type throws
        /// InvalidCastException rather than converting.
        /// </summary>
        static T Get<T>(object o, string name) => (T)Get(o, name);

        /// <summary>
        /// Returns null when the transform carries no Rigidbody; callers pass body parts that have
        /// one.
        /// </summary>
        static Rigidbody Rig(Transform t) => t.GetComponent<Rigidbody>();

        // Holds units still (kinematic), or lets them go again.
        static void Hold(bool held, params Component[] units)
        {
            // Every Rigidbody under each given component is switched, so a held unit is no longer
            // moved by forces or collisions while its AI keeps running. This is how the tests pin
            // a target in place or make a unit look stuck.
            foreach (Rigidbody r in units.SelectMany(u => u.GetComponentsInChildren<Rigidbody>())) r.isKinematic = held;
        }

        // A projectile of the given name lands on a rig, as MoveTransform lands one: the game's
        // ProjectileHit.DoGameplayEffects deals the damage, the plug-in's hooks around it react.
        static void Shoot(DataHandler target, Rigidbody rig, string name, float damage, Vector3 dir, float speed = 40f, float force = 300f, ObjectToSpawn[] spawns = null)
        {
            // Normalised so the offsets below are in metres whatever length the caller's direction
            // had.
            dir = dir.normalized;
            // The hit point sits 0.08 m before the rig's centre of mass along the shot, on the
            // side it comes from. For a shot along Vector3.right, it is 0.08 m to the left of the
            // centre.
            Vector3 at = rig.worldCenterOfMass - dir * 0.08f;
            var go = new GameObject(name);
            // The projectile object starts a further 0.3 m back, 0.38 m from the centre, and faces
            // along the shot, so hooks that read its position or forward see a plausible approach.
            go.transform.position = at - dir * 0.3f;
            go.transform.rotation = Quaternion.LookRotation(dir);
            var mt = go.AddComponent<MoveTransform>();
            mt.velocity = dir * speed;
            // Disabled so it never moves the object on its own; only its velocity is used, as the
            // impact velocity handed to the hit below.
            mt.enabled = false;
            var th = go.AddComponent<TeamHolder>();
            // The projectile belongs to the team opposite the target, so the hit counts as enemy
            // fire.
            th.team = target.unit.Team == Team.Red ? Team.Blue : Team.Red;
            var ph = go.AddComponent<ProjectileHit>();
            ph.damage = damage;
            ph.force = force;
            if (spawns != null) ph.objectsToSpawn = spawns;
            // The hit is delivered directly and synchronously, through the game's damage and the
            // plug-in's hooks, so health and hook state can be asserted on the very next line, as
            // the headshot test does with 40 x 2 = 80.
            ph.DoGameplayEffects(new HitData { point = at, normal = -dir, rigidbody = rig, collider = rig.GetComponent<Collider>(), transform = rig.transform }, mt.velocity);
            UnityEngine.Object.Destroy(go);
        }

        // A blast of the game's Explosion at a point, set off at once.
        static void Blast(Vector3 at, float damage, float radius, string name = "Explosion")
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var e = go.AddComponent<Explosion>();
            // With automatic off, the one blast is the explicit Explode call below. It runs
            // synchronously, so its damage, stress and grime can be checked straight after Blast
            // returns.
            e.automatic = false;
            e.damage = damage;
            e.radius = radius;
            e.Explode();
            UnityEngine.Object.Destroy(go);
        }

        // An enemy swordsman steps up to the target and swings at one part of it through the game's
        // MeleeWeapon.Attack; the blow lands on whatever part the swing reaches.
        static void Swing(DataHandler target, Transform part, float damage = 35f)
        {
            // The target's own attack timer is pushed far back, like the attacker's below, so
            // neither swings on its own during the set-up frames.
            target.unit.attackCounter = -100f;
            // The facing is flattened to the ground plane before normalising, so the attacker
            // lands 1.3 m straight in front of the target at the same height and faces back at it.
            Vector3 facing = target.characterForwardObject.forward; facing.y = 0f; facing.Normalize();
            Team team = target.unit.Team == Team.Red ? Team.Blue : Team.Red;
            DataHandler a = GameWorld.Spawn(UnitKind.Melee, team, target.transform.position + facing * 1.3f, -facing);
            a.unit.attackCounter = -100f;                          // no swings of its own
            // The new unit runs two frames before its weapon is used.
            World.Frames(2);
            var sword = (MeleeWeapon)a.weaponHandler.rightWeapon;
            sword.GetComponent<CollisionWeapon>().damage = damage;
            // Putting the internal counter at the cooldown lets the weapon's own cooldown allow
            // this attack at once. The bow and musket tests do the same.
            sword.internalCounter = sword.internalCooldown;
            sword.SetSpecificSwingDirection(part.position - sword.rigidbody.position);
            // Swing techniques are off for the call, so the plug-in's MeleeWeapon.Attack hook does
            // not replace the direction aimed at the part just above.
            using (With(Cfg.SwingTechniques, false))
                sword.Attack(part.position, target.mainRig, Vector3.zero);
            // Twelve frames give the swing time to reach the body before the caller asserts on the
            // result.
            World.Frames(12);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and loaded assets, so this is a raw
        /// count. Tests compare it with a count taken before the action rather than expecting an
        /// absolute number.
        /// </summary>
        static int Named(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g != null && g.name == name);

        /// <summary>
        /// emittedCount keeps growing over a system's life and is summed over every system with the
        /// name, so callers always compare against a reading taken before the action.
        /// </summary>
        static long Emitted(string name) => Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(p => p != null && p.name == name).Sum(p => p.emittedCount);

        /// <summary>
        /// Inactive children are found but then dropped by the activeInHierarchy test, so a face
        /// part that exists but is hidden does not count.
        /// </summary>
        static bool HasActiveChild(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).Any(t => t.name == name && t.gameObject.activeInHierarchy);

        /// <summary>
        /// A linear scan over TeamSystem.Units comparing squared main-rig distances. It skips null,
        /// dead and same-team units, keeps the first on a tie, and returns null when no enemy is
        /// alive.
        /// </summary>
        static DataHandler NearestEnemy(DataHandler d)
        {
            DataHandler best = null; float bd = float.MaxValue;
            foreach (DataHandler e in Landfall.TABS.TeamManagement.TeamSystem.Units)
            {
                if (e == null || e.Dead || e.unit.Team == d.unit.Team) continue;
                float dd = (e.mainRig.position - d.mainRig.position).sqrMagnitude;
                if (dd < bd) { bd = dd; best = e; }
            }
            return best;
        }

        // ---- J04-J25 ----

        [Fact]
        public void J04_HitReactions_HeadshotMultipliesDamageAndTheUnitStaggers()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            // Health raised to 1000 so the 80-point headshot neither kills nor starts a dying act,
            // and the exact subtraction can be checked.
            d.maxHealth = d.health = 1000f;
            // The reaction count is read before the shot; only a rise is asserted, since earlier
            // tests add to the same counter.
            int reactions = Diag.Reactions;
            using (With(Cfg.HeadshotMultiplier, 2f))
                Shoot(d, Rig(d.head), "Arrow", 40f, Vector3.right);
            // Compared to two decimal places: 40 damage times the multiplier of 2 leaves exactly
            // 920.
            Assert.Equal(1000f - 80f, d.health, 2);              // 40 x HeadshotMultiplier 2
            Assert.True(Diag.Reactions > reactions);
            // staggerTimer is private and read through Get; above zero means the hit started a
            // stagger.
            Assert.True(Get<float>(World.Unit(d), "staggerTimer") > 0f);

            // A sword swung at the head lands there, as a melee headshot (half the bonus: x21).
            d.maxHealth = d.health = 10000f;
            using (With(Cfg.HeadshotMultiplier, 41f))
                Swing(d, d.head);
            // With Swing's default of 35 damage, x21 takes 735, so any health below 9600 shows the
            // bonus applied; a plain 35-point blow would leave 9965.
            Assert.True(d.health < 10000f - 400f, "health " + d.health);
        }

        [Fact]
        public void J04_HitReactions_AMusketBallToTheHeadKillsOutright()
        {
            World.Battle("gun:1", "melee:1");
            DataHandler d = Host.Blue[0];
            // Health raised to 1000, so an ordinary hit leaves the unit alive and only an outright
            // head kill takes health to zero.
            d.maxHealth = d.health = 1000f;
            var musket = (RangeWeapon)Host.Red[0].weaponHandler.rightWeapon;
            Rigidbody head = Rig(d.head);
            // The ball is a fresh copy of the musket's own projectile, and SetProjectileStats
            // gives it the musket's stats, so the damage is the game's musket damage rather than a
            // number chosen here.
            GameObject ball = UnityEngine.Object.Instantiate(musket.ObjectToSpawn);
            musket.SetProjectileStats(ball, Vector3.right, 1f);
            Vector3 v = ball.GetComponent<MoveTransform>().velocity;
            // The velocity read from the ball's MoveTransform is passed as the impact, and the hit
            // is placed on the head rig directly.
            ball.GetComponent<ProjectileHit>().DoGameplayEffects(new HitData { point = head.position, normal = Vector3.left, rigidbody = head, collider = head.GetComponent<Collider>(), transform = head.transform }, v);
            UnityEngine.Object.Destroy(ball);
            Assert.True(d.health <= 0f, "health " + d.health);
        }

        [Fact]
        public void J05_Wounds_AnArrowWoundKeepsBleedingHealthAway()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            Shoot(d, d.mainRig, "Arrow", 40f, Vector3.right);
            float afterHit = d.health;
            // woundBleed is private; above zero means the arrow left a bleeding wound.
            Assert.True(Get<float>(World.Unit(d), "woundBleed") > 0f);
            // The free (left) hand presses the wound: a joint from it to the body.
            bool clutched = false;
            // Each of 60 frames is checked, and the result is ORed in, so a clutch seen on any
            // frame counts even if the joint is gone by the end.
            using (With(Cfg.ClutchChance, 5f))
                for (int i = 0; i < 60; i++)
                {
                    World.Frames(1);
                    // A clutch is a SpringJoint on the left hand whose connected body belongs to
                    // this same unit, not to a neighbour or a loose object.
                    clutched |= d.leftHand.GetComponents<SpringJoint>().Any(j => j.connectedBody != null && j.connectedBody.GetComponentInParent<DataHandler>() == d);
                }
            // The 0.5 margin means health has to keep falling after the hit, not merely differ by
            // rounding.
            Assert.True(d.health < afterHit - 0.5f, "health " + d.health + " after the hit " + afterHit);
            Assert.True(clutched, "no hand on the wound");
        }

        [Fact]
        public void J06_Fractures_ASwordBreaksALegAndItsJointSoftens()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            Rigidbody leg = Rig(d.legLeft);
            ConfigurableJoint joint = leg.GetComponent<ConfigurableJoint>();
            // The joint's spring is read before the blow, so the softening is measured against
            // this unit's own value.
            float spring = joint.slerpDrive.positionSpring;
            using (With(Cfg.BoneBreakChance, 1000f))
            using (With(Cfg.GoreEnabled, false))
                Swing(d, leg.transform);
            OverhaulUnit ou = World.Unit(d);
            // Either leg is accepted, because the blow lands on whatever part the swing reaches.
            Assert.True(ou.BrokenLegL || ou.BrokenLegR);
            // The break has to cut the drive to under a tenth of what it was.
            Assert.True(joint.slerpDrive.positionSpring < spring * 0.1f, "spring " + joint.slerpDrive.positionSpring);
        }

        [Fact]
        public void J07_Dismemberment_AKillingSwordBlowTakesAnArmOffIntoAGib()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            // Gibs are counted before the blow; only an increase is asserted.
            int gibs = Named("CO_Gib");
            using (With(Cfg.DismemberChance, 50f))
                Swing(d, d.leftArm, 400f);
            OverhaulUnit ou = World.Unit(d);
            // The limb tears for a moment before it comes off.
            Assert.True(World.Until(() => ou.LostArmL || ou.LostArmR, 120), "no arm lost");
            Assert.True(Named("CO_Gib") > gibs);
        }

        [Fact]
        public void J08_Dying_AKillingArrowStagesADyingActThenDeath()
        {
            // All four durations are pinned to 1 and set before the battle starts, so the dying
            // and downed stages have a fixed length when the unit is killed.
            using (With(Cfg.DyingMin, 1f))
            using (With(Cfg.DyingMax, 1f))
            using (With(Cfg.DownedMin, 1f))
            using (With(Cfg.DownedMax, 1f))
            {
                World.Battle("melee:1", "melee:1");
                DataHandler d = Host.Red[0];
                OverhaulUnit ou = World.Unit(d);
                Shoot(d, d.mainRig, "Arrow", 500f, Vector3.right);
                // Checked straight after a 500-damage arrow: the unit is not yet dead, even though
                // its health would be spent.
                Assert.False(d.Dead);                              // still on its feet...
                Assert.True(ou.Mortal);                            // ...in its dying act
                Assert.True(World.Until(() => d.Dead, 600), "never died");
                // Three more frames after Dead, so the plug-in's death handling has run before
                // DeathHandled is read.
                World.Frames(3);
                Assert.True(ou.DeathHandled);
                Assert.True(d.health <= 0f);
            }
        }

        [Fact]
        public void J09_Psyche_ABlastNearbyRaisesStress()
        {
            World.Battle("melee:1", "melee:1", 20);
            DataHandler d = Host.Red[0];
            OverhaulUnit ou = World.Unit(d);
            // Stress is zeroed so the rise below comes from this blast alone.
            ou.Stress = 0f;
            float health = d.health;
            // The blast centre is 3 m from the main rig with a 0.5 m radius, so only its nearness,
            // not its damage, can raise stress; the exact health comparison after it confirms no
            // damage was dealt.
            Blast(d.mainRig.position + new Vector3(3f, 0f, 0f), 150f, 0.5f);
            Assert.Equal(health, d.health);                        // out of the blast's reach
            Assert.True(ou.Stress > 0.065f, "stress " + ou.Stress);

            // Knocked flat, the unit is shell-shocked once its muscles have come back.
            d.ragdollControl = 0f;
            using (With(Cfg.ShellShockChance, 100f))
                Blast(d.mainRig.position + new Vector3(3.5f, 0f, 0f), 150f, 3f);
            // The private mood is compared by its name, so the test needs no reference to its
            // type.
            Assert.True(World.Until(() => Get(ou, "mood").ToString() == "Shock", 60 * 5), "no shell shock");
        }

        [Fact]
        public void J10_TestMode_StagesADownedUnitAndSendsAFriend()
        {
            using (With(Cfg.TestMode, true))
            {
                // The log mark is taken before the battle, because the staged scene is logged
                // during it.
                int mark = World.LogMark();
                World.Battle("melee:2", "");
                Assert.True(World.Until(() => World.LoggedSince(mark, "[Test] Scene 1:"), 60 * 8), "no scene staged");
                Assert.Contains(OverhaulUnit.All, o => o != null && o.Downed);
                Assert.Contains(OverhaulUnit.All, o => o != null && o.Act == HeroAct.Rescue);
                // The battle ends inside the using, while TestMode is still on.
                World.End();
            }
        }

        [Fact]
        public void J10_Heroics_AHeavierFriendSometimesCarriesTheDownedOnHisShoulder()
        {
            World.Battle("melee:1,ranged:1", "", 5);
            OverhaulUnit swordsman = World.Unit(Host.Red[0]), archer = World.Unit(Host.Red[1]);
            // ForceDowned has to report success, or the rescue below has no one to carry.
            Assert.True(archer.ForceDowned());
            // The carry is a chance at each grab; every rescue that drags is started again.
            bool carried = false;
            // Up to 25 attempts, stopping once a carry is seen or the archer is no longer downed.
            for (int i = 0; i < 25 && !carried && archer.Downed; i++)
            {
                swordsman.StartAct(HeroAct.Rescue, archer, null, 9f);
                // Waits until the rescue reaches phase 1 or stops being a rescue, then reads the
                // private carrying flag for that attempt.
                World.Until(() => Get<int>(swordsman, "actPhase") == 1 || swordsman.Act != HeroAct.Rescue, 60 * 8);
                carried = Get<bool>(swordsman, "carrying");
            }
            Assert.True(carried, "only ever dragged");
            World.End();
        }

        [Fact]
        public void J11_TacticalSteering_MeleeUnitsChargeTheLastStretch()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            // The game never sprints; the SetMovementSpeed hook's brain sets shift for the charge.
            Assert.True(World.Until(() => d.input.shift, 300), "never charged");
        }

        [Fact]
        public void J11_TacticalSteering_AUnitHeldStuckSideStepsAndThenGoesOn()
        {
            using (With(Cfg.Eyes, false))
            using (With(Cfg.ObstacleAvoidance, false))
            {
                World.Battle("melee:1", "melee:1");
                TacticalBrain brain = World.Unit(Host.Red[0]).brain;
                // Held kinematic, the unit cannot move however its brain steers, so only the stuck
                // check can start a side-step.
                Hold(true, Host.Red[0]);
                // A positive avoidTimer means the brain has judged the unit stuck and begun a
                // side-step.
                Assert.True(World.Until(() => Get<float>(brain, "avoidTimer") > 0f, 60 * 5), "never judged stuck");
                Hold(false, Host.Red[0]);
                // Once released, the timer has to run back to zero or below, showing the side-step
                // ends.
                Assert.True(World.Until(() => Get<float>(brain, "avoidTimer") <= 0f, 60 * 3), "the side-step never ends");
            }
        }

        [Fact]
        public void J12_IndependentMinds_AUnitPicksItsOwnFight()
        {
            using (With(Cfg59.RethinkE, 2f))
            {
                World.Battle("melee:4", "melee:4");
                // Passes when any living unit with MindOverriding set targets someone other than
                // NearestEnemy's pick, compared by reference. For example, a unit aiming at an
                // enemy 5 m away while another stands 3 m away counts.
                bool own = World.Until(() => OverhaulUnit.All.Any(o => o != null && o.IsAlive && o.MindOverriding
                    && o.data.targetData != null && o.data.targetData != NearestEnemy(o.data)), 1200);
                Assert.True(own, "every unit kept the game's nearest-enemy target");
            }
        }

        [Fact]
        public void J13_CombatDirector_AMedicBandagesTheWounded()
        {
            World.Battle("melee:2,medic:1", "", 20);
            DataHandler d = Host.Red[1];
            Shoot(d, d.mainRig, "Arrow", 70f, Vector3.right);
            float hurt = d.health;
            // Waits for a child named CO_Bandage on the wounded unit.
            Assert.True(World.Until(() => d.GetComponentsInChildren<Transform>().Any(t => t.name == "CO_Bandage"), 60 * 15), "no bandage");
            // Health has to be above what it was right after the 70-damage arrow, so the bandage
            // heals as well as appears.
            Assert.True(d.health > hurt);
            World.End();
        }

        // The lines a squad leader calls its orders with.
        static readonly HashSet<string> Shouts = new HashSet<string>(new[] { SquadCommander.ShoutAdvance, SquadCommander.ShoutFlank,
            SquadCommander.ShoutHold, SquadCommander.ShoutCharge, SquadCommander.ShoutFallBack, SquadCommander.ShoutEngage }.SelectMany(b => b));

        /// <summary>
        /// The screen text is split into lines and each whole line is looked up, so a shout only
        /// counts when it fills a line by itself.
        /// </summary>
        static bool ShoutShown() => World.Screen().Split('\n').Any(Shouts.Contains);

        // A group still forming breaks up under heavy fire: three blasts just ahead of it, hurting none.
        [Fact]
        public void J13_CombatDirector_AFormingGroupScattersUnderHeavyFire()
        {
            using (With(Cfg.ProneChance, 0f))
            {
                World.Battle("", "melee:1");
                // Three melee units placed 1 m apart in a row at z = -20, all facing forward.
                var red = new[] { -1f, 0f, 1f }.Select(x => World.Unit(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(x, 0f, -20f), Vector3.forward))).ToList();
                World.Frames(40);
                // A ScatterUntil earlier than now means a unit is not scattering; all three have
                // to be calm before the blasts.
                Assert.All(red, u => Assert.True(u.ScatterUntil < Time.time, "scattered before the blasts"));
                for (int i = 0; i < 3; i++)
                    Blast(OverhaulUnit.Flat(red[1].Position) + new Vector3(i * 2f - 2f, 0.2f, 5.5f), 30f, 3.6f);
                Assert.True(World.Until(() => red.All(u => u.ScatterUntil > Time.time), 120), "the group did not scatter");
            }
        }

        [Fact]
        public void J14_Squads_OrdersAreGivenAndLinesShownOverHeads()
        {
            World.Battle("melee:4", "melee:4");
            // SquadCommander's static inst field is read with the All flags, then its squads list
            // is read through Get.
            var squads = (List<Squad>)Get(typeof(SquadCommander).GetField("inst", All).GetValue(null), "squads");
            // Squads start on Advance; a member other than the leader takes up a later order.
            bool Followed() => squads.Any(s => s.order != SquadOrder.Advance
                && s.members.Any(m => m != s.leader && Get<SquadOrder>(m.brain, "seenOrder") == s.order));
            bool said = false, followed = false;
            // The non-short-circuit & evaluates both checks every frame, and each |= latches once
            // seen, so the shout and the order need not happen on the same frame. Until's own
            // result is ignored; the two asserts report each part separately.
            World.Until(() => (said |= ShoutShown()) & (followed |= Followed()), 60 * 15);
            Assert.True(followed, "no squad order taken up by a member");
            Assert.True(said, "no squad order called over a head");
        }

        // A squad that picks the flank in the very tick it forms goes round: its members take up
        // the order and head off to the side while the enemy is still far.
        [Fact]
        public void J14_Squads_AFlankOrderedAsTheSquadFormsIsFollowed()
        {
            // Flank chance 1 makes every new squad pick the flank. DebugLog on makes the Squad log
            // lines available for the failure message.
            using (With(Cfg.FlankChance, 1f))
            using (With(Cfg.DebugLog, true))
            {
                int mark = World.LogMark();
                World.Battle("", "");
                var red = new List<DataHandler>();
                // Three red units at x = -27, -25.5 and -24 on z = -14, each mirrored by a blue
                // unit on z = 14, so the two groups start 28 m apart.
                foreach (float x in new[] { -27f, -25.5f, -24f })
                {
                    red.Add(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(x, 0f, -14f), Vector3.forward));
                    GameWorld.Spawn(UnitKind.Melee, Team.Blue, new Vector3(x, 0f, 14f), Vector3.back);
                }
                float before = red.Average(d => d.mainRig.position.x), aside = 0f;
                // The average x is recomputed every frame and stored in aside; waiting stops as
                // soon as the group has moved more than 2 m sideways, or after 150 frames.
                World.Until(() => (aside = Mathf.Abs(red.Average(d => d.mainRig.position.x) - before)) > 2f, 150);
                Assert.True(aside > 2f, "the squad went " + aside.ToString("0.0") + " m aside " + string.Join(" | ", World.LogSince(mark).Where(l => l.Contains("Squad "))));
            }
        }

        [Fact]
        public void J15_WeaponPickup_ADisarmedUnitGoesBackForItsWeapon()
        {
            World.Battle("melee:2", "", 20);
            DataHandler d = Host.Red[0];
            OverhaulUnit ou = World.Unit(d);
            HoldingHandler hh = d.GetComponent<HoldingHandler>();
            // The held sword is kept so the pickup can be checked by reference: the same weapon
            // has to come back, not some other one.
            Holdable sword = hh.rightObject;
            // The disarm itself (a fumble, a burn) is the psyche's; here it is forced.
            typeof(OverhaulUnit).GetMethod("LoseWeapon", All).Invoke(ou, new object[] { new Vector3(1.5f, 2f, 0f) });
            Assert.True(ou.LostWeapon);
            Assert.Null(hh.rightObject);
            // Reference equality with the original sword, within 720 frames.
            Assert.True(World.Until(() => hh.rightObject == sword, 60 * 12), "weapon not picked up");
            Assert.False(ou.LostWeapon);
            World.End();
        }

        // A swordsman whose target stands on the terrace, where no path leads, goes after another enemy.
        [Fact]
        public void J15_Hunting_AMeleeUnitThatCantReachItsTargetGoesAfterAnother()
        {
            // The swordsman goes straight for its target: no ambush, flank or varied approach.
            using (With(Cfg.Ambushes, false))
            using (With(Cfg.Flanking, false))
            using (With(Cfg.VariedApproach, false))
            {
                World.Battle("", "");
                // Its target held on the terrace, and another enemy held 30 m away.
                Hold(true, GameWorld.Spawn(UnitKind.Melee, Team.Blue, new Vector3(9f, 4.5f, 21f), Vector3.back),
                    GameWorld.Spawn(UnitKind.Melee, Team.Blue, new Vector3(-20f, 0f, 30f), Vector3.forward));
                // The swordsman starts 13 m south of the terrace target on the ground, directly
                // below its x.
                OverhaulUnit ou = World.Unit(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(9f, 0f, 8f), Vector3.forward));
                // DebugDoing is added to the message, so a failure reports what the unit was doing
                // instead.
                Assert.True(World.Until(() => ou.Hunting == OverhaulUnit.HuntMode.Other, 60 * 14), "no hunt: " + ou.DebugDoing());
                World.End();
            }
        }

        [Fact]
        public void J16_SmartAim_ARangedUnitHoldsItsShotUntilItFacesTheTarget()
        {
            World.Battle("ranged:1", "melee:1", 30);
            DataHandler d = Host.Red[0];
            Rigidbody target = d.targetMainRig;
            Assert.NotNull(target);
            var bow = (RangeWeapon)d.weaponHandler.rightWeapon;
            // The direction to the target is flattened and normalised, and Face turns both the
            // body's forward and the bow.
            Vector3 to = target.position - d.mainRig.position; to.y = 0f; to.Normalize();
            void Face(Vector3 dir)
            {
                d.characterForwardObject.rotation = Quaternion.LookRotation(dir);
                bow.transform.rotation = Quaternion.LookRotation(dir);
            }
            Unit unit = d.unit;
            Face(-to);
            bow.internalCounter = bow.internalCooldown;
            // The attack timer is put one second past the weapon's lowest attack time, so the
            // unit's own timing allows a shot. The value is saved to tell a held shot from one
            // fired.
            unit.attackCounter = unit.lowestAttackTimeOfWeapons + 1f;
            float armed = unit.attackCounter;
            unit.Attack(target.position, target, Vector3.zero);
            // An unchanged counter means Attack returned without shooting; a shot resets it to 0,
            // as the next check expects.
            Assert.Equal(armed, unit.attackCounter);               // turned away: shot held back
            Face(to);
            unit.Attack(target.position, target, Vector3.zero);
            Assert.Equal(0f, unit.attackCounter);                  // on target: it fires
        }

        [Fact]
        public void J16_Artillery_TheCrewLaysItsGunAndAFriendProtectsIt()
        {
            World.Battle("artillery:1,melee:1", "", 5);
            OverhaulUnit gun = World.Unit(Host.Red[0]), friend = World.Unit(Host.Red[1]);
            // RoleWhy is the failure message if the unit was not given the artillery role.
            Assert.True(gun.IsArtillery, gun.RoleWhy);
            // An enemy swordsman turns up a few metres from the gun.
            GameWorld.Spawn(UnitKind.Melee, Team.Blue, Host.Red[0].mainRig.position + new Vector3(1f, -1.35f, 6f), Vector3.back);
            // Both have to hold on the same frame: the gun laying and the friend's private
            // guardGunThreat set.
            Assert.True(World.Until(() => gun.ArtilleryLaying && Get(friend, "guardGunThreat") != null, 60 * 5),
                "laying " + gun.ArtilleryLaying + ", guarded " + (Get(friend, "guardGunThreat") != null));
            World.End();
        }

        [Fact]
        public void J16_Artillery_AGunHoldsItsShotWhileAFriendStandsInItsLine()
        {
            World.Battle("artillery:1", "", 5);
            OverhaulUnit gun = World.Unit(Host.Red[0]);
            Vector3 at = Host.Red[0].mainRig.position;
            // A friend held 6 m in front of the gun, an enemy held 20 m out behind it.
            DataHandler friend = GameWorld.Spawn(UnitKind.Melee, Team.Red, at + new Vector3(0f, -1.35f, 6f), Vector3.forward);
            DataHandler enemy = GameWorld.Spawn(UnitKind.Melee, Team.Blue, at + new Vector3(0f, -1.35f, 20f), Vector3.back);
            Hold(true, friend, enemy);
            // The private aimState has to read exactly this text.
            Assert.True(World.Until(() => Get<string>(gun, "aimState") == "holding fire: friend in the line", 60 * 10),
                "never held: " + gun.DebugDoing());
            World.End();
        }

        [Fact]
        public void J17_MeleeDuels_ASwingGetsATechnique()
        {
            World.Battle("melee:1", "melee:1");
            var sword = (MeleeWeapon)Host.Red[0].weaponHandler.rightWeapon;
            // The game swings straight at the target; only the MeleeWeapon.Attack hook sets a swing direction.
            Assert.True(World.Until(() => sword.isSwinging && Get<Vector3>(sword, "specificSwingDirection").sqrMagnitude > 0f, 60 * 8),
                "no swing with a technique");
        }

        [Fact]
        public void J17_MeleeDuels_ADownedEnemyAloneGetsAFinisher()
        {
            using (With(Cfg5.FinisherChance, 1f))
            {
                World.Battle("melee:1", "melee:1");
                // Off to the side, far from the fight, so no other enemy comes near.
                OverhaulUnit ou = World.Unit(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(-24f, 0f, -22f), Vector3.right));
                DataHandler v = GameWorld.Spawn(UnitKind.Melee, Team.Blue, new Vector3(-19f, 0f, -22f), Vector3.left);
                World.Frames(2);
                Assert.True(World.Unit(v).ForceDowned());
                // The finisher has to start within 180 frames of the enemy being downed.
                Assert.True(World.Until(() => ou.Act == HeroAct.Execute, 60 * 3), "no finisher");
            }
        }

        [Fact]
        public void J18_Fire_AGunpowderBlastSetsAUnitBurning()
        {
            using (With(Cfg52.GunpowderFireChance, 1f))
            {
                World.Battle("melee:1", "melee:1", 5);
                // As at a start: no fire seen yet, so the first is the plug-in's own and kept as the template.
                typeof(FireStarter).GetField("template", All).SetValue(null, null);
                DataHandler d = Host.Red[0];
                Blast(d.mainRig.position + new Vector3(0f, 0f, 0.3f), 30f, 3f, "Grenade");
                // The burning effect is attached during the synchronous blast, so it is checked at
                // once.
                Assert.NotEmpty(d.GetComponentsInChildren<DamageOverTimeEffect>());
                float h = d.health;
                World.Frames(30);
                Assert.True(d.health < h, "no burn damage");
                // A second fire, copied from the first, burns as long as the first.
                DataHandler e = Host.Blue[0];
                Blast(e.mainRig.position + new Vector3(0f, 0f, -0.3f), 30f, 3f, "Grenade");
                // Equal effectTime on both units shows the second fire was copied from the first.
                Assert.Equal(d.GetComponentInChildren<DamageOverTimeEffect>().effectTime, e.GetComponentInChildren<DamageOverTimeEffect>().effectTime);
            }
        }

        [Fact]
        public void J18_Fire_ABombBlastsSmokeIsSeeThrough()
        {
            World.Battle("explosive:1", "melee:1");
            // The blast the game spawns where a bomb lands.
            GameObject bomb = ((RangeWeapon)Host.Red[0].weaponHandler.rightWeapon).ObjectToSpawn;
            // The first spawn entry of the bomb projectile, created directly at a point on the
            // field.
            GameObject blast = UnityEngine.Object.Instantiate(bomb.GetComponent<ProjectileHit>().objectsToSpawn[0].objectToSpawn, new Vector3(0f, 0.2f, -14f), Quaternion.identity);
            // Activated explicitly, because the copy takes its active state from the prefab.
            blast.SetActive(true);
            // Only active renderers are searched, so the smoke found is one that is showing.
            ParticleSystemRenderer smoke = blast.GetComponentInChildren<ParticleSystemRenderer>(false);
            Assert.NotNull(smoke);
            Assert.True(World.Until(() => smoke.sharedMaterial.name.StartsWith("CO_Faded_"), 150), "smoke not faded");
        }

        [Fact]
        public void J18_Fire_TheGameFireOutlastsItsBurnAndLightsSmallFires()
        {
            using (With(Cfg5.BurnDuration, 0.25f))
            using (With(Cfg52.FireLength, 1f))
            using (With(Cfg52.FireVisualLength, 1f))
            using (With(Cfg52.GunpowderFireChance, 1f))
            using (With(Cfg52.SmoulderTime, 0f))
            {
                World.Battle("fire:1", "melee:2", 5);
                DataHandler a = Host.Blue[0], b = Host.Blue[1];
                // The fire thrower's pot lands on a: the game's fire effect burns it.
                GameObject pot = UnityEngine.Object.Instantiate(((RangeWeapon)Host.Red[0].weaponHandler.rightWeapon).ObjectToSpawn);
                // The pot belongs to Red, so its hit counts against the blue unit.
                pot.GetComponent<TeamHolder>().team = Team.Red;
                pot.GetComponent<ProjectileHit>().DoGameplayEffects(new HitData { point = a.mainRig.position, normal = Vector3.back, rigidbody = a.mainRig }, Vector3.forward);
                UnityEngine.Object.Destroy(pot);
                // The thrower is killed at once, so no second pot lands and the single fire below
                // stays the only one.
                Host.Red[0].healthHandler.TakeDamage(10000f, Vector3.down);   // no second pot
                World.Frames(1);
                // Single requires exactly one burning effect on the unit.
                DamageOverTimeEffect fire = a.GetComponentsInChildren<DamageOverTimeEffect>().Single();
                ParticleSystem[] flames = fire.GetComponentsInChildren<ParticleSystem>();
                Assert.NotEmpty(flames);
                // Its burn is spent in under a second; its own remover would take it at 4 s, the
                // plug-in keeps the flames going past that.
                float lit = Time.time;
                // Waits until 4.5 s after ignition, past the 4 s at which the effect's own remover
                // would act.
                World.Until(() => Time.time > lit + 4.5f, 60 * 10);
                Assert.True(fire != null && V5Hooks.BurnLeft(fire) <= 0f, "the burn never ended");
                Assert.All(flames, f => Assert.True(f != null && f.isEmitting, "flames out"));
                // Once a is dead, with no smoulder after its burn, its flames burn down.
                using (With(Cfg.MortalWounds, false)) a.healthHandler.TakeDamage(10000f, Vector3.down);
                // A destroyed particle system compares equal to null in Unity, so removed flames
                // count as out, just like stopped ones.
                Assert.True(World.Until(() => flames.All(f => f == null || !f.isEmitting), 60 * 5), "flames still on the body");
                // A gunpowder blast on b: the plug-in's small fire is a copy of the game's effect
                // (found by a search that an earlier fire in this run may have held off).
                typeof(FireStarter).GetField("nextSearch", All).SetValue(null, 0f);
                Blast(b.mainRig.position + new Vector3(0f, 0f, 0.3f), 30f, 3f, "Grenade");
                var prefab = (DamageOverTimeEffect)typeof(FireStarter).GetField("prefab", All).GetValue(null);
                // No parent and no valid scene mark a prefab asset, not an object placed in the
                // world.
                Assert.True(prefab != null && prefab.transform.parent == null && !prefab.gameObject.scene.IsValid(), "no game fire effect found");
                // The fire on b carries the prefab's name, showing it was copied from the game's
                // effect.
                Assert.Contains(b.GetComponentsInChildren<DamageOverTimeEffect>(), d => d.name == prefab.name);
            }
        }

        [Fact]
        public void J18_Fire_ABurningUnitSetsTheOneItTouchesBurning()
        {
            using (With(Cfg52.FireSpreadChance, 1f))
            using (With(Cfg.LogHitTypes, true))
            {
                World.Battle("", "", 1);
                // Two friends side by side, away from any enemy; one catches fire.
                OverhaulUnit a = World.Unit(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(-24f, 0f, -22f), Vector3.right));
                OverhaulUnit b = World.Unit(GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(-24f, 0f, -21.7f), Vector3.right));
                // Held pressed together.
                Hold(true, a, b);
                World.Frames(5);
                int mark = World.LogMark();
                Assert.True(FireStarter.Ignite(a, true, "test"));
                Assert.True(World.Until(() => b.V5Burning, 60 * 3), "the fire did not pass on");
                // LogHitTypes is on so that this catch line is written to the log.
                Assert.True(World.LoggedSince(mark, "caught fire (touching a burning unit)"));
            }
        }

        [Fact]
        public void J19_Water_AUnitFallingIntoThePondSplashesAndFloats()
        {
            // The mark is taken before the battle, since the water zones are logged while it
            // starts.
            int mark = World.LogMark();
            World.Battle("melee:1", "melee:1");
            Assert.True(World.LoggedSince(mark, "Water: found"), "water zones not found");
            long splashes = Emitted("CO_SplashDrops");
            // The unit is spawned 4 m up at x = 15, where it has to fall into the pond.
            DataHandler d = GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(15f, 4f, 0f), Vector3.forward);
            OverhaulUnit ou = World.Unit(d);
            Assert.True(World.Until(() => ou.InWaterAny, 300), "never in the water");
            Assert.True(World.Until(() => Emitted("CO_SplashDrops") > splashes, 120), "no splash");
            // Dead, the body rises to float at the pond's surface instead of lying on its bottom.
            float top = UnityEngine.Object.FindObjectOfType<Water>().GetComponent<Collider>().bounds.max.y;
            d.healthHandler.TakeDamage(10000f, Vector3.down);
            Assert.True(World.Until(() => d.Dead, 600), "never died");
            // Within 0.3 m of the surface counts as floating; the check after 120 more frames
            // shows it stays there.
            Assert.True(World.Until(() => d.mainRig.position.y > top - 0.3f, 240), "the body never rose");
            World.Frames(120);
            Assert.True(d.mainRig.position.y > top - 0.3f, "the body did not stay afloat");
        }

        [Fact]
        public void J20_Deformation_AHeavyBlowDentsTheBodyMesh()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            var smr = d.GetComponentInChildren<SkinnedMeshRenderer>();
            Mesh orig = smr.sharedMesh;
            // Mesh.vertices returns a copy, so these are the positions before the hit.
            Vector3[] before = orig.vertices;
            d.maxHealth = d.health = 1000f;
            // On the head: a living skull takes no crush or bent bone, so the dent is the hit's own.
            Shoot(d, Rig(d.head), "Boulder", 40f, Vector3.right, 20f);
            World.Frames(3);
            // A different mesh object has to be on the renderer, so the dent goes to a copy and
            // the shared asset is untouched.
            Assert.NotSame(orig, smr.sharedMesh);
            Vector3[] after = smr.sharedMesh.vertices;
            // Vertices are compared index by index; a squared shift over 1e-6 means a move of more
            // than 1 mm.
            Assert.Contains(Enumerable.Range(0, before.Length), i => (after[i] - before[i]).sqrMagnitude > 1e-6f);
        }

        [Fact]
        public void J20_Crushing_AUnitThrownAtAnotherDentsIt()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = Host.Red[0];
            var smr = d.GetComponentInChildren<SkinnedMeshRenderer>();
            Mesh orig = smr.sharedMesh;
            Vector3[] before = orig.vertices;
            // A unit flung at it, as a blast throws one: its torso, four times the head's mass, strikes the head.
            Vector3 lift = Vector3.up * (d.head.position.y - d.mainRig.position.y);
            DataHandler thrown = GameWorld.Spawn(UnitKind.Melee, Team.Red, d.transform.position + Vector3.right * 2f + lift, Vector3.left);
            // Flat speed of 20 m/s straight at the head, plus 2 m/s up.
            Vector3 v = Vector3.ProjectOnPlane(d.head.position - thrown.mainRig.position, Vector3.up).normalized * 20f + Vector3.up * 2f;
            thrown.fallTime = 1f; thrown.ragdollControl = 0f;   // knocked off its feet
            // Every part gets the same velocity, so the body flies as one piece instead of being
            // pulled apart.
            foreach (Rigidbody r in thrown.GetComponentsInChildren<Rigidbody>()) r.velocity = v;
            // A fresh mesh on the renderer within 60 frames is the sign of a crush dent.
            Assert.True(World.Until(() => !ReferenceEquals(orig, smr.sharedMesh), 60), "no crush dent");
            Vector3[] after = smr.sharedMesh.vertices;
            Assert.Contains(Enumerable.Range(0, before.Length), i => (after[i] - before[i]).sqrMagnitude > 1e-6f);
        }

        [Fact]
        public void J21_Reflexes_AFallingUnitFlailsInTheAirLandsHardAndRollsOut()
        {
            World.Battle("melee:1", "melee:1");
            DataHandler d = GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(-20f, 8f, -20f), Vector3.forward);
            OverhaulUnit ou = World.Unit(d);
            // Every part starts moving 4 m/s to the left, which is the sideways speed that should
            // turn into a roll.
            foreach (Rigidbody r in d.GetComponentsInChildren<Rigidbody>()) r.velocity = Vector3.left * 4f;
            // nmL is private and read by the name of its value.
            Assert.True(World.Until(() => Get(ou, "nmL").ToString() == "Airborne", 120), "no airborne reflex");
            float fastest = 0f;
            // The fastest downward speed is recorded on each frame while the unit is airborne, and
            // waiting stops on the first frame it is not.
            Assert.True(World.Until(() => { fastest = Mathf.Max(fastest, -d.mainRig.velocity.y); return Get(ou, "nmL").ToString() != "Airborne"; }, 400), "never landed");
            // Nothing holds the fall up: from 8 m it lands at more than 10 m/s, and the sideways
            // speed carries into a roll.
            Assert.True(fastest > 10f, "fell at " + fastest.ToString("0.0") + " m/s");
            Assert.Equal("Roll", Get(ou, "nmL").ToString());
            // Below 3 m shows it came down off the spawn height, and it has to be alive.
            Assert.True(d.mainRig.position.y < 3f && !d.Dead);
        }

        // Units slipping slowly off the terrace's edge may catch it with both hands and hang there.
        [Fact]
        public void J21_Reflexes_UnitsSlippingOffTheTerraceCatchItsEdge()
        {
            World.Battle("", "");
            int hung = 0;
            for (int i = 0; i < 8; i++)
            {
                // At the south edge (z = 17), knocked off their feet and drifting back over it.
                DataHandler d = GameWorld.Spawn(UnitKind.Melee, Team.Blue, new Vector3(6.5f + i * 0.7f, 4.5f, 17.15f), Vector3.forward);
                OverhaulUnit ou = World.Unit(d);
                World.Frames(20);
                d.ragdollControl = 0f;
                foreach (Rigidbody r in d.GetComponentsInChildren<Rigidbody>()) r.velocity = Vector3.back * 0.5f;
                // Each unit gets 120 frames; the test only needs one of the eight to hang.
                if (World.Until(() => Get(ou, "nmL").ToString() == "LedgeHang", 120)) hung++;
            }
            Assert.True(hung > 0, "no unit caught the edge");
        }

        // A unit stumbling into something hip-high topples over it and lands there.
        [Fact]
        public void J21_Reflexes_AStumbleIntoALowBlockTopplesOverIt()
        {
            World.Battle("", "");
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.layer = LayerMask.NameToLayer("Map");
            block.transform.position = new Vector3(-25f, 0.6f, -25f);
            // The block is 4 m wide, 1.2 m high and 1 m deep, and sits on the ground with its near
            // face at z = -25.5, 0.5 m in front of the unit.
            block.transform.localScale = new Vector3(4f, 1.2f, 1f);
            DataHandler d = GameWorld.Spawn(UnitKind.Melee, Team.Red, new Vector3(-25f, 0f, -26f), Vector3.forward);
            OverhaulUnit ou = World.Unit(d);
            World.Frames(30);
            // The private stagger fields are set directly: one second, speed 1, toward the block.
            foreach (var (name, value) in new (string, object)[] { ("staggerTimer", 1f), ("staggerSpeed", 1f), ("staggerDir", Vector3.forward) })
                typeof(OverhaulUnit).GetField(name, All).SetValue(ou, value);
            Assert.True(World.Until(() => Get(ou, "nmL").ToString() == "Topple", 30), "no topple");
            float fastest = 0f;
            // The predicate always returns false, so this runs the full 90 frames just to record
            // the highest speed.
            World.Until(() => { fastest = Mathf.Max(fastest, d.mainRig.velocity.magnitude); return false; }, 90);
            // The distance is measured before the block is destroyed.
            float away = Vector3.Distance(d.mainRig.position, block.transform.position);
            UnityEngine.Object.Destroy(block);
            Assert.True(fastest < 12f, "thrown at " + fastest.ToString("0") + " m/s");
            Assert.True(away < 2.5f, "ended " + away.ToString("0.0") + " m from the block");
        }

        [Fact]
        public void J22_Animals_StandFirmUnderAHit()
        {
            World.Battle("", "melee:1");
            DataHandler d = GameWorld.Spawn(UnitKind.Animal, Team.Red, new Vector3(0f, 0f, -8f), Vector3.forward);
            OverhaulUnit ou = World.Unit(d);
            Assert.True(ou.IsBeast);                               // asked before its first physics step, as a director may
            World.Frames(2);
            Assert.True(ou.BeastStands);
            Shoot(d, d.mainRig, "Arrow", 20f, Vector3.right);
            World.Frames(3);
            // Exactly zero: the arrow started no stagger at all.
            Assert.Equal(0f, Get<float>(ou, "staggerTimer"));      // a person would still be stumbling

            // AnimalsSilent: its lines reach no screen; off, they do.
            HeroDirector.Say(ou, new[] { "Grr!" });
            World.Frames(1);
            // With the settings as they stand, the line must not reach the screen.
            Assert.DoesNotContain("Grr!", World.Screen());
            using (With(Cfg56.AnimalsSilent, false))
            {
                HeroDirector.Say(ou, new[] { "Grr!" });
                World.Frames(1);
                Assert.Contains("Grr!", World.Screen());
            }
            // Nor do they call squad orders.
            World.Battle("animal:3", "animal:3");
            // Until is expected to run the full 120 frames with no shout, so its false result is
            // asserted.
            Assert.False(World.Until(ShoutShown, 60 * 2), "an animal called a squad order");
        }

        [Fact]
        public void J23_Faces_AHeadshotSpinsTheEyes()
        {
            World.Battle("melee:1", "melee:1", 5);
            DataHandler d = Host.Red[0];
            d.maxHealth = d.health = 1000f;
            Shoot(d, Rig(d.head), "Arrow", 20f, Vector3.right);
            // Only an active child named CO_Eye_spiral under the head counts.
            Assert.True(World.Until(() => HasActiveChild(d.head, "CO_Eye_spiral"), 60), "no dazed spiral");
        }

        [Fact]
        public void J24_Shock_ALightningHitConvulsesWithXRayBones()
        {
            World.Battle("melee:2", "melee:1", 5);
            DataHandler d = Host.Red[0], next = Host.Red[1];
            // The bolt's chain jumps on from the struck unit to the one beside it.
            var chain = new GameObject("Chain Lightning");
            // Kept inactive, so the ChainLightning added to it does nothing here; it is only
            // handed to the hit as the object to spawn.
            chain.SetActive(false);
            chain.AddComponent<ChainLightning>();
            Shoot(d, d.mainRig, "Lightning Bolt", 20f, Vector3.right, spawns: new[] { new ObjectToSpawn { objectToSpawn = chain } });
            UnityEngine.Object.Destroy(chain);
            Assert.True(World.Until(() => d.GetComponent<ShockXRay>() != null && next.GetComponent<ShockXRay>() != null, 60), "no x-ray strobe");
            // The neighbour's private bones list has to hold at least one bone object.
            Assert.NotEmpty(Get<System.Collections.IList>(next.GetComponent<ShockXRay>(), "bones").Cast<GameObject>());
        }

        [Fact]
        public void J25_Grime_ABlastNearbyLeavesDirtOnTheBody()
        {
            World.Battle("melee:1", "melee:1", 20);
            DataHandler d = Host.Red[0];
            // Find looks among the unit's direct children by name; there is no grime before the
            // blast.
            Assert.Null(d.transform.Find("CO_Grime"));
            // The blast centre is 1.5 m from the main rig with a 1 m radius. The grime is checked
            // on the very next line, which works because Explode runs synchronously.
            Blast(d.mainRig.position + new Vector3(1.5f, -0.5f, 0f), 100f, 1f);
            Assert.NotNull(d.transform.Find("CO_Grime"));
        }
    }
}

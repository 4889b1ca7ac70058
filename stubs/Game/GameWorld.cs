// Stand-in for the game's own code: the host side of the game — map, camera, services, spawning and the battle AI loop.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Landfall.TABS.TeamManagement;
using Landfall.TABS.Environment;

/// <summary>The kinds of unit the stand-in game can spawn.</summary>
public enum UnitKind { Melee, Ranged, Explosive, Animal, Lightning, Gun, Medic, Artillery, Fire }

/// <summary>
/// Stand-in-only API for the host program: build the map, register the services, spawn units,
/// switch the game state. The battle itself runs in <see cref="BattleAI"/> as the engine ticks frames.
/// </summary>
public static class GameWorld
{
    public static GameStateManager StateManager { get; private set; }
    public static ParticlePlayer Particles { get; private set; }
    public static SoundPlayer Sounds { get; private set; }
    public static BattleAI Loop { get; private set; }
    public static Camera MainCamera { get; private set; }
    public static Light Sun { get; private set; }
    public static GameObject Map { get; private set; }

    /// <summary>Everything at once: services, then the map loaded as a scene, in Simulation state.</summary>
    public static void Setup()
    {
        RegisterServices();
        LoadMap();
    }

    /// <summary>Loads the map as a scene, as the game loads each map: the last scene's objects go (units too),
    /// the map, camera, light and battle loop are built into the new scene, then sceneLoaded is raised.</summary>
    public static void LoadMap()
    {
        SceneManager.AddToBuild("Map", () =>
        {
            BuildMap();
            MakeCamera(new Vector3(0f, 14f, -26f), Vector3.zero);
            MakeSun();
            EnsureLoop();
        });
        SceneManager.LoadScene("Map");
    }

    /// <summary>GameStateManager (Simulation), an offline network service, ParticlePlayer and SoundPlayer.</summary>
    public static void RegisterServices()
    {
        StateManager = new GameStateManager();
        Particles = new ParticlePlayer();
        Sounds = new SoundPlayer();
        ServiceLocator.RegisterService(StateManager);
        ServiceLocator.RegisterService<TFBGames.INetworkService>(new TFBGames.OfflineNetworkService());
        ServiceLocator.RegisterService(Particles);
        ServiceLocator.RegisterService(Sounds);
    }

    /// <summary>Flat ground on layer "Map", one wall, a raised ledge and a pond (a Water trigger volume).</summary>
    public static GameObject BuildMap()
    {
        Map = MapBuilder.Build();
        return Map;
    }

    public static Camera MakeCamera(Vector3 position, Vector3 lookAt)
    {
        GameObject go = new GameObject("Main Camera");
        go.tag = "MainCamera";
        go.transform.position = position;
        go.transform.rotation = Quaternion.LookRotation(lookAt - position);
        MainCamera = go.AddComponent<Camera>();
        MainCamera.fieldOfView = 60f;
        go.AddComponent<AudioListener>();
        go.AddComponent<PostProcessLayer>().volumeLayer = LayerMask.GetMask("PostProcessing");
        MainCam mc = go.AddComponent<MainCam>();
        mc.m_camera = MainCamera;
        MainCam.instance = mc;
        return MainCamera;
    }

    public static Light MakeSun()
    {
        GameObject go = new GameObject("Sun");
        go.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        Sun = go.AddComponent<Light>();
        Sun.type = LightType.Directional;
        Sun.intensity = 1.1f;
        RenderSettings.sun = Sun;
        // The scene's baked sky light, as the game's lighting would leave it.
        var sky = new UnityEngine.Rendering.SphericalHarmonicsL2();
        sky.AddAmbientLight(RenderSettings.ambientLight);
        RenderSettings.ambientProbe = sky;
        return Sun;
    }

    public static BattleAI EnsureLoop()
    {
        if (Loop == null) Loop = new GameObject("Game").AddComponent<BattleAI>();
        return Loop;
    }

    /// <summary>Switches the game state (Simulation, Battle, Inactive).</summary>
    public static void SetState(GameState state)
    {
        if (StateManager == null) RegisterServices();
        StateManager.SetState(state);
    }

    public static GameState State => StateManager != null ? StateManager.GameState : GameState.Simulation;

    /// <summary>Spawns a unit of a kind for a team, standing at a position and facing a direction.</summary>
    public static DataHandler Spawn(UnitKind kind, Team team, Vector3 position, Vector3 facing)
    {
        EnsureLoop();
        DataHandler d = UnitBuilder.Build(kind, team, position, facing);
        TeamSystem.Register(d);
        return d;
    }

    public static int Alive(Team team) => TeamSystem.Alive(team);

    /// <summary>The one team with units left standing when the other has none; null while both fight.</summary>
    public static Team? Winner()
    {
        int red = TeamSystem.Alive(Team.Red), blue = TeamSystem.Alive(Team.Blue);
        if (red > 0 && blue == 0) return Team.Red;
        if (blue > 0 && red == 0) return Team.Blue;
        return null;
    }
}

namespace Landfall.TABS.TeamManagement
{
    /// <summary>The units on the field, by team.</summary>
    public static class TeamSystem
    {
        public static readonly List<DataHandler> Units = new List<DataHandler>();

        public static void Register(DataHandler d) { if (d != null && !Units.Contains(d)) Units.Add(d); }

        public static int Alive(Team team)
        {
            int n = 0;
            for (int i = 0; i < Units.Count; i++)
            {
                DataHandler d = Units[i];
                if (d != null && !d.Dead && d.unit != null && d.unit.Team == team) n++;
            }
            return n;
        }

        public static void Clear() { Units.Clear(); }
    }
}

namespace Landfall.TABS.Environment
{
    /// <summary>Builds the stand-in battlefield.</summary>
    public static class MapBuilder
    {
        public static GameObject Build()
        {
            int map = LayerMask.NameToLayer("Map");
            GameObject root = new GameObject("Map");
            Material ground = new Material(Shader.Find("Standard")) { color = new Color(0.42f, 0.55f, 0.3f) };
            Material stone = new Material(Shader.Find("Standard")) { color = new Color(0.55f, 0.53f, 0.5f) };

            // Between the spawn rows (red from z < 0, blue from z > 0, x -5.4..3.6): a wall west of the
            // fight; a hill east of it whose 4.5 m top drops sheer to the ground on the west and into the
            // pond on the east, reached from the south by a 38-degree ramp and from the north by a ramp
            // to a 3.3 m ledge and a 1.2 m climb; and a 1.8 m deep pond in a pit east of the hill.
            const float pondX0 = 12f, pondX1 = 18f, pondZ0 = -5f, pondZ1 = 5f, pondDepth = 1.8f;
            Block(root, "Ground", new Vector3((pondX0 - 60f) * 0.5f, -1.5f, 0f), new Vector3(pondX0 + 60f, 3f, 120f), map, ground);
            Block(root, "Ground", new Vector3((pondX1 + 60f) * 0.5f, -1.5f, 0f), new Vector3(60f - pondX1, 3f, 120f), map, ground);
            Block(root, "Ground", new Vector3((pondX0 + pondX1) * 0.5f, -1.5f, (pondZ0 - 60f) * 0.5f), new Vector3(pondX1 - pondX0, 3f, pondZ0 + 60f), map, ground);
            Block(root, "Ground", new Vector3((pondX0 + pondX1) * 0.5f, -1.5f, (pondZ1 + 60f) * 0.5f), new Vector3(pondX1 - pondX0, 3f, 60f - pondZ1), map, ground);
            Block(root, "Pit Floor", new Vector3((pondX0 + pondX1) * 0.5f, -pondDepth - 0.5f, (pondZ0 + pondZ1) * 0.5f), new Vector3(pondX1 - pondX0, 1f, pondZ1 - pondZ0), map, ground);
            Block(root, "Wall", new Vector3(-10f, 1.5f, 0f), new Vector3(0.6f, 3f, 16f), map, stone);
            const float hillX0 = 6f, hillX1 = pondX0, top = 4.5f, ledge = 3.3f, ramp = 38f, slab = 0.5f;
            float cx = (hillX0 + hillX1) * 0.5f, wide = hillX1 - hillX0;
            Block(root, "Hill", new Vector3(cx, top * 0.5f, 0f), new Vector3(wide, top, 4f), map, stone);
            Block(root, "Ledge", new Vector3(cx, ledge * 0.5f, 3f), new Vector3(wide, ledge, 2f), map, stone);
            Ramp(root, new Vector3(cx, 0f, -2f), top, -1f, wide, ramp, slab, ground);
            Ramp(root, new Vector3(cx, 0f, 4f), ledge, 1f, wide, ramp, slab, ground);

            // Under the east end of the blue archers' row (z = 19, x 6..12): a 4.5 m terrace, sheer on
            // every side and with no way up, that the archers spawned on it shoot from and fall off.
            const float terrace = 4.5f;
            Block(root, "Terrace", new Vector3(9f, terrace * 0.5f, 20f), new Vector3(6f, terrace, 6f), map, stone);

            // Across the whole field behind the red row (which comes from z = -16; the battles in the
            // tests come from -8 and 8): a 0.74 m wall, sheer towards the row, which climbs it on the way,
            // and a 38-degree ramp down towards the fight (a path still leads over it both ways).
            const float across = 120f, step = 0.74f, wallZ = -14.4f;
            Block(root, "Low Wall", new Vector3(0f, step * 0.5f, wallZ - 0.4f), new Vector3(across, step, 0.8f), map, stone);
            Ramp(root, new Vector3(0f, 0f, wallZ), step, 1f, across, ramp, slab, ground);

            // The pond: a Water trigger volume filling the pit to just under the ground's top.
            GameObject pond = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pond.name = "Pond Water";
            pond.transform.SetParent(root.transform, false);
            pond.transform.position = new Vector3((pondX0 + pondX1) * 0.5f, (-pondDepth - 0.1f) * 0.5f, (pondZ0 + pondZ1) * 0.5f);
            pond.transform.localScale = new Vector3(pondX1 - pondX0, pondDepth - 0.1f, pondZ1 - pondZ0);
            pond.layer = LayerMask.NameToLayer("Water");
            pond.GetComponent<Collider>().isTrigger = true;
            pond.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.2f, 0.4f, 0.7f, 0.6f) };
            Water w = pond.AddComponent<Water>();
            w.waterSinkOffset = 0.5f;
            return root;
        }

        // A slab sloping down from height `rise` at the edge `edge` (x is its middle) to the ground,
        // outwards along z in the direction `side` (-1 or 1).
        private static void Ramp(GameObject root, Vector3 edge, float rise, float side, float wide, float degrees, float slab, Material mat)
        {
            float run = rise / Mathf.Tan(degrees * Mathf.Deg2Rad), length = rise / Mathf.Sin(degrees * Mathf.Deg2Rad);
            Quaternion tilt = Quaternion.Euler(side * degrees, 0f, 0f);
            Vector3 mid = new Vector3(edge.x, rise * 0.5f, edge.z + side * run * 0.5f);
            Block(root, "Ramp", mid - tilt * Vector3.up * (slab * 0.5f), new Vector3(wide, slab, length), LayerMask.NameToLayer("Map"), mat).transform.rotation = tilt;
        }

        private static GameObject Block(GameObject root, string name, Vector3 position, Vector3 size, int layer, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(root.transform, false);
            go.transform.position = position;
            go.transform.localScale = size;
            go.layer = layer;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }
    }
}

namespace Landfall.TABS.AI
{
    using GState = Landfall.TABS.GameState.GameState;

    /// <summary>
    /// The game's unit AI and physics batch: each physics step every unit stands and walks;
    /// each frame in Battle every living unit picks the nearest living enemy, tells its UnitAPI
    /// (target, sight, look, speed) and attacks when the in-range counter has run down.
    /// </summary>
    public class BattleAI : MonoBehaviour
    {
        private static int mapMask = -2;

        private void FixedUpdate()
        {
            List<DataHandler> units = TeamSystem.Units;
            for (int i = 0; i < units.Count; i++)
            {
                DataHandler d = units[i];
                if (d == null) continue;
                StandingHandler s = d.GetComponent<StandingHandler>();
                if (s != null && s.enabled) s.BatchedFixedUpdate();
                MovementHandler m = d.GetComponent<MovementHandler>();
                if (m != null && m.enabled) m.BatchedFixedUpdate();
            }
        }

        private void Update()
        {
            TeamSystem.Units.RemoveAll(u => u == null);
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm == null || gsm.GameState != GState.Battle) return;
            List<DataHandler> units = TeamSystem.Units;
            for (int i = 0; i < units.Count; i++)
            {
                DataHandler d = units[i];
                if (d == null || d.Dead || d.unit == null || d.mainRig == null) continue;
                UnitAPI api = d.GetComponent<UnitAPI>();
                if (api == null) continue;
                Think(d, api, units);
            }
        }

        private static void Think(DataHandler d, UnitAPI api, List<DataHandler> units)
        {
            Unit unit = d.unit;
            DataHandler enemy = null;
            float best = float.MaxValue;
            Vector3 me = d.mainRig.position;
            for (int k = 0; k < units.Count; k++)
            {
                DataHandler e = units[k];
                if (e == null || e == d || e.Dead || e.mainRig == null || e.unit == null || e.unit.Team == unit.Team || MarkedDead(e)) continue;
                float dist = (e.mainRig.position - me).sqrMagnitude;
                if (dist < best) { best = dist; enemy = e; }
            }
            if (enemy == null)
            {
                api.MoveDirection = Vector3.zero;
                api.SetMovementSpeed(0f, true);
                return;
            }

            float distance = Mathf.Sqrt(best);
            bool canSee = Sees(d, enemy);
            TargetData td = new TargetData
            {
                DistanceToTarget = distance,
                TargetInAttackRange = distance <= unit.m_AttackDistance ? 1 : 0,
                TargetInPreferredRange = distance <= unit.m_PreferedDistance ? 1 : 0
            };
            api.SetAttackTarget(enemy.mainRig.position, enemy.mainRig, enemy, td, canSee);
            api.SetCanSeeTarget(canSee);

            // Act on the target as the API now holds it (a hook may have changed it).
            DataHandler target = d.targetData != null && !d.targetData.Dead ? d.targetData : enemy;
            Rigidbody targetRig = d.targetMainRig != null ? d.targetMainRig : target.mainRig;
            if (targetRig == null) return;
            Vector3 to = targetRig.position - me;
            to.y = 0f;
            Vector3 dir = to.sqrMagnitude > 0.0001f ? to.normalized : d.characterForwardObject.forward;
            float dist2 = d.distanceToTarget > 0f ? d.distanceToTarget : distance;

            Vector3 move = dir;
            float speed = 1f;
            if (api.TargetInPreferredRange)
            {
                // In preferred range: melee holds, ranged backs off when the enemy closes in.
                if (api.IsRangedUnit && dist2 < unit.m_PreferedDistance * 0.5f) move = -dir;
                else speed = 0f;
            }
            api.MoveDirection = move;
            api.SetLookDirection(dir);
            api.SetMovementSpeed(speed, false);

            if (api.TargetInAttackRange && d.CanSeeTarget) api.DecrementInRangeAttackCounter();
            else api.ResetInRangeAttackCounter();
            if (unit.InRangeAttackCooldown <= 0f && api.TargetInAttackRange && d.CanSeeTarget && unit.attackCounter >= unit.lowestAttackTimeOfWeapons)
                unit.Attack(targetRig.position, targetRig, Vector3.zero);
        }

        // A unit whose AI entity carries IsDead is no target (the game's AI reads its entities).
        private static bool MarkedDead(DataHandler d)
        {
            Unity.Entities.GameObjectEntity ge = d.GetComponent<Unity.Entities.GameObjectEntity>();
            return ge != null && ge.EntityManager != null && ge.EntityManager.HasComponent<IsDead>(ge.Entity);
        }

        private static bool Sees(DataHandler d, DataHandler enemy)
        {
            if (mapMask == -2) { int m = LayerMask.NameToLayer("Map"); mapMask = m >= 0 ? 1 << m : 0; }
            if (mapMask == 0 || d.head == null || enemy.head == null) return true;
            Vector3 a = d.head.position, b = enemy.head.position;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            return len < 0.01f || !Physics.Raycast(a, ab / len, out RaycastHit hit, len, mapMask, QueryTriggerInteraction.Ignore);
        }
    }
}

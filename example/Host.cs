// The host's part: loads the plug-in as the mod loader does, then plays the game's part
// (map, camera, services, two teams, the battle) through the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using BepInEx;
using CinematicOverhaul;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public static Plugin Plugin;
        public static string ConfigFile;
        public static readonly List<DataHandler> Red = new List<DataHandler>(), Blue = new List<DataHandler>();

        // As the loader: point the config folder, create a GameObject and add the plug-in to it.
        public static Plugin Load(string configDir)
        {
            Paths.ConfigPath = configDir;
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Plugin = go.AddComponent<Plugin>();
            ConfigFile = Plugin.Config.ConfigFilePath;
            return Plugin;
        }

        // As the game: map, camera, light, services, then the two teams facing each other.
        public static void Battle(string red, string blue, bool possess)
        {
            GameWorld.Setup();
            Red.Clear(); Blue.Clear();
            Red.AddRange(SpawnTeam(Team.Red, red, -16f));
            Blue.AddRange(SpawnTeam(Team.Blue, blue, 16f));
            if (possess && Red.Count > 0) Red[0].GetComponentInParent<UnitAPI>().IsPossessed = true;
            GameWorld.SetState(GameState.Battle);
        }

        // "melee:4,ranged:2,explosive:1,animal:1": rows across the field at z.
        public static List<DataHandler> SpawnTeam(Team team, string spec, float z)
        {
            var list = new List<DataHandler>();
            Vector3 facing = new Vector3(0f, 0f, -Mathf.Sign(z));
            foreach (string part in (spec ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                var kind = (UnitKind)Enum.Parse(typeof(UnitKind), kv[0].Trim(), true);
                int n = kv.Length > 1 ? int.Parse(kv[1]) : 1;
                for (int i = 0; i < n; i++)
                {
                    float x = (list.Count - 3) * 1.8f;
                    float zz = z + (kind == UnitKind.Ranged || kind == UnitKind.Explosive ? Mathf.Sign(z) * 3f : 0f);
                    // On the ground there: a unit whose place is on a raised part of the map stands on it.
                    float y = Physics.Raycast(new Vector3(x, 50f, zz), Vector3.down, out RaycastHit ground, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ? ground.point.y : 0f;
                    list.Add(GameWorld.Spawn(kind, team, new Vector3(x, y, zz), facing));
                }
            }
            return list;
        }

        public static Camera ActiveCamera => Cinematics.ActiveCamera;

        // The text drawn on screen this frame, one line per label; a line equal to the one before it
        // (the plug-in draws a shadow, then the text) is shown once.
        public static string ScreenText()
        {
            var lines = new List<string>();
            foreach (GUI.DrawnItem d in GUI.Drawn)
                if (!string.IsNullOrEmpty(d.Text) && (lines.Count == 0 || lines[lines.Count - 1] != d.Text)) lines.Add(d.Text);
            return string.Join("\n", lines);
        }

        // The plug-in's objects by name, with counts.
        public static SortedDictionary<string, int> PluginObjects()
        {
            var counts = new SortedDictionary<string, int>();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                string n = go.name;
                if (n.StartsWith("CO_") || n.StartsWith("Blood") || n.StartsWith("CinematicOverhaul")) Add(counts, n);
                foreach (Component c in go.GetComponents<Component>())
                    if (c != null && c.GetType().Namespace == "CinematicOverhaul") Add(counts, c.GetType().FullName);
            }
            return counts;
        }

        // What of the plug-in's own things is still active: its objects (named CO_ or Blood...),
        // the particles alive in its particle systems, the blood decals drawn (quads in its
        // blood meshes) and its gibs.
        public static string ActiveParts()
        {
            int objects = 0, particles = 0, decals = 0;
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (!go.activeInHierarchy || !(go.name.StartsWith("CO_") || go.name.StartsWith("Blood"))) continue;
                objects++;
                foreach (ParticleSystem ps in go.GetComponents<ParticleSystem>()) particles += ps.particleCount;
                // A cleared decal keeps its four vertices, collapsed onto one point.
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
                {
                    if (!go.name.StartsWith("Blood") || mf.sharedMesh == null) continue;
                    Vector3[] v = mf.sharedMesh.vertices;
                    for (int i = 0; i + 3 < v.Length; i += 4) if (v[i] != v[i + 2]) decals++;
                }
            }
            int gibs = 0;
            foreach (Gib g in Resources.FindObjectsOfTypeAll<Gib>()) if (g != null && g.gameObject.activeInHierarchy) gibs++;
            return string.Format("InBattle={0} BattleTime={1:0.0}s, {2} CO_/Blood objects active, {3} particles alive, {4} blood decals, {5} gibs",
                OverhaulManager.InBattle, OverhaulManager.BattleTime, objects, particles, decals, gibs);
        }

        // Particles emitted per particle system, by the system's object name.
        public static SortedDictionary<string, long> ParticlesEmitted()
        {
            var counts = new SortedDictionary<string, long>();
            foreach (ParticleSystem ps in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                if (ps.emittedCount > 0) { counts.TryGetValue(ps.name, out long n); counts[ps.name] = n + ps.emittedCount; }
            return counts;
        }

        static void Add(SortedDictionary<string, int> d, string k) { d.TryGetValue(k, out int n); d[k] = n + 1; }
    }
}

// Stand-in for the game engine (UnityEngine): KeyCode, Debug, Application, Screen, Cursor, Resources, scenes, UnityEvent, Unity.Entities and Unity.Mathematics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53,
        Equals = 61, A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, L = 108, M = 109, N = 110, Q = 113, R = 114,
        S = 115, T = 116, W = 119, UpArrow = 273, DownArrow = 274, F2 = 283, F3 = 284, F5 = 286, F6 = 287, F7 = 288, F8 = 289,
        F9 = 290, F10 = 291, F11 = 292, LeftShift = 304, RightControl = 305, LeftControl = 306, LeftAlt = 308, Mouse6 = 329
    }

    public enum LogType { Error = 0, Exception = 4 }

    /// <summary>Log output goes to the console's error stream.</summary>
    public static class Debug
    {
        private static void Write(LogType type, object message)
        {
            Console.Error.WriteLine("[" + type + "] " + (message?.ToString() ?? "Null"));
            Application.RaiseLog(message?.ToString() ?? "Null", type == LogType.Exception && message is Exception e ? e.StackTrace : "", type);
        }
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string c, string st, LogType t) => logMessageReceived?.Invoke(c, st, t);
    }

    /// <summary>A fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects (active or not), assets (prefabs) and non-scene objects such as meshes.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (Object o in Object.FindAll(typeof(T), true, true)) l.Add((T)o);
            return l.ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        internal int m_BuildIndex;
        internal static Scene DontDestroyScene => new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad", m_BuildIndex = -1 };
        public int handle => m_Handle;
        public string name => m_Name;
        public int buildIndex => m_BuildIndex;
        public string path => m_Name == null ? "" : "Assets/Scenes/" + m_Name + ".unity";
        public bool isLoaded => m_Handle != 0;
        public bool IsValid() => m_Handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (GameObject g in GameObject.all.ToArray())
                if (Object.IsAlive(g) && g.transform.parent == null && g.scene == this) l.Add(g);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    /// <summary>One active scene; LoadScene unloads the scene's objects (not DontDestroyOnLoad ones), builds the new one's and raises sceneLoaded.</summary>
    public static class SceneManager
    {
        private static int nextHandle = 2;
        private static Scene active = new Scene { m_Handle = 1, m_Name = "Main", m_BuildIndex = 0 };
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// GetSceneAt ignores the index and returns the active scene. Unity throws for an index
        /// outside the loaded scenes. Here sceneCount is fixed at 1, so only index 0 is in range
        /// anyway.
        /// </summary>
        public static Scene GetSceneAt(int index) => active;
        /// <summary>
        /// SetActiveScene only reports whether the scene already is the active one and never
        /// switches scenes, unlike Unity, which makes the given loaded scene active.
        /// </summary>
        public static bool SetActiveScene(Scene scene) => scene == active;

        // Stand-in for the scenes in the build: what loading a scene by that name builds into it.
        private static readonly Dictionary<string, Action> inBuild = new Dictionary<string, Action>();
        public static void AddToBuild(string sceneName, Action build) { inBuild[sceneName] = build; }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Here a build index only picks the entry registered under "Scene" followed by that
        /// number, and the new scene's buildIndex is still 0.
        /// </summary>
        public static void LoadScene(int buildIndex) => LoadScene("Scene" + buildIndex, LoadSceneMode.Single);
        /// <summary>
        /// Loading runs to the end inside this call, while Unity's LoadScene completes on the next
        /// frame. Additive mode here keeps the active scene and builds the named scene's objects
        /// into it, rather than loading a second scene.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = active;
            if (mode == LoadSceneMode.Single)
            {
                EngineLoop.FlushAllDestroys();
                EngineLoop.UnloadSceneObjects();
                sceneUnloaded?.Invoke(old);
                active = new Scene { m_Handle = nextHandle++, m_Name = sceneName, m_BuildIndex = 0 };
                Time.levelLoadTime = Time.time;
                activeSceneChanged?.Invoke(old, active);
            }
            // The scene's objects are in place (and awake) before sceneLoaded is raised.
            if (inBuild.TryGetValue(sceneName, out Action build)) build();
            sceneLoaded?.Invoke(active, mode);
        }

        internal static void ResetForTests()
        {
            active = new Scene { m_Handle = 1, m_Name = "Main", m_BuildIndex = 0 };
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> calls = new List<UnityAction>();
        /// <summary>
        /// The stub has no AddListener, so calls stays empty and Invoke does nothing, unlike
        /// Unity's UnityEvent, which runs the listeners added to it.
        /// </summary>
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
    }
}

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";
    }
}

namespace Unity.Entities
{
    public interface IComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity o) => this == o;
        public override bool Equals(object o) => o is Entity e && this == e;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => "Entity(" + Index + ":" + Version + ")";
    }

    /// <summary>Entities as plain records: a set of components (by type) per entity.</summary>
    public sealed class EntityManager
    {
        private readonly Dictionary<int, Dictionary<Type, object>> entities = new Dictionary<int, Dictionary<Type, object>>();
        private int nextIndex = 1;
        public bool IsCreated => true;

        public Entity CreateEntity()
        {
            var e = new Entity { Index = nextIndex++, Version = 1 };
            entities[e.Index] = new Dictionary<Type, object>();
            return e;
        }
        public void DestroyEntity(Entity e) => entities.Remove(e.Index);
        public bool Exists(Entity e) => e.Index != 0 && entities.ContainsKey(e.Index);
        public bool HasComponent<T>(Entity e) => entities.TryGetValue(e.Index, out var c) && c.ContainsKey(typeof(T));
        public void AddComponentData<T>(Entity e, T data) where T : struct
        {
            if (!entities.TryGetValue(e.Index, out var c)) throw new ArgumentException("The entity does not exist.");
            c[typeof(T)] = data;
        }
        public bool RemoveComponent<T>(Entity e) => entities.TryGetValue(e.Index, out var c) && c.Remove(typeof(T));
    }

    public sealed class World
    {
        private static World defaultWorld;
        public static World DefaultGameObjectInjectionWorld { get => defaultWorld ?? (defaultWorld = new World("Default World")); set => defaultWorld = value; }
        public EntityManager EntityManager { get; }
        public World(string name) { EntityManager = new EntityManager(); }
    }

    /// <summary>Gives its GameObject an entity in the default world.</summary>
    public class GameObjectEntity : UnityEngine.MonoBehaviour
    {
        private Entity entity;
        private EntityManager manager;
        public EntityManager EntityManager { get { Ensure(); return manager; } }
        public Entity Entity { get { Ensure(); return entity; } }
        private void Ensure()
        {
            if (manager != null) return;
            manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            entity = manager.CreateEntity();
        }
        private void OnDestroy() { if (manager != null) manager.DestroyEntity(entity); }
    }
}

// Stand-in for the game engine (UnityEngine): KeyCode, Debug, Application, Screen, Cursor, Resources, scenes, UnityEvent, Unity.Entities and Unity.Mathematics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Log output goes to the console; each line is also kept in Debug.Lines for the host.</summary>
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool WriteToConsole = true;
        public static bool isDebugBuild => false;
        private static void Write(LogType type, object message)
        {
            string s = (type == LogType.Log ? "" : "[" + type + "] ") + (message?.ToString() ?? "Null");
            if (Lines.Count > 10000) Lines.RemoveRange(0, 5000);
            Lines.Add(s);
            if (WriteToConsole) { if (type == LogType.Log) Console.WriteLine(s); else Console.Error.WriteLine(s); }
            Application.RaiseLog(message?.ToString() ?? "Null", type == LogType.Exception && message is Exception e ? e.StackTrace : "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string c, string st, LogType t) => logMessageReceived?.Invoke(c, st, t);
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string version => "1.0";
        public static string unityVersion => "2019.4.0f1";
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine-standin-persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
        public static void Quit(int exitCode) => quitting?.Invoke();
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    /// <summary>A fixed 1920x1080 screen (SetResolution changes it).</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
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
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, true).ToArray();
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static void UnloadUnusedAssets() { }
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
        public static Scene GetSceneAt(int index) => active;
        public static bool SetActiveScene(Scene scene) => scene == active;

        // Stand-in for the scenes in the build: what loading a scene by that name builds into it.
        private static readonly Dictionary<string, Action> inBuild = new Dictionary<string, Action>();
        public static void AddToBuild(string sceneName, Action build) { inBuild[sceneName] = build; }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int buildIndex) => LoadScene("Scene" + buildIndex, LoadSceneMode.Single);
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
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 a0) { foreach (UnityAction<T0> a in calls.ToArray()) a(a0); }
    }
}

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public static implicit operator float3(float v) => new float3(v);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";
    }

    public static class math
    {
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float length(float3 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static float distance(float3 a, float3 b) => length(a - b);
    }
}

namespace Unity.Entities
{
    public interface IComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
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
        public World World { get; internal set; }

        public Entity CreateEntity()
        {
            var e = new Entity { Index = nextIndex++, Version = 1 };
            entities[e.Index] = new Dictionary<Type, object>();
            return e;
        }
        public void DestroyEntity(Entity e) => entities.Remove(e.Index);
        public bool Exists(Entity e) => e.Index != 0 && entities.ContainsKey(e.Index);
        public bool HasComponent<T>(Entity e) => entities.TryGetValue(e.Index, out var c) && c.ContainsKey(typeof(T));
        public bool HasComponent(Entity e, Type t) => entities.TryGetValue(e.Index, out var c) && c.ContainsKey(t);
        public void AddComponentData<T>(Entity e, T data) where T : struct
        {
            if (!entities.TryGetValue(e.Index, out var c)) throw new ArgumentException("The entity does not exist.");
            c[typeof(T)] = data;
        }
        public void AddComponent<T>(Entity e) { if (entities.TryGetValue(e.Index, out var c) && !c.ContainsKey(typeof(T))) c[typeof(T)] = default(T); }
        public void SetComponentData<T>(Entity e, T data) where T : struct
        {
            if (!entities.TryGetValue(e.Index, out var c) || !c.ContainsKey(typeof(T))) throw new ArgumentException("The entity has no " + typeof(T).Name + ".");
            c[typeof(T)] = data;
        }
        public T GetComponentData<T>(Entity e) where T : struct
        {
            if (entities.TryGetValue(e.Index, out var c) && c.TryGetValue(typeof(T), out object v)) return (T)v;
            throw new ArgumentException("The entity has no " + typeof(T).Name + ".");
        }
        public bool RemoveComponent<T>(Entity e) => entities.TryGetValue(e.Index, out var c) && c.Remove(typeof(T));
    }

    public sealed class World
    {
        private static World defaultWorld;
        public static World DefaultGameObjectInjectionWorld { get => defaultWorld ?? (defaultWorld = new World("Default World")); set => defaultWorld = value; }
        public static World Active { get => DefaultGameObjectInjectionWorld; set => DefaultGameObjectInjectionWorld = value; }
        public string Name { get; }
        public EntityManager EntityManager { get; }
        public bool IsCreated => true;
        public World(string name) { Name = name; EntityManager = new EntityManager { World = this }; }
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

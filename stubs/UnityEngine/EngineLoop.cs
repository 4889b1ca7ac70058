// Stand-in for the game engine (UnityEngine): the frame loop (stand-in-only host API), message dispatch, coroutines, Time and Input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The engine's own loop, driven by the host: Frame() runs one frame (fixed steps with FixedUpdate and physics, Start,
    /// Update, coroutines, particles, LateUpdate, camera callbacks, OnGUI Layout + Repaint, end-of-frame destroys).
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static Action<float> physicsStep, particleStep;
        private static bool stepsLooked;
        private static readonly object[] noArgs = new object[0];

        /// <summary>Exceptions thrown by engine messages (also logged), for the host to inspect.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>True while Frame() runs.</summary>
        public static bool InFrame { get; private set; }

        // ---------------- host API ----------------

        /// <summary>Runs one frame of dt real seconds (game time advances by dt * Time.timeScale).</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            if (InFrame) throw new InvalidOperationException("EngineLoop.Frame is not re-entrant.");
            InFrame = true;
            try
            {
                LookUpSteps();
                Input.BeginFrame();
                Time.BeginFrame(dt);

                RunStarts();
                // Fixed steps at Time.fixedDeltaTime, up to Time.maximumDeltaTime worth of them.
                float frameTime = Time.time, frameDelta = Time.deltaTime;
                int guard = 0;
                while (Time.fixedTime + Time.fixedDeltaTime <= frameTime + 1e-6f && guard++ < 1000)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    Time.time = Time.fixedTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    Broadcast("FixedUpdate");
                    if (physicsStep != null) Safe(() => physicsStep(Time.fixedDeltaTime));
                    Coroutines.Resume(Coroutines.Stage.FixedUpdate);
                }
                Time.time = frameTime; Time.deltaTime = frameDelta;

                RunStarts();
                Broadcast("Update");
                Coroutines.Resume(Coroutines.Stage.Update);
                if (particleStep != null) Safe(() => particleStep(Time.deltaTime));
                Broadcast("LateUpdate");

                RenderCameras();

                GUI.BeginFrame();
                // Only a Layout pass and a Repaint pass run. Unity also calls OnGUI once for each
                // input event, such as a key or mouse event.
                Event.current = new Event { type = EventType.Layout };
                Broadcast("OnGUI");
                Event.current = new Event { type = EventType.Repaint };
                Broadcast("OnGUI");
                Event.current = null;

                Coroutines.Resume(Coroutines.Stage.EndOfFrame);
                // Pending destroys run here, after rendering and OnGUI. Unity carries them out
                // after the Update loop but before rendering, so a script that reads destroyed
                // objects in a render callback sees them alive here.
                FlushDestroys(false);
            }
            finally
            {
                InFrame = false;
            }
        }

        /// <summary>The key is down (GetKeyDown, GetKey) during the next frame only.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);

        /// <summary>Calls the named method (private included) on every enabled MonoBehaviour of the GameObject whose parameters fit.</summary>
        public static void Send(GameObject go, string message, params object[] args)
        {
            if (!Object.IsAlive(go)) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && Object.IsAlive(mb) && mb.m_Enabled && mb.m_Awoken && go.activeInHierarchy)
                    Invoke(mb, message, args ?? noArgs);
            }
        }

        public static void MarkAsAsset(GameObject go)
        {
            if (!Object.IsAlive(go)) return;
            RefreshActivationTo(go, false);
            go.m_IsAssetRoot = true;
        }

        // ---------------- internals ----------------

        private static void LookUpSteps()
        {
            if (stepsLooked) return;
            stepsLooked = true;
            physicsStep = FindStep("UnityEngine.Physics", "StepInternal");
            particleStep = FindStep("UnityEngine.ParticleSystem", "StepAllInternal");
        }
        private static Action<float> FindStep(string type, string method)
        {
            Type t = typeof(EngineLoop).Assembly.GetType(type);
            MethodInfo m = t?.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float) }, null);
            return m == null ? null : (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), m);
        }

        internal static void Register(MonoBehaviour mb)
        {
            if (mb.m_LoopIndex >= 0) return;
            mb.m_LoopIndex = behaviours.Count;
            behaviours.Add(mb);
        }
        private static void Unregister(MonoBehaviour mb)
        {
            int i = mb.m_LoopIndex;
            if (i < 0 || i >= behaviours.Count || !ReferenceEquals(behaviours[i], mb)) return;
            behaviours.RemoveAt(i);
            for (int k = i; k < behaviours.Count; k++) behaviours[k].m_LoopIndex = k;
            mb.m_LoopIndex = -1;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.m_Started || !mb.isActiveAndEnabled || !mb.m_Awoken) continue;
                mb.m_Started = true;
                MethodInfo m = Find(mb.GetType(), "Start");
                if (m == null) continue;
                object r = Call(mb, m, noArgs);
                if (r is IEnumerator e && mb.isActiveAndEnabled) mb.StartCoroutine(e);
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.m_Started || !mb.isActiveAndEnabled) continue;
                MethodInfo m = Find(mb.GetType(), message);
                if (m != null) Call(mb, m, noArgs);
            }
        }

        private static void RenderCameras()
        {
            foreach (Camera cam in Camera.allCameras)
            {
                // Cameras with a targetTexture get no render callbacks from the frame loop; Unity
                // renders such cameras every frame as well.
                if (!Object.IsAlive(cam) || !cam.isActiveAndEnabled || cam.targetTexture != null) continue;
                RenderCamera(cam);
            }
        }

        /// <summary>The callbacks of one render of a camera: OnPreCull, Camera.onPreCull, OnPreRender, Camera.onPreRender, OnPostRender, Camera.onPostRender.</summary>
        internal static void RenderCamera(Camera cam)
        {
            Camera prev = Camera.current;
            Camera.current = cam;
            try
            {
                SendEnabled(cam.gameObject, "OnPreCull");
                if (Camera.onPreCull != null) Safe(() => Camera.onPreCull(cam));
                SendEnabled(cam.gameObject, "OnPreRender");
                if (Camera.onPreRender != null) Safe(() => Camera.onPreRender(cam));
                SendEnabled(cam.gameObject, "OnPostRender");
                if (Camera.onPostRender != null) Safe(() => Camera.onPostRender(cam));
            }
            finally { Camera.current = prev; }
        }

        private static void SendEnabled(GameObject go, string message)
        {
            if (!Object.IsAlive(go)) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled && mb.m_Awoken)
                {
                    MethodInfo m = Find(mb.GetType(), message);
                    if (m != null) Call(mb, m, noArgs);
                }
        }

        private static void Invoke(MonoBehaviour mb, string message, object[] args)
        {
            MethodInfo[] ms = Candidates(mb.GetType(), message);
            if (ms.Length == 0) return;
            foreach (MethodInfo m in ms)
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == args.Length && Fits(ps, args)) { Call(mb, m, args); return; }
            }
            MethodInfo none = Find(mb.GetType(), message);
            if (none != null) Call(mb, none, noArgs);
        }
        private static bool Fits(ParameterInfo[] ps, object[] args)
        {
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (args[i] == null) { if (pt.IsValueType) return false; }
                else if (!pt.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        /// <summary>The parameterless method of that name on the class or its bases below MonoBehaviour, private included; cached per type.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            if (!messageCache.TryGetValue(type, out var byName)) messageCache[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo mi)) return mi;
            MethodInfo found = null;
            foreach (MethodInfo m in Candidates(type, name))
                if (m.GetParameters().Length == 0) { found = m; break; }
            byName[name] = found;
            return found;
        }

        private static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> candidateCache = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();
        /// <summary>Every method of that name on the class and its bases below MonoBehaviour (most derived first); cached per type.</summary>
        private static MethodInfo[] Candidates(Type type, string name)
        {
            if (!candidateCache.TryGetValue(type, out var byName)) candidateCache[type] = byName = new Dictionary<string, MethodInfo[]>();
            if (byName.TryGetValue(name, out MethodInfo[] ms)) return ms;
            var l = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && !m.IsGenericMethodDefinition) l.Add(m);
            ms = l.ToArray();
            byName[name] = ms;
            return ms;
        }

        private static object Call(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            catch (Exception e) { Report(e); }
            return null;
        }
        internal static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Report(e); }
        }
        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        private static void CallMessage(MonoBehaviour mb, string name)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m != null) Call(mb, m, noArgs);
        }

        internal static void CallScriptableAwake(ScriptableObject so)
        {
            MethodInfo m = Find(so.GetType(), "Awake");
            if (m != null) Call(so, m, noArgs);
            m = Find(so.GetType(), "OnEnable");
            if (m != null) Call(so, m, noArgs);
        }

        // ---- activation ----

        /// <summary>Runs Awake/OnEnable/OnDisable so that each behaviour's state matches its GameObject's activeInHierarchy and enabled.</summary>
        internal static void RefreshBehaviour(MonoBehaviour mb)
        {
            if (!Object.IsAlive(mb) || mb.m_GameObject == null) return;
            bool active = mb.m_GameObject.activeInHierarchy;
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                CallMessage(mb, "Awake");
                if (!Object.IsAlive(mb)) return;
                active = mb.m_GameObject.activeInHierarchy;
            }
            bool should = active && mb.m_Enabled && mb.m_Awoken;
            if (should && !mb.m_EnableCalled)
            {
                mb.m_EnableCalled = true;
                CallMessage(mb, "OnEnable");
            }
            else if (!should && mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                CallMessage(mb, "OnDisable");
            }
            if (!active) Coroutines.StopAll(mb);
        }

        internal static void RefreshActivation(GameObject go)
        {
            if (!Object.IsAlive(go)) return;
            var list = new List<MonoBehaviour>();
            go.GetComponentsInChildren(true, list);
            foreach (MonoBehaviour mb in list) RefreshBehaviour(mb);
        }

        private static void RefreshActivationTo(GameObject go, bool active)
        {
            var list = new List<MonoBehaviour>();
            go.GetComponentsInChildren(true, list);
            foreach (MonoBehaviour mb in list)
                if (!active && mb.m_EnableCalled) { mb.m_EnableCalled = false; CallMessage(mb, "OnDisable"); }
        }

        internal static void BeforeDestroy(MonoBehaviour mb)
        {
            if (mb.m_EnableCalled) { mb.m_EnableCalled = false; CallMessage(mb, "OnDisable"); }
            if (mb.m_Awoken) CallMessage(mb, "OnDestroy");
            Coroutines.StopAll(mb);
            Unregister(mb);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object o, float at) => pendingDestroy.Add(new KeyValuePair<Object, float>(o, at));

        private static void FlushDestroys(bool all)
        {
            if (pendingDestroy.Count == 0) return;
            var now = new List<Object>();
            for (int i = pendingDestroy.Count - 1; i >= 0; i--)
            {
                var kv = pendingDestroy[i];
                if (all || kv.Value < 0f || Time.time >= kv.Value) { now.Add(kv.Key); pendingDestroy.RemoveAt(i); }
            }
            now.Reverse();
            foreach (Object o in now)
            {
                if (!Object.IsAlive(o)) continue;
                Safe(() => o.DestroyNow());
            }
        }

        /// <summary>Destroys every object passed to Destroy now (a scene change does this too).</summary>
        internal static void FlushAllDestroys() => FlushDestroys(true);

        /// <summary>Destroys every scene root object not marked DontDestroyOnLoad (for SceneManager.LoadScene).</summary>
        internal static void UnloadSceneObjects()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (Object.IsAlive(go) && go.transform.m_Parent == null && !go.m_DontDestroyOnLoad && !go.m_IsAssetRoot)
                    Safe(() => go.DestroyNow());
        }
    }

    /// <summary>Coroutine scheduler.</summary>
    internal static class Coroutines
    {
        internal enum Stage { Update, FixedUpdate, EndOfFrame }
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            if (c.child != null) Stop(c.child);
            running.Remove(c);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            for (int i = running.Count - 1; i >= 0; i--)
            {
                if (i >= running.Count) continue;
                Coroutine c = running[i];
                if (ReferenceEquals(c.owner, owner)) { c.done = true; running.RemoveAt(i); }
            }
        }

        internal static void Resume(Stage stage)
        {
            if (running.Count == 0) return;
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (!Object.IsAlive(c.owner) || c.owner.m_GameObject == null || !c.owner.m_GameObject.activeInHierarchy) { Stop(c); continue; }
                if (!Ready(c, stage)) continue;
                Step(c);
            }
        }

        private static bool Ready(Coroutine c, Stage stage)
        {
            object w = c.waitOn;
            if (w is WaitForEndOfFrame) return stage == Stage.EndOfFrame;
            if (w is WaitForFixedUpdate) return stage == Stage.FixedUpdate;
            if (stage != Stage.Update) return false;
            if (Time.frameCount < c.resumeFrame) return false;
            if (w is WaitForSeconds) return Time.time >= c.waitUntil;
            if (w is Coroutine cw) return cw.done;
            if (w is IEnumerator e) return !e.MoveNext();
            return true;
        }

        private static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { EngineLoop.Report(e); more = false; }
            if (c.done) return;
            if (!more) { c.done = true; running.Remove(c); return; }
            object cur = c.routine.Current;
            c.resumeFrame = Time.frameCount + 1;
            c.waitOn = cur;
            c.child = null;
            if (cur is WaitForSeconds ws) c.waitUntil = Time.time + ws.m_Seconds;
            else if (cur is Coroutine cc) c.child = cc;
            else if (cur is CustomYieldInstruction cy) { if (!cy.keepWaiting) c.resumeFrame = Time.frameCount + 1; c.waitOn = cy; }
            else if (cur is IEnumerator nested)
            {
                Coroutine child = Start(c.owner, nested);
                c.child = child;
                c.waitOn = child;
            }
        }
    }

    /// <summary>Frame timing; advanced by EngineLoop.Frame.</summary>
    public static class Time
    {
        private static float m_TimeScale = 1f;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        internal static float levelLoadTime;
        /// <summary>
        /// Advances only by each frame's dt, so it does not change within a frame. Unity's reads
        /// the real clock and can change between calls in the same frame.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale
        {
            get => m_TimeScale;
            set
            {
                if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale is out of range. Needs to be between 0 and 100.");
                m_TimeScale = Math.Min(100f, value);
            }
        }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * m_TimeScale;
            time += deltaTime;
        }
    }

    /// <summary>Input as the host scripts it (Press, SetMousePosition) before a frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static Vector3 mouse = new Vector3(960f, 540f, 0f);
        /// <summary>
        /// Returns only what the host last set, starting from the fixed point above. Unity reads
        /// the real pointer.
        /// </summary>
        public static Vector3 mousePosition => mouse;

        public static bool GetKey(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Reads the same set as GetKey. A pressed key is down for exactly one frame, so a key
        /// can't be held across frames as in Unity, where GetKeyDown is true only on the first
        /// frame of a hold.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // ---- host setters (stand-in only) ----
        /// <summary>Down for the next frame only.</summary>
        public static void Press(KeyCode key) => tapped.Add(key);
        public static void SetMousePosition(Vector3 p) { mouse = p; }

        internal static void BeginFrame() { down = new HashSet<KeyCode>(tapped); tapped.Clear(); }
    }
}

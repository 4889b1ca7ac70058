// Stand-in for the game engine (UnityEngine): the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, LayerMask, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
                DontUnloadUnusedAsset = 32, HideAndDontSave = 61
    }

    public enum Space { Self = 1 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public partial class Object
    {
        /// <summary>Bumped whenever an object or component is created, destroyed, (de)activated, enabled or disabled.</summary>
        internal static int WorldVersion;
        private static int nextInstanceId = 1;
        // Non-scene objects (meshes, materials, scriptable objects...) for Resources.FindObjectsOfTypeAll.
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static int assetCompactAt = 1024;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;
        internal bool m_DontDestroyOnLoad;
        private string m_Name = "";
        public HideFlags hideFlags;

        public Object()
        {
            m_InstanceID = nextInstanceId++;
            WorldVersion++;
            if (!(this is GameObject) && !(this is Component)) RegisterAsset(this);
        }

        private static void RegisterAsset(Object o)
        {
            assets.Add(new WeakReference<Object>(o));
            if (assets.Count > assetCompactAt)
            {
                assets.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_Destroyed);
                assetCompactAt = Math.Max(1024, assets.Count * 2);
            }
        }

        public string name { get { return GetNameInternal(); } set { SetNameInternal(value); } }
        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string v) { m_Name = v ?? ""; }

        public int GetInstanceID() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_Destroyed);
        public override int GetHashCode() => m_InstanceID;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.m_DestroyPending) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            obj.m_DestroyPending = true;
            EngineLoop.ScheduleDestroy(obj, t > 0f ? Time.time + t : -1f);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here and any live object is destroyed at once, while
        /// Unity refuses to destroy an asset unless this is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            obj.DestroyNow();
        }
        /// <summary>
        /// Here any object in a hierarchy marks its root GameObject, whereas Unity applies
        /// DontDestroyOnLoad only to root GameObjects or components on them and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
            else target.m_DontDestroyOnLoad = true;
        }

        internal virtual void DestroyNow()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            WorldVersion++;
        }

        // ---- Find ----
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (Object o in FindAll(typeof(T), includeInactive, false)) res.Add((T)o);
            return res.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { var l = FindAll(typeof(T), false, false); return l.Count > 0 ? (T)l[0] : null; }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool includeAssets)
        {
            var res = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object) || type.IsInterface)
            {
                foreach (GameObject go in GameObject.all.ToArray())
                {
                    if (!IsAlive(go)) continue;
                    if (go.IsAsset && !includeAssets) continue;
                    if (!includeInactive && !includeAssets && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) res.Add(go);
                    foreach (Component c in go.components)
                        if (IsAlive(c) && type.IsInstanceOfType(c)) res.Add(c);
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                foreach (var w in assets.ToArray())
                    if (w.TryGetTarget(out Object o) && IsAlive(o) && type.IsInstanceOfType(o)) res.Add(o);
            }
            return res;
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                GameObject g = (GameObject)CloneObject(comp.gameObject, parent, worldStays, pos, rot);
                int idx = comp.gameObject.components.IndexOf(comp);
                return g.components[idx];
            }
            if (original is GameObject go)
            {
                GameObject clone = GameObjectCloner.Clone(go, parent, worldStays, pos, rot);
                return clone;
            }
            Object o = original.CloneInternal();
            o.m_Name = original.m_Name + "(Clone)";
            return o;
        }

        /// <summary>Copy of a non-scene object: fields copied, arrays and lists duplicated.</summary>
        internal virtual Object CloneInternal()
        {
            Object o = (Object)MemberwiseClone();
            o.m_InstanceID = nextInstanceId++;
            o.m_Destroyed = false; o.m_DestroyPending = false; o.m_DontDestroyOnLoad = false;
            GameObjectCloner.CopyCollections(o, null);
            WorldVersion++;
            RegisterAsset(o);
            return o;
        }

        internal Object ShallowCloneForInstantiate()
        {
            Object o = (Object)MemberwiseClone();
            o.m_InstanceID = nextInstanceId++;
            o.m_Destroyed = false; o.m_DestroyPending = false; o.m_DontDestroyOnLoad = false;
            WorldVersion++;
            return o;
        }
    }

    /// <summary>Copies a GameObject hierarchy with its components, re-pointing references inside the copy.</summary>
    internal static class GameObjectCloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject Clone(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            var newComps = new List<Component>();
            GameObject root = CloneTree(src, map, newComps);
            root.name = src.name + "(Clone)";
            Transform t = root.transform;
            if (pos.HasValue)
            {
                if (parent != null) t.SetParent(parent, false);
                t.position = pos.Value; t.rotation = rot.Value;
            }
            else if (parent != null)
            {
                if (worldStays)
                {
                    Vector3 p = src.transform.position; Quaternion r = src.transform.rotation;
                    t.SetParent(parent, false);
                    t.position = p; t.rotation = r;
                }
                else t.SetParent(parent, false);
            }
            else
            {
                t.localPosition = src.transform.position; t.localRotation = src.transform.rotation;
                if (src.transform.parent != null) t.localScale = src.transform.lossyScale;
            }
            // Re-point references to objects of the copied hierarchy.
            foreach (Component c in newComps) RemapFields(c, map);
            foreach (Component c in newComps) c.OnAddedInternal();
            Object.WorldVersion++;
            EngineLoop.RefreshActivation(root);
            return root;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<Component> newComps)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            Transform st = src.transform, nt = go.transform;
            map[st] = nt;
            nt.m_LocalPosition = st.m_LocalPosition; nt.m_LocalRotation = st.m_LocalRotation; nt.m_LocalScale = st.m_LocalScale;
            foreach (Component c in src.components.ToArray())
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                // The copy takes every field, private and non-serialized ones included, while
                // Unity's Instantiate carries over only serialized fields.
                Component nc = (Component)c.ShallowCloneForInstantiate();
                nc.m_GameObject = go;
                nc.ResetEngineStateInternal();
                go.components.Add(nc);
                map[c] = nc;
                newComps.Add(nc);
                if (nc is MonoBehaviour mb) EngineLoop.Register(mb);
            }
            foreach (Transform child in st.children.ToArray())
            {
                if (!Object.IsAlive(child)) continue;
                GameObject cc = CloneTree(child.gameObject, map, newComps);
                cc.transform.m_Parent = nt;
                nt.children.Add(cc.transform);
            }
            return go;
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(Object); k = k.BaseType)
            {
                if (k == typeof(Component) || k == typeof(Behaviour) || k == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            }
            fs = list.ToArray();
            fieldCache[t] = fs;
            return fs;
        }

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void CopyCollections(object o, Dictionary<Object, Object> map) => RemapFieldsOf(o, map, 0);

        private static void RemapFields(Component c, Dictionary<Object, Object> map) => RemapFieldsOf(c, map, 0);

        private static void RemapFieldsOf(object o, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                object v = f.GetValue(o);
                if (v == null) continue;
                object nv = CopyValue(v, map, depth);
                if (!ReferenceEquals(nv, v)) f.SetValue(o, nv);
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v is Object uo) return map != null && map.TryGetValue(uo, out Object m) ? m : v;
            if (v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            Type t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                Type et = t.GetElementType();
                if (map != null && !et.IsValueType && arr.Rank == 1)
                    for (int i = 0; i < copy.Length; i++)
                    {
                        object e = copy.GetValue(i);
                        if (e is Object eo && map.TryGetValue(eo, out Object me)) copy.SetValue(me, i);
                    }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object e in src) copy.Add(e is Object eo && map != null && map.TryGetValue(eo, out Object me) ? me : e);
                return copy;
            }
            // Plain nested objects are copied only down to three levels. Elements of arrays and
            // lists are not copied, so serializable class instances held in a collection stay
            // shared between original and clone. Unity's Instantiate copies such serialized nested
            // data.
            if (depth < 3 && t.IsSerializable && t.IsClass && !(v is IEnumerable) && (t.Namespace == null || !t.Namespace.StartsWith("System")))
            {
                object copy = memberwiseClone.Invoke(v, null);
                RemapFieldsOf(copy, map, depth + 1);
                return copy;
            }
            return v;
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal int m_AllIndex = -1;
        internal readonly List<Component> components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAssetRoot;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when a tag not defined
        /// in the project is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t.m_GameObject = this;
            this.components.Add(t);
            m_AllIndex = all.Count;
            all.Add(this);
            if (components != null) foreach (Type ct in components) AddComponent(ct);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = transform; t != null; t = t.m_Parent)
                {
                    GameObject g = t.m_GameObject;
                    if (!g.m_ActiveSelf || g.m_IsAssetRoot) return false;
                }
                return true;
            }
        }
        internal bool IsAsset { get { for (Transform t = transform; t != null; t = t.m_Parent) if (t.m_GameObject.m_IsAssetRoot) return true; return false; } }
        public Scene scene => IsAsset ? default(Scene) : (m_DontDestroyOnLoadRoot ? Scene.DontDestroyScene : SceneManager.GetActiveScene());
        private bool m_DontDestroyOnLoadRoot => transform.root.gameObject.m_DontDestroyOnLoad;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            WorldVersion++;
            EngineLoop.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == typeof(Transform)) return transform;
            if (type.IsAbstract) throw new ArgumentException("Cannot add an abstract component type " + type.Name);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            components.Add(c);
            WorldVersion++;
            c.OnAddedInternal();
            if (c is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                EngineLoop.RefreshBehaviour(mb);
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            // A destroyed GameObject gives null in this stub, while Unity throws a
            // MissingReferenceException when GetComponent is called on it.
            if (m_Destroyed) return null;
            foreach (Component c in components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components) if (!c.m_Destroyed && c is T tc) results.Add(tc);
        }
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform ch in transform.children)
            {
                if (ch.m_Destroyed) continue;
                if (!includeInactive && !ch.m_GameObject.m_ActiveSelf) continue;
                c = ch.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectChildren(this, includeInactive, results, true);
        }
        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> results, bool first)
        {
            if (go.m_Destroyed) return;
            if (!includeInactive && (first ? !go.activeInHierarchy : !go.m_ActiveSelf)) return;
            foreach (Component c in go.components) if (!c.m_Destroyed && c is T tc) results.Add(tc);
            foreach (Transform ch in go.transform.children) CollectChildren(ch.m_GameObject, includeInactive, results, false);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                Component c = g.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            // Children first, then own components (OnDisable, OnDestroy), then detach.
            foreach (Transform ch in transform.children.ToArray()) ch.m_GameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            for (int i = components.Count - 1; i >= 0; i--)
            {
                Component c = components[i];
                if (c is Transform) continue;
                c.DestroyComponentNow(wasActive);
            }
            Transform t = transform;
            if (t.m_Parent != null) t.m_Parent.children.Remove(t);
            t.m_Parent = null;
            t.m_Destroyed = true;
            components.Clear();
            components.Add(t);
            RemoveFromAll();
            base.DestroyNow();
        }

        private void RemoveFromAll()
        {
            int i = m_AllIndex;
            if (i < 0 || i >= all.Count || !ReferenceEquals(all[i], this)) { i = all.IndexOf(this); if (i < 0) return; }
            int last = all.Count - 1;
            if (i != last) { all[i] = all[last]; all[i].m_AllIndex = i; }
            all.RemoveAt(last);
            m_AllIndex = -1;
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string m) : base(m) { } }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        internal override string GetNameInternal() => m_GameObject != null ? m_GameObject.name : "";
        internal override void SetNameInternal(string v) { if (m_GameObject != null) m_GameObject.name = v; }

        /// <summary>Called by AddComponent right after creation (before Awake), and on every copy made by Instantiate
        /// (after the whole copied hierarchy exists), so derived stand-ins can register or add companions.</summary>
        internal virtual void OnAddedInternal() { }
        /// <summary>Called when the component (or its GameObject) is destroyed, after OnDestroy.</summary>
        internal virtual void OnDestroyedInternal() { }
        internal virtual void ResetEngineStateInternal() { }

        public T GetComponent<T>() => m_GameObject == null ? default : m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        /// <summary>
        /// A plain string comparison here, so an undefined tag simply gives false, while Unity also
        /// logs an error for a tag not defined in the project.
        /// </summary>
        public bool CompareTag(string t) => m_GameObject.tag == t;

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform) return;
            bool wasActive = m_GameObject != null && m_GameObject.activeInHierarchy;
            DestroyComponentNow(wasActive);
            m_GameObject?.components.Remove(this);
        }

        internal void DestroyComponentNow(bool goWasActive)
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour mb) EngineLoop.BeforeDestroy(mb);
            try { OnDestroyedInternal(); } catch (Exception e) { Debug.LogException(e); }
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                WorldVersion++;
                OnEnabledChangedInternal();
                if (this is MonoBehaviour mb) EngineLoop.RefreshBehaviour(mb);
            }
        }
        internal virtual void OnEnabledChangedInternal() { }
        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal int m_LoopIndex = -1;
        internal bool m_Awoken, m_Started, m_EnableCalled;

        internal override void ResetEngineStateInternal()
        {
            m_LoopIndex = -1; m_Awoken = false; m_Started = false; m_EnableCalled = false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && !(m_GameObject != null && m_GameObject.activeInHierarchy))
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.CallScriptableAwake(so);
            return so;
        }
    }

    // ---- coroutines ----
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float until = -1f;
        public float waitTime { get; set; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        /// <summary>
        /// Unity's WaitUntil takes its predicate in a constructor. This stub declares none, so pred
        /// stays null.
        /// </summary>
        private readonly Func<bool> pred;
        public override bool keepWaiting => !pred();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        /// <summary>
        /// As with WaitUntil, no constructor sets pred here, unlike Unity's
        /// WaitWhile(Func&lt;bool&gt;).
        /// </summary>
        private readonly Func<bool> pred;
        public override bool keepWaiting => pred();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal object waitOn;
        internal float waitUntil;
        internal int resumeFrame;
        internal Coroutine child;
        internal Coroutine() { }
    }

    // ---- layers ----
    public struct LayerMask
    {
        // One fixed table of layer names (index = layer number).
        internal static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Map", "MainRig", "Armor", "Weapon", "CharacterProp", "PostProcessing", "DontCollide", "OnlyCollideWithMainRig",
            "UnitOccupation", "UnitCubes", "NavMeshUnwalkable", "OwnPlayerWeapon", "OnlyUnitWeapon", "DontCollideWithSelf", "WorldSpaceUI", "Projectile",
            "Unit", "Prop", "Ragdoll", "Terrain", "", "", "", ""
        };

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (Names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
        public override string ToString() => m_Mask.ToString();
    }
}

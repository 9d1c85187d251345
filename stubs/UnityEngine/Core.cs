// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour) and its frame loop, so the plug-in runs outside the game. Only what the
// plug-in calls; the frame loop (EngineLoop) is what the host drives in place of the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : ReferenceEquals(o, null) && destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public int GetInstanceID() { return GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object o) { if (!ReferenceEquals(o, null)) EngineLoop.pendingDestroy.Add(o); }
        public static void DontDestroyOnLoad(Object o) { EngineLoop.kept.Add(o is Component c ? c.gameObject : o); }
        /// <summary>
        /// Both finders search the components of every GameObject, inactive ones included, so a
        /// GameObject itself is never found. Unity's versions skip inactive objects and can return
        /// GameObjects.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject g in EngineLoop.objects) foreach (Component c in g.components) if (c is T t && !c.destroyed) return t;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (GameObject g in EngineLoop.objects) foreach (Component c in g.components) if (c is T t && !c.destroyed) r.Add(t);
            return r.ToArray();
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObjectRef = this });
            EngineLoop.objects.Add(this);
        }
        public GameObject(string name, params Type[] types) : this(name)
        {
            // A RectTransform named at creation takes the plain Transform's place, as in the engine.
            foreach (Type t in types) if (t == typeof(RectTransform)) components[0] = new RectTransform { gameObjectRef = this }; else AddComponent(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only sets the flag, so no OnEnable or OnDisable is called on the behaviours. Unity calls
        /// them when the object becomes active or inactive in the hierarchy.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObjectRef = this;
            components.Add(c);
            EngineLoop.Added(c);
            return c;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject { get { return gameObjectRef; } }
        /// <summary>A component's name is its GameObject's, as in the engine.</summary>
        public override string name { get { return gameObjectRef != null ? gameObjectRef.name : base.name; } set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public Transform transform { get { return gameObjectRef == null ? null : gameObjectRef.transform; } }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in gameObjectRef.components) if (c is T t && !c.destroyed) return t;
            return null;
        }
        public T[] GetComponents<T>() where T : class
        {
            var r = new List<T>();
            foreach (Component c in gameObjectRef.components) if (c is T t && !c.destroyed) r.Add(t);
            return r.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var r = new List<T>();
            Collect(transform, r, includeInactive);
            return r.ToArray();
        }
        static void Collect<T>(Transform t, List<T> r, bool includeInactive) where T : class
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            foreach (Component c in t.gameObject.components) if (c is T x && !c.destroyed) r.Add(x);
            foreach (Transform k in t.children) Collect(k, r, includeInactive);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentRef;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentRef; } set { SetParent(value); } }
        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>
        /// worldPositionStays is ignored and the local values are kept, so the world pose changes
        /// with the new parent. Unity by default adjusts the local values so that the world pose
        /// stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parentRef != null) parentRef.children.Remove(this);
            parentRef = p;
            if (p != null) p.children.Add(this);
        }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }
        public Transform root { get { Transform t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        public Quaternion rotation
        {
            get { return parentRef == null ? localRotation : parentRef.rotation * localRotation; }
            set { localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value; }
        }
        public Vector3 position
        {
            // The parent's own localScale is applied, but no scale of an ancestor above it, and
            // the setter applies no scale at all. With a non-unit parent scale, a set followed by
            // a get therefore does not give back the same value. Unity uses the full matrix of the
            // hierarchy.
            get { return parentRef == null ? localPosition : parentRef.position + parentRef.rotation * Vector3.Scale(parentRef.localScale, localPosition); }
            set { localPosition = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * (value - parentRef.position); }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition;
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get { return enabledValue; }
            // OnEnable and OnDisable are called even when the GameObject is inactive, whereas
            // Unity calls them only for a behaviour that is active in the hierarchy.
            set { if (enabledValue == value) return; enabledValue = value; if (this is MonoBehaviour m) m.Call(value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled { get { return enabledValue && gameObject.activeInHierarchy && !destroyed; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        internal readonly List<KeyValuePair<string, float>> invokes = new List<KeyValuePair<string, float>>();


        internal void Call(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }
        internal bool Has(string method)
        {
            return GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            coroutines.Add(routine);
            EngineLoop.Step(this, routine);
            return new Coroutine { routine = routine };
        }
        public void StopCoroutine(Coroutine c) { if (c != null) coroutines.Remove(c.routine); }
        public void Invoke(string method, float time) { invokes.Add(new KeyValuePair<string, float>(method, Time.time + time)); }
    }

    public sealed class Coroutine { internal IEnumerator routine; }
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float until; public WaitForSeconds(float s) { until = Time.time + s; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    /// <summary>The engine's frame loop, driven by the host: one Frame() call is one rendered frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly HashSet<Object> kept = new HashSet<Object>();
        /// <summary>Runs after every frame's behaviours; the audio mixer hangs here.</summary>
        public static event Action AfterFrame;

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour m)
            {
                // Awake runs at once, even on an inactive GameObject, whereas Unity delays Awake
                // until the object first becomes active.
                m.Call("Awake");
                if (m.enabled && m.gameObject.activeInHierarchy) m.Call("OnEnable");
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                Transform t = g.transform;
                foreach (Transform child in t.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToArray()) if (c != t) DestroyNow(c);
                g.destroyed = t.destroyed = true;
                objects.Remove(g);
                if (t.parent != null) t.parent.children.Remove(t);
                return;
            }
            if (o is MonoBehaviour m)
            {
                if (m.enabled) m.Call("OnDisable");
                m.Call("OnDestroy");
                m.coroutines.Clear();
            }
            o.destroyed = true;
            if (o is Transform) { DestroyNow(((Transform)o).gameObject); return; }
            if (o is Component c2 && c2.gameObjectRef != null) c2.gameObjectRef.components.Remove(c2);
        }

        /// <summary>Every live behaviour, in the order they would run (DefaultExecutionOrder first).</summary>
        public static List<MonoBehaviour> Behaviours()
        {
            var r = new List<MonoBehaviour>();
            foreach (GameObject g in objects.ToArray())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (Component c in g.components.ToArray())
                        if (c is MonoBehaviour m && !m.destroyed && m.enabled) r.Add(m);
            return r.OrderBy(Order).ToList();
        }
        static int Order(MonoBehaviour m)
        {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(m.GetType(), typeof(DefaultExecutionOrder));
            return a == null ? 0 : a.order;
        }

        static void Each(string method)
        {
            foreach (MonoBehaviour m in Behaviours()) if (!m.destroyed && m.enabled) m.Call(method);
        }

        /// <summary>Runs one frame: Start, FixedUpdate, Update, PreLateUpdate systems, LateUpdate, camera callbacks, OnGUI, coroutines, then destroys.</summary>
        public static void Frame()
        {
            Time.Advance();
            GUI.BeginInput();
            foreach (MonoBehaviour m in Behaviours()) if (!m.started) { m.started = true; m.Call("Start"); }
            UnityEngine.LowLevel.PlayerLoop.Run(typeof(UnityEngine.PlayerLoop.FixedUpdate));
            // FixedUpdate runs exactly once per frame, whatever fixedDeltaTime is, and
            // Time.deltaTime keeps the frame's value inside it. Unity runs FixedUpdate zero or
            // more times per frame and reports fixedDeltaTime there.
            Each("FixedUpdate");
            Each("Update");
            foreach (MonoBehaviour m in Behaviours())
            {
                for (int i = 0; i < m.invokes.Count; i++)
                {
                    if (m.invokes[i].Value > Time.time) continue;
                    string n = m.invokes[i].Key;
                    m.invokes.RemoveAt(i--);
                    m.Call(n);
                }
            }
            // LateUpdate runs inside PreLateUpdate, after its animation steps.
            UnityEngine.LowLevel.PlayerLoop.Run(typeof(UnityEngine.PlayerLoop.PreLateUpdate));
            Each("LateUpdate");
            if (Camera.onPreCull != null)
            {
                // Every enabled camera renders: the main one, then the others (the kerbals' portrait cameras).
                Camera main = Camera.main;
                Camera.onPreCull(main);
                foreach (Camera c in Object.FindObjectsOfType<Camera>()) if (c != main && c.isActiveAndEnabled) Camera.onPreCull(c);
            }
            GUI.BeginFrame();
            foreach (MonoBehaviour m in Behaviours()) if (m.Has("OnGUI")) GUI.RunPasses(() => m.Call("OnGUI"));
            GUI.EndFrame();
            // Coroutines resume here after OnGUI, not after Update as a yield null does in Unity.
            // WaitForEndOfFrame therefore acts as a plain one-frame wait.
            foreach (MonoBehaviour m in Behaviours()) foreach (IEnumerator e in m.coroutines.ToArray()) Step(m, e);
            if (AfterFrame != null) AfterFrame();
            foreach (Object o in pendingDestroy.ToArray()) DestroyNow(o);
            pendingDestroy.Clear();
        }

        internal static void Step(MonoBehaviour m, IEnumerator e)
        {
            object cur = e.Current;
            // Only WaitForSeconds holds a coroutine back. Any other yielded value, a Coroutine
            // included, lets it resume on the next frame, whereas Unity waits for a nested
            // coroutine to finish.
            if (cur is WaitForSeconds w && w.until > Time.time) return;
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); more = false; }
            if (!more) m.coroutines.Remove(e);
        }

        /// <summary>Destroys everything but what DontDestroyOnLoad kept: a scene change.</summary>
        public static void Clear()
        {
            foreach (GameObject g in objects.ToArray()) if (!g.destroyed && !kept.Contains(g.transform.root.gameObject)) DestroyNow(g);
            pendingDestroy.Clear();
        }
    }

    internal static class ListExt
    {
        public static List<T> ToList<T>(this IEnumerable<T> e) { return new List<T>(e); }
        public static List<T> OrderBy<T>(this List<T> l, Func<T, int> key)
        {
            var idx = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < l.Count; i++) idx.Add(new KeyValuePair<int, T>(i, l[i]));
            idx.Sort((a, b) => { int c = key(a.Value).CompareTo(key(b.Value)); return c != 0 ? c : a.Key.CompareTo(b.Key); });
            return idx.ConvertAll(p => p.Value);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Counts simulated frame lengths, not wall-clock time as Unity's does.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>Seconds of game time one frame takes; the host may change it.</summary>
        public static float frameLength = 0.02f;

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = frameLength;
            unscaledTime += frameLength;
            deltaTime = frameLength * timeScale;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        /// <summary>Where log lines go; the host prints them.</summary>
        public static Action<string> sink = Console.WriteLine;
        public static void Log(object m) { sink(Convert.ToString(m)); }
        public static void LogWarning(object m) { sink("[WRN] " + m); }
        public static void LogError(object m) { sink("[ERR] " + m); }
        public static void LogException(Exception e) { sink("[EXC] " + e); }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }
        public static string unityVersion { get { return "2019.4.18f1"; } }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Empty here, whereas Unity's Random provides Range, value and other members.
    /// </summary>
    public static class Random
    {
    }
}

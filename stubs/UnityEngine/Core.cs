// Stand-in for UnityEngine (Unity): objects, components, messages, coroutines, Time, Debug and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objName = "";
        internal bool wasDestroyed, destroyPending;
        public HideFlags hideFlags { get; set; }
        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : objName;
            set { if (this is Component c && c.go != null) c.go.name = value; else objName = value ?? ""; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => (other == null || other is Object) && Same(this, other as Object);
        static bool Same(Object x, Object y)
        {
            bool xn = (object)x == null, yn = (object)y == null;
            if (xn && yn) return true;
            if (yn) return x.wasDestroyed;
            if (xn) return y.wasDestroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);
        public static implicit operator bool(Object exists) => !Same(exists, null);

        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.wasDestroyed || obj.destroyPending) return;
            obj.destroyPending = true; StandInLoop.doomed.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => StandInLoop.Kill(obj);
        /// <summary>
        /// For an object under a parent, this stub moves its whole root into the persistent scene;
        /// Unity acts only on root objects and otherwise logs a warning and leaves the object
        /// alone.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.go;
            if (go != null) go.transform.root.go.sceneHandle = Scene.DontDestroyHandle;
        }
        public static T FindObjectOfType<T>() where T : Object { var a = FindObjectsOfType<T>(); return a.Length > 0 ? a[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in StandInLoop.objects.ToArray())
            {
                if (go.wasDestroyed || !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.comps) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal int sceneHandle = Scene.MainHandle;
        bool self = true;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws a UnityException when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            StandInLoop.constructing = this;
            tr = new Transform();
            comps.Add(tr);
            StandInLoop.objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        public Transform transform => tr;
        public GameObject gameObject => this;
        public Scene scene => new Scene(tr.root.go.sceneHandle);
        public bool activeSelf => self;
        public bool activeInHierarchy => self && !wasDestroyed && (tr.parentTr == null || tr.parentTr.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = activeInHierarchy;
            self = value;
            StandInLoop.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(tr is RectTransform)) tr.ReplaceWith(new RectTransform { go = this });
                return tr;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added");
                return null;
            }
            if ((typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || typeof(Canvas).IsAssignableFrom(componentType)) && !(tr is RectTransform))
                tr.ReplaceWith(new RectTransform { go = this });
            StandInLoop.constructing = this;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            StandInLoop.Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) StandInLoop.Wake(b);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in comps) if (c is T t) l.Add(t); return l.ToArray(); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentTr)
                if (includeInactive || t.go.activeInHierarchy) { var c = t.go.GetComponent(typeof(T)); if (c != null) return (T)(object)c; }
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<Component>(); Collect(typeof(T), includeInactive, l, true); return l.Count > 0 ? (T)(object)l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            var l = new List<Component>(); Collect(typeof(T), includeInactive, l, false);
            result.Clear(); foreach (var c in l) result.Add((T)(object)c);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Collect(type, includeInactive, l, false); return l.ToArray(); }
        internal bool Collect(Type type, bool inactive, List<Component> into, bool first)
        {
            if (!inactive && !activeInHierarchy) return false;
            foreach (var c in comps) if (type.IsInstanceOfType(c)) { into.Add(c); if (first) return true; }
            foreach (var ch in tr.kids.ToArray()) if (ch.go.Collect(type, inactive, into, first) && first) return true;
            return false;
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            if (activeInHierarchy)
                foreach (var c in comps.ToArray())
                {
                    if (!(c is MonoBehaviour)) continue;
                    for (var t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo m = null;
                        foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (mi.Name == methodName && mi.GetParameters().Length <= 1) { m = mi; break; }
                        if (m == null) continue;
                        any = true;
                        StandInLoop.Call(c, m, m.GetParameters().Length == 1 ? new[] { value } : null);
                        break;
                    }
                }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public Component() { go = StandInLoop.constructing; }
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public string tag { get => go.tag; set => go.tag = value; }
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => go.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour b) StandInLoop.EnabledChanged(b); }
        }
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => StandInLoop.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in StandInLoop.routines) if (c.owner == this && c.root == routine) c.done = true; }
        public void StopAllCoroutines() => StandInLoop.StopRoutines(this);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// CreateInstance in this stub only constructs the object; Unity also calls Awake and
        /// OnEnable on the new instance, which never happens here.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object wait;
        internal int frame, fixedAt;
        internal double until;
        internal Coroutine() { }
    }

    public static class Time
    {
        internal static double now, unscaled, fixedNow;
        internal static bool inFixed;
        static float dt;
        public static float time => (float)(inFixed ? fixedNow : now);
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        /// <summary>
        /// The default fixed step is 1/60 s here, one physics step per simulated frame, whereas
        /// Unity's default Fixed Timestep setting is 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime => (float)unscaled;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Here this follows the simulated unscaled time that only StandInLoop.Frame advances, not
        /// the wall clock that Unity reports, so it stays fixed while code inside one frame runs.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaled;
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaled += seconds;
            dt = seconds * timeScale; now += dt;
        }
        internal static void Reset() { now = unscaled = fixedNow = 0; dt = unscaledDeltaTime = 0; frameCount = 0; inFixed = false; fixedDeltaTime = 1f / 60f; timeScale = 1f; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to the process console, with errors and exceptions on standard error,
        /// instead of Unity's Console window and log file, and Log, LogWarning and LogError print
        /// no stack trace.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1080 in this stub, whereas Unity reports the current height in pixels of the
        /// screen or game window.
        /// </summary>
        public static int height => 1080;
    }

    /// <summary>Not part of Unity: advances the simulated loop (frames of 1/60 s) and resets it between tests.</summary>
    public static class StandInLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Object> doomed = new List<Object>();
        [ThreadStatic] internal static GameObject constructing;
        static int fixedSteps;

        public static void Step(float seconds) { int n = (int)Math.Ceiling(seconds * 60f - 1e-3f); for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            Time.Advance(1f / 60f);
            RunStarts();
            while (Time.fixedDeltaTime > 0f && Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    Each(m => m.FixedUpdate);
                    Physics2D.Simulate(Time.fixedDeltaTime);
                    fixedSteps++;
                    Resume(true);
                }
                finally { Time.inFixed = false; }
            }
            RunStarts();
            Each(m => m.Update);
            Resume(false);
            Each(m => m.LateUpdate);
            EndOfFrame();
        }

        public static void Reset()
        {
            for (int pass = 0; pass < 8 && objects.Exists(g => !g.wasDestroyed); pass++) // OnDestroy may make new objects
                foreach (var go in objects.ToArray()) if (!go.wasDestroyed && go.tr.parentTr == null) Kill(go);
            objects.Clear(); behaviours.Clear(); colliders.Clear(); bodies.Clear(); routines.Clear(); doomed.Clear();
            fixedSteps = 0;
            Time.Reset();
            Random.InitState(0);
        }

        internal static void Attach(Component c)
        {
            c.go.comps.Add(c);
            if (c is MonoBehaviour b) behaviours.Add(b);
            else if (c is Collider2D col) colliders.Add(col);
            else if (c is Rigidbody2D rb) bodies.Add(rb);
        }

        // ---- messages ----
        internal sealed class Msgs
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
            static readonly Dictionary<Type, Msgs> cache = new Dictionary<Type, Msgs>();
            public static Msgs Of(Type t)
            {
                if (cache.TryGetValue(t, out var m)) return m;
                m = new Msgs();
                foreach (var f in typeof(Msgs).GetFields())
                    for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    {
                        var mi = k.GetMethod(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (mi != null) { f.SetValue(m, mi); break; }
                    }
                return cache[t] = m;
            }
        }

        internal static object Call(object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }
        static void Send(MonoBehaviour b, Func<Msgs, MethodInfo> pick)
        {
            var r = Call(b, pick(Msgs.Of(b.GetType())));
            if (r is IEnumerator e && b.isActiveAndEnabled) StartRoutine(b, e);
        }
        static void Each(Func<Msgs, MethodInfo> pick)
        {
            for (int i = 0; i < behaviours.Count; i++)
            {
                var b = behaviours[i];
                if (b.wasDestroyed || !b.started || !b.isActiveAndEnabled) continue;
                var m = pick(Msgs.Of(b.GetType()));
                if (m != null) Call(b, m);
            }
        }
        static void RunStarts()
        {
            for (int i = 0; i < behaviours.Count; i++)
            {
                var b = behaviours[i];
                if (b.wasDestroyed || b.started || !b.awoken || !b.isActiveAndEnabled) continue;
                b.started = true;
                Send(b, m => m.Start);
            }
        }
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, m => m.Awake); }
            if (!b.wasDestroyed && b.enabled && b.go.activeInHierarchy) Send(b, m => m.OnEnable);
        }
        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.wasDestroyed || !b.awoken || !b.go.activeInHierarchy) return;
            Send(b, b.enabled ? m => m.OnEnable : m => m.OnDisable);
        }
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was != now) Propagate(go, now);
        }
        static void Propagate(GameObject go, bool on)
        {
            foreach (var c in go.comps.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.wasDestroyed) continue;
                if (on) { if (!b.awoken || b.enabled) Wake(b); }
                else { if (b.enabled) Send(b, m => m.OnDisable); StopRoutines(b); }
            }
            foreach (var ch in go.tr.kids.ToArray()) if (ch.go.activeSelf && !ch.go.wasDestroyed) Propagate(ch.go, on);
        }

        // ---- destruction ----
        internal static void Kill(Object o)
        {
            if ((object)o == null || o.wasDestroyed) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Propagate(g, false);
                Bury(g);
                g.tr.parentTr?.kids.Remove(g.tr);
                g.tr.parentTr = null;
            }
            else if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); o.destroyPending = false; }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.awoken && b.enabled && b.go.activeInHierarchy) Send(b, m => m.OnDisable);
                    StopRoutines(b);
                    if (b.awoken) Send(b, m => m.OnDestroy);
                }
                c.wasDestroyed = true;
                c.go.comps.Remove(c);
            }
            else o.wasDestroyed = true;
        }
        static void Bury(GameObject g)
        {
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour b) { StopRoutines(b); if (b.awoken) Send(b, m => m.OnDestroy); }
            foreach (var ch in g.tr.kids.ToArray()) Bury(ch.go);
            foreach (var c in g.comps) c.wasDestroyed = true;
            g.wasDestroyed = true;
        }
        static void EndOfFrame()
        {
            while (doomed.Count > 0)
            {
                var batch = doomed.ToArray(); doomed.Clear();
                foreach (var o in batch) Kill(o);
            }
            objects.RemoveAll(x => x.wasDestroyed); behaviours.RemoveAll(x => x.wasDestroyed); colliders.RemoveAll(x => x.wasDestroyed); bodies.RemoveAll(x => x.wasDestroyed);
            routines.RemoveAll(x => x.done);
        }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour b, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!b.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + b.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = b, root = routine };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopRoutines(MonoBehaviour b) { foreach (var c in routines) if (c.owner == b) c.done = true; }
        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0) continue;
                    c.done = true; // a coroutine waiting on this one goes on at once, as in Unity
                    foreach (var o in routines.ToArray()) if (!o.done && o.wait == c && !o.owner.wasDestroyed && o.owner.go.activeInHierarchy) Advance(o);
                    return;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y; c.frame = Time.frameCount; c.fixedAt = fixedSteps;
                if (y is WaitForSeconds w) c.until = Time.now + w.seconds;
                return;
            }
        }
        static void Resume(bool fixedPhase)
        {
            for (int i = 0; i < routines.Count; i++)
            {
                var c = routines[i];
                if (c.done) continue;
                if (c.owner.wasDestroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                bool go;
                switch (c.wait)
                {
                    case WaitForFixedUpdate _: go = fixedPhase && fixedSteps > c.fixedAt; break;
                    case WaitForSeconds _: go = !fixedPhase && Time.frameCount > c.frame && Time.now >= c.until - 1e-6; break;
                    case Coroutine w: go = !fixedPhase && w.done; break;
                    default: go = !fixedPhase && Time.frameCount > c.frame; break;
                }
                if (go) Advance(c);
            }
        }
    }
}

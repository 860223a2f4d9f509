// Stand-in for UnityEngine (engine core): objects, game objects, components, behaviours, Time, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly object Lock = new object();
        static readonly List<Object> live = new List<Object>();
        static int nextId;
        readonly int id;
        internal bool destroyed;
        string objName = "";

        public Object()
        {
            lock (Lock) { id = ++nextId; if (this is GameObject || this is Component) live.Add(this); }
        }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>
        /// Destroys at once, running OnDisable and OnDestroy inside this call. Unity instead defers
        /// destruction to the end of the current frame, so until then the object still compares
        /// non-null.
        /// </summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        /// <summary>
        /// Marks the root of whatever hierarchy the target sits in. Unity acts only on root objects
        /// and logs a warning when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        internal virtual void DestroyNow() { destroyed = true; lock (Lock) live.Remove(this); }
        internal static List<Object> Snapshot() { lock (Lock) return live.Where(o => !o.destroyed).ToList(); }

        static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy;
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            Snapshot().Where(o => type.IsInstanceOfType(o) && (includeInactive || Active(o))).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true, keepOnLoad;
        Transform tr;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(new Transform()); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            var before = GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            selfActive = value;
            var after = GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in before.Except(after)) EngineLoop.Call(b, "OnDisable");
            foreach (var b in after.Except(before)) { if (!b.awoken) b.Awaken(); EngineLoop.Call(b, "OnEnable"); }
        }

        void Attach(Component c) { c.go = this; components.Add(c); if (c is Transform t) tr = t; }

        void ReplaceTransform(RectTransform t)
        {
            var old = tr;
            old.DestroyNow();
            Attach(t);
            components.Remove(t);
            components.Insert(0, t);
            if (old.parent != null) { old.parent.children[old.parent.children.IndexOf(old)] = t; t.parentT = old.parent; }
            foreach (var c in old.children) { c.parentT = t; t.children.Add(c); }
            t.CopyFrom(old);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return tr;
            if (type == typeof(RectTransform)) { if (!(tr is RectTransform)) ReplaceTransform(new RectTransform()); return tr; }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) { b.Awaken(); if (b.enabled) EngineLoop.Call(b, "OnEnable"); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, type, includeInactive, list);
            return list.ToArray();
        }
        static void Collect(GameObject g, Type type, bool inactive, List<Component> list)
        {
            if (!inactive && !g.activeInHierarchy) return;
            list.AddRange(g.GetComponents(type));
            foreach (var ch in g.tr.children.ToList()) Collect(ch.gameObject, type, inactive, list);
        }

        /// <summary>By name, or by path "a/b/c" (a leading "/" anchors at a root); active objects only.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var path = name.TrimStart('/').Split('/');
            foreach (var o in Snapshot())
            {
                if (!(o is GameObject g) || !g.activeInHierarchy || g.name != path[path.Length - 1]) continue;
                var t = g.transform;
                var ok = true;
                for (int i = path.Length - 2; i >= 0 && ok; i--) { t = t.parent; ok = t != null && t.name == path[i]; }
                if (ok && (!name.StartsWith("/") || t.parent == null)) return g;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in tr.children.ToList()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            tr.parent?.children.Remove(tr);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.awoken)
            {
                if (b.isActiveAndEnabled) EngineLoop.Call(b, "OnDisable");
                EngineLoop.Call(b, "OnDestroy");
            }
            if (this is MonoBehaviour mb) EngineLoop.Stop(mb);
            go?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool en = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => en;
            set
            {
                if (en == value) return;
                en = value;
                if (go == null || !go.activeInHierarchy) return;
                if (value && !awoken) Awaken();
                EngineLoop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => en && go != null && !destroyed && go.activeInHierarchy;
        internal void Awaken() { awoken = true; EngineLoop.Call(this, "Awake"); }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine up to its first yield even when the GameObject is inactive, and the
        /// next Resume then ends it. Unity refuses to start a coroutine on an inactive GameObject,
        /// logs an error and returns null.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.Add(co);
            co.Step();
            return co;
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Counts from the first use of Time in this process, not from application start as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HelpURLAttribute : Attribute
    {
        public HelpURLAttribute(string url) { URL = url; }
        public string URL { get; }
    }
}

// Stand-in for the Unity engine (UnityEngine): the object model. Object (a destroyed object equals null,
// Destroy takes effect at the end of the frame), GameObject, Component, Behaviour, MonoBehaviour (messages
// found by name, coroutines), ScriptableObject and TextAsset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Unity.Netcode")]

namespace UnityEngine
{
    public partial class Object
    {
        /// <summary>
        /// Imitates Unity's object model in memory: SceneRegistry holds the lists of objects,
        /// behaviours, cameras and coroutines and a queue of pending destroys, and MessageTable
        /// looks up engine messages by name and caches them per type. A GameObject joins the
        /// registry when it is constructed, and AddComponent attaches a component and, if the
        /// object is active in the hierarchy, wakes it with Awake once, then OnEnable. SetActive
        /// and destruction walk the hierarchy to send OnEnable, OnDisable and OnDestroy, and
        /// deactivation or destruction ends the affected coroutines. Destroy only queues the object
        /// with a due time, and ProcessDestroys later carries it out.
        /// </summary>
        string objectName = "";
        internal bool destroyed;
        /// <summary>For a clone made by Instantiate: the object it was copied from (a GameObject or a component).</summary>
        internal Object clonedFrom;

        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : objectName;
            set { if (this is Component c && c.go != null) c.go.name = value; else objectName = value ?? ""; }
        }

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) { bool an = !Alive(a), bn = !Alive(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            SceneRegistry.pendingDestroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) { if (Alive(obj)) SceneRegistry.DestroyNow(obj); }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Instantiate(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Instantiate(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Instantiate(original, parent, true, position, rotation);

        /// <summary>The first component of type T on an object active in the hierarchy, in creation order.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var g in SceneRegistry.objects.ToArray())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (var c in g.components) if (c is T t && !c.destroyed) return t;
            return null;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awakened;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool enabledSelf = true;
        internal bool live;   // OnEnable has run and OnDisable has not since
        public bool enabled
        {
            get => enabledSelf;
            set { if (enabledSelf == value) return; enabledSelf = value; if (go != null && awakened) UpdateLive(); }
        }
        internal void SetEnabledQuiet(bool value) => enabledSelf = value;
        public bool isActiveAndEnabled => enabledSelf && go != null && go.activeInHierarchy;

        internal void UpdateLive()
        {
            bool want = enabledSelf && !destroyed && go != null && go.activeInHierarchy;
            if (want == live) return;
            live = want;
            if (this is MonoBehaviour m) m.Send(want ? m.Messages.OnEnable : m.Messages.OnDisable);
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal MessageTable Messages => messages ??= MessageTable.For(GetType());
        MessageTable messages;

        internal void Send(MethodInfo method)
        {
            if (method == null) return;
            try
            {
                object r = method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (r is IEnumerator routine) StartCoroutine(routine);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Runs the routine now up to its first yield, then resumes it as its yields ask.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine(this, routine);
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                c.done = true; return c;
            }
            SceneRegistry.coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    /// <summary>The messages the engine sends by name (any access level, base classes included).</summary>
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> cache = new Dictionary<Type, MessageTable>();
        public MethodInfo Awake, Start, Update, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy, OnApplicationQuit;

        public static MessageTable For(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var t)) return t;
                t = new MessageTable();
                foreach (var f in typeof(MessageTable).GetFields())
                    f.SetValue(t, Find(type, f.Name));
                return cache[type] = t;
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            for (; type != null && type != typeof(MonoBehaviour) && type != typeof(ScriptableObject); type = type.BaseType)
                foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            return null;
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform t;
        bool activeSelfValue = true;
        string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            t = new Transform { go = this, awakened = true };
            components.Add(t);
            SceneRegistry.objects.Add(this);
        }

        public Transform transform => t;
        public GameObject gameObject => this;
        /// <summary>
        /// Any integer is accepted as a layer here, where Unity reports an error for a layer
        /// outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and null becomes "Untagged", where Unity throws
        /// for a tag not defined in its tag manager.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value ?? "Untagged"; }
        public bool CompareTag(string tag) => tagValue == tag;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (t.parent == null || t.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            SceneRegistry.Refresh(this);
        }

        internal void SetActiveQuiet(bool value) => activeSelfValue = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return t;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) SceneRegistry.Wake(c);
            return c;
        }
        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            SceneRegistry.Register(c);
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T x) return x; return default; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (var c in components) if (c is T x) list.Add(x); return list.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in t.children)
            {
                var found = child.go.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T x) list.Add(x);
            foreach (var child in t.children) child.go.Collect(list, includeInactive);
        }

        /// <summary>The first active object with this name, in creation order.</summary>
        public static GameObject Find(string name)
        {
            // The name is compared whole, so a name containing '/' is not read as a path through
            // the hierarchy, as Unity reads it.
            foreach (var g in SceneRegistry.objects) if (!g.destroyed && g.name == name && g.activeInHierarchy) return g;
            return null;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // No Awake or OnEnable message is sent to the new instance here, unlike Unity, which
            // sends both when it creates a ScriptableObject.
            var s = (ScriptableObject)Activator.CreateInstance(type, true);
            s.name = "";
            return s;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed class WaitForEndOfFrame { }

    /// <summary>A running routine: a stack of enumerators (a yielded IEnumerator runs nested) and what it waits for.</summary>
    public sealed class Coroutine
    {
        internal enum Wait { NextFrame, RealTime, EndOfFrame, Routine }
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int frame;
        internal double until;
        internal Coroutine inner;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready(bool endOfFrame) => !done && (endOfFrame ? wait == Wait.EndOfFrame : wait switch
        {
            Wait.NextFrame => Time.frameCount > frame,
            Wait.RealTime => Time.realtimeSinceStartup >= until,
            Wait.Routine => inner.done,
            _ => false
        });

        internal void Step()
        {
            while (!done)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); if (stack.Count == 0) done = true; continue; }
                object y = stack.Peek().Current;
                frame = Time.frameCount;
                switch (y)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSecondsRealtime w: wait = Wait.RealTime; until = Time.realtimeSinceStartup + w.seconds; return;
                    case WaitForEndOfFrame: wait = Wait.EndOfFrame; return;
                    case Coroutine c when !c.done: wait = Wait.Routine; inner = c; return;
                    case Coroutine: continue;
                    default: wait = Wait.NextFrame; return;
                }
            }
        }
    }

    /// <summary>The live objects of the scene and the end-of-frame destruction queue.</summary>
    internal static class SceneRegistry
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour m) behaviours.Add(m);
            else if (c is Camera cam) cameras.Add(cam);
        }

        /// <summary>Awake once, then OnEnable, for a component whose object is active.</summary>
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awakened)
            {
                c.awakened = true;
                if (c is MonoBehaviour m) m.Send(m.Messages.Awake);
            }
            if (c is Behaviour b) b.UpdateLive();
        }

        /// <summary>Brings an object and its children in line with their active state: Awake/OnEnable or OnDisable.</summary>
        internal static void Refresh(GameObject g)
        {
            if (g.destroyed) return;
            bool active = g.activeInHierarchy;
            foreach (var c in g.components.ToArray())
            {
                if (active) Wake(c);
                else if (c is Behaviour b) b.UpdateLive();
            }
            if (!active) foreach (var r in coroutines) if (r.owner.go == g) r.done = true;
            foreach (var child in g.transform.children.ToArray()) Refresh(child.go);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    foreach (var c in g.components.ToArray()) if (c is not Transform) DestroyComponent(c);
                    foreach (var child in g.transform.children.ToArray()) DestroyNow(child.go);
                    g.transform.SetParentQuiet(null);
                    g.transform.destroyed = true;
                    g.destroyed = true;
                    objects.Remove(g);
                    break;
                case Transform tr: Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c); break;
                default: o.destroyed = true; break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.live) { b.live = false; if (c is MonoBehaviour m0) m0.Send(m0.Messages.OnDisable); }
            if (c is MonoBehaviour m)
            {
                foreach (var r in coroutines) if (r.owner == m) r.done = true;
                if (m.awakened) m.Send(m.Messages.OnDestroy);
                behaviours.Remove(m);
            }
            if (c is Camera cam) cameras.Remove(cam);
            c.destroyed = true;
            c.go?.components.Remove(c);
        }

        /// <summary>Destroys what is due at the end of this frame.</summary>
        internal static void ProcessDestroys(bool all)
        {
            if (pendingDestroy.Count == 0) return;
            var due = new List<Object>();
            pendingDestroy.RemoveAll(p => { bool now = all || p.at <= Time.time; if (now) due.Add(p.obj); return now; });
            foreach (var o in due) DestroyNow(o);
        }
    }
}

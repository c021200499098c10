/*
 * Stand-in for the Unity engine (a host program, not rebuilt): objects, game objects and
 * behaviours, with only the members the project calls. AddComponent runs Awake (and OnEnable) as
 * the engine would, SetActive runs OnEnable/OnDisable, Destroy runs OnDestroy and makes the object
 * compare equal to null, and PlayerLoop.Frame advances Time, steps coroutines and calls Update on
 * every enabled behaviour whose game object is active. An exception thrown from one of these is
 * logged through Debug.LogException and the loop goes on with the next behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys a game object (with its children and components) or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, with OnDisable and OnDestroy run before
            // Destroy returns; Unity defers Object.Destroy to the end of the current frame, so
            // until then the object still compares unequal to null.
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            else obj.Destroyed = true;
        }

        /// <summary>Nothing unloads scenes here, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// worldPositionStays is ignored here; Unity keeps the copy's world position under the new
        /// parent when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent);

        private static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) { var copy = go.CloneTree(); if (parent != null) copy.transform.SetParent(parent, false); return copy; }
            if (original is Component c)
            {
                var copy = c.gameObject.CloneTree();
                if (parent != null) copy.transform.SetParent(parent, false);
                return copy.GetComponent(c.GetType());
            }
            var o = (Object)original.MemberwiseClone();
            o.name = original.name + "(Clone)";
            return o;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Registry.All<T>(false).ToArray();

        /// <summary>
        /// sortMode is ignored, so results always come in registry order; Unity sorts them by
        /// instance ID when InstanceID is passed.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Registry.All<Object>(false).FindAll(type.IsInstanceOfType).ToArray();

        public static T FindObjectOfType<T>() where T : Object { var all = Registry.All<T>(false); return all.Count > 0 ? all[0] : null; }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Every object the engine knows of: live game objects and their components.</summary>
    internal static class Registry
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        internal static List<T> All<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Objects.ToArray())
            {
                if (go == null || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.Components) if (c is T tc) found.Add(tc);
            }
            return found;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Registry.Objects.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;

        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _active;

        public bool activeInHierarchy => !Destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = AllBehaviours(activeOnly: true);
            _active = value;
            var after = AllBehaviours(activeOnly: true);
            foreach (var b in before) if (!after.Contains(b) && b.enabled) PlayerLoop.Call(b, "OnDisable");
            foreach (var b in after)
                if (!before.Contains(b))
                {
                    if (!b.Awoken) { b.Awoken = true; PlayerLoop.Call(b, "Awake"); }
                    if (b.enabled) PlayerLoop.Call(b, "OnEnable");
                }
        }

        private List<MonoBehaviour> AllBehaviours(bool activeOnly)
        {
            var list = new List<MonoBehaviour>();
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(!activeOnly)) list.Add(mb);
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.Add(mb);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!Components.Remove(c)) return;
            c.Destroyed = true;
            if (c is MonoBehaviour mb) PlayerLoop.Remove(mb, activeInHierarchy);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components) if (c is T t && !c.Destroyed) return t;
            return null;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var list = new List<T>();
            foreach (var c in Components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components) if (c is T t) list.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal void DestroyTree()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            bool wasActive = activeInHierarchy;
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb) PlayerLoop.Remove(mb, wasActive);
            foreach (var c in Components) c.Destroyed = true;
            transform.SetParent(null, false);
            Destroyed = true;
            Registry.Objects.Remove(this);
        }

        /// <summary>A copy of this object and its children; each component is copied field by field, and
        /// a field naming an object of the copied tree names its copy, as the engine's Instantiate does.</summary>
        internal GameObject CloneTree()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(map);
            foreach (var c in map.Values)
                if (c is Component && !(c is Transform))
                    for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped))
                                f.SetValue(c, mapped);
            return copy;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name + "(Clone)", new Type[0]);
            map[this] = copy;
            copy.Components.Clear();
            copy._active = _active;
            copy.layer = layer;
            foreach (var c in Components)
            {
                var cc = c.Copy();
                cc.gameObject = copy;
                map[c] = cc;
                copy.Components.Add(cc);
            }
            copy.transform.ResetHierarchy();
            foreach (var child in transform.Children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            foreach (var c in copy.Components) if (c is MonoBehaviour mb) PlayerLoop.Add(mb);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        /// <summary>
        /// MemberwiseClone copies every field, private and unserialized ones too, and the copy
        /// shares any list or array with the original; Unity's Instantiate copies serialized fields
        /// only, each collection into a new one.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                    PlayerLoop.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>A running coroutine, stepped once a frame by PlayerLoop.</summary>
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal float WaitUntil;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine starts here even when the behaviour's game object is inactive; Unity
            // refuses that and logs an error instead.
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            PlayerLoop.Coroutines.Add(co);
            PlayerLoop.Step(co);
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only new T() runs here, so Awake and OnEnable of the ScriptableObject are not called;
        /// Unity's CreateInstance calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Waits the given number of seconds of Time.time before the coroutine goes on.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>The engine's frame loop: Awake once when added, Update every frame.</summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static void Add(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            mb.Awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.Destroyed) Call(mb, "OnEnable");
        }

        internal static void Remove(MonoBehaviour mb, bool wasActive)
        {
            if (wasActive && mb.enabled) Call(mb, "OnDisable");
            if (mb.Awoken) Call(mb, "OnDestroy");
            Behaviours.Remove(mb);
            Coroutines.RemoveAll(c => c.Owner == mb);
        }

        /// <summary>One frame: advances Time, calls Update on active behaviours, then steps coroutines.</summary>
        public static void Frame()
        {
            Time.Advance();
            // Start is never called in this stub; Unity calls it once on each behaviour before
            // that behaviour's first Update.
            foreach (var mb in Behaviours.ToArray())
                if (!mb.Destroyed && mb.isActiveAndEnabled) Call(mb, "Update");
            // A coroutine only pauses while its owner is disabled or inactive and goes on when the
            // owner is back; in Unity, disabling a behaviour leaves its coroutines running, and
            // deactivating its game object stops them for good.
            foreach (var co in Coroutines.ToArray())
                if (co.Owner.isActiveAndEnabled && Time.time >= co.WaitUntil) Step(co);
            Input.EndFrame();
        }

        internal static void Step(Coroutine co)
        {
            while (co.Stack.Count > 0)
            {
                var top = co.Stack.Peek();
                if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { co.Stack.Push(nested); continue; }
                // Any other yielded value, null or a Coroutine included, resumes at the next
                // frame; Unity waits for a yielded Coroutine to finish.
                if (top.Current is WaitForSeconds wait) co.WaitUntil = Time.time + wait.Seconds;
                return;
            }
            Coroutines.Remove(co);
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            for (var type = mb.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // As the engine does, an exception from a behaviour is logged and the caller goes on.
                if (m != null) { try { m.Invoke(mb, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); } return; }
            }
        }
    }
}

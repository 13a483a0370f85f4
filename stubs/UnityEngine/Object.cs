// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
// Destroyed objects compare equal to null, Destroy is deferred to the end of the frame, Instantiate deep-copies a
// GameObject tree, and message methods (Awake, OnEnable, Start, Update, ...) are found by name as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0 }

    public class Object
    {
        internal bool destroyed;
        internal bool pendingDestroy;
        internal string nameValue = "";
        /// <summary>A component's name is its GameObject's, as in Unity.</summary>
        public string name
        {
            get => this is Component c && c.gameObjectValue != null ? c.gameObjectValue.nameValue : nameValue;
            set { if (this is Component c && c.gameObjectValue != null) c.gameObjectValue.nameValue = value; else nameValue = value; }
        }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && destroyed);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj)
        {
            if (!obj || obj.pendingDestroy) return;
            obj.pendingDestroy = true;
            EngineHost.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            EngineHost.DestroyNow(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays);

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.CloneTree(go, parent, worldPositionStays);
            if (original is Component c)
            {
                var clone = Cloner.CloneTree(c.gameObject, parent, worldPositionStays);
                return clone.GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)];
            }
            if (original is Material m) return new Material(m);
            var copy = (Object)Cloner.CloneValue(original, null, true);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : class => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : class => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            foreach (var root in EngineHost.SceneRoots())
                foreach (var c in root.GetComponentsInChildren<Component>(includeInactive))
                    if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool isAsset;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            EngineHost.roots.Add(this);
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
        }

        internal void Attach(Component c) { c.gameObjectValue = this; components.Add(c); }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene { get { var r = transform.root.gameObject; return !r.isAsset && !r.destroyed && EngineHost.roots.Contains(r); } }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            EngineHost.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                var old = transform;
                var rt = new RectTransform();
                rt.CopyFrom(old);
                components[0] = rt;
                rt.gameObjectValue = this;
                old.destroyed = true;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (InScene && activeInHierarchy) EngineHost.Activate(c);
            return c;
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() where T : class => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => transform.GetComponentInParent<T>(includeInactive);

        public static GameObject Find(string name)
        {
            foreach (var root in EngineHost.SceneRoots())
                foreach (var t in root.GetComponentsInChildren<Transform>(false))
                    if (t.name == name) return t.gameObject;
            return null;
        }

        public void SendMessage(string methodName, object value)
        {
            // When no component has the method, this stub does nothing, while Unity's SendMessage
            // with its default options logs an error saying the message has no receiver.
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !c.destroyed) mb.Invoke(methodName, value);
        }

        /// <summary>
        /// This is a plain string comparison; Unity logs an error when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public T GetComponent<T>() where T : class => gameObjectValue.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObjectValue.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return null;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && gameObject.InScene && gameObject.activeInHierarchy) EngineHost.Activate(mb);
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;
    }

    /// <summary>A running coroutine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitingFor;
        internal bool done;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        internal float until = float.NaN;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
        /// <summary>The clock the wait is measured on: scaled time.</summary>
        internal virtual float Now => Time.time;
    }

    /// <summary>Like WaitForSeconds, in unscaled time.</summary>
    public sealed class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float time) : base(time) { }
        internal override float Now => Time.unscaledTime;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awakeCalled, enableCalled, startCalled;
        internal readonly int creationOrder = EngineHost.nextOrder++;

        internal static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1).OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            return methodCache[(type, name)] = found;
        }

        internal void Invoke(string name, object arg = null)
        {
            var m = FindMessage(GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator e && (name == "Start")) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            EngineHost.coroutines.Add(co);
            EngineHost.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            // This stops the routine whichever behaviour calls it, whereas Unity's StopCoroutine
            // only stops coroutines started on the same MonoBehaviour.
            routine.done = true;
        }
    }
}

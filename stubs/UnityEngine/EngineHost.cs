// Stand-in for the Unity player loop. Host side only: what Unity itself does between frames. The start program and
// the tests build a scene in code, then call Step(dt) for each frame. One frame runs: input, Start (before an
// object's first Update), Update (by DefaultExecutionOrder), coroutines, tweens, LateUpdate, OnGUI, pending destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        internal static int nextOrder;

        /// <summary>Host side: the tween runner (DOTween) hooks in here.</summary>
        public static event Action<float> TweenStep;

        internal static IEnumerable<GameObject> SceneRoots() => roots.Where(r => !r.isAsset && !r.destroyed).ToArray();

        /// <summary>Host side: clears the scene, time, input, screen and resources, as a fresh play session.</summary>
        public static void Reset()
        {
            foreach (var r in roots.ToArray()) DestroyNow(r);
            foreach (var o in resources.Values) o.destroyed = true;
            roots.Clear(); pendingDestroys.Clear(); coroutines.Clear(); resources.Clear();
            Time.Reset(); Input.Reset(); GUI.drawn.Clear(); Gizmos.drawn.Clear();
            Screen.width = 1920; Screen.height = 1080;
            TweenStep?.Invoke(float.NaN);
        }

        /// <summary>Host side: turns a GameObject tree built in code into an asset (a prefab): out of the scene, not updated.</summary>
        public static GameObject MakePrefab(GameObject root)
        {
            root.isAsset = true;
            return root;
        }

        /// <summary>Host side: an object that Resources.Load finds under this name.</summary>
        public static void RegisterResource(string name, Object obj) => resources[name] = obj;

        /// <summary>Host side: the mouse for the next frame (screen pixels, origin bottom left) and the left button.</summary>
        public static void SetMouse(Vector2 position, bool leftButton) { Input.next = position; Input.nextButton = leftButton; }

        /// <summary>Host side: runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.Advance();
            var behaviours = Live().ToList();
            foreach (var b in behaviours)
                if (b.enableCalled && !b.startCalled && !b.destroyed) { b.startCalled = true; b.Invoke("Start"); }
            foreach (var b in behaviours) if (b.enableCalled && !b.destroyed) b.Invoke("Update");
            foreach (var co in coroutines.ToArray()) if (!co.done) Advance(co);
            coroutines.RemoveAll(c => c.done);
            TweenStep?.Invoke(Time.deltaTime);
            foreach (var b in Live().ToList()) if (b.enableCalled && !b.destroyed) b.Invoke("LateUpdate");
            GUI.drawn.Clear(); Gizmos.drawn.Clear();
            // OnGUI and OnDrawGizmos each run once per frame here, after LateUpdate; Unity calls
            // OnGUI once per GUI event, often several times in a frame, and calls OnDrawGizmos
            // only in the editor.
            foreach (var b in Live().ToList()) if (b.enableCalled && !b.destroyed) { b.Invoke("OnGUI"); b.Invoke("OnDrawGizmos"); }
            FlushDestroys();
        }

        static IEnumerable<MonoBehaviour> Live() =>
            SceneRoots().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(false))
                .OrderBy(b => DefaultExecutionOrder.Of(b.GetType())).ThenBy(b => b.creationOrder);

        internal static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                var batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) Deactivate(b, true);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                roots.Remove(go);
                MarkDestroyed(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) Deactivate(mb, true);
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (var t in go.transform.children.ToArray()) MarkDestroyed(t.gameObject);
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
        }

        /// <summary>Brings every behaviour under go in line with its active and enabled state (Awake, OnEnable, OnDisable).</summary>
        internal static void RefreshActivation(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) Activate(b);
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            bool active = b.gameObject.InScene && b.gameObject.activeInHierarchy;
            if (active && !b.awakeCalled) { b.awakeCalled = true; b.Invoke("Awake"); }
            if (b.destroyed) return;
            if (active && b.enabled && !b.enableCalled) { b.enableCalled = true; b.Invoke("OnEnable"); }
            else if ((!active || !b.enabled) && b.enableCalled) Deactivate(b, false);
        }

        static void Deactivate(MonoBehaviour b, bool destroying)
        {
            if (b.enableCalled) { b.enableCalled = false; b.Invoke("OnDisable"); }
            if (!b.gameObject.activeInHierarchy || destroying)
                foreach (var co in coroutines) if (co.owner == b) co.done = true;
            if (destroying && b.awakeCalled) { b.awakeCalled = false; b.Invoke("OnDestroy"); }
            if (destroying) b.destroyed = true;
        }

        /// <summary>Runs a coroutine until its next yield that must wait; a yielded IEnumerator runs nested.</summary>
        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
                switch (co.waitingFor)
                {
                    case WaitForSeconds w when w.Now < w.until: return;
                    case Coroutine inner when !inner.done: return;
                    case int frame when Time.frameCount <= frame: return;
                }
                co.waitingFor = null;
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.done = true; return; }
                if (!moved) { co.stack.Pop(); if (co.stack.Count == 0) co.done = true; continue; }
                switch (top.Current)
                {
                    case null: co.waitingFor = Time.frameCount; return;
                    case WaitForSeconds w: w.until = w.Now + w.seconds; co.waitingFor = w; break;
                    case Coroutine inner: co.waitingFor = inner; break;
                    case IEnumerator nested: co.stack.Push(nested); break;
                    // Any other yielded value, such as Unity's WaitForEndOfFrame or
                    // WaitForFixedUpdate, only waits one frame here. Unity resumes those at the
                    // end of the frame or at the next physics step.
                    default: co.waitingFor = Time.frameCount; return;
                }
            }
        }
    }

    /// <summary>Stand-in for Unity's deep copy of a GameObject tree: serialized fields are copied, references inside the
    /// copied tree point at the copies, and [Serializable] plain classes are copied by value.</summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var clone = CopyObjects(original, map, pairs);
            clone.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs)
                if (!(from is Transform)) CopyFields(from, to, map);
            EngineHost.roots.Add(clone);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            EngineHost.RefreshActivation(clone);
            return clone;
        }

        static GameObject CopyObjects(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var t = (Transform)Activator.CreateInstance(original.transform.GetType());
            var go = new GameObject(original.name, t) { activeSelfValue = original.activeSelf, layer = original.layer, tag = original.tag, hideFlags = original.hideFlags };
            t.localRotation = original.transform.localRotation;
            t.localScale = original.transform.localScale;
            if (t is RectTransform rt && original.transform is RectTransform ro)
            {
                rt.anchorMin = ro.anchorMin; rt.anchorMax = ro.anchorMax; rt.pivot = ro.pivot; rt.sizeDelta = ro.sizeDelta; rt.anchoredPosition = ro.anchoredPosition;
            }
            else t.localPositionValue = original.transform.localPositionValue;
            map[original] = go;
            map[original.transform] = t;
            foreach (var c in original.components.Skip(1))
            {
                if (c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType());
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in original.transform.children)
            {
                var cc = CopyObjects(child.gameObject, map, pairs);
                cc.transform.parentValue = t;
                t.children.Add(cc.transform);
            }
            return go;
        }

        static IEnumerable<System.Reflection.FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)
                        || (t.Assembly == typeof(Object).Assembly && f.Name.EndsWith("k__BackingField"))))
                        yield return f;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, CloneValue(f.GetValue(from), map, false));
            if (from is Object o && !(o is Component)) ((Object)to).name = o.name;
        }

        internal static object CloneValue(object value, Dictionary<Object, Object> map, bool top)
        {
            switch (value)
            {
                case null: return null;
                case Object o when !top: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map, false), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CloneValue(item, map, false));
                    return copy;
            }
            var type = value.GetType();
            // A value whose type comes from the core library, such as a Dictionary in a public
            // field, is passed on as the same instance, so original and clone share it. Unity does
            // not serialize a Dictionary, so a Unity clone keeps whatever its own field
            // initializer made.
            if (type.IsPrimitive || type.IsEnum || type.Assembly == typeof(object).Assembly || !(top || type.IsSerializable)) return value;
            var clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) != null) clone = Activator.CreateInstance(type);
            CopyFields(value, clone, map);
            return clone;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
        internal static int Of(Type t) => t.GetCustomAttributes(typeof(DefaultExecutionOrder), true) is DefaultExecutionOrder[] a && a.Length > 0 ? a[0].order : 0;
    }
}

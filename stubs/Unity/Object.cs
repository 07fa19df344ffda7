// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object identity and destroyed-equals-null,
// GameObject/Component/Behaviour/MonoBehaviour with their lifecycle messages, Object.Instantiate copying a hierarchy as
// Unity does, Destroy/DestroyImmediate and FindObjectsByType. StandIn.Engine steps the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return objectName; }
        internal virtual void SetName(string value) { objectName = value; }
        public int GetInstanceID() { return instanceId; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return instanceId; }
        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        /// <summary>Destruction happens at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object target) { if (!IsNull(target) && !PendingDestroy.Contains(target)) PendingDestroy.Add(target); }
        public static void DestroyImmediate(Object target) { if (!IsNull(target)) target.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        internal static void ProcessPendingDestroy()
        {
            while (PendingDestroy.Count > 0) { Object next = PendingDestroy[0]; PendingDestroy.RemoveAt(0); DestroyImmediate(next); }
        }

        /// <summary>
        /// The sort mode is ignored here. Results follow the order of the live list and then of
        /// each object's components, while Unity sorts by instance ID when InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return Live.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.ToArray())
                .Where(c => c is T && (!(c is Behaviour b) || b.enabled)).Cast<T>().ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original, null, false, true); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate(original, parent, false, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate(original, parent, worldPositionStays, false); }
        static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool keepWorldPose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneHierarchy(sourceRoot, map);
            var memo = new Dictionary<object, object>(ReferenceComparer.Instance);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, pair.Value, map, memo);
            root.name = sourceRoot.name + "(Clone)";
            Transform rt = root.transform, st = sourceRoot.transform;
            if (parent != null) rt.SetParentSilently(parent, false);
            if (parent != null && worldPositionStays || parent == null && keepWorldPose && st.parent != null)
            {
                rt.SetPositionAndRotation(st.position, st.rotation);
            }
            if (root.activeInHierarchy) root.Activated();
            return original is GameObject ? root : map[original];
        }
        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.SetParentSilently(copy.transform, false);
            }
            return copy;
        }
        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopyFields(this, copy, new Dictionary<Object, Object>(), new Dictionary<object, object>(ReferenceComparer.Instance));
            return copy;
        }

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>
        /// Engine state (fields declared in UnityEngine types) is copied whole; script fields only when Unity
        /// serializes them. References into the copied hierarchy point at the copies; other Unity objects are shared;
        /// serializable plain data, arrays and lists are copied.
        /// </summary>
        static void CopyFields(object source, object target, Dictionary<Object, Object> map, Dictionary<object, object> memo)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.DeclaringType == typeof(MonoBehaviour)) continue;
                    bool engine = field.DeclaringType.Namespace != null && field.DeclaringType.Namespace.StartsWith("UnityEngine");
                    if (!engine && !Serialized(field)) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map, memo, engine));
                }
        }
        static bool Serialized(FieldInfo field)
        {
            return !field.IsNotSerialized && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField), false));
        }
        static object CopyValue(object value, Dictionary<Object, Object> map, Dictionary<object, object> memo, bool engine)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate) return value;
            if (!type.IsValueType && memo.TryGetValue(value, out object known)) return known;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length); memo[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, memo, engine), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(type); memo[value] = copy;
                foreach (object item in (System.Collections.IList)value) copy.Add(CopyValue(item, map, memo, engine));
                return copy;
            }
            if (!type.IsValueType && !type.IsSerializable) return engine ? value : null;
            object result = type.IsValueType ? value : Activator.CreateInstance(type, true);
            if (!type.IsValueType) memo[value] = result;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (engine || Serialized(field) || type.IsValueType) field.SetValue(result, CopyValue(field.GetValue(value), map, memo, engine));
            return result;
        }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also sends Awake and OnEnable to
        /// the new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;
        bool active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = new Transform();
            Attach(ownTransform);
            Live.Add(this);
        }

        public Transform transform { get { return ownTransform; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return !destroyed && active && (ownTransform.parent == null || ownTransform.parent.gameObject.activeInHierarchy); } }
        internal void SetActiveSilently(bool value) { active = value; }
        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool before = activeInHierarchy; active = value;
            if (before != activeInHierarchy) { if (value) Activated(); else Deactivated(); }
        }
        internal void Attach(Component c) { c.owner = this; components.Add(c); }

        /// <summary>Runs Awake (first time) and OnEnable on this now-active subtree, parents first.</summary>
        internal void Activated()
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && !b.destroyed && activeInHierarchy) b.Activate();
            foreach (Transform child in ownTransform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Activated();
        }
        internal void Deactivated()
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && b.awakened && b.enabled) b.Send("OnDisable");
            foreach (Transform child in ownTransform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Deactivated();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Activate();
            return c;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g.components) if (!c.destroyed && c is T t) result.Add(t);
            foreach (Transform child in g.ownTransform.children) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = ownTransform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null && !(found is Object o && !o)) return found;
                }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivated();
            DestroyTree();
            ownTransform.DetachFromParent();
        }
        void DestroyTree()
        {
            foreach (Transform child in ownTransform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && b.awakened) b.Send("OnDestroy");
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            Live.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        internal override string GetName() { return owner != null ? owner.name : base.GetName(); }
        internal override void SetName(string value) { if (owner != null) owner.name = value; else base.SetName(value); }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return owner.GetComponentInParent<T>(includeInactive); }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // This stub throws here. Unity only logs an error when asked to destroy a Transform,
            // and leaves the Transform in place.
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component");
            if (this is MonoBehaviour b && b.awakened)
            {
                if (b.enabled && owner.activeInHierarchy) b.Send("OnDisable");
                b.Send("OnDestroy");
            }
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour b && b.awakened && owner.activeInHierarchy) b.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && enabledFlag && owner.activeInHierarchy && (!(this is MonoBehaviour b) || b.awakened); } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awakened, started;
        internal void Activate()
        {
            if (!awakened) { awakened = true; Send("Awake"); }
            if (enabled && !destroyed) Send("OnEnable");
        }
        internal int ExecutionOrder { get { var a = GetType().GetCustomAttribute<DefaultExecutionOrder>(); return a == null ? 0 : a.order; } }
        /// <summary>Calls the most derived message of that name; an exception is logged, as Unity does.</summary>
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // The return value is discarded. A Start or other message declared to return an
                // IEnumerator therefore only creates its iterator, and its body never runs. Unity
                // runs such a Start as a coroutine.
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The host's frame loop: Start, Update and LateUpdate of active behaviours, then end-of-frame destruction.</summary>
    public static class Engine
    {
        public static float DeltaTime = 1f / 60f;

        public static void Step()
        {
            // All three clocks advance by the fixed DeltaTime. So realtimeSinceStartup here counts
            // stepped frames, not wall-clock time as in Unity.
            Time.frameCount++; Time.time += DeltaTime; Time.realtimeSinceStartup += DeltaTime;
            foreach (string message in new[] { "Start", "Update", "LateUpdate" })
                foreach (MonoBehaviour b in Running())
                {
                    if (!b.isActiveAndEnabled) continue;
                    if (message == "Start") { if (!b.started) { b.started = true; b.Send("Start"); } }
                    else if (b.started) b.Send(message);
                }
            Object.ProcessPendingDestroy();
            Input.EndFrame();
        }
        static IEnumerable<MonoBehaviour> Running()
        {
            return Object.Live.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>()
                .OrderBy(b => b.ExecutionOrder).ThenBy(b => b.GetInstanceID()).ToArray();
        }
        /// <summary>Runs the end-of-frame destruction without stepping a frame.</summary>
        public static void EndOfFrame() { Object.ProcessPendingDestroy(); }
        /// <summary>Forgets every live object, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (GameObject g in Object.Live.ToArray()) g.destroyed = true;
            Object.Live.Clear(); Object.PendingDestroy.Clear();
            Time.Reset(); Input.EndFrame();
        }
    }
}

// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, ScriptableObject, Resources). Not the engine: plain objects that register
// themselves, copy themselves on Instantiate and are driven a frame at a time by Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> live = new();
        private static int nextId = 1;
        private readonly int instanceId = nextId++;
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            live.Add(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => instanceId;

        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            if (original is Component component) Engine.CopyGameObject(component.gameObject, map);
            else if (original is GameObject go) Engine.CopyGameObject(go, map);
            else Engine.CopyFields(original, map);
            Engine.RemapReferences(map);
            return (T)map[original];
        }

        /// <summary>
        /// The rotation argument is ignored here; Unity applies it to the copy's transform.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is Component c ? c.transform : (copy as GameObject)?.transform;
            if (t != null)
            {
                t.SetParent(parent, true);
                t.position = position;
            }
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null) return;
            Engine.pendingDestroys.Add((obj, Time.time + t));
        }

        /// <summary>This stand-in never unloads a scene, so every object already outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) child.gameObject.DestroyNow();
                foreach (Component c in go.components.ToList()) c.DestroyNow();
                go.transform.parent?.children.Remove(go.transform);
            }
            // Only OnDestroy is called here; Unity calls OnDisable first on an enabled behaviour.
            if (this is MonoBehaviour mb) Engine.Call(mb, "OnDestroy");
            destroyed = true;
            live.Remove(this);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance here, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelf = true;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag flips here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object, and OnEnable never runs; Unity waits to
            // call Awake until the object is active, then calls OnEnable.
            if (component is MonoBehaviour mb) Engine.Call(mb, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            if (!includeInactive && !activeInHierarchy) return result.ToArray();
            result.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return result.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so switching it calls no OnEnable or OnDisable, unlike Unity's
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        private float waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Runs to the next yield; false once the routine has ended or its owner is gone.</summary>
        internal bool Step()
        {
            // The coroutine stops only when its owner is destroyed; Unity also stops it when the
            // owner's object is deactivated.
            if (owner == null) return false;
            if (Time.time < waitUntil) return true;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested) stack.Push(nested);
                else
                {
                    if (top.Current is WaitForSeconds wait) waitUntil = Time.time + wait.seconds;
                    return true;
                }
            }
            return false;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    /// <summary>
    /// Stand-in only: the engine's main loop, stepped by the host and the tests.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new();

        /// <summary>Runs one frame of dt seconds: Start, Update, coroutines, then due destroys.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (MonoBehaviour mb in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (mb.destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.started)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
                Call(mb, "Update");
            }
            foreach (Coroutine c in coroutines.ToList())
                if (!c.Step()) coroutines.Remove(c);
            foreach (var due in pendingDestroys.Where(d => d.at <= Time.time).ToList())
            {
                pendingDestroys.Remove(due);
                due.obj.DestroyNow();
            }
        }

        /// <summary>Runs frames until that many seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = null;
            for (Type t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try
            {
                m?.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"{mb.GetType().Name}.{method}: {e.InnerException}");
            }
        }

        internal static GameObject CopyGameObject(GameObject original, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name; Unity appends (Clone).
            var copy = new GameObject(original.name, original.transform.GetType());
            map[original] = copy;
            map[original.transform] = copy.transform;
            CopyInto(original.transform, copy.transform, map);
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                var component = (Component)Activator.CreateInstance(c.GetType(), true);
                component.gameObject = copy;
                copy.components.Add(component);
                map[c] = component;
                CopyInto(c, component, map);
                if (component is MonoBehaviour mb) Call(mb, "Awake");
            }
            foreach (Transform child in original.transform.children.ToList())
                CopyGameObject(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal static Object CopyFields(Object original, Dictionary<Object, Object> map)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            copy.name = original.name;
            CopyInto(original, copy, map);
            return copy;
        }

        /// <summary>Copies the serialized fields (public or [SerializeField]) the way the engine does.</summary>
        private static void CopyInto(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.Name.Contains("<"))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                case string:
                case Object:
                // Public delegate fields are shared with the copy here; Unity does not serialize
                // delegates, so its copy keeps what its constructor sets.
                case Delegate:
                    return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType || !type.IsClass || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return value;
            // Any class with a parameterless constructor is deep-copied here; Unity copies only
            // classes marked [Serializable] and leaves other fields as the constructor sets them.
            object copy = Activator.CreateInstance(type, true);
            CopyInto(value, copy, map);
            return copy;
        }

        /// <summary>Points references to copied objects at their copies, as the engine does.</summary>
        internal static void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (Object copy in map.Values.ToList())
                Remap(copy, map, new HashSet<object>());
        }

        private static void Remap(object target, Dictionary<Object, Object> map, HashSet<object> seen)
        {
            if (target == null || !seen.Add(target)) return;
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    object v = f.GetValue(target);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(target, mapped);
                    else if (v is IList list && !(v is Array))
                    {
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] is Object lo && map.TryGetValue(lo, out Object lm)) list[i] = lm;
                    }
                }
        }
    }
}

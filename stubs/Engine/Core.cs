// Plain stand-in for the game engine's object model, written for this project: objects, game
// objects, components and their lifecycle (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate,
// OnDisable, OnDestroy), transforms, coroutines, time and the frame loop that the host example drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52, HideAndDontSave = 61
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null and tests false, as
    /// in the engine, so callers can guard with a plain bool check.
    /// </summary>
    public class Object
    {
        private string objectName = "";
        public HideFlags hideFlags;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        private static bool IsDead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsDead(o);
        public static bool operator ==(Object a, Object b)
            => IsDead(a) || IsDead(b) ? IsDead(a) && IsDead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsDead(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroys a game object with its children, or one component, now or after t seconds.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsDead(obj)) return;
            if (t > 0f) { EngineLoop.Schedule(t, () => Destroy(obj)); return; }
            // Destruction happens at once in this stub, while Unity defers Destroy to the end of
            // the current frame.
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                // Destroying a Transform removes its whole game object here; Unity refuses to
                // destroy a Transform and logs an error instead.
                case Transform tr: tr.gameObject.DestroyHierarchy(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }

        /// <summary>Keeps the object's whole hierarchy through scene loads.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            // A child object keeps its whole root here; Unity's DontDestroyOnLoad works only on
            // root objects and warns for a child.
            if (obj is GameObject go) go.transform.root.gameObject.persistent = true;
            else if (obj is Component c) c.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, true, position, rotation);

        /// <summary>
        /// Copies a whole hierarchy. References inside it point at the copies; references to
        /// anything outside it (assets, other objects) are kept. The copy wakes up if it is active.
        /// </summary>
        private static T Instantiate<T>(T original, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsDead(original)) throw new ArgumentException("The object to instantiate is null.");
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            EngineLoop.building++;
            GameObject clone;
            try
            {
                clone = source.CloneStructure(map);
                clone.name = source.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component oc && pair.Key is not Transform) Cloner.CopyFields(oc, (Component)pair.Value, map);
                if (place) { clone.transform.position = position; clone.transform.rotation = rotation; }
            }
            finally { EngineLoop.building--; }
            clone.RefreshActive();
            return (T)map[original];
        }
    }

    /// <summary>Copies the fields the engine would serialize: public ones and the engine's own property values.</summary>
    internal static class Cloner
    {
        private static readonly HashSet<Type> EngineBases = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && !EngineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(to, Copy(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
        }

        /// <summary>
        /// Private fields marked SerializeField, which Unity copies on Instantiate, are not copied
        /// here.
        /// </summary>
        private static bool Serialized(FieldInfo f)
            => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic
               || f.Name.EndsWith("k__BackingField", StringComparison.Ordinal) && f.DeclaringType.Namespace?.StartsWith("UnityEngine") == true);

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object) return map.TryGetValue(v, out var mapped) ? mapped : v;
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) copy.Add(Copy(item, map));
                return copy;
            }
            if (v.GetType().IsSerializable && !(v is Delegate))
            {
                object copy = Activator.CreateInstance(v.GetType(), true);
                CopyFields(v, copy, map);
                return copy;
            }
            // An object of a non-serializable class is shared between the original and the copy
            // here; Unity does not copy such a field.
            return v;
        }
    }

    /// <summary>A data asset that lives outside the scene.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called here, unlike Unity's CreateInstance, which calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>A node of the scene: a name, a transform, components and an active flag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfFlag = true;
        internal bool activeCached = true, persistent;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            EngineLoop.roots.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // On a destroyed object this returns silently; Unity throws MissingReferenceException.
            if (activeSelfFlag == value || destroyed) return;
            activeSelfFlag = value;
            RefreshActive();
        }

        /// <summary>Runs Awake/OnEnable or OnDisable on this object and its children when their activity changed.</summary>
        internal void RefreshActive()
        {
            if (EngineLoop.building > 0) return;
            bool now = activeInHierarchy;
            if (now != activeCached)
            {
                activeCached = now;
                foreach (var c in components.ToArray())
                {
                    if (c is not Behaviour b || b.destroyed) continue;
                    if (now) b.AwakeOnce();
                    b.SetLive(now && b.enabledFlag);
                    if (!now) (b as MonoBehaviour)?.StopAllCoroutines();
                }
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.RefreshActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            EngineLoop.Register(c);
            if (c is Behaviour b && activeCached && activeInHierarchy && EngineLoop.building == 0)
            {
                b.AwakeOnce();
                b.SetLive(b.enabledFlag && activeInHierarchy);
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal GameObject CloneStructure(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { layer = layer, hideFlags = hideFlags, activeSelfFlag = activeSelfFlag, activeCached = false };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetLocal(transform.localPosition, transform.localRotation, transform.localScale);
            foreach (var c in components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                copy.components.Add(cc);
                EngineLoop.Register(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children)
                child.gameObject.CloneStructure(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && !b.destroyed)
            {
                b.SetLive(false);
                if (b.awoken) b.Call("OnDestroy");
                (b as MonoBehaviour)?.StopAllCoroutines();
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (var c in components.Skip(1).ToArray()) RemoveComponent(c);
            transform.SetParent(null, false);
            transform.destroyed = true;
            destroyed = true;
            EngineLoop.roots.Remove(this);
        }
    }

    /// <summary>Something attached to a game object.</summary>
    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    /// <summary>A component that can be switched on and off, and that receives the lifecycle calls.</summary>
    public class Behaviour : Component
    {
        internal bool enabledFlag = true, awoken, started, live;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (destroyed || owner == null || !owner.activeInHierarchy || !awoken) return;
                SetLive(value);
            }
        }

        /// <summary>Calls OnEnable or OnDisable when the behaviour starts or stops running.</summary>
        internal void SetLive(bool value)
        {
            if (live == value) return;
            live = value;
            Call(value ? "OnEnable" : "OnDisable");
        }

        public bool isActiveAndEnabled => !destroyed && enabledFlag && owner != null && owner.activeInHierarchy;

        internal void AwakeOnce()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a lifecycle method by name, private or public, declared on this type or a base.</summary>
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { EngineLoop.Report(this, method, e.InnerException); }
        }
    }

    /// <summary>A script component: lifecycle calls and coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield now, then a step each frame as its yields allow.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object here; Unity refuses to start a
            // coroutine on an inactive game object.
            var co = new Coroutine(routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        internal void StepCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (!coroutines.Contains(co)) continue;
                try { co.Step(); }
                catch (Exception e) { co.done = true; EngineLoop.Report(this, "coroutine", e); }
                if (co.done) coroutines.Remove(co);
            }
        }
    }

    public class YieldInstruction { }

    /// <summary>An operation a coroutine can wait on until it is done.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    /// <summary>A running routine; it waits on whatever it last yielded.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        private object waiting;
        internal bool done;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        internal void Step()
        {
            // Only an AsyncOperation holds the routine; any other yielded value, including a
            // Coroutine, holds it for one frame only, whereas Unity waits for a yielded Coroutine
            // to finish.
            if (done || waiting is AsyncOperation op && !op.isDone) return;
            if (routine.MoveNext()) waiting = routine.Current;
            else done = true;
        }
    }

    /// <summary>Position, rotation and scale in a parent's space, and the children.</summary>
    public sealed class Transform : Component
    {
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal void SetLocal(Vector3 p, Quaternion r, Vector3 s) { localPos = p; localRot = r; localScl = s; }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;

        public Matrix4x4 localToWorldMatrix => parentTransform == null
            ? Matrix4x4.TRS(localPos, localRot, localScl)
            : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        /// <summary>Moves this transform under another; worldPositionStays keeps where it is in the world.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (ReferenceEquals(newParent, parentTransform)) return;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            if (parentTransform == null) EngineLoop.roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            else if (!gameObject.destroyed) EngineLoop.roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScl = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            gameObject.RefreshActive();
        }

        /// <summary>Finds a descendant by a path of child names such as "Mesh/Main Animation".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            var own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (var c in children)
            {
                var found = c.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.GetComponents<T>());
                foreach (var c in t.children) Walk(c);
            }
            Walk(this);
            return list.ToArray();
        }

        public new T GetComponentInParent<T>()
        {
            // Inactive objects are searched too; Unity's GetComponentInParent skips them by
            // default.
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    /// <summary>Game time, advanced by the frame loop.</summary>
    public static class Time
    {
        internal static float frameDelta = 1f / 60f;
        internal static bool inFixedStep;
        public static float time { get; internal set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        /// <summary>
        /// Fixed at Unity's default of 0.02 s; unlike Unity's, this property cannot be set.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
    }

    /// <summary>
    /// The frame loop of this stand-in: the host (the example, or a test) calls Frame or Run to let
    /// game time pass. Each frame runs FixedUpdate steps, Start, Update, coroutines and LateUpdate.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static int building;
        private static readonly List<(float at, Action action)> scheduled = new List<(float, Action)>();
        private static float fixedClock;

        /// <summary>Every live object at the top of the scene.</summary>
        public static IEnumerable<GameObject> Roots => roots.Where(g => !g.destroyed).ToArray();

        internal static void Register(Component c)
        {
            if (c is Behaviour b) behaviours.Add(b);
            if (c is Collider col) colliders.Add(col);
        }

        internal static void Schedule(float delay, Action action) => scheduled.Add((Time.time + delay, action));

        internal static void Report(Object source, string method, Exception e)
            => Console.WriteLine($"[engine] {method} of {source} threw: {e}");

        /// <summary>Advances the game by one frame of dt seconds.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameDelta = dt;
            Time.time += dt;
            Keyboard.current?.BeginFrame();
            behaviours.RemoveAll(b => b.destroyed);
            var live = behaviours.ToArray();

            fixedClock += dt;
            Time.inFixedStep = true;
            // The fixed steps are not capped here; Unity limits them per frame by
            // Time.maximumDeltaTime.
            while (fixedClock >= Time.fixedDeltaTime)
            {
                fixedClock -= Time.fixedDeltaTime;
                // FixedUpdate runs before Start in this stub, even on a behaviour that has not
                // started yet; Unity calls Start first.
                foreach (var b in live) if (b.isActiveAndEnabled) b.Call("FixedUpdate");
            }
            Time.inFixedStep = false;

            foreach (var b in live)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; b.Call("Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled && b.started) b.Call("Update");
            foreach (var b in live) if (b is MonoBehaviour m && !m.destroyed && m.gameObject.activeInHierarchy) m.StepCoroutines();
            foreach (var b in live) if (b.isActiveAndEnabled && b.started) b.Call("LateUpdate");

            foreach (var s in scheduled.Where(s => s.at <= Time.time).ToArray()) { scheduled.Remove(s); s.action(); }
            Keyboard.current?.EndFrame();
        }

        /// <summary>Lets the given number of seconds pass in frames of dt.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += dt) Frame(dt);
        }

        /// <summary>Loads a new scene: every top-level object goes but those kept with DontDestroyOnLoad or DontSave.</summary>
        public static void LoadScene()
        {
            foreach (var go in Roots)
                if (!go.persistent && (go.hideFlags & HideFlags.DontSave) == 0) Object.Destroy(go);
        }

        /// <summary>Destroys every object and starts time again from zero, as a fresh process would.</summary>
        public static void Reset()
        {
            foreach (var go in Roots) Object.Destroy(go);
            behaviours.Clear();
            roots.Clear();
            colliders.Clear();
            scheduled.Clear();
            Time.time = 0f;
            fixedClock = 0f;
        }
    }
}

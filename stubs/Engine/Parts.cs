// Plain stand-in for the game engine's parts that the plug-in and the game touch, written for this
// project: meshes, materials, renderers, lights, particles, rigid bodies, box colliders with ray and
// line queries, the navigation mesh, resources, keyboard input and events. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.AI;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum ForceMode { Impulse = 1 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeRotationX = 16, FreezeRotationZ = 64
    }

    /// <summary>Triangles with per-vertex normals and UVs.</summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;

        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel argument is ignored and the list always replaces uv, while Unity writes the
        /// UV set of the given channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        /// <summary>
        /// The submesh argument is ignored and bounds are not updated, while Unity sets the
        /// triangles of that submesh and by default recalculates the mesh bounds when triangles are
        /// set.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// The body is empty, so tangents are never computed, while Unity derives them from normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }

        /// <summary>Area-weighted face normals summed at each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    /// <summary>A shader is a name and the property names its materials carry.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly string[] properties;

        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        public static int PropertyToID(string property)
        {
            if (!ids.TryGetValue(property, out int id)) ids[property] = id = ids.Count + 1;
            return id;
        }
    }

    /// <summary>A shader with values for its properties.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            values = shader.properties.ToDictionary(p => p, p => (object)null);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string property) => values.ContainsKey(property);
        public void SetTexture(string property, Texture value) => Set(property, value);
        public void SetColor(string property, Color value) => Set(property, value);
        public void SetFloat(string property, float value) => Set(property, value);

        private void Set(string property, object value)
        {
            if (values.ContainsKey(property)) values[property] = value;
        }
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) => colors[id] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        private MaterialPropertyBlock block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    /// <summary>A particle effect; playing it only counts how often it was played.</summary>
    public sealed class ParticleSystem : Component
    {
        public int playCount;
        public bool isPlaying => playCount > 0;
        /// <summary>
        /// Nothing ever stops the effect here, so isPlaying stays true after the first Play, while
        /// Unity's turns false again once a non-looping system has finished.
        /// </summary>
        public void Play() => playCount++;
    }

    /// <summary>A body whose pose is its transform's. Forces change its velocity; nothing integrates it.</summary>
    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public RigidbodyConstraints constraints;
        public Vector3 velocity, angularVelocity;

        public Quaternion rotation => transform.rotation;
        public void MoveRotation(Quaternion r) => transform.rotation = r;

        /// <summary>
        /// mode is ignored and every force counts as an impulse; isKinematic and constraints are
        /// also ignored, while Unity applies no force to a kinematic body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force / mass;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>A solid shape that rays and lines can hit.</summary>
    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public abstract Bounds bounds { get; }
    }

    /// <summary>An axis-aligned box around its transform (rotation is not applied).</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public static class LayerMask
    {
        private static readonly string[] names =
            { "Default", "", "", "", "", "", "", "", "", "", "StaticGrabObject" };

        public static int NameToLayer(string name) => Array.IndexOf(names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    /// <summary>Ray and line queries against the box colliders of active objects.</summary>
    public static class Physics
    {
        /// <summary>
        /// The default mask of -1 covers every layer, while Unity's default,
        /// Physics.DefaultRaycastLayers, leaves out the Ignore Raycast layer (layer 2).
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = -1,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, query);

        /// <summary>The nearest box the ray enters within maxDistance; boxes the ray starts inside are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            var dir = direction.normalized;
            EngineLoop.colliders.RemoveAll(c => !c);
            foreach (var c in EngineLoop.colliders)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (!Enter(c.bounds, origin, dir, out float t, out Vector3 normal) || t > best) continue;
                best = t;
                found = true;
                hit = new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c };
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, query);

        private static bool Enter(Bounds b, Vector3 o, Vector3 d, out float tEnter, out Vector3 normal)
        {
            tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 min = b.min, max = b.max;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                tExit = Mathf.Min(tExit, t2);
            }
            return tEnter <= tExit && tEnter >= 0f;
        }
    }

    /// <summary>Named assets. The game registers its own with Add; Load finds them by path.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static void Add(string path, Object asset) => assets[path] = asset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path) => assets.TryGetValue(path, out var a) && a ? a : null;

        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// This prints exactly as Log does, while Unity records the message as an error in its log.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt32 = 1 }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>A list of listeners to call. Listeners added at run time are not copied by Instantiate.</summary>
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>The keyboard. The host presses a key with Press; it reads as pressed for the next frame.</summary>
    public sealed class Keyboard
    {
        /// <summary>
        /// A keyboard is always present here, while Unity's Keyboard.current is null when no
        /// keyboard device is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> pending = new HashSet<Key>();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        /// <summary>Holds the key down for one frame, the next one the loop runs.</summary>
        public void Press(Key key) => pending.Add(key);

        internal void BeginFrame()
        {
            foreach (var k in pending) this[k].wasPressedThisFrame = true;
            pending.Clear();
        }

        internal void EndFrame()
        {
            foreach (var k in keys.Values) k.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>
    /// Unity's enum also has PathPartial, and its values are PathComplete = 0, PathPartial = 1,
    /// PathInvalid = 2, so PathInvalid has a different number here.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>An agent's settings; the game's own agent component does the moving.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
    }

    /// <summary>The walkable surface: the top faces of the boxes the level registers with AddWalkable.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<Collider> walkable = new List<Collider>();

        public static void AddWalkable(Collider box) => walkable.Add(box);
        public static void ClearWalkable() => walkable.Clear();

        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(source, out hit, maxDistance, filter.areaMask);

        /// <summary>The nearest point of the walkable surface within maxDistance of source.</summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            walkable.RemoveAll(c => !c);
            foreach (var c in walkable)
            {
                var b = c.bounds;
                var p = new Vector3(Mathf.Clamp(source.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(source.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, source);
                if (d > best) continue;
                best = d;
                hit = new NavMeshHit { position = p, distance = d, hit = true };
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 from, Vector3 to, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(from, to, filter.areaMask, path);

        /// <summary>A straight path between two points that both lie on the walkable surface.</summary>
        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(from, out var a, 0.5f, areaMask) & SamplePosition(to, out var b, 0.5f, areaMask);
            path.corners = ok ? new[] { a.position, b.position } : new Vector3[0];
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return ok;
        }
    }
}

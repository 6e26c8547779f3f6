// Stand-in for the Unity engine (namespace UnityEngine), which comes with the game: objects,
// components, transforms, colliders and bodies, physics queries and a frame loop that the host
// steps by time. Lifecycle methods are found by name and called by reflection, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Imitates the Unity engine for tests: a host-driven frame loop calls lifecycle methods by name,
/// tracks live objects, copies and destroys them, and answers overlap queries against box and
/// sphere colliders. Bodies fall under gravity onto a floor at y = 0 and hit nothing else.
/// </summary>
[Flags]
public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
public enum PrimitiveType { Sphere, Cube }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    internal Vector3 Abs() => new(MathF.Abs(x), MathF.Abs(y), MathF.Abs(z));
    internal Vector3 Clamp(Vector3 half) =>
        new(Math.Clamp(x, -half.x, half.x), Math.Clamp(y, -half.y, half.y), Math.Clamp(z, -half.z, half.z));
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    // Degrees, turned about z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) =>
        About(Vector3.up, y) * About(Vector3.right, x) * About(Vector3.forward, z);

    private static Quaternion About(Vector3 axis, float degrees)
    {
        var half = degrees * MathF.PI / 360f;
        var s = MathF.Sin(half);
        return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public static bool operator ==(Quaternion a, Quaternion b) =>
        MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public override bool Equals(object o) => o is Quaternion q && q == this;
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
}

public struct Bounds
{
    public Vector3 center, extents;

    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

    public Vector3 max => center + extents;
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
}

public static class Time
{
    public static float time { get; internal set; }
    /// <summary>
    /// The frame loop always sets deltaTime to the fixed step of 0.02, unlike Unity, where it
    /// follows the real frame time. fixedDeltaTime here cannot be set.
    /// </summary>
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime => 0.02f;
}

public class WaitForSeconds
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}

public class Object
{
    private static int _lastId;
    private int _id = ++_lastId;
    internal bool destroyed;

    private string _name = "";

    /// <summary>
    /// Setting name on a component only fills its own field, which the getter then ignores, unlike
    /// Unity, where it renames the GameObject.
    /// </summary>
    public string name { get => (this as Component)?.gameObject.name ?? _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => _id;
    public override string ToString() => name;

    // A destroyed object compares equal to null.
    private static bool Gone(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => _id;

    // Clones the whole GameObject behind the original, with its components and children; references
    // inside the copy are pointed at the copy, then the copy wakes up.
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var source = original as GameObject ?? ((Component)(object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        var copy = Engine.Clone(source, map);
        copy.transform.SetPositionAndRotation(position, rotation);
        foreach (var component in map.Values.OfType<Component>())
            Engine.Remap(component, map);
        Engine.Wake(copy);
        return (T)map[original];
    }

    internal Object Copy(Dictionary<Object, Object> map)
    {
        var copy = (Object)MemberwiseClone();
        copy._id = ++_lastId;
        map[this] = copy;
        return copy;
    }

    // Takes effect at the end of the frame.
    public static void Destroy(Object obj) => Engine.Doom(obj);

    public static void DontDestroyOnLoad(Object target) =>
        ((target as GameObject) ?? ((Component)target).gameObject).transform.root.gameObject.persistent = true;

    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool asset;
    internal bool persistent;
    private bool _active = true;

    public GameObject(string name = "GameObject") : this(name, false) { }

    internal GameObject(string name, bool asset)
    {
        this.name = name;
        this.asset = asset;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        Engine.objects.Add(this);
    }

    // A prefab: it stays out of the frame loop, and only its copies live.
    internal static GameObject Prefab(string name) => new(name, true);

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    internal bool IsLive => !destroyed && !transform.root.gameObject.asset;

    /// <summary>
    /// Only the flag changes, so no OnEnable or OnDisable runs, unlike Unity, which calls them on
    /// the object's behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else go.AddComponent<BoxCollider>();
        go.AddComponent<Renderer>();
        return go;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        if (IsLive && activeInHierarchy) Engine.Awaken(component);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Tree(includeInactive).SelectMany(go => go.components.OfType<T>()).ToArray();

    /// <summary>
    /// Parents are searched even when inactive, unlike Unity's default, which skips components on
    /// inactive objects.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
            if (t.gameObject.TryGetComponent<T>(out var found)) return found;
        return default;
    }

    internal IEnumerable<GameObject> Tree(bool includeInactive = true)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.children.ToList())
            foreach (var go in child.gameObject.Tree(includeInactive))
                yield return go;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Transform : Component
{
    private Transform _parent;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => _parent; set => SetParent(value); }
    public Transform root => _parent is null ? this : _parent.root;
    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    /// <summary>
    /// Only world position and rotation are kept, unlike Unity, which also keeps world scale.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        var (worldPosition, worldRotation) = (position, rotation);
        _parent?.children.Remove(this);
        _parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
    }

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        position = newPosition;
        rotation = newRotation;
    }

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(rotation) * (point - position);
        var scale = lossyScale;
        return new(local.x / scale.x, local.y / scale.y, local.z / scale.z);
    }

    public bool IsChildOf(Transform ancestor) => ReferenceEquals(this, ancestor) || (_parent?.IsChildOf(ancestor) ?? false);
}

public class Behaviour : Component
{
    private bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        // OnEnable or OnDisable runs even while the object is inactive, unlike Unity, which calls
        // them only when it is active in the hierarchy.
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (gameObject.IsLive) Engine.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool started;
    /// <summary>
    /// A yield of anything but WaitForSeconds is due at once. A routine started in Update is
    /// therefore resumed again in the same frame's coroutine pass, unlike Unity, where yield null
    /// waits a frame. A yielded nested routine is not run, and StartCoroutine returns nothing
    /// rather than a Coroutine.
    /// </summary>
    internal List<(IEnumerator routine, float resume)> routines = new();

    // Runs the routine to its first yield now, then on from the frame loop.
    public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
}

public class Camera : Behaviour
{
    /// <summary>
    /// Gives the first camera on any active object, whether enabled or tagged or not, unlike Unity,
    /// which looks for an enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => Engine.Live<Camera>().FirstOrDefault();
}

public class Renderer : Component
{
    public bool enabled = true;
}

public class ParticleSystem : Component
{
    private ParticleSystemStopAction _stopAction = ParticleSystemStopAction.Disable;

    public MainModule main => new(this);

    public struct MainModule
    {
        private readonly ParticleSystem _system;

        internal MainModule(ParticleSystem system) { _system = system; }

        public ParticleSystemStopAction stopAction { get => _system._stopAction; set => _system._stopAction = value; }
    }
}

public class ScriptableObject : Object { }

public class Rigidbody : Component
{
    public Vector3 linearVelocity;
    public bool useGravity = true;
    public bool isKinematic;
    public RigidbodyConstraints constraints;

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
}

public abstract class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    public Vector3 center;

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public abstract Bounds bounds { get; }
    // Distance from a world point to the shape; zero inside.
    internal abstract float Distance(Vector3 point);
}

public class BoxCollider : Collider
{
    public Vector3 size = Vector3.one;

    public override Bounds bounds
    {
        get
        {
            var half = Vector3.Scale(transform.lossyScale, size).Abs() * 0.5f;
            var r = transform.rotation;
            var extents = (r * new Vector3(half.x, 0f, 0f)).Abs() + (r * new Vector3(0f, half.y, 0f)).Abs()
                + (r * new Vector3(0f, 0f, half.z)).Abs();
            return new Bounds(transform.TransformPoint(center), extents * 2f);
        }
    }

    internal override float Distance(Vector3 point)
    {
        var b = bounds;
        var offset = point - b.center;
        return (offset - offset.Clamp(b.extents)).magnitude;
    }
}

public class SphereCollider : Collider
{
    public float radius = 0.5f;

    private float WorldRadius
    {
        get
        {
            var scale = transform.lossyScale.Abs();
            return radius * Math.Max(scale.x, Math.Max(scale.y, scale.z));
        }
    }

    public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

    internal override float Distance(Vector3 point) =>
        Math.Max(0f, Vector3.Distance(point, transform.TransformPoint(center)) - WorldRadius);
}

public struct LayerMask
{
    /// <summary>
    /// Only these four names exist, at layers 0 to 3 by their place in the list, where Unity reads
    /// names from the project's layer settings. An unknown name gives -1, as in Unity.
    /// </summary>
    private static readonly string[] Names = { "Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart" };

    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
}

public static class Physics
{
    public const int AllLayers = -1;
    private const float Gravity = -9.81f;

    // Colliders that meet the box turned by the orientation.
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, queryTriggerInteraction)
            .Where(c => c is SphereCollider ? MeetsSphere(c, center, halfExtents, orientation) : MeetsBox(c.bounds, center, halfExtents, orientation))
            .ToArray();

    // Colliders within the radius of the segment between the two points.
    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var count = 0;
        foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            if (count < results.Length && SegmentDistance(collider, point0, point1) <= radius)
                results[count++] = collider;
        return count;
    }

    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
        Engine.Live<Collider>().Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
            && (!c.isTrigger || query != QueryTriggerInteraction.Ignore));

    private static bool MeetsSphere(Collider sphere, Vector3 center, Vector3 half, Quaternion orientation)
    {
        var local = Quaternion.Inverse(orientation) * (sphere.transform.TransformPoint(sphere.center) - center);
        return sphere.Distance(center + orientation * local.Clamp(half)) <= 0f;
    }

    // Separating axes of the turned box against the axis-aligned bounds.
    private static bool MeetsBox(Bounds bounds, Vector3 center, Vector3 half, Quaternion orientation)
    {
        Vector3[] own = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
        Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
        var axes = own.Concat(world).Concat(own.SelectMany(a => world.Select(b => Vector3.Cross(a, b))));
        var offset = bounds.center - center;
        foreach (var axis in axes.Where(a => a.sqrMagnitude > 1e-6f))
        {
            var reach = MathF.Abs(Vector3.Dot(own[0], axis)) * half.x + MathF.Abs(Vector3.Dot(own[1], axis)) * half.y
                + MathF.Abs(Vector3.Dot(own[2], axis)) * half.z + Vector3.Dot(axis.Abs(), bounds.extents);
            if (MathF.Abs(Vector3.Dot(offset, axis)) > reach) return false;
        }
        return true;
    }

    // The distance along a segment is convex, so a ternary search finds its least value.
    private static float SegmentDistance(Collider collider, Vector3 a, Vector3 b)
    {
        float lo = 0f, hi = 1f;
        for (var i = 0; i < 40; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (collider.Distance(a + (b - a) * m1) <= collider.Distance(a + (b - a) * m2)) hi = m2;
            else lo = m1;
        }
        return collider.Distance(a + (b - a) * lo);
    }

    // Plain body motion: gravity down to the floor at y = 0; kinematic and frozen bodies stay.
    internal static void Simulate(float dt)
    {
        foreach (var rb in Engine.Live<Rigidbody>())
        {
            if (rb.isKinematic || rb.constraints == RigidbodyConstraints.FreezeAll) continue;
            if (rb.useGravity) rb.linearVelocity.y += Gravity * dt;
            var next = rb.position + rb.linearVelocity * dt;
            if (next.y < 0f)
            {
                next.y = 0f;
                rb.linearVelocity = Vector3.zero;
            }
            rb.position = next;
        }
    }
}

public static class Resources
{
    private static readonly Dictionary<string, Object> Assets = new();

    public static void Register(string path, Object asset) => Assets[path] = asset;
    public static Object Load(string path) => Assets.GetValueOrDefault(path);
    public static T Load<T>(string path) where T : Object => Load(path) as T;
}

// The host's side of the engine: it steps frames by time and changes levels.
public static class Engine
{
    internal static readonly List<GameObject> objects = new();
    private static readonly List<Object> Doomed = new();
    private static long _frames;
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    // One frame: Start, FixedUpdate and body motion, Update, coroutines, LateUpdate, then destroys.
    public static void Step()
    {
        Time.deltaTime = Time.fixedDeltaTime;
        Time.time = (float)(++_frames * (double)Time.fixedDeltaTime);
        foreach (var b in Behaviours().Where(b => !b.started))
        {
            b.started = true;
            Call(b, "Start");
        }
        foreach (var b in Behaviours()) Call(b, "FixedUpdate");
        Physics.Simulate(Time.fixedDeltaTime);
        foreach (var b in Behaviours()) Call(b, "Update");
        foreach (var b in Behaviours())
            foreach (var (routine, resume) in b.routines.ToList().Where(r => r.resume <= Time.time + 1e-4f))
            {
                b.routines.Remove((routine, resume));
                Resume(b, routine);
            }
        foreach (var b in Behaviours()) Call(b, "LateUpdate");
        Flush();
    }

    public static void Run(float seconds)
    {
        for (var i = (int)MathF.Round(seconds / Time.fixedDeltaTime); i > 0; i--) Step();
    }

    // A level change destroys every object but the persistent ones.
    public static void LoadLevel()
    {
        foreach (var go in objects.Where(go => go.transform.parent is null && go.IsLive && !go.persistent
                     && (go.hideFlags & HideFlags.DontSave) == 0).ToList())
            Doom(go);
        Flush();
    }

    internal static IEnumerable<T> Live<T>() =>
        objects.Where(go => go.IsLive && go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToList();

    private static List<MonoBehaviour> Behaviours() => Live<MonoBehaviour>().Where(b => b.enabled && !b.destroyed).ToList();

    internal static void Call(Component target, string method)
    {
        var type = target.GetType();
        if (!Methods.TryGetValue((type, method), out var info))
        {
            for (var t = type; info == null && t != null; t = t.BaseType)
                info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            Methods[(type, method)] = info;
        }
        try
        {
            info?.Invoke(target, null);
        }
        catch (TargetInvocationException ex)
        {
            Console.WriteLine($"[Engine] {type.Name}.{method}: {ex.InnerException}");
        }
    }

    internal static void Resume(MonoBehaviour owner, IEnumerator routine)
    {
        if (!routine.MoveNext()) return;
        var wait = routine.Current as WaitForSeconds;
        owner.routines.Add((routine, Time.time + (wait?.seconds ?? 0f)));
    }

    internal static void Awaken(Component component)
    {
        Call(component, "Awake");
        if (component is not Behaviour { enabled: false }) Call(component, "OnEnable");
    }

    internal static void Wake(GameObject root)
    {
        if (!root.IsLive) return;
        foreach (var component in root.Tree(false).SelectMany(go => go.components).ToList())
            Awaken(component);
    }

    internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name + "(Clone)") { layer = source.layer, tag = source.tag };
        copy.SetActive(source.activeSelf);
        map[source] = copy;
        map[source.transform] = copy.transform;
        copy.transform.localRotation = source.transform.localRotation;
        copy.transform.localScale = source.transform.localScale;
        foreach (var component in source.components.Where(c => c is not Transform))
        {
            var twin = (Component)component.Copy(map);
            twin.gameObject = copy;
            if (twin is MonoBehaviour behaviour)
            {
                behaviour.started = false;
                behaviour.routines = new();
            }
            copy.components.Add(twin);
        }
        foreach (var child in source.transform.children)
        {
            var childCopy = Clone(child.gameObject, map);
            childCopy.name = child.gameObject.name;
            childCopy.transform.SetParent(copy.transform, false);
            childCopy.transform.localPosition = child.localPosition;
        }
        return copy;
    }

    // Fields of the copy that point into the original point into the copy; lists are copied.
    internal static void Remap(Component component, Dictionary<Object, Object> map)
    {
        for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(component);
                if (value is Object obj && map.TryGetValue(obj, out var twin)) field.SetValue(component, twin);
                else if (value is IList list && !value.GetType().IsArray)
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(item is Object o && map.TryGetValue(o, out var t) ? t : item);
                    field.SetValue(component, copy);
                }
            }
    }

    internal static void Doom(Object obj)
    {
        if (obj is not null && !Doomed.Contains(obj)) Doomed.Add(obj);
    }

    private static void Flush()
    {
        foreach (var obj in Doomed.ToList())
        {
            var components = obj is GameObject go ? go.Tree().SelectMany(g => g.components).ToList() : new List<Component> { (Component)obj };
            foreach (var component in components.Where(c => !c.destroyed))
            {
                if (component.gameObject.IsLive)
                {
                    if (component is Behaviour { enabled: true }) Call(component, "OnDisable");
                    Call(component, "OnDestroy");
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            if (obj is GameObject dead)
            {
                foreach (var g in dead.Tree().ToList())
                {
                    g.destroyed = true;
                    objects.Remove(g);
                }
                dead.transform.parent = null;
            }
        }
        Doomed.Clear();
    }
}

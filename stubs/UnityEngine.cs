// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, and the two namespaces the code only imports). It is not
// the engine and rebuilds none of it: no renderer, no physics solver, no baked navmesh, no sound. It keeps a scene of
// GameObjects, runs Awake and Update (Engine is the host's frame step), moves NavMeshAgents in straight lines, and
// answers raycasts and navmesh samples from the BoxColliders in the scene. Visual members keep their last values in
// fields, so a test can read them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's part: the loaded scene, and one frame of the player loop.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new();

        /// <summary>Sets Time.deltaTime, calls Update on every active, enabled MonoBehaviour, then moves the agents.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in Scene.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>().ToArray()))
            {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.Call("Update");
            }
            foreach (var agent in Scene.ToArray().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<AI.NavMeshAgent>()))
                agent.Move(deltaTime);
        }

        /// <summary>Unloads the scene, as loading a new level does.</summary>
        public static void Clear() => Scene.Clear();
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Only a null reference is false here. Unity's bool conversion is also false for an object
        /// that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;

        /// <summary>The components of type T on active objects in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Scene.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        /// <summary>
        /// Copies the hierarchy with its components' serialized fields; references into the copied hierarchy point at
        /// the copies. The copy is active (a prefab is kept inactive here, standing for an asset outside the scene), so
        /// Awake runs on its components.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = original.CopyHierarchy(null, map);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component source && !(source is Transform))
                    ((Component)pair.Value).CopySerializedFields(source, map);
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.SetActive(true);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Activation runs only Awake. Unity would also call OnEnable, and Start before the
            // first Update, and this stub never calls either of them.
            if (activeInHierarchy)
                Wake();
        }

        private void Wake()
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
                behaviour.Wake();
            foreach (var child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                    child.gameObject.Wake();
            }
        }

        /// <summary>
        /// Fills the serialized fields as loading an empty prefab would (arrays and lists empty, [Serializable] classes
        /// new); Awake runs at once on an active object, else when it is activated.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            foreach (var field in Component.SerializedFields(typeof(T)).Where(f => f.GetValue(component) == null))
            {
                var type = field.FieldType;
                if (type.IsArray)
                    field.SetValue(component, Array.CreateInstance(type.GetElementType(), 0));
                else if (typeof(IList).IsAssignableFrom(type) || (type.IsSerializable && !type.IsAbstract && type != typeof(string)))
                    field.SetValue(component, Activator.CreateInstance(type));
            }
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
                behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Depth first, this object included, active objects only.</summary>
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy)
                return default;
            var own = GetComponent<T>();
            return own != null ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        internal GameObject CopyHierarchy(Transform parent, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name, whereas Unity's Instantiate adds "(Clone)" to
            // it.
            var copy = new GameObject(name) { tag = tag, layer = layer, activeSelf = parent != null && activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (var component in components.Where(c => !(c is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in transform.children.ToArray())
                child.gameObject.CopyHierarchy(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public bool CompareTag(string tag) => gameObject.tag == tag;

        /// <summary>Public fields and [SerializeField] private ones, of the type and its bases below Component.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (!Fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(Component) && t != null; t = t.BaseType)
                {
                    // A field marked [NonSerialized] is still taken here, though Unity neither
                    // saves nor copies it.
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly));
                }
                Fields[type] = fields = list.ToArray();
            }
            return fields;
        }

        internal void CopySerializedFields(Component source, Dictionary<Object, Object> map)
        {
            foreach (var field in SerializedFields(GetType()))
                field.SetValue(this, CopyValue(field.GetValue(source), map));
        }

        /// <summary>
        /// A reference into the copied hierarchy becomes the copy's, another Object stays; arrays, lists and
        /// [Serializable] plain classes are copied by value, so the copy owns them.
        /// </summary>
        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++)
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                        listCopy.Add(CopyValue(item, map));
                    return listCopy;
                case not null when value.GetType() is { IsClass: true, IsSerializable: true } type && type != typeof(string):
                    var plainCopy = Activator.CreateInstance(type, true);
                    foreach (var field in SerializedFields(type))
                        field.SetValue(plainCopy, CopyValue(field.GetValue(value), map));
                    return plainCopy;
                default:
                    return value;
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private bool awoken;

        internal void Wake()
        {
            if (awoken)
                return;
            awoken = true;
            Call("Awake");
        }

        internal void Call(string method)
        {
            var type = GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            info?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        internal Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        /// <summary>Setting it keeps the world position and rotation, as in the engine.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                var p = position;
                var r = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            // Scale is not modelled: the world position is the parent's position plus its rotated
            // local offset, where Unity would also apply each parent's scale.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }

    public struct Quaternion
    {
        private const float Deg2Rad = (float)(Math.PI / 180);
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>Degrees, applied z, then x, then y, as in the engine.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                static float Degrees(double radians) => (float)((radians / Deg2Rad % 360 + 360) % 360);
                var pitch = Math.Asin(Math.Max(-1, Math.Min(1, -2 * (y * z - w * x))));
                var yaw = Math.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                var roll = Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
            set => this = Euler(value.x, value.y, value.z);
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, Vector3.forward);

        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * Deg2Rad / 2;
            var s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            var r = Vector3.Cross(upwards, f).normalized;
            if (f.magnitude == 0 || r.magnitude == 0)
                return identity;
            var u = Vector3.Cross(f, r);
            // The rotation matrix has the columns r, u, f.
            float trace = r.x + u.y + f.z, s;
            if (trace > 0)
            {
                s = (float)Math.Sqrt(trace + 1) * 2;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4);
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = (float)Math.Sqrt(1 + r.x - u.y - f.z) * 2;
                return new Quaternion(s / 4, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                s = (float)Math.Sqrt(1 + u.y - r.x - f.z) * 2;
                return new Quaternion((u.x + r.y) / s, s / 4, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            s = (float)Math.Sqrt(1 + f.z - r.x - u.y) * 2;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, s / 4, (r.y - u.x) / s);
        }

        /// <summary>Normalized linear interpolation along the shorter arc; t is clamped to 0..1.</summary>
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            var sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0 ? -1 : 1;
            var q = new Quaternion(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t,
                a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
            var length = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        internal static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(axis, v) * 2;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new(0, 0, 0, 1);
        public static Color red => new(1, 0, 0, 1);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive itself is never returned, while Unity's float
        /// Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? Source.Next(minInclusive, maxExclusive) : minInclusive;

        public static int RandomRangeInt(int minInclusive, int maxExclusive) => Range(minInclusive, maxExclusive);

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (v.magnitude > 1);
                return v;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();

        public static int PropertyToID(string name)
        {
            // IDs count up from 1 in the order names are first asked for. Unity hands out its own
            // numbers, which differ from these.
            if (!Ids.TryGetValue(name, out var id))
                Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, float> floats = new();

        internal Material Instance() => new() { name = name + " (Instance)", floats = new(floats) };

        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var value) ? value : 0f;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] private Material[] assigned = new Material[0];
        private bool instanced;

        /// <summary>The first read hands the renderer its own instances of the materials assigned to it.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                    (assigned, instanced) = (assigned.Select(m => m?.Instance()).ToArray(), true);
                return assigned;
            }
            set => (assigned, instanced) = (value, false);
        }

        /// <summary>The first material assigned, as the host reads it.</summary>
        public Material material
        {
            // This returns the assigned material itself without making an instance. Unity's
            // material getter instantiates it for this renderer, as materials does.
            get => assigned[0];
            set => materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>Evaluates linearly between its keys, and holds the end values outside them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve() : this(new Keyframe[0])
        {
        }

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public float Evaluate(float time)
        {
            if (keys.Length == 0)
                return 0;
            if (time <= keys[0].time)
                return keys[0].value;
            for (var i = 1; i < keys.Length; i++)
            {
                // Unity interpolates between keys along each key's tangents, so only straight
                // tangents match this linear blend. With keys (0,0) and (1,2), time 0.5 gives 0 +
                // (2 - 0) * 0.5 / 1 = 1 here.
                if (time <= keys[i].time)
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
            }
            return keys[keys.Length - 1].value;
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>Every trigger set so far; the host reads them.</summary>
        public readonly HashSet<string> triggers = new();
        private readonly Dictionary<string, bool> bools = new();
        public float speed = 1f;
        public string playing;

        /// <summary>
        /// A trigger stays in the set once set, whereas in Unity a transition that uses a trigger
        /// resets it.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(name);

        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) => bools.TryGetValue(name, out var value) && value;

        /// <summary>
        /// The layer and normalized time are ignored; only the state name is kept.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => playing = stateName;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        /// <summary>
        /// No child systems are played, while Unity's Play also plays child particle systems by
        /// default.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;

        /// <summary>An ambient source plays from the start.</summary>
        public bool isPlaying { get; private set; } = true;

        public void Stop() => isPlaying = false;
    }

    public class Camera : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        public bool useGravity = true;
    }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = new(1, 1, 1);

        /// <summary>
        /// The box stays aligned to the world axes and ignores rotation and scale. Unity's
        /// BoxCollider turns and scales with its transform.
        /// </summary>
        internal Vector3 Min => transform.position + center - size / 2;
        internal Vector3 Max => transform.position + center + size / 2;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Transform transform;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers come from this list, so Player is layer 1 here. In Unity, layers are set
        /// per project, and layer 1 is the built-in TransparentFX.
        /// </summary>
        private static readonly string[] Names = { "Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject" };
        private int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new() { value = value };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(n => Array.IndexOf(Names, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        internal static IEnumerable<BoxCollider> Boxes(int layerMask) => Engine.Scene
            .Where(o => o.activeInHierarchy && (layerMask & 1 << o.layer) != 0)
            .SelectMany(o => o.components.OfType<BoxCollider>());

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>
        /// The nearest box face the ray enters within maxDistance; a box the ray starts inside is not hit, a face it
        /// starts on is.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var best = float.PositiveInfinity;
            var d = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z };
            foreach (var box in Boxes(layerMask))
            {
                Vector3 boxMin = box.Min, boxMax = box.Max;
                float[] min = { boxMin.x, boxMin.y, boxMin.z }, max = { boxMax.x, boxMax.y, boxMax.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (var axis = 0; axis < 3; axis++)
                {
                    if (Math.Abs(dir[axis]) < 1e-6f)
                    {
                        if (!(o[axis] >= min[axis] && o[axis] <= max[axis]))
                            enter = float.PositiveInfinity;
                        continue;
                    }
                    var t1 = (min[axis] - o[axis]) / dir[axis];
                    var t2 = (max[axis] - o[axis]) / dir[axis];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter >= -1e-4f && enter <= exit && enter <= maxDistance && enter < best)
                {
                    best = enter;
                    hitInfo = new RaycastHit { point = origin + d * Math.Max(enter, 0), transform = box.transform };
                }
            }
            return best < float.PositiveInfinity;
        }
    }

    /// <summary>A bundle here is a text file listing its asset names, one a line; each asset is blank.</summary>
    public class AssetBundle : Object
    {
        private string[] assetNames;

        public static AssetBundle LoadFromFile(string path) => File.Exists(path)
            ? new AssetBundle { assetNames = File.ReadAllLines(path).Select(l => l.Trim()).ToArray() }
            : null;

        /// <summary>A blank asset of that name, or null for a name the bundle does not list.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assetNames.Contains(name))
                return null;
            // A GameObject made here joins Engine's scene like any other and is kept out of scene
            // searches only by being inactive. A prefab loaded by Unity is an asset outside every
            // scene.
            var asset = (T)Activator.CreateInstance(typeof(T));
            asset.name = name;
            (asset as GameObject)?.SetActive(false);
            return asset;
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>The walkable surface is the top of every Default-layer BoxCollider.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity) };
            var best = maxDistance;
            var found = false;
            // areaMask is ignored: every Default-layer box counts as walkable, whatever areas the
            // mask names.
            foreach (var box in Physics.Boxes(LayerMask.GetMask("Default")))
            {
                Vector3 min = box.Min, max = box.Max;
                var point = new Vector3(Math.Max(min.x, Math.Min(max.x, sourcePosition.x)), max.y,
                    Math.Max(min.z, Math.Min(max.z, sourcePosition.z)));
                var distance = Vector3.Distance(sourcePosition, point);
                if (distance <= best)
                {
                    best = distance;
                    hit.position = point;
                    found = true;
                }
            }
            return found;
        }
    }

    /// <summary>Moved by the frame step in a straight line toward its destination at its speed, unless it is stopped.</summary>
    public class NavMeshAgent : Behaviour
    {
        private Vector3 destination;
        private bool hasPath;
        public float speed = 3.5f;
        public bool isStopped;

        public Vector3 velocity { get; private set; }
        public float remainingDistance { get; private set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            // The distance is the straight line to the target and is known at once. Unity's agent
            // computes its path over time and measures the distance along that path.
            remainingDistance = Vector3.Distance(transform.position, target);
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            velocity = Vector3.zero;
            ResetPath();
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            remainingDistance = 0;
        }

        internal void Move(float deltaTime)
        {
            var from = transform.position;
            if (hasPath && enabled && !isStopped && deltaTime > 0)
            {
                var offset = destination - from;
                var step = speed * deltaTime;
                // The agent moves at full speed from the first frame and never turns. Unity's
                // agent accelerates by its acceleration and, by default, rotates its transform
                // toward its heading.
                transform.position = offset.magnitude <= step ? destination : from + offset.normalized * step;
                remainingDistance = Vector3.Distance(transform.position, destination);
            }
            velocity = deltaTime > 0 ? (transform.position - from) / deltaTime : Vector3.zero;
        }
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization
    {
    }
}

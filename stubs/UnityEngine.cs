// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.Events, UnityEngine.Rendering): only the
// members that the plug-in, the other stand-ins and the example host call. Objects live in one list and the host steps
// the frames; physics knows axis-aligned boxes only; nothing is drawn, and a sound or particle system that plays prints
// a line. GameObject.CurrentPeer tells whose code runs (0 the host, 1 a client), for the Photon stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject goes into one static list. Awake runs when a behaviour's object is created,
    /// activated or given a component while it is active in its hierarchy. Each PlayerLoop.Step
    /// sends Start once, then Update and FixedUpdate, to the awoken and enabled behaviours of
    /// active objects. Instantiate copies a hierarchy and points references inside it at the
    /// copies. Raycasts and NavMesh sampling read the BoxColliders of that same list.
    /// </summary>
    public enum HideFlags { None, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = Copy(original, parent, map);
            // References into the copied hierarchy point at the copy; each UnityEvent is a new one.
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v != null && map.TryGetValue(v, out var w)) f.SetValue(c, w);
                        else if (v is UnityEvent) f.SetValue(c, new UnityEvent());
                    }
            GameObject.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        private static GameObject Copy(GameObject g, Transform parent, Dictionary<object, object> map)
        {
            // The copy keeps the original's name, while Unity appends "(Clone)" to the name of the
            // root copy.
            var c = new GameObject(g.name) { tag = g.tag, layer = g.layer, activeSelf = g.activeSelf };
            map[g] = c;
            map[g.transform] = c.transform;
            c.transform.SetParent(parent, false);
            c.transform.localPosition = g.transform.localPosition;
            c.transform.localRotation = g.transform.localRotation;
            c.transform.localScale = g.transform.localScale;
            foreach (var k in g.components.Skip(1))
            {
                // Every field is copied, private and non-serialized ones included, and lists or
                // arrays stay shared with the original. Unity copies only serialized fields, gives
                // serialized collections their own copies, and leaves other fields at their
                // initial values.
                var k2 = (Component)k.MemberwiseClone();
                k2.gameObject = c;
                if (k2 is MonoBehaviour m) m.awoken = m.started = false;
                c.components.Add(k2);
                map[k] = k2;
            }
            for (var i = 0; i < g.transform.childCount; i++) Copy(g.transform.GetChild(i).gameObject, c.transform, map);
            return c;
        }

        public static void DestroyImmediate(Object o)
        {
            o.destroyed = true;
            if (o is Component c) c.gameObject.components.Remove(c);
            if (o is not GameObject g) return;
            g.transform.SetParent(null, false);
            foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.destroyed = true;
            GameObject.all.RemoveAll(x => x.destroyed);
        }

        // There is one scene here, never unloaded.
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        public static T FindObjectOfType<T>() => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        public static int CurrentPeer;
        public readonly int peer = CurrentPeer;
        internal readonly List<Component> components = new();
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only behaviours not yet awoken get a message here, and that message is Awake. OnEnable
        /// and OnDisable are never sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake(this);
        }

        /// <summary>Runs code as the given peer.</summary>
        public static void As(int peer, Action action)
        {
            var was = CurrentPeer;
            CurrentPeer = peer;
            try { action(); }
            finally { CurrentPeer = was; }
        }

        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var b in g.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                b.awoken = true;
                b.Send("Awake");
            }
            for (var i = 0; i < g.transform.childCount; i++) Wake(g.transform.GetChild(i).gameObject);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Wake(this);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            activeInHierarchy || includeInactive
                ? GetComponents<T>().Concat(Enumerable.Range(0, transform.childCount)
                    .SelectMany(i => transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];

        public bool CompareTag(string t) => tag == t;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        /// <summary>
        /// Inactive objects are searched too, while Unity's call without includeInactive returns
        /// components only from active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is { } c) return c;
            return default;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform root => parent == null ? this : parent.root;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 position
        {
            // The parent's scale is left out, so a child at local (1, 0, 0) under a parent scaled
            // by 2 sits 1 unit away, not 2 as in Unity. SetParent likewise never adjusts
            // localScale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var (pos, rot) = (position, rotation);
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) (position, rotation) = (pos, rot);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t?.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal bool awoken, started;

        /// <summary>Calls Awake, Start, Update or FixedUpdate where the class has it, as the peer that owns the copy.</summary>
        internal void Send(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out var m))
                messages[(GetType(), message)] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (m == null) return;
            try { GameObject.As(gameObject.peer, () => m.Invoke(this, null)); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {e.InnerException}"); }
        }
    }

    /// <summary>The stand-in's frame loop, which the host steps.</summary>
    public static class PlayerLoop
    {
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            var live = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(b => b.awoken && b.enabled).ToList();
            foreach (var b in live.Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            // Each step runs Update and then FixedUpdate exactly once. Unity runs FixedUpdate on
            // its own fixed timestep, zero or more times per frame, and before Update.
            foreach (var message in new[] { "Update", "FixedUpdate" })
                foreach (var b in live.Where(b => b.gameObject.activeInHierarchy && !b.destroyed && !b.gameObject.destroyed)) b.Send(message);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine((GameObject.CurrentPeer == 0 ? "" : "[client] ") + message);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);

        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            var angle = MathF.Acos(Mathf.Clamp(Dot(a.normalized, b.normalized), -1f, 1f));
            return RotateTowards(a, b, angle * t, (b.magnitude - a.magnitude) * t);
        }

        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float from = current.magnitude, to = target.magnitude;
            var length = from + Mathf.Clamp(to - from, -maxMagnitudeDelta, maxMagnitudeDelta);
            Vector3 a = current.normalized, b = target.normalized;
            var dot = Mathf.Clamp(Dot(a, b), -1f, 1f);
            var side = (b - a * dot).normalized;
            if (MathF.Acos(dot) <= maxRadiansDelta || side == zero) return b * length;
            return (a * MathF.Cos(maxRadiansDelta) + side * MathF.Sin(maxRadiansDelta)) * length;
        }

        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * Mathf.Deg2Rad / 2f;
            var a = axis.normalized * MathF.Sin(half);
            return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
        }

        /// <summary>Yaw, then pitch; no roll.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            return AngleAxis(MathF.Atan2(f.x, f.z) / Mathf.Deg2Rad, Vector3.up) * AngleAxis(-MathF.Asin(f.y) / Mathf.Deg2Rad, Vector3.right);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            var dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f) (b, dot) = (new Quaternion(-b.x, -b.y, -b.z, -b.w), -dot);
            float wa = 1f - t, wb = t;
            if (dot < 0.9995f)
            {
                var angle = MathF.Acos(dot);
                (wa, wb) = (MathF.Sin(wa * angle) / MathF.Sin(angle), MathF.Sin(wb * angle) / MathF.Sin(angle));
            }
            var q = new Quaternion(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w);
            var n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Clamp(float v, float min, float max) => MathF.Min(max, MathF.Max(min, v));
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
    }

    /// <summary>Seeded, so that a run repeats.</summary>
    public static class Random
    {
        private static readonly System.Random random = new(1);
        public static float value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? random.Next(min, max) : min;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color black => new(0f, 0f, 0f);
        public static Color white => new(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Each channel is truncated and not clamped. For r = 0.5 this gives 127, "7F", where Unity
        /// rounds to 128, "80". For r = 2 it gives "1FE", where Unity clamps to "FF".
        /// </summary>
        public static string ToHtmlStringRGB(Color c) => $"{(int)(c.r * 255f):X2}{(int)(c.g * 255f):X2}{(int)(c.b * 255f):X2}";
    }

    public static class LayerMask
    {
        private static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// A name missing from the table gives index -1, and 1 &lt;&lt; -1 sets bit 31, since C#
        /// masks the shift count to 31. Unity leaves unknown names out of the mask.
        /// </summary>
        public static int GetMask(params string[] names) => names.Aggregate(0, (mask, n) => mask | 1 << Array.IndexOf(layers, n));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Transform transform;
    }

    /// <summary>Rays against the boxes of active objects, as axis-aligned boxes; triggers are skipped.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, query);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>
        /// The query argument is ignored, so triggers are never hit, even with Collide, unlike
        /// Unity. Boxes use their size without the object's scale or rotation.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized;
            return Boxes(layerMask).Select(b => (b, t: Entry(b, origin, d))).Where(h => h.t <= maxDistance)
                .Select(h => new RaycastHit { distance = h.t, point = origin + d * h.t, transform = h.b.transform }).ToArray();
        }

        internal static IEnumerable<BoxCollider> Boxes(int layerMask) => GameObject.all
            .Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
            .SelectMany(g => g.GetComponents<BoxCollider>()).Where(b => !b.isTrigger);

        /// <summary>How far along the ray it enters the box; infinity when it misses or starts inside.</summary>
        private static float Entry(BoxCollider box, Vector3 o, Vector3 d)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 c = box.transform.position + box.center, h = box.size / 2f;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < c[i] - h[i] || o[i] > c[i] + h[i]) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (c[i] - h[i] - o[i]) / d[i], t2 = (c[i] + h[i] - o[i]) / d[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            return near >= 0f && near <= far ? near : float.PositiveInfinity;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
    }

    public class Animator : Behaviour { }

    public class MeshFilter : Component { }

    public class ParticleSystem : Component
    {
        public void Play() => Debug.Log($"[Particles] {gameObject.name} at {transform.position}");
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public static class Resources
    {
        /// <summary>The stand-in's table of loadable prefabs, which the game's stand-in and REPOLib's fill.</summary>
        public static readonly Dictionary<string, Object> table = new();
        public static T Load<T>(string path) where T : Object => table.GetValueOrDefault(path) as T;
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public bool isPlaying { get; private set; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) =>
            Debug.Log(string.Create(CultureInfo.InvariantCulture, $"[Sound] {clip.name} at {position}, volume {volume:F2}"));

        /// <summary>
        /// isPlaying stays true until Stop is called, even for a clip that does not loop, while in
        /// Unity it turns false when the clip ends.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            Debug.Log(string.Create(CultureInfo.InvariantCulture, $"[Sound] {clip.name} {(loop ? "loops" : "plays")} at {transform.position}, volume {volume:F2}"));
        }

        public void Stop()
        {
            if (isPlaying) Debug.Log($"[Sound] {clip.name} stops");
            isPlaying = false;
        }
    }

    /// <summary>
    /// A bundle here is a text file. Lines: "clip NAME LENGTH" for a silent clip; "object NAME" starts an object,
    /// followed by "PATH X Y Z [skin]" lines for its child transforms (PATH under the object, a/b for nested), where
    /// "skin" adds a SkinnedMeshRenderer in a Standard material of the path's last name. '#' starts a comment.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var holder = new GameObject(bundle.name);
            holder.SetActive(false);
            GameObject current = null;
            foreach (var line in File.ReadLines(path))
            {
                var w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
                if (w[0] == "clip") bundle.assets.Add(new AudioClip { name = w[1], length = F(2) });
                else if (w[0] == "object")
                {
                    bundle.assets.Add(current = new GameObject(w[1]));
                    current.transform.SetParent(holder.transform, false);
                }
                else
                {
                    var cut = w[0].LastIndexOf('/');
                    var node = new GameObject(w[0][(cut + 1)..]);
                    node.transform.SetParent(cut < 0 ? current.transform : current.transform.Find(w[0][..cut]), false);
                    node.transform.localPosition = new Vector3(F(1), F(2), F(3));
                    if (w.Length > 4 && w[4] == "skin")
                        node.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Standard) { name = node.name };
                }
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() => assets.OfType<T>().ToArray();
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
    }

    public class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] properties;

        public Shader(string name, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static readonly Shader Standard = new("Standard", ("_Color", ShaderPropertyType.Color),
            ("_MainTex", ShaderPropertyType.Texture), ("_Glossiness", ShaderPropertyType.Float), ("_Metallic", ShaderPropertyType.Float));

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int i) => properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => properties[i].type;
    }

    public class Material : Object
    {
        public Shader shader;
        /// <summary>The shader's properties by name: a Texture, a Color or a float.</summary>
        private readonly Dictionary<string, object> values;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = Enumerable.Range(0, shader.GetPropertyCount()).ToDictionary(shader.GetPropertyName, i =>
                shader.GetPropertyType(i) switch { ShaderPropertyType.Color => Color.white, ShaderPropertyType.Texture => null, _ => (object)0f });
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public Color color => GetColor("_Color");
        public bool HasProperty(string n) => values.ContainsKey(n);
        public string[] GetTexturePropertyNames() =>
            Enumerable.Range(0, shader.GetPropertyCount()).Where(i => shader.GetPropertyType(i) == ShaderPropertyType.Texture).Select(shader.GetPropertyName).ToArray();
        public float GetFloat(string n) => (float)values[n];
        public Color GetColor(string n) => (Color)values[n];
        public Texture GetTexture(string n) => values[n] as Texture;
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        // Nothing is drawn here, so tiling and offset are not kept.
        public void SetTextureScale(string n, Vector2 v) { }
        public void SetTextureOffset(string n, Vector2 v) { }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) => pixels = new Color[width * height];
        public static readonly Texture2D normalTexture = new(4, 4, TextureFormat.RGBA32, false, true) { name = "UnityNormalMap" };
        public void SetPixels(Color[] colors) => pixels = colors;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        /// <summary>Copies in and out, as in Unity.</summary>
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);

        public void Invoke()
        {
            foreach (var call in calls.ToList()) call();
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>The walkable surface is the tops of the boxes.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The box top above or below the point, the nearest within maxDistance.</summary>
        public static bool SamplePosition(Vector3 point, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored, and only boxes on layer 0 count as walkable. Unity filters by
            // navigation area and searches a sphere of radius maxDistance, not just the vertical
            // line through the point.
            var tops = Physics.Boxes(1)
                .Where(b => MathF.Abs(point.x - b.transform.position.x - b.center.x) <= b.size.x / 2f && MathF.Abs(point.z - b.transform.position.z - b.center.z) <= b.size.z / 2f)
                .Select(b => b.transform.position.y + b.center.y + b.size.y / 2f)
                .Where(top => MathF.Abs(top - point.y) <= maxDistance).OrderBy(top => MathF.Abs(top - point.y)).ToList();
            hit = new NavMeshHit { position = new Vector3(point.x, tops.FirstOrDefault(), point.z) };
            return tops.Count > 0;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float radius = 0.5f;
    }
}

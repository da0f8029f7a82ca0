// Stand-in for Unity's engine (UnityEngine, UnityEngine.Events): objects, the hierarchy, Instantiate,
// the MonoBehaviour lifecycle, coroutines and a frame driver. It is not Unity: it holds only what
// EvnoFen, the example and the tests call. Positions are local only; there is no world space.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = !a, bMissing = !b;
            return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scene loads here, so every object already survives them.
        }

        /// <summary>
        /// Destruction happens at once here, OnDestroy included, and the object tests as null right
        /// after; Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToList()) Destroy(component);
                gameObject.transform.parentValue?.children.Remove(gameObject.transform);
                GameObject.all.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    MonoBehaviour.live.Remove(behaviour);
                    behaviour.Send("OnDestroy");
                }
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Copies the whole hierarchy of a GameObject (or of a component's GameObject) with every
        /// component's fields; references into the copied hierarchy point at the copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = true)
            where T : Object
        {
            // worldPositionStays is ignored: the copy keeps the source's localPosition under its
            // new parent.
            var source = original is Component component ? component.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { activeSelfValue = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Where(c => c is not Transform))
                map[component] = copy.Attach(component.GetType());
            foreach (var child in source.transform.children)
            {
                // Linked directly: SetParent would wake the copy before its fields are copied.
                var childCopy = CopyTree(child.gameObject, map).transform;
                childCopy.parentValue = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform fromTransform)
            {
                ((Transform)to).localPosition = fromTransform.localPosition;
                return;
            }
            // Every instance field is copied, private ones included, whereas Unity copies only
            // serialized fields and leaves the rest at their defaults.
            for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(from);
                    if (value is Object reference && map.TryGetValue(reference, out var mapped)) value = mapped;
                    else if (value is UnityEvent) value = new UnityEvent();
                    field.SetValue(to, value);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelfValue = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach(type);
            Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Collect<T>(this, includeInactive).ToArray();

        private static IEnumerable<T> Collect<T>(GameObject gameObject, bool includeInactive) =>
            (includeInactive || gameObject.activeInHierarchy ? gameObject.components.OfType<T>() : Enumerable.Empty<T>())
                .Concat(gameObject.transform.children.SelectMany(child => Collect<T>(child.gameObject, includeInactive)));

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Runs Awake on each behaviour that is now active in hierarchy for the first time.
        /// </summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList()) behaviour.Wake();
            foreach (var child in transform.children.ToList()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        internal Transform parentValue;
        public Vector3 localPosition;

        public Transform parent { get => parentValue; set => SetParent(value); }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Only a direct child's exact name matches; Unity's Find also follows a slash-separated
        /// path to deeper descendants.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);

        public void SetParent(Transform newParent)
        {
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            gameObject.Wake();
        }
    }

    public class RectTransform : Transform
    {
    }

    /// <summary>
    /// Unity's messages (Awake, Start, Update, OnDestroy) are found by name, as Unity does.
    /// </summary>
    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new();
        internal static readonly List<Routine> routines = new();
        internal bool awoken;
        internal bool started;

        /// <summary>
        /// Returns nothing here, where Unity returns a Coroutine that StopCoroutine can take.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Routine { owner = this, body = routine };
            if (running.Step()) routines.Add(running);
        }

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            live.Add(this);
            Send("Awake");
        }

        internal void Send(string message)
        {
            MethodInfo method = null;
            for (var type = GetType(); method == null && type != null; type = type.BaseType)
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine($"[Error  :     Unity] {GetType().Name}.{message}: {exception.InnerException}");
            }
        }

        internal sealed class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public int frame;
            public float resumeAt;

            /// <summary>
            /// Runs to the next yield; false once the routine has ended or thrown.
            /// </summary>
            public bool Step()
            {
                try
                {
                    if (!body.MoveNext()) return false;
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"[Error  :     Unity] Coroutine of {owner.GetType().Name}: {exception}");
                    return false;
                }
                frame = Time.frameCount;
                resumeAt = body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
                return true;
            }
        }
    }

    /// <summary>
    /// The frame driver for the host's part: each frame advances time by a fixed step, then runs
    /// Start, Update and the coroutines.
    /// </summary>
    public static class Frames
    {
        public static void Run(int count = 1)
        {
            for (var index = 0; index < count; index++)
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                foreach (var behaviour in MonoBehaviour.live.ToList())
                {
                    if (!behaviour || behaviour.started || !behaviour.gameObject.activeInHierarchy) continue;
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
                foreach (var behaviour in MonoBehaviour.live.ToList())
                {
                    if (behaviour && behaviour.started && behaviour.gameObject.activeInHierarchy) behaviour.Send("Update");
                }
                foreach (var routine in MonoBehaviour.routines.ToList())
                {
                    // A routine is dropped only when its owner is destroyed, so one whose object
                    // is inactive keeps running; Unity stops coroutines when their GameObject is
                    // deactivated.
                    if (!routine.owner) MonoBehaviour.routines.Remove(routine);
                    else if (routine.frame < Time.frameCount && routine.resumeAt <= Time.time && !routine.Step())
                        MonoBehaviour.routines.Remove(routine);
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame advances by this fixed step, where Unity measures the real time between
        /// frames.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float time;
        public static int frameCount;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Round(float value) => MathF.Round(value);
        public static float Ceil(float value) => MathF.Ceiling(value);
        public static float Abs(float value) => Math.Abs(value);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>
        /// Takes the size from a PNG's IHDR header; false for bytes that are no PNG.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only the header's width and height are read and no pixels are decoded; JPEG bytes,
            // which Unity also loads, give false here.
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) ||
                System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Material : Object
    {
        public Texture mainTexture;

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in _listeners.ToList()) listener();
        }
    }
}

// Stand-in for the Unity engine (UnityEngine): game objects and components, coroutines run on a
// host-side frame step, simulated time, input, a camera and raycasts over colliders, random
// numbers, and textures that only read a PNG's size (no renderer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            if (t > 0f) FrameLoop.Start(DestroyLater(obj, t));
            else obj.OnDestroyed();
        }

        private static IEnumerator DestroyLater(Object obj, float t)
        {
            yield return new WaitForSeconds(t);
            obj.OnDestroyed();
        }

        /// <summary>Makes a copy of a game object and of each of its components.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name);
            copy.transform.position = original.transform.position;
            foreach (Component component in original.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Component component in copy.components.ToList()) component.SendMessage("Awake");
            return copy;
        }

        internal virtual void OnDestroyed() { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 localPosition;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name = "GameObject") { this.name = name; }

        /// <summary>Adds a component and calls its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal override void OnDestroyed()
        {
            foreach (Component component in components.ToList()) component.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        // The stand-in has no object hierarchy, so the search ends at this object.
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();

        /// <summary>Calls a parameterless method such as Awake or OnDestroy, of any visibility.</summary>
        internal void SendMessage(string method)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) { found.Invoke(this, null); return; }
            }
        }

        internal override void OnDestroyed()
        {
            if (gameObject == null || !gameObject.components.Remove(this)) return;
            SendMessage("OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => FrameLoop.Start(routine);
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled = true;
        private void Awake() => All.Add(this);
        private void OnDestroy() => All.Remove(this);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of routines, the innermost on top.</summary>
    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float wakeAt;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
        internal bool Done => stack.Count == 0;

        internal void Advance()
        {
            if (FrameLoop.Time < wakeAt) return;
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    // A null routine, such as a call that a Harmony prefix skipped, counts as a frame.
                    if (top == null) { stack.Pop(); return; }
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    // A yielded routine runs to its end first; a wait sleeps in simulated time;
                    // anything else, null included, waits one frame.
                    if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
                    if (top.Current is WaitForSeconds wait) wakeAt = FrameLoop.Time + wait.seconds;
                    return;
                }
            }
            catch (Exception ex)
            {
                stack.Clear();
                Console.WriteLine("[Error  :Unity] coroutine failed: " + (ex.InnerException ?? ex));
            }
        }
    }

    /// <summary>The host's frame step, which runs every coroutine frame by frame.</summary>
    public static class FrameLoop
    {
        public const float DeltaTime = 0.02f;
        private static readonly List<Coroutine> running = new List<Coroutine>();

        public static float Time { get; private set; }

        internal static Coroutine Start(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            // As in Unity, a new coroutine runs up to its first yield at once.
            coroutine.Advance();
            if (!coroutine.Done) running.Add(coroutine);
            return coroutine;
        }

        public static void Step()
        {
            foreach (Coroutine coroutine in running.ToList()) coroutine.Advance();
            running.RemoveAll(c => c.Done);
            Input.EndFrame();
            Time += DeltaTime;
        }

        /// <summary>Steps frames until no coroutine is left or the given time has passed.</summary>
        public static void RunFor(float seconds)
        {
            float end = Time + seconds;
            do Step(); while (running.Count > 0 && Time < end);
        }
    }

    public static class Input
    {
        private static readonly bool[] down = new bool[3];
        public static Vector3 mousePosition { get; private set; }
        public static bool GetMouseButtonDown(int button) => down[button];

        /// <summary>The host presses a mouse button at a screen point; the press lasts one frame.</summary>
        public static void Click(int button, Vector3 position)
        {
            mousePosition = position;
            down[button] = true;
        }

        internal static void EndFrame() => Array.Clear(down, 0, down.Length);
    }

    public struct Ray
    {
        public Vector3 origin;
        public Ray(Vector3 origin) { this.origin = origin; }
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    /// <summary>Looks straight down on the table: a screen point (x, y) is the table's (x, z).</summary>
    public class Camera : Behaviour
    {
        private const float HEIGHT = 10f;
        public static Camera main { get; } = new GameObject("Main Camera").AddComponent<Camera>();
        public Ray ScreenPointToRay(Vector3 position) => new Ray(new Vector3(position.x, HEIGHT, position.y));
    }

    public static class Physics
    {
        /// <summary>Hits the nearest enabled collider within half a unit of the ray, below it.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (Collider collider in Collider.All)
            {
                Vector3 at = collider.transform.position;
                float distance = ray.origin.y - at.y;
                if (!collider.enabled || Math.Abs(at.x - ray.origin.x) > 0.5f || Math.Abs(at.z - ray.origin.z) > 0.5f
                    || distance < 0f || distance > maxDistance || distance >= best) continue;
                best = distance;
                hit.collider = collider;
            }
            return hit.collider != null;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);
        public static float value => (float)rng.NextDouble();
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }

    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PNG_SIGNATURE = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Reads a PNG's size into the texture; there are no pixels to keep.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PNG_SIGNATURE)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}

// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, the frame loop and
// input, as much as the plug-in and the game stand-in call. No rendering, physics or scenes.
// Engine.Frame is the stand-in's own entry point for the host: it runs Start, Update and
// LateUpdate of every live behaviour, as Unity's player loop does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object target)
        {
            // This stub destroys at once: OnDestroy runs and the object leaves every list right
            // away. Unity delays the actual destruction until after the current frame's update
            // loop.
            if (target is null || target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.components.Where(c => c is not Transform).ToArray()) Destroy(c);
                go.destroyed = go.transform.destroyed = true;
                GameObject.all.Remove(go);
                return;
            }
            target.destroyed = true;
            if (target is Component component) component.gameObject.components.Remove(component);
            if (target is MonoBehaviour behaviour) { Engine.Call(behaviour, "OnDestroy"); Engine.behaviours.Remove(behaviour); }
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>A shallow copy of every component, each copy woken as AddComponent wakes it.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            // This stub copies only the object's own components, each as a shallow memberwise
            // copy, and no children. Unity's Instantiate clones the whole hierarchy.
            var copy = new GameObject(original.name);
            copy.transform.position = position;
            foreach (var c in original.components.Where(c => c is not Transform))
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (var c in copy.components.OfType<MonoBehaviour>().ToArray()) Engine.Wake(c);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        internal static readonly List<GameObject> all = new List<GameObject>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            all.Add(this);
        }

        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (var t in types) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                var rect = new RectTransform { gameObject = this };
                components[0] = rect;
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Wake(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>()
        {
            var own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// This stub stores the position as given, so giving a transform a parent or moving the
        /// parent leaves the child's position unchanged. In Unity, a child's world position follows
        /// its parent.
        /// </summary>
        public Vector3 position { get; set; }

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta, anchoredPosition;
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Sprite : Object { }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Color color = new Color(1, 1, 1);
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
    }

    public static class Screen
    {
        /// <summary>
        /// This stub uses a fixed size, where Unity reports the size of the real screen or window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public const float Deg2Rad = (float)(Math.PI / 180);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keyboard state. Press/Release are the stand-in's way for a host to type.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
    }

    /// <summary>The stand-in's player loop: wakes behaviours when added and runs their frames.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        public static event Action FrameEnded;

        internal static void Wake(MonoBehaviour b)
        {
            behaviours.Add(b);
            Call(b, "Awake");
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
                return;
            }
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var step in new[] { "Start", "Update", "LateUpdate" })
                foreach (var b in behaviours.ToArray())
                {
                    if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                    if (step == "Start") { if (b.started) continue; b.started = true; }
                    Call(b, step);
                }
            Input.down.Clear();
            FrameEnded?.Invoke();
        }

        /// <summary>Destroys every live object, as closing the game does.</summary>
        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) Object.Destroy(b.gameObject);
        }
    }
}

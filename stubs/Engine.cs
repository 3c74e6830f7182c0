// Stand-in for the Unity engine's object model and player loop (UnityEngine): objects, game objects
// and components, a clock, coroutines, and the frame driver that the example host and the tests
// call in place of the engine. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string objectName;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        internal virtual bool IsGone { get { return destroyed; } }

        public int GetInstanceID() { return id; }

        public static void Destroy(Object obj, float t = 0f) { EngineLoop.ScheduleDestroy(obj, t); }

        /// <summary>
        /// Does nothing in this stub, which has no scenes; in Unity it keeps the object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            // Includes components on inactive game objects, which Unity's FindObjectsOfType leaves
            // out by default.
            return EngineLoop.objects.SelectMany(go => go.components).OfType<T>().ToArray();
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.IsGone;
            bool bNull = (object)b == null || b.IsGone;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return id; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            EngineLoop.objects.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { activeSelf = value; }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }

        /// <summary>Creates the component and calls its Awake at once, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.Attach(this);
            components.Add(component);
            // Awake runs here even on an inactive game object, and this stub never calls OnEnable
            // or Start; Unity defers Awake until the object is active and calls Start before its
            // first Update.
            MethodInfo awake = EngineLoop.Message(typeof(T), "Awake");
            if (awake != null) awake.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        internal override bool IsGone { get { return destroyed || gameObject.destroyed; } }

        internal void Attach(GameObject go) { gameObject = go; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and positions are plain world positions, so children don't
        /// move with their parent as they do in Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            if (c.Step()) EngineLoop.routines.Add(c);
            return c;
        }
    }

    public static class Time
    {
        public static float time { get { return (float)EngineLoop.now; } }

        public static int frameCount { get; internal set; }
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }
    }

    /// <summary>
    /// A running coroutine. It understands null (the next frame), WaitForSecondsRealtime, nested
    /// enumerators and any other yielded object, such as an asynchronous operation that is already
    /// done, as the next frame.
    /// </summary>
    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private double resumeAt;
        private int steppedFrame;
        internal readonly MonoBehaviour owner;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Due { get { return steppedFrame != Time.frameCount && EngineLoop.now >= resumeAt - 1e-6; } }

        /// <summary>Runs up to the next yield; false once the routine has ended.</summary>
        internal bool Step()
        {
            steppedFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                WaitForSecondsRealtime wait = top.Current as WaitForSecondsRealtime;
                resumeAt = wait == null ? 0 : EngineLoop.now + wait.waitTime;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The engine's player loop, driven by the host: each frame advances the clock, calls Update,
    /// steps the coroutines, calls LateUpdate and OnGUI on every live component that has them, and
    /// destroys what is due.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> dueToDestroy = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal static double now;

        public const float FrameSeconds = 0.05f;

        public static void Frame(float deltaTime = FrameSeconds)
        {
            Time.frameCount++;
            now += deltaTime;
            Send("Update");
            foreach (Coroutine c in routines.ToArray())
            {
                // A coroutine stops here only once its owner is destroyed; Unity also stops it
                // when the owner's game object is deactivated.
                if (c.owner == null || (c.Due && !c.Step())) routines.Remove(c);
            }
            Send("LateUpdate");
            GUI.BeginPass();
            Send("OnGUI");
            foreach (var due in dueToDestroy.ToArray())
            {
                if (due.Value > now + 1e-6) continue;
                dueToDestroy.Remove(due);
                Kill(due.Key);
            }
        }

        /// <summary>Runs frames for that many seconds of the clock.</summary>
        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) Frame();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj != null) dueToDestroy.Add(new KeyValuePair<Object, double>(obj, now + delay));
        }

        internal static MethodInfo Message(Type type, string method)
        {
            string key = type.FullName + "." + method;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            return m;
        }

        private static void Send(string method)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    MethodInfo m = Message(c.GetType(), method);
                    if (m != null && c != null) m.Invoke(c, null);
                }
            }
        }

        private static void Kill(Object obj)
        {
            obj.destroyed = true;
            if (obj is Component c) c.gameObject.components.Remove(c);
            if (!(obj is GameObject go)) return;
            objects.Remove(go);
            foreach (Transform child in go.transform.children.ToArray()) Kill(child.gameObject);
        }
    }
}

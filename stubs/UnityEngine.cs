// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had here: the few engine types
// that the plugin and the game stand-in use, with a real clock, and MainLoop.Step, the one step of the
// engine's frame loop (posted main-thread work, then coroutines) that the host calls each frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>Destroys at once (the engine waits for the frame's end) and calls OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component component in go.GetComponents<Component>())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.Remove(component);
                MainLoop.StopAll(component);
                component.Call("OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Runs a message method (Awake, OnDestroy) the way the engine does: by name, any access.</summary>
        internal void Call(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            MainLoop.Start(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            MainLoop.Stop(routine);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private readonly List<Component> m_asleep = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once on an active object; an inactive one (a prefab) wakes its parts when activated.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            m_components.Add(component);
            if (m_active) component.Call("Awake");
            else m_asleep.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            m_active = value;
            if (!value) return;
            foreach (Component component in m_asleep.ToArray())
            {
                m_asleep.Remove(component);
                component.Call("Awake");
            }
        }

        internal void Remove(Component component)
        {
            m_components.Remove(component);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        internal bool Waiting => m_routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.m_until;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float m_until;

        public WaitForSecondsRealtime(float time)
        {
            m_until = Time.unscaledTime + time;
        }
    }

    /// <summary>Seconds since the engine started, by the real clock; nothing here scales time.</summary>
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time => (float)s_clock.Elapsed.TotalSeconds;
        public static float unscaledTime => (float)s_clock.Elapsed.TotalSeconds;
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

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>
    /// The engine's frame loop, reduced to what the plugin leans on. The thread that steps it is the
    /// main thread; work posted from other threads runs there on the next step.
    /// </summary>
    public static class MainLoop
    {
        private static readonly ConcurrentQueue<Action> s_posted = new ConcurrentQueue<Action>();
        private static readonly List<Coroutine> s_running = new List<Coroutine>();
        private static int s_mainThread = -1;

        public static bool IsMainThread => Environment.CurrentManagedThreadId == s_mainThread;

        public static void Post(Action work)
        {
            s_posted.Enqueue(work);
        }

        public static void Step()
        {
            s_mainThread = Environment.CurrentManagedThreadId;
            while (s_posted.TryDequeue(out Action work))
            {
                work();
            }

            foreach (Coroutine coroutine in s_running.ToArray())
            {
                if (s_running.Contains(coroutine) && !coroutine.Waiting) Advance(coroutine);
            }
        }

        /// <summary>As in the engine, a new coroutine runs at once up to its first yield.</summary>
        internal static void Start(Coroutine coroutine)
        {
            s_running.Add(coroutine);
            Advance(coroutine);
        }

        internal static void Stop(Coroutine coroutine)
        {
            s_running.Remove(coroutine);
        }

        internal static void StopAll(Component owner)
        {
            s_running.RemoveAll(c => c.m_owner == owner);
        }

        private static void Advance(Coroutine coroutine)
        {
            if (!coroutine.m_routine.MoveNext()) s_running.Remove(coroutine);
        }
    }
}

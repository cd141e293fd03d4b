// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: parts of a GameObject,
// with the engine's lookups, enabled, coroutines, and Awake, Update and OnDestroy found by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized]
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awoken;

        // Runs the routine to its first yield at once; the frame driver resumes it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.Advance())
            {
                Engine.s_coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            Engine.s_coroutines.Remove(coroutine);
        }

        // Calls a message such as Awake or Update, private ones too, declared here or on a base.
        internal void Call(string message)
        {
            MethodInfo method;
            if (!s_messages.TryGetValue((GetType(), message), out method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(GetType(), message)] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        private float m_resumeAt;
        private int m_frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        internal bool Ready
        {
            get { return m_resumeAt < 0f ? m_frame < Engine.s_frame : Time.time >= m_resumeAt; }
        }

        // Runs to the next yield; null waits a frame, WaitForSeconds waits that much game time.
        internal bool Advance()
        {
            if (!m_routine.MoveNext())
            {
                return false;
            }
            WaitForSeconds wait = m_routine.Current as WaitForSeconds;
            m_resumeAt = wait != null ? Time.time + wait.m_seconds : -1f;
            m_frame = Engine.s_frame;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; } = 0.02f;
    }

    /// <summary>
    /// The frame driver, which the engine keeps to itself: the example and the tests call Step to
    /// let game time pass, and Clear to start from an empty world.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static int s_frame;

        // Each frame advances Time.time, calls Update on active, enabled behaviours, then resumes
        // the coroutines that are due.
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                s_frame++;
                Time.time += Time.deltaTime;
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (Object.Alive(behaviour) && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        behaviour.Call("Update");
                    }
                }
                foreach (Coroutine coroutine in s_coroutines.ToArray())
                {
                    if (!s_coroutines.Contains(coroutine) || !coroutine.Ready)
                    {
                        continue;
                    }
                    if (!Object.Alive(coroutine.m_owner) || !coroutine.Advance())
                    {
                        s_coroutines.Remove(coroutine);
                    }
                }
            }
        }

        // Destroys every object and forgets shaders, coroutines and time, as loading a new scene.
        public static void Clear()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (Object.Alive(go) && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            Shader.s_shaders.Clear();
            s_coroutines.Clear();
            Time.time = 0f;
            s_frame = 0;
        }
    }
}

// Stand-in for the Unity engine's GameObject: a named node with a Transform and components,
// active or not, that runs Awake on its behaviours the first time they are active.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live object, for the finders and the frame driver.
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// This only sets the flag and runs any pending Awake; unlike Unity, it never calls
        /// OnEnable or OnDisable, so turning an object off tells its behaviours nothing.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)System.Activator.CreateInstance(typeof(T), true);
            Attach(component);
            Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return m_components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        // Itself first, then depth first with children in order.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(m_components.OfType<T>());
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void Detach(Component component)
        {
            m_components.Remove(component);
            component.m_destroyed = true;
            // Unlike Unity, no OnDisable runs before OnDestroy here; only a behaviour that has had
            // Awake gets OnDestroy.
            if (component is MonoBehaviour behaviour && behaviour.m_awoken)
            {
                behaviour.Call("OnDestroy");
            }
        }

        // Runs Awake once on each behaviour that is now active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
            {
                if (!behaviour.m_awoken && !behaviour.m_destroyed)
                {
                    behaviour.m_awoken = true;
                    behaviour.Call("Awake");
                }
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToList())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component component in m_components.ToList())
            {
                Detach(component);
            }
            m_destroyed = true;
            s_all.Remove(this);
        }
    }
}

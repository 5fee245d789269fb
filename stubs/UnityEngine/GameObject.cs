// Stand-in for the Unity engine's objects and components: a scene of game objects, each with a
// transform and components, and the messages (Awake, Start, Update, OnDestroy) the engine sends.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A destroyed object still compares unequal to null here, while Unity's overloaded equality
    /// makes a destroyed object equal null.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destroys at once, sending OnDestroy to each component that goes with the object.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity holds the destruction back until the end of the current frame, while here the
            // object is gone before Destroy returns.
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Send(component, "OnDestroy");
                return;
            }

            var gameObject = (GameObject)obj;
            foreach (Component child in gameObject.GetComponentsInChildren<Component>(true))
            {
                Send(child, "OnDestroy");
                GameObject.Scene.Remove(child.gameObject);
            }

            gameObject.transform.SetParent(null, false);
        }

        internal static void Send(Component component, string message)
        {
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every game object not yet destroyed.
        /// </summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, while Unity's SetActive also sends OnEnable or OnDisable to
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Awake runs before this returns, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
            }

            foreach (Transform child in transform.children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }

            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Every parent is checked whether active or not, while Unity's GetComponentInParent
            // skips inactive objects unless asked to include them.
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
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

        /// <summary>
        /// One engine frame: Start once, then Update, on each enabled behaviour of the active objects.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (GameObject gameObject in GameObject.Scene.Where(o => o.activeInHierarchy).ToList())
            {
                foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().Where(b => b.enabled).ToList())
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        Send(behaviour, "Start");
                    }

                    Send(behaviour, "Update");
                }
            }
        }
    }
}

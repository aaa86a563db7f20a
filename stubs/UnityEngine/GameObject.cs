// Plain stand-in of the Unity engine: GameObject, Component, Behaviour and MonoBehaviour with
// their component lookups, activation and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool liveState;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            SceneManagement.SceneManager.roots.Add(this);
            liveState = true;
            foreach (Type type in types) AddComponent(type);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Lifecycle.Refresh(this);
        }

        public bool CompareTag(string value) => tag == value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) Lifecycle.Awaken(component);
            return component;
        }

        internal IEnumerable<Component> Live => components.Where(c => !c.destroyed);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.Live.OfType<T>());
            foreach (Transform child in go.transform.children.ToArray()) if (!child.destroyed) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's GetComponentInParent with no
            // argument skips inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        internal override bool IsDestroyed => destroyed || owner == null || owner.destroyed;
        public bool CompareTag(string value) => owner.CompareTag(value);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && !IsDestroyed && gameObject.activeInHierarchy) Lifecycle.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        internal void SetEnabledSilently(bool value) => isEnabled = value;
        public bool isActiveAndEnabled => isEnabled && !IsDestroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine) => Lifecycle.StartCoroutine(this, routine);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int yieldFrame;
        internal float resumeAt;
        internal bool done;
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Both follow the stepped frame clock and so equal Time.time, whereas in Unity
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => time;

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            time += delta;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects() => SceneManager.roots.Where(r => !r.destroyed).ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        public static Scene GetActiveScene() => new Scene();
    }
}

// Plain stand-in of the Unity engine: the player loop (Awake, OnEnable, Start, Update, coroutines,
// end-of-frame destruction) and Instantiate's copy of a hierarchy with its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>The host's handle on the frame loop.</summary>
    public static class Frames
    {
        /// <summary>Runs one frame: clocks, pending Starts, Update, coroutines, then destruction.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Lifecycle.RunStarts();
            // Only Update runs each frame; the FixedUpdate and LateUpdate messages of Unity's loop
            // are never called.
            foreach (MonoBehaviour behaviour in Lifecycle.alive.ToArray())
                if (behaviour.started && behaviour.isActiveAndEnabled) Lifecycle.Call(behaviour, "Update");
            Lifecycle.StepCoroutines();
            Lifecycle.ProcessDestroys();
        }

        /// <summary>True while a Start is pending or a coroutine waits for a frame rather than for game time.</summary>
        public static bool Busy => Lifecycle.pendingStarts.Any(b => b.isActiveAndEnabled) || Lifecycle.coroutines.Any(c => !c.done && !(c.waitingOn is WaitForSeconds));
    }

    internal static class Lifecycle
    {
        internal static readonly List<MonoBehaviour> alive = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float at)> destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static object Call(Component target, string method)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = info;
            }
            if (info == null) return null;
            try { return info.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Awaken(Component component)
        {
            if (!(component is Behaviour behaviour) || behaviour.awoken) return;
            behaviour.awoken = true;
            if (behaviour is MonoBehaviour mono) { alive.Add(mono); pendingStarts.Add(mono); }
            Call(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled) Call(behaviour, "OnEnable");
        }

        /// <summary>Applies activation changes below root: first activation awakens, later ones enable or disable.</summary>
        internal static void Refresh(GameObject root)
        {
            bool now = root.activeInHierarchy;
            if (now != root.liveState)
            {
                root.liveState = now;
                foreach (Component component in root.components.ToArray())
                {
                    if (!(component is Behaviour b) || b.destroyed) continue;
                    if (now && !b.awoken) Awaken(b);
                    else if (b.awoken && b.enabled) Call(b, now ? "OnEnable" : "OnDisable");
                }
            }
            foreach (Transform child in root.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in pendingStarts.ToArray())
            {
                if (behaviour.IsDestroyed) { pendingStarts.Remove(behaviour); continue; }
                if (!behaviour.isActiveAndEnabled) continue;
                pendingStarts.Remove(behaviour);
                behaviour.started = true;
                if (Call(behaviour, "Start") is IEnumerator routine) StartCoroutine(behaviour, routine);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.IsDestroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                // Any other yielded value, WaitForEndOfFrame and WaitForFixedUpdate included,
                // resumes on the next frame, whereas Unity resumes WaitForEndOfFrame later in the
                // same frame.
                bool ready = c.waitingOn switch
                {
                    WaitForSeconds _ => Time.time >= c.resumeAt,
                    Coroutine other => other.done,
                    _ => Time.frameCount > c.yieldFrame
                };
                if (ready) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitingOn = yielded;
                c.yieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds wait) c.resumeAt = Time.time + wait.seconds;
                return;
            }
        }

        internal static void ScheduleDestroy(Object target, float at) => destroys.Add((target, at));

        internal static void ProcessDestroys()
        {
            foreach (var entry in destroys.ToArray())
            {
                if (entry.at > Time.time) continue;
                destroys.Remove(entry);
                if (!Object.IsNull(entry.target)) DestroyNow(entry.target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target is GameObject go)
            {
                Teardown(go);
                Transform parent = go.transform.parent;
                if (parent != null) parent.children.Remove(go.transform);
                else SceneManagement.SceneManager.roots.Remove(go);
            }
            else if (target is Component component)
            {
                if (component is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted.");
                Retire(component);
                component.gameObject.components.Remove(component);
            }
            else target.destroyed = true;
        }

        private static void Teardown(GameObject go)
        {
            foreach (Component component in go.components.ToArray()) Retire(component);
            foreach (Transform child in go.transform.children.ToArray()) Teardown(child.gameObject);
            go.destroyed = true;
        }

        private static void Retire(Component component)
        {
            if (component.destroyed) return;
            if (component is Behaviour b && b.awoken)
            {
                if (b.isActiveAndEnabled) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            component.destroyed = true;
            if (component is MonoBehaviour mono) { alive.Remove(mono); pendingStarts.Remove(mono); }
        }
    }

    internal static class Cloning
    {
        private static readonly object Skip = new object();

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            clone.liveState = false;
            if (!source.activeSelf) clone.SetActive(false);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component component in source.Live)
            {
                if (component is Transform) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.children.ToArray())
                if (!child.IsDestroyed) CloneHierarchy(child.gameObject, map).transform.SetParentSilently(clone.transform, false);
            return clone;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map)
            {
                if (!(pair.Key is Component source) || source is Transform) continue;
                var target = (Component)pair.Value;
                if (source is Behaviour b) ((Behaviour)target).SetEnabledSilently(b.enabled);
                CopyObjectFields(source, target, map, 0, true);
            }
        }

        private static void CopyObjectFields(object source, object target, Dictionary<Object, Object> map, int depth, bool component)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsLiteral) continue;
                    if (!engine && (field.IsInitOnly || !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)) continue;
                    object value = CloneValue(field.GetValue(source), map, depth);
                    if (value != Skip) field.SetValue(target, value);
                }
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null reference stays null on the copy, whereas Unity's inline serialization turns
            // a null field of a serializable class into a new instance.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = CloneValue(array.GetValue(i), map, depth + 1);
                    copy.SetValue(item == Skip ? null : item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object cloned = CloneValue(item, map, depth + 1);
                    list.Add(cloned == Skip ? null : cloned);
                }
                return list;
            }
            bool serializable = type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && !(type.Namespace ?? "").StartsWith("System");
            if (!serializable || depth > 10) return Skip;
            // Objects are copied by their runtime type, whereas Unity, without SerializeReference,
            // stores a field by its declared type, so a derived instance comes back as the base
            // class.
            object result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            CopyObjectFields(value, result, map, depth + 1, false);
            return result;
        }
    }
}

// Plain stand-in of the Unity engine: the base object with instance ids, Unity's null
// comparison for destroyed objects, Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private int id = Interlocked.Increment(ref nextId);
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;

        internal static bool IsNull(Object o) => (object)o == null || o.IsDestroyed;
        internal virtual bool IsDestroyed => destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copy used by Instantiate for assets (materials, meshes, textures).</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = Interlocked.Increment(ref nextId);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, default, default);

        private static T Instantiate<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloning.CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            if (parent != null) clone.transform.SetParentSilently(parent, false);
            if (place) { clone.transform.position = position; clone.transform.rotation = rotation; }
            Cloning.CopyFields(map);
            Lifecycle.Refresh(clone);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Lifecycle.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Lifecycle.DestroyNow(obj);
        }

        /// <summary>
        /// Empty here, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject root in SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (!root.activeInHierarchy) continue;
                if (root is T g) result.Add(g);
                if (typeof(Component).IsAssignableFrom(typeof(T))) result.AddRange(root.GetComponentsInChildren<T>(false));
            }
            return result.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Debug
    {
        /// <summary>
        /// Both methods write to standard output with a prefix instead of to Unity's log.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity Exception] " + exception);
    }
}

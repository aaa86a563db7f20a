// Plain stand-in of the Unity engine: renderers, colliders, rigidbodies, lights, effects and the
// physics queries over the world bounds of enabled colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] materials = new Material[0];
        [NonSerialized] private Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        /// <summary>
        /// Only the renderer's enabled flag and its object's activity decide this, whereas Unity's
        /// isVisible is true only while some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public virtual Bounds bounds => WorldBounds(transform.localToWorldMatrix, LocalBounds);
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks ??= new Dictionary<int, MaterialPropertyBlock>();
            properties.CopyFrom(blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block) ? block : null);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null || properties.isEmpty) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }
        public bool HasPropertyBlock() => blocks != null && blocks.Count > 0;
        /// <summary>The stored blocks by slot (-1 for the whole renderer), for the host's listing.</summary>
        public IEnumerable<KeyValuePair<int, MaterialPropertyBlock>> PropertyBlocks => blocks ?? new Dictionary<int, MaterialPropertyBlock>();

        internal static Bounds WorldBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        internal override Bounds LocalBounds => localBounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Bounds bounds => Renderer.WorldBounds(transform.localToWorldMatrix, LocalBounds);
        internal virtual Bounds LocalBounds => new Bounds();

        /// <summary>The ray's entry into the collider's world bounds, with the face's normal.</summary>
        internal virtual bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            // Every collider without its own test, boxes, spheres and capsules included, is hit on
            // its axis-aligned world bounds, so a rotated box's surrounding box or a sphere's
            // corners take hits that Unity's exact shape tests would miss.
            Bounds b = bounds;
            normal = Vector3.zero;
            if (!b.IntersectRay(ray, out distance)) return false;
            Vector3 point = ray.GetPoint(distance);
            normal = -ray.direction;
            float closest = 0.001f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(point[axis] - b.min[axis]) < closest) { closest = Mathf.Abs(point[axis] - b.min[axis]); normal = Vector3.zero; normal[axis] = -1f; }
                if (Mathf.Abs(point[axis] - b.max[axis]) < closest) { closest = Mathf.Abs(point[axis] - b.max[axis]); normal = Vector3.zero; normal[axis] = 1f; }
            }
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();

        /// <summary>A readable mesh is hit on its triangles; any other on its bounds.</summary>
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3[] v = sharedMesh != null ? sharedMesh.vertices : new Vector3[0];
            int[] t = sharedMesh != null ? sharedMesh.triangles : new int[0];
            if (v.Length == 0 || t.Length == 0) return base.Intersect(ray, out distance, out normal);
            Matrix4x4 m = transform.localToWorldMatrix;
            distance = float.MaxValue;
            normal = Vector3.zero;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[t[i]]), e1 = m.MultiplyPoint3x4(v[t[i + 1]]) - a, e2 = m.MultiplyPoint3x4(v[t[i + 2]]) - a;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                // Both faces of each triangle can be hit and the normal is turned toward the ray,
                // whereas Unity's mesh raycasts skip back faces unless Physics.queriesHitBackfaces
                // is set; the convex flag is not consulted.
                if (Mathf.Abs(det) < 1e-8f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det, d = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || d < 0f || d >= distance) continue;
                distance = d;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
            }
            return distance < float.MaxValue;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public bool isKinematic;
    }

    public sealed class Light : Behaviour
    {
    }

    public sealed class ParticleSystem : Component { }

    public sealed class Animator : Behaviour
    {
    }

    public sealed class LODGroup : Component
    {
        public int forcedLevel = -1;
        /// <summary>
        /// Only the index is stored; no renderer is switched, as Unity's ForceLOD would do.
        /// </summary>
        public void ForceLOD(int index) => forcedLevel = index;
    }

    public sealed class Camera : Behaviour
    {
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>
        /// A fixed name table takes the place of the project's layer settings, which Unity reads;
        /// blank entries are unnamed layers.
        /// </summary>
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "" };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static bool queriesHitTriggers = true;

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            SceneManagement.SceneManager.roots.Where(r => !r.destroyed && r.activeInHierarchy).SelectMany(r => r.GetComponentsInChildren<Collider>(false))
                .Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
                    && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var ray = new Ray(origin, direction);
            bool found = false;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (!collider.Intersect(ray, out float distance, out Vector3 normal) || distance > maxDistance || found && distance >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = collider, normal = normal };
                found = true;
            }
            return found;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                // The sphere is tested against the collider's world bounds rather than its shape,
                // so more colliders can count as overlapping than in Unity.
                if (collider.bounds.SqrDistance(position) <= radius * radius) results[count++] = collider;
            }
            return count;
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs; Unity's CreateInstance also calls the object's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)System.Activator.CreateInstance(typeof(T), true);
    }
}

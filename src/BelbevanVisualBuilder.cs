/*
 * Copies a source object's visible meshes or solid colliders under a new anchor child of a root
 * object, positioned by a placement matrix. Each public method first builds that anchor, then
 * rebuilds the transform chain from the source root down to each qualifying component and attaches
 * a copy that shares the original mesh and material assets. A component qualifies only if it is
 * enabled and every transform between it and the source root is active; the root's own active flag
 * is ignored. Both methods return how many components were copied, and the anchor is created even
 * when that count is zero.
 */
using System;
using UnityEngine;

namespace BriviVan
{
    internal static class BelbevanVisualBuilder
    {
        /// <summary>
        /// Reads the matrix columns as the local X, Y and Z axes and the translation. Scale is each
        /// axis length times the source's localScale: a matrix scaled by 2 with a source localScale
        /// of (1,1,1) gives (2,2,2). The source's own position and rotation are not used.
        /// </summary>
        private static Transform MakeAnchor(GameObject root, GameObject source, Matrix4x4 placement, float yOffset, string label)
        {
            Vector3 x = new Vector3(placement.m00, placement.m10, placement.m20);
            Vector3 y = new Vector3(placement.m01, placement.m11, placement.m21);
            Vector3 z = new Vector3(placement.m02, placement.m12, placement.m22);
            GameObject anchor = new GameObject(label + "_" + source.name);
            anchor.transform.SetParent(root.transform, false);
            anchor.transform.localPosition = new Vector3(placement.m03, placement.m13 + yOffset, placement.m23);
            // Falls back to no rotation when the Z or Y column is near zero, because LookRotation
            // needs non-zero vectors.
            anchor.transform.localRotation = z.sqrMagnitude > 0.000001f && y.sqrMagnitude > 0.000001f
                ? Quaternion.LookRotation(z, y)
                : Quaternion.identity;
            anchor.transform.localScale = Vector3.Scale(new Vector3(x.magnitude, y.magnitude, z.magnitude), source.transform.localScale);
            return anchor.transform;
        }

        /// <summary>
        /// Recursively rebuilds the ancestors of original, up to sourceRoot, as empty objects under
        /// anchor, copying local position, rotation, scale and active flag. Callers only pass
        /// transforms that ActiveBelow traced to the root. Each call makes a new chain, so two
        /// components under the same parent get separate parent copies.
        /// </summary>
        private static Transform Relative(Transform original, Transform sourceRoot, Transform anchor)
        {
            if (original == sourceRoot)
                return anchor;
            Transform parent = Relative(original.parent, sourceRoot, anchor);
            Transform result = new GameObject(original.name).transform;
            result.SetParent(parent, false);
            result.localPosition = original.localPosition;
            result.localRotation = original.localRotation;
            result.localScale = original.localScale;
            result.gameObject.SetActive(original.gameObject.activeSelf);
            return result;
        }


        internal static int AddVisual(GameObject root, GameObject source, Matrix4x4 placement, float yOffset)
        {
            Transform anchor = MakeAnchor(root, source, placement, yOffset, "visual");
            int copied = 0;
            // The true argument includes inactive children; ActiveBelow then filters them by their
            // own branch.
            foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.enabled || !ActiveBelow(renderer.transform, source.transform))
                    continue;
                MeshFilter sourceMesh = renderer.GetComponent<MeshFilter>();
                if (sourceMesh == null || sourceMesh.sharedMesh == null)
                    continue;
                Transform child = Relative(renderer.transform, source.transform, anchor);
                // The mesh and materials are assigned by shared reference, so later edits to those
                // assets affect both objects.
                child.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceMesh.sharedMesh;
                MeshRenderer targetRenderer = child.gameObject.AddComponent<MeshRenderer>();
                targetRenderer.sharedMaterials = renderer.sharedMaterials;
                targetRenderer.shadowCastingMode = renderer.shadowCastingMode;
                targetRenderer.receiveShadows = renderer.receiveShadows;
                copied++;
            }
            return copied;
        }

        /// <summary>
        /// Returns the number of colliders copied; a collider of an unlisted type, or a
        /// MeshCollider without a mesh, is silently skipped and not counted.
        /// </summary>
        internal static int AddColliders(GameObject root, GameObject source, Matrix4x4 placement, float yOffset,
            bool vegetationOnly = false)
        {
            Transform anchor = MakeAnchor(root, source, placement, yOffset,
                vegetationOnly ? "treeCollider" : "boundary");
            int copied = 0;
            foreach (Collider collider in source.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are skipped so that only solid colliders are copied.
                if (!collider.enabled || !ActiveBelow(collider.transform, source.transform) ||
                    collider.isTrigger)
                    continue;
                if (vegetationOnly && IsFoliageCollider(collider.transform, source.transform))
                    continue; // Tree trunk only: skip leaf/branch colliders.
                Transform child = Relative(collider.transform, source.transform, anchor);
                // The layer is copied so that the copy takes part in the same physics layer checks
                // as the original.
                child.gameObject.layer = collider.gameObject.layer;
                if (collider is BoxCollider box)
                {
                    BoxCollider targetCollider = child.gameObject.AddComponent<BoxCollider>();
                    targetCollider.center = box.center;
                    targetCollider.size = box.size;
                    targetCollider.sharedMaterial = box.sharedMaterial;
                    copied++;
                }
                else if (collider is SphereCollider sphere)
                {
                    SphereCollider targetCollider = child.gameObject.AddComponent<SphereCollider>();
                    targetCollider.center = sphere.center;
                    targetCollider.radius = sphere.radius;
                    targetCollider.sharedMaterial = sphere.sharedMaterial;
                    copied++;
                }
                else if (collider is CapsuleCollider capsule)
                {
                    CapsuleCollider targetCollider = child.gameObject.AddComponent<CapsuleCollider>();
                    targetCollider.center = capsule.center;
                    targetCollider.radius = capsule.radius;
                    targetCollider.height = capsule.height;
                    targetCollider.direction = capsule.direction;
                    targetCollider.sharedMaterial = capsule.sharedMaterial;
                    copied++;
                }
                else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    // Try the original dependency-free box/sphere/capsule first.  Keep a
                    // mesh only when the source actually used one.
                    MeshCollider targetCollider = child.gameObject.AddComponent<MeshCollider>();
                    targetCollider.sharedMesh = mesh.sharedMesh;
                    targetCollider.convex = mesh.convex;
                    targetCollider.sharedMaterial = mesh.sharedMaterial;
                    copied++;
                }
            }
            if (copied == 0)
                Jotunn.Logger.LogWarning("[PrefabBaker] Boundary has no supported enabled non-trigger colliders: " + source.name);
            return copied;
        }

        /// <summary>
        /// Walks from the collider up to, but not including, root and does a case-insensitive
        /// substring match on each name. For example, "Tree_Branch02" becomes "tree_branch02",
        /// which contains "branch", so the result is true.
        /// </summary>
        private static bool IsFoliageCollider(Transform current, Transform root)
        {
            while (current != null && current != root)
            {
                string name = current.name.ToLowerInvariant();
                if (name.Contains("leaf") || name.Contains("leaves") || name.Contains("branch") ||
                    name.Contains("canopy") || name.Contains("foliage") || name.Contains("crown"))
                    return true;
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the walk reaches root with every transform along the way active.
        /// It returns false if root is not an ancestor at all, because the walk then ends at null.
        /// </summary>
        private static bool ActiveBelow(Transform current, Transform root)
        {
            while (current != null && current != root)
            {
                if (!current.gameObject.activeSelf)
                    return false;
                current = current.parent;
            }
            return current == root;
        }
    }
}

// Plain stand-in of the Unity engine: the Transform hierarchy with real local and world matrices.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// lossyScale multiplies scales axis by axis and ignores any rotation between parent and
        /// child, so under a rotated parent with non-uniform scale it can differ from Unity's,
        /// which derives the value from the full world matrix.
        /// </summary>
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation) { position = worldPosition; rotation = worldRotation; }
        public void LookAt(Vector3 target)
        {
            if ((target - position).sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(target - position, Vector3.up);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            SetParentSilently(newParent, worldPositionStays);
            Lifecycle.Refresh(gameObject);
        }

        internal void SetParentSilently(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            else SceneManagement.SceneManager.roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            else SceneManagement.SceneManager.roots.Add(gameObject);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;
    }
}

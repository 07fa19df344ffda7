// Stand-in for the Unity engine's Transform (UnityEngine.CoreModule): a local position/rotation/scale hierarchy with
// world poses composed through the parents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        /// <summary>
        /// Imitates Unity's Transform with a local position, rotation and scale per object. World
        /// values are composed up through the parent chain on each read. Reparenting keeps the
        /// world pose when asked and reports activation changes to the GameObject.
        /// </summary>
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 position0 = Vector3.zero, scale0 = Vector3.one;
        Quaternion rotation0 = Quaternion.identity;

        public Vector3 localPosition { get { return position0; } set { position0 = value; } }
        public Quaternion localRotation { get { return rotation0; } set { rotation0 = value; } }
        public Vector3 localScale { get { return scale0; } set { scale0 = value; } }
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(position0, rotation0, scale0);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 position
        {
            get { return localToWorldMatrix.GetColumn(3); }
            set { position0 = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? rotation0 : parentTransform.rotation * rotation0; }
            set { rotation0 = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parentTransform == null ? scale0 : Vector3.Scale(parentTransform.lossyScale, scale0); } }
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool before = gameObject.activeInHierarchy;
            SetParentSilently(p, worldPositionStays);
            bool after = gameObject.activeInHierarchy;
            if (before != after) { if (after) gameObject.Activated(); else gameObject.Deactivated(); }
        }
        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            if (p == this || p != null && p.IsChildOf(this)) throw new InvalidOperationException("Parent would create a cycle");
            Vector3 worldPosition = position, worldScale = lossyScale; Quaternion worldRotation = rotation;
            DetachFromParent();
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition; rotation = worldRotation;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                scale0 = new Vector3(worldScale.x / ps.x, worldScale.y / ps.y, worldScale.z / ps.z);
            }
        }
        internal void DetachFromParent() { if (parentTransform != null) parentTransform.children.Remove(this); parentTransform = null; }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }
        /// <summary>Finds a descendant by a '/'-separated path of direct-child names.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
    }
}

// Stand-in for Unity's Transform, RectTransform and Camera: a position in a plain parent/child tree.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;

        public Vector3 localPosition;
        /// <summary>
        /// A plain field here, not derived from rotation as in Unity.
        /// </summary>
        public Vector3 forward = Vector3.forward;

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        public Vector3 position
        {
            // Parent rotation and scale are ignored here, unlike Unity.
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }
}

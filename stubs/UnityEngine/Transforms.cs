// Stand-in for the Unity engine's transform hierarchy (Transform, Quaternion, Component.transform,
// GameObject.transform), GameObject.GetComponent and Object.Instantiate.
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform ? parentTransform : null;
            set => parentTransform = value;
        }
    }

    public sealed partial class GameObject
    {
        private Transform ownTransform;

        /// <summary>
        /// Every object has one Transform, made with it on first use.
        /// </summary>
        public Transform transform => ownTransform ? ownTransform : ownTransform = AddComponent<Transform>();

        public T GetComponent<T>() where T : class
        {
            foreach (var component in components)
            {
                if (component && component is T match) return match;
            }
            return null;
        }

        /// <summary>
        /// A copy has the original's name with "(Clone)" and a new component of each of its types.
        /// </summary>
        internal GameObject Clone()
        {
            var copy = new GameObject(name + "(Clone)");
            foreach (var component in components.ToArray())
            {
                // Each copy is a fresh component with default field values, and no children are
                // copied, unlike Unity's Instantiate, which copies field values and the child
                // hierarchy.
                if (component && !(component is Transform)) copy.AddComponent(component.GetType());
            }
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            return copy;
        }
    }

    public partial class Component
    {
        public Transform transform => gameObject.transform;
    }

    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            // Passing a component throws here, while Unity clones its GameObject and returns the
            // matching component of the copy.
            if (!(original is GameObject prefab) || !prefab) throw new ArgumentException("Only a live GameObject can be instantiated.", nameof(original));
            return (T)(Object)prefab.Clone();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            var placed = ((GameObject)(Object)copy).transform;
            placed.position = position;
            placed.rotation = rotation;
            placed.parent = parent;
            return copy;
        }
    }
}

// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour) and the UI input components the plugin holds while its panel is open.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        // Every object not yet destroyed, in creation order.
        private static readonly List<Object> live = new List<Object>();
        private static int nextId;
        private readonly int id;
        private bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            lock (live) { id = ++nextId; live.Add(this); }
        }

        /// <summary>
        /// Destroy acts at once here, marking the object dead, removing it from the live list and
        /// sending OnDestroy before it returns, unlike Unity, which delays destruction until after
        /// the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            lock (live) live.Remove(obj);
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        /// <summary>
        /// sortMode is ignored and results come in creation order, unlike Unity, which sorts by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            lock (live) return live.OfType<T>().ToArray();
        }

        internal static Object[] Live()
        {
            lock (live) return live.ToArray();
        }

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.destroyed;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x, yNull = !y;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;

        public override int GetHashCode() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public sealed partial class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() { }

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component on this object and sends it Awake, as the engine does.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (!this) throw new InvalidOperationException("The object has been destroyed.");
            if (!typeof(Component).IsAssignableFrom(componentType)) throw new ArgumentException("Not a component type.", nameof(componentType));
            Component.pendingOwner = this;
            Component component;
            try { component = (Component)Activator.CreateInstance(componentType, true); }
            finally { Component.pendingOwner = null; }
            component.name = name;
            components.Add(component);
            EngineLoop.SendMessage(component, "Awake");
            return component;
        }

        private protected override void OnDestroyed()
        {
            foreach (var component in components.ToArray()) Destroy(component);
        }
    }

    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject pendingOwner;

        public Component() { gameObject = pendingOwner; }

        public GameObject gameObject { get; }

        private protected override void OnDestroyed()
        {
            if (this is MonoBehaviour) EngineLoop.SendMessage(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

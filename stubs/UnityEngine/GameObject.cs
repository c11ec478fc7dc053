// Stand-in for Unity's GameObject: a named, activatable holder of components; the first is its Transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        private GameObject()
        {
        }

        public void SetActive(bool value)
        {
            // This sets only the flag, whereas Unity also sends OnEnable or OnDisable.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake runs here, unlike Unity, which calls it inside AddComponent on an active
            // object.
            return (T)Attach(new T());
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        internal GameObject Clone()
        {
            GameObject copy = new GameObject { name = name, activeSelf = activeSelf };
            foreach (Component component in components)
            {
                copy.Attach(component.Copy());
            }
            return copy;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.started = false;
                Engine.Behaviours.Add(behaviour);
            }
            return component;
        }
    }
}

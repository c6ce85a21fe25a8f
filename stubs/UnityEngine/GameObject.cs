// Stand-in for the Unity engine (not the real engine): GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components)
            : this(name, components != null && Array.Exists(components, t => t == typeof(RectTransform)))
        {
            if (components == null) return;
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rectTransform)
        {
            m_name = name;
            Transform t = rectTransform ? new RectTransform() : new Transform();
            m_transform = t;
            t.m_awoken = true;
            Attach(t);
        }

        public Transform transform { get { return m_transform; } }

        /// <summary>
        /// The layer takes any int in this stub; Unity accepts only 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                Transform p = m_transform.m_parent;
                return (object)p == null || p.m_gameObject.activeInHierarchy;
            }
        }

        /// <summary>Calls OnEnable/OnDisable (and a pending Awake) where the hierarchy state changes.</summary>
        public void SetActive(bool value)
        {
            // A destroyed GameObject makes this call return silently here; in Unity, calling it on
            // a destroyed GameObject throws MissingReferenceException.
            if (m_destroyed || m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivation(this);
        }

        internal static void RefreshActivation(GameObject go)
        {
            if (go.m_destroyed || go.m_destroying) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed || !ReferenceEquals(c.m_gameObject, go)) continue;
                if (go.activeInHierarchy) c.StandInActivate(); else c.StandInDeactivate();
            }
            foreach (Transform child in go.m_transform.m_children.ToArray()) RefreshActivation(child.m_gameObject);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Builds the component with its parameterless constructor and attaches it. Awake (then
        /// OnEnable if enabled) runs at once when the GameObject is active in the hierarchy, and
        /// otherwise on its first activation, as in Unity.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: '" + componentType + "' is not a concrete Component type.");
            if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) return ReplaceTransformWithRect();
                Debug.LogError("Can't add component '" + componentType.Name + "' to " + m_name + " because such a component is already added to the game object!");
                return null;
            }
            // RequireComponent and DisallowMultipleComponent attributes are ignored here. Unity
            // adds the components that RequireComponent names, and it refuses a second copy of a
            // component marked DisallowMultipleComponent.
            Component c = Component.Construct(componentType);
            Attach(c);
            if (activeInHierarchy) c.StandInActivate();
            return c;
        }

        RectTransform ReplaceTransformWithRect()
        {
            Transform old = m_transform;
            var rt = new RectTransform();
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            if ((object)old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            old.m_children.Clear();
            rt.m_gameObject = this;
            rt.m_awoken = true;
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        // ---- GetComponent family ----
        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components) if (c is T) list.Add((T)(object)c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        static void CollectInChildren<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g.m_components) if (c is T) into.Add((T)(object)c);
            foreach (Transform child in g.m_transform.m_children) CollectInChildren(child.m_gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                GameObject g = t.m_gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_components) if (c is T) list.Add((T)(object)c);
            }
            return list.ToArray();
        }
    }
}

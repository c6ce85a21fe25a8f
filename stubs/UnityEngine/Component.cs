// Stand-in for the Unity engine (not the real engine): Component, Behaviour, MonoBehaviour, Transform, RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        /// <summary>Null for a component built with <c>new</c> and never attached.</summary>
        public GameObject gameObject { get { return m_gameObject; } }

        public Transform transform { get { return (object)m_gameObject != null ? m_gameObject.m_transform : null; } }

        internal override string GetName() { return (object)m_gameObject != null ? m_gameObject.m_name : m_name; }

        internal override void SetName(string value)
        {
            if ((object)m_gameObject != null) m_gameObject.m_name = value; else m_name = value;
        }

        internal static Component Construct(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) throw new MissingMethodException(type.FullName + " has no parameterless constructor.");
            return (Component)ctor.Invoke(null);
        }

        internal void StandInActivate()
        {
            if (!m_awoken) { m_awoken = true; Messages.Send(this, "Awake"); }
            Behaviour b = this as Behaviour;
            if (b != null && b.m_enabled && !b.m_enableCalled && !m_destroying && m_gameObject.activeInHierarchy)
            {
                b.m_enableCalled = true;
                Messages.Send(b, "OnEnable");
            }
        }

        internal void StandInDeactivate()
        {
            Behaviour b = this as Behaviour;
            if (b != null && b.m_enableCalled) { b.m_enableCalled = false; Messages.Send(b, "OnDisable"); }
            MonoBehaviour mb = this as MonoBehaviour;
            if (mb != null) mb.StopAllCoroutines();
        }

        // ---- GetComponent family (forwards to the GameObject; empty when unattached) ----
        public T GetComponent<T>() { return (object)m_gameObject != null ? m_gameObject.GetComponent<T>() : default(T); }

        public Component GetComponent(Type type) { return (object)m_gameObject != null ? m_gameObject.GetComponent(type) : null; }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() { return (object)m_gameObject != null ? m_gameObject.GetComponents<T>() : new T[0]; }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return (object)m_gameObject != null ? m_gameObject.GetComponentInChildren<T>(includeInactive) : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return (object)m_gameObject != null ? m_gameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return (object)m_gameObject != null ? m_gameObject.GetComponentInParent<T>(includeInactive) : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            return (object)m_gameObject != null ? m_gameObject.GetComponentsInParent<T>(includeInactive) : new T[0];
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_enableCalled;

        /// <summary>Setting it calls OnEnable/OnDisable when the GameObject is active in the hierarchy.</summary>
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if ((object)m_gameObject == null || m_destroying) return;
                if (value) { if (m_gameObject.activeInHierarchy) StandInActivate(); }
                else if (m_enableCalled) { m_enableCalled = false; Messages.Send(this, "OnDisable"); }
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && (object)m_gameObject != null && m_gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal bool m_started;

        /// <summary>
        /// Runs the routine at once up to its first yield; StandIn.Step advances it afterwards.
        /// Returns null (with an error logged) when the GameObject is inactive, as in Unity.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_destroyed || ((object)m_gameObject != null && !m_gameObject.activeInHierarchy))
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Coroutine.s_running.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_owner, this)) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_coroutines.ToArray())
                if (ReferenceEquals(co.m_routine, routine)) co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines.ToArray()) co.Stop();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }

        public void SetParent(Transform parent) { SetParent(parent, true); }

        /// <summary>
        /// worldPositionStays true keeps world position, rotation and lossy scale;
        /// false keeps the local values.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (SetParentInternal(parent, worldPositionStays) && (object)m_gameObject != null)
                GameObject.RefreshActivation(m_gameObject);
        }

        internal bool SetParentInternal(Transform newParent, bool worldPositionStays)
        {
            if ((object)newParent != null && newParent.m_destroyed) newParent = null;
            if (ReferenceEquals(newParent, m_parent)) return false;
            for (Transform a = newParent; (object)a != null; a = a.m_parent)
                if (ReferenceEquals(a, this))
                {
                    Debug.LogError("Cannot make a Transform a child of itself or of one of its children.");
                    return false;
                }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if ((object)m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if ((object)newParent != null) newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = (object)newParent != null ? newParent.lossyScale : Vector3.one;
                m_localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
                rotation = wr;
                position = wp;
            }
            return true;
        }

        public int childCount { get { return m_children.Count; } }

        public Transform GetChild(int index) { return m_children[index]; }

        /// <summary>Finds a child by name; "a/b" walks down a path of direct children.</summary>
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_children) if (c.name == part) { next = c; break; }
                if ((object)next == null) return null;
                cur = next;
            }
            return cur;
        }

        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

        public void SetAsFirstSibling()
        {
            if ((object)m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(0, this);
        }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }

        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }

        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        /// <summary>Product of the localScale of this transform and all its parents.</summary>
        public Vector3 lossyScale
        {
            get
            {
                // Scales are multiplied axis by axis with parent rotation ignored in this stub,
                // unlike Unity, which derives lossyScale from the world matrix, so a rotated
                // parent with non-uniform scale gives other values there.
                Vector3 s = m_localScale;
                for (Transform p = m_parent; (object)p != null; p = p.m_parent) s = Vector3.Scale(s, p.m_localScale);
                return s;
            }
        }

        public Vector3 position
        {
            get { return (object)m_parent == null ? m_localPosition : m_parent.LocalToWorld(m_localPosition); }
            set { m_localPosition = (object)m_parent == null ? value : m_parent.WorldToLocal(value); }
        }

        public Quaternion rotation
        {
            get { return (object)m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = (object)m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        Vector3 LocalToWorld(Vector3 p)
        {
            for (Transform t = this; (object)t != null; t = t.m_parent)
                p = t.m_localPosition + t.m_localRotation * Vector3.Scale(t.m_localScale, p);
            return p;
        }

        Vector3 WorldToLocal(Vector3 p)
        {
            if ((object)m_parent != null) p = m_parent.WorldToLocal(p);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            Vector3 s = m_localScale;
            return new Vector3(s.x != 0f ? p.x / s.x : 0f, s.y != 0f ? p.y / s.y : 0f, s.z != 0f ? p.z / s.z : 0f);
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Plain stand-in: the x and y of localPosition (no anchor or layout math).</summary>
        public Vector2 anchoredPosition
        {
            get { return new Vector2(m_localPosition.x, m_localPosition.y); }
            set { m_localPosition = new Vector3(value.x, value.y, m_localPosition.z); }
        }

        internal void CopyRectFrom(RectTransform src)
        {
            anchorMin = src.anchorMin; anchorMax = src.anchorMax; pivot = src.pivot; sizeDelta = src.sizeDelta;
        }
    }
}

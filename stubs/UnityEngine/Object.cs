// Stand-in for the Unity engine (not the real engine): Object, HideFlags, ScriptableObject, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();

        int m_instanceID;
        internal string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroying;

        public Object()
        {
            m_instanceID = ++s_nextId;
            s_live.Add(this);
        }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_instanceID; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // ---- Unity-style null semantics: a destroyed object compares equal to null ----
        static bool IsNull(Object o) { return (object)o == null || o.m_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        // A destroyed object still equals itself (as a dictionary key it keeps its instance id).
        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() { return m_instanceID; }

        // ---- Destruction (immediate in this stand-in) ----
        static readonly List<KeyValuePair<Object, double>> s_delayed = new List<KeyValuePair<Object, double>>();

        /// <summary>
        /// Destruction happens at once in this stub. Unity only marks the object and destroys it at
        /// the end of the current frame, so code later in the same frame still sees it as alive
        /// there but as null here.
        /// </summary>
        public static void Destroy(Object obj) { DestroyNow(obj); }

        /// <summary>Destroys obj after t seconds of scaled time (at once when t &lt;= 0).</summary>
        public static void Destroy(Object obj, float t)
        {
            // When t is 0 or less, the object is destroyed at once, unlike Unity's end-of-frame
            // destroy. Otherwise the entry waits in s_delayed until RunDelayedDestroys sees
            // Time.s_time reach the deadline.
            if (t <= 0f) { DestroyNow(obj); return; }
            if (!IsNull(obj)) s_delayed.Add(new KeyValuePair<Object, double>(obj, Time.s_time + t));
        }

        public static void DestroyImmediate(Object obj) { DestroyNow(obj); }

        /// <summary>
        /// The body is empty, so nothing moves. Unity moves the target's root into its
        /// DontDestroyOnLoad scene so that it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void RunDelayedDestroys()
        {
            for (int i = 0; i < s_delayed.Count; i++)
            {
                if (s_delayed[i].Value > Time.s_time) continue;
                Object o = s_delayed[i].Key;
                s_delayed.RemoveAt(i--);
                DestroyNow(o);
            }
        }

        internal static void ClearDelayed() { s_delayed.Clear(); }

        static void DestroyNow(Object obj)
        {
            if (IsNull(obj) || obj.m_destroying) return;
            GameObject go = obj as GameObject;
            if (go != null) { DestroyGameObject(go); return; }
            Component c = obj as Component;
            if (c != null) { DestroyComponent(c); return; }
            obj.m_destroying = true;
            ScriptableObject so = obj as ScriptableObject;
            if (so != null)
            {
                if (so.m_enableCalled) { so.m_enableCalled = false; Messages.Send(so, "OnDisable"); }
                Messages.Send(so, "OnDestroy");
            }
            obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroying = true;
            if (m_destroyed) return;
            m_destroyed = true;
            s_live.Remove(this);
        }

        static void DestroyComponent(Component c)
        {
            if (c is Transform && c.gameObject != null)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            c.m_destroying = true;
            Behaviour b = c as Behaviour;
            if (b != null && b.m_enableCalled) { b.m_enableCalled = false; Messages.Send(b, "OnDisable"); }
            if (c.m_awoken) Messages.Send(c, "OnDestroy");
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null) mb.StopAllCoroutines();
            if (c.gameObject != null) c.gameObject.m_components.Remove(c);
            c.MarkDestroyed();
        }

        static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = new List<GameObject>();
            Collect(root, all);
            foreach (GameObject g in all) g.m_destroying = true;
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                {
                    c.m_destroying = true;
                    Behaviour b = c as Behaviour;
                    if (b != null && b.m_enableCalled) { b.m_enableCalled = false; Messages.Send(b, "OnDisable"); }
                }
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c.m_awoken) Messages.Send(c, "OnDestroy");
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null) mb.StopAllCoroutines();
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
            Transform p = root.m_transform.m_parent;
            if ((object)p != null) p.m_children.Remove(root.m_transform);
        }

        static void Collect(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform child in g.m_transform.m_children.ToArray()) Collect(child.m_gameObject, into);
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, t => { t.position = SourceTransform(original).position; t.rotation = SourceTransform(original).rotation; });
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, t =>
            {
                Transform src = SourceTransform(original);
                if (worldPositionStays)
                {
                    t.position = src.position; t.rotation = src.rotation; t.localScale = src.lossyScale;
                    t.SetParentInternal(parent, true);
                }
                else t.SetParentInternal(parent, false);
            });
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, t => { t.position = position; t.rotation = rotation; });
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, t =>
            {
                t.SetParentInternal(parent, false);
                t.position = position; t.rotation = rotation;
            });
        }

        static Transform SourceTransform(Object original)
        {
            GameObject go = original as GameObject;
            return go != null ? go.m_transform : ((Component)original).transform;
        }

        static Object CloneObject(Object original, Action<Transform> place)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject;
            Component srcComp = original as Component;
            if (srcComp != null) srcGo = srcComp.gameObject;
            if (srcComp != null && srcGo == null) throw new ArgumentException("Cannot instantiate a Component that is not attached to a GameObject.");

            if (srcGo == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.ReinitAsCopy(original.name + "(Clone)");
                ScriptableObject so = copy as ScriptableObject;
                if (so != null) so.InitMessages();
                return copy;
            }

            var map = new Dictionary<object, object>(RefComparer.Instance);
            GameObject rootClone = CloneTree(srcGo, null, map);
            rootClone.m_name = srcGo.m_name + "(Clone)";
            CopyAllFields(map);
            place(rootClone.m_transform);
            GameObject.RefreshActivation(rootClone);
            return srcComp != null ? (Object)map[srcComp] : rootClone;
        }

        void ReinitAsCopy(string newName)
        {
            m_instanceID = ++s_nextId;
            m_destroyed = false; m_destroying = false; m_name = newName;
            s_live.Add(this);
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            GameObject dst = new GameObject(src.m_name, src.m_transform is RectTransform);
            dst.m_activeSelf = src.m_activeSelf;
            dst.layer = src.layer;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            Transform st = src.m_transform, dt = dst.m_transform;
            map[st] = dt;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
            dt.m_localScale = st.m_localScale;
            RectTransform srt = st as RectTransform;
            if (srt != null) ((RectTransform)dt).CopyRectFrom(srt);
            if (parent != null) { dt.m_parent = parent; parent.m_children.Add(dt); }
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                Component copy = Component.Construct(c.GetType());
                copy.hideFlags = c.hideFlags;
                dst.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_children) CloneTree(child.m_gameObject, dt, map);
            return dst;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] CopyableFields(Type t)
        {
            FieldInfo[] result;
            if (s_fieldCache.TryGetValue(t, out result)) return result;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
            {
                if (k == typeof(Object) || k == typeof(Component) || k == typeof(Behaviour) || k == typeof(MonoBehaviour)) continue;
                // Every instance field is collected, public or private, with or without
                // SerializeField. Unity's Instantiate copies only serialized fields, so private
                // fields that Unity does not serialize are carried into the clone here but left at
                // their initial values in Unity.
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue; // events are not carried over, as in Unity
                    list.Add(f);
                }
            }
            result = list.ToArray();
            s_fieldCache[t] = result;
            return result;
        }

        static void CopyAllFields(Dictionary<object, object> map)
        {
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
            {
                Behaviour sb = pair.Key as Behaviour;
                if (sb != null) ((Behaviour)pair.Value).m_enabled = sb.m_enabled;
                if (!(pair.Key is Component) || pair.Key is Transform) continue;
                foreach (FieldInfo f in CopyableFields(pair.Key.GetType()))
                    f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
            }
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            object mapped;
            if (v is Object) return map.TryGetValue(v, out mapped) ? mapped : v;
            Array arr = v as Array;
            if (arr != null)
            {
                if (arr.GetType().GetElementType().IsValueType || arr.Rank != 1) return arr.Clone();
                Array copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            Type t = v.GetType();
            if (t.IsValueType)
            {
                FieldInfo[] refFields = StructRefFields(t);
                if (refFields.Length == 0) return v;
                foreach (FieldInfo f in refFields) f.SetValue(v, Remap(f.GetValue(v), map)); // v is a boxed copy
                return v;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)t.GetConstructor(Type.EmptyTypes).Invoke(null);
                bool remapItems = !t.GetGenericArguments()[0].IsValueType;
                foreach (object item in (IList)v) copy.Add(remapItems ? Remap(item, map) : item);
                return copy;
            }
            if (t.IsSerializable && !(v is string) && !(v is Delegate))
            {
                // A [Serializable] plain object is part of the component's data: the clone gets its own copy.
                if (map.TryGetValue(v, out mapped)) return mapped;
                object copy = s_memberwiseClone.Invoke(v, null);
                map[v] = copy;
                foreach (FieldInfo f in CopyableFields(t)) f.SetValue(copy, Remap(f.GetValue(v), map));
                return copy;
            }
            // Any other reference, such as a Dictionary or an instance of a class not marked
            // Serializable, ends up shared by the original and the clone. Unity does not serialize
            // such fields, so a Unity clone keeps what its own field initializers gave it.
            return v;
        }

        static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static readonly Dictionary<Type, FieldInfo[]> s_structCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Reference-typed fields of a struct (e.g. Navigation's Selectables), remapped one level deep.</summary>
        static FieldInfo[] StructRefFields(Type t)
        {
            FieldInfo[] result;
            if (s_structCache.TryGetValue(t, out result)) return result;
            var list = new List<FieldInfo>();
            if (!t.IsPrimitive && !t.IsEnum)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsValueType && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            result = list.ToArray();
            s_structCache[t] = result;
            return result;
        }

        sealed class RefComparer : IEqualityComparer<object>
        {
            internal static readonly RefComparer Instance = new RefComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        // ---- Finding ----
        static bool IsActiveObject(Object o)
        {
            GameObject go = o as GameObject;
            if (go != null) return go.activeInHierarchy;
            Component c = o as Component;
            if (c != null) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        internal static List<Object> Live(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (Object o in s_live.ToArray())
                if (!o.m_destroyed && type.IsInstanceOfType(o) && (includeInactive || IsActiveObject(o))) result.Add(o);
            return result;
        }

        public static Object FindObjectOfType(Type type)
        {
            List<Object> l = Live(type, false);
            return l.Count > 0 ? l[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        public static Object[] FindObjectsOfType(Type type) { return Live(type, false).ToArray(); }

        public static T[] FindObjectsOfType<T>() where T : Object { return Live(typeof(T), false).ConvertAll(o => (T)o).ToArray(); }
    }

    /// <summary>Finds and sends Unity messages (Awake, OnEnable, Update, ...) by reflection.</summary>
    internal static class Messages
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            MethodInfo m;
            if (s_cache.TryGetValue(key, out m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_cache[key] = m;
            return m;
        }

        internal static void Send(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public class ScriptableObject : Object
    {
        internal bool m_enableCalled;

        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) throw new ArgumentException(type + " has no parameterless constructor.");
            var so = (ScriptableObject)ctor.Invoke(null);
            so.InitMessages();
            return so;
        }

        internal void InitMessages()
        {
            Messages.Send(this, "Awake");
            if (m_destroyed) return;
            m_enableCalled = true;
            Messages.Send(this, "OnEnable");
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live(type, true).ToArray(); }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live(typeof(T), true).ConvertAll(o => (T)o).ToArray(); }

        /// <summary>
        /// Nothing is unloaded here, and the returned operation tracks no work; Unity frees assets
        /// that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}

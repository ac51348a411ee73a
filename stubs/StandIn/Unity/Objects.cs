// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines):
// plain, written from what the mod calls; not the real library. Messages and coroutines are driven by
// StandIn.Engine (Runtime.cs). A "prefab" is an ordinary GameObject kept under an inactive parent (or
// inactive itself): it gets no messages until Instantiate makes an active copy.
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal int m_instanceID = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        private string m_name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string v) { m_name = v ?? ""; }

        public int GetInstanceID() => m_instanceID;

        internal static bool IsDead(Object o) => (object)o == null || o.m_destroyed;

        /// <summary>Unity's rule: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsDead(a), bn = IsDead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);
        public override bool Equals(object other) => other == null ? m_destroyed : ReferenceEquals(this, other);
        public override int GetHashCode() => m_instanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        internal Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c.m_instanceID = System.Threading.Interlocked.Increment(ref s_nextId);
            return c;
        }

        /// <summary>Destroyed at the end of the frame (StandIn.Engine.Step).</summary>
        public static void Destroy(Object obj) => Engine.DestroyLater(obj);
        /// <summary>
        /// The delay t is ignored here and the object is queued like Destroy(obj), going at the end
        /// of the current frame, whereas Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>There are no scene loads here; nothing to do.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, position, rotation);

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var c in Engine.Live<T>()) return c;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(Engine.Live<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components)
            {
                if (t == typeof(Transform)) continue;
                if (t == typeof(RectTransform)) { EnsureRectTransform(); continue; }
                AddComponent(t);
            }
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Engine.Refresh(this);
        }

        /// <summary>Swaps the plain Transform for a RectTransform keeping pose and hierarchy (uGUI objects).</summary>
        internal RectTransform EnsureRectTransform()
        {
            if (m_transform is RectTransform rt) return rt;
            var old = m_transform;
            rt = new RectTransform();
            rt.m_gameObject = this;
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var c in old.m_children) { rt.m_children.Add(c); c.m_parent = rt; }
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
            return rt;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return EnsureRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Refresh(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components)
                if (!c.m_destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var t in GetComponentsInChildren<T>(includeInactive)) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.m_components)
                if (!c.m_destroyed && c is T t) list.Add(t);
            foreach (var child in go.m_transform.m_children.ToArray())
                Collect(child.m_gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) list.AddRange(t.m_gameObject.GetComponents<T>());
            return list.ToArray();
        }

    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        // Engine state: Awake called, OnEnable called (and no OnDisable since), Start called.
        internal bool m_awoken, m_enabledState, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string v) { if (m_gameObject != null) m_gameObject.name = v; else base.SetName(v); }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        /// <summary>OnEnable/OnDisable follow changes while the GameObject is active.</summary>
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!m_destroyed) Engine.Refresh(this);
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once up to its first yield; the engine resumes it (Unity semantics).</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A running routine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_resumeAt;
        internal int m_yieldFrame, m_yieldFixed;
        internal bool m_done;
        internal Coroutine() { }
    }
}

/*
 * Stand-in for Unity's GameObject, Component, Behaviour, MonoBehaviour and RequireComponent:
 * objects holding components (the Transform first), activation with Awake/OnEnable through
 * HostLoop, and the GetComponent family with Unity's active/inactive rules.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : System.Attribute
    {
        public System.Type m_Type0;
        public RequireComponent(System.Type a) { m_Type0 = a; }
    }

    public sealed class GameObject : Object
    {
        [System.NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [System.NonSerialized] internal bool m_activeSelf = true;

        public GameObject(string name) { u_name = name; Attach(new Transform()); }
        public GameObject(string name, params System.Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        private GameObject(string name, int bare) { u_name = name; }
        // A GameObject without a Transform yet, for Instantiate to fill.
        internal static GameObject Bare(string name) => new GameObject(name, 0);

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t is not null; t = t.m_parent)
                    if (!t.u_go.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (u_destroyed || value == m_activeSelf) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            // Deactivating sends no OnDisable here, unlike Unity, which calls OnDisable on enabled
            // behaviours that leave the active hierarchy.
            if (!was && activeInHierarchy) HostLoop.Wake(this);
        }

        internal void Attach(Component c)
        {
            c.u_go = this;
            m_components.Add(c);
            HostLoop.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(System.Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return transform as RectTransform ?? ToRect();
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) is null) AddComponent(r.m_Type0);
            var c = (Component)System.Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) HostLoop.WakeOne(mb);
            return c;
        }

        // Unity swaps the Transform for a RectTransform when a UI component asks for one.
        private RectTransform ToRect()
        {
            var old = transform;
            var rt = new RectTransform { u_go = this, m_lp = old.m_lp, m_lr = old.m_lr, m_ls = old.m_ls, m_parent = old.m_parent };
            if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var ch in old.m_children) { ch.m_parent = rt; rt.m_children.Add(ch); }
            old.m_children.Clear();
            m_components[0] = rt;
            old.u_destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T t) return t;
            return default;
        }
        public Component GetComponent(System.Type type)
        {
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => First(Collect<T>(true, includeInactive));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(true, includeInactive).ToArray();

        private static T First<T>(List<T> list) => list.Count > 0 ? list[0] : default;
        private List<T> Collect<T>(bool deep, bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Walk(this, list, deep, includeInactive);
            return list;
        }
        private static void Walk<T>(GameObject go, List<T> list, bool deep, bool includeInactive)
        {
            foreach (var c in go.m_components)
                if (c is T t) list.Add(t);
            if (!deep) return;
            foreach (var ch in go.transform.m_children)
                if (includeInactive || ch.u_go.m_activeSelf) Walk(ch.u_go, list, true, includeInactive);
        }
    }

    public class Component : Object
    {
        [System.NonSerialized] internal GameObject u_go;
        public GameObject gameObject => u_go;
        public Transform transform => u_go.transform;
        internal override string HostGetName() => u_go is not null ? u_go.u_name : u_name;
        internal override void HostSetName(string value) { if (u_go is not null) u_go.u_name = value; }

        public T GetComponent<T>() => u_go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => u_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => u_go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                // Setting enabled to false sends no OnDisable in this stub, unlike Unity.
                if (value && this is MonoBehaviour mb && mb.u_awoken && !u_destroyed && u_go.activeInHierarchy)
                    HostLoop.Send(mb, HostLoop.OnEnableMsg);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && u_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [System.NonSerialized] internal bool u_awoken, u_started;
    }
}

/*
 * Stand-in for Unity's UnityEngine.Object: instance ids, fake null after destruction (== / != /
 * implicit bool), Destroy / DestroyImmediate / Instantiate / Find*, plus ScriptableObject,
 * Resources and FindObjectsSortMode. Every object is kept in a registry until destroyed.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> u_all = new List<Object>();
        [System.NonSerialized] private int m_id;
        [System.NonSerialized] internal bool u_destroyed, u_dying;
        [System.NonSerialized] internal string u_name = "";

        public Object() { HostRegister(); }
        internal void HostRegister() { m_id = ++s_nextId; u_all.Add(this); }

        public string name { get => HostGetName(); set => HostSetName(value); }
        internal virtual string HostGetName() => u_name;
        internal virtual void HostSetName(string value) => u_name = value;
        public int GetInstanceID() => m_id;

        // Unity's rule: a real null and a destroyed object compare equal; two live objects by identity.
        private static bool Same(Object a, Object b)
        {
            if ((object)a == null) return (object)b == null || b.u_destroyed;
            if ((object)b == null) return a.u_destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => (object)o != null && !o.u_destroyed;
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && u_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => u_destroyed ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => HostLoop.QueueDestroy(obj, 0f);
        /// <summary>
        /// allowDestroyingAssets is ignored and DestroyNow runs regardless. Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => HostLoop.DestroyNow(obj);
        /// <summary>
        /// Does nothing here. In Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            ObjectCopy.Instantiate(original, parent, false, null, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            ObjectCopy.Instantiate(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            ObjectCopy.Instantiate(original, null, false, position, rotation);

        // Scene objects only: components and GameObjects must be active in the hierarchy.
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in u_all)
                if (o is T t && InScene(o)) return t;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in u_all)
                if (o is T t && InScene(o)) list.Add(t);
            return list.ToArray();
        }
        private static bool InScene(Object o) => !o.u_destroyed && o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.u_go.activeInHierarchy,
            _ => true,
        };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(System.Type type)
        {
            var so = (ScriptableObject)System.Activator.CreateInstance(type, true);
            HostLoop.Send(so, HostLoop.AwakeMsg);
            HostLoop.Send(so, HostLoop.OnEnableMsg);
            return so;
        }
    }

    public static class Resources
    {
        // Everything loaded: scene objects, prefabs and assets, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.u_all)
                if (o is T t && !o.u_destroyed) list.Add(t);
            return list.ToArray();
        }
    }
}

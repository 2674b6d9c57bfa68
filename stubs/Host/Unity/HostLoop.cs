/*
 * Stand-in for Unity's player loop and Time. HostLoop.Frame(dt) runs one frame: Start for new
 * behaviours, the fixed steps that are due (FixedUpdate, then rigidbody integration with gravity
 * and a ground at y = 0), Start again for anything new, Update, LateUpdate, then the end-of-frame
 * Destroy queue. Messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDestroy) are
 * found by reflection at any access level and cached per type. PrefabRoot is the inactive holder
 * for prefabs, so they never get messages.
 */
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// Time.fixedDeltaTime is fixed at 0.02 here, unlike Unity, where scripts can set it.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class HostLoop
    {
        internal const int AwakeMsg = 0, OnEnableMsg = 1, StartMsg = 2, UpdateMsg = 3, LateUpdateMsg = 4, FixedUpdateMsg = 5, OnDestroyMsg = 6;
        private static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnDestroy" };
        private static readonly Dictionary<System.Type, MethodInfo[]> s_messages = new Dictionary<System.Type, MethodInfo[]>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        private static readonly List<(Object obj, double due)> s_destroyQueue = new List<(Object, double)>();
        private static double s_time, s_fixedTime;
        private static int s_dead;
        private static GameObject s_prefabRoot;

        internal const float Gravity = 9.81f;

        // Inactive holder object: prefabs parented here never wake.
        public static GameObject PrefabRoot
        {
            get
            {
                if (s_prefabRoot is null)
                {
                    s_prefabRoot = new GameObject("HostPrefabs");
                    s_prefabRoot.SetActive(false);
                }
                return s_prefabRoot;
            }
        }

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            s_time += dt;
            Time.time = (float)s_time;
            RunStarts();
            float fdt = Time.fixedDeltaTime;
            // There is no cap on catch-up steps, so a dt of 1 runs 50 fixed steps, unlike Unity,
            // which limits a frame's fixed steps through Time.maximumDeltaTime. With dt 0.05 from
            // a fresh start, steps end at 0.02 and 0.04, and the next one (0.06) waits for a later
            // frame.
            while (s_fixedTime + fdt <= s_time + 1e-6)
            {
                s_fixedTime += fdt;
                Time.fixedTime = (float)s_fixedTime;
                Time.deltaTime = fdt;   // as in Unity, deltaTime reads the fixed step inside FixedUpdate
                Call(FixedUpdateMsg);
                Integrate(fdt);
            }
            Time.deltaTime = dt;
            RunStarts();
            Call(UpdateMsg);
            Call(LateUpdateMsg);
            FlushDestroys();
        }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            else if (c is Rigidbody rb) s_bodies.Add(rb);
        }

        private static MethodInfo[] Messages(System.Type type)
        {
            if (s_messages.TryGetValue(type, out var ms)) return ms;
            ms = new MethodInfo[Names.Length];
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (int i = 0; i < Names.Length; i++)
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    if (t.GetMethod(Names[i], flags, null, System.Type.EmptyTypes, null) is MethodInfo m) { ms[i] = m; break; }
            return s_messages[type] = ms;
        }

        internal static void Send(object target, int msg)
        {
            var m = Messages(target.GetType())[msg];
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Console.Out.WriteLine(e.InnerException); }
        }

        private static bool Live(MonoBehaviour b) => !b.u_destroyed && b.enabled && b.u_go.activeInHierarchy;

        private static void RunStarts()
        {
            foreach (var b in s_behaviours.ToArray())
                if (!b.u_started && b.u_awoken && Live(b))
                {
                    b.u_started = true;
                    Send(b, StartMsg);
                }
        }

        private static void Call(int msg)
        {
            foreach (var b in s_behaviours.ToArray())
                if (Messages(b.GetType())[msg] != null && b.u_started && Live(b)) Send(b, msg);
        }

        // The object just became active in the hierarchy: Awake (first time) and OnEnable down the tree.
        internal static void Wake(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb) WakeOne(mb);
            foreach (var ch in go.transform.m_children.ToArray())
                if (ch.u_go.m_activeSelf && !ch.u_go.u_destroyed) Wake(ch.u_go);
        }

        internal static void WakeOne(MonoBehaviour mb)
        {
            if (mb.u_destroyed || !mb.u_go.activeInHierarchy) return;
            if (!mb.u_awoken)
            {
                mb.u_awoken = true;
                Send(mb, AwakeMsg);
            }
            if (mb.enabled && !mb.u_destroyed && mb.u_go.activeInHierarchy) Send(mb, OnEnableMsg);
        }

        private static void Integrate(float dt)
        {
            // This is explicit Euler integration only, unlike Unity's physics engine: there are no
            // colliders, drag or rotation, and the only contact is the floor at y = 0 for gravity
            // bodies. For example, a body at rest at y = 1 gets v.y = -0.1962 and y = 0.996076
            // after one 0.02 step.
            foreach (var rb in s_bodies.ToArray())
            {
                if (rb.u_destroyed || rb.isKinematic || !rb.u_go.activeInHierarchy) continue;
                var v = rb.linearVelocity;
                if (rb.useGravity) v.y -= Gravity * dt;
                var p = rb.position + v * dt;
                if (rb.useGravity && p.y < 0f)
                {
                    p.y = 0f;
                    if (v.y < 0f) v.y = 0f;
                }
                rb.linearVelocity = v;
                rb.position = p;
            }
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if ((object)obj != null && !obj.u_destroyed) s_destroyQueue.Add((obj, s_time + t));
        }

        private static void FlushDestroys()
        {
            // OnDestroy may queue more; those due now go in the same flush.
            for (int round = 0; round < 16; round++)
            {
                var due = s_destroyQueue.FindAll(e => e.due <= s_time + 1e-9);
                if (due.Count == 0) break;
                s_destroyQueue.RemoveAll(e => e.due <= s_time + 1e-9);
                foreach (var e in due) DestroyNow(e.obj);
            }
            if (s_dead == 0) return;
            s_dead = 0;
            s_behaviours.RemoveAll(b => b.u_destroyed);
            s_bodies.RemoveAll(b => b.u_destroyed);
            Object.u_all.RemoveAll(o => o.u_destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.u_destroyed || obj.u_dying) return;
            switch (obj)
            {
                case GameObject go:
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    DestroyTree(go);
                    break;
                case Transform t:
                    System.Console.Out.WriteLine($"Can't destroy Transform component of '{t.name}'. Destroy the game object instead.");
                    break;
                case Component c:
                    Kill(c);
                    c.u_go.m_components.Remove(c);
                    break;
                default:
                    obj.u_destroyed = true;
                    s_dead++;
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            go.u_dying = true;
            foreach (var c in go.m_components.ToArray()) Kill(c);
            foreach (var ch in go.transform.m_children.ToArray()) DestroyTree(ch.u_go);
            go.u_destroyed = true;
            s_dead++;
        }

        // OnDestroy only for behaviours that were awoken.
        private static void Kill(Component c)
        {
            if (c.u_destroyed || c.u_dying) return;
            c.u_dying = true;
            // No OnDisable is sent before OnDestroy here, unlike Unity, which disables an enabled,
            // active behaviour before destroying it.
            if (c is MonoBehaviour mb && mb.u_awoken) Send(mb, OnDestroyMsg);
            c.u_destroyed = true;
            s_dead++;
        }
    }
}

/*
 * Stand-in for Unity's Object.Instantiate copy. A GameObject (or a component's GameObject) is
 * copied with its whole hierarchy; each component's fields down its class chain are copied the
 * way Unity serialises them: references to objects inside the copied hierarchy point at the
 * copies, [Serializable] classes, arrays and List<T> are copied deeply, Dictionary<string,string>
 * is re-created, structs go by value; [NonSerialized] and delegate fields, and fields of other
 * types, keep the fresh component's own value. The copy then wakes if it is active in hierarchy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCopy
    {
        private static readonly object Keep = new object();
        private static readonly Dictionary<System.Type, FieldInfo[]> s_fields = new Dictionary<System.Type, FieldInfo[]>();
        private static readonly Dictionary<System.Type, bool> s_deepStruct = new Dictionary<System.Type, bool>();
        private const int MaxDepth = 10;

        internal static T Instantiate<T>(T original, Transform parent, bool stays, Vector3? pos, Quaternion rot) where T : Object
        {
            if ((object)original == null || original.u_destroyed)
                throw new System.ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.u_go;
            if (src is null) return (T)CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var root = Build(src, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map, 0);
            root.u_name = src.u_name + "(Clone)";

            Transform t = root.transform, st = src.transform;
            if (parent != null)
            {
                t.m_parent = parent;
                parent.m_children.Add(t);
            }
            if (pos.HasValue)
            {
                t.position = pos.Value;
                t.rotation = rot;
            }
            else if (parent == null || stays)
            {
                t.position = st.position;
                t.rotation = st.rotation;
                if (parent != null) t.m_ls = Transform.Div(st.lossyScale, parent.lossyScale);
            }
            if (root.activeInHierarchy) HostLoop.Wake(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        private static GameObject Build(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = GameObject.Bare(src.u_name);
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (var c in src.m_components)
            {
                var d = (Component)System.Activator.CreateInstance(c.GetType(), true);
                go.Attach(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var ch in src.transform.m_children)
            {
                var cg = Build(ch.u_go, map, pairs);
                cg.transform.m_parent = go.transform;
                go.transform.m_children.Add(cg.transform);
            }
            return go;
        }

        // Materials, meshes, textures, ScriptableObjects...: a single object, no hierarchy.
        private static Object CloneAsset(Object o)
        {
            Object c;
            if (o is Material m) c = new Material(m);
            else
            {
                c = (Object)New(o.GetType());
                if (c.GetInstanceID() == 0) c.HostRegister();
                CopyFields(o, c, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), 0);
            }
            c.u_name = o.u_name + "(Clone)";
            if (c is ScriptableObject)
            {
                HostLoop.Send(c, HostLoop.AwakeMsg);
                HostLoop.Send(c, HostLoop.OnEnableMsg);
            }
            return c;
        }

        private static object New(System.Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null
                ? System.Activator.CreateInstance(t, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);

        // Instance fields down the class chain, stopping at Component / Object.
        private static FieldInfo[] Fields(System.Type type)
        {
            if (s_fields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object) && t != typeof(System.ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(flags))
                    if (!f.IsDefined(typeof(System.NonSerializedAttribute), false) && !typeof(System.Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = Clone(f.GetValue(src), map, depth);
                if (v != Keep) f.SetValue(dst, v);
            }
        }

        private static bool Serializable(System.Type t) =>
            t.IsDefined(typeof(System.SerializableAttribute), false) && t.Assembly != typeof(object).Assembly
            && !typeof(System.Delegate).IsAssignableFrom(t);

        private static bool Copyable(System.Type t) =>
            t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || Serializable(t);

        private static bool DeepStruct(System.Type t)
        {
            if (s_deepStruct.TryGetValue(t, out var deep)) return deep;
            s_deepStruct[t] = false;
            foreach (var f in Fields(t))
            {
                var ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                if (!ft.IsValueType || DeepStruct(ft)) { deep = true; break; }
            }
            return s_deepStruct[t] = deep;
        }

        private static object Clone(object v, Dictionary<object, object> map, int depth)
        {
            // A null field of a [Serializable] class stays null in this copy, unlike Unity, which
            // fills it with a new instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            // Any struct is copied here, unlike Unity, which serialises only [Serializable] custom
            // structs and leaves other struct fields at the fresh component's value.
            if (t.IsValueType)
            {
                // v is a fresh box: its fields can be replaced in place.
                if (DeepStruct(t) && depth < MaxDepth) CopyFields(v, v, map, depth + 1);
                return v;
            }
            if (depth >= MaxDepth) return Keep;
            if (v is System.Array a)
            {
                var e = t.GetElementType();
                if (!Copyable(e)) return Keep;
                var r = System.Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Value(Clone(a.GetValue(i), map, depth + 1)), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!Copyable(t.GetGenericArguments()[0])) return Keep;
                var r = (IList)System.Activator.CreateInstance(t);
                foreach (var x in (IList)v) r.Add(Value(Clone(x, map, depth + 1)));
                return r;
            }
            // The dictionary is copied here, unlike Unity, which does not serialise dictionaries,
            // so there the copy keeps the fresh component's own value.
            if (v is Dictionary<string, string> d) return new Dictionary<string, string>(d);
            if (!Serializable(t)) return Keep;
            var n = New(t);
            CopyFields(v, n, map, depth + 1);
            return n;
        }

        private static object Value(object v) => v == Keep ? null : v;
    }
}

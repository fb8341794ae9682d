// Stand-in for the Unity engine: Object.Instantiate. A deep copy of the game object tree and its
// components: fields are copied (not [NonSerialized] ones), references into the copied tree point
// to the copies (plain fields, arrays and List<T>), [Serializable] classes are copied too.
// Delegates and other .NET collections are not copied: the copy keeps its own, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Clone
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, List<FieldInfo>> fields = new Dictionary<Type, List<FieldInfo>>();
        static readonly object Keep = new object();

        internal static Object Make(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                Object copy = original.CloneSelf();
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = Shell(src, map);
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map);
            Transform rt = root.transform;
            rt.m_parent = null;
            root.m_name = src.m_name + "(Clone)";
            Transform st = src.transform;
            if (parent != null)
            {
                rt.Attach(parent);
                if (at == null && worldStays)
                {
                    rt.position = st.position; rt.rotation = st.rotation;
                }
            }
            if (at != null) { rt.position = at.Value.pos; rt.rotation = at.Value.rot; }
            root.Sync();
            return (Object)map[original];
        }

        // The copied game objects and their components, fields not yet filled.
        static GameObject Shell(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.m_name, src.comps[0] is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.active = src.active; go.layer = src.layer; go.tag = src.tag;
            map[src] = go;
            map[src.comps[0]] = go.comps[0];
            for (int i = 1; i < src.comps.Count; i++)
            {
                var c = (Component)Activator.CreateInstance(src.comps[i].GetType(), true);
                c.go = go;
                go.comps.Add(c);
                map[src.comps[i]] = c;
            }
            foreach (Transform ch in src.transform.m_children)
            {
                GameObject cg = Shell(ch.go, map);
                cg.transform.m_parent = go.transform;
                go.transform.m_children.Add(cg.transform);
            }
            return go;
        }

        static List<FieldInfo> Fields(Type t)
        {
            if (fields.TryGetValue(t, out var l)) return l;
            l = new List<FieldInfo>();
            for (Type b = t; b != null && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(Inst))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && !f.IsLiteral) l.Add(f);
            return fields[t] = l;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Transform) && f.Name == "m_parent") continue;
                object v = Value(f.GetValue(from), map);
                if (v != Keep) f.SetValue(to, v);
            }
        }

        static object Value(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out object done)) return done;
            Type t = v.GetType();
            if (v is Object) return v;
            if (v is Array a)
            {
                var c = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = c;
                for (int i = 0; i < a.Length; i++) c.SetValue(Elem(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(t);
                map[v] = c;
                foreach (object e in (IList)v) c.Add(Elem(e, map));
                return c;
            }
            if (typeof(Delegate).IsAssignableFrom(t) || t.Namespace != null && t.Namespace.StartsWith("System")) return Keep;
            // An object whose class lacks [Serializable] is shared by the original and the copy
            // here. Unity does not serialize such fields, so its clone never receives the
            // original's object.
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object o = Activator.CreateInstance(t, true);
            // Fields that point to the same [Serializable] object end up sharing one copy here.
            // Unity serializes such objects by value, so each field gets its own copy.
            map[v] = o;
            CopyFields(v, o, map);
            return o;
        }

        static object Elem(object v, Dictionary<object, object> map)
        {
            object c = Value(v, map);
            return c == Keep ? v : c;
        }
    }
}

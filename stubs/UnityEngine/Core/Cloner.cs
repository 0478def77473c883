// Stand-in for Unity's serialization as Instantiate uses it (working): clones objects and hierarchies, fills serialized defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Game fields are copied when Unity would serialize them (public or [SerializeField], not [NonSerialized], of a
    // serializable type). Fields declared by the stand-ins are all copied except [NonSerialized] ones.
    internal static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_GameObject;
            if ((object)srcRoot == null)
            {
                var copy = (Object)New(original.GetType());
                if (copy.m_InstanceID == 0) copy.m_InstanceID = Object.NextId();   // made without its constructor
                map[original] = copy;
                CopyFields(copy, original, map, 0);
                copy.m_Name = original.m_Name + "(Clone)";
                if (copy is ScriptableObject so) EngineLoop.Awaken(so);
                return copy;
            }

            var gos = EngineLoop.Subtree(srcRoot);
            var pairs = new List<(Component src, Component dst)>();
            foreach (var g in gos)
            {
                var n = new GameObject(g.m_Name) { layer = g.layer, tag = g.tag, isStatic = g.isStatic, hideFlags = g.hideFlags };
                n.m_ActiveSelf = g.m_ActiveSelf;
                if (g.m_Transform.GetType() != typeof(Transform)) EngineLoop.AddComponent(n, g.m_Transform.GetType());
                map[g] = n;
                map[g.m_Transform] = n.m_Transform;
                pairs.Add((g.m_Transform, n.m_Transform));
                if (!ReferenceEquals(g, srcRoot)) n.m_Transform.SetParentCore((Transform)map[g.m_Transform.m_Parent], false);
            }
            foreach (var g in gos)
            {
                var n = (GameObject)map[g];
                foreach (var c in g.m_Components)
                {
                    if (c is Transform || c.m_Destroyed) continue;
                    var nc = EngineLoop.CreateComponent(n, c.GetType());
                    map[c] = nc;
                    pairs.Add((c, nc));
                }
            }
            foreach (var (src, dst) in pairs) CopyFields(dst, src, map, 0);

            var root = (GameObject)map[srcRoot];
            root.m_Name = srcRoot.m_Name + "(Clone)";
            Transform rt = root.m_Transform, st = srcRoot.m_Transform;
            if ((object)parent != null && !worldPositionStays && !hasPose) rt.SetParentCore(parent, false);
            else
            {
                rt.localPosition = st.position; rt.localRotation = st.rotation; rt.localScale = st.lossyScale;
                if ((object)parent != null) rt.SetParentCore(parent, true);
            }
            if (hasPose) { rt.position = position; rt.rotation = rotation; }

            foreach (var g in gos)
                foreach (var c in ((GameObject)map[g]).m_Components.ToArray()) EngineLoop.Activate(c);
            return map[original];
        }

        internal static FieldInfo[] SerializedFields(Type t)
        {
            if (s_Fields.TryGetValue(t, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var cur = t; cur != null && cur != typeof(object) && cur != typeof(Object); cur = cur.BaseType)
                foreach (var f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) list.Add(f);
            return s_Fields[t] = list.ToArray();
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.DeclaringType.Assembly == s_Engine) return true;
            if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) return false;
            return IsSerializableType(f.FieldType);
        }

        static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementType(t.GetElementType());
            if (IsList(t)) return IsElementType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer || t.IsAbstract) return false;
            if (t.Assembly == s_Engine && t.IsValueType) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        static bool IsElementType(Type t) => !t.IsArray && !IsList(t) && IsSerializableType(t);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        static void CopyFields(object dst, object src, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is MemberInfo) return v;
            if (v is Delegate d) return Remap(d, map);
            // Values nested more than eight levels deep are not copied: reference types come back
            // null, and structs are returned without their fields being copied in turn. Unity
            // stops instead at its serialization depth limit of ten levels of nested classes.
            if (depth > 8) return t.IsValueType ? v : null;
            if (v is Array a && t.GetArrayRank() == 1)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (IsList(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (t.IsValueType)
            {
                if (t.Assembly != s_Engine) CopyFields(v, v, map, depth + 1);   // v is a fresh box
                return v;
            }
            if (v is IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) copy[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                return copy;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System"))
            {
                var copy = New(t);
                CopyFields(copy, v, map, depth + 1);
                return copy;
            }
            return v;
        }

        // Listeners on objects inside the cloned hierarchy are pointed at their clones.
        static Delegate Remap(Delegate d, Dictionary<Object, Object> map)
        {
            var parts = d.GetInvocationList();
            bool changed = false;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Target is Object o && map.TryGetValue(o, out var n))
                {
                    parts[i] = Delegate.CreateDelegate(parts[i].GetType(), n, parts[i].Method);
                    changed = true;
                }
            return changed ? Delegate.Combine(parts) : d;
        }

        // What Unity's loader does for a new object: serialized strings, arrays, lists and serializable classes are never null.
        internal static void FillDefaults(object o, int depth)
        {
            if (depth > 6) return;
            foreach (var f in SerializedFields(o.GetType()))
            {
                if (f.DeclaringType.Assembly == s_Engine) continue;
                var t = f.FieldType;
                object v = f.GetValue(o);
                if (v == null)
                {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (IsList(t)) v = Activator.CreateInstance(t);
                    else if (!t.IsValueType && !typeof(Object).IsAssignableFrom(t)) v = New(t);
                    else continue;
                    f.SetValue(o, v);
                }
                if (!t.IsValueType && !t.IsArray && !IsList(t) && t != typeof(string) && !(v is Object)) FillDefaults(v, depth + 1);
            }
        }
    }
}

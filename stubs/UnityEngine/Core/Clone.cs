// Stand-in for Unity's serialization-based Object.Instantiate: a GameObject hierarchy is cloned with
// its components; serialized fields are copied by reflection, references into the cloned hierarchy
// are remapped to the clone's objects, other Object references are kept, [Serializable] plain
// classes/structs and arrays/lists are deep-copied. Non-serialized fields keep the defaults of the
// clone's constructor. Fields declared by the stand-in types themselves (stubs) stand for native
// engine state and are all copied, containers deep-copied, other references shared.
#pragma warning disable SYSLIB0050 // TypeAttributes.Serializable is how [Serializable] is read
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Clone
    {
        static readonly Assembly s_StubAsm = typeof(Object).Assembly;
        static readonly Dictionary<(Type, bool), FieldInfo[]> s_Fields = new Dictionary<(Type, bool), FieldInfo[]>();
        const int MaxDepth = 10;

        static bool IsCoreBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(object) || t == typeof(ValueType);

        /// <summary>Fields copied by Instantiate (forClone) or written by JsonUtility (Unity's rules only).</summary>
        internal static FieldInfo[] Fields(Type type, bool forClone)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue((type, forClone), out FieldInfo[] r)) return r;
                var l = new List<FieldInfo>();
                var chain = new List<Type>();
                for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType) chain.Insert(0, t);
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        bool engine = forClone && t.Assembly == s_StubAsm;
                        if (engine)
                        {
                            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        }
                        else
                        {
                            if (f.IsInitOnly) continue;
                            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                            if (!IsSerializable(f.FieldType)) continue;
                        }
                        l.Add(f);
                    }
                r = l.ToArray();
                s_Fields[(type, forClone)] = r;
                return r;
            }
        }

        internal static bool IsEngineField(FieldInfo f) => f.DeclaringType.Assembly == s_StubAsm;

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>Unity's serializable field types.</summary>
        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElement(t.GetElementType());
            if (IsList(t)) return IsElement(t.GetGenericArguments()[0]);
            if (t.IsInterface || t.IsAbstract || t.IsPointer || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_StubAsm) return t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0;
            if (t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System"))) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }
        static bool IsElement(Type t) => !t.IsArray && !IsList(t) && IsSerializable(t);

        internal static object New(Type t)
        {
            object o;
            try { o = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { o = RuntimeHelpers.GetUninitializedObject(t); }
            if (o is Object uo && uo.m_InstanceID == 0) uo.m_InstanceID = Object.NewInstanceID();
            return o;
        }

        /// <summary>Copies the fields of src onto dst (same type).</summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            if (src is ISerializationCallbackReceiver before) before.OnBeforeSerialize();
            foreach (FieldInfo f in Fields(src.GetType(), true))
            {
                bool engine = IsEngineField(f);
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth, engine));
            }
            if (dst is ISerializationCallbackReceiver after) after.OnAfterDeserialize();
        }

        static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, bool engine)
        {
            if (v == null) return engine ? null : DefaultFor(declared, depth);
            Type vt = v.GetType();
            if (v is Object o) return map != null && map.TryGetValue(o, out Object r) ? r : o;
            if (vt.IsPrimitive || vt.IsEnum || v is string || v is Delegate) return v;
            if (vt.IsArray)
            {
                var src = (Array)v;
                Type et = vt.GetElementType();
                Array dst = Array.CreateInstance(et, src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(CopyValue(src.GetValue(i), et, map, depth + 1, engine), i);
                return dst;
            }
            if (IsList(vt))
            {
                var src = (IList)v;
                Type et = vt.GetGenericArguments()[0];
                var dst = (IList)Activator.CreateInstance(vt, src.Count);
                foreach (object e in src) dst.Add(CopyValue(e, et, map, depth + 1, engine));
                return dst;
            }
            if (engine && v is IDictionary dict && vt.IsGenericType)
            {
                var dst = (IDictionary)Activator.CreateInstance(vt);
                foreach (DictionaryEntry e in dict) dst[e.Key] = CopyValue(e.Value, typeof(object), map, depth + 1, true);
                return dst;
            }
            if (vt.IsValueType)
            {
                if (vt.Assembly == s_StubAsm || vt.Assembly == typeof(object).Assembly) return v;
                object box = Activator.CreateInstance(vt);
                if (depth < MaxDepth) CopyFields(v, box, map, depth + 1);
                return box;
            }
            bool deep = IsSerializable(vt) && !(vt.Namespace != null && vt.Namespace.StartsWith("System"));
            if (!deep) return engine ? v : null;
            if (depth >= MaxDepth) return null;
            // The copy takes the value's runtime type, so a derived object held in a field, array
            // or list declared as its base class stays derived in the clone. Unity's serializer,
            // for fields without SerializeReference, rebuilds it as the declared type and drops
            // the derived fields.
            object copy = New(vt);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }

        // Unity's serializer never leaves a serialized string, array, list or plain class null.
        static object DefaultFor(Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsList(t)) return Activator.CreateInstance(t);
            if (t.IsClass && !typeof(Object).IsAssignableFrom(t) && IsSerializable(t) && depth < MaxDepth)
            {
                object o = New(t);
                return o;
            }
            return null;
        }

        // ---- Instantiate -----------------------------------------------------------------------
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go: return CloneGameObject(go, parent, worldStays, pos, rot, out _);
                case Component c:
                    CloneGameObject(c.m_GO, parent, worldStays, pos, rot, out var map);
                    return map[c];
                case ScriptableObject so:
                {
                    var copy = (ScriptableObject)New(so.GetType());
                    CopyFields(so, copy, null, 0);
                    copy.m_Name = so.m_Name + "(Clone)";
                    Engine.WakeScriptableObject(copy);
                    return copy;
                }
                default:
                {
                    var copy = (Object)New(original.GetType());
                    CopyFields(original, copy, null, 0);
                    copy.m_Name = original.m_Name + "(Clone)";
                    return copy;
                }
            }
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var comps = new List<(Component s, Component d)>();
            GameObject root = CloneTree(src, map, comps);
            foreach (var (s, d) in comps) CopyFields(s, d, map, 0);
            root.m_Name = src.m_Name + "(Clone)";

            Transform t = root.m_Transform, st = src.m_Transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                else if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            else if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (st.m_Parent != null) { t.position = st.position; t.rotation = st.rotation; }
            Engine.RefreshHierarchy(root);
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> comps)
        {
            Transform st = src.m_Transform;
            var go = new GameObject(src.m_Name, st.GetType(), false) { layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            go.m_ActiveSelf = src.m_ActiveSelf;
            Transform t = go.m_Transform;
            map[src] = go;
            map[st] = t;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            if (st is RectTransform) CopyFields(st, t, null, 0);
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component sc = src.m_Components[i];
                if (sc.m_Destroyed) continue;
                var c = (Component)New(sc.GetType());
                c.m_GO = go;
                if (sc is Behaviour sb) ((Behaviour)c).m_Enabled = sb.m_Enabled;
                go.m_Components.Add(c);
                map[sc] = c;
                comps.Add((sc, c));
            }
            foreach (Transform ch in st.m_Children)
            {
                GameObject cc = CloneTree(ch.m_GO, map, comps);
                cc.m_Transform.m_Parent = t;
                t.m_Children.Add(cc.m_Transform);
            }
            return go;
        }
    }
}

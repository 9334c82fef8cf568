// Stand-in for UnityEngine.Object: instance ids, names, "fake null" after Destroy, deferred Destroy,
// Instantiate (cloning a GameObject hierarchy with its serialized fields), DontDestroyOnLoad and
// FindObject(s)OfType. The engine's bookkeeping lives in Engine (Engine.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = NewInstanceID();
        internal static int NewInstanceID() => System.Threading.Interlocked.Increment(ref s_NextId);
        internal string m_Name = "";
        internal bool m_Destroyed;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;

        static bool IsNullish(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNullish(x), yn = IsNullish(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNullish(exists);

        public override bool Equals(object other)
        {
            if (other == null) return m_Destroyed;
            Object o = other as Object;
            if (ReferenceEquals(o, null)) return false;
            return this == o;
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction -------------------------------------------------------------------
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNullish(obj)) return;
            Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNullish(obj)) return;
            // The allowDestroyingAssets argument is ignored in this stub, so assets are destroyed
            // like scene objects, unlike Unity, which refuses to destroy an asset unless that flag
            // is true.
            Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNullish(go)) return;
            // A child object, or a component on one, moves its whole root to the kept set in this
            // stub, unlike Unity, which warns that this only works for root GameObjects.
            Engine.MoveToDontDestroy(go.transform.root.gameObject);
        }

        // ---- instantiation -----------------------------------------------------------------
        public static Object Instantiate(Object original) => Clone.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Clone.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Clone.Instantiate(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Clone.Instantiate(original, parent, false, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone.Instantiate(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone.Instantiate(original, parent, false, position, rotation);

        // ---- finding (live scene objects only; assets are skipped) --------------------------
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            List<Object> l = Engine.FindAll(type, includeInactive, true);
            return l.Count > 0 ? l[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> l = Engine.FindAll(typeof(T), includeInactive, false);
            T[] r = new T[l.Count];
            for (int i = 0; i < r.Length; i++) r[i] = (T)l[i];
            return r;
        }
        public static Object[] FindObjectsOfType(Type type) => Engine.FindAll(type, false, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Engine.FindAll(type, includeInactive, false).ToArray();
    }
}

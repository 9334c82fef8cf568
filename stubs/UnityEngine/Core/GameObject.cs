// Stand-in for UnityEngine's GameObject and Component: a GameObject holds its components (a Transform
// first), its active flag, layer, tag and scene; component lookups search the real hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_Asset;              // part of a prefab asset: no messages, no scene
        internal SceneData m_Scene;         // scene of this object (kept for the whole subtree)
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null, false) { }
        public GameObject(string name, params Type[] components) : this(name, null, false)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool asset)
        {
            m_Name = name ?? "";
            m_Asset = asset;
            m_Transform = (Transform)Activator.CreateInstance(transformType ?? typeof(Transform), true);
            m_Transform.m_GO = this;
            m_Components.Add(m_Transform);
            m_Scene = asset ? null : Engine.SceneForNewObjects();
            Engine.RegisterGameObject(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GO.m_ActiveSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// Any int is stored as the layer here, unlike Unity, which logs an error for a layer
        /// outside the range 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is accepted as the tag here, and null becomes "Untagged", unlike Unity, which
        /// throws for a tag not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public Scene scene => new Scene(m_Scene);
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            Engine.RefreshHierarchy(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // Rendering and physics types come from the plain stand-ins; added only if present.
            string collider = type switch
            {
                PrimitiveType.Sphere => "SphereCollider",
                PrimitiveType.Cube => "BoxCollider",
                PrimitiveType.Capsule or PrimitiveType.Cylinder => "CapsuleCollider",
                _ => "MeshCollider",
            };
            foreach (string n in new[] { "MeshFilter", "MeshRenderer", collider })
            {
                Type t = typeof(GameObject).Assembly.GetType("UnityEngine." + n);
                if (t != null) go.AddComponent(t);
            }
            return go;
        }

        // ---- components ----------------------------------------------------------------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent failed: " + componentType + " is not a concrete Component type");
                return null;
            }
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
                return m_Transform as RectTransform ?? Transform.ReplaceWithRect(this);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            // No DisallowMultipleComponent check is made before the new component is created,
            // unlike Unity, which refuses to add a second component of such a type to the same
            // object.
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GO = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) Engine.Refresh(mb);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components) if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            CollectType(this, type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(this, includeInactive, l, false); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            CollectType(this, type, includeInactive, l, false);
            return l.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> l, bool first)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (c is T t && !c.m_Destroyed) { l.Add(t); if (first) return; }
            foreach (Transform ch in go.m_Transform.m_Children)
            {
                Collect(ch.m_GO, includeInactive, l, first);
                if (first && l.Count > 0) return;
            }
        }
        static void CollectType(GameObject go, Type type, bool includeInactive, List<Component> l, bool first)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) { l.Add(c); if (first) return; }
            foreach (Transform ch in go.m_Transform.m_Children)
            {
                CollectType(ch.m_GO, type, includeInactive, l, first);
                if (first && l.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GO.activeInHierarchy) continue;
                T r = t.m_GO.GetComponent<T>();
                if (r != null) return r;
            }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GO.activeInHierarchy) continue;
                Component r = t.m_GO.GetComponent(type);
                if (r != null) return r;
            }
            return null;
        }

        // ---- messages ------------------------------------------------------------------------
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (Component c in m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || c.m_Destroyed) continue;
                    MethodInfo m = Messages.FindMethodWithArg(mb.GetType(), methodName, value);
                    if (m == null) continue;
                    received = true;
                    Engine.Call(mb, m, m.GetParameters().Length == 0 ? null : new[] { value });
                }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        internal GameObject m_GO;

        public GameObject gameObject => m_GO;
        public Transform transform => m_GO?.m_Transform;
        internal override string GetName() => m_GO != null ? m_GO.name : m_Name;
        internal override void SetName(string value) { if (m_GO != null) m_GO.name = value; else m_Name = value ?? ""; }
        public string tag { get => m_GO.tag; set => m_GO.tag = value; }

        public T GetComponent<T>() => m_GO.GetComponent<T>();
        public Component GetComponent(Type type) => m_GO.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GO.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GO.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GO.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GO.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GO.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GO.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GO.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GO.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GO.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GO.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GO.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GO.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GO.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GO.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GO.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GO.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GO.GetComponentInParent(type, false);

        public void SendMessage(string methodName) => m_GO.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GO.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GO.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GO.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) Engine.Refresh(mb);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GO != null && m_GO.activeInHierarchy;
    }
}

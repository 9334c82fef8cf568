// Stand-in for UnityEngine's MonoBehaviour and ScriptableObject: message methods (Awake, Start,
// Update...) are found by reflection, private or public, on the object's class or its bases, and
// are called by the player loop in Engine; coroutines and Invoke timers run there too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_EnableCalled, m_Started, m_Registered;
        internal int m_Seq, m_CoroutineCount;
        internal Action m_Update, m_LateUpdate, m_FixedUpdate;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Messages.FindMethodWithArg(GetType(), methodName, value);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            var routine = (IEnumerator)m.Invoke(this, BindingFlags.DoNotWrapExceptions, null,
                m.GetParameters().Length == 0 ? null : new[] { value }, null);
            return Engine.StartCoroutine(this, routine, methodName);
        }
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(this, c => c.m_Root == routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(string methodName) => Engine.StopCoroutines(this, c => c.m_Method == methodName);

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
    }

    public class ScriptableObject : Object
    {
        internal bool m_EnableCalled;

        /// <summary>
        /// A derived object built with new here skips Engine.WakeScriptableObject and logs nothing,
        /// unlike Unity, which logs a warning that CreateInstance must be used instead of new.
        /// </summary>
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError("Instance of " + type + " couldn't be created.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.WakeScriptableObject(so);
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in a.GetTypes())
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            return null;
        }
    }

    /// <summary>Reflection lookup of Unity message methods, cached per type.</summary>
    internal sealed class Messages
    {
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        public int order;
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

        public static Messages For(Type t)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(t, out Messages m)) return m;
                m = new Messages
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                    Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"),
                    OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                };
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                m.order = attr != null ? attr.order : 0;
                s_Cache[t] = m;
                return m;
            }
        }

        const BindingFlags Decl = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>The most derived parameterless instance method with this name (Unity's message lookup).</summary>
        public static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, Decl, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        /// <summary>A method taking no argument or one argument that accepts value (SendMessage, StartCoroutine(string)).</summary>
        public static MethodInfo FindMethodWithArg(Type t, string name, object value)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(Decl))
                {
                    if (m.Name != name || m.IsAbstract || m.ContainsGenericParameters) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 0) return m;
                    if (p.Length == 1 && (value == null ? !p[0].ParameterType.IsValueType : p[0].ParameterType.IsInstanceOfType(value))) return m;
                }
            return null;
        }
    }
}

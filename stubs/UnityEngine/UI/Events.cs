// Stand-in for UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>): runtime listeners (AddListener) and
// persistent calls (what the inspector stores: a target object and a method name) called in order on Invoke.
//
// Driving API (stand-in only; Unity's editor does this through UnityEventTools): event.AddPersistentListener(target,
// "MethodName"[, argument]) wires a call as a scene would. The method is looked up on the target's class by name when
// the event is invoked: with no parameter, with the event's own argument(s), or with the stored argument
// (int/float/string/bool/Object); a property setter is named "set_Property". Like Unity's serialized calls, persistent
// calls are copied by Instantiate (targets inside the cloned hierarchy pointing at the clone's objects); runtime
// listeners are not.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
        public bool hasArgument;
        public int intArgument;
        public float floatArgument;
        public string stringArgument;
        public bool boolArgument;
        public Object objectArgument;
        public int argumentKind; // 0 none, 1 int, 2 float, 3 string, 4 bool, 5 Object

        internal object Argument => argumentKind switch
        {
            1 => intArgument, 2 => floatArgument, 3 => stringArgument, 4 => boolArgument, _ => objectArgument
        };
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] protected List<Delegate> m_Listeners = new List<Delegate>();
        [SerializeField] protected List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public void RemoveAllListeners() => m_Listeners.Clear();

        public void AddPersistentListener(Object target, string methodName) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });
        public void AddPersistentListener(Object target, string methodName, int argument) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName, hasArgument = true, argumentKind = 1, intArgument = argument });
        public void AddPersistentListener(Object target, string methodName, float argument) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName, hasArgument = true, argumentKind = 2, floatArgument = argument });
        public void AddPersistentListener(Object target, string methodName, string argument) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName, hasArgument = true, argumentKind = 3, stringArgument = argument });
        public void AddPersistentListener(Object target, string methodName, bool argument) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName, hasArgument = true, argumentKind = 4, boolArgument = argument });
        public void AddPersistentListener(Object target, string methodName, Object argument) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName, hasArgument = true, argumentKind = 5, objectArgument = argument });

        protected void AddDelegate(Delegate d) { if (d != null) m_Listeners.Add(d); }

        // Persistent calls first, then the runtime listeners; both lists are copied first, so listeners added or
        // removed during Invoke apply from the next Invoke.
        protected void InvokeAll(object[] args, Action<Delegate> callRuntime)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.target == null || string.IsNullOrEmpty(call.methodName)) continue;
                object[] callArgs = call.hasArgument ? new[] { call.Argument } : args;
                MethodInfo m = FindMethod(call.target.GetType(), call.methodName, callArgs);
                if (m == null && !call.hasArgument && args.Length > 0) m = FindMethod(call.target.GetType(), call.methodName, callArgs = Array.Empty<object>());
                if (m == null) { Debug.LogError("UnityEvent: no method " + call.methodName + " on " + call.target); continue; }
                m.Invoke(call.target, BindingFlags.DoNotWrapExceptions, null, callArgs, null);
            }
            foreach (var d in m_Listeners.ToArray()) callRuntime(d);
        }

        private static MethodInfo FindMethod(Type t, string name, object[] args)
        {
            for (; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length != args.Length) continue;
                    bool ok = true;
                    for (int i = 0; i < ps.Length && ok; i++)
                        ok = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    if (ok) return m;
                }
            return null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void Invoke() => InvokeAll(Array.Empty<object>(), d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 }, d => ((UnityAction<T0>)d)(arg0));
    }
}

// Stand-in for Zenject's DiContainer: a small real dependency-injection container for the binding forms
// the game's installers use (Bind/To/From*/As*/WithId/WhenInjectedInto/NonLazy, BindInstance(s),
// BindInterfacesAndSelfTo, BindFactory, BindFactoryCustomInterface, BindExecutionOrder), with constructor,
// field, property and [Inject] method injection, sub-containers, and prefab instantiation that injects
// every MonoBehaviour of the clone before its Awake.
// Lookup: this container first, then its parents; a binding with a WhenInjectedInto condition wins over
// one without in the same container; DiContainer itself resolves to the container asked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Zenject
{
    /// <summary>An extra argument with its declared type (so a null still matches its parameter).</summary>
    internal sealed class TypedArg
    {
        internal readonly Type type;
        internal readonly object value;
        internal bool used;
        internal TypedArg(Type type, object value) { this.type = type; this.value = value; }
    }

    internal enum BindSource { Self, Instance, Prefab, NewGameObject }
    internal enum BindScope { Transient, Single, Cached }

    /// <summary>One binding: the contract types it answers, where its instance comes from, and its scope.</summary>
    internal sealed class Binding
    {
        internal readonly DiContainer owner;
        internal readonly Type[] contracts;
        internal Type concrete;                       // null: each contract is its own concrete type
        internal BindSource source = BindSource.Self;
        internal object instance;
        internal UnityEngine.Object prefab;
        internal string gameObjectName;
        internal object id;
        internal Type whenInjectedInto;
        internal BindScope scope = BindScope.Transient;
        internal bool nonLazy;
        internal Action<object> afterConstruct;       // factories get their provider here, before member injection

        readonly Dictionary<Type, object> cache = new Dictionary<Type, object>();
        GameObject cachedObject;
        bool constructing;

        internal Binding(DiContainer owner, Type[] contracts) { this.owner = owner; this.contracts = contracts; }

        internal bool Answers(Type contract, object wantedId, Type target)
        {
            if (Array.IndexOf(contracts, contract) < 0 || !Equals(id, wantedId)) return false;
            return whenInjectedInto == null || (target != null && whenInjectedInto.IsAssignableFrom(target));
        }

        internal string Describe() =>
            "binding of " + string.Join(", ", contracts.Select(DiContainer.TypeName)) + (id != null ? " (id '" + id + "')" : "");

        internal object Get(Type contract)
        {
            switch (source)
            {
                case BindSource.Instance:
                    return instance;
                case BindSource.Prefab:
                    return ComponentFor(PrefabInstance(), contract);
                case BindSource.NewGameObject:
                    return NewComponent(concrete ?? contract);
                default:
                    return NewObject(concrete ?? contract);
            }
        }

        object NewObject(Type type)
        {
            if (scope != BindScope.Transient && cache.TryGetValue(type, out var made)) return made;
            if (constructing)
                throw new ZenjectException("Circular dependency: " + DiContainer.TypeName(type) +
                    " needs itself (through its constructor) while being built for the " + Describe() + ".");
            constructing = true;
            try { made = owner.Construct(type, null); }
            finally { constructing = false; }
            if (scope != BindScope.Transient) cache[type] = made;
            afterConstruct?.Invoke(made);
            owner.InjectMembers(made, null);
            return made;
        }

        GameObject PrefabInstance()
        {
            if (scope != BindScope.Transient && cachedObject != null) return cachedObject;
            if (prefab == null) throw new ZenjectException("The prefab given to FromComponentInNewPrefab is null for the " + Describe() + ".");
            var clone = owner.InstantiatePrefabInactive(prefab, null, out bool activate);
            // Cached before injection, so the clone's components may ask for each other through this binding.
            if (scope != BindScope.Transient) cachedObject = clone;
            owner.InjectGameObject(clone);
            if (activate) clone.SetActive(true);
            return clone;
        }

        object ComponentFor(GameObject go, Type contract)
        {
            if (contract == typeof(GameObject)) return go;
            if (contract == typeof(Transform)) return go.transform;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (contract.IsInstanceOfType(c)) return c;
            throw new ZenjectException("Prefab '" + prefab.name + "' has no component of type " +
                DiContainer.TypeName(contract) + " for the " + Describe() + ".");
        }

        object NewComponent(Type type)
        {
            if (scope != BindScope.Transient && cache.TryGetValue(type, out var made)) return made;
            var go = new GameObject(gameObjectName ?? type.Name);
            go.SetActive(false);
            var component = go.AddComponent(type);
            if (scope != BindScope.Transient) cache[type] = component;
            owner.Inject(component);
            go.SetActive(true);
            return component;
        }
    }

    /// <summary>The fluent part of a binding statement (To, From*, As*, WithId, WhenInjectedInto, NonLazy).</summary>
    public class BindingBinder
    {
        internal readonly Binding binding;
        internal BindingBinder(Binding binding) { this.binding = binding; }

        public BindingBinder To<TConcrete>()
        {
            foreach (var c in binding.contracts)
                if (!c.IsAssignableFrom(typeof(TConcrete)))
                    throw new ZenjectException(DiContainer.TypeName(typeof(TConcrete)) + " cannot be bound To as it is not a " + DiContainer.TypeName(c) + ".");
            binding.concrete = typeof(TConcrete);
            return this;
        }

        public BindingBinder FromInstance(object instance)
        {
            if (instance != null)
                foreach (var c in binding.contracts)
                    if (!c.IsInstanceOfType(instance))
                        throw new ZenjectException("Instance of " + DiContainer.TypeName(instance.GetType()) + " given to FromInstance is not a " + DiContainer.TypeName(c) + ".");
            binding.source = BindSource.Instance;
            binding.instance = instance;
            return this;
        }

        public BindingBinder FromComponentInNewPrefab(UnityEngine.Object prefab)
        {
            binding.source = BindSource.Prefab;
            binding.prefab = prefab;
            return this;
        }

        public BindingBinder FromNewComponentOnNewGameObject()
        {
            binding.source = BindSource.NewGameObject;
            return this;
        }

        public BindingBinder WithGameObjectName(string gameObjectName)
        {
            binding.gameObjectName = gameObjectName;
            return this;
        }

        public BindingBinder WithId(object identifier) { binding.id = identifier; return this; }
        public BindingBinder AsSingle() { binding.scope = BindScope.Single; return this; }
        public BindingBinder AsCached() { binding.scope = BindScope.Cached; return this; }
        public BindingBinder AsTransient() { binding.scope = BindScope.Transient; return this; }
        public BindingBinder WhenInjectedInto<T>() { binding.whenInjectedInto = typeof(T); return this; }
        public BindingBinder NonLazy() { binding.nonLazy = true; return this; }
    }

    /// <summary>BindFactory with one parameter: FromFactory picks the custom IFactory that Create calls.</summary>
    public class FactoryBinder<TParam1, TValue> : BindingBinder
    {
        /// <summary>
        /// This binder adds only FromFactory. The From* methods it inherits from BindingBinder,
        /// such as FromComponentInNewPrefab, change the factory's own binding, not how the created
        /// value is made. Zenject's factory binders instead offer From* methods that decide where
        /// each created value comes from.
        /// </summary>
        internal FactoryBinder(Binding binding) : base(binding) { }

        public BindingBinder FromFactory<TCustomFactory>() where TCustomFactory : IFactory<TParam1, TValue>
        {
            var owner = binding.owner;
            TCustomFactory custom = default;
            bool made = false;
            DiContainer.SetProvider(binding, args =>
            {
                if (!made) { custom = owner.Instantiate<TCustomFactory>(); made = true; }
                return custom.Create((TParam1)args[0].value);
            });
            return this;
        }
    }

    /// <summary>BindFactory with two parameters: FromFactory picks the custom IFactory that Create calls.</summary>
    public class FactoryBinder<TParam1, TParam2, TValue> : BindingBinder
    {
        internal FactoryBinder(Binding binding) : base(binding) { }

        public BindingBinder FromFactory<TCustomFactory>() where TCustomFactory : IFactory<TParam1, TParam2, TValue>
        {
            var owner = binding.owner;
            TCustomFactory custom = default;
            bool made = false;
            DiContainer.SetProvider(binding, args =>
            {
                if (!made) { custom = owner.Instantiate<TCustomFactory>(); made = true; }
                return custom.Create((TParam1)args[0].value, (TParam2)args[1].value);
            });
            return this;
        }
    }

    public class DiContainer
    {
        readonly DiContainer parent;
        readonly List<Binding> bindings = new List<Binding>();
        readonly List<KeyValuePair<Type, int>> executionOrders = new List<KeyValuePair<Type, int>>();

        public DiContainer() { }
        public DiContainer(DiContainer parentContainer) { parent = parentContainer; }

        internal DiContainer Parent => parent;

        public DiContainer CreateSubContainer() => new DiContainer(this);

        // ---------------------------------------------------------------- binding

        public BindingBinder Bind<TContract>() => Bind(typeof(TContract));

        public BindingBinder Bind(params Type[] contractTypes)
        {
            if (contractTypes == null || contractTypes.Length == 0) throw new ZenjectException("Bind needs at least one contract type.");
            return new BindingBinder(AddBinding(contractTypes));
        }

        public BindingBinder BindInterfacesAndSelfTo<T>() =>
            Bind(typeof(T).GetInterfaces().Concat(new[] { typeof(T) }).ToArray()).To<T>();

        public BindingBinder BindInstance<TContract>(TContract instance) => Bind(typeof(TContract)).FromInstance(instance);

        /// <summary>Binds each instance under its own runtime type.</summary>
        public void BindInstances(params object[] instances)
        {
            for (int i = 0; i < instances.Length; i++)
            {
                if (instances[i] == null)
                    throw new ZenjectException("BindInstances was given a null instance (argument " + i + ").");
                Bind(instances[i].GetType()).FromInstance(instances[i]);
            }
        }

        public FactoryBinder<TParam1, TValue> BindFactory<TParam1, TValue, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TValue>
        {
            var b = AddBinding(new[] { typeof(TFactory) });
            MakeFactoryBinding(b, typeof(TFactory), typeof(TValue));
            return new FactoryBinder<TParam1, TValue>(b);
        }

        public FactoryBinder<TParam1, TParam2, TValue> BindFactory<TParam1, TParam2, TValue, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TValue>
        {
            var b = AddBinding(new[] { typeof(TFactory) });
            MakeFactoryBinding(b, typeof(TFactory), typeof(TValue));
            return new FactoryBinder<TParam1, TParam2, TValue>(b);
        }

        /// <summary>Binds TFactoryContract (only) to a new TFactoryConcrete.</summary>
        public BindingBinder BindFactoryCustomInterface<TValue, TFactoryConcrete, TFactoryContract>()
            where TFactoryConcrete : PlaceholderFactory<TValue>, TFactoryContract
            where TFactoryContract : IFactory
        {
            var b = AddBinding(new[] { typeof(TFactoryContract) });
            MakeFactoryBinding(b, typeof(TFactoryConcrete), typeof(TValue));
            return new BindingBinder(b);
        }

        public BindingBinder BindFactoryCustomInterface<TParam1, TValue, TFactoryConcrete, TFactoryContract>()
            where TFactoryConcrete : PlaceholderFactory<TParam1, TValue>, TFactoryContract
            where TFactoryContract : IFactory
        {
            var b = AddBinding(new[] { typeof(TFactoryContract) });
            MakeFactoryBinding(b, typeof(TFactoryConcrete), typeof(TValue));
            return new BindingBinder(b);
        }

        /// <summary>Orders IInitializable, ITickable, ILateTickable and IDisposable calls of T: lower first, unlisted 0.</summary>
        public void BindExecutionOrder<T>(int order) => executionOrders.Add(new KeyValuePair<Type, int>(typeof(T), order));

        Binding AddBinding(Type[] contracts)
        {
            var b = new Binding(this, contracts);
            lock (bindings) bindings.Add(b);
            return b;
        }

        void MakeFactoryBinding(Binding b, Type factoryType, Type valueType)
        {
            b.concrete = factoryType;
            b.scope = BindScope.Cached;
            // Default: Create builds a new TValue here with the parameters as extra arguments.
            SetProvider(b, args => Construct(valueType, args, true));
        }

        internal static void SetProvider(Binding b, Func<List<TypedArg>, object> provider)
        {
            b.afterConstruct = made => ((IFactoryProviderHolder)made).SetProvider(provider);
        }

        Binding[] Snapshot() { lock (bindings) return bindings.ToArray(); }

        // ---------------------------------------------------------------- resolving

        public TContract Resolve<TContract>() => (TContract)Resolve(typeof(TContract));

        public object Resolve(Type contractType) => ResolveCore(contractType, null, false, null, null);

        /// <summary>Null where nothing is bound.</summary>
        public object TryResolve(Type contractType) => ResolveCore(contractType, null, true, null, null);



        internal Binding FindBinding(Type contract, object id, Type target)
        {
            for (var c = this; c != null; c = c.parent)
            {
                var matches = c.Snapshot().Where(b => b.Answers(contract, id, target)).ToList();
                if (matches.Count == 0) continue;
                if (matches.Count > 1)
                {
                    var conditional = matches.Where(b => b.whenInjectedInto != null).ToList();
                    if (conditional.Count == 1) return conditional[0];
                    throw new ZenjectException("Found " + matches.Count + " bindings of " + TypeName(contract) +
                        (id != null ? " with id '" + id + "'" : "") +
                        (target != null ? " while injecting into " + TypeName(target) : "") + "; expected one.");
                }
                return matches[0];
            }
            return null;
        }

        internal object ResolveCore(Type contract, object id, bool optional, Type target, object defaultValue)
        {
            if (contract == typeof(DiContainer) && id == null) return this;
            var b = FindBinding(contract, id, target);
            if (b != null) return b.Get(contract);
            // Only an array contract gathers every binding of its element type here, from this
            // container up through its parents. A List<T> contract gets no such handling: it is
            // looked up as a single binding and throws when nothing is bound to List<T> itself.
            // Zenject, by contrast, also fills an injected List<T> with every matching binding.
            if (contract.IsArray)
            {
                // Not bound as an array: every binding of the element type, from here up.
                var element = contract.GetElementType();
                var all = new List<object>();
                for (var c = this; c != null; c = c.parent)
                    foreach (var eb in c.Snapshot())
                        if (eb.Answers(element, id, target)) all.Add(eb.Get(element));
                var array = Array.CreateInstance(element, all.Count);
                for (int i = 0; i < all.Count; i++) array.SetValue(all[i], i);
                return array;
            }
            if (optional) return defaultValue;
            throw new ZenjectException("Unable to resolve " + TypeName(contract) +
                (id != null ? " with id '" + id + "'" : "") +
                (target != null ? " while injecting into " + TypeName(target) : "") +
                ": nothing is bound to it in this container or its parents.");
        }

        // ---------------------------------------------------------------- instantiating and injecting

        public T Instantiate<T>() => (T)Instantiate(typeof(T), null);

        public T Instantiate<T>(IEnumerable<object> extraArgs) => (T)Instantiate(typeof(T), extraArgs);

        public object Instantiate(Type concreteType, IEnumerable<object> extraArgs = null) =>
            Construct(concreteType, ToTyped(extraArgs), true);

        /// <summary>Injects fields, properties and [Inject] methods of an existing object.</summary>
        public void Inject(object injectable) => InjectMembers(injectable, null);

        public void Inject(object injectable, IEnumerable<object> extraArgs) => InjectMembers(injectable, ToTyped(extraArgs));

        /// <summary>Clones the prefab (under parent if given) and injects every MonoBehaviour of the clone before its Awake.</summary>
        public GameObject InstantiatePrefab(UnityEngine.Object prefab) => InstantiatePrefab(prefab, null);

        public GameObject InstantiatePrefab(UnityEngine.Object prefab, Transform parentTransform)
        {
            var clone = InstantiatePrefabInactive(prefab, parentTransform, out bool activate);
            InjectGameObject(clone);
            if (activate) clone.SetActive(true);
            return clone;
        }

        /// <summary>Clones the prefab while it is inactive (so the clone's Awake waits); activate tells if it was active.</summary>
        internal GameObject InstantiatePrefabInactive(UnityEngine.Object prefab, Transform parent, out bool activate)
        {
            if (prefab == null) throw new ZenjectException("InstantiatePrefab was given a null prefab.");
            var source = prefab as GameObject ?? (prefab as Component)?.gameObject;
            if (source == null) throw new ZenjectException("InstantiatePrefab needs a GameObject prefab, not " + prefab.GetType().Name + ".");
            activate = source.activeSelf;
            if (activate) source.SetActive(false);
            GameObject clone;
            try { clone = parent != null ? UnityEngine.Object.Instantiate(source, parent) : UnityEngine.Object.Instantiate(source); }
            finally { if (activate) source.SetActive(true); }
            return clone;
        }

        internal void InjectGameObject(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) InjectMembers(mb, null);
        }

        static List<TypedArg> ToTyped(IEnumerable<object> extraArgs)
        {
            if (extraArgs == null) return null;
            var list = new List<TypedArg>();
            foreach (var a in extraArgs)
            {
                if (a == null) throw new ZenjectException("A null extra argument has no type to match; pass typed arguments through a factory.");
                list.Add(new TypedArg(a.GetType(), a));
            }
            return list;
        }

        /// <summary>Builds a new object with its constructor's parameters resolved; injects its members if injectMembers.</summary>
        internal object Construct(Type type, List<TypedArg> args, bool injectMembers = false)
        {
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                throw new ZenjectException("Cannot construct " + TypeName(type) + " with new: it is a Unity object " +
                    "(bind it FromComponentInNewPrefab / FromNewComponentOnNewGameObject, or use InstantiatePrefab).");
            if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
                throw new ZenjectException("Cannot construct " + TypeName(type) + ": it is abstract or an interface; bind it To a concrete type.");
            var info = InjectInfo.For(type);
            object made;
            if (info.constructor == null) made = Activator.CreateInstance(type);
            else
            {
                var ps = info.constructor.GetParameters();
                var values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) values[i] = ResolveParameter(ps[i], args, type);
                try { made = info.constructor.Invoke(values); }
                catch (TargetInvocationException e)
                {
                    if (e.InnerException is ZenjectException) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw new ZenjectException("Constructor of " + TypeName(type) + " threw: " + e.InnerException.Message, e.InnerException);
                }
            }
            if (injectMembers) InjectMembers(made, args);
            return made;
        }

        internal void InjectMembers(object obj, List<TypedArg> args)
        {
            if (obj == null) throw new ZenjectException("Cannot inject into null.");
            var type = obj.GetType();
            var info = InjectInfo.For(type);
            foreach (var f in info.fields)
            {
                var v = ResolveMember(f.FieldType, f.GetCustomAttribute<InjectAttributeBase>(), args, type);
                if (v != Unresolved) f.SetValue(obj, v);
            }
            foreach (var p in info.properties)
            {
                var v = ResolveMember(p.PropertyType, p.GetCustomAttribute<InjectAttributeBase>(), args, type);
                if (v != Unresolved) p.SetValue(obj, v);
            }
            foreach (var m in info.methods)
            {
                var ps = m.GetParameters();
                var values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) values[i] = ResolveParameter(ps[i], args, type);
                try { m.Invoke(obj, values); }
                catch (TargetInvocationException e)
                {
                    if (e.InnerException is ZenjectException) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw new ZenjectException("[Inject] method " + TypeName(type) + "." + m.Name + " threw: " + e.InnerException.Message, e.InnerException);
                }
            }
        }

        // An optional field or property with nothing bound keeps the value it has.
        static readonly object Unresolved = new object();

        object ResolveMember(Type memberType, InjectAttributeBase a, List<TypedArg> args, Type target)
        {
            if (TakeArg(args, memberType, out var v)) return v;
            return ResolveCore(memberType, a?.Id, a != null && a.Optional, target, Unresolved);
        }

        object ResolveParameter(ParameterInfo p, List<TypedArg> args, Type target)
        {
            if (TakeArg(args, p.ParameterType, out var v)) return v;
            var a = p.GetCustomAttribute<InjectAttributeBase>();
            bool optional = (a != null && a.Optional) || p.HasDefaultValue;
            object def = p.HasDefaultValue ? p.DefaultValue : DefaultOf(p.ParameterType);
            return ResolveCore(p.ParameterType, a?.Id, optional, target, def);
        }

        static bool TakeArg(List<TypedArg> args, Type wanted, out object value)
        {
            value = null;
            if (args == null) return false;
            foreach (var a in args)
                if (!a.used && wanted.IsAssignableFrom(a.type)) { a.used = true; value = a.value; return true; }
            return false;
        }

        static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

        // ---------------------------------------------------------------- for the contexts

        internal void ResolveNonLazy()
        {
            foreach (var b in Snapshot())
                if (b.nonLazy) b.Get(b.contracts[0]);
        }

        internal int ExecutionOrderOf(Type t)
        {
            for (var c = this; c != null; c = c.parent)
                foreach (var kv in c.executionOrders)
                    if (kv.Key.IsAssignableFrom(t)) return kv.Value;
            return 0;
        }

        /// <summary>Every object bound in this container (not its parents) under T, in execution order, then binding order.</summary>
        internal List<T> ResolveLocalAll<T>() where T : class
        {
            var found = new List<T>();
            foreach (var b in Snapshot())
            {
                if (Array.IndexOf(b.contracts, typeof(T)) < 0 || b.whenInjectedInto != null) continue;
                if (b.Get(typeof(T)) is T item && !found.Any(f => ReferenceEquals(f, item))) found.Add(item);
            }
            return found.Select((item, index) => (item, index))
                .OrderBy(x => ExecutionOrderOf(x.item.GetType())).ThenBy(x => x.index)
                .Select(x => x.item).ToList();
        }

        internal static string TypeName(Type t)
        {
            if (t == null) return "null";
            if (!t.IsGenericType) return (t.DeclaringType != null && !t.IsGenericParameter ? TypeName(t.DeclaringType) + "." : "") + t.Name;
            var name = t.Name.Substring(0, t.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", t.GetGenericArguments().Select(TypeName)) + ">";
        }
    }

    /// <summary>What the container injects into a type: its constructor and its [Inject] members, base class first.</summary>
    internal sealed class InjectInfo
    {
        internal ConstructorInfo constructor;
        internal readonly List<FieldInfo> fields = new List<FieldInfo>();
        internal readonly List<PropertyInfo> properties = new List<PropertyInfo>();
        internal readonly List<MethodInfo> methods = new List<MethodInfo>();

        static readonly Dictionary<Type, InjectInfo> cache = new Dictionary<Type, InjectInfo>();

        internal static InjectInfo For(Type type)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(type, out var info)) cache[type] = info = Build(type);
                return info;
            }
        }

        static InjectInfo Build(Type type)
        {
            var info = new InjectInfo();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var ctors = type.GetConstructors(all);
            info.constructor = ctors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), false))
                ?? ctors.Where(c => c.IsPublic).OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? ctors.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();

            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            var seenMethods = new HashSet<MethodInfo>();
            foreach (var t in chain)
            {
                const BindingFlags declared = all | BindingFlags.DeclaredOnly;
                foreach (var f in t.GetFields(declared))
                    if (f.IsDefined(typeof(InjectAttributeBase), false)) info.fields.Add(f);
                foreach (var p in t.GetProperties(declared))
                    if (p.IsDefined(typeof(InjectAttributeBase), false) && p.GetSetMethod(true) != null) info.properties.Add(p);
                foreach (var m in t.GetMethods(declared))
                {
                    if (!m.IsDefined(typeof(InjectAttribute), true)) continue;
                    // An override of an [Inject] method is called once (virtual dispatch reaches it).
                    var root = m.GetBaseDefinition();
                    if (!seenMethods.Add(root)) continue;
                    info.methods.Add(root);
                }
            }
            return info;
        }
    }
}

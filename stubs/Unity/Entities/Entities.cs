// Stand-in for Unity.Entities (ECS): a World holds entities and their components (boxed, by type, in
// dictionaries); systems run when the world updates; EntityCommandBuffers record structural changes and
// play them back when their EntityCommandBufferSystem updates; IJobForEachWithEntity jobs run at once on
// the calling thread over the entities that have the job's components and [RequireComponentTag] tags.
// Driving (stand-in only): nothing in Unity's player loop updates a World here, so the start calls
// World.Update() (e.g. World.DefaultGameObjectInjectionWorld?.Update() once a frame) to run its systems.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface ISharedComponentData { }

    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity o) => this == o;
        public override bool Equals(object o) => o is Entity e && this == e;
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public int CompareTo(Entity o) => Index - o.Index;
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    public struct ComponentType : IEquatable<ComponentType>
    {
        public enum AccessMode { ReadWrite, ReadOnly }
        public Type Type;
        public AccessMode AccessModeType;
        public ComponentType(Type type, AccessMode accessMode = AccessMode.ReadWrite) { Type = type; AccessModeType = accessMode; }
        public static ComponentType ReadWrite<T>() => new ComponentType(typeof(T));
        public static ComponentType ReadOnly<T>() => new ComponentType(typeof(T), AccessMode.ReadOnly);
        public static implicit operator ComponentType(Type type) => new ComponentType(type);
        public bool Equals(ComponentType o) => Type == o.Type && AccessModeType == o.AccessModeType;
        public override bool Equals(object o) => o is ComponentType c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(Type, AccessModeType);
        public override string ToString() => Type?.Name ?? "None";
    }

    public struct ComponentTypes
    {
        readonly ComponentType[] types;
        public ComponentTypes(ComponentType a) { types = new[] { a }; }
        public ComponentTypes(ComponentType a, ComponentType b) { types = new[] { a, b }; }
        public ComponentTypes(ComponentType a, ComponentType b, ComponentType c) { types = new[] { a, b, c }; }
        public ComponentTypes(ComponentType a, ComponentType b, ComponentType c, ComponentType d) { types = new[] { a, b, c, d }; }
        public ComponentTypes(ComponentType a, ComponentType b, ComponentType c, ComponentType d, ComponentType e) { types = new[] { a, b, c, d, e }; }
        public ComponentTypes(ComponentType[] componentTypes) { types = (ComponentType[])componentTypes.Clone(); }
        public int Length => types?.Length ?? 0;
        public ComponentType GetComponentType(int index) => types[index];
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Assembly)]
    public sealed class DisableAutoCreationAttribute : Attribute { }

    /// <summary>On a job struct: the job only runs over entities that also have these components.</summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class RequireComponentTagAttribute : Attribute
    {
        public Type[] TagComponents;
        public RequireComponentTagAttribute(params Type[] tagComponents) { TagComponents = tagComponents; }
    }

    public sealed class EntityManager
    {
        sealed class Record { public int version; public readonly Dictionary<Type, object> components = new Dictionary<Type, object>(); }

        readonly SortedDictionary<int, Record> entities = new SortedDictionary<int, Record>();
        int nextIndex = 1;

        internal EntityManager(World world) { World = world; }
        public World World { get; }

        Record Get(Entity e)
        {
            if (!entities.TryGetValue(e.Index, out var r) || r.version != e.Version)
                throw new ArgumentException($"The entity {e} does not exist (it may have been destroyed).");
            return r;
        }

        static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

        public bool Exists(Entity e) => entities.TryGetValue(e.Index, out var r) && r.version == e.Version;

        public Entity CreateEntity()
        {
            var e = new Entity { Index = nextIndex++, Version = 1 };
            entities[e.Index] = new Record { version = 1 };
            return e;
        }

        public Entity CreateEntity(params ComponentType[] types)
        {
            var e = CreateEntity();
            foreach (var t in types) AddComponent(e, t);
            return e;
        }

        /// <summary>A new entity with a copy of every component of <paramref name="srcEntity"/>.</summary>
        public Entity Instantiate(Entity srcEntity)
        {
            var src = Get(srcEntity);
            var e = CreateEntity();
            var dst = entities[e.Index];
            // Every component is copied, tag components included; Unity's Instantiate leaves the
            // Prefab tag off the copy and also instantiates every entity in a LinkedEntityGroup,
            // and neither is done here.
            foreach (var kv in src.components) dst.components[kv.Key] = kv.Value;
            return e;
        }

        /// <summary>
        /// The record is removed and its index is never handed out again, because nextIndex only
        /// grows, so every entity here has version 1; Unity instead reuses freed indices and raises
        /// their version.
        /// </summary>
        public void DestroyEntity(Entity e) { Get(e); entities.Remove(e.Index); }


        /// <summary>Adds the component with its default value; adding one that is there already changes nothing.</summary>
        public bool AddComponent(Entity e, ComponentType type)
        {
            var r = Get(e);
            if (r.components.ContainsKey(type.Type)) return false;
            r.components[type.Type] = DefaultOf(type.Type);
            return true;
        }
        public bool AddComponent<T>(Entity e) => AddComponent(e, typeof(T));
        public void AddComponents(Entity e, ComponentTypes types) { for (int i = 0; i < types.Length; i++) AddComponent(e, types.GetComponentType(i)); }
        public bool RemoveComponent(Entity e, ComponentType type) => Get(e).components.Remove(type.Type);
        public bool RemoveComponent<T>(Entity e) => RemoveComponent(e, typeof(T));

        /// <summary>Adds the component, or sets it if the entity has it already.</summary>
        public void AddComponentData<T>(Entity e, T componentData) where T : struct, IComponentData => Get(e).components[typeof(T)] = componentData;
        public void SetComponentData<T>(Entity e, T componentData) where T : struct, IComponentData => Set(e, typeof(T), componentData);
        public T GetComponentData<T>(Entity e) where T : struct, IComponentData => (T)GetBoxed(e, typeof(T));
        public void SetSharedComponentData<T>(Entity e, T componentData) where T : struct, ISharedComponentData => Set(e, typeof(T), componentData);

        void Set(Entity e, Type t, object value)
        {
            var r = Get(e);
            if (!r.components.ContainsKey(t)) throw new ArgumentException($"A component with type:{t.Name} has not been added to the entity.");
            r.components[t] = value;
        }

        object GetBoxed(Entity e, Type t)
        {
            var r = Get(e);
            if (!r.components.TryGetValue(t, out var v)) throw new ArgumentException($"A component with type:{t.Name} has not been added to the entity.");
            return v;
        }

        /// <summary>The entities that have every one of <paramref name="types"/>, in creation order.</summary>
        internal List<Entity> Query(IEnumerable<Type> types)
        {
            var req = types.ToArray();
            var list = new List<Entity>();
            foreach (var kv in entities)
                if (req.All(kv.Value.components.ContainsKey)) list.Add(new Entity { Index = kv.Key, Version = kv.Value.version });
            return list;
        }
    }

    public class World : IDisposable
    {
        /// <summary>Set by DefaultWorldInitialization.Initialize.</summary>
        public static World DefaultGameObjectInjectionWorld { get; set; }

        readonly List<ComponentSystemBase> systems = new List<ComponentSystemBase>();

        public World(string name) { Name = name; EntityManager = new EntityManager(this); IsCreated = true; }

        public string Name { get; }
        public EntityManager EntityManager { get; }
        public bool IsCreated { get; private set; }
        public IReadOnlyList<ComponentSystemBase> Systems => systems;

        public T GetOrCreateSystem<T>() where T : ComponentSystemBase => (T)GetOrCreateSystem(typeof(T));

        public ComponentSystemBase GetOrCreateSystem(Type type)
        {
            var s = systems.FirstOrDefault(x => x.GetType() == type);
            if (s != null) return s;
            s = (ComponentSystemBase)Activator.CreateInstance(type, nonPublic: true);
            systems.Add(s); // listed before OnCreate, so a system updates before the systems its OnCreate makes
            s.CreateInstance(this);
            return s;
        }

        /// <summary>Stand-in only (Unity's player loop does this): updates every system, in creation order.</summary>
        public void Update()
        {
            // Only the order of creation counts here: system groups and ordering attributes such
            // as UpdateInGroup or UpdateBefore, which Unity uses to order updates, are not read.
            foreach (var s in systems.ToArray()) s.Update();
        }

        public void Dispose()
        {
            foreach (var s in systems.ToArray()) s.DestroyInstance();
            systems.Clear();
            IsCreated = false;
            if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
        }

        public override string ToString() => Name;
    }

    public static class DefaultWorldInitialization
    {
        /// <summary>Makes a new World and sets it as World.DefaultGameObjectInjectionWorld. The game's only
        /// system is [DisableAutoCreation], so no system is made here; they come from GetOrCreateSystem.</summary>
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            var world = new World(defaultWorldName);
            World.DefaultGameObjectInjectionWorld = world;
            return world;
        }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; private set; }
        public EntityManager EntityManager => World.EntityManager;
        public bool Enabled { get; set; } = true;

        internal void CreateInstance(World world) { World = world; OnCreate(); }
        internal void DestroyInstance() { OnDestroy(); }

        protected virtual void OnCreate() { }
        protected virtual void OnDestroy() { }
        public abstract void Update();
    }

    public abstract class JobComponentSystem : ComponentSystemBase
    {
        JobHandle dependency;

        protected abstract JobHandle OnUpdate(JobHandle inputDeps);

        public sealed override void Update()
        {
            if (!Enabled) return;
            dependency.Complete();
            // OnUpdate runs on every update while Enabled, even when no entity matches any of the
            // system's queries, and inputDeps is always a default handle; Unity skips such a
            // system unless it is marked [AlwaysUpdateSystem].
            dependency = OnUpdate(default);
            dependency.Complete();
        }
    }

    /// <summary>Plays back (then drops) the command buffers made since its last update, in the order made.</summary>
    public abstract class EntityCommandBufferSystem : ComponentSystemBase
    {
        readonly List<EntityCommandBuffer> pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            pending.Add(buffer);
            return buffer;
        }

        /// <summary>Jobs run at once here, so the producer is already complete.</summary>
        public void AddJobHandleForProducer(JobHandle producerJob) => producerJob.Complete();

        protected virtual void OnUpdate()
        {
            var buffers = pending.ToArray();
            pending.Clear();
            foreach (var b in buffers) { b.Playback(EntityManager); b.Dispose(); }
        }

        public override void Update() { if (Enabled) OnUpdate(); }
    }

    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem { }

    public struct EntityCommandBuffer : IDisposable
    {
        sealed class Recorder
        {
            public readonly List<Action<EntityManager, List<Entity>>> commands = new List<Action<EntityManager, List<Entity>>>();
            public int deferred;
        }

        Recorder rec;

        /// <summary>
        /// The allocator argument is ignored and the commands live in a managed list, whereas Unity
        /// allocates the buffer's memory with it.
        /// </summary>
        public EntityCommandBuffer(Allocator label) { rec = new Recorder(); }

        Recorder R => rec ?? throw new InvalidOperationException("The EntityCommandBuffer has been disposed or was never created.");
        public bool IsCreated => rec != null;

        // Entities made by the buffer have negative indices until playback creates the real ones.
        static Entity Resolve(Entity e, List<Entity> made) => e.Index < 0 ? made[-e.Index - 1] : e;

        Entity NewDeferred() { var r = R; r.deferred++; return new Entity { Index = -r.deferred, Version = -1 }; }

        public Entity CreateEntity()
        {
            var e = NewDeferred();
            R.commands.Add((em, made) => made.Add(em.CreateEntity()));
            return e;
        }

        public Entity Instantiate(Entity prefab)
        {
            var e = NewDeferred();
            R.commands.Add((em, made) => made.Add(em.Instantiate(Resolve(prefab, made))));
            return e;
        }

        public void DestroyEntity(Entity e) => R.commands.Add((em, made) => em.DestroyEntity(Resolve(e, made)));
        public void AddComponent<T>(Entity e, T component) where T : struct, IComponentData => R.commands.Add((em, made) => em.AddComponentData(Resolve(e, made), component));
        public void AddComponent<T>(Entity e) where T : struct, IComponentData => R.commands.Add((em, made) => em.AddComponent<T>(Resolve(e, made)));
        public void RemoveComponent<T>(Entity e) => R.commands.Add((em, made) => em.RemoveComponent<T>(Resolve(e, made)));

        /// <summary>Runs the recorded commands, in the order recorded.</summary>
        public void Playback(EntityManager mgr)
        {
            var made = new List<Entity>();
            foreach (var c in R.commands) c(mgr, made);
        }

        public void Dispose() { rec = null; }

        public Concurrent ToConcurrent() => new Concurrent(this);

        /// <summary>The form jobs write to; jobIndex is the entity's index within the job.</summary>
        public struct Concurrent
        {
            EntityCommandBuffer buffer;
            internal Concurrent(EntityCommandBuffer buffer) { this.buffer = buffer; }
            /// <summary>
            /// jobIndex is ignored in all these methods, so commands play back in the order they
            /// were recorded; Unity sorts a concurrent buffer's commands by this index at playback.
            /// </summary>
            public Entity CreateEntity(int jobIndex) => buffer.CreateEntity();
            public Entity Instantiate(int jobIndex, Entity prefab) => buffer.Instantiate(prefab);
            public void DestroyEntity(int jobIndex, Entity e) => buffer.DestroyEntity(e);
            public void AddComponent<T>(int jobIndex, Entity e, T component) where T : struct, IComponentData => buffer.AddComponent(e, component);
            public void AddComponent<T>(int jobIndex, Entity e) where T : struct, IComponentData => buffer.AddComponent<T>(e);
            public void RemoveComponent<T>(int jobIndex, Entity e) => buffer.RemoveComponent<T>(e);
        }
    }

    public interface IBaseJobForEach { }
    public interface IJobForEachWithEntity<T0> : IBaseJobForEach where T0 : struct, IComponentData
    {
        void Execute(Entity entity, int index, ref T0 c0);
    }
    public interface IJobForEachWithEntity<T0, T1> : IBaseJobForEach where T0 : struct, IComponentData where T1 : struct, IComponentData
    {
        void Execute(Entity entity, int index, ref T0 c0, ref T1 c1);
    }
    public interface IJobForEachWithEntity<T0, T1, T2> : IBaseJobForEach where T0 : struct, IComponentData where T1 : struct, IComponentData where T2 : struct, IComponentData
    {
        void Execute(Entity entity, int index, ref T0 c0, ref T1 c1, ref T2 c2);
    }

    public static class JobForEachExtensions
    {
        /// <summary>Runs the job now, on this thread, over the system world's matching entities; the
        /// components are written back after each Execute. The returned handle is already complete.</summary>
        public static JobHandle Schedule<T>(this T jobData, ComponentSystemBase system, JobHandle dependsOn = default) where T : struct, IBaseJobForEach
        {
            dependsOn.Complete();
            Run(jobData, system);
            return default;
        }

        public static void Run<T>(this T jobData, ComponentSystemBase system) where T : struct, IBaseJobForEach
        {
            var iface = typeof(T).GetInterfaces().First(i => i.IsGenericType && i.Name.StartsWith("IJobForEachWithEntity`", StringComparison.Ordinal));
            var args = iface.GetGenericArguments();
            var runner = typeof(JobForEachExtensions).GetMethod("Run" + args.Length, BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(new[] { typeof(T) }.Concat(args).ToArray());
            var tags = typeof(T).GetCustomAttributes<RequireComponentTagAttribute>().SelectMany(a => a.TagComponents);
            // Entities match on the listed types alone; Unity's entity queries also leave out
            // entities that have the Prefab or Disabled component unless told to include them.
            var entities = system.World.EntityManager.Query(args.Concat(tags));
            try { runner.Invoke(null, new object[] { jobData, system.World.EntityManager, entities }); }
            catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        static void Run1<TJob, T0>(TJob job, EntityManager em, List<Entity> entities)
            where TJob : struct, IJobForEachWithEntity<T0> where T0 : struct, IComponentData
        {
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!em.Exists(e)) continue;
                T0 c0 = em.GetComponentData<T0>(e);
                job.Execute(e, i, ref c0);
                em.SetComponentData(e, c0);
            }
        }

        static void Run2<TJob, T0, T1>(TJob job, EntityManager em, List<Entity> entities)
            where TJob : struct, IJobForEachWithEntity<T0, T1> where T0 : struct, IComponentData where T1 : struct, IComponentData
        {
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!em.Exists(e)) continue;
                T0 c0 = em.GetComponentData<T0>(e); T1 c1 = em.GetComponentData<T1>(e);
                job.Execute(e, i, ref c0, ref c1);
                em.SetComponentData(e, c0); em.SetComponentData(e, c1);
            }
        }

        static void Run3<TJob, T0, T1, T2>(TJob job, EntityManager em, List<Entity> entities)
            where TJob : struct, IJobForEachWithEntity<T0, T1, T2> where T0 : struct, IComponentData where T1 : struct, IComponentData where T2 : struct, IComponentData
        {
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                if (!em.Exists(e)) continue;
                T0 c0 = em.GetComponentData<T0>(e); T1 c1 = em.GetComponentData<T1>(e); T2 c2 = em.GetComponentData<T2>(e);
                job.Execute(e, i, ref c0, ref c1, ref c2);
                em.SetComponentData(e, c0); em.SetComponentData(e, c1); em.SetComponentData(e, c2);
            }
        }
    }
}

// Stand-in for Zenject's ProjectContext, SceneContext and ZenjectBinding: contexts that install their
// installers into a container, inject the MonoBehaviours they hold, build NonLazy bindings, then call
// IInitializable.Initialize (at their Start), ITickable.Tick (Update), ILateTickable.LateTick (LateUpdate)
// in execution order, and IDisposable.Dispose in reverse order when destroyed.
//
// Driving API (what a start writes; Unity's scene files would hold the same):
//   ProjectContext: the start makes it before loading the first scene, with the installers whose bindings
//   outlive scene loads:
//     var pgo = new GameObject("ProjectContext");
//     var options = pgo.AddComponent<OptionsInstaller>();    // fill options.keyboardSettings, .steamControlSettings
//     var project = pgo.AddComponent<ProjectContext>();
//     project.Installers.Add(options);
//     project.ScriptableObjectInstallers.Add(gameSettings);  // a GameSettings from ScriptableObject.CreateInstance
//     project.Install();   // optional: the first SceneContext installs it otherwise (DontDestroyOnLoad either way)
//   SceneContext: in a scene builder, add it with its installers listed in Installers / ScriptableObjectInstallers
//   (only the listed ones run; installers on the GameObject that are not listed do not):
//     var sgo = new GameObject("SceneContext");
//     var game = sgo.AddComponent<AutomationGameInstaller>();  // fill its prefab fields
//     var scene = sgo.AddComponent<SceneContext>();
//     scene.Installers.Add(game);
//   (Outside a scene builder Awake runs at AddComponent, before the lists are filled: add the SceneContext to
//   an inactive GameObject, fill the lists, then SetActive(true).)
//   Its Awake (execution order -9999) installs, with ProjectContext.Instance's container as parent, and injects
//   every MonoBehaviour under the scene's root objects; components to expose as bindings get a ZenjectBinding.
//   ProjectContext.Instance creates an empty project context if the start made none.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    public abstract class Context : MonoBehaviour
    {
        /// <summary>MonoInstallers this context runs, in order, after its ScriptableObjectInstallers.</summary>
        public List<MonoInstaller> Installers = new List<MonoInstaller>();
        public List<ScriptableObjectInstaller> ScriptableObjectInstallers = new List<ScriptableObjectInstaller>();

        public DiContainer Container { get; private set; }

        bool installed, initialized, disposed;
        List<IInitializable> initializables;
        List<ITickable> tickables;
        List<ILateTickable> lateTickables;
        List<IDisposable> disposables;

        internal bool IsInstalled => installed;

        protected void InstallInto(DiContainer container, GameObject[] roots)
        {
            if (installed) return;
            installed = true;
            Container = container;

            foreach (var root in roots)
                foreach (var zb in root.GetComponentsInChildren<ZenjectBinding>(true))
                    zb.BindInto(container);

            foreach (var installer in ScriptableObjectInstallers)
                if (installer != null) { container.Inject(installer); installer.InstallBindings(); }
            foreach (var installer in Installers)
                if (installer != null) { container.Inject(installer); installer.InstallBindings(); }

            foreach (var root in roots)
                foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && !(mb is Context) && !(mb is MonoInstallerBase)) container.Inject(mb);

            container.ResolveNonLazy();

            initializables = container.ResolveLocalAll<IInitializable>();
            tickables = container.ResolveLocalAll<ITickable>();
            lateTickables = container.ResolveLocalAll<ILateTickable>();
            disposables = container.ResolveLocalAll<IDisposable>();
        }

        internal void InitializeKernel()
        {
            if (!installed || initialized || disposed) return;
            initialized = true;
            foreach (var i in initializables) i.Initialize();
        }

        protected void TickKernel()
        {
            if (!initialized || disposed) return;
            for (int i = 0; i < tickables.Count; i++) tickables[i].Tick();
        }

        protected void LateTickKernel()
        {
            if (!initialized || disposed) return;
            for (int i = 0; i < lateTickables.Count; i++) lateTickables[i].LateTick();
        }

        internal void DisposeKernel()
        {
            if (!installed || disposed) return;
            disposed = true;
            for (int i = disposables.Count - 1; i >= 0; i--)
            {
                try { disposables[i].Dispose(); }
                catch (Exception e) { Debug.LogError("Error while disposing " + disposables[i].GetType().Name + ": " + e); }
            }
        }
    }

    /// <summary>The project-wide context: DontDestroyOnLoad, parent of every SceneContext's container.</summary>
    [DefaultExecutionOrder(-10000)]
    public class ProjectContext : Context
    {
        static ProjectContext instance;
        internal static readonly List<SceneContext> liveScenes = new List<SceneContext>();

        /// <summary>The project context, installed; an empty one is made if none exists.</summary>
        public static ProjectContext Instance
        {
            get
            {
                if (instance == null) instance = FindObjectOfType<ProjectContext>();
                if (instance == null) instance = new GameObject("ProjectContext").AddComponent<ProjectContext>();
                instance.Install();
                return instance;
            }
        }

        public void Install()
        {
            if (IsInstalled) return;
            if (instance == null) instance = this;
            DontDestroyOnLoad(gameObject);
            InstallInto(new DiContainer(), new[] { gameObject });
        }

        void Awake()
        {
            if (instance == null) instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void Start() => InitializeKernel();
        void Update() => TickKernel();
        void LateUpdate() => LateTickKernel();

        // Quitting disposes the scene contexts (last loaded first) before the project's own objects.
        void OnApplicationQuit()
        {
            for (int i = liveScenes.Count - 1; i >= 0; i--)
                if (liveScenes[i] != null) liveScenes[i].DisposeKernel();
            DisposeKernel();
        }

        void OnDestroy()
        {
            DisposeKernel();
            if (ReferenceEquals(instance, this)) instance = null;
        }
    }

    /// <summary>A scene's context: installs at Awake, initializes at Start, ticks each frame, disposes when its scene unloads.</summary>
    [DefaultExecutionOrder(-9999)]
    public class SceneContext : Context
    {
        public void Install()
        {
            if (IsInstalled) return;
            var parent = ProjectContext.Instance.Container;
            InstallInto(new DiContainer(parent), gameObject.scene.GetRootGameObjects());
        }

        void Awake()
        {
            ProjectContext.liveScenes.Add(this);
            Install();
        }

        void Start()
        {
            ProjectContext.Instance.InitializeKernel();
            InitializeKernel();
        }

        void Update() => TickKernel();
        void LateUpdate() => LateTickKernel();

        void OnDestroy()
        {
            ProjectContext.liveScenes.Remove(this);
            DisposeKernel();
        }
    }

    /// <summary>A scene component that binds the listed components of the scene into its context's container.</summary>
    public class ZenjectBinding : MonoBehaviour
    {
        public enum BindTypes { Self, AllInterfaces, AllInterfacesAndSelf, BaseType }

        public Component[] Components = new Component[0];
        public string Identifier = "";
        public BindTypes BindType = BindTypes.Self;

        internal void BindInto(DiContainer container)
        {
            foreach (var c in Components)
            {
                if (c == null) continue;
                var t = c.GetType();
                Type[] types;
                switch (BindType)
                {
                    case BindTypes.AllInterfaces: types = t.GetInterfaces(); break;
                    case BindTypes.AllInterfacesAndSelf: types = new List<Type>(t.GetInterfaces()) { t }.ToArray(); break;
                    case BindTypes.BaseType: types = new[] { t.BaseType }; break;
                    default: types = new[] { t }; break;
                }
                if (types.Length == 0) continue;
                var binder = container.Bind(types).FromInstance(c);
                if (!string.IsNullOrEmpty(Identifier)) binder.WithId(Identifier);
            }
        }
    }
}

/*
 * Registers the scene's services with the Zenject container, choosing the VR or flat-screen player
 * prefab by GlobalVREnabler.enabled. In either case, one spawned instance of that prefab supplies
 * every player-facing type listed with it. World, loading, research, inventory, construction and
 * elevator-line services are bound the same way in both modes. Bindings marked NonLazy are created
 * when the container starts instead of on first request.
 */
using UnityEngine;
using Zenject;

public class AutomationGameInstaller : MonoInstaller
{
    public GameObject vrPlayer;
    public GameObject flatScreenPlayer;
    public GameObject elevatorLinePrefab;
    public AudioGroup music;

    public override void InstallBindings()
    {
        // WorldController's Zenject hooks run at order -25, ahead of bindings left at the default
        // order of 0.
        Container.BindExecutionOrder<WorldController>(-25);
        if (GlobalVREnabler.enabled)
        {
            // AsSingle makes all five types resolve to components of one shared instance of the VR
            // prefab.
            Container.Bind(typeof(NotificationManager), typeof(Transform), typeof(WorldController.IControllablePlayer), typeof(PlayerHeadTransform), typeof(Camera)).FromComponentInNewPrefab(this.vrPlayer).AsSingle();
        }
        else
        {
            // Build selection, ErrorViewer and TetraConstruct are bound only in this flat-screen
            // branch, all from one shared prefab instance.
            Container.Bind(typeof(NotificationManager), typeof(BuildAnim.ISelectionCallback), typeof(WorldController.IControllablePlayer), typeof(BuildAnim.IController), typeof(ErrorViewer), typeof(TetraConstruct), typeof(PlayerHeadTransform), typeof(Transform), typeof(Camera)).FromComponentInNewPrefab(this.flatScreenPlayer).AsSingle();

            // This conditional binding gives BuildAnim a null Transform rather than the player
            // Transform bound above.
            this.Container.Bind<Transform>().FromInstance(null).WhenInjectedInto<BuildAnim>();
        }

        Container.BindInstance(music);

        Container.BindInterfacesAndSelfTo<SimpleMusicManager>().AsSingle();

        Container.BindFactoryCustomInterface<Item, GameObject, WorldObjectViewerFactory, IFactory<Item, GameObject>>().AsSingle().NonLazy();
        Container.BindFactoryCustomInterface<WorldManager, WorldManager.Factory, IFactory<WorldManager>>().AsSingle();

        Container.Bind<WorldObjectFactory>().AsSingle();

        Container.BindInterfacesAndSelfTo<WorldController>().AsSingle().NonLazy();

        // AsyncProcessor is added as a component to a new GameObject named Builder.
        Container.Bind<AsyncProcessor>().FromNewComponentOnNewGameObject().WithGameObjectName("Builder").AsSingle();
        Container.BindInterfacesAndSelfTo<AsyncSectorLoader>().AsSingle();

        Container.BindInterfacesAndSelfTo<GenerationParametersRenderer>().AsSingle();

        Container.BindInterfacesAndSelfTo<BiomeArtGenerator>().AsSingle();

        Container.BindInterfacesAndSelfTo<ResearchNotifier>().AsSingle().NonLazy();

        Container.BindInterfacesAndSelfTo<PlayerInventoryObserver>().AsSingle().NonLazy();

        Container.BindInterfacesAndSelfTo<PlayerConstruction>().AsSingle().NonLazy();
        Container.Bind<TutorialTipTracker>().AsSingle().NonLazy();
        Container.BindInterfacesAndSelfTo<PlayerRequestDispatcher>().AsSingle();

        // The id restricts this LineRenderer to injections that ask for ElevatorLine, and AsCached
        // reuses one prefab instance for them.
        Container.Bind<LineRenderer>().WithId("ElevatorLine").FromComponentInNewPrefab(this.elevatorLinePrefab).AsCached();
        Container.BindInterfacesAndSelfTo<ElevatorLinePositioner>().AsSingle().NonLazy();

       

        // The greeble and near-player compute bindings exist only on hardware with both GPU
        // instancing and compute shader support.
        if (UnityEngine.SystemInfo.supportsInstancing && UnityEngine.SystemInfo.supportsComputeShaders)
        {
            Container.BindFactory<Greeble, GreebleComputeBuilder, GreebleComputeBuilder.Factory>();

            Container.BindInterfacesAndSelfTo<GreebleManager>().AsSingle().NonLazy();

            Container.BindInterfacesAndSelfTo<NearToPlayerComputeRenderer>().AsSingle();
        }

        Container.BindInterfacesAndSelfTo<CullingManager>().AsSingle();
    }
}

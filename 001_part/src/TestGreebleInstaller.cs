/*
 * Zenject installer binding the greeble definitions, camera and settings, a GreebleComputeBuilder
 * factory per Greeble, and one eagerly created GreebleManager.
 */
using UnityEngine;
using Zenject;

public class TestGreebleInstaller : MonoInstaller
{
    public Greeble[] definitions;
    public Camera camera;

    public GreebleComputeBuilder.Settings greebleSettings;
    public override void InstallBindings()
    {
        Container.BindInstances(definitions, camera, greebleSettings);

        Container.BindFactory<Greeble, GreebleComputeBuilder, GreebleComputeBuilder.Factory>();
        Container.BindInterfacesAndSelfTo<GreebleManager>().AsSingle().NonLazy();
    }
}

/*
 * Registers startup services with the Zenject container: it fixes the run order of three services,
 * exposes the inspector-assigned control settings for injection, and creates each service as a
 * singleton. NonLazy makes each one get built when the container starts, not on first request.
 */
using UnityEngine;
using Zenject;

public class OptionsInstaller : MonoInstaller
{
    public KeyboardControlSystem.Settings keyboardSettings;
    public SteamControlSystem.Settings steamControlSettings;

    public override void InstallBindings()
    {
        // Lower numbers run first, so SteamManager precedes Overlord, which precedes
        // SteamControlSystem.
        Container.BindExecutionOrder<SteamManager>(-100);
        Container.BindExecutionOrder<Overlord>(-75);
        Container.BindExecutionOrder<SteamControlSystem>(-50);

        Container.BindFactory<Transform, GameObject, GameObject, UIHelper.Factory>().
            FromFactory<UIHelperFactory>();

        Container.Bind<UIHelper>().AsSingle().NonLazy();

        Container.BindInstances(keyboardSettings, steamControlSettings);

        Container.BindInterfacesAndSelfTo<OptionsManager>().AsSingle().NonLazy();
        Container.BindInterfacesAndSelfTo<SteamManager>().AsSingle().NonLazy();
        Container.BindInterfacesAndSelfTo<CustomTextMeshProSpriteManager>().AsSingle().NonLazy();
        Container.Bind<KeyboardControlSystem>().AsSingle().NonLazy();
        Container.BindInterfacesAndSelfTo<SteamControlSystem>().AsSingle().NonLazy();

        Container.BindInterfacesAndSelfTo<Overlord>().AsSingle().NonLazy();
    }
}

// Stand-in for Zenject's MonoInstaller and ScriptableObjectInstaller: objects whose InstallBindings adds
// bindings to the container they were injected with.
// Driving API (tests): container.Inject(installer); installer.InstallBindings();  -- which is what a
// Context does for each of its installers.
using System;
using UnityEngine;

namespace Zenject
{
    public class MonoInstallerBase : MonoBehaviour, IInstaller
    {
        [Inject] DiContainer _container;

        protected DiContainer Container => _container;

        public virtual void InstallBindings()
        {
            throw new NotImplementedException(GetType().Name + " does not override InstallBindings");
        }
    }

    public class MonoInstaller : MonoInstallerBase { }

    public class ScriptableObjectInstallerBase : ScriptableObject, IInstaller
    {
        [Inject] DiContainer _container;

        protected DiContainer Container => _container;

        public virtual void InstallBindings()
        {
            throw new NotImplementedException(GetType().Name + " does not override InstallBindings");
        }
    }

    public class ScriptableObjectInstaller : ScriptableObjectInstallerBase { }
}

// Stand-in for Zenject's attributes and small interfaces: [Inject], [InjectOptional], IInitializable,
// ITickable, ILateTickable, IValidatable, IInstaller, IFactory<...> and ZenjectException.
using System;

namespace Zenject
{
    /// <summary>Common part of [Inject] and [InjectOptional]: an optional binding id and the optional flag.</summary>
    public abstract class InjectAttributeBase : Attribute
    {
        public object Id { get; set; }
        public bool Optional { get; set; }
    }

    /// <summary>Marks the constructor, method, field, property or parameter the container fills.</summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Field |
                    AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectAttribute : InjectAttributeBase { }

    /// <summary>Like [Inject] with Optional = true: null (or the default) when nothing is bound.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectOptionalAttribute : InjectAttributeBase
    {
        public InjectOptionalAttribute() { Optional = true; }
    }

    /// <summary>Called once by the context after its bindings are built (Start of the context), in execution order.</summary>
    public interface IInitializable { void Initialize(); }

    /// <summary>Called by the context every Update.</summary>
    public interface ITickable { void Tick(); }

    /// <summary>Called by the context every LateUpdate.</summary>
    public interface ILateTickable { void LateTick(); }

    /// <summary>Interface only: nothing here runs validation.</summary>
    public interface IValidatable { void Validate(); }

    /// <summary>Something with bindings to install into the container it was injected with.</summary>
    public interface IInstaller { void InstallBindings(); }

    public interface IFactory { }
    public interface IFactory<TValue> : IFactory { TValue Create(); }
    public interface IFactory<TParam1, TValue> : IFactory { TValue Create(TParam1 param); }
    public interface IFactory<TParam1, TParam2, TValue> : IFactory { TValue Create(TParam1 param1, TParam2 param2); }

    /// <summary>Thrown for missing or ambiguous bindings, circular construction and misuse of a binding.</summary>
    public class ZenjectException : Exception
    {
        public ZenjectException(string message) : base(message) { }
        public ZenjectException(string message, Exception inner) : base(message, inner) { }
    }
}

// Stand-in for Zenject's PlaceholderFactory<...>: Create calls what BindFactory set up (a custom
// IFactory given by FromFactory, or a new TValue built by the container with the parameters as extra args).
using System.Collections.Generic;

namespace Zenject
{
    internal interface IFactoryProviderHolder
    {
        void SetProvider(System.Func<List<TypedArg>, object> provider);
    }

    public abstract class PlaceholderFactoryBase<TValue> : IValidatable, IFactoryProviderHolder
    {
        // Set by the binding that made this factory (BindFactory / BindFactoryCustomInterface).
        System.Func<List<TypedArg>, object> provider;

        void IFactoryProviderHolder.SetProvider(System.Func<List<TypedArg>, object> provider) { this.provider = provider; }

        internal TValue CreateInternal(List<TypedArg> args)
        {
            if (provider == null)
                throw new ZenjectException("Factory " + DiContainer.TypeName(GetType()) +
                    " was not made by a container binding (BindFactory), so it has nothing to create " +
                    DiContainer.TypeName(typeof(TValue)) + " with.");
            return (TValue)provider(args);
        }

        public virtual void Validate() { }
    }

    public class PlaceholderFactory<TValue> : PlaceholderFactoryBase<TValue>, IFactory<TValue>
    {
        public virtual TValue Create() => CreateInternal(new List<TypedArg>());
    }

    public class PlaceholderFactory<TParam1, TValue> : PlaceholderFactoryBase<TValue>, IFactory<TParam1, TValue>
    {
        public virtual TValue Create(TParam1 param) =>
            CreateInternal(new List<TypedArg> { new TypedArg(typeof(TParam1), param) });
    }

    public class PlaceholderFactory<TParam1, TParam2, TValue> : PlaceholderFactoryBase<TValue>, IFactory<TParam1, TParam2, TValue>
    {
        public virtual TValue Create(TParam1 param1, TParam2 param2) =>
            CreateInternal(new List<TypedArg> { new TypedArg(typeof(TParam1), param1), new TypedArg(typeof(TParam2), param2) });
    }
}

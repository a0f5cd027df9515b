using System;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// Resolves services and keeps them until it is disposed.
    /// </summary>
    public interface IResolutionContext : IDisposable
    {
        TService Resolve<TService>();

        object Resolve(Type serviceType);

        /// <summary>
        /// The public properties of args are passed as named arguments.
        /// </summary>
        TService Resolve<TService>(object args);

        void Release(object obj);
    }
}

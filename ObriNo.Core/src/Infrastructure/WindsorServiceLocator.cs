/*
 * Puts a Windsor container behind IServiceLocator. Each resolution context records every object it
 * resolves, so disposing the context releases all of them back to the container. The root context
 * is made once in the constructor and lasts as long as the locator. CreateResolutionContext gives
 * a new, separate context for shorter work. Every context shares the one container and so shares
 * its registrations and singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.Windsor;

namespace ObriNo.Core.Infrastructure
{
    public class WindsorServiceLocator : IServiceLocator
    {
        readonly IWindsorContainer _container;
        public WindsorServiceLocator(IWindsorContainer container) 
        {
            _container = container;
            RootResolutionContext = new WindsorResolutionContext(_container);
        }
        public IResolutionContext RootResolutionContext { get; private set; }

        public IResolutionContext CreateResolutionContext()
        {
            return new WindsorResolutionContext(_container);
        }
        
        public class WindsorResolutionContext : IResolutionContext, IDisposable
        {
            readonly IWindsorContainer _container;
            /// <summary>
            /// The same object resolved twice appears twice here, and Dispose releases it once for
            /// each entry.
            /// </summary>
            readonly List<object> _resolvedObjects = new List<object>();
                        
            public WindsorResolutionContext(IWindsorContainer container)
            {
                _container = container;
            }

            public TService Resolve<TService>()
            {
                var instance = _container.Resolve<TService>();

                _resolvedObjects.Add(instance);
                return instance;
            }

            public object Resolve(Type serviceType)
            {
                var instance = _container.Resolve(serviceType);

                _resolvedObjects.Add(instance);
                return instance;
            }

            public TService Resolve<TService>(object args)
            {
                // A ResolutionParameter gives its own argument set through ToArguments.
                if (args is ResolutionParameter parameter)
                {
                    var resolved = _container.Resolve<TService>(parameter.ToArguments());

                    _resolvedObjects.Add(resolved);
                    return resolved;
                }

                // Any other object has each public instance property passed as a named argument,
                // so new { id = 5 } passes ("id", 5). A null args fails here, because GetType is
                // called on it.
                var arguments =
                    args.GetType()
                        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                        .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(args))).ToList();


                var instance = _container.Resolve<TService>(arguments);

                _resolvedObjects.Add(instance);
                return instance;
            }

            public void Dispose()
            {
                // Each object is released to the container, which disposes the transients it tracks
                // and keeps the singletons and instances it owns.
                foreach (var obj in _resolvedObjects)
                {
                    _container.Release(obj);
                }

                // Clearing the list means a second Dispose releases nothing again.
                _resolvedObjects.Clear();
            }
            
            public void Release(object obj)
            {
                // The container disposes obj if it tracks it; obj leaves the tracked list, so a later
                // Dispose of this context does not release it again.
                _container.Release(obj);
                // List.Remove takes out only the first matching entry, so an object resolved twice
                // stays tracked once more.
                _resolvedObjects.Remove(obj);
            }
        }
    }
}

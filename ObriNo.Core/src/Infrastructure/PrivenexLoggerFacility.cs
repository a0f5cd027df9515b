/*
 * Supplies every ILogger dependency in a Castle Windsor container. Init adds the sub-resolver to
 * the kernel, and from then on the kernel asks it for each dependency of type ILogger. It builds
 * the logger through Log4NetLogger.LoggerFor.
 */
using ObriNo.Core.Infrastructure.Logging;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.Facilities;

namespace ObriNo.Core.Infrastructure
{
    public class PrivenexLoggerFacility : AbstractFacility
    {
        protected override void Init()
        {
            Kernel.Resolver.AddSubResolver(new PrivenexLoggerSubDependencyResolver());
        }
    }

    public class PrivenexLoggerSubDependencyResolver : ISubDependencyResolver
    {
        public bool CanResolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
        {
            return dependency.TargetItemType == typeof(ILogger);
        }

        public object Resolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
        {
            // A "loggerName" resolution argument names the logger; without one, the component's
            // full implementation type name is used, so a component of type A.B gets logger "A.B".
            return Log4NetLogger.LoggerFor(context.HasAdditionalArguments && context.AdditionalArguments.Contains("loggerName") ? (string)context.AdditionalArguments["loggerName"] : model.Implementation.FullName);
        }
    }

}

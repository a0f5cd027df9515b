using Castle.MicroKernel;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// An argument handed to the container as it is, for IResolutionContext.Resolve(args).
    /// </summary>
    public abstract class ResolutionParameter
    {
        internal abstract Arguments ToArguments();
    }
}

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// Hands out resolution contexts over the container.
    /// </summary>
    public interface IServiceLocator
    {
        /// <summary>
        /// The context that lives as long as the locator.
        /// </summary>
        IResolutionContext RootResolutionContext { get; }

        /// <summary>
        /// A new context; disposing it releases what it resolved.
        /// </summary>
        IResolutionContext CreateResolutionContext();
    }
}

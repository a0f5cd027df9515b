using System;

namespace RaceManagement.Exports
{
    /// <summary>
    /// Publishes results to the web in the background for as long as it lives; disposing it stops
    /// the publishing.
    /// </summary>
    public interface IResultPublisher : IDisposable
    {
    }
}

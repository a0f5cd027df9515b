using System;

namespace RaceManagement.Exports
{
    /// <summary>
    /// Sends event timing statistics to the client service in the background for as long as it
    /// lives; disposing it stops the sending.
    /// </summary>
    public interface IClientAdminClient : IDisposable
    {
    }
}

using System.Collections.Generic;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// An application that runs once per user; a later launch hands its command line to the
    /// running one.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}

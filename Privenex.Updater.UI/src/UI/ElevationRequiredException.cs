using System;

namespace Privenex.Updater.UI {
    /// <summary>
    /// Thrown by MainViewModel.ParseCommandLineArgs when installing needs admin privileges that
    /// the updater process does not have; the updater is then started again as administrator.
    /// </summary>
    public class ElevationRequiredException : Exception {
    }
}

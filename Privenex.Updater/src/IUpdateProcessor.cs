using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privenex.Updater
{
    /// <summary>
    /// Finds, downloads and hands over releases of one application to the updater.
    /// </summary>
    public interface IUpdateProcessor
    {
        /// <summary>
        /// The newest downloaded release, or null until one has been found.
        /// </summary>
        IObservable<Release> UpdateAvailable { get; }

        Tuple<Version, DateTime> GetCurrentInstallationInformation();

        Task<Release> CheckForUpdates(bool showPrivateReleases);

        Task<IEnumerable<Release>> FindReleases(Version installedVersion, bool showPreReleaseVersions, bool showPrivateReleases);

        Tuple<bool, Release> IsReleaseAvailable();

        Task InstallSpecificVersion(string version, string pathOverride);

        void InstallUpdate(Release release, string pathOverride);
    }
}

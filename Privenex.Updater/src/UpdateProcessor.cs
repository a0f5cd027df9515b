/*
 * Finds, downloads and starts application updates through a wrapped Updater. CheckForUpdates picks
 * the newest non-archived, non-prerelease release and downloads it if it is newer than the running
 * assembly. It then records that release with the Updater and publishes it on UpdateAvailable.
 * FindReleases lists newer releases for a given installed version. InstallUpdate copies the
 * updater UI to a temp folder and starts it there, passing the release fields as quoted positional
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.Reflection;
using System.Text;

namespace Privenex.Updater
{
    public class UpdateProcessor : IUpdateProcessor
    {
        private readonly Updater _updater;
        private readonly ILogger _logger;

        public UpdateProcessor(ApplicationType appType, ILogger logger)
        {
            _updater = new Updater(appType, logger);
            _logger = logger;
        }

        public IObservable<Release> UpdateAvailable => _updateAvailable;
        /// <summary>
        /// Seeded with null, so a new subscriber first receives null until a release is pushed, and
        /// afterwards the most recent one.
        /// </summary>
        private readonly BehaviorSubject<Release> _updateAvailable = new BehaviorSubject<Release>(null);

        public Tuple<Version, DateTime> GetCurrentInstallationInformation()
        {
            var installation = _updater.GetCurrentInstallation();
            // With no installation found, this returns version 0.0 and DateTime.MinValue instead
            // of null.
            return Tuple.Create(installation?.ProductVersion ?? new Version(0, 0), installation?.InstallDate ?? DateTime.MinValue);
        }

        public async Task<Release> CheckForUpdates(bool showPrivateReleases)
        {
            var releases = (await _updater.GetAvailableReleases(showPrivateReleases))
                .Where(r => !r.Prerelease && !r.Archived);

            // Unparsable versions sort as 0.0 and lose to any valid one; for example, 1.10 sorts
            // above 1.9 here, unlike string order.
            var latest = releases.OrderByDescending(r => Version.TryParse(r.Version, out var parsed) ? parsed : new Version(0, 0))
                .FirstOrDefault();

            if (latest != null)
            {
                var current = GetCurrentApplicationVersion();
                var latestAvailableVersion = new Version(latest.Version);

                // Compared with the executing assembly's version, so 2.1.0 against a running 2.0.5
                // triggers a download.
                if (latestAvailableVersion > current)
                {
                    // New version available, get it
                    await _updater.Download(latest.Filename, latest.Md5)
                        .LastOrDefaultAsync();

                    if (!string.IsNullOrEmpty(latest.ReleaseNotesUrl))
                    {
                        try
                        {
                            // Failure here is swallowed, so LocalReleaseNoteFilename stays unset
                            // and the release is still announced.
                            latest.LocalReleaseNoteFilename = await _updater.DownloadReleaseNotes(latest.ReleaseNotesUrl, latest.Version);
                        }
                        catch (Exception)
                        {
                            // if we can't connect to fetch the notes, the release is still good.
                        }
                    }

                    _updater.SetLatestUpdate(latest);
                    _updateAvailable.OnNext(latest);
                }

                // The release reaches callers only through UpdateAvailable; the task result is
                // null on every path.
                return null;
            }

            return null;
        }

        public async Task<IEnumerable<Release>> FindReleases(Version installedVersion, bool showPreReleaseVersions, bool showPrivateReleases)
        {
            // Unlike CheckForUpdates, archived releases are not removed here.
            var releases = await _updater.GetAvailableReleases(showPrivateReleases);

            return releases.Where(r => {
                if (Version.TryParse(r.Version, out var releaseVersion)) {
                    // Keeps a release only if it is strictly newer; with installed 1.2, a 1.3
                    // prerelease passes only when showPreReleaseVersions is true.
                    if (releaseVersion <= installedVersion || !showPreReleaseVersions && r.Prerelease) return false; 
                    return true;
                } else {
                    return false;
                }
            }).ToList();

        }

        public Tuple<bool, Release> IsReleaseAvailable()
        {
            return _updater.HasUpdateReady(GetCurrentApplicationVersion());
        }

        public async Task InstallSpecificVersion(string version, string pathOverride)
        {
            // Private releases are included, and the match is exact text, so "1.2" does not find
            // "1.2.0".
            var release = (await _updater.GetAvailableReleases(true))
                                         .FirstOrDefault(r => r.Version == version);

            if (release == null)
                throw new Exception($"Version {version} not found");

            InstallUpdate(release, pathOverride);
        }

        public void InstallUpdate(
            Release release,
            string pathOverride)
        {
            // Only null falls back to the default folder; an empty string passes through, leaving
            // just the executable name relative to the working directory.
            var updaterDirectory = (pathOverride ?? @"..\Privenex.Updater.UI\").Replace("{config}", "Release"); // pathOverride can be empty string literal
            var updaterExecutable = Path.Combine(updaterDirectory, "Privenex.Updater.UI.exe");
            _logger.Info($"Starting updater: {updaterExecutable}");

            if (File.Exists(updaterExecutable))
            {
                // The updater runs from a temp copy, and any earlier copy is deleted first so
                // stale files are not mixed in.
                var newDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "ObriNo.Update"));

                if (newDirectory.Exists)
                {
                    newDirectory.Delete(true);
                }

                new DirectoryInfo(updaterDirectory).CopyAll(newDirectory);

                var newUpdaterExecutable = Path.Combine(newDirectory.FullName, "Privenex.Updater.UI.exe");

                var psi = new ProcessStartInfo
                {
                    FileName = newUpdaterExecutable,
                    WorkingDirectory = newDirectory.FullName,
                    Arguments = $"{QuoteArgument(release.SoftwareType.ToString())} {QuoteArgument(release.Filename)} {QuoteArgument(release.Md5)} {QuoteArgument(release.Version)} {QuoteArgument(release.ReleaseNotesUrl)}",
                    UseShellExecute = true,
                    LoadUserProfile = true
                };

                _logger.Error($@"starting updater: fiole: {psi.FileName}, WDIR: {psi.WorkingDirectory}, Args: {psi.Arguments}");
                // The process is not waited on; this returns as soon as it starts.
                Process.Start(psi);
            }
            else
            {
                _logger.Error($"Unable to find updater: {updaterExecutable}");
            }
        }

        private static Version GetCurrentApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Quotes per the Windows command-line parsing rules. Null and empty values become an empty
        /// quoted argument, so later arguments keep their positions.
        /// Backslashes are doubled only before a quote or at the end: a\"b becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";
            // Values with no whitespace or quote, backslashes included, pass unchanged.
            if (value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return value;

            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    // A run of backslashes is held back until the next character shows whether it
                    // must be doubled.
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                sb.Append(c);
                backslashes = 0;
            }

            // A trailing run is doubled so it cannot escape the closing quote: my dir\ becomes "my
            // dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}

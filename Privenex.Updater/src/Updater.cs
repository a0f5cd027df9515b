using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;

namespace Privenex.Updater
{
    /// <summary>
    /// Talks to the release server and Windows Installer for one application. Installers and
    /// release notes are downloaded to ObriNo\updates\&lt;application&gt; under app data, where
    /// the latest announced release is also recorded.
    /// </summary>
    public class Updater
    {
        private const string ProductName = "ObriNo";
        private const string LatestUpdateFileName = "latest.json";

        private readonly ApplicationType _appType;
        private readonly ILogger _logger;

        public Updater(ApplicationType appType, ILogger logger)
        {
            _appType = appType;
            _logger = logger;
        }

        /// <summary>
        /// Base address of the release server: the ReleaseServerUrl app setting, else the public
        /// server.
        /// </summary>
        private static string ReleaseServerUrl => ConfigurationManager.AppSettings["ReleaseServerUrl"] ?? "https://releases.example";

        private string DownloadDirectory => PrivenexFolders.GetAppDataPath(Path.Combine("updates", _appType.ToString()));

        private string GetDownloadPath(string fileName)
        {
            return Path.Combine(DownloadDirectory, Path.GetFileName(fileName));
        }

        /// <summary>
        /// The server lists every application's releases; only this application's are returned,
        /// and private ones only when asked for.
        /// </summary>
        public async Task<IEnumerable<Release>> GetAvailableReleases(bool showPrivateReleases)
        {
            using (var client = new HttpClient())
            {
                var json = await client.GetStringAsync($"{ReleaseServerUrl}/api/v1/releases?softwareType={_appType}");
                var releases = JsonConvert.DeserializeObject<List<Release>>(json) ?? new List<Release>();
                return releases.Where(r => r.SoftwareType == _appType && (showPrivateReleases || r.Public)).ToList();
            }
        }

        /// <summary>
        /// Emits the percentage downloaded and completes once the file is in place and matches
        /// the MD5 checksum; a file already downloaded with that checksum is not fetched again. A
        /// file that does not match is deleted and the sequence fails.
        /// </summary>
        public IObservable<int> Download(string fileName, string md5)
        {
            return Observable.Create<int>(async (observer, cancellationToken) =>
            {
                var filePath = GetDownloadPath(fileName);
                if (File.Exists(filePath) && HasChecksum(filePath, md5))
                {
                    observer.OnNext(100);
                    return;
                }

                Directory.CreateDirectory(DownloadDirectory);
                _logger.Info($"Downloading {fileName} to {filePath}");
                using (var client = new HttpClient())
                using (var response = await client.GetAsync($"{ReleaseServerUrl}/api/v1/releases/download/{Uri.EscapeDataString(fileName)}",
                           HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength;
                    using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (var target = File.Create(filePath))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        var lastPercent = -1;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, cancellationToken);
                            received += read;
                            var percent = length > 0 ? (int) (received * 100 / length.Value) : 0;
                            if (percent != lastPercent)
                            {
                                observer.OnNext(percent);
                                lastPercent = percent;
                            }
                        }
                    }
                }

                if (!HasChecksum(filePath, md5))
                {
                    File.Delete(filePath);
                    throw new InvalidDataException($"Downloaded file {fileName} does not match its MD5 checksum");
                }
            });
        }

        private static bool HasChecksum(string filePath, string md5)
        {
            using (var stream = File.OpenRead(filePath))
            using (var hash = MD5.Create())
            {
                return string.Equals(Convert.ToHexString(hash.ComputeHash(stream)), md5, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Saves the notes as ReleaseNotes-&lt;version&gt; (keeping the URL's extension) and
        /// returns the file's path.
        /// </summary>
        public async Task<string> DownloadReleaseNotes(string releaseNotesUrl, string version)
        {
            Directory.CreateDirectory(DownloadDirectory);
            var filePath = Path.Combine(DownloadDirectory, $"ReleaseNotes-{version}{Path.GetExtension(new Uri(releaseNotesUrl).AbsolutePath)}");
            using (var client = new HttpClient())
            {
                File.WriteAllBytes(filePath, await client.GetByteArrayAsync(releaseNotesUrl));
            }

            return filePath;
        }

        /// <summary>
        /// Records the release whose installer has been downloaded, so it is offered again after a
        /// restart.
        /// </summary>
        public void SetLatestUpdate(Release release)
        {
            Directory.CreateDirectory(DownloadDirectory);
            File.WriteAllText(Path.Combine(DownloadDirectory, LatestUpdateFileName), JsonConvert.SerializeObject(release));
        }

        /// <summary>
        /// True with the recorded release when it is newer than currentVersion and its installer
        /// is still downloaded.
        /// </summary>
        public Tuple<bool, Release> HasUpdateReady(Version currentVersion)
        {
            var latestFile = Path.Combine(DownloadDirectory, LatestUpdateFileName);
            var release = File.Exists(latestFile) ? JsonConvert.DeserializeObject<Release>(File.ReadAllText(latestFile)) : null;
            if (release != null && Version.TryParse(release.Version, out var version) && version > currentVersion
                && File.Exists(GetDownloadPath(release.Filename)))
            {
                return Tuple.Create(true, release);
            }

            return Tuple.Create(false, (Release) null);
        }

        /// <summary>
        /// The newest installed version of the product, or null when it is not installed.
        /// </summary>
        public ProductInstallation GetCurrentInstallation()
        {
            return ProductInstallation.GetProducts(null, null, UserContexts.All)
                .Where(p => p.ProductName == ProductName)
                .OrderByDescending(p => p.ProductVersion)
                .FirstOrDefault();
        }

        public string GetInstallLocation()
        {
            return GetCurrentInstallation()?.InstallLocation;
        }

        /// <summary>
        /// Each application has its own folder under the install location.
        /// </summary>
        public string GetAppDir()
        {
            return _appType == ApplicationType.Cloud ? "ObriNoService" : "ObriNo.UI";
        }

        public string GetAppName()
        {
            return GetAppDir() + ".exe";
        }

        /// <summary>
        /// Windows Installer installs for all users, which needs an elevated process on Windows.
        /// </summary>
        public bool AdminPrivilegesRequired()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using (var identity = WindowsIdentity.GetCurrent())
            {
                return !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Removes the installed product before the downloaded installer fileName runs, emitting 0
        /// and 100; completes without a value when nothing is installed.
        /// </summary>
        public IObservable<int> UninstallIfNeeded(string fileName)
        {
            return Observable.Create<int>((observer, cancellationToken) => Task.Run(() =>
            {
                var installation = GetCurrentInstallation();
                if (installation == null)
                {
                    return;
                }

                _logger.Info($"Uninstalling {installation.ProductName} {installation.ProductVersion} before installing {fileName}");
                observer.OnNext(0);
                Installer.ConfigureProduct(installation.ProductCode, 0, InstallState.Absent, "REBOOT=ReallySuppress");
                observer.OnNext(100);
            }, cancellationToken));
        }

        /// <summary>
        /// Runs the downloaded installer fileName, emitting 0 and 100.
        /// </summary>
        public IObservable<int> Install(string fileName)
        {
            return Observable.Create<int>((observer, cancellationToken) => Task.Run(() =>
            {
                var packagePath = GetDownloadPath(fileName);
                if (!File.Exists(packagePath))
                {
                    throw new FileNotFoundException($"Installer {fileName} has not been downloaded", packagePath);
                }

                _logger.Info($"Installing {packagePath}");
                observer.OnNext(0);
                Installer.InstallProduct(packagePath, "ACTION=INSTALL REBOOT=ReallySuppress");
                observer.OnNext(100);
            }, cancellationToken));
        }
    }
}

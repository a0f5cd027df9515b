/*
 * Keeps a local licence confirmed against a licensing server. ValidateLocalLicence is the entry
 * point: it checks the licence locally, then either schedules a server check or asks the server at
 * once. ValidateLicenceWithServer posts machine details and updates the stored licence from the
 * answer, by importing, refreshing stats or revoking. Each attempt re-arms a single-shot timer,
 * which leads to the next attempt. RedeemAccessCode exchanges a code for a licence through a
 * second endpoint and re-arms the same timer. Subscribers learn of changes through
 * LicenceStateChanged, and the cached validity and error text change only when the licence raises
 * StatusChanged.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;

namespace Privenex.Licencing
{
    /// <summary>
    /// Checks the local licence, then confirms it with the licensing server on a one-shot timer
    /// that reschedules itself after each attempt.
    /// </summary>
    public class LicenceServiceClient : ILicenceServiceClient
    {
        /// <summary>
        /// The licence store that every method reads and changes; server answers act on it through
        /// Import, UpdateStats and Revoke.
        /// </summary>
        private readonly ILicense _licence;
        private readonly ILogger _logger;
        private readonly string _db;
        /// <summary>
        /// This field holds the only scheduled check; the old timer is disposed before each
        /// replacement so that two timers from this field never stay pending together.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Fires in two cases: when a StatusChanged event from the licence is forwarded, and
        /// directly after each definitive answer from the validate or redeem endpoint.
        /// </summary>
        private readonly Subject<Unit> _licenceStateChanged = new Subject<Unit>();


        public LicenceServiceClient(
            ILicense licence,
            ILogger logger, string db)
        {
            _licence = licence;
            _logger = logger;
            _db = db;

            // Cached state is refreshed before subscribers are told, so they read current values.
            _licence.StatusChanged.Subscribe(x =>
            {
                IsLicenceValid = _licence.IsValid;
                LicenceErrorMessage = _licence.Status;
                _licenceStateChanged.OnNext(x);
            });
        }

        /// <summary>
        /// This is a cached value that stays false until the licence first raises StatusChanged,
        /// whereas LicenceName, LicenceStatus and LicenceExpiration read the licence live.
        /// </summary>
        public bool IsLicenceValid { get; private set; }

        public string LicenceName => _licence.Name;

        public string LicenceStatus => _licence.Status;

        public DateTime LicenceExpiration => _licence.Expiration;

        /// <summary>
        /// Holds the licence Status as it was at the last StatusChanged; LicenceStatus gives the
        /// current value.
        /// </summary>
        public string LicenceErrorMessage { get; private set; }

        public IObservable<Unit> LicenceStateChanged => _licenceStateChanged;

        /// <summary>
        /// Base address of the licensing server: the LicenceServerUrl app setting, else the
        /// public server.
        /// </summary>
        private static string LicenceServerUrl =>
            System.Configuration.ConfigurationManager.AppSettings["LicenceServerUrl"] ?? "https://licensing.example";

        public void ImportFromFile(string licenseText)
        {
            // Both date arguments are DateTimeOffset.MinValue here, while the server path passes
            // the current UTC time when it imports a licence.
            _licence.Import(licenseText, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
        }

        /// <summary>
        /// A locally valid licence returns at once and schedules a server check after 10 seconds;
        /// otherwise the server is asked straight away.
        /// </summary>
        public async Task<(bool IsValid, string Message, bool Indeterminate)> ValidateLocalLicence()
        {
            // Cancels any pending check first, so an earlier schedule cannot fire while this
            // validation runs.
            _timer?.Dispose();
            try
            {
                _licence.Validate();
                ResetTimer(TimeSpan.FromSeconds(10));
                return (true, "", false);
            }
            catch (LicenseException le)
            {
                _logger.Warn("Licence validation failed", le);
            }

            // Reached only when Validate throws a LicenseException; the server result comes back
            // unchanged, including its Indeterminate flag.
            return await ValidateLicenceWithServer();
        }

        public AuthenticationHeaderValue CreateAuthHeader()
        {
            // The licence id goes in the Token scheme; for a licence with an empty id,
            // ValidateLicenceWithServer returns before this header is built.
            return new AuthenticationHeaderValue("Token", $"token={_licence.LicenceId}");
        }

        private void ResetTimer(TimeSpan interval)
        {
            _timer?.Dispose();

            // Period of -1 ms disables repeats, so each run fires once and the next interval is
            // chosen by the outcome.
            _timer = new Timer(async (state) => { await ValidateLicenceWithServer(); }, null,
                interval, TimeSpan.FromMilliseconds(-1));
        }

        /// <summary>
        /// Response body used by both endpoints; Licence carries new licence text only when the
        /// server issues one.
        /// </summary>
        private class ValidateLicenceResponse
        {
            public bool IsValid { get; set; }

            public string Message { get; set; }

            public string Licence { get; set; }
        }

        private async Task<(bool IsValid, string Message, bool Indeterminate)> ValidateLicenceWithServer()
        {
            try
            {
                // Compared below with LastLicenceCheckVersion, so a recent check by another
                // application version does not count.
                var version = Assembly.GetEntryAssembly().GetName().Version;

                // If valid and checked in the last 6 hours then don't check again

                if (_licence.IsValid)
                {
                    // Skipped only when checked within 6 hours by this same application version,
                    // so upgrades always re-check.
                    if (_licence.LastLicenceCheck > DateTimeOffset.UtcNow.AddHours(-6)
                        && _licence.LastLicenceCheckVersion == version)
                    {
                        _logger.Info("Skipping licence server validation - checked within 6 hours");
                        ResetTimer(TimeSpan.FromHours(6));
                        return (true, "", false);
                    }
                }

                // Hardware and environment details are sent with each validation request.
                var machineInfo = _licence.GetMachineInfo();

                // Renewal is requested when the licence is invalid, expires within 14 days, or was
                // last renewed more than 14 days ago.
                var forceRenewal = !_licence.IsValid || _licence.Expiration < DateTime.UtcNow.AddDays(14) ||
                                   _licence.LastRenewDate < DateTime.UtcNow.AddDays(-14);

                // As an example, a licence that expires in 10 days sets DatabaseRequired true even
                // if it was renewed yesterday. The _db field is serialized under its field name.
                var data = new
                {
                    DatabaseRequired = forceRenewal,
                    machineInfo.MachineName,
                    machineInfo.Manufacturer,
                    machineInfo.Model,
                    machineInfo.ProcessorId,
                    machineInfo.PrimaryDiskId,
                    machineInfo.Motherboard,
                    machineInfo.Nics,
                    machineInfo.AppVersion,
                    machineInfo.OsVersion,
                    machineInfo.Memory,
                    machineInfo.Processor,
                    machineInfo.ClrVersion,
                    _db
                };
                // Without an id the server cannot identify the licence, so no request is made and
                // no retry is scheduled.
                if (_licence.LicenceId == Guid.Empty)
                {
                    // No valid local licence
                    return (false, "Licence is invalid or corrupted", false);
                }

                // A new HttpClient is created for each call and disposed when the call ends.
                using (var client = new HttpClient())
                {
                    var url = $"{LicenceServerUrl}/api/v1/licence/validate";

                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.Add("Accept", "application/json");
                    // The licence type travels in a custom header rather than in the JSON body.
                    request.Headers.Add("SoftwareType", _licence.LicenceType.ToString());
                    request.Headers.Authorization = CreateAuthHeader();
                    var json = JsonConvert.SerializeObject(data);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    _logger.Info(
                        $"Validating licence against server, forceRenewal={forceRenewal}, lastRenewal={_licence.LastRenewDate}");
                    var result = await client.SendAsync(request);
                    // Only success status codes have their body parsed; any other status is
                    // treated as indeterminate.
                    if (result.IsSuccessStatusCode)
                    {
                        var response =
                            JsonConvert.DeserializeObject<ValidateLicenceResponse>(await result.Content
                                .ReadAsStringAsync());
                        if (response.IsValid)
                        {
                            if (!string.IsNullOrWhiteSpace(response.Licence))
                            {
                                _logger.Info($"New licence issued");
                                // A returned licence replaces the stored one and resets both
                                // dates; otherwise only the dates are refreshed.
                                _licence.Import(response.Licence, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
                            }
                            else
                            {
                                _logger.Info($"Licence valid");
                                _licence.UpdateStats(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
                            }
                        }
                        else
                        {
                            _logger.Info($"Server returned invalid response: {response.Message}");
                            // An explicit invalid answer revokes the stored licence immediately,
                            // unlike network failures which stay indeterminate and retry in 15
                            // minutes.
                            _licence.Revoke();
                        }

                        // Notifies subscribers on every definitive answer, whether the licence was
                        // imported, refreshed or revoked.
                        _licenceStateChanged.OnNext(Unit.Default);
                        // After any definitive answer the next check is in 6 hours.
                        ResetTimer(TimeSpan.FromHours(6));
                        // Indeterminate is false because the server gave an answer; IsValid and
                        // Message come from the response.
                        return (response.IsValid, response.Message, false);
                    }

                    // A non-success status leaves the licence unchanged and schedules a retry
                    // sooner than the six-hour cycle.
                    _logger.Error(
                        $"Failed to validate licence. server returned statuys {result.StatusCode}");
                    ResetTimer(TimeSpan.FromMinutes(15));
                    return (false, "Unable to validate licence.  Please check your internet connection and retry",
                        true);
                }
            }
            catch (HttpRequestException e)
            {
                // The transport status is logged only when the inner exception is a WebException;
                // other request failures log nothing but still get a retry in 15 minutes.
                if (e.InnerException is WebException web)
                {
                    _logger.Error(
                        $"Failed to validate licence. server returned status {web.Status}");
                }

                ResetTimer(TimeSpan.FromMinutes(15));
                return (false, "Unable to validate licence.  Please check your internet connection and retry", true);
            }
            catch (Exception e)
            {
                // Any other failure also leaves the licence as it is. Its exception message is
                // returned as an indeterminate result.
                _logger.Error("Failed to validate licence", e);
                ResetTimer(TimeSpan.FromMinutes(15));
                return (false, e.Message, true);
            }
        }

        /// <summary>
        /// Sends an access code to the server, which may issue a licence in return. No
        /// Authorization header is added, and the body carries AccessCode in place of
        /// DatabaseRequired and leaves out Memory and Processor.
        /// </summary>
        public async Task<(bool Success, string Result)> RedeemAccessCode(string accessCode)
        {
            try
            {
                _ = Assembly.GetEntryAssembly().GetName().Version;

                var machineInfo = _licence.GetMachineInfo();

                var data = new
                {
                    AccessCode = accessCode,
                    machineInfo.MachineName,
                    machineInfo.Manufacturer,
                    machineInfo.Model,
                    machineInfo.ProcessorId,
                    machineInfo.PrimaryDiskId,
                    machineInfo.Motherboard,
                    machineInfo.Nics,
                    machineInfo.AppVersion,
                    machineInfo.OsVersion,
                    machineInfo.ClrVersion,
                    _db
                };
                using (var client = new HttpClient())
                {
                    var url = $"{LicenceServerUrl}/api/v1/licence/redeemAccessCode";

                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("SoftwareType", _licence.LicenceType.ToString());
                    var json = JsonConvert.SerializeObject(data);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    _logger.Info("Validating access code against server");
                    var result = await client.SendAsync(request);
                    if (result.IsSuccessStatusCode)
                    {
                        var response =
                            JsonConvert.DeserializeObject<ValidateLicenceResponse>(await result.Content
                                .ReadAsStringAsync());
                        // A valid answer with no licence text changes nothing stored, but
                        // subscribers are still notified and the timer is still reset.
                        if (response.IsValid)
                        {
                            if (!string.IsNullOrWhiteSpace(response.Licence))
                            {
                                _logger.Info($"New licence issued");
                                _licence.Import(response.Licence, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
                            }
                            else
                            {
                                _logger.Info($"No licence returned from server");
                            }
                        }
                        else
                        {
                            _logger.Info($"Server returned invalid response: {response.Message}");
                            // An invalid answer to a code revokes the stored licence in the same
                            // way that a failed validation does.
                            _licence.Revoke();
                        }

                        _licenceStateChanged.OnNext(Unit.Default);
                        // The next server validation runs 6 hours after any definitive redeem
                        // answer, including one that revoked the licence.
                        ResetTimer(TimeSpan.FromHours(6));
                        return (response.IsValid, response.Message);
                    }

                    // Status 422 carries a readable reason in the body, which is passed to the
                    // caller.
                    if ((int) result.StatusCode == 422)
                    {
                        var response =
                            JsonConvert.DeserializeObject<ValidateLicenceResponse>(await result.Content
                                .ReadAsStringAsync());
                        _logger.Error($"Failed to redeem access code. {response.Message}");
                        return (false, response.Message);
                    }

                    // Unlike the validate path, other failure statuses leave the timer alone, so
                    // whatever check was already scheduled still runs.
                    _logger.Error(
                        $"Failed to redeem access code. server returned status {result.StatusCode}");
                    return (false, "Unable to contact licence server");
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to redeem access code", e);
                // The retry scheduled here runs ValidateLicenceWithServer, not another attempt to
                // redeem the code.
                ResetTimer(TimeSpan.FromMinutes(15));
                return (false, e.Message);
            }
        }
    }
}

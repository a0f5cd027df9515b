/*
 * Builds an event's results model from the database, serializes it to gzip-compressed JSON and
 * streams it as a POST body to the promoter's results service, with a similar path for
 * championship tables. Each upload runs on a thread-pool task. It opens the request stream under a
 * 45-second race, writes the JSON through GZip and StreamWriter layers, and turns any exception
 * into an UploadResult carrying a status text. After a successful results post, the same in-memory
 * model is handed to the UKart and TKZ clients. Their outcomes are reported only through the
 * progress callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Serialization.Newtonsoft;
using Newtonsoft.Json;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Core.Queries;
using RaceManagement.Core.ResultsIntegration;
using RaceManagement.Exports.Excel.ChampTable;
using RaceManagement.Timing.Engine.Model;

namespace RaceManagement.Exports
{
    /// <summary>
    /// Posts an event's results to the promoter's results service, then optionally forwards the
    /// same model to UKart and the TKZ export. Disposing it disposes the shared NHibernate session.
    /// </summary>
    public class ResultApiClient : IResultApiClient, IDisposable
    {
        //use v2 for now, watch out for future versions.
        public ResultApiClient(IReadOnlySession nhSession, ILogger logger, UkartApiClient ukartApiClient, TkzFileUploadClient tkzUploadClient, ITimingSettings timingSettings)
        {
            // Dependencies are stored as given; the UKart and TKZ clients are only touched after a
            // successful main post.
            _nhSession = nhSession;
            _logger = logger;
            _ukartApiClient = ukartApiClient;
            _tkzUploadClient = tkzUploadClient;
            _timingSettings = timingSettings;
        }

        /// <summary>
        /// Used for the event, merge, lap and notification queries, and disposed by Dispose.
        /// </summary>
        private readonly IReadOnlySession _nhSession;
        private readonly ILogger _logger;
        private readonly UkartApiClient _ukartApiClient;
        private readonly TkzFileUploadClient _tkzUploadClient;
        /// <summary>
        /// Shared across instances; only used to number debug dump files, hence the Interlocked
        /// increment.
        /// </summary>
        private static int _seq = 1;
        /// <summary>
        /// EnableTkzExport is read at the end of each upload, not cached at construction.
        /// </summary>
        private readonly ITimingSettings _timingSettings;

        /// <summary>
        /// Serves both as WebClientWithTimeout.Timeout and as the delay raced against opening the
        /// request stream, so each phase gets up to 45 seconds.
        /// </summary>
        private static readonly TimeSpan WebTimeout = TimeSpan.FromMilliseconds(45000);

        /// <summary>
        /// Passes null overrides, so the URL, token and site all come from the event's promoter.
        /// </summary>
        public Task<UploadResult> UploadResults(int eventId, string eventCode, string eventName, bool provisional, bool hide, Action<ResultUploadState, string> uploadProgressStatus)
        {
            return UploadResults(null, eventId, eventCode, eventName, provisional, hide, null, null, uploadProgressStatus);
        }

        /// <summary>
        /// Supplies a no-op progress callback so the private method can invoke it unconditionally.
        /// </summary>
        public Task<UploadResult> UploadResults(string urlOverride, int eventId, string eventCode, string eventName, bool provisional, bool hide, int? siteOverride = null, string tokenOverride = null)
        {
            return UploadResults(urlOverride, eventId, eventCode, eventName, provisional, hide, siteOverride, tokenOverride, (sts, msg) => { });
        }

        /// <summary>
        /// Progress is reported through uploadProgressStatus: Compiling, then Uploaded or Failed,
        /// then the optional UKart and TKZ states. Failure of the main upload returns early, so the
        /// forwarding steps only run after a successful post.
        /// </summary>
        private Task<UploadResult> UploadResults(string urlOverride, int eventId, string eventCode, string eventName, bool provisional, bool hide, int? siteOverride, string tokenOverride, Action<ResultUploadState, string> uploadProgressStatus)
        {
            return Task.Run(async () => //Run the async stuff on a thread pool thread in the background. This gets round an issue with WebClient where the timeout CancelAsync() method firing on .Net version of the timer
            {
                // Declared outside the try so the forwarding steps after it can use them; every
                // catch returns, so they are always assigned when execution gets past the try.
                Event evt;
                ResultsUpload uploadModel;
                Promoter promoter;

                try
                {
                    // One helper supplies the event together with its merges and per-session laps,
                    // matching the inputs that CreateExportModel expects.
                    var eventResultData = GetEventWithSessionsAndLapsQuery.GetEventWithSessionsAndLaps(_nhSession, eventId);
                    evt = eventResultData.Event;
                    var merges = eventResultData.Merges;
                    var laps = eventResultData.Laps;

                    // Notices with a null IsCancelled are treated as not cancelled and included.
                    var dns = _nhSession.Query<SpecificDriverNotification>().Where(dn => dn.Session.Event.Id == eventId && (dn.IsCancelled ?? false) == false).ToList();


                    // A null promoter makes BuildServiceUrl's argument access throw, and the
                    // general handler turns that into a failed result.
                    promoter = evt.Promoter;


                    // Built once and reused unchanged for the main post, UKart and TKZ.
                    uploadModel = new JsonResultBuilder().CreateExportModel(evt, laps, merges, dns, eventCode, eventName, provisional, hide);

                    // Null properties are omitted, and the four converters handle the timestamp
                    // types. This is the same configuration the file export uses, so both outputs
                    // share one JSON shape.
                    var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
                    serializer.Converters.Add(new TimeStampJsonConverter());
                    serializer.Converters.Add(new NullableTimeStampJsonConverter());
                    serializer.Converters.Add(new RawTimeStampJsonConverter());
                    serializer.Converters.Add(new NullableRawTimeStampJsonConverter());

                    // Reported after the model is built but before any network work starts.
                    uploadProgressStatus(ResultUploadState.Compiling, "");

                    // A non-blank urlOverride replaces the promoter's ResultApiUri entirely; only
                    // its scheme, host, port and the staging rule survive.
                    var url = BuildServiceUrl(urlOverride, promoter.ResultApiUri, "api/v2/uploads.json");

                    using (var client = new WebClientWithTimeout { Timeout = WebTimeout })
                    {
                        // The second WebProxy argument is false, so local addresses are not
                        // bypassed and also go through the proxy.
                        var proxy = System.Configuration.ConfigurationManager.AppSettings["Proxy"];
                        if (!string.IsNullOrWhiteSpace(proxy))
                        {
                            client.Proxy = new WebProxy(new Uri(proxy), false);
                        }

                        // Overrides win only when non-null; otherwise the promoter's token and
                        // site id are sent.
                        var token = tokenOverride ?? promoter.ResultApiAuthToken;
                        var site = siteOverride ?? promoter.ResultsSiteId;

                        // The body is gzip-compressed JSON, so Content-Encoding must stay gzip to
                        // match the GZipStream below.
                        client.Headers.Add("Content-Type", "gzip/json; charset=UTF-8");
                        client.Encoding = Encoding.UTF8;
                        // Sent as a header value of the form "Token token=" followed by the token.
                        client.Headers.Add("Authorization", $"Token token={token}");
                        client.Headers.Add("timing_system_id", site.ToString());
                        client.Headers.Add("Content-Encoding", "gzip");

                        // Returns the request body stream; the POST itself completes when that
                        // stream is disposed.
                        var openWrite = client.OpenWriteTaskAsync(new Uri(url), "POST");
                        // OpenWriteTaskAsync is raced against its own delay because WebClient's
                        // timeout does not cover opening the request stream; on timeout the
                        // request is cancelled and a failed result returned.
                        Task.WaitAny(Task.Delay(WebTimeout), openWrite);
                        if (!openWrite.IsCompleted)
                        {
                            uploadProgressStatus(ResultUploadState.Failed, "Upload timed out");
                            client.CancelAsync();
                            return new UploadResult(false) { ErrorMessage = "Upload timed out" };
                        }
                        // The POST is only sent when the request stream is closed, so
                        // serialization happens inside these usings and the gzip footer is flushed
                        // before that.
                        using (var stream = openWrite.Result)
                        using (var gzipStream = new GZipStream(stream, CompressionMode.Compress))
                        using (var resultsStream = new StreamWriter(gzipStream))
                        using (JsonWriter writer = new JsonTextWriter(resultsStream))
                        {
                            serializer.Serialize(writer, uploadModel);
                        }
                        // Only reached if closing the stream chain did not throw, so an error
                        // response from the service skips this state.
                        uploadProgressStatus(ResultUploadState.Uploaded, "");
                    }
                }
                catch (AggregateException e)
                {
                    // Reading openWrite.Result on a faulted task wraps the cause here; only the
                    // first inner exception is examined.
                    var innerException = e.InnerExceptions.FirstOrDefault();
                    if (innerException != null)
                    {
                        var webException = e.InnerExceptions.First() as WebException;
                        if (webException != null)
                        {
                            // For example, a protocol error gives "Status 7 (ProtocolError)
                            // [message]".
                            var statusText = $"Status {(int)webException.Status} ({webException.Status}) [{webException.Message}]";
                            _logger.Error("Error uploading results: " + statusText, webException);
                            uploadProgressStatus(ResultUploadState.Failed, statusText);
                            return new UploadResult(false) { ErrorMessage = statusText };
                        }
                        _logger.Error("Error uploading results: " + innerException.Message, e);
                        uploadProgressStatus(ResultUploadState.Failed, innerException.Message);
                        return new UploadResult(false) { ErrorMessage = innerException.Message };
                    }
                    // An AggregateException with no inner exceptions falls back to its own
                    // message.
                    uploadProgressStatus(ResultUploadState.Failed, e.Message);
                    return new UploadResult(false) { ErrorMessage = e.Message };
                }
                catch (WebException webException)
                {
                    // A WebException thrown directly, for example while closing the request
                    // stream, is formatted without the bracketed message.
                    var statusText = $"Status {(int)webException.Status} ({webException.Status})";
                    _logger.Error("Error uploading results: " + statusText, webException);
                    uploadProgressStatus(ResultUploadState.Failed, statusText);
                    return new UploadResult(false) { ErrorMessage = statusText };
                }
                catch (Exception e)
                {
                    // Catches everything else, including failures while querying, building the
                    // model or parsing the URL.
                    _logger.Error("Error uploading results", e);
                    uploadProgressStatus(ResultUploadState.Failed, e.Message);
                    return new UploadResult(false) { ErrorMessage = e.Message };
                }

                // Forwarding failures are reported through progress only; the overall result stays
                // successful.
                if (promoter != null && evt != null && uploadModel != null)
                {
                    // A blank UkartUrl skips UKart entirely, and no UKart state is reported at
                    // all.
                    if (!string.IsNullOrWhiteSpace(promoter.UkartUrl))
                    {
                        // UKart forwarding needs both a promoter URL and an event id on the event;
                        // the id is appended as an extra query parameter, so the URL is expected
                        // to already hold a query string.
                        if (!string.IsNullOrWhiteSpace(evt?.UkartEventId))
                        {
                            try
                            {
                                // UkartQueued is always followed by either UkartUploaded or
                                // UkartFailed with the exception message.
                                uploadProgressStatus(ResultUploadState.UkartQueued, "");
                                // The event id is appended without escaping; a UkartUrl ending in
                                // "?season=1" and an id of 42 give "?season=1&eventId=42".
                                var ukartUrl = promoter.UkartUrl + "&eventId=" + evt.UkartEventId;
                                _logger.Info("Uploading results to UKart: " + ukartUrl);
                                // Awaited before TKZ starts, so the two forwards run one after the
                                // other, never in parallel.
                                await _ukartApiClient.UploadResult(ukartUrl, uploadModel);
                                _logger.Info("UKart upload complete");
                                uploadProgressStatus(ResultUploadState.UkartUploaded, "");
                            }
                            catch (Exception e)
                            {
                                uploadProgressStatus(ResultUploadState.UkartFailed, e.Message);
                            }
                        }
                    }

                    // Runs whatever the UKart outcome was, gated only by the timing setting.
                    if (_timingSettings.EnableTkzExport)
                    {
                        // Reported outside the try, so TkzQueued appears even if the upload throws
                        // at once.
                        uploadProgressStatus(ResultUploadState.TkzQueued, "");

                        try
                        {
                            // Takes the event id instead of the Event, along with the shared
                            // model.
                            await _tkzUploadClient.Upload(eventId, uploadModel);

                            uploadProgressStatus(ResultUploadState.TkzUploaded, "");
                        }
                        catch (Exception e)
                        {
                            uploadProgressStatus(ResultUploadState.TkzFailed, e.Message);
                        }
                    }
                }

                // Still true when UKart or TKZ failed; those failures only show in progress
                // states.
                return new UploadResult(true);
            });
        }

        /// <summary>
        /// Calls to this method are removed from non-DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogJson(ResultsUpload uploadModel, JsonSerializer serializer)
        {
            // Nothing is written unless the dump folder already exists; it is never created here.
            if (!Directory.Exists(@"d:\temp\results"))
                return;

            // _seq starts at 1 and Interlocked.Increment returns the new value, so the first dump
            // in a process is named 2.json.
            using (var file = File.OpenWrite($@"d:\temp\results\{Interlocked.Increment(ref _seq)}.json"))
            using (var resultsStream = new StreamWriter(file))
            using (JsonWriter writer = new JsonTextWriter(resultsStream))
            {
                serializer.Serialize(writer, uploadModel);
            }
        }

        /// <summary>
        /// Builds the endpoint URL from the override or the promoter URI, keeping only the scheme,
        /// host and any non-default port. Query, fragment and other path segments are dropped.
        /// </summary>
        private static string BuildServiceUrl(string urlOverride, string resultApiUri, string path)
        {
            // new Uri throws on a relative or malformed address, and the caller's general handler
            // reports it as a failure.
            var u = string.IsNullOrWhiteSpace(urlOverride) ? new Uri(resultApiUri) : new Uri(urlOverride);
            // With the default port, UriBuilder gets no port and ToString omits it; a non-default
            // one, such as 8443, is kept in the output.
            var builder = u.IsDefaultPort
                ? new UriBuilder(u.Scheme, u.DnsSafeHost)
                : new UriBuilder(u.Scheme, u.DnsSafeHost, u.Port);
            // Only a base path of exactly "/staging" is preserved, giving
            // "/staging/api/v2/uploads.json"; any other path is replaced by the service path
            // alone.
            builder.Path = u.LocalPath == "/staging" ? "/staging/" + path : path;
            return builder.ToString();
        }

        /// <summary>
        /// Same posting scheme as the results upload, but property names go through
        /// UnderscoreMappingResolver and no progress is reported.
        /// </summary>
        public Task<UploadResult> UploadChampTable(Promoter promoter, ChampTableUploadModel uploadModel)
        {
            // The blocking WebClient and serialization work run on a thread-pool thread so the
            // caller only awaits the task.
            return Task.Run(() =>
            {
                var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore, ContractResolver = new UnderscoreMappingResolver() };
                serializer.Converters.Add(new TimeStampJsonConverter());
                serializer.Converters.Add(new NullableTimeStampJsonConverter());
                serializer.Converters.Add(new RawTimeStampJsonConverter());
                serializer.Converters.Add(new NullableRawTimeStampJsonConverter());

                try
                {
                    // No URL, token or site overrides exist here; all three come from the
                    // promoter.
                    var url = BuildServiceUrl(null, promoter.ResultApiUri, "api/v2/upload/championshipTable");
                    _logger.Debug("Uploading champ table to " + url);

                    using (var client = new WebClientWithTimeout { Timeout = WebTimeout })
                    {
                        var proxy = System.Configuration.ConfigurationManager.AppSettings["Proxy"];
                        if (!string.IsNullOrWhiteSpace(proxy))
                        {
                            client.Proxy = new WebProxy(new Uri(proxy), false);
                        }

                        client.Headers.Add("Content-Type", "gzip/json; charset=UTF-8");
                        client.Encoding = Encoding.UTF8;
                        client.Headers.Add("Authorization", $"Token token={promoter.ResultApiAuthToken}");
                        // The same site-id header as the results upload, taken only from the
                        // promoter.
                        client.Headers.Add("timing_system_id", promoter.ResultsSiteId.ToString());
                        client.Headers.Add("Content-Encoding", "gzip");

                        var openWrite = client.OpenWriteTaskAsync(new Uri(url), "POST");
                        Task.WaitAny(Task.Delay(WebTimeout), openWrite);
                        // On timeout the request is cancelled but execution continues; reading
                        // Result then throws an AggregateException, which the handler below turns
                        // into a failed result.
                        if (!openWrite.IsCompleted)
                        {
                            client.CancelAsync();
                        }
                        using (var stream = openWrite.Result)
                        using (var gzipStream = new GZipStream(stream, CompressionMode.Compress))
                        using (var resultsStream = new StreamWriter(gzipStream))
                        using (JsonWriter writer = new JsonTextWriter(resultsStream))
                        {
                            serializer.Serialize(writer, uploadModel);
                        }
                        // Returned only after the stream chain has been disposed, so success means
                        // the POST completed without an exception.
                        return new UploadResult(true);
                    }
                }
                catch (AggregateException e)
                {
                    // Same unwrapping as the results upload: the first inner exception decides the
                    // message, with a WebException status preferred.
                    var innerException = e.InnerExceptions.FirstOrDefault();
                    if (innerException != null)
                    {
                        var webException = e.InnerExceptions.First() as WebException;
                        if (webException != null)
                        {
                            var statusText = $"Status {(int)webException.Status} ({webException.Status}) [{webException.Message}]";
                            _logger.Error("Error uploading champ table: " + statusText, webException);
                            return new UploadResult(false) { ErrorMessage = statusText };
                        }
                        _logger.Error("Error uploading champ table: " + innerException.Message, e);
                        return new UploadResult(false) { ErrorMessage = innerException.Message };
                    }
                    // Falls back to the outer message when there are no inner exceptions.
                    return new UploadResult(false) { ErrorMessage = e.Message };
                }
                catch (WebException webException)
                {
                    // A WebException raised directly, for example while closing the request
                    // stream, is formatted without its message.
                    var statusText = $"Status {(int)webException.Status} ({webException.Status})";
                    _logger.Error("Error uploading champ table: " + statusText, webException);
                    return new UploadResult(false) { ErrorMessage = statusText };
                }
                catch (Exception e)
                {
                    _logger.Error("Error uploading champ table", e);
                    return new UploadResult(false) { ErrorMessage = e.Message };
                }
            });
        }

        public void Dispose()
        {
            // The session came from the caller but is disposed here, so it must not be shared with
            // anything that outlives this client.
            _nhSession?.Dispose();
        }
    }
}

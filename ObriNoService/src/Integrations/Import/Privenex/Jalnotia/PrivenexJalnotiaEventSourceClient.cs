/*
 * Imports events from a JALNOTIA web service over HTTP, or from a gzip-compressed JSON file, and
 * turns them into the shared import model through PrivenexJalnotiaImportMapper. FindEvents lists
 * events in a date range, and LoadEvent fetches one event's full JSON, writes a copy to a temp
 * file, then deserializes and maps it. FindChangedCompetitors builds on LoadEvent. The network
 * calls wrap WebClient's event-based download in a TaskCompletionSource, so callers get a Task
 * that finishes when the completion handler runs. Resource lookup, result upload and change
 * notifications return empty or already-finished values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    public class PrivenexJalnotiaEventSourceClient : IEventSourceClient
    {
        private readonly ILogger _logger;
        /// <summary>
        /// One mapper instance is shared by every list and load call made on this client.
        /// </summary>
        private readonly PrivenexJalnotiaImportMapper _mapper = new PrivenexJalnotiaImportMapper();

        // Needed for https servers that have incomplete certificates - the .net framework doesn't know how to request the missing authorities
        static PrivenexJalnotiaEventSourceClient()
        {
            // The static constructor registers this handler once per process with +=, adding it to
            // the process-wide ServicePointManager check. It therefore applies to every
            // HttpWebRequest-based connection, not only this client's.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
            {
                var req = sender as HttpWebRequest;
                // SslPolicyErrors is a flags enum compared for equality. For matching hosts, a
                // certificate passes only when chain errors are its sole problem, so chain errors
                // combined with a name mismatch are still rejected. Senders that are not
                // HttpWebRequest get the strict check below.
                if (req != null && req.Address.DnsSafeHost.Contains(".jalnotia-test-host.example"))
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                        || sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;

                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
        }
        
        public PrivenexJalnotiaEventSourceClient(ILogger logger)
        {
            _logger = logger;
        }

        public EventSource EventSource
        {
            get { return EventSource.JALNOTIA; }
        }

        public Task<IEnumerable<ImportEvent>> FindEvents(string baseUri, string key, string token, DateTime from, DateTime to, IEnumerable<string> resourceIds)
        {
            var tcs = new TaskCompletionSource<IEnumerable<ImportEvent>>();
            try
            {
                using (var client = new WebClient())
                {
                    // The token goes into the Authorization header in the form Token
                    // token=<value>.
                    client.Headers.Add("Authorization", "Token token=" + token);
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.DownloadStringCompleted += (sender, args) =>
                    {
                        try
                        {
                            var js = new JsonSerializer
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                };
                            // Reading args.Result rethrows a failed or cancelled download. A
                            // failure arrives as TargetInvocationException, which the catch below
                            // unwraps so the task faults with the underlying network error.
                            using (var stringReader = new StringReader(args.Result))
                            using (var reader = new JsonTextReader(stringReader))
                            {
                                var events = js.Deserialize<IEnumerable<JalnotiaEventInfo>>(reader);
                                
                                // Select is lazy, so each event is mapped only when the caller
                                // enumerates the result, and a mapping error surfaces there rather
                                // than faulting the task. A JSON null body gives an empty
                                // sequence.
                                var result = events?.Select(e => _mapper.Map(e)) ?? Enumerable.Empty<ImportEvent>();
                                tcs.SetResult(result);
                            }
                        }
                        catch (TargetInvocationException ex)
                        {
                            tcs.SetException(ex.InnerException ?? ex);
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    };
                    // Only the date part of from and to is sent, as year-month-day; the time of
                    // day is dropped.
                    var uri = $"{baseUri}/api/v1/events.json?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";
                    // The handler is attached before the download starts. An invalid baseUri makes
                    // new Uri throw, and the outer catch turns that into a faulted task.
                    client.DownloadStringAsync(new Uri(uri), "GET");
                }
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        public Task<ImportEventDetails> LoadEvent(string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds)
        {
            string uri;
            var tcs = new TaskCompletionSource<ImportEventDetails>();
            try
            {
                uri = $"{baseUri}/api/v1/events/{externalEventId}.json";
                _logger.Info("Importing JALNOTIA event " + externalEventId);
                using (var client = new WebClient())
                {
                    client.Headers.Add("Authorization", "Token token=" + token);
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.DownloadStringCompleted += (sender, args) =>
                    {
                        try
                        {
                            var js = new JsonSerializer
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                };
                            // save file
                            SaveFile(args.Result, externalEventId, eventDate);

                            // The raw response has already been written to disk before parsing, so
                            // a copy exists even when deserialization fails.
                            using (var stringReader = new StringReader(args.Result))
                            using (var reader = new JsonTextReader(stringReader))
                            {
                                var eventData = js.Deserialize<JalnotiaEventWrapper>(reader);
                                // A JSON null body yields a null result rather than a fault.
                                var result = eventData == null ? null : _mapper.Map(eventData.Event);
                                if (result != null)
                                {
                                    // ImportUri and EventSource are set only here, so details from
                                    // LoadEventFromFile come back without them.
                                    result.ImportUri = uri;
                                    result.EventSource = EventSource.JALNOTIA;
                                }
                                tcs.SetResult(result);
                            }
                        }
                        catch (TargetInvocationException ex)
                        {
                            tcs.SetException(ex.InnerException ?? ex);
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    };
                    client.DownloadStringAsync(new Uri(uri), "GET");
                }
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Saving is best effort: any failure while building the path or writing is logged at Info
        /// level and swallowed, so the import continues. The name joins the event id, the event
        /// date and the local time to the second. Two saves of one event within the same second
        /// therefore share a name, and the later one overwrites the earlier.
        /// </summary>
        private void SaveFile(string result, string externalEventId, DateTime eventDate)
        {
            try
            {
                var file = PrivenexFolders.GetTempPath($"JALNOTIA-import-{externalEventId}-{eventDate:yyyy-MM-dd}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.json");
                _logger.Info("JALNOTIA import json saved to " + file);
                File.WriteAllText(file, result);
            }
            catch (Exception ex)
            {
                _logger.Info("Failed to save JALNOTIA import json - " + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed task. The data must be
        /// gzip-compressed JSON in the same wrapper shape as the LoadEvent response.
        /// </summary>
        public Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData)
        {
            var tcs = new TaskCompletionSource<ImportEventDetails>();
            try
            {
                var js = new JsonSerializer
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    };

                using (var compressedStream = new MemoryStream(compressedFileData))
                using (var archive = new GZipStream(compressedStream, CompressionMode.Decompress))
                using (var sr = new StreamReader(archive))
                using (var reader = new JsonTextReader(sr))
                {
                    var eventData = js.Deserialize<JalnotiaEventWrapper>(reader);
                    var result = eventData == null ? null : _mapper.Map(eventData.Event);
                    tcs.SetResult(result);
                }
            }
            catch (TargetInvocationException ex)
            {
                tcs.SetException(ex.InnerException ?? ex);
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
            return tcs.Task;
        }

        public Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token)
        {
            // This source offers no resources, so the list is always empty.
            return Task.FromResult(Enumerable.Empty<ImportResource>());
        }

        public Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete)
        {
            // Nothing is sent, and the returned task is already complete.
            return Task.FromResult(true);
        }

        public IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token)
        {
            // Both change feeds complete at once without emitting anything, so subscribers never
            // get notifications from this source.
            return Observable.Empty<(string, string[])>();
        }

        public IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token)
        {
            return Observable.Empty<string>();
        }

        /// <summary>
        /// Reloads the whole event through LoadEvent, which also saves a fresh JSON copy, then
        /// filters its competitors in memory. The comparison is inclusive: with lastChange at
        /// 10:00, a competitor changed at 10:00 is returned and one changed at 09:59 is not. A null
        /// lastChange returns every competitor, and competitors with no LastChanged are always
        /// included.
        /// </summary>
        public async Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(string baseUri, string key, string token,
            string externalEventId, DateTime eventDate, DateTimeOffset? lastChange, IEnumerable<string> resourceIds)
        {
            var evt = await LoadEvent(baseUri, key, token, externalEventId, eventDate, resourceIds);
            if (evt != null)
            {
                return evt.ClassGroups.SelectMany(g => g.Classes.SelectMany(c => c.Competitors.Where(comp => 
                    lastChange == null || comp.LastChanged == null || comp.LastChanged >= lastChange))).ToList();
            }
            // A null event from LoadEvent gives an empty sequence rather than an error.
            return Enumerable.Empty<ImportEventCompetitor>();
        }
    }
}

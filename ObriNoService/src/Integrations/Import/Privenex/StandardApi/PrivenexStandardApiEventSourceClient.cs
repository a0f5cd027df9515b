/*
 * Imports events from a token-authenticated HTTP API and from gzip-compressed JSON exports,
 * turning the responses into import models through one shared mapper. FindEvents and LoadEvent
 * each wrap a WebClient download callback in a TaskCompletionSource, so every outcome, including
 * errors raised before the request starts, arrives through the returned task. LoadEvent also
 * writes the raw JSON to a temp file, and FindChangedCompetitors reuses LoadEvent and then filters
 * the competitors locally by timestamp. Results, resources and change feeds are no-ops that finish
 * at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;

namespace ObriNoService.Integrations.Import.Privenex.StandardApi
{
    /// <summary>
    /// Event source for the standard Privenex API. It authenticates with a token header and supports
    /// reading a gzip-compressed export from a file; results are never posted back.
    /// </summary>
    public class PrivenexStandardApiEventSourceClient : IEventSourceClient
    {
        private readonly ILogger _logger;
        /// <summary>
        /// One mapper instance serves every call. In FindEvents it runs lazily, when the caller
        /// enumerates the result, not inside the download callback.
        /// </summary>
        private readonly PrivenexStandardApiImportMapper _mapper = new PrivenexStandardApiImportMapper();
        
        public PrivenexStandardApiEventSourceClient(ILogger logger)
        {
            _logger = logger;
        }

        public EventSource EventSource => EventSource.PrivenexStandardApi;

        public Task<IEnumerable<ImportEvent>> FindEvents(string baseUri, string key, string token,
            DateTime from, DateTime to, IEnumerable<string> resourceIds)
        {
            // The WebClient event callback is bridged to a Task through the completion source.
            // Every path must call SetResult or SetException once, or the task never completes.
            var tcs = new TaskCompletionSource<IEnumerable<ImportEvent>>();

            try
            {
                using (var wc = new WebClient())
                {
                    // The token travels in the Authorization header as "Token token=" followed by
                    // the value, never in the query string.
                    wc.Headers.Add("Authorization", $"Token token={token}");
                    wc.Encoding = Encoding.UTF8;

                    wc.DownloadStringCompleted += (sender, args) =>
                    {
                        try
                        {
                            var serializer = new JsonSerializer
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                            };
                            // args.Result throws when the download failed, and the catch blocks
                            // below carry that error into the task.
                            using (var stringReader = new StringReader(args.Result))
                            {
                                using (var jsonReader = new JsonTextReader(stringReader))
                                {
                                    var response = serializer.Deserialize<IEnumerable<StandardApiEventInfo>>(jsonReader);

                                    // Mapping is deferred: it runs when the caller enumerates, not
                                    // inside this callback.
                                    var res = response?.Select(e => _mapper.Map(e)) ?? Enumerable.Empty<ImportEvent>();

                                    tcs.SetResult(res);
                                }
                            }
                        }
                        catch (TargetInvocationException tie)
                        {
                            // A TargetInvocationException is unwrapped so callers see the
                            // underlying error.
                            tcs.SetException( tie.InnerException ?? tie );
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    };

                    // The from and to dates are formatted as yyyy-MM-dd. The key and resourceIds
                    // are not used.
                    string uri = $"{baseUri}/api/v1/events?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";
                    
                    // DownloadStringAsync always issues a GET. The second argument is only the
                    // user state handed back in the completion args, and the handler never reads
                    // it.
                    wc.DownloadStringAsync(new Uri(uri), "GET");
                }
            }
            catch (Exception e)
            {
                // Failures before the download starts, such as a malformed baseUri rejected by the
                // Uri constructor, are put into the task rather than thrown to the caller.
                tcs.SetException(e);
            }

            return tcs.Task;
        }

        public Task<ImportEventDetails> LoadEvent(string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds)
        {
            var tcs = new TaskCompletionSource<ImportEventDetails>();

            // Declared outside the try so the completion callback can capture it and stamp it on
            // the result as ImportUri.
            string uri;
            try
            {
                // The id is inserted without escaping. For example, baseUri "X" and id "42" give
                // "X/api/v1/events/42".
                uri = $"{baseUri}/api/v1/events/{externalEventId}";
                _logger.Info("Importing API event " + externalEventId);
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("Authorization", $"Token token={token}");
                    wc.Encoding = Encoding.UTF8;
                    
                    wc.DownloadStringCompleted += (sender, args) =>
                    {
                        try
                        {
                            var serializer = new JsonSerializer
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                            };

                            // The raw JSON is saved before parsing so the import can be inspected
                            // even if parsing fails. SaveFile swallows its own errors, so it
                            // cannot fail the load.
                            SaveFile(args.Result, externalEventId, eventDate);
                            
                            using (var stringReader = new StringReader(args.Result))
                            {
                                using (var jsonReader = new JsonTextReader(stringReader))
                                {
                                    // The event sits under the wrapper's Event property. A JSON
                                    // null body gives a null wrapper and so a null result rather
                                    // than an exception.
                                    var response = serializer.Deserialize<StandardApiEventWrapper>(jsonReader);
                                    var res = response == null ? null: _mapper.Map(response.Event);
                                    if (res != null)
                                    {
                                        // Only a successful network load records the request URL
                                        // and source. LoadEventFromFile leaves both unset.
                                        res.ImportUri = uri;
                                        res.EventSource = EventSource;
                                    }
                                    tcs.SetResult(res);
                                }
                            }
                        }
                        catch (TargetInvocationException tie)
                        {
                            tcs.SetException( tie.InnerException ?? tie );
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    };
                    
                    wc.DownloadStringAsync(new Uri(uri), "GET");
                }
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Every error is caught and only logged at Info level, so saving is best effort and a
        /// missing temp folder never affects the import.
        /// </summary>
        private void SaveFile(string result, string externalEventId, DateTime eventDate)
        {
            try
            {
                // The timestamp in the file name keeps repeated imports of the same event from
                // overwriting each other.
                var file = PrivenexFolders.GetTempPath($"API-import-{externalEventId}-{eventDate:yyyy-MM-dd}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.json");
                // Logged before the write, so the path appears in the log even when the write then
                // fails.
                _logger.Info("API import json saved to " + file);
                File.WriteAllText(file, result);
            }
            catch (Exception e)
            {
                _logger.Info("Failed to save API import json - " + e.Message);
            }
        }

        /// <summary>
        /// Runs synchronously, so the returned task is already complete on return. Data that is not
        /// gzip, or a null array, ends up as a faulted task rather than a thrown exception.
        /// </summary>
        public Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData)
        {
            var tcs = new TaskCompletionSource<ImportEventDetails>();
            try
            {
                var serializer = new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore,
                };

                using (var compressedStream = new MemoryStream(compressedFileData))
                {
                    using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        // StreamReader reads the decompressed bytes as UTF-8 by default and
                        // honours a byte order mark if one is present.
                        using (var stringReader = new StreamReader(zipStream))
                        {
                            using (var jsonReader = new JsonTextReader(stringReader))
                            {
                                var response = serializer.Deserialize<StandardApiEventWrapper>(jsonReader);

                                // Unlike a network load, ImportUri and EventSource are not set on
                                // an event read from a file.
                                var res = response == null ? null : _mapper.Map(response.Event);
                                
                                tcs.SetResult(res);
                            }
                        }
                    }
                }
            }
            catch (TargetInvocationException tie)
            {
                // Reflection-style wrapping is peeled off here as well, so file and network loads
                // report the same underlying error type.
                tcs.SetException(tie.InnerException ?? tie);
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }

            return tcs.Task;
        }

        public Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token)
        {
            // No resource list is available from this API, so callers always get an empty
            // sequence.
            return Task.FromResult(Enumerable.Empty<ImportResource>());
        }

        public Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl,
            ImportSessionResult[] sessionResults, bool eventComplete)
        {
            // No request is made whatever eventComplete or sessionResults hold; the task is
            // already complete.
            return Task.FromResult(true);
        }

        public IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token)
        {
            // Both change feeds complete immediately with no items, so subscribers see only
            // OnCompleted and must poll FindChangedCompetitors instead.
            return Observable.Empty<(string competitorId, string[] resourceIds)>();
        }

        public IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token)
        {
            return Observable.Empty<string>();
        }

        public async Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(
            string baseUri, string key, string token, string externalEventId, DateTime eventDate, 
            DateTimeOffset? lastChange, IEnumerable<string> resourceIds)
        {
            // The whole event is downloaded again on every call, so each poll also writes another
            // JSON file through SaveFile.
            var ev = await LoadEvent(baseUri, key, token, externalEventId, eventDate, resourceIds);
            
            if( ev != null )
            {
                // Example: with lastChange at 10:00, a competitor changed at 09:59 is dropped and
                // one changed at exactly 10:00 is kept. A null lastChange keeps everyone. ToList
                // runs the filter now, not when the caller enumerates.
                return
                    ev.ClassGroups.SelectMany(g => g.Classes.SelectMany(c => c.Competitors.Where( comp => {
                        // A competitor is dropped only when both timestamps exist and it changed
                        // strictly before lastChange. Entries with no LastChanged are always kept.
                        if (lastChange.HasValue && comp.LastChanged.HasValue && comp.LastChanged < lastChange)
                        {
                            return false;
                        }

                        return true;
                    }))).ToList();
            }

            // A null event, for instance from a JSON null body, gives an empty list rather than
            // null.
            return Enumerable.Empty<ImportEventCompetitor>();
        }
    }
}

/*
 * Imports events and their driver lists from a Valbeto park web API, and posts a results link back
 * once an event is complete. FindEvents fetches events for a date range and maps each to an
 * ImportEvent. It also records each event's circuit in a static map shared by all instances.
 * LoadEvent calls FindEvents for the event's day, picks the matching event, then fetches its
 * drivers and builds ImportEventDetails, taking the track name from that map. Downloads use
 * WebClient's event-based API, bridged to tasks through TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using Newtonsoft.Json;

namespace ObriNoService.Integrations.Import.Valbeto
{
    public class ValbetoParkEventSourceClient : IEventSourceClient
    {
        /// <summary>
        /// Maps an event's external id to its circuit name. FindEvents fills it and the private
        /// LoadEvent reads it. Every access locks on the dictionary itself because it is shared
        /// across threads and instances, and a later event with the same id overwrites the earlier
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, string> _trackMap = new Dictionary<string, string>();

        static ValbetoParkEventSourceClient()
        {
            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (sender is HttpWebRequest request &&
                    IsDevelopmentHost(request.Address.DnsSafeHost))
                {
                    return true;
                }

                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
        }

        private static bool IsDevelopmentHost(string host)
        {
            const string devHost = "valbeto-dev.example";
            // Matches the host itself or any subdomain, ignoring case. "api.valbeto-dev.example"
            // matches, but "xvalbeto-dev.example" does not, because of the leading dot.
            return !string.IsNullOrEmpty(host) &&
                   (string.Equals(host, devHost, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + devHost, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The same value is stamped onto every ImportEventDetails built by LoadEvent.
        /// </summary>
        public EventSource EventSource => EventSource.MicroTiming200;

        /// <summary>
        /// Only the date part of from and to is sent, as yyyy-MM-dd, so a range inside one day asks
        /// for that whole day. The returned task completes from the DownloadStringCompleted
        /// handler, not when this method returns.
        /// </summary>
        public Task<IEnumerable<ImportEvent>> FindEvents(string baseUri, string key, string token, DateTime from, DateTime to, IEnumerable<string> resourceIds)
        {
            var tcs = new TaskCompletionSource<IEnumerable<ImportEvent>>();
            using (var client = new WebClient())
            {
                client.Headers.Add("apiKey", token);
                client.Encoding = Encoding.UTF8;
                client.DownloadStringCompleted += (sender, args) =>
                {
                    try
                    {
                        var jsonSerializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
                        // Reading args.Result rethrows a failed download as a
                        // TargetInvocationException wrapping the real error. The first catch below
                        // unwraps it so callers see the underlying exception.
                        using (var stringReader = new StringReader(args.Result))
                        using (var json = new JsonTextReader(stringReader))
                        {
                            // A JSON null body yields an empty list instead of null.
                            // NullValueHandling.Ignore leaves properties at their defaults where
                            // the JSON has nulls.
                            var events = jsonSerializer.Deserialize<IEnumerable<ValbetoParkEventInfo>>(json)?.Select(Map) ?? Enumerable.Empty<ImportEvent>();
                            // Materialised once, so Map runs once per event and the same objects
                            // feed both the track map and the result.
                            var evts = events.ToList();
                            lock (_trackMap)
                            {
                                foreach (var evt in evts)
                                {
                                    // Events whose id was 0 received a null ExternalId in Map and
                                    // are left out of the track map.
                                    if (evt.ExternalId != null)
                                    {
                                        _trackMap[evt.ExternalId] = evt.Circuit;
                                    }
                                }
                            }
                            tcs.SetResult(evts);
                        }
                    }
                    catch (System.Reflection.TargetInvocationException exception)
                    {
                        tcs.SetException(exception.InnerException ?? exception);
                    }
                    catch (Exception exception)
                    {
                        tcs.SetException(exception);
                    }
                };
                var uri = $"{baseUri}/api/privenex/events?from={@from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";
                client.DownloadStringAsync(new Uri(uri), "GET");
            }

            return tcs.Task;
        }

        public async Task<ImportEventDetails> LoadEvent(string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds)
        {
            // Only events on eventDate's day are searched, so an id that belongs to another day
            // throws "not found". This call also refreshes the track map entry that the private
            // overload reads.
            var evt = (await FindEvents(baseUri, key, token, eventDate, eventDate, Enumerable.Empty<string>())).FirstOrDefault(e => e.ExternalId == externalEventId);
            if (evt == null)
            {
                throw new Exception($"Event {externalEventId} not found");
            }

            return await LoadEvent(baseUri, token, externalEventId, evt);
        }

        private Task<ImportEventDetails> LoadEvent(string baseUri, string token, string externalEventId, ImportEvent evt)
        {
            string uri;
            var tcs = new TaskCompletionSource<ImportEventDetails>();
            using (var client = new WebClient())
            {
                uri = $"{baseUri}/api/privenex/event/{externalEventId}/drivers";
                client.Headers.Add("apiKey", token);
                client.Encoding = Encoding.UTF8;
                client.DownloadStringCompleted += (sender, args) =>
                {
                    try
                    {
                        var jsonSerializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
                        // A body containing the text ALERT is parsed as an error object, and its
                        // ALERT property becomes the exception message. That throw lands in the
                        // general catch below and faults the task.
                        if (args.Result.Contains("ALERT"))
                        {
                            dynamic errorJson = JsonConvert.DeserializeObject(args.Result);
                            throw new Exception((string)errorJson.ALERT);
                        }

                        using (var stringReader = new StringReader(args.Result))
                        using (var json = new JsonTextReader(stringReader))
                        {
                            var drivers = jsonSerializer.Deserialize<IEnumerable<ValbetoParkDriverInfo>>(json);
                            var importEvent = evt == null ? null : Map(evt, drivers.ToList());
                            if (importEvent != null)
                            {
                                importEvent.ImportUri = uri;
                                importEvent.EventSource = EventSource.MicroTiming200;
                                string trackName;
                                bool found;
                                lock (_trackMap)
                                {
                                    // The key is the same string id that FindEvents stored. When
                                    // there is no entry, TrackName is left as the new object set
                                    // it.
                                    found = _trackMap.TryGetValue(externalEventId.ToString(), out trackName);
                                }
                                if (found)
                                {
                                    importEvent.TrackName = trackName;
                                }
                            }
                            tcs.SetResult(importEvent);
                        }
                    }
                    catch (System.Reflection.TargetInvocationException exception)
                    {
                        tcs.SetException(exception.InnerException ?? exception);
                    }
                    catch (AggregateException exception)
                    {
                        // Reports the first inner exception instead of the wrapper, falling back
                        // to the aggregate itself when it has none.
                        var inner = exception.InnerExceptions.FirstOrDefault();
                        tcs.SetException(inner ?? exception);
                    }
                    catch (Exception exception)
                    {
                        tcs.SetException(exception);
                    }
                };
                client.DownloadStringAsync(new Uri(uri), "GET");
            }

            return tcs.Task;
        }

        /// <summary>
        /// File import is not available for this source, so the task is never created and the call
        /// throws at once.
        /// </summary>
        public Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// An id of 0 is treated as missing and becomes a null ExternalId. start_at is split in
        /// two: a time of 14:30 gives Date at midnight and Time 14:30, which Map for details
        /// recombines with Date.Add(Time). Every event is typed as Club.
        /// </summary>
        private static ImportEvent Map(ValbetoParkEventInfo evt)
        {
            return new ImportEvent
            {
                ExternalId = evt.ExternalId == 0 ? null : evt.ExternalId.ToString(),
                Date = evt.Date.Date,
                Time = evt.Date.TimeOfDay,
                Name = evt.Name,
                Circuit = evt.Circuit,
                TemplateName = evt.TemplateName,
                EventType = EventType.Club
            };
        }

        /// <summary>
        /// BookedCompetitors counts all drivers and RegisteredCompetitors only those signed on. For
        /// example, five drivers with three signed on give 5 and 3. Everything goes into a single
        /// class group holding one class per distinct driver class.
        /// </summary>
        public static ImportEventDetails Map(ImportEvent evt, IReadOnlyCollection<ValbetoParkDriverInfo> drivers)
        {
            return new ImportEventDetails
            {
                ExternalEventId = evt.ExternalId,
                ExternalRef = evt.ExternalRef,
                EventName = evt.Name,
                EventDate = evt.Date.Add(evt.Time),
                BookedCompetitors = drivers.Count,
                RegisteredCompetitors = drivers.Count(d => d.SignedOn),
                ClassGroups = new[]
                {
                    new ImportClassGroup
                    {
                        // Drivers in classes A, A, B give two classes, A with two competitors and
                        // B with one. Each class gets a fresh Guid, so loading the same event
                        // twice yields different class ids.
                        Classes = drivers.GroupBy(x => x.Class)
                            .Select(x => new ImportClass
                            {
                                Id = Guid.NewGuid(),
                                ClassCode = x.Key,
                                Competitors = x.Select(d =>
                                {
                                    // A name beginning with c/o marks a care-of entry. Its
                                    // CustomerId and ExternalId are set to "0" instead of the
                                    // driver id, so it is not tied to a customer. StartsWith with
                                    // a string uses the current culture.
                                    var isCareOf = d.Name.StartsWith("c/o");
                                    return new ImportEventCompetitor
                                    {
                                        CustomerId = isCareOf ? "0" : d.CustomerId.ToString(),
                                        ExternalId = isCareOf ? "0" : d.CustomerId.ToString(),
                                        IsCareOf = isCareOf,
                                        Name = d.Name,
                                        TeamName = d.TeamName,
                                        ImageUri = "",
                                        ClassCode = x.Key,
                                        SignedOn = d.SignedOn
                                    };
                                })
                            }).ToArray()
                    }
                }
            };
        }

        /// <summary>
        /// This source exposes no resources, so the task completes at once with an empty list.
        /// </summary>
        public Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token)
        {
            return Task.FromResult(Enumerable.Empty<ImportResource>());
        }

        public async Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete)
        {
            // Results are only posted for a completed event. Otherwise the method returns without
            // any request.
            if (!eventComplete) return;
            
            using (var httpClient = new HttpClient())
            {
                var uri = $"{baseUri}/api/privenex/event/{externalEventId}";
                var request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Headers.Add("apiKey", token);
                var content = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("timing_url", eventResultsUrl)
                };
                // The body is form-encoded with a single field, timing_url, holding the results
                // link.
                request.Content = new FormUrlEncodedContent(content);

                using (var response = await httpClient.SendAsync(request))
                {
                    // A non-success status faults the task with the status code in the message.
                    // The response body is not read.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Error sending to server: {response.StatusCode}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a sequence that completes immediately without emitting, so subscribers never see
        /// event changes from this source.
        /// </summary>
        public IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token)
        {
            return Observable.Empty<(string, string[])>();
        }

        /// <summary>
        /// Likewise completes at once with no competitor change notifications.
        /// </summary>
        public IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token)
        {
            return Observable.Empty<string>();
        }

        /// <summary>
        /// Completes immediately with no competitors, whatever lastChange is.
        /// </summary>
        public Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(string baseUri, string key, string token,
            string externalEventId, DateTime eventDate, DateTimeOffset? lastChange, IEnumerable<string> resourceIds)
        {
            return Task.FromResult(Enumerable.Empty<ImportEventCompetitor>());
        }

        /// <summary>
        /// Newtonsoft.Json honours DataContract, so only the DataMember properties bind, under the
        /// JSON names given.
        /// </summary>
        [DataContract]
        public class ValbetoParkEventInfo
        {
            [DataMember(Name = "id")]
            public int ExternalId { get; set; }

            [DataMember(Name = "start_at")]
            public DateTime Date { get; set; }

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "circuit")]
            public string Circuit { get; set; }

            [DataMember(Name = "template")]
            public string TemplateName { get; set; }
        }

        [DataContract]
        public class ValbetoParkDriverInfo
        {
            /// <summary>
            /// Becomes the competitor's CustomerId and ExternalId unless the name marks a care-of
            /// entry.
            /// </summary>
            [DataMember(Name = "id")]
            public int CustomerId { get; set; }

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "class")]
            public string Class { get; set; }

            [DataMember(Name = "team")]
            public string TeamName { get; set; }

            /// <summary>
            /// Drives RegisteredCompetitors and each competitor's SignedOn flag.
            /// </summary>
            [DataMember(Name = "has_signed_on")]
            public bool SignedOn { get; set; }
        }
    }
}

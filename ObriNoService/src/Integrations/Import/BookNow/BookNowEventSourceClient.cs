/*
 * Pulls events from a remote HTTP endpoint and turns them into the service's import model. Each
 * call builds a query URL with BuildUrl. FetchFromServer or PostToServer then sends a single
 * request, logs and rethrows any failure, and passes the deserialized JSON to a converter. Event
 * lists map through one Map overload. Single events map through the other, which groups
 * participants into classes by participant type. Results are posted only for completed events,
 * resource and change-subscription calls return empty results, and FindChangedCompetitors reuses
 * LoadEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;

namespace ObriNoService.Integrations.Import.BookNow
{
    public class BookNowEventSourceClient : IEventSourceClient
    {
        private readonly ILogger _logger;

        public BookNowEventSourceClient(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The same value is stamped onto each event returned by LoadEvent.
        /// </summary>
        public EventSource EventSource => EventSource.BookNow;

        public Task<IEnumerable<ImportEvent>> FindEvents( 
            string baseUri, string key, string token, DateTime from, DateTime to, IEnumerable<string> resourceIds)
        {
            // The default site handling keeps any site= query part of baseUri. Only the date part
            // of from and to is sent, so a range ending late on one day still asks for that whole
            // day.
            var uri = BuildUrl(baseUri, new Dictionary<string, string>
            {
                { "from", from.ToString("yyyy-MM-dd") },
                { "to", to.ToString("yyyy-MM-dd") },
                { "token", token },
            });
            
            // A null response body gives an empty result. Grouping by ExternalId and taking First
            // keeps the first event of each id in response order and drops repeats. ToList runs
            // the mapping once, inside the task.
            return FetchFromServer<BookNowEvent[], IEnumerable<ImportEvent>>(new Uri(uri), events => 
                (events?.Select(Map) ?? Enumerable.Empty<ImportEvent>())
                    .ToLookup(x => x.ExternalId, x => x)
                    .Select(x => x.First())
                    .ToList()
                );
        }

        public Task<ImportEventDetails> LoadEvent(
            string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds)
        {
            // Passing false strips site= from the base query before eventId and token are added.
            // For example, "base?site=3&x=1" becomes "base?x=1&eventId=…". A base with a single
            // query part loses that part whatever its name, so "base?x=1" becomes
            // "base?eventId=…".
            var uri = BuildUrl(baseUri, new Dictionary<string, string>
            {
                { "eventId", externalEventId },
                { "token", token }
            }, false);
            return FetchFromServer<BookNowEventDetails[], ImportEventDetails>(new Uri(uri), events =>
            {
                // Only the first array element is used, and an empty array yields a null result.
                var firstEvent = events.FirstOrDefault();
                var importEvent = firstEvent == null ? null : Map(firstEvent);
                if (importEvent != null)
                {
                    // The recorded URI is the full request URL, query included.
                    importEvent.ImportUri = uri;
                    importEvent.EventSource = EventSource;
                }
                return importEvent;
            });
        }

        public Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl,
            ImportSessionResult[] sessionResults, bool eventComplete)
        {
            if (!eventComplete)
            {
                // No request is made for an unfinished event, and the caller gets an
                // already-completed task.
                return Task.FromResult(true);
            }
            
            // The URL is built the same way as in LoadEvent. The only thing the server receives
            // beyond the query is the results URL in the JSON body.
            var uri = BuildUrl(baseUri, new Dictionary<string, string>
            {
                { "eventId", externalEventId },
                { "token", token }
            }, false);
            return PostToServer(new Uri(uri), new BookNowCompleteEventArgs
            {
                ResultsUrl = eventResultsUrl
            });
        }

        public Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData)
        {
            // The method is not async, so the exception is thrown at the call itself, not through
            // a faulted task.
            throw new NotSupportedException();
        }

        public Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token)
        {
            return Task.FromResult(Enumerable.Empty<ImportResource>());
        }

        public IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token)
        {
            // The observable completes at once without emitting, so subscribers never see a
            // change.
            return Observable.Empty<(string competitorId, string[] resourceIds)>();
        }

        public IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token)
        {
            return Observable.Empty<string>();
        }

        /// <summary>
        /// There is no server-side change filter: the whole event is reloaded and every competitor
        /// is returned, whatever lastChange is. A null event from LoadEvent yields an empty list.
        /// </summary>
        public async Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(
            string baseUri, string key, string token, string externalEventId, DateTime eventDate, DateTimeOffset? lastChange, IEnumerable<string> resourceIds)
        {
            var importEvent = await LoadEvent(baseUri, key, token, externalEventId, eventDate, resourceIds);
            if (importEvent == null)
            {
                return Enumerable.Empty<ImportEventCompetitor>();
            }
            // Competitors from every class of every group are flattened in group and class order.
            // ToList fixes the lazily mapped competitors into one set of objects.
            return
                    importEvent.ClassGroups.SelectMany(g =>
                        g.Classes.SelectMany(c => c.Competitors))
                        .ToList();
        }

        /// <summary>
        /// Query values are appended exactly as given.
        /// </summary>
        private string BuildUrl(string baseUrl, Dictionary<string, string> queryParameters, bool useSiteParameter = true)
        {
            if (!useSiteParameter)
            {
                var siteParts = baseUrl.Split('?');
                // The site= stripping only applies when the URL contains exactly one '?'.
                if (siteParts.Length == 2)
                {
                    var queryParts = siteParts[1].Split('&');
                    if (queryParts.Length == 1)
                    {
                        baseUrl = siteParts[0];
                    }
                    else
                    {
                        baseUrl = $"{siteParts[0]}?{string.Join("&", queryParts.Where(p => !p.StartsWith("site=")))}";
                    }
                }
            }

            var builder = new StringBuilder(baseUrl);
            if (queryParameters.Count > 0)
            {
                // The first added parameter uses '?' unless the base already has a query, and
                // every later one uses '&'. For example, "base" with from and to gives
                // "base?from=…&to=…".
                var currentlyHasQuery = baseUrl.Contains("?");
                foreach (var item in queryParameters)
                {
                    builder.Append((currentlyHasQuery ? "&" : "?") + item.Key + "=" + item.Value);
                    currentlyHasQuery = true;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// A new HttpClient is created for each request and disposed when it ends. A non-success
        /// status is logged, thrown, caught by the catch block, logged again and rethrown.
        /// Deserialization and converter errors are logged and rethrown the same way, with the
        /// original stack kept.
        /// </summary>
        private async Task<TResult> FetchFromServer<TResponse, TResult>(Uri uri, Func<TResponse, TResult> resultConverter)
        {
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                try
                {
                    var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri);
                    var response = await httpClient.SendAsync(message);
                    if (response.IsSuccessStatusCode)
                    {
                        // Json.NET honours the DataMember names, so snake_case fields such as
                        // event_id fill the nested classes. A body of "null" passes null to the
                        // converter.
                        var responseData = JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync());
                        return resultConverter(responseData);
                    }
                    else
                    {
                        _logger.Error($"Error loading from server: {response.StatusCode}");
                        throw new Exception($"Error loading from server: {response.StatusCode}");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Error loading from server", e);
                    throw;
                }
            }
        }

        private async Task PostToServer(Uri uri, object body)
        {
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                try
                {
                    var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, uri);
                    // With a null body the POST carries no content. The response body is never
                    // read; only its status matters.
                    if (body != null)
                    {
                        message.Content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    }
                    var response = await httpClient.SendAsync(message);
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error($"Error sending to server: {response.StatusCode}");
                        throw new Exception($"Error sending to server: {response.StatusCode}");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Error sending to server", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Date is the calendar day in the value's own offset, while Time is first converted to the
        /// machine's local zone. For example, 23:30+00:00 read on a +02:00 machine gives that day
        /// with a time of 01:30.
        /// </summary>
        private static ImportEvent Map(BookNowEvent evt)
        {
            return new ImportEvent
            {
                ExternalId = evt.ExternalId,
                Date = evt.StartTime.Date,
                Time = evt.StartTime.ToLocalTime().TimeOfDay,
                Name = evt.EventName,
                Circuit = evt.Circuit,
                EventType = EventType.General,
            };
        }

        /// <summary>
        /// Missing participants give zero counts and no class groups. Otherwise there is exactly
        /// one group, with one class per distinct ParticipantType, and that type string is both the
        /// code and the name. Types A, B, A give class A with two competitors and class B with one.
        /// Id is a new Guid on every load. Competitors is a lazy Select, so each enumeration maps
        /// fresh objects.
        /// </summary>
        private static ImportEventDetails Map(BookNowEventDetails evt)
        {
            var importEvent = new ImportEventDetails
            {
                ExternalEventId = evt.ExternalId,
                EventName = evt.EventName,
                EventDate = evt.StartTime.LocalDateTime,
                TrackName = evt.Circuit,
                BookedCompetitors = evt.Competitors?.Length ?? 0,
                RegisteredCompetitors = evt.Competitors?.Count(c => c.SignedOn) ?? 0,
                ClassGroups = evt.Competitors != null ? new[]
                {
                    new ImportClassGroup
                    {
                        // A null ParticipantType forms its own class with a null code and name.
                        Classes = evt.Competitors.GroupBy(x => x.ParticipantType)
                            .Select(x => new ImportClass
                            {
                                Id = Guid.NewGuid(),
                                ClassCode = x.Key,
                                ClassName = x.Key,
                                Competitors = x.Select(MapCompetitor)
                            }).ToArray()
                    }
                } : Enumerable.Empty<ImportClassGroup>()
            };

            return importEvent;
        }

        /// <summary>
        /// CustomerId serves as both the customer and the external id. A null name part
        /// concatenates as empty, so only "first" with a null last name gives "first ".
        /// </summary>
        private static ImportEventCompetitor MapCompetitor(BookNowCompetitor d)
        {
            return new ImportEventCompetitor
            {
                CustomerId  = d.CustomerId,
                ExternalId  = d.CustomerId,
                Name = d.FirstName + " " + d.LastName,
                ImageUri = "",
                SignedOn = d.SignedOn,
                EmailResults = false,
                PrintLaptimes = false,
                LastChanged = default(DateTimeOffset?)
            };
        }

        [DataContract]
        public class BookNowEvent
        {
            /// <summary>
            /// StartTime is a non-nullable DateTimeOffset, so a missing start_time deserializes to
            /// the default value.
            /// </summary>
            [DataMember(Name = "event_id")]
            public string ExternalId { get; set; }
            [DataMember(Name = "name")]
            public string EventName { get; set; }
            [DataMember(Name = "start_time")]
            public DateTimeOffset StartTime { get; set; }
            [DataMember(Name = "circuit")]
            public string Circuit { get; set; }
        }

        [DataContract]
        public class BookNowEventDetails
        {
            [DataMember(Name = "event_id")]
            public string ExternalId { get; set; }
            [DataMember(Name = "name")]
            public string EventName { get; set; }
            [DataMember(Name = "start_time")]
            public DateTimeOffset StartTime { get; set; }
            [DataMember(Name = "circuit")]
            public string Circuit { get; set; }
            /// <summary>
            /// This may be absent from the JSON, which Map handles as an event with no competitors.
            /// </summary>
            [DataMember(Name = "participants")]
            public BookNowCompetitor[] Competitors { get; set; }
        }
        
        [DataContract]
        public class BookNowCompetitor
        {
            [DataMember(Name = "customer_id")]
            public string CustomerId { get; set; }
            [DataMember(Name = "first_name")]
            public string FirstName { get; set; }
            [DataMember(Name = "last_name")]
            public string LastName { get; set; }
            /// <summary>
            /// Counted into RegisteredCompetitors, while every participant counts toward
            /// BookedCompetitors.
            /// </summary>
            [DataMember(Name = "signed_on")]
            public bool SignedOn { get; set; }
            /// <summary>
            /// This is the grouping key that becomes both the class code and the class name.
            /// </summary>
            [DataMember(Name = "participant_type")]
            public string ParticipantType { get; set; }
        }

        [DataContract]
        public class BookNowCompleteEventArgs
        {
            /// <summary>
            /// This is the only field serialized into the completion POST body.
            /// </summary>
            [DataMember(Name = "results_url")]
            public string ResultsUrl { get; set; }
        }
    }
}

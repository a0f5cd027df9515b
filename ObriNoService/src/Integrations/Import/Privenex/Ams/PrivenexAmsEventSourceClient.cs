/*
 * Pulls reservations, event details, competitors and resources from a remote reservation server
 * through authenticated HTTP GETs, posts session results back, and relays change notices the
 * server pushes over SignalR. Each request method builds a URL with FormatUrl, then passes a wire
 * wrapper type and a converter lambda to FetchFromServer, which deserializes the JSON body and
 * maps it into import models with the static Map and MapCompetitor helpers. Both Register methods
 * share one HubConnection guarded by _connectionLock: the first call builds it and starts the
 * retry loop in ConnectSignalR, and later calls return at once. Hub messages are pushed into two
 * Subjects that callers observe.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web;

namespace ObriNoService.Integrations.Import.Privenex.Ams
{
    /// <summary>
    /// The SignalR connection and both subjects are per instance, so change notices reach only
    /// subscribers of the instance whose connection received them.
    /// </summary>
    public class PrivenexAmsEventSourceClient : IEventSourceClient
    {

        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the random jitter for reconnect delays in ConnectSignalR.
        /// </summary>
        private readonly Random _rnd = new Random();
        public PrivenexAmsEventSourceClient(ILogger logger)
        {
            _logger = logger;
        }


        public EventSource EventSource => EventSource.AMS;

        public Task<IEnumerable<ImportEvent>> FindEvents(string baseUri, string key, string token, DateTime from, DateTime to, IEnumerable<string> resourceIds)
        {
            // Dates go out as yyyy-MM-dd with no time part, and one res argument is appended per
            // resource id, so ids A and B produce ?from=..&to=..&res=A&res=B.
            var f = FormatUrl($"{baseUri}/api/v1/integration/reservations/", new[] { new QueryArg("from", from.ToString("yyyy-MM-dd")), new QueryArg("to", to.ToString("yyyy-MM-dd")) }.Concat(resourceIds.Select(r => new QueryArg("res", r))).ToArray());
            // A null body or null reservations list yields an empty sequence rather than null; the
            // Select is lazy, so Map runs only when the caller enumerates.
            return FetchFromServer<PrivenexAmsEventWrapper, IEnumerable<ImportEvent>>(new Uri(f), token,
                events => events?.Reservations?.Select(Map) ?? Enumerable.Empty<ImportEvent>());
        }


        public Task<ImportEventDetails> LoadEvent(string baseUri, string key, string token, string externalEventId, DateTime eventDate, IEnumerable<string> resourceIds)
        {
            // Only resource filters go in the query; the reservation id travels as a path segment.
            var queryArgs = resourceIds.Select(r => new QueryArg("res", r)).ToArray();
            var url = FormatUrl($"{baseUri}/api/v1/integration/reservation/{externalEventId}", queryArgs);

            return FetchFromServer<PrivenexAmsDriverInfoWrapper, ImportEventDetails>(
                new Uri(url),
                token,
                (wrapper) =>
                {
                    // A null body or absent reservation gives a null result instead of throwing.
                    var evt = wrapper?.EventDriverInfo;
                    var mapped = evt == null ? null : Map(evt);
                    if (mapped != null)
                    {
                        // Stamps the exact URL used, query included, and the source value onto the
                        // details, two fields that Map leaves unset.
                        mapped.ImportUri = url;
                        mapped.EventSource = EventSource.AMS;
                    }
                    return mapped;
                });
        }

        public Task<ImportEventDetails> LoadEventFromFile(byte[] compressedFileData)
        {
            throw new NotImplementedException();
        }

        public Task<IEnumerable<ImportResource>> FindResources(string baseUri, string token)
        {
            var url = $"{baseUri}/api/v1/integration/resources";

            return FetchFromServer<PrivenexAmsResourcesWrapper, IEnumerable<ImportResource>>(
                new Uri(url),
                token,
                wrapper => {
                    var resources = wrapper?.Resources;

                    // ToList materializes the array into a concrete list, and a missing list
                    // becomes an empty one.
                    return (resources ?? Enumerable.Empty<ImportResource>()).ToList();
                });
        }


        public Task UpdateEventResults(string baseUri, string token, string externalEventId, string eventResultsUrl, ImportSessionResult[] sessionResults, bool eventComplete)
        {
            var url = $"{baseUri}/api/v1/integration/reservation/{externalEventId}/results";
            // Json.NET keeps anonymous property names as written, so the body keys are
            // eventResultsUrl, sessionResults and eventComplete.
            return PostToServer(new Uri(url), token, new { eventResultsUrl, sessionResults, eventComplete });
        }




        /// <summary>
        /// Emits the reservation id each time the hub sends reservationCustomers.
        /// </summary>
        private readonly Subject<string> _reservationCompetitorsChangeListeners = new Subject<string>();
        /// <summary>
        /// Emits (reservation id, one-element resource id array) for each hub reservation message.
        /// </summary>
        private readonly Subject<(string, string[])> _eventChangeListeners = new Subject<(string, string[])>();
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Created once under _connectionLock and then reused for the life of the instance,
        /// including by reconnects.
        /// </summary>
        private HubConnection _connection;

        public IObservable<(string, string[])> RegisterForEventChanges(string baseUri, string token)
        {
            // Setup is not awaited, so the subject is returned before the hub connects; a Subject
            // does not replay, so subscribers see only messages raised after they subscribe.
            Task.Run(async () => {
                await InitializeSignalR(baseUri, token);
            });

            return _eventChangeListeners;
        }


        public IObservable<string> RegisterForEventCompetitorChanges(string baseUri, string token)
        {
            // Uses the same connection as RegisterForEventChanges; whichever is called first
            // creates it.
            Task.Run(async () =>
            {
                await InitializeSignalR(baseUri, token);
            });

            return _reservationCompetitorsChangeListeners;
        }



        //>>>>> incremental competitor updates
        public async Task<IEnumerable<ImportEventCompetitor>> FindChangedCompetitors(string baseUri, string key, string token,
            string externalEventId, DateTime eventDate, DateTimeOffset? lastChange, IEnumerable<string> resourceIds)
        {
            _logger.Info($"FindChangedCompetitors - extEventId: {externalEventId}, dt: {eventDate}, lastChg: {(lastChange.HasValue ? lastChange.Value.ToString("O") : "null")}");
            var res = resourceIds.Select(r => new QueryArg("res", r)).ToArray();
            // With a cutoff, lastChanged (rendered in UTC by the u pattern) and incur=y are placed
            // ahead of the res filters; without one, only the res filters are sent.
            var args = lastChange != null ? new[] { new QueryArg("lastChanged", lastChange.Value.ToString("u")), new QueryArg("incur", "y") }.Concat(res).ToArray() : res;

            var url = FormatUrl($"{baseUri}/api/v1/integration/reservation/{externalEventId}/competitors", args);
            // The sequence is lazy: the log line below enumerates it once, and each further
            // enumeration by the caller runs MapCompetitor again and yields new objects.
            var competitors = await FetchFromServer<PrivenexAmsEventCompetitorsWrapper, IEnumerable<ImportEventCompetitor>>(
                new Uri(url),
                token,
                wrapper => wrapper?.Competitors?.Select(c => MapCompetitor(c)) ?? Enumerable.Empty<ImportEventCompetitor>());

            _logger.Info($"Receivied [{string.Join(",", competitors.Select(r => $"{r.ExternalId}-${r.Name}"))}]");
            return competitors;
        }



        /// <summary>
        /// UrlEncode turns spaces into + and escapes reserved characters, so "a b&amp;c" becomes
        /// a+b%26c.
        /// </summary>
        private string FormatUriValue(string val) => HttpUtility.UrlEncode(val);

        /// <summary>
        /// Values are encoded but keys are not; with no arguments the base URL comes back
        /// unchanged, with no trailing ?.
        /// </summary>
        private string FormatUrl(string baseUrl, params QueryArg[] queryArgs)
        {
            return queryArgs.Any() ?
                    baseUrl + "?" + String.Join("&", queryArgs.Select(q => q.Key + "=" + FormatUriValue(q.Val))) :
                    baseUrl;
        }


        /// <summary>
        /// TResponse is the wire wrapper that Json.NET fills, and TResult is whatever the converter
        /// builds from it, possibly null.
        /// </summary>
        private async Task<TResult> FetchFromServer<TResponse, TResult>(Uri uri, string token, 
            Func<TResponse, TResult> resultConverter)
        {
            using (var httpClient = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // The header value is the literal scheme text Token token= followed by the token.
                request.Headers.Add("Authorization", "Token token=" + token);
                var response = await httpClient.SendAsync(request);

                // Any non-2xx status throws a plain Exception that carries only the status code;
                // the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    // A JSON null body deserializes to null, which every converter here handles
                    // with null-conditional checks.
                    var wrapper = JsonConvert.DeserializeObject<TResponse>(responseString);
                    return resultConverter(wrapper);
                }
                else
                {
                    throw new Exception(
                        $"Error loading from server: {response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Sends a JSON body only when body is non-null, otherwise an empty POST; the response body
        /// is ignored and only a failure status throws.
        /// </summary>
        private async Task PostToServer(Uri uri, string token, object body)
        {
            using (var httpClient = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Headers.Add("Authorization", "Token token=" + token);
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                }
                var response = await httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(
                        $"Error sending to server: {response.StatusCode}");
                }
            }
        }







        /// <summary>
        /// Date is the calendar date in the server's offset, while Time is the time of day after
        /// conversion to the machine's local zone, so a 23:30+00:00 start on a +02:00 machine gives
        /// the 23:30 day's Date with Time 01:30. EventType is always Club.
        /// </summary>
        private static ImportEvent Map(PrivenexAmsReservationInfo ce)
        {
            var dt = ce.StartTime.ToLocalTime();
            var time = dt.TimeOfDay;
            return new ImportEvent
            {
                ExternalId = ce.ExternalId,
                Date = ce.StartTime.Date,
                Time = time,
                Name = ce.EventName,
                Circuit = ce.Circuit,
                TemplateName = ce.TemplateName,
                EventType = EventType.Club,
            };
        }

        /// <summary>
        /// EventDate is the start converted to machine-local time, without offset. Booked and
        /// registered counts both take NumberOfCompetitors. All competitors go into one class
        /// group, and a null competitor array gives no groups at all.
        /// </summary>
        private static ImportEventDetails Map(PrivenexAmsDriverInfo evt)
        {
            var dt = evt.StartTime.LocalDateTime;
            return new ImportEventDetails
            {
                ExternalEventId = evt.ExternalId,
                EventName = evt.EventName,
                EventDate = dt,
                TrackCode = evt.CircuitCode,
                TrackName = evt.Circuit,
                BookedCompetitors = evt.NumberOfCompetitors,
                RegisteredCompetitors = evt.NumberOfCompetitors,
                ClassGroups = evt.Competitors != null ? new[]
                {
                    new ImportClassGroup
                    {
                        // One class per distinct ClassCode in order of first appearance, with null
                        // codes grouped under "": codes A, null, A, B give classes A (two), "" and
                        // B. Each mapping assigns new random Guids, and each class's competitor
                        // list stays lazy.
                        Classes = evt.Competitors.GroupBy(c => c.ClassCode ?? "").Select(
                            g => new ImportClass()
                            {
                                Id = Guid.NewGuid(),
                                ClassCode= g.Key,
                                Competitors = g.Select(d => MapCompetitor(d)),
                                ExternalId = g.Key
                            }).ToArray()
                    }
                } : Enumerable.Empty<ImportClassGroup>()
            };
        }

        /// <summary>
        /// CustomerId fills both CustomerId and ExternalId. Name joins first and last names with a
        /// space. A transponder that fails int parsing, such as null, empty or 12A, becomes null.
        /// LastChanged is normalized to UTC with a zero offset.
        /// </summary>
        private static ImportEventCompetitor MapCompetitor(PrivenexAmsCompetitor d)
        {
            var lc = d.LastChanged?.UtcDateTime;
            return new ImportEventCompetitor
            {
                CustomerId = d.CustomerId,
                ExternalId = d.CustomerId,
                Name = d.FirstName + " " + d.LastName,
                Number = d.Number,
                TransponderNumber = int.TryParse(d.Transponder, out int v) ? (int?)v : null,
                ResultsNickname = d.Nickname,
                HideOnResults = d.HideOnResults,
                Unregistered = d.Unregistered,
                ClassCode = d.ClassCode,
                ImageUri = d.ImageUrl,
                SignedOn = d.SignedOn,
                EmailResults = d.EmailResults,
                PrintLaptimes = d.PrintLaptimes,
                LastChanged = lc != null ? (DateTimeOffset?)lc.Value : null
            };
        }

        /// <summary>
        /// Inside the lock only the first caller builds the connection, and later callers find
        /// _connection set and return without connecting. The connect loop runs after the lock is
        /// released because await cannot appear inside a lock.
        /// </summary>
        private async Task InitializeSignalR(string importUrl, string importToken)
        {
            lock (_connectionLock)
            {
                if (_connection != null)
                {
                    return;
                }
                try
                {
                    var uri = new Uri(importUrl);
                    // For a base of scheme and host only, AbsoluteUri ends in /, so apiEvents
                    // follows it directly.
                    var url = $"{uri.AbsoluteUri}apiEvents";

                    _connection = new HubConnectionBuilder()
                                    .WithUrl(url)
                                    .Build();

                    // On close, the same retry loop runs on the same connection and handlers, and
                    // it also sends registerTiming again.
                    _connection.Closed += async (error) =>
                    {
                        _logger.Warn("Lost AMS Signalr connection.  trying to reconnect.....");
                        await ConnectSignalR(importToken);
                    };

                    // The event date is only logged; the resource id is wrapped in a one-element
                    // array to fit the subject's tuple type.
                    _connection.On<string, string, DateTimeOffset>("reservation", (reservationId, resourceId, eventDate) =>
                    {
                        _logger.Info($"Handling reservation change - eid: {reservationId}, resource: {resourceId}, date: {eventDate}");
                        _eventChangeListeners.OnNext((reservationId, new[] { resourceId }));
                    });


                    _connection.On<string>("reservationCustomers", (eventId) =>
                    {
                        _logger.Info($"Handling reservationCustomers - eid: {eventId}");
                        _reservationCompetitorsChangeListeners.OnNext(eventId);
                    });

                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to initialize SignalR connection to AMS", ex);
                }
            }
            await ConnectSignalR(importToken);
        }

        /// <summary>
        /// Loops with no attempt limit until StartAsync and registerTiming both succeed. Only the
        /// first failure logs the exception; later failures log a warning.
        /// </summary>
        private async Task ConnectSignalR(string importToken)
        {
            var connected = false;
            var attempt = 1;
            while (!connected)
            {
                _logger.Info($"Attempted to connect to AMS Signalr (attempt {attempt})");
                try
                {
                    await _connection.StartAsync();
                    // If this send fails, the whole attempt counts as failed and the loop retries
                    // from StartAsync.
                    await _connection.SendAsync("registerTiming", importToken);
                    _logger.Info("Conected to AMS Signalr - listening for changes");
                    connected = true;
                }
                catch (Exception ex)
                {
                    if (attempt == 1)
                        _logger.Error($"Unable to connect to AMS SignalR", ex);
                    else
                        _logger.Warn($"Conection attempt {attempt} failed");
                    attempt++;
                }
                if (!connected)
                {
                    // The delay is a random whole number of seconds in [min(attempt,30),
                    // max(2*attempt,60)), upper bound exclusive: at attempt 2 that is 2 to 59 s,
                    // and at attempt 40 it is 30 to 79 s.
                    await Task.Delay((_rnd.Next(Math.Min(attempt, 30), Math.Max(attempt * 2, 60)) * 1000));
                }
            }
        }





        //>>>>>> Model
        private struct QueryArg
        {
            /// <summary>
            /// FormatUrl writes Key as is and URL-encodes only Val.
            /// </summary>
            public QueryArg(string key, string val)
            {
                Key = key;
                Val = val;
            }
            public string Key { get; }
            public string Val { get; }
        }


        /// <summary>
        /// Json.NET honours DataContract, so only DataMember-marked properties bind, under the JSON
        /// names given.
        /// </summary>
        [DataContract]
        public class PrivenexAmsEventWrapper
        {
            [DataMember(Name = "reservations")]
            public PrivenexAmsReservationInfo[] Reservations { get; set; }
        }

        [DataContract]
        public class PrivenexAmsReservationInfo
        {
            [DataMember(Name = "id")]
            public string ExternalId { get; set; }
            [DataMember(Name = "name")]
            public string EventName { get; set; }
            [DataMember(Name = "startTime")]
            public DateTimeOffset StartTime { get; set; }
            [DataMember(Name = "circuit")]
            public string Circuit { get; set; }
            [DataMember(Name = "templateName")]
            public string TemplateName { get; set; }
        }

        [DataContract]
        public class PrivenexAmsDriverInfoWrapper
        {
            /// <summary>
            /// The JSON key reservation maps onto EventDriverInfo.
            /// </summary>
            [DataMember(Name = "reservation")]
            public PrivenexAmsDriverInfo EventDriverInfo { get; set; }
        }

        [DataContract]
        public class PrivenexAmsEventCompetitorsWrapper
        {
            [DataMember(Name = "competitors")]
            public PrivenexAmsCompetitor[] Competitors { get; set; }
        }

        [DataContract]
        public class PrivenexAmsDriverInfo
        {
            [DataMember(Name = "reservationId")]
            public string ExternalId { get; set; }
            [DataMember(Name = "eventName")]
            public string EventName { get; set; }
            [DataMember(Name = "startTime")]
            public DateTimeOffset StartTime { get; set; }
            [DataMember(Name = "circuit")]
            public string Circuit { get; set; }
            [DataMember(Name = "circuitCode")]
            public string CircuitCode { get; set; }
            /// <summary>
            /// A single count fills both booked and registered competitors in Map.
            /// </summary>
            [DataMember(Name = "numberOfCompetitors")]
            public int NumberOfCompetitors { get; set; }
            [DataMember(Name = "competitors")]
            public PrivenexAmsCompetitor[] Competitors { get; set; }
        }


        [DataContract]
        public class PrivenexAmsCompetitor
        {
            [DataMember(Name = "customerId")]
            public string CustomerId { get; set; }
            [DataMember(Name = "classCode")]
            public string ClassCode { get; set; }
            [DataMember(Name = "firstName")]
            public string FirstName { get; set; }
            [DataMember(Name = "lastName")]
            public string LastName { get; set; }
            [DataMember(Name = "nickname")]
            public string Nickname { get; set; }
            [DataMember(Name = "hideOnResults")]
            public bool HideOnResults { get; set; }
            [DataMember(Name = "unregistered")]
            public bool Unregistered { get; set; }
            [DataMember(Name = "imageUrl")]
            public string ImageUrl { get; set; }
            [DataMember(Name = "signedOn")]
            public bool SignedOn { get; set; }
            [DataMember(Name = "emailResults")]
            public bool EmailResults { get; set; }
            [DataMember(Name = "printLaptimes")]
            public bool PrintLaptimes { get; set; }
            /// <summary>
            /// Nullable, so a competitor without a change stamp maps to a null LastChanged.
            /// </summary>
            [DataMember(Name = "lastChanged")]
            public DateTimeOffset? LastChanged { get; set; }
            [DataMember(Name = "number")]
            public string Number { get; set; }
            /// <summary>
            /// Kept as text; MapCompetitor turns unparsable values into a null transponder.
            /// </summary>
            [DataMember(Name = "transponder")]
            public string Transponder { get; set; }
        }

        [DataContract]
        public class PrivenexAmsResourcesWrapper
        {
            /// <summary>
            /// Deserialized straight into ImportResource, with no mapping step.
            /// </summary>
            [DataMember(Name = "resources")]
            public ImportResource[] Resources { get; set; }
        }
    }
}

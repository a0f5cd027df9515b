// Stand-in for the booking systems the timing service imports events and entrants from and sends
// results back to (the clients in ObriNoService/src/Integrations/Import): Jalnotia, AMS,
// BookNow, Valbeto and the Standard API. It answers only the requests those clients make, from the
// events a run puts in its folder (one JSON file per event, in the shape the client reads when it
// loads that event), and keeps what is posted back so that a run can read it (GET /received).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BookingServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: BookingServer [folder] [prefix] [token], default ./bookings, http://127.0.0.1:5060/
        /// and "token". A promoter's ImportUrl is the prefix and a sub-folder, e.g.
        /// http://127.0.0.1:5060/club for the event files in [folder]/club; its ImportToken is the token.
        /// </summary>
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "bookings");
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5060/";
            var token = args.Length > 2 ? args[2] : "token";
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (new FolderBookingServer(prefix, folder, token))
            {
                Console.WriteLine($"Booking server stand-in serving the events in {folder} on {prefix}; Ctrl+C stops it");
                stop.Wait();
            }
        }
    }

    /// <summary>
    /// One booking system: where its event files keep the event, the event's id and date, and how
    /// its client sends the token.
    /// </summary>
    internal sealed class BookingSystem
    {
        public static readonly BookingSystem Jalnotia = new BookingSystem("event", "id", "date", (r, q) => r.Headers["Authorization"], "Token token=");
        public static readonly BookingSystem StandardApi = new BookingSystem("event", "id", "date", (r, q) => r.Headers["Authorization"], "Token token=");
        public static readonly BookingSystem Ams = new BookingSystem("reservation", "reservationId", "startTime", (r, q) => r.Headers["Authorization"], "Token token=");
        public static readonly BookingSystem BookNow = new BookingSystem(null, "event_id", "start_time", (r, q) => q["token"], "");
        public static readonly BookingSystem Valbeto = new BookingSystem(null, "id", "start_at", (r, q) => r.Headers["apiKey"], "");

        private BookingSystem(string wrapper, string id, string date, Func<HttpListenerRequest, System.Collections.Specialized.NameValueCollection, string> credential, string scheme)
        {
            Wrapper = wrapper;
            Id = id;
            Date = date;
            Credential = credential;
            Scheme = scheme;
        }

        public string Wrapper { get; }
        public string Id { get; }
        public string Date { get; }
        public Func<HttpListenerRequest, System.Collections.Specialized.NameValueCollection, string> Credential { get; }
        public string Scheme { get; }
    }

    /// <summary>
    /// Listens on a prefix such as http://127.0.0.1:5060/. The path before "api/" (or, for BookNow,
    /// the whole path) names the sub-folder of events; the rest says which system's request it is.
    /// Every POST is stored in [folder]/received as NNNN-path.json (a form turned into a JSON
    /// object) with its request line and headers in NNNN-path.headers.txt.
    /// </summary>
    public sealed class FolderBookingServer : IDisposable
    {
        private const string Received = "received";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly string _receivedFolder;
        private readonly string _token;
        private int _sequence;

        public FolderBookingServer(string prefix, string folder, string token)
        {
            _folder = Directory.CreateDirectory(folder).FullName;
            _receivedFolder = Directory.CreateDirectory(Path.Combine(_folder, Received)).FullName;
            _sequence = Directory.GetFiles(_receivedFolder, "*.json").Length;
            _token = token;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var request = context.Request;
                int status;
                string body;
                try
                {
                    (status, body) = await Answer(request);
                }
                catch (Exception e)
                {
                    (status, body) = (500, new JObject { ["error"] = e.Message }.ToString(Formatting.None));
                }

                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private async Task<(int, string)> Answer(HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            var post = request.HttpMethod == "POST";

            if (!post && segments.Length > 0 && segments[0] == Received)
            {
                return ReadReceived(segments.Length > 1 ? segments[1] : null);
            }

            var api = Array.IndexOf(segments, "api");
            var site = Path.Combine(new[] { _folder }.Concat(api < 0 ? segments : segments.Take(api)).ToArray());
            var call = api < 0 ? "" : string.Join("/", segments.Skip(api));
            Match m;

            if (call == "")
            {
                // BookNow: the ImportUrl itself, with eventId for one event, or from/to for a list.
                if (!Authorised(BookingSystem.BookNow, request, query))
                    return Refused();
                var eventId = query["eventId"];
                if (post)
                    return await StoreResults(BookingSystem.BookNow, site, eventId, request);
                if (eventId != null)
                    return Json(new JArray(Events(BookingSystem.BookNow, site, null).Where(e => Is(BookingSystem.BookNow, e.Event, eventId)).Select(e => e.Event)));
                return Json(new JArray(Events(BookingSystem.BookNow, site, query).Select(e => Without(e.Event, "participants"))));
            }

            if (call == "api/v1/events.json")
            {
                if (!Authorised(BookingSystem.Jalnotia, request, query))
                    return Refused();
                return Json(new JArray(Events(BookingSystem.Jalnotia, site, query).Select(e => new JObject
                {
                    ["id"] = e.Event["id"],
                    ["name"] = e.Event["name"],
                    ["date"] = e.Event["date"],
                    ["start_time"] = ListedStartTime((string)e.Event["start_time"]),
                    ["venue"] = e.Event["venue"],
                    ["type"] = e.Event["type"]
                })));
            }

            if ((m = Regex.Match(call, @"^api/v1/events/([^/]+)\.json$")).Success)
            {
                if (!Authorised(BookingSystem.Jalnotia, request, query))
                    return Refused();
                return Found(Find(BookingSystem.Jalnotia, site, m.Groups[1].Value));
            }

            if (call == "api/v1/events")
            {
                if (!Authorised(BookingSystem.StandardApi, request, query))
                    return Refused();
                return Json(new JArray(Events(BookingSystem.StandardApi, site, query).Select(e => Without(e.Event, "classes", "grids"))));
            }

            if ((m = Regex.Match(call, @"^api/v1/events/([^/]+)$")).Success)
            {
                if (!Authorised(BookingSystem.StandardApi, request, query))
                    return Refused();
                return Found(Find(BookingSystem.StandardApi, site, m.Groups[1].Value));
            }

            if (call.StartsWith("api/v1/integration/", StringComparison.Ordinal))
            {
                if (!Authorised(BookingSystem.Ams, request, query))
                    return Refused();
                return await AnswerAms(call, site, query, request);
            }

            if (call == "api/privenex/events")
            {
                if (!Authorised(BookingSystem.Valbeto, request, query))
                    return Refused();
                return Json(new JArray(Events(BookingSystem.Valbeto, site, query).Select(e => Without(e.Event, "drivers"))));
            }

            if ((m = Regex.Match(call, @"^api/privenex/event/([^/]+)(/drivers)?$")).Success)
            {
                if (!Authorised(BookingSystem.Valbeto, request, query))
                    return Refused();
                if (post && !m.Groups[2].Success)
                    return await StoreResults(BookingSystem.Valbeto, site, m.Groups[1].Value, request);
                // The client reads an ALERT object as an error.
                var drivers = Find(BookingSystem.Valbeto, site, m.Groups[1].Value)?["drivers"];
                return Json(drivers ?? new JObject { ["ALERT"] = $"Event {m.Groups[1].Value} not found" });
            }

            return (404, "{}");
        }

        private async Task<(int, string)> AnswerAms(string call, string site, System.Collections.Specialized.NameValueCollection query, HttpListenerRequest request)
        {
            var resources = query.GetValues("res") ?? new string[0];
            Match m;
            if (call == "api/v1/integration/reservations")
            {
                return Json(new JObject
                {
                    ["reservations"] = new JArray(Events(BookingSystem.Ams, site, query)
                        .Where(e => resources.Length == 0 || Resources(e.Event).Any(r => resources.Contains((string)r["id"])))
                        .Select(e => new JObject
                        {
                            ["id"] = e.Event["reservationId"],
                            ["name"] = e.Event["eventName"],
                            ["startTime"] = e.Event["startTime"],
                            ["circuit"] = e.Event["circuit"],
                            ["templateName"] = e.Event["templateName"]
                        }))
                });
            }

            if (call == "api/v1/integration/resources")
            {
                return Json(new JObject
                {
                    ["resources"] = new JArray(Events(BookingSystem.Ams, site, null).SelectMany(e => Resources(e.Event))
                        .GroupBy(r => (string)r["id"]).Select(g => g.First()))
                });
            }

            if ((m = Regex.Match(call, @"^api/v1/integration/reservation/([^/]+)$")).Success)
            {
                return Found(Find(BookingSystem.Ams, site, m.Groups[1].Value));
            }

            if ((m = Regex.Match(call, @"^api/v1/integration/reservation/([^/]+)/competitors$")).Success)
            {
                var reservation = Find(BookingSystem.Ams, site, m.Groups[1].Value);
                if (reservation == null)
                    return (404, "{}");
                // The competitors changed at or after lastChanged; with incur=y the current ones too,
                // as the re-sync takes a competitor missing from the answer for withdrawn.
                var since = query["lastChanged"] == null || query["incur"] == "y" ? (DateTimeOffset?)null : DateTimeOffset.Parse(query["lastChanged"], CultureInfo.InvariantCulture);
                var competitors = (reservation["reservation"]["competitors"] as JArray ?? new JArray())
                    .Where(c => since == null || c["lastChanged"] == null || c["lastChanged"].Type == JTokenType.Null
                                || DateTimeOffset.Parse((string)c["lastChanged"], CultureInfo.InvariantCulture) >= since);
                return Json(new JObject { ["competitors"] = new JArray(competitors) });
            }

            if (request.HttpMethod == "POST" && (m = Regex.Match(call, @"^api/v1/integration/reservation/([^/]+)/results$")).Success)
            {
                return await StoreResults(BookingSystem.Ams, site, m.Groups[1].Value, request);
            }

            return (404, "{}");
        }

        private bool Authorised(BookingSystem system, HttpListenerRequest request, System.Collections.Specialized.NameValueCollection query)
        {
            return system.Credential(request, query) == system.Scheme + _token;
        }

        private static (int, string) Refused() => (401, "{\"error\":\"invalid token\"}");

        private static (int, string) Json(JToken body) => (200, body.ToString(Formatting.None));

        private static (int, string) Found(JObject file) => file == null ? (404, "{}") : Json(file);

        private static IEnumerable<JToken> Resources(JObject evt) => evt["resources"] as JArray ?? new JArray();

        private static bool Is(BookingSystem system, JObject evt, string id) => (string)evt[system.Id] == id;

        private static JObject Without(JObject evt, params string[] names)
        {
            var copy = (JObject)evt.DeepClone();
            foreach (var name in names)
                copy.Remove(name);
            return copy;
        }

        /// <summary>
        /// Jalnotia lists the start time as "yyyy-MM-dd HH:mm:ss UTC", where the event itself has
        /// "yyyy-MM-ddTHH:mm:ss.fffZ".
        /// </summary>
        private static string ListedStartTime(string startTime)
        {
            return DateTimeOffset.TryParse(startTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
                ? time.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)
                : startTime;
        }

        /// <summary>
        /// The events in the folder for the system (file and event), those dated from "from" to
        /// "to" when a query gives them.
        /// </summary>
        private IEnumerable<(JObject File, JObject Event)> Events(BookingSystem system, string site, System.Collections.Specialized.NameValueCollection query)
        {
            var from = query?["from"] == null ? DateTime.MinValue : DateTime.ParseExact(query["from"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var to = query?["to"] == null ? DateTime.MaxValue : DateTime.ParseExact(query["to"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!Directory.Exists(site) || Path.GetFullPath(site) == _receivedFolder)
                yield break;

            foreach (var path in Directory.GetFiles(site, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                JObject file;
                using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
                {
                    file = JToken.ReadFrom(reader) as JObject;
                }

                var evt = system.Wrapper == null ? file : file?[system.Wrapper] as JObject;
                if (evt?[system.Date] == null)
                    continue;
                var date = DateTimeOffset.Parse((string)evt[system.Date], CultureInfo.InvariantCulture).Date;
                if (date >= from && date <= to)
                    yield return (file, evt);
            }
        }

        private JObject Find(BookingSystem system, string site, string id)
        {
            return Events(system, site, null).Where(e => Is(system, e.Event, id)).Select(e => e.File).FirstOrDefault();
        }

        /// <summary>
        /// Keeps what is posted for a known event; a form is kept as a JSON object of its fields.
        /// </summary>
        private async Task<(int, string)> StoreResults(BookingSystem system, string site, string eventId, HttpListenerRequest request)
        {
            if (eventId == null || Find(system, site, eventId) == null)
                return (404, "{}");

            string data;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                data = await reader.ReadToEndAsync();
            }

            if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var form = HttpUtility.ParseQueryString(data);
                data = new JObject(form.AllKeys.Select(k => new JProperty(k, form[k]))).ToString(Formatting.None);
            }

            var name = Regex.Replace(request.Url.AbsolutePath.Trim('/'), "[^A-Za-z0-9]", "_");
            var stem = $"{Interlocked.Increment(ref _sequence):D4}-{(name.Length == 0 ? "root" : name)}";
            var headers = new StringBuilder();
            headers.AppendLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            foreach (var key in request.Headers.AllKeys)
            {
                headers.AppendLine($"{key}: {request.Headers[key]}");
            }

            await File.WriteAllTextAsync(Path.Combine(_receivedFolder, stem + ".headers.txt"), headers.ToString());
            await File.WriteAllTextAsync(Path.Combine(_receivedFolder, stem + ".json"), data);
            return Json(new JObject { ["stored"] = stem + ".json" });
        }

        /// <summary>
        /// GET received lists what was posted; GET received/{name} returns one of them.
        /// </summary>
        private (int, string) ReadReceived(string name)
        {
            if (name == null)
            {
                return Json(new JArray(Directory.GetFiles(_receivedFolder, "*.json").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)));
            }

            var file = Path.Combine(_receivedFolder, Path.GetFileName(name));
            return File.Exists(file) ? (200, File.ReadAllText(file)) : (404, "{}");
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

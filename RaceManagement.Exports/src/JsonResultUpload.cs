/*
 * Writes an event's results as gzip-compressed JSON. The stream overload loads the event's started
 * sessions and their passings, completed merges that include the event, and non-cancelled driver
 * notifications, then passes these with filtered, ordered laps to JsonResultBuilder and serializes
 * its model into the stream. The path overload runs that on a thread-pool task, writing
 * Results.json.gz in the given folder.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Serialization.Newtonsoft;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.ResultsIntegration;

namespace RaceManagement.Exports
{
    public class JsonResultUpload
    {
        public UploadResult Upload(ISession nhSession, Stream stream, Event evt, string eventCode, string eventName, bool provisional, bool hide)
        {
            var sessions = nhSession.QueryOver<Session>()
                .Where(s => s.Event == evt && s.Status != RaceStatus.NotStarted)
                .List();
            // Each session's passings are loaded into the session object before laps are taken
            // from the sessions below.
            var passingsReader = new NhSessionWrapper(nhSession);
            foreach (var s in sessions) passingsReader.LoadSessionPassings(s.Id, s);

            Event mergeEvent = null;
            var merges = nhSession.QueryOver<Merge>()
                .JoinAlias(m => m.Events, () => mergeEvent)
                .Where(() => mergeEvent.Id == evt.Id)
                .And(m => m.Status == ObriNo.Core.Enums.MergeStatus.Complete)
                .List();

            // Keyed by session id, each list keeps valid laps numbered zero or above, ordered by
            // latest start/finish timestamp; ties sort by competitor number text, or transponder
            // text when no competitor is set, so "10" precedes "9".
            var laps = sessions.OrderBy(s => s.Number)
                .Select(s => new
                {
                    Session = s,
                    Laps = s.GetAllLaps().Where(lap => lap.LapNumber >= 0 && lap.Status == ObriNo.Core.Enums.LapStatus.Valid).OrderBy(l => l.LatestSfTimestamp).ThenBy(p => p.RaceCompetitor != null ? p.RaceCompetitor.CompetitorNumber : p.DisplayTransponder.ToString()).ToList()
                }).ToDictionary(x => x.Session.Id, x => x.Laps);

            // A null IsCancelled counts as not cancelled, so those notifications are included.
            var dns = nhSession.Query<SpecificDriverNotification>().Where(dn => dn.Session.Event.Id == evt.Id && (dn.IsCancelled ?? false) == false).ToList();

            var uploadModel = new JsonResultBuilder().CreateExportModel(evt, laps, merges, dns, eventCode, eventName, provisional, hide);

            // Properties with null values are left out of the JSON.
            var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
            serializer.Converters.Add(new TimeStampJsonConverter());
            serializer.Converters.Add(new NullableTimeStampJsonConverter());
            serializer.Converters.Add(new RawTimeStampJsonConverter());
            serializer.Converters.Add(new NullableRawTimeStampJsonConverter());
            // Disposing this chain flushes the writer and finishes the gzip data; GZipStream also
            // closes the caller's stream.
            using (var gzipStream = new GZipStream(stream, CompressionMode.Compress))
            using (var resultsStream = new StreamWriter(gzipStream))
            using (JsonWriter writer = new JsonTextWriter(resultsStream))
            {
                serializer.Serialize(writer, uploadModel);
            }

            // Failures surface as exceptions, so a returned result always reports success.
            return new UploadResult(true);
        }

        public Task<UploadResult> Upload(ISession nhSession, string path, Event evt, string eventCode, string eventName, bool provisional, bool hide)
        {
            return Task.Run(() =>
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var fileName = Path.Combine(path, "Results.json.gz");
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // CreateNew throws if the file reappears after the delete above.
                using (var stream = File.Open(fileName, FileMode.CreateNew))
                {
                    return Upload(nhSession, stream, evt, eventCode, eventName, provisional, hide);
                }
            });
        }
    }
}

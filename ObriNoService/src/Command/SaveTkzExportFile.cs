/*
 * Builds one event's export for the TotalKartingZero client as gzip-compressed JSON and returns
 * the bytes. Execute loads the event, its started sessions, all its passings, the merges that
 * include it and its uncancelled driver notifications. JsonResultBuilder turns sessions, laps,
 * merges and notifications into a results model. TotalKartingZeroApiClient.BuildModel combines
 * that model with the raw passings, and the result is serialized into memory and compressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NHibernate.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Core.Serialization.Newtonsoft;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Exports;
using ObriNoService.Contracts.Command;
using Newtonsoft.Json;

namespace ObriNoService.Command
{
    public class SaveTkzExportFile : CommandBase<SaveTkzExportFileArgs, SaveTkzExportFileArgs.Response, SaveTkzExportFileImpl>
    {
        public override string Name => SaveTkzExportFileArgs.Command;
    }

    public class SaveTkzExportFileImpl : CommandImplBase<SaveTkzExportFileArgs, SaveTkzExportFileArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ILogger _logger;

        public SaveTkzExportFileImpl(IReadOnlySession nhSession, ILogger logger)
        {
            _nhSession = nhSession;
            _logger = logger;
        }

        public override SaveTkzExportFileArgs.Response Execute(SaveTkzExportFileArgs args)
        {
            var evt = _nhSession.Get<Event>(args.EventId);
            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // Sessions not yet started are left out of the lap data.
            var sessions = _nhSession.Query<Session>()
                .Where(s => s.Event.Id == args.EventId && s.Status != RaceStatus.NotStarted)
                .ToList();

            // The Fetch calls load each passing's session, competitor, event competitor and loop
            // in the same query, so BuildModel does not trigger lazy loads per passing.
            var passings = _nhSession.Query<Passing>()
                .Fetch(p => p.Session)
                .Fetch(p => p.RaceCompetitor)
                .ThenFetch(rc => rc.EventCompetitor)
                .Fetch(p => p.Loop)
                .Where(p => p.Session.Event.Id == args.EventId)
                .ToList();

            // The merge query needs this local as the join alias; its value is never read, and
            // only the lambda references use it.
            Event mergeEvent = null;

            var merges = _nhSession.QueryOver<Merge>()
                .JoinAlias(m => m.Events, () => mergeEvent)
                .Where(() => mergeEvent.Id == args.EventId)
                .List<Merge>();

            // The dictionary is keyed by session id. Laps with a negative number or a non-valid
            // status are dropped. Ties on the latest start/finish timestamp are ordered by
            // competitor number as a string, or by transponder when there is no competitor, so
            // "10" sorts before "9".
            var laps = sessions.OrderBy(s => s.Number).Select(s => new
            {
                Session = s,
                Laps = s.GetAllLaps()
                    .Where(lap => lap.LapNumber >= 0 && lap.Status == LapStatus.Valid)
                    .OrderBy(l => l.LatestSfTimestamp)
                    .ThenBy(p => p.RaceCompetitor != null ? p.RaceCompetitor.CompetitorNumber : p.DisplayTransponder.ToString())
                    .ToList()
            }).ToDictionary(x => x.Session.Id, x => x.Laps);

            // A null IsCancelled counts as not cancelled, so those notifications are included.
            var dsqPenalties = _nhSession.Query<SpecificDriverNotification>()
                                .Where(dn => dn.Session.Event.Id == evt.Id &&
                                             (dn.IsCancelled ?? false) == false)
                                .ToList();

            var results = new JsonResultBuilder().CreateExportModel(
                                                            evt, 
                                                            laps, 
                                                            merges, 
                                                            dsqPenalties,
                                                            evt.ResultsEventCode,
                                                            evt.Name,
                                                            false,
                                                            false
                                                            );

            var tkzFunc = new TotalKartingZeroApiClient(_logger);

            var activationModel = tkzFunc.BuildModel(results, passings);

            using (var outStream = new MemoryStream())
            {
                // Null properties are left out of the JSON, and the four converters control how
                // timestamp values are written.
                var jsonSerializer = new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore };
                jsonSerializer.Converters.Add(new TimeStampJsonConverter());
                jsonSerializer.Converters.Add(new NullableTimeStampJsonConverter());
                jsonSerializer.Converters.Add(new RawTimeStampJsonConverter());
                jsonSerializer.Converters.Add(new NullableRawTimeStampJsonConverter());
                // The writer, gzip and stream writer must all be disposed before ToArray, so that
                // buffered text is flushed and the gzip footer is written. MemoryStream.ToArray
                // still works after the gzip stream closes it.
                using (var zip = new GZipStream(outStream, CompressionMode.Compress))
                using (var streamWriter = new StreamWriter(zip))
                using (var writer = new JsonTextWriter(streamWriter))
                {
                    jsonSerializer.Serialize(writer, activationModel);
                }

                var compressedData = outStream.ToArray();

                return Success(new SaveTkzExportFileArgs.Response { FileData = compressedData });
            }
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

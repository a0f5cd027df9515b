/*
 * Builds and stores a Grand Prix event in a single NHibernate transaction. Execute first loads the
 * promoter, the heat points scheme, the finals grid type, the race class, the track and, if
 * present, the championship and cached import data. It feeds these into a GrandPrixGridBuilder,
 * builds the event, and saves the event, its championships and its competitors. After the
 * transaction block closes, it sends an EventAdded notification with the values copied out inside
 * it. ParseDuration turns any duration text that cannot be parsed into a zero-lap duration, so the
 * build does not fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Data;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;
using ObriNoService.Command.Templates;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Integrations.Import;
using NHibernate;
using NHibernate.Linq;

namespace ObriNoService.Command.Templates
{
    public class CreateGrandPrixImpl : CommandImplBase<CreateGrandPrixArgs, CreateGrandPrixArgs.Response>
    {
        /// <summary>
        /// Disposed together with this command in Dispose, so the session lives only as long as the
        /// command instance.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly IImportClient _importClient;

        private readonly ITemplateRepository _templateRepository;
        /// <summary>
        /// Supplies the installation-wide transponder-map switch, which the event-level flag in the
        /// arguments can only turn off.
        /// </summary>
        private readonly ITimingSettings _timingSettings;

        public CreateGrandPrixImpl(
            ISession nhSession,
            IMessenger messenger,
            IImportClient importClient,
            ITemplateRepository templateRepository,
            ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _importClient = importClient;
            _templateRepository = templateRepository;
            _timingSettings = timingSettings;
        }

        public override CreateGrandPrixArgs.Response Execute(CreateGrandPrixArgs args)
        {
            // These are filled inside the transaction and read after it, because the notification
            // is sent outside the using block.
            int eventId = 0;
            DateTime eventDate = default(DateTime);
            var sessions = new List<Session>();
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Sorting the boolean descending puts default promoters first, and ties break on
                // the lowest Id. If there are no default promoters, the promoter with the lowest
                // Id is used, and null if none exist.
                Promoter promoter = _nhSession.QueryOver<Promoter>()
                    .OrderBy(p => p.IsDefaultPromoter).Desc
                    .ThenBy(p => p.Id).Asc
                    .Take(1)
                    .SingleOrDefault();
                // The heat points scheme also picks the finals grid type: an ascending scheme
                // loads grid type 3, and any other scheme loads grid type 2.
                PointsSchemeBase pointScheme = _nhSession.Get<PointsSchemeBase>(args.HeatPointsId);
                GridTypeBase finalsGridType = _nhSession.Get<GridTypeBase>(pointScheme.IsAscending() ? 3 : 2);

                // By default, use the transponder map if this installation is configured to.  
                // However, allow instances to disable it at the event level.
                var useTxMap = _timingSettings.UseTransponderMap && (args.UseTransponderMap ?? true);

                // The import is read from the client's cache only when an import id is supplied.
                // Its EventDate wins over ScheduledStartTime, which is the fallback when there is
                // no import or the import has no date.
                var importEvent = args.EventImportId == null ? null : _importClient.GetCachedImport((Guid) args.EventImportId);
                var eventDay = importEvent?.EventDate ?? args.ScheduledStartTime;

                // This one class is used both for the event and for every imported competitor
                // below, whatever classes the import groups them under.
                var raceClass = _nhSession.Get<RaceClass>(args.RaceClassId);
                // Define the GrandPrix
                var builder = new GrandPrixGridBuilder(_templateRepository)
                                  .WithEventName(args.EventName)
                                  .WithPromoter(promoter)
                                  .WithStartTime(eventDay)
                                  .WithNumberOfDrivers(args.NumberOfCompetitors)
                                  .WithKartAssignmentType(args.KartAssignmentTypeId, args.RetainKartAcrossSessions)
                                  .WithNumberDisplayMode(args.NumberDisplayMode)
                                  .WithFinalsGridType(finalsGridType)
                                  .WithRaceClass(raceClass)
                                  .WithTrack(_nhSession.Get<Track>(args.TrackId))
                                  .WithPointScheme(pointScheme)
                                  .WithHeatsPerDriver(args.HeatsPerDriver)
                                  .WithMaxHeatSize(args.MaxPerHeat)
                                  .WithHeatDuration(ParseDuration(args.HeatDuration))
                                  .WithHeatResults(args.NumHeatResults)
                                  .WithHeatCompetitorResults(args.NumHeatCompetitorResults)
                                  .WithHeatGrids(args.NumHeatGrids)
                                  .WithTiebreak(_nhSession.Get<GridTiebreakBase>(Tiebreak.BestLaptime))
                                  .WithQuarterFinals(args.NumberOfQuarterFinals)
                                  .WithMaxPerQuarterFinal(args.MaxPerQuarterFinal)
                                  .WithQuarterFinalDuration(ParseDuration(args.QuarterFinalDuration))
                                  .WithSemiFinals(args.NumberOfSemiFinals)
                                  .WithMaxPerSemiFinal(args.MaxPerSemiFinal)
                                  .WithSemiFinalDuration(ParseDuration(args.SemiFinalDuration))
                                  .WithNumberOfFinals(args.NumberOfFinals, args.FinalGridCalculation.GetValueOrDefault())
                                  .WithMaxPerFinal(args.MaxPerFinal)
                                  .WithFinalDuration(ParseDuration(args.FinalDuration))
                                  .WithFinalResults(args.NumFinalResults)
                                  .WithFinalCompetitorResults(args.NumFinalCompetitorResults)
                                  .WithFinalGrids(args.NumFinalGrids);
              
                // The championship must match both the requested id and the race class. A
                // championship id from another class gives null, and the event is then built
                // without a championship.
                var champ = _nhSession.Query<Championship>().Where(c => c.RaceClass.Id == args.RaceClassId 
                                                                        && c.Id == args.ChampionshipId).FirstOrDefault();
              
                if (champ != null)
                {
                    builder.WithChampionship(champ, args.RoundNumber);
                }

                // optionally add particular points schemes by id if they're provided
                if (args.HeatChampPointsId != null)
                {
                    // Each optional championship points override is applied only when its id is
                    // given and also found. An id that matches no record is skipped silently and
                    // does not cause an error.
                    var heatPointScheme = _nhSession.Get<PointsSchemeBase>((int)args.HeatChampPointsId);
                    if (heatPointScheme != null)
                    {
                        builder.WithHeatChampPointScheme(heatPointScheme);
                    }
                }
                if (args.QuarterFinalChampPointsId != null)
                {
                    var quarterFinalPointScheme = _nhSession.Get<PointsSchemeBase>((int)args.QuarterFinalChampPointsId);
                    if (quarterFinalPointScheme != null)
                    {
                        builder.WithQuarterFinalChampPointScheme(quarterFinalPointScheme);
                    }
                }
                if (args.SemiFinalChampPointsId != null)
                {
                    var semiFinalPointScheme = _nhSession.Get<PointsSchemeBase>((int)args.SemiFinalChampPointsId);
                    if (semiFinalPointScheme != null)
                    {
                        builder.WithSemiFinalChampPointScheme(semiFinalPointScheme);
                    }
                }
                if (args.FinalChampPointsId != null)
                {
                    var finalPointScheme = _nhSession.Get<PointsSchemeBase>((int)args.FinalChampPointsId);
                    if (finalPointScheme != null)
                    {
                        builder.WithFinalChampPointScheme(finalPointScheme);
                    }
                }

                // Example: with the installation switch on and UseTransponderMap null, useTxMap is
                // true; if either the switch or the argument is false, the map is not added.
                if (useTxMap)
                {
                    builder.WithTransponderMap();
                }

                // Practice is added only when the text is non-blank and parses; otherwise no
                // practice session is built. Load can return a proxy for session type 1 without
                // querying it straight away.
                if (!string.IsNullOrWhiteSpace(args.PracticeDuration) && SessionDuration.TryParse(args.PracticeDuration, out var duration))
                {
                    SessionTypeBase practice = _nhSession.Load<SessionTypeBase>(1);
                    builder.WithPractice(duration, args.MaxPerPractice, practice);
                }

                // Booking metadata from the import is copied onto the event, and the import time
                // is stamped in UTC.
                if (importEvent != null)
                {
                    builder.WithBookingEventId(importEvent.ExternalEventId);
                    builder.WithBookingEventUri(importEvent.ImportUri);
                    builder.WithBookingEventSource(importEvent.EventSource);
                    builder.WithImportDate(DateTime.UtcNow);

                    // Competitors from every group and class are flattened into one list. A null
                    // IsNovice counts as false, and every other field is passed through as given.
                    foreach (var group in importEvent.ClassGroups)
                    {
                        foreach (var @class in group.Classes)
                        {
                            foreach (var competitor in @class.Competitors)
                            {
                                var number = competitor.Number;
                                builder.WithCompetitor(number, competitor.Name, raceClass,
                                                       competitor.IsNovice ?? false, competitor.SubClass,
                                                       competitor.TransponderNumber, competitor.ExternalId,
                                                       competitor.EmailResults, competitor.PrintLaptimes,
                                                       competitor.LastChanged, competitor.ResultsNickname, competitor.HideOnResults);
                            }
                        }
                    }
                }

                // PublishResults is nullable, so both null and false leave publishing off.
                if (args.PublishResults == true)
                {
                    builder.WithPublishedResults();
                }

                // The builder resolves session types by id through this session, so they attach to
                // the same unit of work.
                var e = builder.Build(st => _nhSession.Get<SessionTypeBase>(st));
                // The event is saved before its Id is read below. For example, an event saved with
                // Id 42 and no results code, but set to publish, gets ResultsEventCode "42".
                _nhSession.Save(e);

                if (e.PublishResultsToWeb && string.IsNullOrWhiteSpace(e.ResultsEventCode))
                {
                    e.ResultsEventCode = e.Id.ToString();
                    _nhSession.Update(e);
                }

                // Championships from the event and from each competitor are merged and passed
                // through Distinct, so a championship shared by many competitors is saved only
                // once.
                var uniqueChampionships = e.Championships.Concat(e.EventCompetitors.Select(ec => ec.Competitor.Championship)).Distinct();
                foreach (var championship in uniqueChampionships)
                {
                    _nhSession.Save(championship);
                }

                // Each competitor record is saved before the EventCompetitor that refers to it.
                foreach (EventCompetitor competitor in e.EventCompetitors)
                {
                    _nhSession.Save(competitor.Competitor);
                    _nhSession.Save(competitor);
                }

                // If anything above throws, Commit is never reached, and nothing below it,
                // including the notification, runs.
                tx.Commit();

                // The Id, Date and Sessions are copied out while still inside the using block, so
                // the message can be built after the transaction ends.
                eventId = e.Id;
                eventDate = e.Date;
                sessions.AddRange(e.Sessions);
            }

            // Listeners receive the id of every session the builder created, so they can act on
            // each session of the new event.
            _messenger.Send(new EventAdded
            {
                EventId = eventId,
                EventDate = eventDate,
                SessionIds = sessions.Select(s => s.Id).ToArray()
            });
            return Success(new CreateGrandPrixArgs.Response { NewEventId = eventId });
        }

        /// <summary>
        /// Blank or badly formed text, including null, becomes zero laps rather than an exception.
        /// Optional stages with no duration therefore still produce a value for the builder.
        /// </summary>
        private SessionDuration ParseDuration(string duration)
        {
            if (!SessionDuration.TryParse(duration, out var sessionDuration))
            {
                return SessionDuration.WithLaps(0);
            }

            return sessionDuration;
        }

        /// <summary>
        /// The injected session is disposed here, so it must not be shared with anything that
        /// outlives this command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

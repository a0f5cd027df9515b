/*
 * Creates a new, empty event in one database transaction and then announces it with an EventAdded
 * message. It loads the promoter, the track and each selected race class, and sets up the event
 * through EventBuilder with one championship per class. It then makes placeholder sessions for
 * each class group, either from the import defaults' heat settings or from a stored event
 * template. Last, it numbers all sessions in one run, schedules them back to back, and commits.
 * The event id, date and session ids are copied out before the transaction block ends, so the
 * message and response are built after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;

using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Tiebreaks;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Model;

using ObriNoService.Builders;
using static ObriNoService.Builders.TemplatedSessionBuilder;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Queries;

using RaceManagement.Core.Extensions;
using RaceManagement.Core;

using static RaceManagement.Core.Extensions.NHibernateExtensions;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command.Templates {
    /// <summary>
    /// Holds an NHibernate session for its whole life and disposes it in Dispose, so one instance
    /// serves one Execute call.
    /// </summary>
    public class CreateEmptyEventImpl : CommandImplBase<CreateEmptyEventArgs, CreateEmptyEventArgs.Response> {
        readonly IMessenger _messenger;
        readonly ITimingSettings _timingSettings;
        readonly ILogger _logger;
        readonly ISession _nhSession;

        public CreateEmptyEventImpl(
            ISession nhSession,
            IMessenger messenger,
            ITimingSettings timingSettings,
            ILogger logger) {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingSettings = timingSettings;
            _logger = logger;
        }

        /*  Creates a new event */
        public override CreateEmptyEventArgs.Response Execute(CreateEmptyEventArgs args) {
            // Declared outside the transaction block so the values read after commit can still be
            // used for the message and the response.
            int eventId;
            DateTime eventDate;
            List<RaceManagement.Core.Model.Session> sessions = new List<RaceManagement.Core.Model.Session>();

            // Any exception before tx.Commit leaves this block without a commit, and then no
            // EventAdded message is sent.
            using(var tx = _nhSession.BeginTransactionEx()) {
                var promoter = _nhSession.Get<Promoter>(args.PromoterId);
                if(promoter == null)
                    throw new Exception($"Promoter {args.PromoterId} not found");

                var track = _nhSession.Get<Track>(args.TrackId);
                if(track == null)
                    throw new Exception($"Track {args.TrackId} not found");

                var builder = new EventBuilder()
                    .WithDate(args.ScheduledStartTime.Date)
                    .WithType(EventType.General)
                    .WithStartTime(args.ScheduledStartTime)
                    .WithPromoter(promoter)
                    .WithTrack(track)
                    .WithName(args.EventName)
                    .WithKartAssignment(args.KartAssignmentType, args.RetainKartAcrossSessions);

                // The nullable numeric mode is cast straight to NumberDisplayMode, so it has to
                // match one of that enum's values.
                if (args.NumberDisplayMode.HasValue)
                    builder.WithNumberDisplayMode((NumberDisplayMode)args.NumberDisplayMode.Value);

                if (args.PublishResults) {
                    builder.PublishResultsToWeb(args.PublishResults, args.ResultsEventCode);
                }

                // default cache all groups for all the classes selected
                foreach (var raceClass in args.ClassGroups.SelectMany(x => x.Classes)) {
                    var dbRaceClass = _nhSession.Get<RaceClass>(raceClass.RaceClassId);
                    if (dbRaceClass == null)
                        throw new Exception($"RaceClass {raceClass.RaceClassId} not found");

                    Championship championship;
                    if (raceClass.ChampionshipId.HasValue) {
                        championship = _nhSession.Get<Championship>(raceClass.ChampionshipId.Value);
                        if (championship == null)
                            throw new Exception($"Championship {raceClass.ChampionshipId.Value} not found");
                    } else {
                        // A class with no championship gets a new dummy championship. It is saved
                        // here, in the same transaction as the event.
                        championship = Championship.CreateDummy(dbRaceClass);
                        _nhSession.Save(championship);
                    }

                    builder.WithChampionship(championship, true, "", _timingSettings.UseTransponderMap);
                }

                // If enabled always create a transponder map
                if (_timingSettings.UseTransponderMap) {
                    builder.WithTransponderMap();
                }

                // Only after the builder has been given every championship and the optional
                // transponder map is the event built and saved.
                var ev = builder.Build();
                ev.ShowGridGeneration = true;
                _nhSession.Save(ev);

                // When results are published but no code was given, the event id becomes the code.
                // For example, event 512 gets the code "512". This relies on Save having assigned
                // the id.
                if (ev.PublishResultsToWeb) {
                    if (string.IsNullOrWhiteSpace(ev.ResultsEventCode)) {
                        ev.ResultsEventCode = ev.Id.ToString();
                        _nhSession.Update(ev);
                    }
                }

                // Read once and shared by every class group. It is needed only when a group uses
                // the Heats format.
                var importDefaults = ImportDefaultsQueries.LoadImportDefaults(_nhSession);
                var newSessions = new List<Tuple<IEnumerable<TemplatedSession>, IEnumerable<Merge>>>();
                var templateGroupIndex = 0;
                    
                // Each class group adds one pair of sessions and merges to newSessions. A template
                // group with no template id, or whose template is not found, adds nothing.
                foreach (var cg in args.ClassGroups) {
                    if (cg.Format == ClassGroupFormatInfo.Heats) {
                        if (importDefaults == null) {
                            throw new Exception("Import defaults have not been configured.  Please configure before creating the event with heats");
                        }
                        var heatSettings = importDefaults.HeatSettings;

                        var heatPointsSchemes = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(heatSettings.HeatGridPoints).List();
                        var heatChampSchemes = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(heatSettings.HeatChampPoints).List();

                        // ClassCodes is split on commas. The resulting class list picks the
                        // per-class durations from the heat settings.
                        var classList = cg.ClassCodes.Split(',');
                        SessionDuration.TryParse(heatSettings.GetPracticeDuration(classList), out SessionDuration practiceDuration);
                        SessionDuration.TryParse(heatSettings.GetHeatDuration(classList), out SessionDuration heatDuration);
                        SessionDuration.TryParse(heatSettings.GetAFinalDuration(classList), out SessionDuration aFinalDuration);
                        SessionDuration.TryParse(heatSettings.GetBFinalDuration(classList), out SessionDuration bFinalDuration);
                        SessionDuration.TryParse(heatSettings.GetCFinalDuration(classList), out SessionDuration cFinalDuration);

                        var gridType = _nhSession.Get<GridTypeBase>(heatSettings.FinalsGridType);
                        var tiebreaker = _nhSession.Get<GridTiebreakBase>(heatSettings.FinalsGridTiebreak);
                        var aFinalChampSchemes = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(heatSettings.AFinalChampPoints).List();
                        var bFinalChampSchemes = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(heatSettings.BFinalChampPoints).List();
                        var cFinalChampSchemes = _nhSession.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(heatSettings.CFinalChampPoints).List();

                        // Session types are loaded by fixed ids. Load gives proxies without
                        // querying the database.
                        var practiceType = _nhSession.Load<SessionTypeBase>(1);
                        var heatType = _nhSession.Load<SessionTypeBase>(4);
                        var finalType = _nhSession.Load<SessionTypeBase>(7);

                        // Picks the event's groups whose race class is one of this class group's
                        // classes.
                        var groups = ev.Groups.Where(g => cg.Classes.Any(x => x.RaceClassId == g.RaceClass.Id)).ToList();

                        var heats = new HeatsBuilder()
                            .WithGroups(groups, cg.Name, cg.Sequence, cg.GroupType)
                            .WithGridCompetitors(0, _ => Array.Empty<(short Kart, EventCompetitor Competitor, string[] Transponders)>())
                            .WithPractice(practiceDuration, ClassGroupPracticeType.TimedForQual, practiceType)
                            .WithHeats(heatDuration, heatType, cg.NumberOfHeats, heatPointsSchemes, heatSettings.SplitHeatGridPointsByClass, heatChampSchemes, heatSettings.SplitHeatChampPointsByClass)
                            .WithFinals(gridType, aFinalDuration, finalType, tiebreaker, aFinalChampSchemes, heatSettings.SplitFinalChampPointsByClass, heatSettings.BFinalThreshold, bFinalChampSchemes, heatSettings.AFinalAutoQualifiers, heatSettings.NumberToPromoteFromB, bFinalDuration, heatSettings.CFinalThreshold, cFinalChampSchemes, heatSettings.BFinalAutoQualifiers, heatSettings.NumberToPromoteFromC, cFinalDuration);

                        if (args.ChampRoundNumber.HasValue) {
                            heats.WithChampRound(args.ChampRoundNumber.Value);
                        }

                        if (heatSettings.AutoPrintResults) {
                            heats.WithAutoPrintResults();
                        }

                        var templatedSessions = heats.Build(ev);
                        newSessions.Add(Tuple.Create<IEnumerable<TemplatedSession>, IEnumerable<Merge>>(templatedSessions, Enumerable.Empty<Merge>()));
                    } else if (cg.Format == ClassGroupFormatInfo.EventTemplate) {
                        if (cg.TemplateId != null) {
                            var dbTemplate = _nhSession.Get<EventTemplate>(cg.TemplateId);
                            if (dbTemplate != null) {
                                // Uses the same group filter as the heats branch. The template
                                // builder also receives the competitors already in those groups.
                                var filteredGroups = ev.Groups.Where(g => cg.Classes.Any(x => x.RaceClassId == g.RaceClass.Id)).ToList();
                                var comps = ev.EventCompetitors.Where(c => filteredGroups.Contains(c.Group)).ToList();

                                var template = TemplateParser.ParseTemplate(dbTemplate.Id, dbTemplate.Name, TemplateParser.DeserializeTemplateParameters(dbTemplate.TemplateParameters, _logger), ev.Promoter.DefaultKartAssignmentType);
                                // templateGroupIndex counts every class group, including heats
                                // groups and skipped ones, so the value passed here is the group's
                                // position in args.ClassGroups.
                                var newSession = new TemplatedSessionBuilder().Build(template.TemplateArgs, promoter, ev, filteredGroups, comps, cg.Name, args.ChampRoundNumber, _nhSession, templateGroupIndex, null, null);
                                newSessions.Add(newSession);
                            }
                        }
                    }
                    templateGroupIndex += 1;
                }

                // Sessions from all groups are interleaved by round, then by group number, then by
                // sequence. All round-1 sessions of every group therefore come before any round-2
                // session.
                var templated = newSessions.SelectMany(x => x.Item1).OrderBy(x => x.Round).ThenBy(x => x.GroupNumber).ThenBy(x => x.Sequence).ToList();

                // attach default sessions to launched event
                var sessionNo = 1;
                var startTime = args.ScheduledStartTime;

                // Numbers start at 1 and each session starts when the previous one's slot ends.
                foreach (var session in templated.Select(x => x.Session)) {
                    session.ScheduledStartTime = startTime;
                    session.Number = sessionNo++;

                    // A session with no duration is given 10 minutes.
                    var duration = session.Duration == null ? 10.Minutes() : session.Duration.ToTimeSpan();

                    // Races add a 5-minute gap and other sessions 3 minutes. For example, a
                    // 12-minute race at 09:00 moves the next start to 09:17, and a non-race with
                    // no duration moves it 13 minutes.
                    startTime = startTime.Add(duration.Add(session.SessionType.IsRace ? 5.Minutes() : 3.Minutes()));
                }

                tx.Commit();

                eventId = ev.Id;
                eventDate = ev.Date;
                // ev.Sessions is copied into a list inside the block, so the session ids for the
                // message are read while the event is still at hand.
                sessions.AddRange(ev.Sessions);
            }

            // Sent only after the commit, so listeners receive ids that are already stored.
            _messenger.Send(new EventAdded {
                EventId = eventId,
                EventDate = eventDate,
                SessionIds = sessions.Select(s => s.Id).ToArray()
            });

            return Success(new CreateEmptyEventArgs.Response() {
                NewEventId = eventId
            });
        }

        public override void Dispose() {
            // Disposes the NHibernate session injected in the constructor before the base class
            // cleanup.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

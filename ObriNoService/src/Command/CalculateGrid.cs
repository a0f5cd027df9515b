/*
 * Regenerates the grids of one or more linked sessions in an event and returns the grid data,
 * settings and choices a client needs to show the result. CalculateGrid names the command and ties
 * it to CalculateGridImpl. Execute loads the event and sessions, lets the first session's grid
 * type build the race list, and applies any grid type, tiebreak, option, class-split, class-order
 * and per-session qualifier overrides from the arguments. It then builds qualifications, fills the
 * races and creates the sessions inside one transaction. A build failure is turned into an error
 * message rather than an exception. After the transaction it notifies clients for each affected
 * session and returns a response whose Success flag reflects whether an error was recorded.
 */
using NHibernate;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Serialization;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.SqlCommand;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command descriptor that maps the CalculateGrid command name to its implementation type.
    /// </summary>
    public class CalculateGrid : CommandBase<CalculateGridArgs, CalculateGridArgs.Response, CalculateGridImpl>
    {
        public override string Name
        {
            get { return CalculateGridArgs.Command; }
        }
    }

    /// <summary>
    /// Command implementation that owns the injected NHibernate session and disposes it along with
    /// its base.
    /// </summary>
    public class CalculateGridImpl : CommandImplBase<CalculateGridArgs, CalculateGridArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public CalculateGridImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        /// <summary>
        /// Everything the response needs is gathered inside one transaction; only notifications
        /// happen after the commit.
        /// </summary>
        public override CalculateGridArgs.Response Execute(CalculateGridArgs args)
        {
            RaceManagement.Core.Model.Event evt;
            IEnumerable<Session> sessions;
            int numberOfCompetitors;
            bool isMultiClass = false;
            var gridClassOrder = new List<string>();
            SessionGridInfo[] gridInfo;
            SessionInfo[] qualifyingSessions;
            GridTypeInfo[] gridTypes;
            GridTiebreakInfo[] gridTiebreaks;
            string warningMessage = string.Empty;
            bool sessionDifferenceExceeds101Percent = false;

            string errorMessage = null;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // A missing event is reported with the requested session ids, using the same
                // message as a missing session set.
                evt = _nhSession.Get<RaceManagement.Core.Model.Event>(args.EventId);
                if (evt == null)
                    throw new Exception("Sessions [" + string.Join(",", args.SessionIds) + "] not found");

                IList<Session> existingSessions = _nhSession.QueryOver<Session>()
                    .WhereRestrictionOn(s => s.Id).IsIn(args.SessionIds)
                    .List();

                // Ids that match no session are skipped silently; the call fails only when none of
                // them exist.
                if (existingSessions.Count == 0)
                    throw new Exception("Sessions [" + string.Join(",", args.SessionIds) + "] not found");

                // The first loaded session drives the grid type, tiebreak, option and builder for
                // all the sessions.
                Session existing = existingSessions.First();

                // The race list comes from the grid type; entries with an ExistingSession map to
                // stored sessions, so the overrides below reach only those.
                var newRaces = existing.GridType.BuildRaces(existing);

                // Grid type and tiebreak overrides whose Id does not load are ignored without
                // error.
                if (args.GridTypeId.HasValue)
                {
                    var gridType = _nhSession.Get<GridTypeBase>(args.GridTypeId.Value);
                    if (gridType != null)
                    {
                        foreach (var r in newRaces.Where(r => r.ExistingSession != null).Select(r => r.ExistingSession))
                        {
                            r.GridType = gridType;
                        }
                    }
                }

                if (args.TiebreakId.HasValue)
                {
                    var tiebreak = _nhSession.Get<RaceManagement.Core.Model.Tiebreaks.GridTiebreakBase>(args.TiebreakId.Value);
                    if (tiebreak != null)
                    {
                        foreach (var r in newRaces.Where(r => r.ExistingSession != null).Select(r => r.ExistingSession))
                        {
                            r.GridTiebreak = tiebreak;
                        }
                    }
                }

                if (args.GridOption != null)
                {
                    foreach (var r in newRaces.Where(r => r.ExistingSession != null).Select(r => r.ExistingSession))
                    {
                        var option = args.GridOption;
                        r.GridOption = option.Value;
                    }
                }

                // Created after the overrides, so when the first session is among the races'
                // sessions the builder uses the new grid type, tiebreak and option.
                var builder = existing.GridType.CreateSessionBuilder(existing, existing.GridTiebreak, existing.GridOption);

                if (args.SplitByClass != null)
                {
                    builder.SplitByClass = args.SplitByClass.Value;
                    // Split flags go to the builder and to every race, including races without a
                    // stored session.
                    foreach (var race in newRaces)
                        race.SplitByClass = args.SplitByClass.Value;
                }

                if (args.SplitBySubClass != null)
                {
                    builder.SplitBySubClass = args.SplitBySubClass.Value;
                    foreach (var race in newRaces)
                        race.SplitBySubClass = args.SplitBySubClass.Value;
                }

                if (args.GridClassOrder != null && args.GridClassOrder.Length > 0)
                {
                    // The builder and every race share one list instance, so a later change to it
                    // is seen by all of them.
                    builder.GridClassOrder = args.GridClassOrder.ToList();
                    foreach (var race in newRaces)
                        race.GridClassOrder = builder.GridClassOrder;
                    gridClassOrder.AddRange(args.GridClassOrder);
                }

                // Per-session settings are matched by session Id; sessions with no matching entry
                // keep their current values.
                foreach (var race in newRaces.Where(x => x.ExistingSession != null))
                {
                    var tempSettings = args.SessionGridSettings.FirstOrDefault(s => s.SessionId == race.ExistingSession.Id);
                    if (tempSettings != null)
                    {
                        race.ExistingSession.AutomaticQualifiers = tempSettings.AutoQualifiers;
                        race.ExistingSession.NumberToQualify = tempSettings.NumberToPromote;
                        // A race holds the automatic qualifiers plus those promoted, so 2
                        // automatic and 8 promoted gives MaxInRace 10 and NumberOfQualifiers 8.
                        race.MaxInRace = tempSettings.AutoQualifiers + tempSettings.NumberToPromote;
                        race.NumberOfQualifiers = tempSettings.NumberToPromote;
                    }
                }


                try
                {
                    // The builder returns a tuple of qualifications, a warning text and the gap
                    // between qualifying sessions.
                    var qualBuilderResult = builder.BuildQualifications(existing.Event);
                    var qualifications = qualBuilderResult.Item1;
                    var warning = qualBuilderResult.Item2;
                    var sessionDifference = qualBuilderResult.Item3;
                    warningMessage = warning;
                    // The flag is true when the gap is strictly above the event's threshold.
                    sessionDifferenceExceeds101Percent = sessionDifference > evt.QualifyingSessionPercentageThreshold;

                    builder.ApplyQualifications(qualifications, newRaces);

                    // The races are passed to CreateSessions in reverse order.
                    sessions = builder.CreateSessions(existing.Event,
                        Enumerable.Reverse(newRaces).ToList());
                    // Sessions are time-stamped only when at least one of them received
                    // competitors, so an empty build leaves the last generation time unchanged.
                    if (sessions.Any(s => s.ActiveRaceCompetitors.Any()))
                    {
                        foreach (var ses in sessions)
                            ses.GridLastGenerated = DateTime.Now;
                    }

                    numberOfCompetitors = qualifications.Count;
                    // Multi-class means more than one distinct class and sub-class pair;
                    // Senior/Heavy, Senior/Heavy and Junior/Heavy form two groups, so the result
                    // is true.
                    isMultiClass = qualifications.GroupBy(q => new { q.ClassCode, q.SubClass }).Count() > 1;
                }
                catch (Exception e)
                {
                    // On failure no sessions are reported, so no notifications are sent and
                    // Success becomes false, but the grid and settings below are still built and
                    // returned.
                    sessions = new Session[0];
                    numberOfCompetitors = 0;
                    errorMessage = e.Message;
                }

                // Grid info is built from the race list whether or not the build succeeded.
                gridInfo = newRaces.Select(x => x.ToSessionGridInfo(evt.Promoter)).ToArray();
                var kartClasses = _nhSession.GetKartClasses();
                qualifyingSessions = builder.QualifyingSessions.Select(s => s.ToSessionInfo(new SessionEvent[0], false, kartClasses, _nhSession.HasPitStops(s.Id))).ToArray();
                gridTypes = _nhSession.QueryOver<GridTypeBase>().List().Select(gt => gt.ToGridTypeInfo()).ToArray();
                gridTiebreaks = _nhSession.QueryOver<RaceManagement.Core.Model.Tiebreaks.GridTiebreakBase>().List().Select(t => t.ToGridTiebreakInfo()).ToArray();

                // The class order falls back first to the stored order of the first requested
                // session that has one.
                if (gridClassOrder.Count == 0)
                {
                    var s = existingSessions.Where(x => x.GridClassOrder.Count > 0).FirstOrDefault();
                    if (s != null)
                    {
                        gridClassOrder.AddRange(s.GridClassOrder);
                    }
                }
                // The last fallback lists the classes of the first grid's qualifications in order
                // of first appearance.
                if (gridClassOrder.Count == 0)
                {
                    var classList = new List<string>();
                    if (gridInfo.Length > 0)
                    {
                        var splitBySubClass = gridInfo[0].SplitBySubClass;

                        foreach (var q in gridInfo[0].Qualifications)
                        {
                            // With sub-class splitting, keys join class and sub-class with an
                            // underscore, so Senior and Heavy give Senior_Heavy.
                            var classCode = splitBySubClass ? q.CompetitorClassCode + "_" + q.CompetitorSubClassCode : q.CompetitorClassCode;
                            if (!classList.Contains(classCode))
                                classList.Add(classCode);
                        }
                        gridClassOrder.AddRange(classList);
                    }
                }

                // Commits even when the grid build failed.
                tx.Commit();
            }

            // Each session is notified once even if it was returned more than once.
            var impactedSessions = sessions.Distinct();

            impactedSessions.ForEach(s =>
            {
                _messenger.Send(new RaceGridChanged { EventId = s.Event.Id, SessionId = s.Id });
                _messenger.Send(new SessionGridChanged
                {
                    EventId = s.Event.Id,
                    SessionId = s.Id,
                    DependantSessions = s.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors =
                        s.GridCompetitors.ToCompetitorInfos(evt.NumberDisplayMode, true, evt.CompetitorType).ToArray()
                });
            });

                // Success is true when no error message was recorded.
                return new CalculateGridArgs.Response
                {
                    Success = string.IsNullOrEmpty(errorMessage),
                    NumberOfCompetitors = numberOfCompetitors,
                    IsMutiClass = isMultiClass,
                    GridClassOrder = gridClassOrder.ToArray(),
                    Grid = gridInfo.ToArray(),
                    QualifyingSessions = qualifyingSessions.ToArray(),
                    GridTypes = gridTypes,
                    GridTiebreaks = gridTiebreaks,
                    WarningMessage = warningMessage,
                    SessionDifferenceExceeds101Percent = sessionDifferenceExceeds101Percent,
                    Error = errorMessage
                };
            }

            /// <summary>
            /// Disposes the injected NHibernate session and then runs the base class disposal.
            /// </summary>
            public override void Dispose()
            {
                _nhSession.Dispose();

                base.Dispose();
            }
        }
}

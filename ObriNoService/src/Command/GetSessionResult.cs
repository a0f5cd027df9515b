/*
 * Builds a session's result list. GetSessionResult gives the command its name and hands the work
 * to GetSessionResultImpl. Execute loads the session and its related data in one batch of queued
 * queries. It decides whether to recalculate, loading passings when results must be computed. It
 * then filters the results by class and maps them with penalties, kart transponders and an
 * optional transponder map. After a recalculation it deletes the stored confirmed results for the
 * session that are not part of the new result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNo.Core.Extensions;
using ObriNoService.Extensions;
using Castle.Windsor;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Proxy;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command {
    public class GetSessionResult : CommandBase<GetSessionResultArgs, GetSessionResultArgs.Response, GetSessionResultImpl> {
        public override string Name {
            get { return GetSessionResultArgs.Command; }
        }
    }

    public class GetSessionResultImpl : CommandImplBase<GetSessionResultArgs, GetSessionResultArgs.Response> {
        private readonly IReadOnlySession _nhReadOnlySession;
        private readonly ISession _nhSession;

        public GetSessionResultImpl(IReadOnlySession nhReadOnlySession, ISession nhSession) {
            _nhReadOnlySession = nhReadOnlySession;
            _nhSession = nhSession;
        }

        public override GetSessionResultArgs.Response Execute(GetSessionResultArgs args) {
            ConfirmedResultInfo[] resultInfo;
            bool forceRecalculate;
            var idsToKeep = new List<int>();
            SessionClassInfo[] classInfos;
            bool hasUnissuedChanges = false;

            var ses = LoadSession(args.SessionId);

            var confirmedResults = ses.ConfirmedResults;
            // Null rows and rows without a competitor are skipped. A competitor with more than one
            // confirmed row, for example two rows for the same driver, gives a group count of 2
            // and forces a recalculation below.
            var uniqueCandidates = confirmedResults.Where(x => x != null && x.RaceCompetitor != null).ToLookup(x => x.RaceCompetitor);
            forceRecalculate = args.ForceRecalculate || uniqueCandidates.Any(x => x.Count() > 1);
            // Passings are loaded only when results will be computed: on a forced recalculation,
            // or when the session is not in ResultConfirmed or has no confirmed rows.
            if (forceRecalculate || ses.Status != RaceStatus.ResultConfirmed || ses.ConfirmedResults == null || ses.ConfirmedResults.Count == 0) {
                _nhReadOnlySession.LoadSessionPassings(args.SessionId, ses);
            }
            // A lookup is used because several karts can share one transponder number.
            var txLookup = LoadKarts().ToLookup(x => x.TransponderNumber);
            // Without the event's transponder map an empty map is passed, so no kart numbers come
            // from it.
            var txMap = ses.Event.UseTransponderMap ? LoadTxMap() : new Dictionary<int, string>();
            var useClassFilter = args.ClassFilter != null && args.ClassFilter.Length > 0;

            // A null class filter becomes an empty dictionary, and a repeated RaceClassId makes
            // ToDictionary throw. Item1 holds the result rows and Item2 maps each class to its
            // sub-classes.
            var confirmed = ses.GetFilteredResult(forceRecalculate, false, confirmedResults, (args.ClassFilter ?? new ClassFilterInfo[0]).ToDictionary(x => x.RaceClassId, x => x.SubClasses));
            var confirmedList = confirmed.Item1.ToList();
            // Penalties are grouped by competitor id so each result row can find its own.
            resultInfo = confirmedList.ToConfirmedResultInfo(ses.Penalties.ToLookup(p => p.Competitor.Id).ToDictionary(x => x.Key, x => x.AsEnumerable()), txLookup, txMap, useClassFilter, ses.SplitGridByClass,
                ses.Track.GridType, ses.Event.NumberDisplayMode);
            // The ids of the rows in the new result, which the delete below preserves.
            idsToKeep = confirmedList.Where(x => x != null).Select(x => x.Id).ToList();
            classInfos = confirmed.Item2.Select(c => {
                // IsKartClass is called once for each class in the result.
                var kart = _nhReadOnlySession.IsKartClass(c.Key.Id);
                return new SessionClassInfo {
                    RaceClass = c.Key.ToRaceClassInfo(ses.Event.GetGroupForClass(c.Key), kart, c.Key.IsOwnerDriver.IsFalse() && ses.Event.UseTransponderMap),
                    SubClasses = c.Value
                };
            }).ToArray();
            hasUnissuedChanges = ses.HasUnissuedResultChanges();
            // Skipped when nothing is kept, so an empty NOT IN list never reaches the delete and
            // the session's rows are not wiped.
            if (forceRecalculate && idsToKeep.Count > 0) {
                using (var tx = _nhSession.BeginTransactionEx()) {
                    // Removes this session's stored confirmed results that are not in the newly
                    // computed list.
                    _nhReadOnlySession.CreateSQLQuery("DELETE FROM ConfirmedResult WHERE SessionId=:SessionId and Id NOT IN (:IdsToKeep)")
                        .SetParameter("SessionId", args.SessionId)
                        .SetParameterList("IdsToKeep", idsToKeep)
                        .ExecuteUpdate();
                    tx.Commit();
                }
            }
            return Success(new GetSessionResultArgs.Response {
                Result = resultInfo,
                ClassesInSession = classInfos,
                HasUnissuedChanges = hasUnissuedChanges
            });
        }

        /// <summary>
        /// Transponder ids of zero or less are ignored. When several map rows share an id, the
        /// first kart number wins.
        /// </summary>
        private Dictionary<int, string> LoadTxMap() {
            return _nhReadOnlySession.Query<TransponderMap>().Where(m => m.TransponderId > 0)
                .ToList()
                .ToLookup(x => x.TransponderId)
                .ToDictionary(x => x.Key, x => x.Select(m => m.KartNumber).FirstOrDefault());
        }

        private List<Kart> LoadKarts() {
            // Distinct removes the repeated karts that fetching the transponder log collection can
            // produce.
            return _nhReadOnlySession.Query<Kart>().Where(k => !k.Archived).Fetch(k => k.Class).Fetch(k => k.TransponderLog).Distinct().ToList();
        }

        /// <summary>
        /// The queued future queries are all sent in one round trip when the last one is
        /// enumerated. The first four fill the competitors' karts and the session's penalties,
        /// point schemes and track records in the session cache. The last returns the session, or
        /// null when the id has no row.
        /// </summary>
        private Session LoadSession(int sessionId) {
            _nhReadOnlySession.Query<RaceCompetitor>().Where(x => x.Session.Id == sessionId).Fetch(x => x.Karts).ToFuture();
            _nhReadOnlySession.Query<Session>().Fetch(s => s.Penalties).Where(x => x.Id == sessionId).ToFuture();
            _nhReadOnlySession.Query<Session>().Fetch(s => s.PointSchemes).Where(x => x.Id == sessionId).ToFuture();
            _nhReadOnlySession.Query<Session>().Fetch(s => s.Track)
                .ThenFetchMany(t => t.TrackRecords)
                .ThenFetch(r => r.Class)
                .Where(s => s.Id == sessionId)
                .ToFuture();
            return _nhReadOnlySession.Query<Session>()
                .Fetch(s => s.ConfirmedResults)
                .Fetch(s => s.Event)
                .ThenFetch(e => e.Promoter)
                .Fetch(s => s.Track)
                .Where(x => x.Id == sessionId)
                .ToFuture().FirstOrDefault();
        }

        /// <summary>
        /// Disposes both NHibernate sessions, which this command owns.
        /// </summary>
        public override void Dispose() {
            _nhReadOnlySession.Dispose();
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

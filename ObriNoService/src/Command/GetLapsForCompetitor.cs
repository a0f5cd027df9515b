/*
 * Returns the completed laps of one competitor in a session. The competitor is given either as a
 * race competitor id or, when the id is negative, as a transponder number. An id of zero
 * short-circuits to an empty list. For the session the timing engine is running, laps come from
 * the live race's active competitors; for any other session they come from the session and
 * passings loaded from the database. Both paths go through one builder that fixes the split count
 * and drops unfinished laps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetLapsForCompetitor : CommandBase<GetLapsForCompetitorArgs, GetLapsForCompetitorArgs.Response, GetLapsForCompetitorImpl>
    {
        public override string Name => GetLapsForCompetitorArgs.Command;
    }

    public class GetLapsForCompetitorImpl
        : CommandImplBase<GetLapsForCompetitorArgs, GetLapsForCompetitorArgs.Response>
    {
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;


        public GetLapsForCompetitorImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession,
            ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
        }

        public override GetLapsForCompetitorArgs.Response Execute(GetLapsForCompetitorArgs args)
        {
            if (args.RaceCompetitorId == 0)
            {
                return Success(new GetLapsForCompetitorArgs.Response()
                {
                    Laps = Array.Empty<CompetitorLapInfo>()
                });
            }

            // The split count is the largest SectorTimes count across all of the competitor's
            // laps, so laps with fewer sector times are still converted with that same count. With
            // no laps, the count is 0. Laps whose EndPassing is null are excluded.
            Func<Session, IReadOnlyCollection<CompetitorLap>, CompetitorLapInfo[]> competitorLapsBuilder = (ses, competitorLaps) => 
            {
                var numberOfSplits = competitorLaps.Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                return competitorLaps.Where(l => l.EndPassing != null)
                    .Select(l => l.ToCompetitorLapInfo(numberOfSplits, ses.ChequeredFlagTimestamp, ses)).ToArray();
            };

            CompetitorLapInfo[] compCompetitorLaps;
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                // Only the live race's ActiveRaceCompetitors are searched. A miss throws a plain
                // Exception, whereas the database path has no such check.
                var compBase = _timingEngine.Race.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorId);
                if (compBase == null)
                {
                    throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                }
                var complaps = _timingEngine.Race.GetLapsForCompetitor(compBase);
                compCompetitorLaps = competitorLapsBuilder(_timingEngine.Race, complaps);
            }
            else
            {
                var sess = _nhSession.LoadSessionWithPassings(args.SessionId);

                IReadOnlyCollection<CompetitorLap> compLaps;
                if (args.RaceCompetitorId > 0)
                {
                    // this is a race competitor Id
                    var raceCompetitor = _nhSession.Get<RaceCompetitor>(args.RaceCompetitorId);
                    compLaps = sess.GetLapsForCompetitor(raceCompetitor);
                }
                else
                {
                    // this is a transponder
                    compLaps = sess.GetLapsForTransponder(Math.Abs(args.RaceCompetitorId));
                }

                compCompetitorLaps = competitorLapsBuilder.Invoke(sess, compLaps);
            }
            return Success(new GetLapsForCompetitorArgs.Response()
            {
                Laps = compCompetitorLaps,
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

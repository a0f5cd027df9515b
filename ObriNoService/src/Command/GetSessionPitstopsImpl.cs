/*
 * Builds a per-competitor pitstop summary for one session. Stops come from the timing engine's
 * current race when its id matches the requested session, and otherwise from the session loaded
 * with its passings. Competitors without stops are dropped, and each remaining one is summarised
 * from only those stops whose duration is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using ObriNo.Core.Model;
using ObriNoService.Command;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetSessionPitstopsImpl : CommandImplBase<GetSessionPitstopsArgs, GetSessionPitstopsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;
        
        public GetSessionPitstopsImpl(IReadOnlySession nhSession, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
        }
        public override GetSessionPitstopsArgs.Response Execute(GetSessionPitstopsArgs args)
        {
            // The in-memory race is used only when it is the requested session, which saves
            // loading the session and all its passings from the database.
            var data = _timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId
                ? _timingEngine.Race.GetStops() // Get stops from cached race, rather than DB
                : _nhSession.LoadSessionWithPassings(args.SessionId).GetStops();

            // This filter only checks that a competitor has any stops at all, so a competitor
            // whose stops all lack a duration still appears, with HasStops false, zero totals and
            // no best, last or average stop.
            var stops = data.Where(x => x.Value.Any()).Select(x => BuildCompetitorStopsInfo(x.Key, x.Value)).ToArray();
            
            return Success(new GetSessionPitstopsArgs.Response
            {
                Stops = stops
            });
        }

        private CompetitorStopsInfo BuildCompetitorStopsInfo(RaceCompetitor raceCompetitor, IReadOnlyCollection<Pitstop> stops)
        {
            // Sorting by duration ascending makes the first entry the best stop, while LastStop
            // sorts again by lap. The average is truncated, so raw durations 3 and 4 give 3.5,
            // which is stored as 3.
            var definedStops = stops.Where(s => s.StopDuration.HasValue).OrderBy(s => s.StopDuration.Value).ToList();

            return new CompetitorStopsInfo
            {
                EventCompetitorId = raceCompetitor.EventCompetitorId,
                Number = raceCompetitor.CompetitorNumber,
                Name = raceCompetitor.CompetitorName,
                NumberBgColour = raceCompetitor.GetNumberPlateColour(),
                NumberFgColour = raceCompetitor.GetNumberPlateTextColour(),
                HasStops = definedStops.Count > 0,
                TotalStops = definedStops.Count,
                BestStop = definedStops.Select(s => new CompetitorStopsInfo.Stop
                {
                    Duration = s.StopDuration,
                    Lap = s.LapNumber
                }).FirstOrDefault(),
                LastStop = definedStops.OrderByDescending(x => x.LapNumber).Select(s => new CompetitorStopsInfo.Stop
                {
                    Duration = s.StopDuration,
                    Lap = s.LapNumber
                }).FirstOrDefault(),
                AverageStopTime = definedStops.Count == 0 ? (TimeStamp?) null : new TimeStamp((long) definedStops.Select(x => x.StopDuration.Value).Average(x => x.LongValue))
            };
        }

        /// <summary>
        /// Only the session is disposed; the timing engine is not released here.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

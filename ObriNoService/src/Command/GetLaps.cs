/*
 * Returns the laps of one session together with its sector count. When the timing engine's current
 * race is the requested session, both come from the live race. Otherwise, LoadLaps reads the
 * session and its passings from the database and derives the sector count from the loops that were
 * crossed. Both paths feed the same local LapsBuilder, so every lap is converted with a sector
 * count, chequered flag time and session in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using LapInfo = ObriNoService.Contracts.Dto.LapInfo;

namespace ObriNoService.Command
{
    public class GetLaps : CommandBase<GetLapsArgs, GetLapsArgs.Response, GetLapsImpl>
    {
        public override string Name => GetLapsArgs.Command;
    }

    public class GetLapsImpl
        : CommandImplBase<GetLapsArgs, GetLapsArgs.Response>
    {
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public GetLapsImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession,
            ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
        }

        public override GetLapsArgs.Response Execute(GetLapsArgs args)
        {
            // Converts each lap with ToLapInfo. It is handed to LoadLaps as a delegate so that
            // stored laps are built exactly like live ones.
            LapInfo[] LapsBuilder(IEnumerable<Lap> l, int ns, ObriNo.Core.Model.TimeStamp? cft, Session ses)
                => l.Select(x => x.ToLapInfo(ns, cft, ses)).ToArray();

            LapInfo[] laps;
            int numberOfSectors;
            // Matching on Race.Id means a request for any other session falls through to the
            // database path, even while a race is running.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                numberOfSectors = _timingEngine.GetNumberOfSectors();
                var chequeredFlagTimestamp = _timingEngine.Race.ChequeredFlagTimestamp;
                laps = LapsBuilder(_timingEngine.Race.GetSessionLaps(true), numberOfSectors, chequeredFlagTimestamp, _timingEngine.Race);
            }
            else
            {
                (laps, numberOfSectors) = LoadLaps(args, LapsBuilder);
            }

            return Success(new GetLapsArgs.Response
            {
                Laps = laps,
                NumberOfSectors = numberOfSectors,
            });
        }

        private (LapInfo[] laps, int numberOfSectors) LoadLaps(GetLapsArgs args, Func<IEnumerable<Lap>, int, ObriNo.Core.Model.TimeStamp?, Session, LapInfo[]> lapsBuilder)
        {
            // Track, GridType and SessionType are fetched eagerly in the same query as the
            // session. An unknown id ends in the ArgumentException below rather than a null
            // result.
            var session = _nhSession.Query<Session>()
                .Fetch(s => s.Track)
                .Fetch(s => s.GridType)
                .Fetch(s => s.SessionType)
                .FirstOrDefault(s => s.Id == args.SessionId);
            if (session == null)
            {
                throw new ArgumentException($"Session {args.SessionId} not found");
            }

            // Passings are loaded into the session here, before GetSessionLaps builds its laps at
            // the end of this method.
            _nhSession.LoadSessionPassings(args.SessionId, session);
            var ps = _nhSession.Query<Passing>().Where(p => p.Session.Id == args.SessionId);
            //load the highest sector end sequence for this session
            var numberOfSectors = ps.GroupBy(p => new { p.Loop.Id, p.Loop.LoopType, p.Loop.Sequence })
                                    .Select(x => x.Key)
                                    .ToList()
                                    .Where(l => l.LoopType.HasFlag(ObriNo.Core.Enums.LoopType.Sectors))
                                    .OrderByDescending(l => l.Sequence)
                                    .Select(s => s.Sequence)
                                    .FirstOrDefault() + 1; //remember to add one because this is a split sequence.  race crossing split will always be zero, but we still have a split sector
            var chequeredFlagTimestamp = session.ChequeredFlagTimestamp;
            return (lapsBuilder(session.GetSessionLaps(true), numberOfSectors, chequeredFlagTimestamp, session), numberOfSectors);
        }
        
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

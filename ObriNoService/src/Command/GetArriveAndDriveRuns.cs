/*
 * Lists an event's arrive-and-drive runs. Every race competitor in every session that has a run
 * start time and a linked event competitor becomes a RunInfo. Each RunInfo counts the competitor's
 * laps that are valid, complete and numbered above zero. Runs with no such laps are dropped.
 * Dispose disposes the read-only session.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command
{
    /// <summary>
    /// Pairs the command name with its argument, response and implementation types.
    /// </summary>
    public class GetArriveAndDriveRuns : CommandBase<GetArriveAndDriveRunsArgs, GetArriveAndDriveRunsArgs.Response, GetArriveAndDriveRunsImpl>
    {
        public override string Name => GetArriveAndDriveRunsArgs.Command;
    }

    public class GetArriveAndDriveRunsImpl : CommandImplBase<GetArriveAndDriveRunsArgs, GetArriveAndDriveRunsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetArriveAndDriveRunsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetArriveAndDriveRunsArgs.Response Execute(GetArriveAndDriveRunsArgs args)
        {
            var @event = _nhSession.Get<Event>(args.EventId);
            // An unknown event id raises a plain Exception, not an ArgumentException.
            if (@event == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // For example, laps 0, 1, 2 and 3, where lap 2 is invalid and lap 3 is incomplete,
            // count as 1. Lap 0 is excluded by LapNumber > 0, so a run with only that lap is
            // filtered out by the Where that follows.
            var runs = @event.Sessions
                .SelectMany(s => s.RaceCompetitors
                    .Where(c => c.RunStartTime.HasValue && c.EventCompetitor != null)
                    .Select(x => new RunInfo
                    {
                        SessionId = x.Session.Id,
                        EventCompetitorId = x.EventCompetitor.Id,
                        RaceCompetitorId = x.Id,
                        CompetitorName = x.EventCompetitor.Name,
                        RunStartTime = x.RunStartTime.Value,
                        NumberOfLaps = s.GetLapsForCompetitor(x).Count(l => l.Status == LapStatus.Valid && l.IsComplete && l.LapNumber > 0),
                    })
                    )
                .Where(x => x.NumberOfLaps > 0)
                .ToArray();

            return Success(new GetArriveAndDriveRunsArgs.Response
            {
                Runs = runs
            });
        }

        public override void Dispose()
        {
            // Disposes the injected read-only session, so an instance must not share it.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

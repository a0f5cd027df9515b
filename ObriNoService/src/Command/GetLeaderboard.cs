/*
 * Builds an event leaderboard from finished scoring sessions. GetLeaderboard ties the command name
 * to GetLeaderboardImpl, whose Execute loads the event, gathers confirmed results of its finished
 * sessions of the scoring types, and sums heat points for each racing entry that is not a kart. It
 * then orders the entries by the direction of the point scheme, or by id when nothing has
 * finished, and numbers positions from 1. The injected read-only session is disposed along with
 * the implementation.
 */
using System;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using System.Linq;
using System.Collections.Generic;
using NHibernate.Linq;
using ObriNoService.Extensions;
using ObriNoService.Contracts.Notification;
using Newtonsoft.Json.Linq;

namespace ObriNoService.Command
{
  public class GetLeaderboard : CommandBase<GetLeaderboardArgs, GetLeaderboardArgs.Response, GetLeaderboardImpl>
  {
    public override string Name => GetLeaderboardArgs.Command;

    public GetLeaderboard()
    {
    }
  }

  public class GetLeaderboardImpl : CommandImplBase<GetLeaderboardArgs, GetLeaderboardArgs.Response>
  {
    private readonly IReadOnlySession _nhSession;

    public GetLeaderboardImpl(IReadOnlySession nhSession)
    {
      _nhSession = nhSession;
    }

    public override GetLeaderboardArgs.Response Execute(GetLeaderboardArgs args)
    {
      var ev = _nhSession.Get<Event>(args.EventId);

      // With a TotalPoints final type, heats, sprints and both final parts all score points; otherwise
      // only heats count toward the leaderboard.
      int[] sessionTypes = ev.GrandPrixFinalGridType == GrandPrixGridCalculationType.TotalPoints
        ? new int[] { 4 /*Heat*/, 9 /*Sprint*/, 10 /*Final Part 1*/, 7 /*Final*/ }
        : new int[] { 4 /*Heat*/ };

      var heatsQry = _nhSession.Query<Session>()
        .Where(s => s.Event.Id == args.EventId && s.Status == RaceStatus.Finished
          && sessionTypes.Contains(s.SessionType.Id)).ToList();

      // Results with any missing link to an event competitor are dropped; a lookup returns an
      // empty sequence for a competitor with no results instead of failing on the missing key.
      var competitorResults = heatsQry.SelectMany(x => x.ConfirmedResults).Where(cr => cr != null && cr.RaceCompetitor != null && cr.RaceCompetitor.EventCompetitor != null).ToLookup(x => x.EventCompetitorId, x => x);

      var scores = ev.EventCompetitors.Where(c => c.IsRacing && !c.Competitor.IsKart.IsTrue()).Select(ec =>
      {
        var cols = competitorResults[ec.Id].ToList();
        return new CompetitorScoresInfo
        {
          EventCompetitorId = ec.Id,
          CompetitorName = ec.Name,
          Points = cols.Any() ? cols.Sum(p => p.HeatPoints) : 0,
          PointsAdjustment = ec.PointsAdjustment.GetValueOrDefault(),
          BestLaptime = cols.Where(x => x != null && x.Starter && x.BestLapNumber > 0).Select(x => x.BestLapTime).OrderBy(x => x).FirstOrDefault(),
          NumberOfRacesCompleted = cols.Count(x => x.Starter)
        };
      });

      var precision = TimeStamp.Precision.Hundredths;
      if (heatsQry.Any())
      {
        // The first point scheme of the first finished session decides the sort direction for the
        // whole leaderboard.
        var ascending = heatsQry.First().HeatPoints.Select(x => x.PointScheme).FirstOrDefault().IsAscending();

        // The reported precision is the smallest MaxPrecision value among the finished sessions.
        precision = heatsQry.Min(h => h.MaxPrecision);

        // Ties on total points are broken by the best lap, then by event competitor id, so the
        // order is deterministic; e.g. two entries on 40 points with best laps of 52.1s and 51.8s
        // put the 51.8s entry first.
        scores = ascending
          ? scores.OrderBy(x => x.TotalPoints).ThenBy(x => x.BestLaptime).ThenBy(x => x.EventCompetitorId)
          : scores.OrderByDescending(x => x.TotalPoints).ThenBy(x => x.BestLaptime).ThenBy(x => x.EventCompetitorId);
      }
      else
      {
        // With no finished scoring sessions there are no points to rank, so entries are listed by
        // id.
        scores = scores.OrderBy(x => x.EventCompetitorId);
      }


      // scores is a deferred query; ToArray enumerates it once in sorted order, so pos gives 1, 2,
      // 3… in leaderboard order, and the counter relies on that single pass.
      int pos = 1;
      var result = scores.Select(x =>
                      {
                        x.Position = pos++;
                        return x;
                      }).ToArray();

      return Success(new GetLeaderboardArgs.Response
      {
        Leaderboard = result,
        MaxPrecision = (int)precision
      });
    }


    /// <summary>
    /// Each implementation instance disposes the read-only session it was given.
    /// </summary>
    public override void Dispose()
    {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}

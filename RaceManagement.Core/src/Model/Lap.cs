/*
 * Builds one lap of a race from its competitor laps. It orders them with CompetitorLapComparer and
 * derives the leader's timestamp and the lap's start timestamp. The constructor and the public
 * UpdateCompetitors share one static routine, so a rebuilt lap follows the same ordering rules as
 * a new one. The first valid lap (sequence 0) gets extra reordering for laps that have no race
 * competitor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
  [DebuggerDisplay("{Sequence}-{Code} {Competitors.Count} LRT:{LeaderRaceTimestamp.LongValue} LST:{LapStartTimestamp.LongValue}")]
  public class Lap
  {
    /// <summary>
    /// The lap number is stored as its absolute value, so a lap built with -3 gets LapNumber 3.
    /// </summary>
    public Lap(int sequence, int lapNumber, LapStatus status, IEnumerable<CompetitorLap> competitorLaps)
    {
      Sequence = sequence;
      Status = status;
      LapNumber = Math.Abs(lapNumber);

      var (competitors, leaderRaceTimestamp, lapStartTimestamp) =
        UpdateCompetitors(competitorLaps, LapNumber, sequence, status);

      LeaderRaceTimestamp = leaderRaceTimestamp;
      LapStartTimestamp = lapStartTimestamp;
      Competitors = competitors;
    }

    /// <summary>
    /// Sequence can be changed after construction. UpdateCompetitors reads its current value, and
    /// only sequence 0 turns on the reordering of the first lap.
    /// </summary>
    public int Sequence { get; set; }

    /// <summary>
    /// For lap number 3 this is the status description followed by "3".
    /// </summary>
    public string Code => $"{Status.Description()}{LapNumber}";

    public int LapNumber { get; }

    public RawTimeStamp LapStartTimestamp { get; private set; }

    public RawTimeStamp LeaderRaceTimestamp { get; private set; }

    public LapStatus Status { get; }

    public IReadOnlyCollection<CompetitorLap> Competitors { get; private set; }

    /// <summary>
    /// Replaces the whole competitor set and recomputes both timestamps from it. Nothing from the
    /// previous ordering is kept.
    /// </summary>
    public void UpdateCompetitors(IEnumerable<CompetitorLap> competitorLaps)
    {
      var (competitors, leaderRaceTimestamp, lapStartTimestamp) =
        UpdateCompetitors(competitorLaps, LapNumber, Sequence, Status);

      LeaderRaceTimestamp = leaderRaceTimestamp;
      LapStartTimestamp = lapStartTimestamp;
      Competitors = competitors;
    }

    private static (
      IReadOnlyCollection<CompetitorLap> competitors, 
      RawTimeStamp leaderRaceTimestamp, 
      RawTimeStamp lapStartTimestamp) UpdateCompetitors(IEnumerable<CompetitorLap> competitorLaps, int lapNumber, int sequence, LapStatus status)
    {
      var ordered = competitorLaps
        .OrderBy(l => l, CompetitorLapComparer.Instance)
        .ToList();

      // Reordering only happens when an incomplete lap without a race competitor exists. It also
      // needs at least one lap with a race competitor to provide the reference time.
      if (status == LapStatus.Valid && sequence == 0)
      {
        if (ordered.Any(x => x is { IsComplete: false, RaceCompetitor: null }))
        {
          // make sure flag is not before last known completion. 
          var nearestBestSf = ordered
            .Where(x => x.RaceCompetitor != null)
            .OrderBy(x => x.EarliestRawTimestamp)
            .Take(1)
            .ToList();

          if (nearestBestSf.Any())
          {
            var lastKnownCompletion = nearestBestSf.First().EarliestRawTimestamp;
            var knownCompletions = new List<CompetitorLap>();
            var unsureCompletions = new List<CompetitorLap>();

            foreach (var x in ordered)
            {
              // Only unassigned, incomplete laps whose latest timestamp is strictly earlier than
              // the earliest assigned lap go into the known group.
              if (x.RaceCompetitor == null && !x.IsComplete && x.LatestRawTimestamp < lastKnownCompletion)
              {
                /* competitor doesn't have a resulting passing, maybe a faulty or unassigned transponder. */
                knownCompletions.Add(x);
              }
              else
              {
                unsureCompletions.Add(x);
              }
            }

            // Known laps go first, by earliest timestamp. Everything else keeps the comparer order
            // behind them.
            ordered = knownCompletions
              .OrderBy(l => l.EarliestRawTimestamp)
              .Concat(unsureCompletions.OrderBy(l => l, CompetitorLapComparer.Instance))
              .ToList();
          }
        }
      }

      var leaderTimestamp = CalculateLapLeaderTimestamp(ordered);

      // Lap-0 valid complete laps use their start/finish time; the others use their start time.
      // Zero timestamps and lower lap numbers are dropped, then the earliest is taken. For lap 3
      // with laps 2, 3 and 4 starting at 100, 120 and 110, the result is 110. If nothing
      // qualifies, FirstOrDefault returns the default RawTimeStamp.
      var calculatedLapStartTimestamp = ordered.Count == 0
        ? RawTimeStamp.Zero
        : ordered
          .Select(x => new {x.LapNumber, ts = x.LapNumber == 0 && x.Status == LapStatus.Valid && x.IsComplete ? x.LatestSfRawTimestamp : x.StartRawTimestamp})
          .Where(x =>
            x.ts > RawTimeStamp.Zero
            && Math.Abs(x.LapNumber) >= lapNumber)
          .OrderBy(x => x.ts)
          .Select(x => x.ts)
          .FirstOrDefault();
      
      return (ordered, leaderTimestamp, calculatedLapStartTimestamp);
    }


    /// <summary>
    /// Returns the start/finish time of the first complete lap that has a race competitor or is a
    /// transponder. Complete laps with neither are skipped.
    /// </summary>
    private static RawTimeStamp CalculateLapLeaderTimestamp(IReadOnlyList<CompetitorLap> orderedCompetitors)
    {
      if (orderedCompetitors.Count == 0)
      {
        return RawTimeStamp.Zero;
      }

      var fallback = RawTimeStamp.Zero;

      foreach (var competitor in orderedCompetitors)
      {
        // completed
        if (competitor.IsComplete)
        {
          // we know the time of their completion
          // they are the first on track
          if (competitor.RaceCompetitor != null || competitor.IsTransponder)
          {
            return competitor.LatestSfRawTimestamp;
          }
        }

        // not completed. take the latest one we see, and use that as the leader timestamp.
        if (!competitor.IsComplete)
        {
          // Each incomplete lap overwrites the fallback, so the last one in order wins. The result
          // is zero when there is none.
          fallback = competitor.LatestRawTimestamp;
        }
      }

      // all complete but last one (maybe unassigned transponder)
      return fallback;
    }
  }
}

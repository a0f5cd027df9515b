using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// The passings of one session, loaded with it or added while it is timed. The list is the
    /// session's mapped passing collection (see SessionOverride), so it is kept as given: the
    /// mapping hands in a lazy list that loads the passings when first read.
    /// </summary>
    public class PassingCollection : IEnumerable<Passing>
    {
        private IList<Passing> _passings = new List<Passing>();

        public IList<Passing> Passings
        {
            get => _passings;
            set => _passings = value ?? new List<Passing>();
        }

        public void Add(Passing passing)
        {
            _passings.Add(passing);
        }

        public bool Remove(Passing passing)
        {
            return _passings.Remove(passing);
        }

        /// <summary>
        /// The latest passing of a transponder so far.
        /// </summary>
        public Passing GetPreviousPassingForTransponder(int transponderId)
        {
            return _passings.Where(p => p.Transponder == transponderId)
                .OrderByDescending(p => p.PrimaryRawTimestamp.Item1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Every competitor's time between consecutive timing loops, one entry per session lap and
        /// loop the sector ends at, in the order they come round. The gap is to the first
        /// competitor through that sector on that lap. Given the session's laps, a lap 1 they time
        /// from the race start (the clock started on the green flag) is a sector too, with no
        /// start passing, ending at the competitor's first passing.
        /// </summary>
        public IReadOnlyCollection<SessionSector> GetSectorBySector(Func<Passing, bool> passingSelector, IEnumerable<CompetitorLap> laps = null)
        {
            var fromRaceStart = new HashSet<Passing>((laps ?? new CompetitorLap[0]).Where(l => l.StartPassing == null && l.LapNumber == 1).SelectMany(l => l.Passings));
            var sectors = new List<CompetitorSector>();
            foreach (var byCompetitor in _passings.Where(p => p.Loop != null && passingSelector(p))
                         .GroupBy(p => p.RaceCompetitor != null ? p.RaceCompetitor.Id : -p.DisplayTransponder))
            {
                Passing previous = null;
                short lapNumber = 0;
                foreach (var passing in byCompetitor.OrderBy(p => p.PrimaryRawTimestamp.Item1))
                {
                    if (previous == null && fromRaceStart.Contains(passing))
                    {
                        lapNumber = 1;
                    }

                    if (previous != null || lapNumber == 1)
                    {
                        sectors.Add(new CompetitorSector(passing.RaceCompetitor, passing.Transponder, passing.DisplayTransponder, lapNumber,
                            previous, passing, previous?.Loop.IsPit == true || passing.Loop.IsPit, passing.IsYellowFlag, TimeStamp.Zero));
                    }

                    if (passing.Loop.IsFinish)
                    {
                        lapNumber++;
                    }

                    previous = passing;
                }
            }

            return sectors.GroupBy(s => new { s.LapNumber, s.EndPassing.Loop })
                .Select(g =>
                {
                    var first = g.Min(s => s.EndPassing.PrimaryTimestamp.Item1);
                    var withGaps = g.Select(s => new CompetitorSector(s.RaceCompetitor, s.Transponder, s.DisplayTransponder, s.LapNumber,
                            s.StartPassing, s.EndPassing, s.ViaPit, s.IsYellowFlag, s.EndPassing.PrimaryTimestamp.Item1 - first))
                        .OrderBy(s => s.EndPassing.PrimaryTimestamp.Item1)
                        .ToList();
                    return new SessionSector(g.Key.LapNumber, g.Key.Loop, withGaps);
                })
                .OrderBy(s => s.SessionLapNumber)
                .ThenBy(s => s.Loop.IsFinish ? int.MaxValue : s.Loop.Sequence)
                .ToList();
        }

        public IEnumerator<Passing> GetEnumerator()
        {
            return _passings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

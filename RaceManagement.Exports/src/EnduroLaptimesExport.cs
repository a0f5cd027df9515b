/*
 * Writes one CSV of valid lap times for every session of an event. Each session gets a block with
 * competitors as columns and laps as rows. ExportToStream loads the sessions and flattens their
 * laps into rows sorted by session, competitor number and lap. It then builds a lap list for each
 * competitor until the session number changes. At that point it hands the finished dictionary to
 * WriteSessionLaps and starts a new one, so the sort order is what keeps each session's laps
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObriNo.Core.Comparers;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace RaceManagement.Exports
{
    /// <summary>
    /// Exports lap times for the event passed to the constructor to the file EnduroLaptimes.csv in
    /// the export folder.
    /// </summary>
    public class EnduroLaptimesExport : ExportBase
    {
        private readonly Event _event;

        public EnduroLaptimesExport(IReadOnlySession nhSession, string filePath, Event evt) : base(nhSession, filePath)
        {
            _event = evt;
        }

        protected override void ExportToStream(StreamWriter sw, IReadOnlySession nhSession)
        {
            RaceCompetitor rc = null;
            EventCompetitor ec = null;
            Competitor c = null;
            Session s = null;
            Event e = null;
            // The aliases declared above let the joined entities be filtered by event id without
            // loading them one by one.
            var passings = nhSession.QueryOver<Passing>().JoinAlias(p => p.RaceCompetitor, () => rc)
                .JoinAlias(() => rc.EventCompetitor, () => ec).JoinAlias(() => ec.Competitor, () => c)
                .JoinAlias(p => p.Session, () => s).JoinAlias(() => s.Event, () => e)
                .Where(() => e.Id == _event.Id);

            // fetch it
            passings.Future();

            // Both queries are NHibernate futures, so they are sent together in one round trip
            // when this sequence is first enumerated. Passings are loaded into each session before
            // GetAllLaps reads its laps.
            var result = nhSession.QueryOver<Session>().JoinAlias(x => x.Event, () => e).Where(() => e.Id == _event.Id)
                .Future()
                .Select(x => { nhSession.LoadSessionPassings(x.Id, x); return x; })
                .SelectMany(ses => ses.GetAllLaps(), (ses, l) => new {ses, l}) // all laps, tying session with them
                .Where(t => t.l.LapNumber > 0
                            && t.l.Status == ObriNo.Core.Enums.LapStatus.Valid
                            && t.l.RaceCompetitor != null)
                .OrderBy(t => t.l.Session.Number).ThenBy(t => t.l.RaceCompetitor.EventCompetitor.Competitor.Number).ThenBy(t => t.l.LapNumber)
                .Select(t =>
                    new
                    {
                        SessionNumber = t.ses.Number,
                        SessionName = t.ses.Name,
                        CompetitorId = t.l.RaceCompetitor.Id,
                        Number = t.l.RaceCompetitor.EventCompetitor.Competitor.Number,
                        Name = t.l.RaceCompetitor.EventCompetitor.Competitor.Name,
                        LapNumber = t.l.LapNumber,
                        LapTime = t.l.LapTime,
                    });

            // Stays null until the first row arrives, so an event with no valid laps writes
            // nothing to the file.
            Dictionary<CompetitorInfo, List<LapTime>> sessionLaps = null;
            int currentSessionNumber = 0;
            string currentSessionName = null;
            foreach (var tuple in result)
            {
                // hande session change
                if (sessionLaps == null || currentSessionNumber != tuple.SessionNumber)
                {
                    // Flushes the previous session's block before switching; because rows are
                    // sorted by session number, that session gets no more rows.
                    if (sessionLaps != null) WriteSessionLaps(sw, currentSessionNumber, currentSessionName, sessionLaps);

                    currentSessionNumber = tuple.SessionNumber;
                    currentSessionName = tuple.SessionName;
                    sessionLaps = new Dictionary<CompetitorInfo, List<LapTime>>();
                }

                List<LapTime> laps;
                // A new instance is created for every row, but CompetitorInfo compares by Id only,
                // so rows for the same competitor find the same list.
                CompetitorInfo competitorInfo = new CompetitorInfo() { Id = tuple.CompetitorId, Name = tuple.Name, Number = tuple.Number };
                if (!sessionLaps.TryGetValue(competitorInfo, out laps))
                {
                    laps = new List<LapTime>();
                    sessionLaps[competitorInfo] = laps;
                }

                // Pads the list with LapTime.Zero so that lap N sits at index N-1. For example,
                // valid laps 1 and 3 give [lap1, Zero, lap3]. LapNumber is above 0 because of the
                // filter, so the index is never negative. A repeated lap number overwrites the
                // earlier time.
                while (laps.Count < tuple.LapNumber)
                {
                    laps.Add(LapTime.Zero);
                }

                laps[tuple.LapNumber - 1] = tuple.LapTime;
            }

            // The last session has no following change of session to trigger its flush, so it is
            // written here.
            if (sessionLaps != null) WriteSessionLaps(sw, currentSessionNumber, currentSessionName, sessionLaps);
        }

        /// <summary>
        /// Writes one session block: a "Race N" header row with the session name, then a row of
        /// competitor numbers, a row of names, and one row of times per lap.
        /// </summary>
        private void WriteSessionLaps(StreamWriter sw, int sessionNumber, string sessionName, Dictionary<CompetitorInfo, List<LapTime>> competitorLaps)
        {
            var numberComparer = new NumberComparer();
            WriteRow(sw, new[] { "Race " + sessionNumber, sessionName });

            // Becomes the longest lap list in the session and sets how many lap rows are written.
            // For example, one competitor with 3 laps and one with 2 give 3 rows, and the second
            // competitor gets "0" in the third row.
            int maxLaps = 0;

            List<string> competitorRow = new List<string>();
            List<string> competitorNameRow = new List<string>();
            foreach (var kvp in competitorLaps.OrderBy(c1 => c1.Key.Number, numberComparer))
            {
                maxLaps = Math.Max(maxLaps, kvp.Value.Count);
                competitorRow.Add(kvp.Key.Number);
                competitorNameRow.Add(kvp.Key.Name);
            }
            WriteRow(sw, competitorRow.ToArray());
            WriteRow(sw, competitorNameRow.ToArray());

            for (int lapNo = 0; lapNo < maxLaps; lapNo++)
            {
                List<string> row = new List<string>();
                // Sorts the same dictionary with the same comparer as the header rows, so each
                // time falls under its own competitor's number.
                foreach (var kvp in competitorLaps.OrderBy(c1 => c1.Key.Number, numberComparer))
                {
                    // Times are written in seconds with the invariant culture, so the decimal
                    // separator is always a point and never splits a value across columns.
                    row.Add(kvp.Value.Count > lapNo ? kvp.Value[lapNo].Time.TotalSeconds.ToString(CultureInfo.InvariantCulture) : "0");
                }
                WriteRow(sw, row.ToArray());
            }
        }

        protected override string FileName => "EnduroLaptimes.csv";

        /// <summary>
        /// Key for the per-session dictionary; Number and Name are carried only for the header
        /// rows.
        /// </summary>
        private class CompetitorInfo
        {
            public int Id { get; set; }
            public string Number { get; set; }
            public string Name { get; set; }

            public override bool Equals(object obj)
            {
                if (obj == this) return true;
                return obj is CompetitorInfo info && info.Id == Id;
            }

            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }
    }
}

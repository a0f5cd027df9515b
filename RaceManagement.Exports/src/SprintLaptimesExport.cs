/*
 * Writes a CSV of the valid laps (lap number above zero, status Valid, linked to a race
 * competitor) in every session of one event, one row per session and competitor: session number,
 * quoted session name, competitor number, quoted name, then each lap time in seconds. A future
 * query first preloads the event's passings with their competitor and session links. Each session
 * of the event then gets its passings attached through LoadSessionPassings before its laps are
 * flattened and sorted. The loop groups consecutive laps by session number and competitor id,
 * writing a row whenever either changes and once more after the loop.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace RaceManagement.Exports
{
	public class SprintLaptimesExport : ExportBase
	{
		private readonly Event _event;

		public SprintLaptimesExport (IReadOnlySession nhSession, string filePath, Event evt) : base (nhSession,
			filePath)
		{
			_event = evt;
		}

		protected override void ExportToStream (StreamWriter sw, IReadOnlySession nhSession)
		{
			// need aliases to avoid restrictions cross join
			RaceCompetitor rc = null;
			EventCompetitor ec = null;
			Competitor c = null;
			Session s = null;
			Event e = null;

			// do a big fetch to limit round-trips (receives the whole result set upfront)
			nhSession.QueryOver<Passing>()
				.JoinAlias (p => p.RaceCompetitor, () => rc)
				.JoinAlias (() => rc.EventCompetitor, () => ec)
				.JoinAlias (() => ec.Competitor, () => c)
				.JoinAlias (p => p.Session, () => s)
				.JoinAlias (() => s.Event, () => e).Where (() => e.Id == _event.Id)
				.Future ();

            // NHibernate sends this session future in one batch with the passings future above
            // when it is first enumerated. The sort by session number, competitor number and lap
            // number keeps the laps of one session and competitor number together, which the
            // grouping loop relies on.
            var rows = from ses in nhSession.QueryOver<Session>()
                .JoinAlias(x => x.Event, () => e).Where(() => e.Id == _event.Id).Future()
                .Select(x => { nhSession.LoadSessionPassings(x.Id, x); return x; })
                       from l in ses.GetAllLaps()
                       where l.LapNumber > 0 && l.Status == LapStatus.Valid && l.RaceCompetitor != null
                       orderby l.Session.Number, l.RaceCompetitor.EventCompetitor.Competitor.Number, l.LapNumber
                       select new
                       {
                           SessionNumber = ses.Number,
                           SessionName = ses.FullName,
                           CompetitorId = l.RaceCompetitor.Id,
                           l.RaceCompetitor.EventCompetitor.Competitor.Number,
                           l.RaceCompetitor.EventCompetitor.Competitor.Name,
                           l.LapTime
                       };

            // process this in stream because memory
            var currentSession = 0;
			var currentRacer = 0;
			List<string> currentRow = null;
			foreach (var row in rows)
			{
			    // A row starts on the first lap or when the session or competitor id changes, and
			    // the finished row is written first. For example, laps for (session 1, A), (1, A),
			    // (1, B) give two rows: A with two times and B with one.
			    if (currentRow == null || currentSession != row.SessionNumber || currentRacer != row.CompetitorId)
			    {
			        if (currentRow != null) WriteRow(sw, currentRow.ToArray(), ",");

			        currentRow = new[]
			        {
			            row.SessionNumber.ToString(), "'" + row.SessionName + "'", row.Number, "'" + row.Name + "'"
			        }.ToList();
			        currentSession = row.SessionNumber;
			        currentRacer = row.CompetitorId;
			    }

			    // A lap of 1 minute 2.5 seconds becomes "62.5"; the format uses the invariant
			    // culture.
			    currentRow.Add(row.LapTime.Time.TotalSeconds.ToString(CultureInfo.InvariantCulture));
			}
		    // Writes the last row still being built; if there are no laps at all, nothing is
		    // written.
		    if (currentRow != null) WriteRow(sw, currentRow.ToArray(), ",");
        }

		protected override string FileName => "SprintLaptimes.csv";
	}
}

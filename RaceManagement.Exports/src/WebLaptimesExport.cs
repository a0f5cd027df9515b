/*
 * Writes a CSV file, WebLaptimes.csv, through the ExportBase stream, with one row for each valid
 * lap in every started session of one event. ExportToStream selects the sessions and loads their
 * laps. For race sessions it works out a running position, then hands each lap to WriteRow, which
 * fixes the column layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;

namespace RaceManagement.Exports
{
    public class WebLaptimesExport : ExportBase
    {
        private readonly Event _event;

        public WebLaptimesExport(IReadOnlySession nhSession, string filePath, Event evt) : base(nhSession, filePath)
        {
            _event = evt;
        }

        protected override void ExportToStream(StreamWriter sw, IReadOnlySession nhSession)
        {
            // Only export sessions that have started
            var sessions = nhSession.QueryOver<Session>()
                                    .Where(s => s.Event == _event && s.Status != RaceStatus.NotStarted)
                                    .List()
                                    .Select(s => { nhSession.LoadSessionPassings(s.Id, s); return s; })
                                    .Select(s => new { Session = s, Laps = s.GetAllLaps().Where(lap => lap.LapNumber >= 0 && lap.Status == LapStatus.Valid && lap.RaceCompetitor != null) });

            // The query is lazy, so LoadSessionPassings runs for each session only when this loop
            // reaches it, before that session's laps are read. The laps kept are valid, numbered
            // zero or above, and linked to a race competitor.
            foreach (var data in sessions)
            {
                if (data.Session.SessionType.IsRace)
                {
                    var lookup = new Dictionary<int, CompetitorLap>();      // Use as Last place detection

                    foreach(var lap in data.Laps)
                    {
                        lookup[lap.RaceCompetitor.Id] = lap;     // Always most recent
                        // Ranks this lap among each competitor's latest lap seen so far, with more
                        // laps first and, on equal laps, the earlier crossing first. If A has
                        // reached lap 3 when B completes lap 2, B's lap 2 gets position 2.
                        var position = lookup.Values.OrderByDescending(x => x.LapNumber).ThenBy(x => x.LatestSfTimestamp).ToList().IndexOf(lap) + 1;    // Most likely last place position

                        WriteRow(sw, lap, position);
                    }
                }
                else
                {
                    foreach (var lap in data.Laps)
                    {
                        WriteRow(sw, lap, 0);      // Not race - set race position to 0
                    }
                }
            }
        }

        /// <summary>
        /// The columns are session number, class code, competitor number, name, an always empty
        /// column, competitor id, subclass, lap number, session race time, lap time and position,
        /// followed by three sector columns.
        /// </summary>
        private void WriteRow(StreamWriter sw, CompetitorLap p, int position)
        {
            var row = new List<string>
            {
                p.Session.Number.ToString(),
                p.RaceCompetitor.EventCompetitor.Competitor.RaceClass.Code,
                p.RaceCompetitor.EventCompetitor.Competitor.Number,
                p.RaceCompetitor.EventCompetitor.Competitor.Name,
                string.Empty,
                p.RaceCompetitor.EventCompetitor.Competitor.Id.ToString(),
                p.RaceCompetitor.EventCompetitor.SubClass,
                p.LapNumber.ToString(),
                (p.SessionRaceTime?.LongValue ?? 0).ToString(),
                p.LapTime.LongValue.ToString(),
                position.ToString()        // We don't put the real race position here but we expect all the laps to be complete when the client app gets them
            };

            for (int i = 0; i < 3; i++)
            {
                // A sector column is left blank when the lap has fewer sectors, when the sector or
                // its time is missing, or when its time is not above zero.
                if (p.SectorTimes.Count > i && p.SectorTimes[i]?.SectorTime != null && p.SectorTimes[i].SectorTime.Value > TimeStamp.Zero)
                {
                    row.Add(p.SectorTimes[i].SectorTime.Value.LongValue.ToString());
                }
                else
                {
                    row.Add("");
                }
            }

            WriteRow(sw, row, ",");
        }

        protected override string FileName => "WebLaptimes.csv";
    }
}

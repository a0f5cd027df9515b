/*
 * Writes a comma-separated results file for one event: a header row, then for each started session
 * of the event in session-number order, one row per shown result in position order. Sessions whose
 * results are not yet confirmed have them recalculated from loaded passings before writing. Each
 * row holds position text, competitor and class details, timings, points, grid and the
 * competitor's penalties joined into one field, and sector columns are added only when the row has
 * sector data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Extensions;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace RaceManagement.Exports;





public class ResultsExport : ExportBase
{
    private readonly Event _event;



    public ResultsExport(IReadOnlySession nhSession, string filePath, Event evt)

        :base(nhSession, filePath)

    {

        _event = evt;

    }



    protected override void ExportToStream(StreamWriter sw, IReadOnlySession nhSession)

    {

        // Sessions that have not started are left out, so they produce no rows.
        var sessions = nhSession.Query<Session>()

            .Where(s => s.Event == _event && s.Status != RaceStatus.NotStarted)

            .OrderBy(s => s.Number);



        WriteHeader(sw);



        foreach (var session in sessions)

        {

            // Passings are loaded first because recalculation below works from them.
            nhSession.LoadSessionPassings(session.Id, session);

            // Confirmed results are written as stored; any other status gets a fresh calculation.
            if (session.Status != RaceStatus.ResultConfirmed)

                session.RecalculateResult(false);



            // Null rows, rows without a race competitor and rows not marked to show are skipped.
            foreach (var row in session.ConfirmedResults

                .Where((r => r != null && r.RaceCompetitor != null && r.ShouldShow))

                .OrderBy(cr => cr.Position))
            {
                // Runs one query per result row; Fetch loads each penalty's Type in that same
                // query.
                var penalties = nhSession.Query<PenaltyBase>()

                    .Fetch(p => p.Type)

                    .Where(p => p.Competitor == row.RaceCompetitor)

                    .Select(p => p).ToList();

                // Each penalty becomes "formatted penalty, space, comment", and the parts are
                // joined with semicolons; a competitor with no penalties gets an empty field.
                var extra = string.Join(";", penalties.Select(p => string.Format("{0} {1}", p.FormattedPenalty, p.Comment)).ToArray());



                var pos = string.Empty;



                // Order sets priority: an exclusion code wins over DNS, DNS over DNF, and only
                // classified finishers get a numeric position. A non-starter who is also excluded
                // shows the exclusion code.
                if (row.IsExcluded)

                    pos = row.ExclusionCode;

                else if (!row.Starter)

                    pos = "DNS";

                else if (!row.Finisher)

                    pos = "DNF";

                else

                    pos = row.Position.ToString();



                var fields = new List<string>

                                 {session.Number.ToString(), 
                                  session.FullName, 
                                  session.FullName, 
                                  pos, 
                                  row.Number, 
                                  row.RaceCompetitor.EventCompetitor.RaceClass.Code, 
                                  row.Name,
                                  row.RaceCompetitor.EventCompetitor.SubClass, 
                                  row.RaceCompetitor.EventCompetitor.Competitor.Id.ToString(),
                                  row.RaceCompetitor.EventCompetitor.IsMember ? "Yes" : "No",
                                  row.Laps.ToString(), 
                                  row.RaceTime.ToExportString(),
                                  FixGap(row.Gap), 



                                  row.AverageRaceSpeed.ToString(), 

                                  row.BestLapTime.ToExportString(), 

                                  row.BestLapNumber.ToString(),

                                  row.BestLapAvSpeed.ToString(), row.ChampPoints.ToString(), row.GridPosition.ToString(),

                                  extra};

                // Six sector columns (time and best lap for each sector) are added when any one
                // sector time exists, and missing values become empty strings.
                if (row.Sector1Time != null || row.Sector2Time != null || row.Sector3Time != null)

                {

                    fields.Add(row.Sector1Time.HasValue ? row.Sector1Time.Value.ToExportString() : string.Empty);

                    fields.Add(row.BestSector1Lap.HasValue ? row.BestSector1Lap.Value.ToString() : string.Empty);



                    fields.Add(row.Sector2Time.HasValue ? row.Sector2Time.Value.ToExportString() : string.Empty);

                    fields.Add(row.BestSector2Lap.HasValue ? row.BestSector2Lap.Value.ToString() : string.Empty);



                    fields.Add(row.Sector3Time.HasValue ? row.Sector3Time.Value.ToExportString() : string.Empty);

                    fields.Add(row.BestSector3Lap.HasValue ? row.BestSector3Lap.Value.ToString() : string.Empty);

                }



                WriteRow(sw, fields, ",");

            }

        }

    }



    /// <summary>
    /// Drops a single leading minus sign, so "-1.234" becomes "1.234", and leaves other values
    /// unchanged.
    /// </summary>
    private string FixGap(string gap)

    {

        if (gap.StartsWith("-"))

            return gap.Substring(1);



        return gap;

    }



    private void WriteHeader(StreamWriter sw)

    {

        // The column names come from splitting this text on commas.
        var fields = "RaceNo, RaceName, RaceText, Pos, Number, Class, Name, SubClass, Driver Id, Club Member, Laps, Time, Behind, Av MPH, Best Time, Best Lap Number, Best Lap Av Mph, Points, Grid, Penalty".Split(',');

        WriteRow(sw, fields, ",");

    }



    protected override string FileName => "Results.txt";

}

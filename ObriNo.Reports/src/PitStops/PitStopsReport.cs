/*
 * Builds a pit-stop table for each session that has a race start time, one section per session.
 * Valid laps marked as via-pit are grouped by race competitor, and each competitor gets a row with
 * up to three stops. Each stop fills four columns: the lap, the in and out times measured from the
 * race start, and the stint since the previous stop. A competitor with more than three stops
 * continues on extra rows, and the previous passing is carried from stop to stop to work out each
 * stint.
 */
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using Unit = MigraDocCore.DocumentObjectModel.Unit;

namespace ObriNo.Reports.PitStops
{
  public class PitStopsReport : ReportBase
  {
    private readonly IEnumerable<Session> _sessions;
    private readonly Event _evt;

    public PitStopsReport(IPrintProcessor printProcessor, IEnumerable<Session> sessions)
      : base(printProcessor)
    {
      _sessions = sessions;
      // _evt is the first session's event, or null when no sessions are given; the folder name and
      // the paper size come from it alone.
      _evt = sessions.Select(e => e.Event).FirstOrDefault();
    }

    protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

    /// <summary>
    /// The session's full name is used only when exactly one session is passed.
    /// </summary>
    protected override string ReportName => _sessions.Count() == 1 ? $"{_sessions.First().FullName} Pit stops" : "Pit stops";

    protected override Document BuildDocument()
    {
      var document = new Document { Info = { Title = ReportName } };
      var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);

      ConfigureStyles(document);

      // Sessions without a race start timestamp are skipped, because every In and Out time is
      // measured from it.
      foreach (var ses in _sessions.Where(s => s.RaceStartTimestamp.HasValue))
      {
        var section = CreateSection(document, pageSetup);

        var topMargin = SetupStandardHeader(section, ses.Event, ses.FullName, "Pit Stops", ses.Event.GetReportHeaderHeight());
        SetupStandardFooter(section, ses.Event);
        section.PageSetup.TopMargin = topMargin;
        section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

        // Keys are race competitors and values are their valid pit laps, each list keeping the
        // order that GetAllLaps yields.
        var competitors = ses.GetAllLaps().Where(l => l.ViaPit && l.Status == LapStatus.Valid).GroupBy(s => s.RaceCompetitor).ToDictionary(g => g.Key, g => g.ToList());
        // The column groups are sized to the busiest competitor but capped at three; for example,
        // stop counts of 1, 2 and 5 give min(5, 3) = 3 groups, while no pit laps give 0, leaving
        // only No. and Name.
        var maxStop = Math.Min(competitors.Count == 0 ? 0 : competitors.Values.Max(s => s.Count), 3);

        var sTime = ses.RaceStartTimestamp.Value;

        var table = section.AddTable();
        table.Rows.Alignment = RowAlignment.Center;

        table.AddColumn(Unit.FromCentimeter(1.5));
        table.AddColumn(Unit.FromCentimeter(4));

        // There are four columns per stop, so the table has 2 + 4 × maxStop columns, which matches
        // GetCellOffset.
        for (var i = 0; i < maxStop; i++)
        {
          table.AddColumn(Unit.FromCentimeter(0.6));
          table.AddColumn(Unit.FromCentimeter(1.4));
          table.AddColumn(Unit.FromCentimeter(1.4));
          table.AddColumn(Unit.FromCentimeter(1.4));
        }

        var row = table.AddRow();
        row.Format.Font.Bold = true;
        table.Format.Font.Size = Unit.FromPoint(10);
        row.Format.Alignment = ParagraphAlignment.Center;
        row.Cells[0].AddParagraph("No.");
        row.Cells[1].AddParagraph("Name");

        var ri = 2;
        for (var i = 1; i <= maxStop; i++)
        {
          row.Cells[ri++].AddParagraph("Lap");
          row.Cells[ri++].AddParagraph("In");
          row.Cells[ri++].AddParagraph("Out");
          row.Cells[ri++].AddParagraph("Stint");
        }

        table.SetEdge(0, 0, row.Cells.Count, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);

        var rowNum = 0;
        foreach (var kvp in competitors)
        {
          var competitorRow = AddStripedRow(table, 0, rowNum);
          competitorRow.VerticalAlignment = VerticalAlignment.Center;

          competitorRow.Cells[0].AddParagraph(kvp.Key.CompetitorNumber ?? string.Empty).Format.Alignment = ParagraphAlignment.Right;
          competitorRow.Cells[1].AddParagraph(kvp.Key.CompetitorName ?? "").Format.Alignment = ParagraphAlignment.Left;

          var stopNumber = 1;
          OffsetPassing lastPass = null;
          foreach (var lap in kvp.Value)
          {
            // A fourth stop starts a continuation row passed the same rowNum, and its No. and Name
            // cells stay blank.
            if (stopNumber > 3)
            {
              stopNumber = 1;
              competitorRow = AddStripedRow(table, 0, rowNum);
            }

            var (stopOffsetFinish, stopOffsetStop) = lap.StopTimeOfDays;

            // A pit lap with neither passing still uses up a stop slot, because stopNumber
            // advances below, so that group is left blank.
            if (stopOffsetFinish != null || stopOffsetStop != null)
            {
              var i = GetCellOffset(stopNumber);
              var pLap = competitorRow.Cells[i].AddParagraph(lap.LapNumber.ToString());
              pLap.Format.Alignment = ParagraphAlignment.Right;
              pLap.Format.Font.Size = Unit.FromPoint(9);
              i++;
              var paraIn = competitorRow.Cells[i].AddParagraph(CalculateDuration(sTime, stopOffsetFinish?.PrimaryTimestamp.Item1));
              paraIn.Format.Alignment = ParagraphAlignment.Right;
              paraIn.Format.Font.Size = Unit.FromPoint(9);
              i++;
              var paraOut = competitorRow.Cells[i].AddParagraph(CalculateDuration(sTime, stopOffsetStop?.PrimaryTimestamp.Item1));
              paraOut.Format.Alignment = ParagraphAlignment.Right;
              paraOut.Format.Font.Size = Unit.FromPoint(9);
              i++;
              // A stint runs from the previous stop's exit, or its entry when no exit was
              // recorded, to this stop's entry; for the first stop lastPass is null and the cell
              // stays empty.
              var paraT = competitorRow.Cells[i].AddParagraph(CalculateDuration(lastPass, stopOffsetFinish));
              paraT.Format.Alignment = ParagraphAlignment.Center;
              paraT.Format.Font.Size = Unit.FromPoint(9);

              lastPass = stopOffsetStop ?? stopOffsetFinish;
            }

            stopNumber++;
          }

          rowNum++;
        }
      }

      return document;
    }

    /// <summary>
    /// Maps stops 1, 2 and 3 to their first columns 2, 6 and 10, placing four columns per group
    /// after the two fixed ones.
    /// </summary>
    int GetCellOffset(int stopNumber)
    {
      if (stopNumber == 1)
        return 2;

      return 2 + ((stopNumber - 1) * 4);
    }

    /// <summary>
    /// Uses the raw timestamps of both passings, unlike In and Out, which use PrimaryTimestamp; it
    /// returns empty text when either passing is missing.
    /// </summary>
    string CalculateDuration(OffsetPassing start, OffsetPassing end)
    {
      if (start == null || end == null)
        return "";

      var rawStart = start.PrimaryRawTimestamp.Item1;
      return (end.PrimaryRawTimestamp.Item1 - rawStart).ToShortTimeString();
    }

    /// <summary>
    /// Returns empty text when either end is absent, so a pit lap with no recorded exit leaves Out
    /// blank.
    /// </summary>
    string CalculateDuration(TimeStamp? start, TimeStamp? end)
    {
      if (!start.HasValue || !end.HasValue)
        return "";

      return (end.Value - start.Value).ToShortString();
    }
  }
}

/*
 * Builds a start-analysis table for each session, one section per session. Complete, valid lap-0
 * records are sorted by their start/finish timestamp to give the crossing order. Each row's time
 * is measured from the race start timestamp, or from the first crossing when none is set. Grid
 * numbers are assigned in a separate pass over the same records sorted by stored grid position,
 * and the rows are then printed back in crossing order, with each gap taken against the row
 * printed before.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unit = MigraDocCore.DocumentObjectModel.Unit;

namespace ObriNo.Reports.RaceStart
{
  public class RaceStartReport : ReportBase
  {
    private readonly IEnumerable<Session> _sessions;
    private readonly Event _evt;

    public RaceStartReport(IPrintProcessor printProcessor, IEnumerable<Session> sessions)
      : base(printProcessor)
    {
      _sessions = sessions;
      _evt = sessions.Select(e => e.Event).FirstOrDefault();
    }

    protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

    protected override string ReportName => _sessions.Count() == 1 ? $"{_sessions.First().FullName} Race Start" : "Race Starts";

    protected override Document BuildDocument()
    {
      var document = new Document { Info = { Title = ReportName } };
      var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);

      ConfigureStyles(document);

      foreach (var ses in _sessions)
      {
        var section = CreateSection(document, pageSetup);

        var topMargin = SetupStandardHeader(section, ses.Event, ses.FullName, "Start analysis", ses.Event.GetReportHeaderHeight());
        SetupStandardFooter(section, ses.Event);
        section.PageSetup.TopMargin = topMargin;
        section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

        var table = section.AddTable();
        table.Rows.Alignment = RowAlignment.Center;

        // Column 3 has no heading; it holds the novice marker.
        AddColumn(table, 1, ParagraphAlignment.Center);
        AddColumn(table, 1, ParagraphAlignment.Right);
        AddColumn(table, 1.4);
        AddColumn(table, 0.64);
        AddColumn(table, 5.45);
        AddColumn(table, 1.75, ParagraphAlignment.Right);
        AddColumn(table, 1.65, ParagraphAlignment.Right);
        AddColumn(table, 1.5, ParagraphAlignment.Right).LeftPadding = Unit.FromMillimeter(5);

        var row = table.AddRow();
        row.Format.Font.Bold = true;
        row.Format.Alignment = ParagraphAlignment.Center;
        row.Cells[0].AddParagraph("Pos.");
        row.Cells[1].AddParagraph("No.");
        row.Cells[2].AddParagraph("Cls");
        row.Cells[4].AddParagraph("Name");
        row.Cells[5].AddParagraph("Time");
        row.Cells[6].AddParagraph("Gap");
        row.Cells[7].AddParagraph("Grid");

        table.SetEdge(0, 0, 8, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);

        // Lap-0 entries ordered by LatestSfTimestamp give the order in which competitors crossed
        // the line, and that index becomes the Pos. column.
        var startTime = ses.GetAllLaps().Where(p => p.LapNumber == 0 && p.Status == LapStatus.Valid && p.IsComplete).OrderBy(lap => lap.LatestSfTimestamp).ToList();
        // When the session has no race start timestamp, the first crossing becomes the reference,
        // so the first row's time is zero.
        var sTime = ses.RaceStartTimestamp.HasValue ? ses.RaceStartTimestamp.Value : startTime.Select(lap => lap.LatestSfTimestamp).FirstOrDefault();
        TimeStamp? prevTime = null;

        // Build collection in start order so that we can populate the Grid column
        var rows = startTime.Select((l, pos) => Tuple.Create(pos, l, l.ClassCode, l.RaceCompetitor == null ? 999 : l.RaceCompetitor.GridPosition + 1));
        // In rows, Item1 is the crossing index, Item2 the lap, Item3 the class code, and Item4 the
        // stored grid position plus one, or 999 when there is no race competitor, so that entry
        // sorts last.
        var classGridPositions = new Dictionary<string, int>();
        var classGridPos = 0;
        // The projection changes classGridPositions and classGridPos, so it must run in grid
        // order, and ToList fixes its results before the re-sort by crossing index; for example,
        // split classes A, B, A in grid order are numbered 1, 1, 2, while an unsplit grid gives 1,
        // 2, 3.
        foreach (var l in rows.OrderBy(x => x.Item4).Select(x => {
          // A blank class code gets 99 and advances no counter.
          if (string.IsNullOrWhiteSpace(x.Item3))
            return Tuple.Create(x.Item1, x.Item2, x.Item3, 99);

          if (ses.SplitGridByClass)
          {
            // Check class-specific position
            if (classGridPositions.TryGetValue(x.Item3, out int gridPos))
              classGridPos = gridPos + 1;	// Next position
            else
              classGridPos = 1;										// Start from 1

            // Record new position
            classGridPositions[x.Item3] = classGridPos;
          }
          else
            classGridPos++;

          return Tuple.Create(x.Item1, x.Item2, x.Item3, classGridPos);
        }).ToList().OrderBy(x => x.Item1))
        {
          var competitorRow = AddStripedRow(table, 1);

          // Item1 is zero-based, so the first crosser shows position 1.
          competitorRow.Cells[0].AddParagraph((l.Item1 + 1).ToPosition());
          competitorRow.Cells[1].AddParagraph(l.Item2.CompetitorNumber);
          competitorRow.Cells[2].AddParagraph(l.Item3);
          competitorRow.Cells[3].AddParagraph(l.Item2.RaceCompetitor?.EventCompetitor != null && l.Item2.RaceCompetitor.IsNovice ? "N" : "");
          AddTextToCell(document, competitorRow.Cells[4], l.Item2.CompetitorName, Unit.FromPoint(9), '…');

          // The time is this lap's line crossing minus the reference start.
          var stationaryTime = l.Item2.LatestSfTimestamp - sTime;
          competitorRow.Cells[5].AddParagraph(stationaryTime.ToString(ses.MaxPrecision));
          // The gap is taken against the row printed before, which is the previous crosser; the
          // first row has no gap.
          if (prevTime.HasValue)
            competitorRow.Cells[6].AddParagraph(stationaryTime.Subtract(prevTime.Value).ToString(ses.MaxPrecision));

          var gridPos = l.Item4;
          // A lap without a race competitor shows "-"; odd and even grid numbers are aligned to
          // opposite sides, and a GridType ending in "L" swaps which side the odd numbers use.
          competitorRow.Cells[7].AddParagraph(l.Item2.RaceCompetitor == null ? "-" : gridPos.ToString()).Format.Alignment = ses.Track.GridType.EndsWith("L") ? gridPos % 2 == 1 ? ParagraphAlignment.Left : ParagraphAlignment.Right : gridPos % 2 == 1 ? ParagraphAlignment.Right : ParagraphAlignment.Left;

          prevTime = stationaryTime;
        }
      }

      return document;
    }
  }
}

/*
 * Builds a portrait MigraDoc document that lists the active race competitors of one or more
 * sessions, with one section per session. The constructor takes the event from the first session,
 * and that event sets the output folder and paper size. Each section's header and footer use that
 * session's own event. Each section holds a table of number and name, with a driver column added
 * when the rule on showDrivers holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Comparers;
using ObriNo.Core.Enums;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.SessionCompetitorList
{
  public class SessionCompetitorListReport : ReportBase
  {
    private readonly IEnumerable<Session> _sessions;
    private readonly Event _evt;

    public SessionCompetitorListReport(IPrintProcessor printProcessor, IEnumerable<Session> sessions)
      : base(printProcessor)
    {
      _sessions = sessions;
      // With an empty sessions sequence FirstOrDefault leaves _evt null, and both FolderName and
      // BuildDocument dereference it, so callers need to pass at least one session.
      _evt = _sessions.Select(x => x.Event).FirstOrDefault();
    }

    /// <summary>
    /// The folder is the event date in yyyy-MM-dd form, with the cleaned event name as a subfolder,
    /// and the whole path is then cleaned again.
    /// </summary>
    protected override string FolderName => CleanPathString(Path.Combine(
                                                               _evt.Date.ToString("yyyy-MM-dd"),
                                                               CleanFilenameString(_evt.Name)
                                                               )
                                                           );

    /// <summary>
    /// A single session gives a title from its full name plus " Competitors"; any other count gives
    /// the generic title.
    /// </summary>
    protected override string ReportName => _sessions.Count() == 1 ? $"{_sessions.First().FullName} Competitors" : "Session Competitors";

    protected override Document BuildDocument()
    {
      // Competitor numbers are strings, so ordering goes through this comparer rather than plain
      // string order.
      var comparer = new NumberComparer();

      var document = new Document
      {
        Info =
        {
          Title = ReportName
        }
      };
      var sections = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
      ConfigureStyles(document);

      foreach (var session in _sessions)
      {
        var section = CreateSection(document, sections);
        var topMargin = SetupStandardHeader(section, session.Event, session.FullName, "Competitors", session.Event.GetReportHeaderHeight());
        SetupStandardFooter(section, session.Event);
        // The header setup returns the top margin it needs, so the table starts below the header.
        section.PageSetup.TopMargin = topMargin;
        section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

        // The driver column appears only for team events where at least one active competitor has
        // a non-empty driver list.
        var showDrivers = session.Event.CompetitorType == EventCompetitorType.Team && session.ActiveRaceCompetitors.Any(c => c.Drivers != null && c.Drivers.Count > 0);

        var table = section.AddTable();
        table.Rows.Alignment = RowAlignment.Center;
        table.AddColumn(Unit.FromCentimeter(1.5));
        table.AddColumn(Unit.FromCentimeter(9));
        if (showDrivers)
        {
          table.AddColumn(Unit.FromCentimeter(7));
        }

        var header = table.AddRow();
        header.Format.Font.Bold = true;
        table.Format.Font.Size = GetFontSize(session.ActiveRaceCompetitors.Count, session.Event.Promoter.DisableReportScaling);
        header.Format.Alignment = ParagraphAlignment.Center;
        header.Cells[0].AddParagraph("No.");
        header.Cells[1].AddParagraph("Name");
        if (showDrivers)
        {
          header.Cells[2].AddParagraph("Driver");
        }

        // This draws a single 0.75 pt black line under the header row, spanning two or three
        // columns.
        table.SetEdge(0, 0, showDrivers ? 3 : 2, 1, Edge.Bottom, BorderStyle.Single, Unit.FromPoint(0.75), Colors.Black);

        foreach (var competitor in session.ActiveRaceCompetitors.OrderBy(x => x.CompetitorNumber, comparer))
        {
          var row = AddStripedRow(table);
          row.VerticalAlignment = VerticalAlignment.Center;
          // Lists of up to 32 competitors get 6 mm rows, and 33 or more get 5 mm rows.
          row.Height = Unit.FromMillimeter(session.ActiveRaceCompetitors.Count < 33 ? 6 : 5);
          row.Cells[0].AddParagraph(competitor.CompetitorNumber ?? string.Empty).Format.Alignment = ParagraphAlignment.Right;
          row.Cells[1].AddParagraph(competitor.CompetitorName ?? "").Format.Alignment = ParagraphAlignment.Left;
          if (showDrivers)
          {
            // Drivers are joined with a comma and no space, and a null list gives an empty cell.
            var driversString = string.Join(",", competitor.Drivers ?? Enumerable.Empty<string>());
            var text = row.Cells[2].AddParagraph(driversString);
            text.Format.Font.Size = 8;
            text.Format.Alignment = ParagraphAlignment.Left;
          }
        }

      }
      return document;
    }
  }
}

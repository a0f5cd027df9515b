/*
 * Builds a MigraDoc document that lists the starting grids of a set of sessions side by side, at
 * most three sessions per table. Sessions are keyed by their sorted group names and ordered by
 * that key and then by session number. Each table gives every session four columns and a bold
 * underlined title. Below the titles come competitor rows, split into class blocks for sessions
 * that grid by class. With pagePerClass set, each group key after the first starts on a new page,
 * and FormatPosition and FormatCompetitor build the cell texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObriNo.Core.Extensions;
using ObriNo.Reports.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.GridSummary
{
  public class GridSummaryListReport : ReportBase
  {
    private readonly RaceManagement.Core.Model.Event _evt;
    private readonly bool _pagePerClass;
    private readonly IEnumerable<SessionGrid> _sessions;

    public GridSummaryListReport(IPrintProcessor printProcessor, IList<SessionGrid> sessions, RaceManagement.Core.Model.Event evt, bool pagePerClass)
      : base(printProcessor)
    {
      _sessions = sessions;
      _evt = evt;
      _pagePerClass = pagePerClass;
    }

    protected override string FolderName
    {
      get { return CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name))); }
    }

    protected override string ReportName
    {
      get
      {
        // Collects the distinct group names across all sessions; a name goes into the title only
        // when exactly one exists, so heats all in group A give "A Heat Grids", while heats in A
        // and B give just "Heat Grids" after Trim.
        var groups = _sessions.SelectMany(s => s.Groups).GroupBy(x => x).ToList();
        var groupName = groups.Count == 1 ? groups[0].First() : "";
        if (_sessions.Count() != 1)
          return (groupName + " Heat Grids").Trim();

        return String.Format("{0} Grid Summary", _sessions.First().Name);
      }
    }

    protected override Document BuildDocument()
    {
      var doc = new Document
      {
        Info = { Title = ReportName },
      };
      var portrait = ConfigurePortraitReport(doc, _evt.Promoter.PaperSize);

      ConfigureStyles(doc);

      // If any competitor in any session is an owner-driver, the bottom margin grows from 3.7 cm
      // to 4.5 cm.
      var pitboxes = _sessions.Any(s => s.Competitors.Any(x => x.IsOwnerDriver));

      var section = CreateSection(doc, portrait);

      var headerHeight = SetupStandardHeader(section, _evt, _evt.Name, "Grids", _evt.GetReportHeaderHeight());
      SetupStandardFooter(section, _evt);

      // Sets the top margin to the height SetupStandardHeader returned, so the body starts below
      // the header.
      section.PageSetup.TopMargin = headerHeight;
      section.PageSetup.BottomMargin = Unit.FromCentimeter(pitboxes ? 4.5 : 3.7);

      // The key joins a session's sorted groups, so groups {B, A} give "A_B" and sessions with the
      // same set of groups fall under one key.
      var sessionsByGroups = _sessions
        .Select(s => new {ses = s, grps = string.Join("_", s.Groups.OrderBy(x => x))})
        .OrderBy(s => s.grps)
        .ThenBy(s => s.ses.Number)
        .ToLookup(x => x.grps);

      // When true, a page break comes before the next table; it is set from _pagePerClass only
      // after a group key's tables are done, so the breaks fall between keys and never before the
      // first table.
      var firstGroup = false;
      foreach (var sessionsInGroup in sessionsByGroups)
      {
        // Index/3 splits the sessions under a key into chunks of three; five sessions give chunks
        // of three and two, and each chunk becomes one table.
        var groupedSessions = sessionsInGroup.Select((x, i) => new {Index = i, Grp = x}).GroupBy(x => x.Index/3).Select(x => x.Select(g => g.Grp.ses).ToList()).ToList();
        foreach (var row in groupedSessions)
        {
          if (firstGroup)
          {
            section.AddPageBreak();
            firstGroup = false;
          }

          var table = section.AddTable();
          table.Rows.Alignment = RowAlignment.Center;

          // Each session gets columns of 0.25, 1.0, 4.5 and 0.25 cm, so three sessions make an 18
          // cm table.
          foreach (var unused in row)
          {
            table.AddColumn(Unit.FromCentimeter(0.25));
            table.AddColumn(Unit.FromCentimeter(1.0));
            table.AddColumn(Unit.FromCentimeter(4.5));
            table.AddColumn(Unit.FromCentimeter(0.25));
          }

          // Starts at 1 to skip the leading spacer; the title merges over three columns and the
          // underline spans the position and competitor columns.
          var col = 1;
          var rowHeader = table.AddRow();
          foreach (var r in row)
          {
            var title = rowHeader.Cells[col].AddParagraph(r.Name);
            title.Format.Alignment = ParagraphAlignment.Left;
            title.Format.Font.Size = 10;
            title.Format.Font.Bold = true;
            title.Format.SpaceBefore = Unit.FromMillimeter(5.0);
            rowHeader.Cells[col].MergeRight = 2;
            table.SetEdge(col, rowHeader.Index, 2, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);


            col += 4;
          }

          // Sessions that are not split by class contribute a single empty key, so an unsplit
          // session prints its competitors only in that block.
          var splitClasses = row.SelectMany(s => s.Competitors.GroupBy(x => s.SplitGridByClass ? x.RaceClassCode : string.Empty).Select(x => x.Key)).Distinct().ToList();

          var first = true;
          foreach (var grp in splitClasses)
          {
            if (!first)
            {
              table.AddRow();
              table.AddRow();
            }

            first = false;

            // A split session contributes only competitors of the current class; an unsplit
            // session contributes all its competitors, but only to the empty-key block.
            var currentLineups = row.Select(s => new { Session = s, Competitors = s.Competitors.Where(c => s.SplitGridByClass ? c.RaceClassCode == grp : grp == string.Empty).ToList() }).ToList();

            var max = currentLineups.Select(x => x.Competitors.Count).DefaultIfEmpty(0).Max();
            // Loops to the largest lineup size in this block, so each lineup is indexed by list
            // position; a lineup with fewer entries just leaves its cells empty.
            for (var i = 0; i < max; i++)
            {
              var r = table.AddRow();
              var c = 0;

              foreach (var l in currentLineups)
              {
                var session = l.Session;
                var competitors = l.Competitors;
                // Row i takes the i-th competitor of each lineup in list order; cell c+1 holds the
                // position and c+2 the competitor, with c stepping 4 per session.
                var competitor = (competitors.Count > i) ? competitors[i] : null;

                if (competitor != null)
                {
                  r.Cells[c + 1].AddParagraph(FormatPosition(competitor.ClassGridPosition, session.SplitGridByClass ? competitor.RaceClassCode : string.Empty)).Format.Alignment =
                    ParagraphAlignment.Right;
                  AddTextToCell(doc, r.Cells[c + 2], FormatCompetitor(session.Groups.Count(), competitor), 9).Format.Alignment = ParagraphAlignment.Left;
                }

                c += 4;
              }
            }
          }


          // Keeps the title row with every later row, so the table is not broken across pages.
          table.Rows[0].KeepWith = table.Rows.Count - 1;
        }

        firstGroup = _pagePerClass;
      }

      return doc;
    }

    private static string FormatPosition(int position, string classCode)
    {
      // Position is zero-based: 0 prints "Pole" and 1 is passed to ToPosition as 2; a class code
      // is appended in brackets, as in "Pole (X)".
      var text = position == 0 ? "Pole" : (position + 1).ToPosition();
      return !string.IsNullOrWhiteSpace(classCode)
        ? string.Format("{0} ({1})", text, classCode)
        : text;
    }

    /// <summary>
    /// Builds the number, an N for novices, the subclass (prefixed with the class code when the
    /// session has more than one group) and then the name.
    /// </summary>
    private string FormatCompetitor(int numberOfGroups, SessionGridCompetitor rc)
    {
      var result = new StringBuilder();
      result.Append(rc.Number);
      if (rc.IsNovice)
        result.Append("N");
      if (!string.IsNullOrWhiteSpace(rc.SubClass))
      {
        if (numberOfGroups > 1)
          result.AppendFormat(" ({0}-{1})", rc.RaceClassCode, rc.SubClass);
        else
          result.AppendFormat(" ({0})", rc.SubClass);
      }

      string name;
      var parts = rc.Name.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
      // Only names with several words and at least 20 characters are shortened: "Firstname
      // Middlename Lastname" becomes "F Lastname" and "12 Firstname Lastname" becomes "12 F
      // Lastname".
      if (parts.Length == 1 || rc.Name.Length < 20)
      {
        name = rc.Name;
      }
      else
      {
        int prefix;
        string firstName;
        string prefixPart;
        if (int.TryParse(parts[0], out prefix))
        {
          prefixPart = parts[0];
          firstName = parts.Length > 2 ? parts[1].Substring(0, 1) : string.Empty;
        }
        else
        {
          prefixPart = string.Empty;
          firstName = parts[0].Substring(0, 1);
        }
        // Trim drops the leading space that the empty prefix leaves.
        name = string.Format("{0} {1} {2}", prefixPart, firstName, parts.Last()).Trim();
      }

      result.AppendFormat(" {0}", name);
      return result.ToString();
    }
  }
}

/*
 * Builds a PDF summary of race heat grids for one event. BuildDocument groups sessions by their
 * sorted group names and lays out at most three sessions side by side per table. Within each table
 * it prints one block per race class, with each grid row shown as a position line above a boxed
 * competitor line. The helper methods pick the left and right competitor of each grid row from the
 * grid type, and format the position label and the competitor text. When a page per class is
 * requested, each group key after the first starts on a new page.
 */
using ObriNo.Core.Extensions;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using PdfSharpCore.Drawing;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObriNo.Reports.GridSummary
{
    public class GridSummaryReport : ReportBase
    {
        private readonly Event _evt;
        private readonly bool _pagePerClass;
        private readonly IEnumerable<SessionGrid> _sessions;

        public GridSummaryReport(IPrintProcessor printProcessor,
            IList<SessionGrid> sessions, Event evt, bool pagePerClass)
            : base(printProcessor)
        {
            _sessions = sessions;
            _evt = evt;
            _pagePerClass = pagePerClass;
        }

        protected override string FolderName
        {
            get
            {
                // The folder is the event date as yyyy-MM-dd, with the cleaned event name beneath
                // it.
                return CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));
            }
        }

        protected override string ReportName
        {
            get
            {
                const string suffix = " Heat Grids (summary)";
                // Counts distinct group names across all sessions, and only one distinct name
                // becomes the title prefix: "Senior" in every session gives "Senior Heat Grids
                // (summary)", while mixed groups leave an empty prefix that Trim removes.
                var grps = _sessions.SelectMany(s => s.Groups).GroupBy(x => x).ToList();
                var prefix = grps.Count == 1 ? grps[0].First() : "";
                // A single session replaces the group-based title with its own name.
                if (_sessions.Count() == 1)
                {
                    return string.Format("{0} Grid Summary", _sessions.First().Name);
                }
                return string.Format("{0}{1}", prefix, suffix).Trim();
            }
        }

        protected override Document BuildDocument()
        {
            var doc = new Document { Info = { Title = ReportName } };

            var ps = ConfigurePortraitReport(doc, _evt.Promoter.PaperSize);

            ConfigureStyles(doc);

            var hasOwnerDrivers = _sessions.Any(s => s.Competitors.Any(x => x.IsOwnerDriver));

            var section = CreateSection(doc, ps);
            Unit topMargin = SetupStandardHeader(section, _evt, _evt.Name, "Grids", _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);
            // The top margin is the header height returned by SetupStandardHeader, so the grids
            // start below the header.
            section.PageSetup.TopMargin = topMargin;
            // Owner drivers in any session raise the bottom margin from 3.7 to 4.5 cm on every
            // page of the report.
            section.PageSetup.BottomMargin = Unit.FromCentimeter(hasOwnerDrivers ? 4.5 : 3.7);

            // Sessions with the same set of groups, joined in sorted order with underscores so
            // that set order does not matter, share one key; keys sort alphabetically and the
            // sessions in a key sort by number.
            var groupBy = _sessions.Select(s => new
            {
                ses = s,
                grps = string.Join("_", s.Groups.OrderBy(x => x))
            })
                .OrderBy(s => s.grps)
                .ThenBy(x => x.ses.Number)
                .ToLookup(s => s.grps);

            // Works as a pending page-break flag: it is false for the first key and is set from
            // _pagePerClass after each key, so with a page per class the next key's first table
            // starts a new page while later tables of the same key follow on.
            var isFirst = false;
            foreach (var grouping in groupBy)
            {
                // Splits the sessions of a key into tables of up to three by index / 3, so seven
                // sessions give tables of 3, 3 and 1.
                foreach (var sessionGrids in grouping.Select((x, i) => new { SG = x, Index = i })
                    .GroupBy(x => x.Index / 3, x => x.SG.ses)
                    .Select(x => x.ToList()))
                {
                    if (isFirst)
                    {
                        section.AddPageBreak();
                        isFirst = false;
                    }

                    var contentTable = section.AddTable();
                    contentTable.Rows.Alignment = RowAlignment.Center;

                    // Each session takes five columns: a 0.25 cm margin, a 2.9 cm left cell, a
                    // 0.075 cm gap, a 2.9 cm right cell and a 0.25 cm margin, 6.375 cm per
                    // session.
                    foreach (var ses in sessionGrids)
                    {
                        contentTable.AddColumn(Unit.FromCentimeter(0.25));
                        contentTable.AddColumn(Unit.FromCentimeter(2.9));
                        contentTable.AddColumn(Unit.FromCentimeter(0.075));
                        contentTable.AddColumn(Unit.FromCentimeter(2.9));
                        contentTable.AddColumn(Unit.FromCentimeter(0.25));
                    }

                    // Headings start at column 1 and merge right over three more columns, so they
                    // span both grid cells and the gap but not the margins; the index moves by
                    // five for each session.
                    var columnIndex = 1;
                    var headerRow = contentTable.AddRow();
                    foreach (var ses in sessionGrids)
                    {
                        var headingParagraph = headerRow.Cells[columnIndex].AddParagraph(ses.Name);
                        headingParagraph.Format.Alignment = ParagraphAlignment.Center;
                        headingParagraph.Format.Font.Size = 10;
                        headingParagraph.Format.Font.Bold = true;
                        headingParagraph.Format.SpaceBefore = Unit.FromMillimeter(5);

                        headerRow.Cells[columnIndex].MergeRight = 3;

                        columnIndex = columnIndex + 5;
                    }

                    // Sessions not split by class contribute the single key string.Empty, and
                    // their whole grid is printed only in that block.
                    var classes = sessionGrids.SelectMany(s =>
                        s.Competitors.GroupBy(x => s.SplitGridByClass ? x.RaceClassCode : string.Empty).Select(x => x.Key)
                        ).Distinct().ToList();

                    var isFirstRow = true;
                    foreach (var raceClass in classes)
                    {
                        // Two empty rows separate consecutive class blocks, and none come before
                        // the first block.
                        if (!isFirstRow)
                        {
                            contentTable.AddRow();
                            contentTable.AddRow();
                        }
                        isFirstRow = false;

                        // Each session keeps only the competitors of the current class, or its
                        // whole field for the empty key when it is not split; a session without
                        // that class gets an empty list and therefore blank cells.
                        var sessionGroups = sessionGrids.Select(s => new
                        {
                            Session = s,
                            Competitors =
                                s.Competitors.Where(c => s.SplitGridByClass ? c.RaceClassCode == raceClass : raceClass == string.Empty).ToList()
                        }).ToList();

                        var maxGridSize = sessionGroups.SelectMany(x => x.Competitors).OrderByDescending(x => x.GridPosition).Select(x => x.GridPosition)
                            .FirstOrDefault();
                        // Positions appear to start at zero, so the count is max + 1: a maximum of
                        // 4 gives ceil(5 / 2) = 3 rows. No competitors gives no rows.
                        var maxRows = !sessionGroups.SelectMany(x => x.Competitors).Any() ? 0 : (int)Math.Ceiling((maxGridSize + 1) / 2.0);

                        // columnNumber counts grid rows from 1 and is passed to the helpers as the
                        // row.
                        for (var columnNumber = 1; columnNumber <= maxRows; columnNumber++)
                        {
                            // Each grid row becomes two table rows: the position labels above and
                            // the competitor text below.
                            var timeRow = contentTable.AddRow();
                            var nameRow = contentTable.AddRow();

                            // cellIndex is the first of the current session's five columns, so +1
                            // is its left cell and +3 its right cell.
                            var cellIndex = 0;
                            foreach (var sgs in sessionGroups)
                            {
                                var ses = sgs.Session;
                                var sdrs = sgs.Competitors;

                                var left = GetLeftCompetitor(sgs.Session, sdrs, columnNumber);
                                var right = GetRightCompetitor(sgs.Session, sdrs, columnNumber);

                                if (left != null)
                                {
                                    // The label uses the class grid position and shows the class
                                    // code only when the session is split by class.
                                    var posParagraph1 = timeRow.Cells[cellIndex + 1].AddParagraph(FormatPosition(left.ClassGridPosition, ses.SplitGridByClass ? left.RaceClassCode : string.Empty));
                                    posParagraph1.Format.Alignment = ParagraphAlignment.Center;
                                    posParagraph1.Format.Font.Size = 8;
                                    posParagraph1.Format.SpaceBefore = Unit.FromMillimeter(2);

                                    var leftText = AddTextToCell(doc, nameRow.Cells[cellIndex + 1], FormatCompetitor(ses.Groups.Count(), left), 9);
                                    leftText.Format.Alignment = ParagraphAlignment.Center;

                                    // Borders on the top and sides of this one cell, with none at
                                    // the bottom, leave the box open below.
                                    contentTable.SetEdge(cellIndex + 1, nameRow.Index, 1, 1, Edge.Top | Edge.Left | Edge.Right, BorderStyle.Single, 0.5, Colors.Black);
                                }

                                if (right != null)
                                {
                                    var posParagraph2 = timeRow.Cells[cellIndex + 3].AddParagraph(FormatPosition(right.ClassGridPosition, ses.SplitGridByClass ? right.RaceClassCode : string.Empty));
                                    posParagraph2.Format.Alignment = ParagraphAlignment.Center;
                                    posParagraph2.Format.Font.Size = 8;
                                    posParagraph2.Format.SpaceBefore = Unit.FromMillimeter(2);

                                    var rightText = AddTextToCell(doc, nameRow.Cells[cellIndex + 3], FormatCompetitor(ses.Groups.Count(), right), 9);
                                    rightText.Format.Alignment = ParagraphAlignment.Center;

                                    contentTable.SetEdge(cellIndex + 3, nameRow.Index, 1, 1, Edge.Top | Edge.Left | Edge.Right,
                                        BorderStyle.Single, 0.5, Colors.Black);
                                }

                                cellIndex = cellIndex + 5;
                            }

                        }
                    }
                    // KeepWith on the heading row is set to the number of rows after it, so
                    // MigraDoc tries to keep the whole table together on one page.
                    contentTable.Rows[0].KeepWith = contentTable.Rows.Count - 1;
                }
                isFirst = _pagePerClass;
            }

            return doc;
        }

        /// <summary>
        /// Picks by list order, not GridPosition: for grid row r, a grid type ending in R gives the
        /// right side the 1-based slot 2r-1, and any other type gives slot 2r. Skip with
        /// FirstOrDefault returns null past the end of the list.
        /// </summary>
        private SessionGridCompetitor GetRightCompetitor(SessionGrid sessionGrid, IEnumerable<SessionGridCompetitor> competitors, int row)
        {
            var rightIndex = (sessionGrid.GridType.EndsWith("R") ? row * 2 - 1 : row * 2);
            return competitors.Skip(rightIndex - 1).FirstOrDefault();
        }

        /// <summary>
        /// Mirrors GetRightCompetitor: a grid type ending in L puts the odd slot on the left, so
        /// row 2 takes the third competitor on the left and the fourth on the right.
        /// </summary>
        private SessionGridCompetitor GetLeftCompetitor(SessionGrid sessionGrid, IEnumerable<SessionGridCompetitor> competitors, int row)
        {
            var leftIndex = sessionGrid.GridType.EndsWith("L") ? row * 2 - 1 : row * 2;
            return competitors.Skip(leftIndex - 1).FirstOrDefault();
        }

        private static string FormatPosition(int position, string classCode)
        {
            // Position 0 prints as Pole; any other zero-based position is made one-based for
            // ToPosition, so position 2 passes 3.
            var pos = position == 0 ? "Pole" : (position + 1).ToPosition();

            // A blank class code leaves the label plain; otherwise the code is added in
            // parentheses.
            return string.IsNullOrWhiteSpace(classCode) ? pos : string.Format("{0} ({1})", pos, classCode);
        }

        /// <summary>
        /// Builds the number, an N for novices and the sub class, with the race class code before
        /// the sub class when the session has several groups, then the name, shortened when it is
        /// 15 characters or longer.
        /// </summary>
        private string FormatCompetitor(int numberOfGroups, SessionGridCompetitor rc)
        {
            var sb = new StringBuilder();
            sb.Append(rc.Number);
            if (rc.IsNovice)
            {
                sb.Append("N");
            }

            if (!string.IsNullOrWhiteSpace(rc.SubClass))
            {
                if (numberOfGroups > 1)
                {
                    sb.AppendFormat(" ({0}-{1})", rc.RaceClassCode, rc.SubClass);
                }
                else
                {
                    sb.AppendFormat(" ({0})", rc.SubClass);
                }
            }

            var name = rc.Name;
            var names = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Single-word names and names under 15 characters, spaces included, are printed as
            // given.
            if (names.Length == 1 || rc.Name.Length < 15)
            {
                name = rc.Name;
            }
            else
            {
                int number;
                var generation = string.Empty;
                string firstName;
                // A numeric first word is kept as a prefix, and the initial is taken from the next
                // word only when a further word follows; otherwise the first word gives the
                // initial.
                if (int.TryParse(names[0], out number))
                {
                    generation = names[0];
                    firstName = names.Length > 2 ? names[1].Substring(0, 1) : string.Empty;
                }
                else
                {
                    firstName = names[0].Substring(0, 1);
                }

                string lastName;
                // A final word under four characters is kept together with the word before it, so
                // "Firstname Lastname Jr" becomes "F Lastname Jr"; otherwise only the last word
                // remains, so "Firstname Middlename Lastname" becomes "F Lastname".
                if (names.Length > 2 && names.Last().Length < 4)
                {
                    lastName = string.Join(" ", names.Skip(names.Length - 2));
                }
                else
                {
                    lastName = names.Last();
                }

                // Trim drops the leading space left when there is no numeric prefix.
                name = string.Format("{0} {1} {2}", generation, firstName, lastName).Trim();
            }
            sb.AppendFormat(" {0}", name);

            return sb.ToString();
        }

        private void BuildTwoByTwoGrid(SessionGrid sg, Section resultsSection)
        {
        }

        private void BuildThreeByTwoGrid(SessionGrid ses, Section resultsSection)
        {
        }

        class TwoByTwoHeatSummary
        {
            public string Session1LeftHeader { get; set; }
            public string Session1Left { get; set; }
            public bool Session1LeftRemoved { get; set; }

            public string Session1RightHeader { get; set; }
            public string Session1Right { get; set; }
            public bool Session1RightRemoved { get; set; }

            public string Session2LeftHeader { get; set; }
            public string Session2Left { get; set; }
            public bool Session2LeftRemoved { get; set; }

            public string Session2RightHeader { get; set; }
            public string Session2Right { get; set; }
            public bool Session2RightRemoved { get; set; }

            public string Session3LeftHeader { get; set; }
            public string Session3Left { get; set; }
            public bool Session3LeftRemoved { get; set; }
            
            public string Session3RightHeader { get; set; }
            public string Session3Right { get; set; }
            public bool Session3RightRemoved { get; set; }
        }
    }
}

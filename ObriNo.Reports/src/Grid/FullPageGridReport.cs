/*
 * Builds a printable starting-grid sheet for an event with MigraDoc, one document section per
 * session grid. BuildDocument sets up each section's header, footer and margins.
 * BuildGridCompetitorList turns the session's cars into GridCompetitor entries, each with a
 * printed row number and a position within its class. One of three table builders, picked by the
 * prefix of the session's grid type, then walks those rows in order. For each grid row it adds a
 * pair of table rows (a small position header and a name row) and fills left, centre or right
 * slots by pole side. The printUpsideDown flag given to the constructor reverses the row order,
 * swaps the header and name rows, flips the borders and mirrors the pole side, so the sheet reads
 * correctly when the page is turned round.
 */
using ObriNo.Core.Extensions;
using ObriNo.Reports.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObriNo.Reports.Grid
{
    /// <summary>
    /// Covers one event and any number of session grids; its fields are set only in the constructor
    /// and are read while the document is built.
    /// </summary>
    public class FullPageGridReport : ReportBase
    {
        /// <summary>
        /// Which side of the printed page the pole car's slot appears on; the value already allows
        /// for upside-down printing.
        /// </summary>
        private enum PoleSide
        {
            Left = 0,
            Right = 1
        }

        private readonly Event _evt;
        /// <summary>
        /// Enumerated several times (count, first item and the section loop), so every pass needs
        /// to yield the same sessions.
        /// </summary>
        private readonly IEnumerable<SessionGrid> _sessions;
        /// <summary>
        /// When true, rows run from the back of the grid at the top of the page to the front at the
        /// bottom, each header sits below its name row, and the pole side is mirrored.
        /// </summary>
        private readonly bool _printUpsideDown;

        public FullPageGridReport(IPrintProcessor printProcessor, Event evt, IEnumerable<SessionGrid> sessions, bool printUpsideDown)
            : base(printProcessor)
        {
            _evt = evt;
            _sessions = sessions;
            _printUpsideDown = printUpsideDown;
        }

        protected override string FolderName
        {
            get
            {
                // Gives a date folder in yyyy-MM-dd form with a subfolder for the event name, both
                // passed through the base class's path cleaning.
                return CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));
            }
        }

        protected override string ReportName
        {
            get
            {
                // A single session is named after that session; any other count, including zero,
                // gives the generic full-sheet title.
                if (_sessions.Count() == 1)
                {
                    return string.Format("{0} Grid sheet", _sessions.First().Name);
                }

                return "Grid sheet (full)";
            }
        }

        protected override Document BuildDocument()
        {
            Document document = new Document
            {
                Info = { Title = this.ReportName }
            };

            // The page setup taken from the promoter's paper size is handed to each section
            // created in the loop below.
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            foreach (var ses in _sessions)
            {
                // A session counts as owner-driver if even one competitor is flagged; this turns
                // on the version badge in the header and the larger bottom margin.
                bool isOwnerDriver = ses.Competitors.Any(x => x.IsOwnerDriver);

                var section = CreateSection(document, pageSetup);
                var height = SetupGridHeader(section, ses, isOwnerDriver, _evt.GetReportHeaderHeight());
                SetupGridFooter(section, _evt, ses);

                // The header height returned by SetupGridHeader plus 3 mm becomes the top margin,
                // so the grid starts below the header; a change to the header layout must keep
                // that return value in step.
                section.PageSetup.TopMargin = Unit.FromMillimeter(height.Millimeter + 3);
                section.PageSetup.BottomMargin = Unit.FromCentimeter(isOwnerDriver ? 4.5 : 3.7);

                // Maps each class code to the lowest grid position any of its cars holds, so that
                // a split grid lays out the class with the front-most car first. Example: class B
                // on positions 1 and 4 and class A on 2 and 3 give B→1 and A→2, so B's cars come
                // first.
                var classOrder = ses.Competitors.GroupBy(x => x.RaceClassCode).ToDictionary(
                    x => x.Key,
                    x => x.Min(c => c.GridPosition));

                // Counts the distinct class codes; FormatNumberAndName uses this to decide whether
                // a subclass needs its class code in front.
                var numberOfGroups = classOrder.Count;
                // With only one class present, position labels leave out the class code even when
                // the session asks for a split grid.
                var splitByClass = ses.SplitGridByClass && classOrder.Count > 1;
                var competitors = BuildGridCompetitorList(ses, classOrder, numberOfGroups, splitByClass);

                var poleSide = CalculatePrintedPoleSide(ses);
                // Grid types are matched by prefix, so extra letters after it, such as an R read
                // by CalculatePrintedPoleSide, do not change the builder chosen; a type matching
                // none of the three prefixes gets a header and footer but no grid table.
                if (ses.GridType.StartsWith(Track.TwoByTwo))
                {
                    BuildTwoByTwoGrid(ses, section, competitors, splitByClass, poleSide, _printUpsideDown);
                }
                else if (ses.GridType.StartsWith(Track.ThreeByTwo))
                {
                    BuildThreeByTwoGrid(ses, section, competitors, splitByClass, poleSide, _printUpsideDown);
                }
                else if (ses.GridType.StartsWith(Track.ThreeByThree))
                {
                    BuildThreeByThreeGrid(ses, section, competitors, splitByClass, poleSide, _printUpsideDown);
                }
            }

            return document;
        }

        /// <summary>
        /// An R anywhere in the grid type, in either case, puts pole on the right, and printing
        /// upside down mirrors the answer. Example: an R type printed upside down gives Left,
        /// because turning the page round brings the left edge to the right.
        /// </summary>
        private PoleSide CalculatePrintedPoleSide(SessionGrid ses)
        {
            if (ses.GridType.ToUpper().Contains("R"))
            {
                return _printUpsideDown ? PoleSide.Left : PoleSide.Right;
            }

            return _printUpsideDown ? PoleSide.Right : PoleSide.Left;
        }

        /// <summary>
        /// Produces the cars in print order, each with a 1-based row number and a 0-based class
        /// position. Rows follow the grid type: a new row every 2 cars for two-by-two, rows of 3
        /// then 2 in each block of 5 for three-by-two, and every 3 cars for three-by-three. When
        /// the session splits by class, each class restarts its position count and one empty row
        /// number is left between classes.
        /// </summary>
        private List<GridCompetitor> BuildGridCompetitorList(SessionGrid ses, Dictionary<string, int> classOrder, int numberOfGroups, bool splitByClass)
        {
            IOrderedEnumerable<SessionGridCompetitor> sessionGridCompetitors;
            // Without splitting, cars run in plain grid position order and the class position is
            // simply the place in the whole grid.
            if (!ses.SplitGridByClass)
            {
                sessionGridCompetitors = ses.Competitors.OrderBy(rc => rc.GridPosition);
            }
            else
            {
                // Classes are ordered by their best grid position from classOrder, and the cars
                // within each class by grid position.
                sessionGridCompetitors = ses.Competitors.OrderBy(c => classOrder[c.RaceClassCode]).ThenBy(c => c.GridPosition);
            }

            string previousRaceClass = null;
            int classPosition = 0;
            int rowCount = 0;
            var competitors = new List<GridCompetitor>();

            foreach (var rc in sessionGridCompetitors)
            {
                // On entering a new class the count is bumped once more, except for the first
                // class, to leave an empty row number as a gap, and the class position restarts at
                // 0.
                if (ses.SplitGridByClass && rc.RaceClassCode != previousRaceClass)
                {
                    if (previousRaceClass != null)
                    {
                        rowCount++;
                    }

                    previousRaceClass = rc.RaceClassCode;
                    classPosition = 0;
                }

                // Example for two-by-two with class A of 3 cars and class B of 2: A positions 0
                // and 1 land on row 1 and position 2 on row 2; the switch to B bumps the count to
                // 3 (the gap), then B positions 0 and 1 land on row 4.
                if (ses.GridType.StartsWith(Track.TwoByTwo))
                {
                    if (classPosition % 2 == 0)
                    {
                        rowCount++;
                    }
                }
                else if (ses.GridType.StartsWith(Track.ThreeByTwo))
                {
                    // Positions 0, 3, 5, 8, 10 and so on open a row, so positions 0-2 of each
                    // block share a three-car row and 3-4 a two-car row; BuildThreeByTwoGrid
                    // places cars by this same split.
                    if (classPosition % 5 == 0 || classPosition % 5 == 3)
                    {
                        rowCount++;
                    }
                }
                else if (ses.GridType.StartsWith(Track.ThreeByThree))
                {
                    if (classPosition % 3 == 0)
                    {
                        rowCount++;
                    }
                }

                // FormattedName is built here, before any reordering, and its length later limits
                // how much team driver text fits.
                var gridRow = new GridCompetitor
                {
                    RowNumber = rowCount,
                    ClassPosition = classPosition,
                    FormattedName = FormatNumberAndName(rc, numberOfGroups),
                    Qualification = rc.Qualification,
                    RaceClassCode = rc.RaceClassCode,
                    TeamDriverName = rc.TeamDriverName
                };
                competitors.Add(gridRow);
                classPosition++;
            }

            // Upside-down printing walks the rows from the highest number down, but keeps class
            // position ascending within a row, so placing cars into slots by position works the
            // same way.
            if (_printUpsideDown)
            {
                competitors = competitors.OrderByDescending(c => c.RowNumber).ThenBy(c => c.ClassPosition).ToList();
            }

            return competitors;
        }

        /// <summary>
        /// Lays out two cars per grid row in five columns: a name and a qualification column for
        /// each car, with a narrow middle column for the Row label.
        /// </summary>
        private void BuildTwoByTwoGrid(SessionGrid ses, Section section, IEnumerable<GridCompetitor> competitors, bool splitByClass, PoleSide poleSide, bool printUpsideDown)
        {
            var gridTable = section.AddTable();
            gridTable.Style = "Table";
            gridTable.Rows.Alignment = RowAlignment.Center;
            AddColumn(gridTable, 5, ParagraphAlignment.Center);
            AddColumn(gridTable, 3, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.7, ParagraphAlignment.Center);
            AddColumn(gridTable, 5, ParagraphAlignment.Center);
            AddColumn(gridTable, 3, ParagraphAlignment.Center);

            // Adds one grid row as a pair of table rows and returns handles to its paragraphs. A
            // blank row (a gap between classes) gets neither the Row label nor the slot borders.
            var addGridRow = new Func<Table, int, bool, GridRow>((t, rowNo, blank) =>
            {
                var gridRow = new GridRow();

                var topRow = t.AddRow();
                var bottomRow = t.AddRow();

                // Keeps the header and name rows of a pair on the same page.
                topRow.KeepWith = 1;

                // Upside down, the header goes below the name row so that, with the page turned,
                // each position label still sits above its car.
                var headerRow = printUpsideDown ? bottomRow : topRow;
                var nameRow = printUpsideDown ? topRow : bottomRow;

                headerRow.Height = Unit.FromMillimeter(5);
                headerRow.Format.Font.Size = "8";

                // Each header spans its car's name and qualification columns.
                headerRow.Cells[0].MergeRight = 1;
                gridRow.LeftHeader = headerRow.Cells[0].AddParagraph();
                // Spacing swaps with the row order so that the 2 mm gap always falls on the
                // header's outer side, away from the name row.
                gridRow.LeftHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.LeftHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;
                gridRow.LeftHeader.Format.Alignment = ParagraphAlignment.Center;

                headerRow.Cells[3].MergeRight = 1;
                gridRow.RightHeader = headerRow.Cells[3].AddParagraph();
                gridRow.RightHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.RightHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;
                gridRow.RightHeader.Format.Alignment = ParagraphAlignment.Center;

                gridRow.LeftName = nameRow.Cells[0].AddParagraph();

                gridRow.LeftQual = nameRow.Cells[1].AddParagraph();
                gridRow.LeftQual.Format.Font.Size = "8";

                // Only rows that hold cars are numbered. rowNo is the row number from
                // BuildGridCompetitorList, so the numbers count the gap rows and may skip, for
                // example Row 2, a blank row, then Row 4.
                if (!blank)
                {
                    nameRow.Cells[2].AddParagraph(string.Format("Row {0}", rowNo)).Format.Font.Size = "10";
                }

                gridRow.RightName = nameRow.Cells[3].AddParagraph();

                gridRow.RightQual = nameRow.Cells[4].AddParagraph();
                gridRow.RightQual.Format.Font.Size = "8";

                if (!blank)
                {
                    // The border forms a box open on the header side: top, left and right on the
                    // name row when printed normally, or left, bottom and right when upside down.
                    // The name row is the last row added in the normal case and the one before it
                    // when upside down.
                    var gridEdge = printUpsideDown ? Edge.Left | Edge.Bottom | Edge.Right : Edge.Top | Edge.Left | Edge.Right;
                    var gridEdgeRow = t.Rows.Count - (printUpsideDown ? 2 : 1);

                    t.SetEdge(0, gridEdgeRow, 2, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                    t.SetEdge(3, gridEdgeRow, 2, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                }

                return gridRow;
            });

            GridRow gridRow = null;
            // Starting one step outside the range (0 normally, highest row plus 1 upside down)
            // makes the first step land on the first row. Upside down with no competitors, Max has
            // no elements and throws.
            var nextRow = printUpsideDown ? competitors.Max(x => x.RowNumber) + 1 : 0;
            foreach (var competitor in competitors)
            {
                // Every row number between the start and this car's row gets its own table row
                // pair, so gaps left by BuildGridCompetitorList become blank rows; later cars on
                // the same row skip the loop and write into the same gridRow.
                while (nextRow != competitor.RowNumber)
                {
                    // Upside down the walk counts down, matching the descending row order from
                    // BuildGridCompetitorList.
                    nextRow = printUpsideDown ? nextRow - 1 : nextRow + 1;
                    var isBlank = nextRow != competitor.RowNumber;
                    gridRow = addGridRow(gridTable, nextRow, isBlank);
                }

                // With left pole, even class positions (0, 2, 4, ...) go in the left slot; with
                // right pole, odd ones do. Example: with right pole, position 0 is not odd, so the
                // pole car goes in the right slot.
                if ((poleSide == PoleSide.Left && competitor.ClassPosition % 2 == 0) ||
                   (poleSide == PoleSide.Right && competitor.ClassPosition % 2 == 1))
                {
                    gridRow.LeftHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                    gridRow.LeftName.AddFormattedText(competitor.FormattedName);
                    AddTeamDriverName(competitor, gridRow.LeftName, competitor.FormattedName.Length);
                    gridRow.LeftQual.AddFormattedText(competitor.Qualification);
                }
                else
                {
                    gridRow.RightHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                    gridRow.RightName.AddFormattedText(competitor.FormattedName);
                    AddTeamDriverName(competitor, gridRow.RightName, competitor.FormattedName.Length);
                    gridRow.RightQual.AddFormattedText(competitor.Qualification);
                }
            }
        }

        private void AddTeamDriverName(GridCompetitor competitor, Paragraph paragraph, int nameAndNumberLength)
        {
            // The number-and-name text plus the team driver text is held to about 30 characters,
            // not counting the brackets and spaces. Example: a 20-character name leaves 10, so an
            // 18-character team driver name becomes its first 8 characters plus "..". Once the
            // name reaches 30 characters, only ".." is left.
            var maxNameLength = 30 - nameAndNumberLength;
            if (!string.IsNullOrWhiteSpace(competitor.TeamDriverName))
            {
                var teamDriverName = competitor.TeamDriverName.Length > maxNameLength ?
                    competitor.TeamDriverName.Substring(0, Math.Max(0, maxNameLength - 2)) + ".." :
                    competitor.TeamDriverName;

                // Four spaces separate the name from the smaller bracketed team driver text.
                paragraph.AddSpace(4);
                paragraph.AddFormattedText($"({teamDriverName})").Font.Size = 8;
            }
        }

        /// <summary>
        /// Lays out grid rows that alternate between three cars and two, over fourteen narrow
        /// columns so the slots of the two-car rows can sit offset from those of the three-car
        /// rows.
        /// </summary>
        private void BuildThreeByTwoGrid(SessionGrid ses, Section section, IEnumerable<GridCompetitor> competitors, bool splitByClass, PoleSide poleSide, bool printUpsideDown)
        {
            var gridTable = section.AddTable();
            gridTable.Style = "Table";
            gridTable.Rows.Alignment = RowAlignment.Center;
            AddColumn(gridTable, 2.9, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.3, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.8, ParagraphAlignment.Center);
            AddColumn(gridTable, 0.1, ParagraphAlignment.Right);
            AddColumn(gridTable, 1.3, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.8, ParagraphAlignment.Center);
            AddColumn(gridTable, 0.1, ParagraphAlignment.Right);
            AddColumn(gridTable, 1, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.8, ParagraphAlignment.Center);
            AddColumn(gridTable, 0.1, ParagraphAlignment.Right);
            AddColumn(gridTable, 1.3, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.8, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.1, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.8, ParagraphAlignment.Center);

            // Builds a two-car row. Each header spans five columns (1-5 and 7-11), each name spans
            // the first four of them with the qualification in the fifth, and the slot borders are
            // drawn on every such row.
            var addGridRowTopTwo = new Func<Table, GridRow>((t) =>
            {
                var gridRow = new GridRow();

                var topRow = t.AddRow();
                var bottomRow = t.AddRow();

                topRow.KeepWith = 1;

                var headerRow = printUpsideDown ? bottomRow : topRow;
                var nameRow = printUpsideDown ? topRow : bottomRow;

                headerRow.Height = Unit.FromMillimeter(5);
                headerRow.Format.Font.Size = "8";
                headerRow.Cells[1].MergeRight = 4;
                headerRow.Cells[7].MergeRight = 4;

                gridRow.LeftHeader = headerRow.Cells[1].AddParagraph();
                gridRow.LeftHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.LeftHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;

                gridRow.RightHeader = headerRow.Cells[7].AddParagraph();
                gridRow.RightHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.RightHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;

                nameRow.Cells[1].MergeRight = 3;
                gridRow.LeftName = nameRow.Cells[1].AddParagraph();
                gridRow.LeftName.Format.Alignment = ParagraphAlignment.Left;
                gridRow.LeftQual = nameRow.Cells[5].AddParagraph();
                gridRow.LeftQual.Format.Alignment = ParagraphAlignment.Right;

                nameRow.Cells[7].MergeRight = 3;
                gridRow.RightName = nameRow.Cells[7].AddParagraph();
                gridRow.RightName.Format.Alignment = ParagraphAlignment.Left;
                gridRow.RightQual = nameRow.Cells[11].AddParagraph();
                gridRow.RightQual.Format.Alignment = ParagraphAlignment.Right;

                var gridEdge = printUpsideDown ? Edge.Left | Edge.Bottom | Edge.Right : Edge.Top | Edge.Left | Edge.Right;
                var gridEdgeRow = t.Rows.Count - (printUpsideDown ? 2 : 1);

                t.SetEdge(1, gridEdgeRow, 5, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                t.SetEdge(7, gridEdgeRow, 5, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);

                return gridRow;
            });

            // Builds a three-car row with Left, Center and Right slots over columns 0-2, 4-8 and
            // 10-13. There is no blank flag, so gap rows get borders too, and neither row builder
            // prints a Row label.
            var addGridRowBottomTwo = new Func<Table, GridRow>((t) =>
            {
                var gridRow = new GridRow();

                var topRow = t.AddRow();
                var bottomRow = t.AddRow();

                topRow.KeepWith = 1;

                var headerRow = printUpsideDown ? bottomRow : topRow;
                var nameRow = printUpsideDown ? topRow : bottomRow;

                headerRow.Height = Unit.FromMillimeter(5);
                headerRow.Format.Font.Size = "8";
                headerRow.Cells[0].MergeRight = 2;
                headerRow.Cells[4].MergeRight = 4;
                headerRow.Cells[10].MergeRight = 3;

                gridRow.LeftHeader = headerRow.Cells[0].AddParagraph();
                gridRow.LeftHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.LeftHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;

                gridRow.CenterHeader = headerRow.Cells[4].AddParagraph();
                gridRow.CenterHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.CenterHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;

                gridRow.RightHeader = headerRow.Cells[10].AddParagraph();
                gridRow.RightHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.RightHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;

                nameRow.Cells[0].MergeRight = 1;
                gridRow.LeftName = nameRow.Cells[0].AddParagraph();
                gridRow.LeftName.Format.Alignment = ParagraphAlignment.Left;
                gridRow.LeftQual = nameRow.Cells[2].AddParagraph();
                gridRow.LeftQual.Format.Alignment = ParagraphAlignment.Right;

                nameRow.Cells[4].MergeRight = 2;
                gridRow.CenterName = nameRow.Cells[4].AddParagraph();
                gridRow.CenterName.Format.Alignment = ParagraphAlignment.Left;
                gridRow.CenterQual = nameRow.Cells[8].AddParagraph();
                gridRow.CenterQual.Format.Alignment = ParagraphAlignment.Right;

                nameRow.Cells[10].MergeRight = 2;
                gridRow.RightName = nameRow.Cells[10].AddParagraph();
                gridRow.RightName.Format.Alignment = ParagraphAlignment.Left;
                gridRow.RightQual = nameRow.Cells[13].AddParagraph();
                gridRow.RightQual.Format.Alignment = ParagraphAlignment.Right;

                var gridEdge = printUpsideDown ? Edge.Left | Edge.Bottom | Edge.Right : Edge.Top | Edge.Left | Edge.Right;
                var gridEdgeRow = t.Rows.Count - (printUpsideDown ? 2 : 1);

                t.SetEdge(0, gridEdgeRow, 3, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                t.SetEdge(4, gridEdgeRow, 5, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                t.SetEdge(10, gridEdgeRow, 4, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);

                return gridRow;
            });

            GridRow gridRow = null;
            // As in the other grids, rows are walked one number at a time toward each competitor's
            // row. A competitor's row takes the three-wide layout when its class position falls in
            // the first three of a five-car block, and the two-wide layout otherwise. This matches
            // BuildGridCompetitorList. Gap rows between classes keep the odd and even alternation.
            var nextRow = printUpsideDown ? competitors.Max(x => x.RowNumber) + 1 : 0;
            foreach (var competitor in competitors)
            {
                while (nextRow != competitor.RowNumber)
                {
                    nextRow = printUpsideDown ? nextRow - 1 : nextRow + 1;
                    if (nextRow == competitor.RowNumber ? competitor.ClassPosition % 5 < 3 : nextRow % 2 == 1)
                    {
                        gridRow = addGridRowBottomTwo(gridTable);
                    }
                    else
                    {
                        gridRow = addGridRowTopTwo(gridTable);
                    }
                }

                // Within each block of five, positions 0-2 fill the three-car row and 3-4 the
                // two-car row. Pole side decides where 0 and 3 go; 2 and 4 take the opposite side,
                // and 1 always takes the centre. Example: with right pole, positions 5, 6 and 7 go
                // right, centre and left.
                switch (competitor.ClassPosition % 5)
                {
                    case 0:
                        if (poleSide == PoleSide.Left)
                        {
                            gridRow.LeftHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.LeftName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.LeftName, competitor.FormattedName.Length);
                            gridRow.LeftQual.AddFormattedText(competitor.Qualification);
                        }
                        else
                        {
                            gridRow.RightHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.RightName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.RightName, competitor.FormattedName.Length);
                            gridRow.RightQual.AddFormattedText(competitor.Qualification);
                        }
                        break;
                    case 1:
                        gridRow.CenterHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                        gridRow.CenterName.AddFormattedText(competitor.FormattedName);
                        AddTeamDriverName(competitor, gridRow.CenterName, competitor.FormattedName.Length);
                        gridRow.CenterQual.AddFormattedText(competitor.Qualification);
                        break;
                    case 2:
                        if (poleSide == PoleSide.Left)
                        {
                            gridRow.RightHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.RightName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.RightName, competitor.FormattedName.Length);
                            gridRow.RightQual.AddFormattedText(competitor.Qualification);
                        }
                        else
                        {
                            gridRow.LeftHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.LeftName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.LeftName, competitor.FormattedName.Length);
                            gridRow.LeftQual.AddFormattedText(competitor.Qualification);
                        }
                        break;
                    // Position 3 only ever lands in a two-car row, which has no centre slot, so
                    // only left or right is used.
                    case 3:
                        if (poleSide == PoleSide.Left)
                        {
                            gridRow.LeftHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.LeftName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.LeftName, competitor.FormattedName.Length);
                            gridRow.LeftQual.AddFormattedText(competitor.Qualification);
                        }
                        else
                        {
                            gridRow.RightHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.RightName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.RightName, competitor.FormattedName.Length);
                            gridRow.RightQual.AddFormattedText(competitor.Qualification);
                        }
                        break;
                    case 4:
                        if (poleSide == PoleSide.Left)
                        {
                            gridRow.RightHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.RightName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.RightName, competitor.FormattedName.Length);
                            gridRow.RightQual.AddFormattedText(competitor.Qualification);
                        }
                        else
                        {
                            gridRow.LeftHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                            gridRow.LeftName.AddFormattedText(competitor.FormattedName);
                            AddTeamDriverName(competitor, gridRow.LeftName, competitor.FormattedName.Length);
                            gridRow.LeftQual.AddFormattedText(competitor.Qualification);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Lays out three cars per grid row in eight columns, with Row labels between the left and
        /// centre slots and between the centre and right slots.
        /// </summary>
        private void BuildThreeByThreeGrid(SessionGrid ses, Section section, IEnumerable<GridCompetitor> competitors, bool splitByClass, PoleSide poleSide, bool printUpsideDown)
        {
            var gridTable = section.AddTable();
            gridTable.Style = "Table";
            gridTable.Rows.Alignment = RowAlignment.Center;
            AddColumn(gridTable, 3.75, ParagraphAlignment.Center);
            AddColumn(gridTable, 2.4, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.25, ParagraphAlignment.Center);
            AddColumn(gridTable, 3.75, ParagraphAlignment.Center);
            AddColumn(gridTable, 2.4, ParagraphAlignment.Center);
            AddColumn(gridTable, 1.25, ParagraphAlignment.Center);
            AddColumn(gridTable, 2.75, ParagraphAlignment.Center);
            AddColumn(gridTable, 2.4, ParagraphAlignment.Center);

            // Uses the same pair-of-rows scheme as the two-by-two builder with a third slot; blank
            // rows again get no labels and no borders.
            var addGridRow = new Func<Table, int, bool, GridRow>((t, rowNo, blank) =>
            {
                var gridRow = new GridRow();

                var topRow = t.AddRow();
                var bottomRow = t.AddRow();

                topRow.KeepWith = 1;

                var headerRow = printUpsideDown ? bottomRow : topRow;
                var nameRow = printUpsideDown ? topRow : bottomRow;

                headerRow.Height = Unit.FromMillimeter(5);
                headerRow.Format.Font.Size = "8";
                headerRow.Cells[0].MergeRight = 1;

                gridRow.LeftHeader = headerRow.Cells[0].AddParagraph();
                gridRow.LeftHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.LeftHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;
                gridRow.LeftHeader.Format.Alignment = ParagraphAlignment.Center;

                headerRow.Cells[3].MergeRight = 1;
                gridRow.CenterHeader = headerRow.Cells[3].AddParagraph();
                gridRow.CenterHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.CenterHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;
                gridRow.CenterHeader.Format.Alignment = ParagraphAlignment.Center;

                headerRow.Cells[6].MergeRight = 1;
                gridRow.RightHeader = headerRow.Cells[6].AddParagraph();
                gridRow.RightHeader.Format.SpaceBefore = printUpsideDown ? 0 : Unit.FromMillimeter(2);
                gridRow.RightHeader.Format.SpaceAfter = printUpsideDown ? Unit.FromMillimeter(2) : 0;
                gridRow.RightHeader.Format.Alignment = ParagraphAlignment.Center;

                gridRow.LeftName = nameRow.Cells[0].AddParagraph();

                gridRow.LeftQual = nameRow.Cells[1].AddParagraph();
                gridRow.LeftQual.Format.Font.Size = "8";

                if (!blank)
                {
                    nameRow.Cells[2].AddParagraph(string.Format("Row {0}", rowNo)).Format.Font.Size = "10";
                }

                gridRow.CenterName = nameRow.Cells[3].AddParagraph();

                gridRow.CenterQual = nameRow.Cells[4].AddParagraph();
                gridRow.CenterQual.Format.Font.Size = "8";

                if (!blank)
                {
                    nameRow.Cells[5].AddParagraph(string.Format("Row {0}", rowNo)).Format.Font.Size = "10";
                }

                gridRow.RightName = nameRow.Cells[6].AddParagraph();

                gridRow.RightQual = nameRow.Cells[7].AddParagraph();
                gridRow.RightQual.Format.Font.Size = "8";

                if (!blank)
                {
                    var gridEdge = printUpsideDown ? Edge.Left | Edge.Bottom | Edge.Right : Edge.Top | Edge.Left | Edge.Right;
                    var gridEdgeRow = t.Rows.Count - (printUpsideDown ? 2 : 1);

                    // Each slot's border covers its name and qualification columns and leaves out
                    // the Row label columns.
                    t.SetEdge(0, gridEdgeRow, 2, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                    t.SetEdge(3, gridEdgeRow, 2, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                    t.SetEdge(6, gridEdgeRow, 2, 1, gridEdge, BorderStyle.Single, 0.5, Colors.Black);
                }

                return gridRow;
            });

            GridRow gridRow = null;
            var nextRow = printUpsideDown ? competitors.Max(x => x.RowNumber) + 1 : 0;
            foreach (var competitor in competitors)
            {
                while (nextRow != competitor.RowNumber)
                {
                    nextRow = printUpsideDown ? nextRow - 1 : nextRow + 1;
                    var isBlank = nextRow != competitor.RowNumber;
                    gridRow = addGridRow(gridTable, nextRow, isBlank);
                }

                // Left pole fills left, centre and right for positions 0, 1 and 2 of each three;
                // right pole mirrors this to right, centre and left. Example: with right pole,
                // position 5 (5 % 3 = 2) goes left.
                if ((poleSide == PoleSide.Left && competitor.ClassPosition % 3 == 0) ||
                    (poleSide == PoleSide.Right && competitor.ClassPosition % 3 == 2))
                {
                    gridRow.LeftHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                    gridRow.LeftName.AddFormattedText(competitor.FormattedName);
                    AddTeamDriverName(competitor, gridRow.LeftName, competitor.FormattedName.Length);
                    gridRow.LeftQual.AddFormattedText(competitor.Qualification);
                }
                else if (competitor.ClassPosition % 3 == 1)
                {
                    gridRow.CenterHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                    gridRow.CenterName.AddFormattedText(competitor.FormattedName);
                    AddTeamDriverName(competitor, gridRow.CenterName, competitor.FormattedName.Length);
                    gridRow.CenterQual.AddFormattedText(competitor.Qualification);
                }
                else
                {
                    gridRow.RightHeader.AddFormattedText(FormatPosition(competitor.ClassPosition + 1, splitByClass, competitor.RaceClassCode));
                    gridRow.RightName.AddFormattedText(competitor.FormattedName);
                    AddTeamDriverName(competitor, gridRow.RightName, competitor.FormattedName.Length);
                    gridRow.RightQual.AddFormattedText(competitor.Qualification);
                }
            }
        }

        /// <summary>
        /// Builds the car's label: its number, N for a novice, any subclass in brackets (with the
        /// class code in front when the session has more than one class), then the name. Example:
        /// car 12, a novice in class A with subclass 2 in a two-class session, gives "12N (A-2)"
        /// followed by a space and the name.
        /// </summary>
        private string FormatNumberAndName(SessionGridCompetitor rc, int numberOfGroups)
        {
            var sb = new StringBuilder();
            sb.Append(rc.Number);

            if (rc.IsNovice)
            {
                sb.Append("N");
            }

            var classCode = rc.RaceClassCode;
            var subClass = rc.SubClass;
            if (!string.IsNullOrWhiteSpace(subClass))
            {
                if (numberOfGroups > 1)
                {
                    sb.AppendFormat(" ({0}-{1})", classCode, subClass);
                }
                else
                {
                    sb.AppendFormat(" ({0})", subClass);
                }
            }

            sb.AppendFormat(" {0}", rc.Name);
            return sb.ToString();
        }

        /// <summary>
        /// Callers pass the 1-based position, so position 1 reads Pole and all others use the
        /// ToPosition extension; on a split grid the class code follows in brackets.
        /// </summary>
        private static string FormatPosition(int position, bool splitByClass, string classCode)
        {
            string pos = position == 1 ? "Pole" : position.ToPosition();

            if (!splitByClass)
            {
                return pos;
            }

            return string.Format("{0} ({1})", pos, classCode);
        }

        /// <summary>
        /// Builds the section's page header: the event header image, then a four-column table with
        /// the Grid heading, the session name and, for owner-driver sessions, a grey badge showing
        /// V and the grid version, between top and bottom rules.
        /// </summary>
        private Unit SetupGridHeader(Section resultsSection, SessionGrid session, bool isOwnerDriver, double? headerHeight)
        {
            var imageSize = SetupHeaderImage(resultsSection.Headers.Primary, _evt.GetEventReportHeaderImage(), headerHeight);

            var headerTable = resultsSection.Headers.Primary.AddTable();
            AddColumn(headerTable, 1.2, ParagraphAlignment.Left);
            AddColumn(headerTable, 13, ParagraphAlignment.Left);
            AddColumn(headerTable, 3.8, ParagraphAlignment.Right);
            AddColumn(headerTable, 1, ParagraphAlignment.Left);

            var row = headerTable.AddRow();
            var headingParagraph = AddTextToCell(resultsSection.Document, row.Cells[0], "Grid", 16, '…');
            headingParagraph.Format.Font.Color = HeadingColour;
            headingParagraph.Format.Font.Bold = true;

            var titleParagraph = AddTextToCell(resultsSection.Document, row.Cells[1], session.Name, 14, '…');
            titleParagraph.Format.SpaceBefore = Unit.FromMillimeter(0.5);
            titleParagraph.Format.Font.Bold = true;
            if (isOwnerDriver)
            {
                var ownerDriverTextFrame = row.Cells[3].AddTextFrame();

                ownerDriverTextFrame.Width = Unit.FromMillimeter(9);
                ownerDriverTextFrame.Height = Unit.FromMillimeter(7);
                ownerDriverTextFrame.FillFormat.Color = new Color(94, 94, 94);
                var ownerDriverText = ownerDriverTextFrame.AddParagraph($"V{session.GridVersion}");

                ownerDriverText.Format.Font.Color = Colors.White;
                ownerDriverText.Format.SpaceBefore = Unit.FromMillimeter(1);
                ownerDriverText.Format.Alignment = ParagraphAlignment.Center;
                ownerDriverText.Format.Font.Size = 12;
                ownerDriverText.Format.Font.Bold = true;
            }

            // The rules span all four columns of the single header row.
            headerTable.SetEdge(0, 0, 4, 1, Edge.Top | Edge.Bottom, BorderStyle.Single, 0.75, HRColour);

            // The returned height is the image height plus a fixed 2.13 cm; BuildDocument adds 3
            // mm to it to get the top margin.
            return Unit.FromCentimeter(imageSize.Centimeter + 2.13);
        }

        /// <summary>
        /// Handles to the paragraphs of one grid row's slots, filled in as cars are placed. The
        /// Center members are set only by the three-car row builders and stay null in two-car rows.
        /// </summary>
        private class GridRow
        {
            public Paragraph LeftHeader { get; set; }
            public Paragraph LeftName { get; set; }
            public Paragraph LeftQual { get; set; }
            public Paragraph CenterHeader { get; set; }
            public Paragraph CenterName { get; set; }
            public Paragraph CenterQual { get; set; }
            public Paragraph RightHeader { get; set; }
            public Paragraph RightName { get; set; }
            public Paragraph RightQual { get; set; }
        }

        /// <summary>
        /// One car as placed on the sheet. RowNumber is 1-based and counts the gap rows between
        /// classes; ClassPosition is 0-based within the class, or within the whole grid when the
        /// grid is not split.
        /// </summary>
        private class GridCompetitor
        {
            public int RowNumber { get; set; }
            public int ClassPosition { get; set; }
            public string FormattedName { get; set; }
            public string Qualification { get; set; }
            public string RaceClassCode { get; set; }
            public string TeamDriverName { get; set; }
        }
    }
}

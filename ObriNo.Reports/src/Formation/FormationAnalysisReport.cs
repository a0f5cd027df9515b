/*
 * For each session, builds a document that shows how the running order changed from the grid
 * across the timing-line passings of lap zero. BuildDocument gathers the passings as an ordered
 * list of (loop, lap, competitors in crossing order) and works out the set of non-starters. It
 * hands both to CreateChart and CreateTable. Each of those opens its own section or sections with
 * the standard header and the legend footer from SetupFooter. The chart plots positions through
 * SessionCompetitors and CompetitorPositionsBySector, and the table prints the running order per
 * line. Both colour a competitor by how many grid rows they gained, measured against others on the
 * same side of the grid.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes.Charts;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using RaceManagement.Core.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Reports.Extensions;

namespace ObriNo.Reports.Formation
{
    /// <summary>
    /// Works in two position schemes: the chart side uses 1-based grid positions
    /// (SessionCompetitors.Create), while CreateTable's own list holds 0-based indexes and adds one
    /// where it needs the 1-based value.
    /// </summary>
    public class FormationAnalysisReport : ReportBase
    {
        private readonly IEnumerable<Session> _sessions;
        private readonly Event _evt;

        private static readonly Color GridlineColour       = new Color(238, 238, 238);
        private static readonly Color ChartBorderColour    = new Color(238, 238, 238);
        private static readonly Color GridIndicatorBarColor= new Color(245,245,245);

        private static readonly Color OddGridColour        = new Color(224, 224, 224);
        private static readonly Color EvenGridColour       = new Color(224, 224, 224);
        /// <summary>
        /// Three to five row gains and place losses use these shades in the chart lines, the table
        /// cells and the footer legend alike, so changing one changes the legend's meaning
        /// everywhere.
        /// </summary>
        private static readonly Color LargeVariationColour = new Color(253,142,0);
        private static readonly Color NonStarter           = new Color(0xCC, 0xCC, 0xCC);
        private readonly Color PosBackgroundColour = new Color(82,82,82);
        private static readonly Color LostPlaces           = new Color(232,243,253);
        private static readonly Color ThreePositions       = new Color(253,220,137);
        private static readonly Color FourPositions        = new Color(255,127,0);
        private static readonly Color FivePositions        = new Color(255,16,0);


        /// <summary>
        /// The event is read from the first session only, and it supplies the folder, the paper
        /// size and the footer text; an empty sequence leaves it null.
        /// </summary>
        public FormationAnalysisReport(IPrintProcessor printProcessor, IEnumerable<Session> sessions)
            : base(printProcessor)
        {
            _sessions = sessions;
            _evt = sessions.Select(x => x.Event).FirstOrDefault();
        }

        /// <summary>
        /// Gives a folder of the event date as yyyy-MM-dd with the cleaned event name beneath it,
        /// the whole path cleaned again.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"),
            CleanFilenameString(_evt.Name)));

        protected override string ReportName
        {
            get
            {
                // Count() enumerates the sessions each time the name is read; only a single
                // session adds its FullName.
                if (_sessions.Count() != 1)
                    return "Formation Analysis";
                return $"{_sessions.First().FullName} Formation Analysis";
            }
        }

        protected override Document BuildDocument()
        {
            var doc = new Document
            {
                Info = { Title = ReportName }
            };

            PageSetup pageSetup = ConfigurePortraitReport(doc, _evt.Promoter.PaperSize);
            ConfigureStyles(doc);

            // Each session gets passings whose status is NoRecordNotStarted, or Valid on lap 0 (&&
            // binds tighter than ||, so the lap test applies only to Valid). Loops with no
            // competitors are dropped, and each loop becomes a tuple whose list is in crossing
            // order.
            foreach (var ses in _sessions)
            {
                //Get all of the laps in this session and order them - using the finish passing as vertical axis ordering:
                var laps = ses.GetSectorBySector(p =>
                        p.Status == PassingStatus.NoRecordNotStarted || p.Status == PassingStatus.Valid && p.LapNumber == 0)
                    .Where(s => s.CompetitorSectors.Any()).Select(s => (s.Loop, s.SessionLapNumber, s.CompetitorSectors.ToList())).ToList();
                // Trailing loops after the last finish line are removed, so the last column is
                // always a finish; if no finish exists, the list empties and the chart and table
                // show only headers.
                while (laps.Count > 0 && !laps[laps.Count - 1].Loop.IsFinish)
                {
                    laps.RemoveAt(laps.Count - 1);
                }

                // Non-starters are the competitors with no Valid end passing, and this also
                // covers those with no laps.
                var nonStarters = new HashSet<int>(ses.ActiveRaceCompetitors
                    .Where(rc => (ses.GetLapsForCompetitor(rc)?.Count(l => l.EndPassing?.Status == PassingStatus.Valid) ?? 0) == 0)
                        .Select(rc => rc.Id));

                // Chart first, then table, so each session's pages come in that order and sessions
                // follow one another in input order.
                CreateChart(doc, pageSetup, ses, laps, nonStarters);
                CreateTable(doc, pageSetup, ses, laps, nonStarters);
            }

            return doc;
        }

        private void CreateChart(Document doc, PageSetup pageSetup, Session ses, List<(Loop Loop, int SessionLapNumber, List<CompetitorSector> competitors)> laps, HashSet<int> nonStarters)
        {
            // The chart may drop a final start loop (see RemoveStartPassingIfSectors), while the
            // table keeps the full list.
            var filteredLaps = RemoveStartPassingIfSectors(laps);

            // Position index 0 is the grid and index k is the k-th filtered lap, which matches the
            // x labels built below.
            var competitors = SessionCompetitors.Create(ses.ActiveRaceCompetitors, filteredLaps, nonStarters);

            var section = CreateSection(doc, pageSetup);
            var headerHeight = SetupStandardHeader(section, ses.Event, ses.FullName,
                "Formation analysis", ses.Event.GetReportHeaderHeight());
            SetupFooter(section, ses.Event);
            // The top margin equals the header height that SetupStandardHeader returns, so the
            // body starts below the header.
            section.PageSetup.TopMargin = headerHeight;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            // With no laps, the section keeps only its header and footer and gets no chart.
            if (filteredLaps.Count == 0)
                return;

            // A text frame aligned to the margin lets the chart sit at the left edge and flow
            // through the page contents.
            var textFrame = section.AddTextFrame();
            textFrame.WrapFormat.Style                  = WrapStyle.Through;
            textFrame.RelativeHorizontal = RelativeHorizontal.Margin;
            textFrame.RelativeVertical = RelativeVertical.Margin;
            textFrame.Left = Unit.Zero;

            var chart = textFrame.AddChart(ChartType.Line);
            // Fewer laps get wider columns: 4 laps give 4 × 3 = 12 cm, 7 laps give 14 cm and 10
            // laps give 15 cm.
            var widthLapFactor = filteredLaps.Count < 6
                ? 3
                : filteredLaps.Count < 9
                    ? 2
                    : 1.5;
            chart.Width                          = Unit.FromCentimeter(filteredLaps.Count * widthLapFactor);
            // Height is half a centimetre per competitor in the fullest lap. A session with no
            // timing lines gets no chart, so there is always at least one lap here.
            chart.Height                         = Unit.FromCentimeter((filteredLaps.Max(l => l.competitors.Count) / 2.0));

            var xSeries = chart.XValues.AddXSeries();

            // There is one label per PositionBySector slot, "Grid" and then "F{lap} {loop}" for
            // each lap, so data points and categories line up by index.
            var labels = new[] { "Grid" }.Concat(filteredLaps.Select(l => $"F{l.SessionLapNumber} {l.Loop}")).ToArray();
            // A final start loop that survived filtering is labelled "Start" instead of its lap
            // and loop text.
            if(labels.Length > 1 && filteredLaps.Count > 0 && filteredLaps[filteredLaps.Count - 1].Loop.IsStart)
            {
                labels[labels.Length - 1] = "Start";
            }
            xSeries.Add(labels);

            // Grid positions here are 1-based, so the highest value equals the field size, and 1
            // is used when the field is empty.
            var maxGridPosition = competitors.Count == 0 ? 1 : competitors.Max(c => c.GridPosition);
            
            // First series will be the grid position indicator
            var osbSeries = chart.SeriesCollection.AddSeries();
            // A single pale column at the Grid category, as tall as the highest grid position,
            // shades the grid slot behind the lines.
            osbSeries.ChartType = ChartType.Column2D;
            osbSeries.FillFormat.Color = GridIndicatorBarColor;
            osbSeries.LineFormat.Color = GridIndicatorBarColor;
            osbSeries.Add(new double[]{maxGridPosition});
            osbSeries.HasDataLabel = false;

            

            // Every competitor starts with one entry for the grid, so more than one entry means
            // they appear in at least one lap.
            var filteredCompetitors = competitors.Where(c => c.PositionBySector.Count > 1);
             
            foreach (var competitor in filteredCompetitors)
            {
                // Both parity colours hold the same grey, so only the dash style tells the two
                // sides of the grid apart.
                var colour = competitor.GridPosition % 2 == 0 ? OddGridColour : EvenGridColour;
                DashStyle dashStyle = competitor.GridPosition % 2 == 0 ? DashStyle.Dash : DashStyle.SquareDot;

                // Gains are measured at the last filtered lap, because the index equals the lap
                // count and index 0 is the grid. Non-starters give null, which fails every
                // comparison below and keeps the grey line.
                var startGainLoss = GetStartGainLoss(competitor, competitors, filteredLaps.Count, nonStarters);
                // Exactly 3 gives ThreePositions, 4 gives FourPositions, and 5 or more gives
                // FivePositions; fewer than 3 leaves the parity colour.
                if(startGainLoss >= 3)
                {
                    if (startGainLoss == 3)
                        colour = ThreePositions;
                    else if (startGainLoss == 4)
                        colour = FourPositions;
                    else
                        colour = FivePositions;
                }

                // Series are added in descending grid order because SessionCompetitors holds its
                // list that way.
                var series = chart.SeriesCollection.AddSeries();
                foreach(var pos in competitor.PositionBySector)
                {
                    if(pos.HasValue)
                    {
                        // Positions are flipped so the leader plots highest: with 20 competitors,
                        // P1 plots as 20 and P20 as 1.
                        series.Add(competitors.Count + 1 - pos.Value);
                    }
                    else
                    {
                        // A missing position at a lap leaves a gap in the line rather than a zero.
                        series.AddBlank();
                    }
                }
                series.MarkerStyle = MarkerStyle.None;
                series.MarkerForegroundColor = colour;
                series.MarkerSize = Unit.FromMillimeter(0.4);
                series.LineFormat.Color = colour;
                // Significant gainers get a solid line, so they stand out from the dashed lines.
                series.LineFormat.DashStyle = startGainLoss >= 3 ? DashStyle.Solid : dashStyle;
                series.LineFormat.Width = Unit.FromMillimeter(0.4);
                // The legend name is the number and then the name.
                series.Name = $"{competitor.Number} {competitor.Name}";
            }

            chart.XAxis.MajorTickMark               = TickMarkType.Outside;
            chart.XAxis.TickLabels.Font.Size        = 6;
            
            chart.YAxis.MajorTickMark               = TickMarkType.Outside;
            // Ticks every 1 unit put one gridline on each position.
            chart.YAxis.MajorTick                   = 1;
            chart.YAxis.HasMajorGridlines           = true;
            chart.YAxis.LineFormat.Color            = GridlineColour;
            chart.YAxis.MajorGridlines.LineFormat.Color     = GridlineColour;
            chart.YAxis.MajorGridlines.LineFormat.Width     = Unit.FromMillimeter(0.1);
            chart.YAxis.TickLabels.Font.Size        = 6;
            

            chart.PlotArea.LineFormat.Color          = ChartBorderColour;

            
        }

        /// <summary>
        /// Drops the final entry only when it is a start loop and the one before it is not; one or
        /// zero laps pass through unchanged, and the list is copied only when trimmed.
        /// </summary>
        private List<(Loop Loop, int SessionLapNumber, List<CompetitorSector> competitors)> RemoveStartPassingIfSectors(List<(Loop Loop, int SessionLapNumber, List<CompetitorSector> competitors)> laps)
        {
            if (laps.Count > 1 && laps[laps.Count - 1].Loop.IsStart && !laps[laps.Count - 2].Loop.IsStart)
            {
                return laps.Take(laps.Count - 1).ToList();
            }

            return laps;
        }

        /// <summary>
        /// Formats a gain as "DNS" for null, as the plain number for zero or a loss, and with a
        /// leading + for a gain, so 2 gives "+2" and -1 gives "-1".
        /// </summary>
        private string FormatGainLoss(int? gainLoss)
        {
            if (!gainLoss.HasValue)
                return "DNS";

            if (gainLoss.Value <= 0)
                return gainLoss.ToString();

            return $"+{gainLoss.Value}";
        }

        /// <summary>
        /// Compares the competitor's rank by grid among the same side with their rank by position
        /// at the given index. A null position gives null. For example, third on its side of the
        /// grid and first on that side at the index gives 3 - 1 = 2.
        /// </summary>
        private int? GetGainLoss(CompetitorPositionsBySector competitor, int startLapIndex, SessionCompetitors competitors)
        {
            var startPosition = competitor.GetPosition(startLapIndex);
            if (!startPosition.HasValue)
                return null;

            var gridSide = competitor.GridPosition % 2;

            var competitorsOnGridSide = competitors.Where(c => c.GridPosition % 2 == gridSide).ToList();
            var startGridPosition =
                competitorsOnGridSide.Where(c => c.GridPosition < competitor.GridPosition).Count() + 1;
            var startRacePosition = competitorsOnGridSide
                .Where(c => c.GetPosition(startLapIndex) < startPosition).Count() + 1;

            return startGridPosition - startRacePosition;
        }

        /// <summary>
        /// Returns the grid rows gained at the given index. It is null for a null competitor or a
        /// non-starter, and 0 when the competitor has no position there.
        /// </summary>
        private static int? GetStartGainLoss(CompetitorPositionsBySector competitor, SessionCompetitors competitors, int startLoopIndex, HashSet<int> nonStarters)
        {
            //OnGridGainLoss is: (Grid Number Order) - (# above on grid with a start position) - (Start position order - counting non-starters as above)

            if(competitor == null || nonStarters.Contains(competitor.Id))
                return null;

            // gridPos is 1-based here, so ceil(gridPos / 2) is the competitor's grid row: 1 and 2
            // give row 1, and 7 gives row 4.
            var gridPos = competitor.GridPosition;

            //Build list of results for:
            // * (isNonstarter, isAboveOnGrid, isOnSameSideOfGrid, StartPosition)
            var oSComp = competitors.Select(ac => (isNonStarter: nonStarters.Contains(ac.Id), isAboveOnGrid: ac.GridPosition < gridPos,
                            isOnSameSideOfGrid: (competitor.GridPosition % 2) == (ac.GridPosition % 2), startPosition: ac.GetPosition(startLoopIndex)))
                .ToList();
            
            // Rows are built before this check, so they cover every competitor even when the
            // result is 0.
            var startPos = competitor.GetPosition(startLoopIndex);
            if (!startPos.HasValue)
                return 0;

            // This is the competitor's 1-based rank among starters on the same side at the index;
            // null positions never count as ahead.
            int startRacePosition = oSComp.Where(c => !c.isNonStarter && c.isOnSameSideOfGrid && c.startPosition < startPos).Count() + 1;
            // Each same-side non-starter gridded ahead lifts the competitor one place without any
            // overtaking, so it is subtracted from the expected row.
            int nonStarterUp = oSComp.Where(c => c.isNonStarter && c.isOnSameSideOfGrid && c.isAboveOnGrid).Count();
            // For example, grid 7 is row 4; with one same-side non-starter ahead and two same-side
            // starters ahead at the index, the result is 4 - 1 - 3 = 0.
            return (int)System.Math.Ceiling(gridPos/2.0) - nonStarterUp - startRacePosition;
        }

        /// <summary>
        /// Uses the same threshold of 3 rows as the chart's highlight; a null gain compares false.
        /// </summary>
        private bool HasSignificantGain(CompetitorPositionsBySector competitor, SessionCompetitors competitors, int startLoopIndex, HashSet<int> nonStarters)
        {
            var startGainLoss = GetStartGainLoss(competitor, competitors, startLoopIndex, nonStarters);
            return startGainLoss >= 3;
        }

        private void CreateTable(Document doc, PageSetup pageSetup, Session ses, List<(Loop Loop, int SessionLapNumber, List<CompetitorSector>)> laps, HashSet<int> nonStarters)
        {
           
            // Each page holds at most 18 lap columns beside the grid column.
            const int CHUNK_SIZE = 18;
            // The loop steps by the number of columns actually drawn (rChunk), not by CHUNK_SIZE,
            // so columns trimmed from a page's end start the next page.
            for (var i = 0; i < laps.Count;)
            {
                var chunk = laps.Skip(i).Take(CHUNK_SIZE).ToList();
                if (chunk.Count == 0)
                    break;

                //remove all lines at end until we hit a finish line or we reach zero 
                while (chunk.Count > 0 && !chunk.Last().Loop.IsFinish)
                {
                    // Trimming makes every page end on a finish line; a chunk with no finish stops
                    // the table.
                    chunk.RemoveAt(chunk.Count - 1);
                }

                if (chunk.Count == 0)
                    break;

                var rChunk = chunk.Count;

                // When any loop in the page is a sector, lap numbers get their own heading row and
                // loop names go in the row beneath.
                bool hasStart = chunk.Any(l => l.Loop.IsSector);

                var table = CreatePage(doc, pageSetup, ses);
                table.TopPadding = Unit.Zero;
                table.BottomPadding = Unit.Zero;

                // Column 0 holds the row's position number, column 1 the grid, and columns 2
                // onward one lap each, so chunk.Count + 1 narrow columns follow it.
                table.AddColumn(Unit.FromMillimeter(5));
                for (var j = 0; j <= chunk.Count; j++)
                {
                    table.AddColumn(Unit.FromMillimeter(9));
                }

                // The lap row exists only when sectors are present; the loop below reads it only
                // under the same hasStart test.
                Row lapHeadingRow = null;
                if (hasStart)
                {
                    lapHeadingRow = table.AddRow();
                    lapHeadingRow.HeadingFormat = true;
                }

                var loopHeadingRow = table.AddRow();
                loopHeadingRow.HeadingFormat = true;
                loopHeadingRow.Format.Alignment = ParagraphAlignment.Center;

                // Starting at -1 lets lap 0 open the first lap heading.
                int lastLapRendered = -1;
                int iLap = 0;
                Cell lapHeading = null;
                // "Grid" always goes in the lower heading row, whether or not a lap row exists.
                loopHeadingRow.Cells[1].AddParagraph("Grid");
                foreach(var lap in chunk)
                {
                    // Lap columns start at index 2, after the position and grid columns.
                    var curCell = iLap + 2;

                    if (hasStart)
                    {
                        // Render lap heading if it is on the current lap
                        if (lap.SessionLapNumber > lastLapRendered)
                        {
                            // A new lap number starts a heading cell with a left border on both
                            // heading rows, marking the lap boundary.
                            lapHeading = lapHeadingRow.Cells[curCell];
                            lapHeading.AddParagraph($"F{lap.SessionLapNumber}");
                            lapHeading.Format.Alignment = ParagraphAlignment.Center;
                            lastLapRendered = lap.SessionLapNumber;

                            SetLeftBorder(lapHeadingRow.Cells[curCell]);
                            SetLeftBorder(loopHeadingRow.Cells[curCell]);
                        }
                        else
                        {
                            // Later loops of the same lap widen the open heading instead, which
                            // relies on laps being ordered by lap number.
                            lapHeading.MergeRight++;
                        }

                        // render column heading
                        loopHeadingRow.Cells[curCell].AddParagraph(lap.Loop.ToString());
                    }
                    else
                    {
                        // render column heading
                        loopHeadingRow.Cells[curCell].AddParagraph(lap.SessionLapNumber.ToString());
                        // Without sectors, every column is a lap and carries its own left border.
                        SetLeftBorder(loopHeadingRow.Cells[curCell]);
                    }

                    iLap++;
                }

                
                // Add border below heading
                table.SetEdge(0, table.Rows.Count - 1, table.Columns.Count, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

                // sorted laps
                var changeOnLap = Enumerable.Range(1, chunk.Count).Select(_ => 1).ToArray();
                // Two counters per lap column, one for each side of the grid, both starting at 1.
                // Rows are walked in crossing order, so post-incrementing gives each competitor's
                // 1-based rank among their own side in that column.
                var totalLapsChanged = Enumerable.Range(1, chunk.Count).Select(_ => 1).ToArray();

                // GridPosition in this list is the 0-based index after sorting by grid, not the
                // stored value.
                var compByGridPosition = ses.ActiveRaceCompetitors.OrderBy(rc => rc.GridPosition).Select((c, gp) =>
                    new
                    {
                        c.Id,
                        c.CompetitorNumber,
                        c.CompetitorName,
                        GridPosition = gp
                    }).ToList();

                var comps = compByGridPosition.ToDictionary(c => c.Id, c => new CompetitorPositionsBySector(c.Id, c.CompetitorNumber, c.CompetitorName, c.GridPosition));
                
                // render rows
                var numRows = Math.Max(compByGridPosition.Count, chunk.Max(l => l.Item3.Count));

                // There are enough rows for whichever is longer, the entry list or the longest
                // lap, so no crossing is cut off.
                for(var iRow = 0; iRow < numRows; iRow++)
                {
                    var row = table.AddRow();

                    row.Format.LineSpacingRule = LineSpacingRule.Single;
                    // Fixed small row height and zero spacing keep many competitors on one page.
                    row.Height = Unit.FromMillimeter(2.5);
                    row.Format.LineSpacing = Unit.Zero;
                    row.Format.Font.Size = 9;
                    row.Format.Alignment = ParagraphAlignment.Center;
                    row.Format.SpaceBefore = 0;
                    row.Format.SpaceAfter = 0;
                    
                    var posCell = row.Cells[0];
                    posCell.Shading.Color = PosBackgroundColour;
                    posCell.Format.Font.Color = Colors.White;
                    posCell.Format.Font.Size = 6;
                    posCell.VerticalAlignment = VerticalAlignment.Center;
                    // The position column numbers rows from 1 through ToPosition, independent of
                    // who is in the row.
                    posCell.AddParagraph((iRow + 1).ToPosition());

                    var comp = iRow < compByGridPosition.Count ? compByGridPosition[iRow] : null;
                    if(comp != null)
                    {
                        row.Cells[1].AddParagraph(comp.CompetitorNumber);
                        // gridParity turns the 0-based index into a 1-based grid position.
                        var gp = comp.GridPosition;
                        var gridParity = gp + 1;
                        // If GridType ends in "L", odd 1-based positions align left and even ones
                        // right; otherwise it is the reverse. So position 1 is left for an "L"
                        // grid and right for any other, laying the grid out as two sides.
                        row.Cells[1].Format.Alignment = ((ses.Track.GridType.EndsWith("L") ? gridParity % 2== 1 : gridParity % 2 ==0) ? ParagraphAlignment.Left : ParagraphAlignment.Right);
                        // Non-starters are greyed in the grid column only; they can still appear
                        // in lap columns if they crossed a line.
                        if (nonStarters.Contains(comp.Id))
                        {
                            row.Cells[1].Shading.Color = NonStarter;
                        }
                        SetLeftBorder(row.Cells[1]);
                    }

                    // Lap cells start at column 2, matching the heading layout.
                    var iCol = 2;
                    foreach (var lap in chunk)
                    {
                        // Beyond the end of a lap's list the cell is left empty, which happens
                        // when laps have different numbers of crossings.
                        var competitor = lap.Item3.Count > iRow ? lap.Item3[iRow] : default;
                        if (lap.Item3.Count > iRow)
                        {
                            row.Cells[iCol].AddParagraph(competitor.CompetitorNumber);
                            
                            //Get the competitor, set the background:
                            var cs = compByGridPosition.FirstOrDefault(c => c.Id == competitor.RaceCompetitorId);
                            // Competitors not in the active list are still printed but centred,
                            // with no side and no shading.
                            if (cs != null)
                            {
                                //Alignment
                                var gpp = cs.GridPosition + 1;
                                // This uses the same side rule as the grid column, so a competitor
                                // stays on their grid side across every lap column.
                                var alignment = ((ses.Track.GridType.EndsWith("L") ? gpp % 2 == 1 : gpp % 2 ==0) ? ParagraphAlignment.Left : ParagraphAlignment.Right);

                                row.Cells[iCol].Format.Alignment = alignment;

                                //Position Changes
                                int NonstarterOffsetAbove = compByGridPosition.Where(c => nonStarters.Contains(c.Id)
                                                                               && c.GridPosition < gpp
                                                                               && (cs.GridPosition % 2) == (c.GridPosition % 2)
                                        ).Count();

                                int colToUpdate;
                                // Right-aligned competitors advance the first counter and
                                // left-aligned ones the second, so ranks are kept per side.
                                if (alignment != ParagraphAlignment.Left)
                                    colToUpdate = totalLapsChanged[iCol - 2]++;
                                else
                                    colToUpdate = changeOnLap[iCol - 2]++;

                                // It is the same sum as GetStartGainLoss, but here the rank comes
                                // from the per-side counter. For example, grid 9 is row 5 and
                                // ranked first on its side gives 5 - 0 - 1 = 4, shaded
                                // FourPositions.
                                var overallGridChange = (int) System.Math.Ceiling(gpp / 2.0) - NonstarterOffsetAbove - colToUpdate;


                                // Shading happens only for a loss or a gain of three rows or more;
                                // 0 to 2 leaves the cell plain.
                                var backgroundColour= GetBackgroundColour(overallGridChange );
                                if (backgroundColour.HasValue)
                                    row.Cells[iCol].Shading.Color = backgroundColour.Value;
                            }
                            else
                            {
                                row.Cells[iCol].Format.Alignment = ParagraphAlignment.Center;
                            }

                            if(iCol > 1)
                                SetLeftBorder(row.Cells[iCol]);
                        }
                        iCol++;
                    }
                }

                // i moves past the columns drawn; if the trim left nothing, the loop has already
                // broken, so i always advances.
                i += rChunk;
            }
        }

        /// <summary>
        /// Any negative value is a loss; 3 and 4 have their own shades, 5 and above share one, and
        /// 0 to 2 give null.
        /// </summary>
        private Color? GetBackgroundColour(int placesGained)
        {
            if (placesGained < 0)
                return LostPlaces;

            if (placesGained == 3)
                                return ThreePositions;
                            else if (placesGained == 4)
                                return FourPositions;
                            else if (placesGained >= 5)
                                return FivePositions;

            return null;
        }

        /// <summary>
        /// Each table page is a new section with the same header, footer and margins as the chart
        /// section, so every chunk starts on a fresh page.
        /// </summary>
        private Table CreatePage(Document doc, PageSetup pageSetup, Session ses)
        {
            var section = CreateSection(doc, pageSetup);
            var headerHeight = SetupStandardHeader(section, ses.Event, ses.FullName,
                "Formation analysis", ses.Event.GetReportHeaderHeight());
            SetupFooter(section, ses.Event);
            section.PageSetup.TopMargin = headerHeight;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            return section.AddTable();
        }

        /// <summary>
        /// Index 0 of PositionBySector is the grid position and later indexes are running positions
        /// at each lap; null marks a lap the competitor did not appear in.
        /// </summary>
        class CompetitorPositionsBySector
        {
            public CompetitorPositionsBySector(int id, string number, string name, int gridPosition)
            {
                Id = id;
                Number = number;
                Name = name;
                GridPosition = gridPosition;
                // It starts with one entry, so GetPosition(0) always returns the grid position.
                PositionBySector = new List<int?>{gridPosition};
            }

            public int Id { get; }
            public string Number { get; }
            public string Name { get; }
            public List<int?> PositionBySector { get; }
            public int GridPosition { get; }

            public void SetPosition(int sectorIndex, int position)
            {
                // Gaps are filled with nulls, so setting index 3 on a one-entry list gives [grid,
                // null, null, position].
                while(PositionBySector.Count <= sectorIndex)
                {
                    PositionBySector.Add(null);
                }

                PositionBySector[sectorIndex] = position;
            }

            public int? GetPosition(int sectorIndex)
            {
                // An index past the end returns null rather than throwing, so callers can ask
                // about any lap.
                if(sectorIndex >= PositionBySector.Count)
                {
                    return null;
                }

                return PositionBySector[sectorIndex];
            }

            /// <summary>
            /// Flips positions so the leader scores highest and carries the last value over gaps.
            /// With 10 competitors, [3, null, 2] becomes [8, 8, 9].
            /// </summary>
            public double[] GetSeries(int totalCompetitors)
            {
                var series = new double[PositionBySector.Count];

                // Index 0 always has a value, so the starting 0 is never written out.
                double carryForward = 0;

                var i = 0;
                foreach(var pos in PositionBySector)
                {
                    var position = pos.HasValue ? totalCompetitors + 1 - pos.Value : carryForward;
                    series[i++] = position;
                    carryForward = position;
                }

                return series;
            }
        }

        /// <summary>
        /// Holds one CompetitorPositionsBySector per active competitor, in descending grid order,
        /// and enumerates them in that order.
        /// </summary>
        private class SessionCompetitors : IEnumerable<CompetitorPositionsBySector>
        {
            private readonly List<CompetitorPositionsBySector> _orderedCompetitors;

            private SessionCompetitors(List<CompetitorPositionsBySector> orderedCompetitors)
            {
                _orderedCompetitors = orderedCompetitors;
            }

            /// <summary>
            /// Grid positions become 1-based ranks after sorting by the stored GridPosition, so
            /// gaps or duplicates in the stored values are compacted.
            /// </summary>
            public static SessionCompetitors Create(IList<RaceCompetitor> activeRaceCompetitors, List<(Loop Loop, int SessionLapNumber, List<CompetitorSector>)> laps, HashSet<int> nonStarters)
            {
                var competitors = activeRaceCompetitors.OrderBy(rc => rc.GridPosition)
                    .Select((c, gp) => new
                    {
                        c.Id,
                        c.CompetitorNumber,
                        c.CompetitorName,
                        GridPosition = gp + 1
                    }).ToList()
                    .Select(c => new CompetitorPositionsBySector(c.Id, c.CompetitorNumber, c.CompetitorName, c.GridPosition))
                    .OrderByDescending(x => x.GridPosition)
                    .ToList();

                // Ids must be unique here, since ToDictionary throws on a duplicate.
                var competitorsById = competitors.ToDictionary(c => c.Id, c => c);

                // Lap slots start at 1 because slot 0 is the grid.
                var curPos = 1;

                foreach (var (_, _, csl) in laps)
                {
                    // The position is the 1-based place in the lap's crossing order.
                    var curPosition = 1;
                    foreach (var csr in csl)
                    {
                        // Ids outside the active list are skipped but still take a place, so later
                        // competitors keep their true crossing position.
                        if (competitorsById.TryGetValue(csr.RaceCompetitorId, out var cby))
                        {
                            cby.SetPosition(curPos, curPosition);
                        }
                        curPosition++;
                    }
                    curPos++;
                }

                return new SessionCompetitors(competitors);
            }

            public IEnumerator<CompetitorPositionsBySector> GetEnumerator()
            {
                return _orderedCompetitors.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _orderedCompetitors.GetEnumerator();
            }

            public int Count => _orderedCompetitors.Count;

            /// <summary>
            /// Treats the argument as an index into the descending-grid list; an index at or beyond
            /// Count gives null.
            /// </summary>
            public CompetitorPositionsBySector FindByGridPosition(int gridPosition)
            {
                if (_orderedCompetitors.Count <= gridPosition)
                {
                    return null;
                }

                return _orderedCompetitors[gridPosition];
            }
        }

        private void SetupFooter(Section section, Event evt)
        {
            // The footer is a 12-column table: a swatch and label for each legend pair, then event
            // and print rows below.
            var footer = section.Footers.Primary.AddTable();
            footer.Format.Font.Size = 8;
            footer.LeftPadding = Unit.Zero;
            footer.RightPadding = Unit.Zero;
            footer.BottomPadding = Unit.Zero;

            footer.AddColumn(Unit.FromCentimeter(0.6));
            footer.AddColumn(Unit.FromCentimeter(2.4));
            footer.AddColumn(Unit.FromCentimeter(0.6));
            footer.AddColumn(Unit.FromCentimeter(2.4));
            footer.AddColumn(Unit.FromCentimeter(0.6));
            footer.AddColumn(Unit.FromCentimeter(2.4));
            footer.AddColumn(Unit.FromCentimeter(0.6));
            footer.AddColumn(Unit.FromCentimeter(2.4));
            footer.AddColumn(Unit.FromCentimeter(0.6));
            footer.AddColumn(Unit.FromCentimeter(2.9));
            footer.AddColumn(Unit.FromCentimeter(0.6));
            footer.AddColumn(Unit.FromCentimeter(2.9));

            // Five legend pairs fill columns 0 to 9 and match the cell shading; the last two
            // columns stay empty in this row.
            var legendRow = footer.AddRow();
            legendRow.Cells[0].Shading.Color = ThreePositions;
            legendRow.Cells[1].AddParagraph("3 row gain");
            legendRow.Cells[1].Format.LeftIndent = Unit.FromMillimeter(1);
            legendRow.Cells[2].Shading.Color = FourPositions;
            legendRow.Cells[3].AddParagraph("4 row gain");
            legendRow.Cells[3].Format.LeftIndent = Unit.FromMillimeter(1);
            legendRow.Cells[4].Shading.Color = FivePositions;
            legendRow.Cells[5].AddParagraph("5+ row gain");
            legendRow.Cells[5].Format.LeftIndent = Unit.FromMillimeter(1);

            legendRow.Cells[6].Shading.Color = LostPlaces;
            legendRow.Cells[7].AddParagraph("place loss");
            legendRow.Cells[7].Format.LeftIndent = Unit.FromMillimeter(1);

            legendRow.Cells[8].Shading.Color = NonStarter;
            legendRow.Cells[9].AddParagraph("DNS");
            legendRow.Cells[9].Format.LeftIndent = Unit.FromMillimeter(1);

            // The event name spans columns 0 to 9 and the print time spans the last two,
            // right-aligned.
            var row1 = footer.AddRow();
            var leftContent = row1.Cells[0];
            leftContent.AddParagraph(evt.Name);
            leftContent.MergeRight = 9;

            var rightContent = row1.Cells[10];
            rightContent.MergeRight = 1;
            rightContent.AddParagraph("Printed: " + DateTime.Now.FullDate()).Format.Alignment =
                ParagraphAlignment.Right;

            // The logo row is fixed at 1.6 cm to fit the footer image and the platform logo side
            // by side.
            var logo = footer.AddRow();
            logo.Height = Unit.FromCentimeter(1.6);
            var leftMark = logo.Cells[0];
            leftMark.MergeRight = 9;

            var rightMark = logo.Cells[10];
            rightMark.MergeRight = 1;

            AddFooterImage(evt, leftMark);
            AddPrivenexLogo(rightMark);

            // Rules go above the text row and the logo row, spanning 11 columns from column 0.
            footer.SetEdge(0, 1, 11, 1, Edge.Top, BorderStyle.Single, 0.5,
                HRColour);
            footer.SetEdge(0, 2, 11, 1, Edge.Top, BorderStyle.Single, 0.5,
                HRColour);
        }
    }
}

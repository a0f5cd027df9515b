/*
 * Turns one or more timed sessions into a lap chart. For each session, the checkpoint crossings
 * from GetSectorBySector are split into pages of at most 18 checkpoints, and each page ends on a
 * finish-line crossing and gets its own section from CreatePage. Every checkpoint takes a pair of
 * table columns, and race positions run down the page. Each position row holds competitor numbers
 * and, from second place on, is preceded by a thin row showing gaps. Shading marks yellow-flag
 * entries and entries that are laps behind, and FormatGap decides how each gap is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.LapChart
{
    public class LapChartReport : ReportBase
    {
        private readonly IEnumerable<Session> _sessions;
        /// <summary>
        /// Taken from the first session only, this event supplies the folder name and the paper
        /// size for the whole document, while each page header uses its own session's event.
        /// </summary>
        private readonly Event _evt;

        /// <summary>
        /// Grey used for a competitor whose own lap is below the lap of the checkpoint, when no
        /// yellow flag applies.
        /// </summary>
        private static readonly MigraDocCore.DocumentObjectModel.Color LappedBackgroundColour = new MigraDocCore.DocumentObjectModel.Color(202, 202, 202);
        private static readonly MigraDocCore.DocumentObjectModel.Color YellowFlagBackgroundColour = new MigraDocCore.DocumentObjectModel.Color(252, 252, 33);
        /// <summary>
        /// Darker yellow for a yellow-flag entry that is also laps behind, so both states stay
        /// visible at once.
        /// </summary>
        private static readonly MigraDocCore.DocumentObjectModel.Color LappedYellowFlagBackgroundColour = new MigraDocCore.DocumentObjectModel.Color(133, 133, 3);
        /// <summary>
        /// Dark fill behind the position column, on which the position text is drawn in white.
        /// </summary>
        readonly MigraDocCore.DocumentObjectModel.Color PosBackgroundColour = new MigraDocCore.DocumentObjectModel.Color(82, 82, 82);

        private struct Slot
        {
            public Slot(string competitorNumber, TimeStamp sectorTime, TimeStamp gap, int lapNumber, bool isViaPit) : this()
            {
                CompetitorNumber = competitorNumber;
                SectorTime = sectorTime;
                Gap = gap;
                LapNumber = lapNumber;
                IsViaPit = isViaPit;
            }

            public string CompetitorNumber { get; private set; }
            public TimeStamp SectorTime { get; private set; }
            public TimeStamp Gap { get; private set; }
            public int LapNumber { get; private set; }
            public bool IsViaPit { get; private set; }
        }

        /// <summary>
        /// The sequence is enumerated again by ReportName and BuildDocument, so it must yield the
        /// same sessions each time.
        /// </summary>
        public LapChartReport(IPrintProcessor printProcessor, IEnumerable<Session> sessions) : base(printProcessor) {
            _sessions = sessions;
            _evt = _sessions.Select(x => x.Event).FirstOrDefault();
        }

        protected override string FolderName
        {
            // The path is the event date as year-month-day with the cleaned event name beneath it.
            get { return CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name))); }
        }

        protected override string ReportName
        {
            // With exactly one session the title carries that session's full name, while zero or
            // several sessions share the generic title.
            get { return _sessions.Count() != 1 ? "Lap Analysis" : string.Format("{0} Lap Analysis", _sessions.First().FullName); }
        }

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var ps = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            foreach (var ses in _sessions)
            {
                // Checkpoints that nobody crossed are dropped, so they get no column.
                var sectors = ses.GetSectorBySector().Where(s => s.CompetitorSectors.Any()).ToList();

                // Each checkpoint needs two columns, so a full page has 36 checkpoint columns plus
                // the position column.
                const int lapTableLimit = 18;

                int i = 0;
                while (i < sectors.Count)
                {
                    // i is the index of the first checkpoint not yet printed for this session.
                    var sectorList = sectors.Skip(i).Take(lapTableLimit).ToList();

                    // Trailing checkpoints are removed until the page ends on a finish-line
                    // crossing, so a lap is never split across pages. For example, if the last two
                    // of 18 are intermediate sectors, 16 remain and the next page starts with
                    // those two.
                    while (sectorList.Count > 0 && !sectorList.Last().Loop.IsFinish)
                    {
                        //remove
                        sectorList.RemoveAt(sectorList.Count - 1);
                    }

                    // When the window holds no finish crossing at all, paging for this session
                    // stops, and its remaining checkpoints produce no page.
                    if (sectorList.Count == 0)
                    {
                        break;
                    }

                    // After the page is filled, i advances by this trimmed count, not by the
                    // window size of 18.
                    var count = sectorList.Count; // checkpoints in the list
                    // Only when some checkpoint is an intermediate sector loop does an extra
                    // header row group the checkpoints under their lap number.
                    var containsMultipleSectors = sectorList.Any(l => l.Loop.IsSector); // Does it contain a multi-point timing loop?

                    var table = CreatePage(document, ps, ses);
                    table.TopPadding = Unit.Zero;
                    table.BottomPadding = Unit.Zero;
                    // Column 0 holds the position, and checkpoint k, counted from 0, uses columns
                    // 2k+1 and 2k+2. These are merged for the number in the header and competitor
                    // rows and split in the gap row into the gap and the laps-behind marker.
                    table.AddColumn(Unit.FromMillimeter(5));
                    for (int columnCount = 0; columnCount < sectorList.Count; columnCount++)
                    {
                        table.AddColumn(Unit.FromCentimeter(0.55));
                        table.AddColumn(Unit.FromCentimeter(0.45));
                    }

                    // Created before the header row so that, when present, it sits above it.
                    Row lapNumberRow = null;
                    if (containsMultipleSectors)
                    {
                        lapNumberRow = table.AddRow();
                        lapNumberRow.HeadingFormat = true;
                    }

                    var headerRow = table.AddRow();
                    headerRow.HeadingFormat = true;
                    headerRow.Format.Alignment = ParagraphAlignment.Center;

                    // Holds the last lap that got a label, and -1 makes the first positive lap
                    // open a new label.
                    var lastLapNo = -1;
                    var idx = 0;
                    Cell mergeCell = null;
                    foreach (var l in sectorList)
                    {
                        // Checkpoints 0, 1 and 2 start at columns 1, 3 and 5.
                        var cellIndex = (idx * 2) + 1;

                        if (containsMultipleSectors)
                        {
                            // The start crossing, lap 0, gets no lap label and neither opens nor
                            // widens a merged cell.
                            if (lapNumberRow != null && l.SessionLapNumber > 0)
                            {
                                if (l.SessionLapNumber > lastLapNo)
                                {
                                    // A new lap opens a label cell spanning this checkpoint's two
                                    // columns, and each later checkpoint of the same lap widens it
                                    // by two. A lap with three checkpoints thus ends with
                                    // MergeRight 5, covering six columns.
                                    mergeCell = lapNumberRow.Cells[cellIndex];
                                    mergeCell.MergeRight = 1;
                                    mergeCell.AddParagraph(string.Format("L{0}", l.SessionLapNumber));
                                    mergeCell.Format.Alignment = ParagraphAlignment.Center;
                                    lastLapNo = l.SessionLapNumber;

                                    if (idx > 0)
                                    {
                                        //set left border of cell above number
                                        SetLeftBorder(lapNumberRow.Cells[cellIndex]);
                                        //set left border of number cell (forms a full column border)
                                        SetLeftBorder(headerRow.Cells[cellIndex]);
                                    }
                                }
                                else if (mergeCell != null)
                                {
                                    mergeCell.MergeRight += 2;
                                }
                            }

                            //add the letter only
                            headerRow.Cells[cellIndex].AddParagraph(l.SessionLapNumber == 0 ? "Start" : l.Loop.ToString());
                            // The header text spans both columns of the checkpoint.
                            headerRow.Cells[cellIndex].MergeRight = 1;
                        }
                        else
                        {
                            //add the lap only
                            headerRow.Cells[cellIndex].AddParagraph(l.SessionLapNumber == 0 ? "Start" : l.SessionLapNumber.ToString());
                            headerRow.Cells[cellIndex].MergeRight = 1;
                        }

                        ++idx;
                    }

                    //draw a box around the header row
                    table.SetEdge(0, table.Rows.Count - 1, table.Columns.Count, 1, MigraDocCore.DocumentObjectModel.Tables.Edge.Box, BorderStyle.Single, 0.75, MigraDocCore.DocumentObjectModel.Colors.Black);

                    // There is one position row per place, as many as the checkpoint with the most
                    // crossings, and checkpoints with fewer crossings leave the lower cells empty.
                    var rows = sectorList.Max(l => l.CompetitorSectors.Count);

                    for (var j = 0; j < rows; j++)
                    {
                        Row diffRow = null;
                        // The leader's row has no gap row above it. From second place on, a 1.25
                        // mm row with 5 pt text is inserted before each position row to carry the
                        // gaps.
                        if (j > 0)
                        {
                            diffRow = table.AddRow();
                            diffRow.Height = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(1.25);
                            diffRow.Format.LineSpacing = MigraDocCore.DocumentObjectModel.Unit.Zero;
                            diffRow.Format.Font.Size = MigraDocCore.DocumentObjectModel.Unit.FromPoint(5);
                            diffRow.Format.SpaceBefore = MigraDocCore.DocumentObjectModel.Unit.Zero;
                            diffRow.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.Zero;
                        }

                        var row = table.AddRow();

                        if (diffRow != null)
                        {
                            // Keeps the gap row on the same page as the position row that follows
                            // it.
                            diffRow.KeepWith = 1;
                        }

                        row.Format.LineSpacingRule = LineSpacingRule.Single;
                        row.Height = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(2.5);
                        row.Format.LineSpacing = MigraDocCore.DocumentObjectModel.Unit.Zero;
                        row.Format.Font.Size = MigraDocCore.DocumentObjectModel.Unit.FromPoint(9);
                        row.Format.Alignment = ParagraphAlignment.Center;
                        row.Format.SpaceBefore = MigraDocCore.DocumentObjectModel.Unit.Zero;
                        row.Format.SpaceAfter = MigraDocCore.DocumentObjectModel.Unit.Zero;

                        if (diffRow != null)
                        {
                            //set first column background colour
                            diffRow.Cells[0].Shading.Color = PosBackgroundColour;
                        }

                        //set first column background colour
                        var posCell = row.Cells[0];
                        posCell.Shading.Color = PosBackgroundColour;
                        posCell.Format.Font.Color = Colors.White;
                        posCell.Format.Font.Size = MigraDocCore.DocumentObjectModel.Unit.FromPoint(6);
                        posCell.VerticalAlignment = VerticalAlignment.Center;
                        // j is zero-based, so the first row is position 1.
                        posCell.AddParagraph((j + 1).ToPosition());

                        //iterate from cell 1
                        int index = 1;
                        // index walks the column pairs in the same 1, 3, 5 order as the header.
                        foreach (var l in sectorList)
                        {
                            //if there is a result at this index then output it
                            if (l.CompetitorSectors.Count > j)
                            {
                                var slot = l.CompetitorSectors[j];

                                // True when the competitor's own lap is below the lap this
                                // checkpoint belongs to, and the difference is printed as the
                                // laps-behind marker.
                                bool inPit = slot.LapNumber < l.SessionLapNumber;
                                bool isYellowFlag = slot.IsYellowFlag;

                                row.Cells[index].AddParagraph(slot.CompetitorNumber);
                                row.Cells[index].MergeRight = 1;

                                if (index > 1)
                                {
                                    //set left border of sector time cell that is not the first column sector
                                    SetLeftBorder(row.Cells[index]);
                                }

                                if (isYellowFlag)
                                {
                                    // Yellow-flag shading takes priority over lapped grey, and a
                                    // yellow-flag entry that is also behind gets the darker
                                    // yellow.
                                    var bgColour = inPit ? LappedYellowFlagBackgroundColour : YellowFlagBackgroundColour;
                                    row.Cells[index].Shading.Color = bgColour;

                                    if (diffRow != null)
                                    {
                                        //the gap cell now has a gap number, background should be for lapped
                                        diffRow.Cells[index].Shading.Color = bgColour;
                                        diffRow.Cells[index + 1].Shading.Color = bgColour;
                                    }
                                }

                                if (j > 0)
                                {
                                    // The gap goes into the row above the competitor number, in
                                    // the first column of the pair, formatted at the session's
                                    // highest precision.
                                    diffRow.Cells[index].AddParagraph(FormatGap(slot.Gap, ses.MaxPrecision));
                                    if (inPit)
                                    {
                                        // For example, a checkpoint on lap 12 reached by a
                                        // competitor on lap 10 prints "*2", right-aligned in the
                                        // pair's second column.
                                        diffRow.Cells[index + 1].AddParagraph(string.Format("*{0}", l.SessionLapNumber - slot.LapNumber)).Format.Alignment = ParagraphAlignment.Right;

                                        // Grey shading is applied only from second place on,
                                        // because the leader has no gap row.
                                        if (!isYellowFlag)
                                        {
                                            //set lapped background
                                            row.Cells[index].Shading.Color = LappedBackgroundColour;
                                            //the gap cell now has a gap number, background should be for lapped
                                            diffRow.Cells[index].Shading.Color = LappedBackgroundColour;
                                            diffRow.Cells[index + 1].Shading.Color = LappedBackgroundColour;
                                        }
                                    }

                                    if (index > 1)
                                    {
                                        //set left border of gap cell that is not the first column sector
                                        SetLeftBorder(diffRow.Cells[index]);
                                    }
                                }
                            }

                            //move the index forward by 2
                            index += 2;
                        }
                    }

                    //bump i 
                    i += count;
                }
            }

            return document;
        }

        private string FormatGap(TimeStamp gap, TimeStamp.Precision precision)
        {
            double g = gap.DoubleValue;

            // Gaps under 100 keep the session precision, while larger values are rounded to whole
            // units, so 123.6 prints as "124".
            return g < 100 ? gap.ToString(precision) : g.ToString("##0");
        }

        /// <summary>
        /// Each call starts a new section, so every page-sized chunk of checkpoints begins on a
        /// fresh page with its own header and footer.
        /// </summary>
        private Table CreatePage(Document doc, PageSetup pageSetup, Session ses)
        {
            var section = CreateSection(doc, pageSetup);
            var topMargin = SetupStandardHeader(section, ses.Event, ses.FullName, "Lap analysis", ses.Event.GetReportHeaderHeight());
            SetupStandardFooter(section, ses.Event);

            // The margin returned by the header setup leaves room for the header above the table.
            section.PageSetup.TopMargin = topMargin;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            return section.AddTable();
        }

    }
}

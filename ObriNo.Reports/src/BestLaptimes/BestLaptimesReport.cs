/*
 * Builds a portrait PDF-style table of the fastest laps in the event, one block per class, for
 * output through the print processor passed to the base class. BuildDocument first sets up the
 * page, header, footer and a five-column table with a title row. It then filters confirmed results
 * from the event's sessions, groups them by class and then by event competitor, and keeps each
 * competitor's single fastest lap. Within each class those laps are sorted ascending and capped at
 * the configured count. Rows are written class by class, with optional spacer rows between
 * classes.
 */
using System.IO;
using System.Linq;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using RaceManagement.Core.Model;
using MigraDocCore.DocumentObjectModel.Fields;
using ShapePosition = MigraDocCore.DocumentObjectModel.Shapes.ShapePosition;

namespace ObriNo.Reports.BestLaptimes
{
    /// <summary>
    /// Report of the fastest laps per class across the whole event, at most _maxToPrintPerClass
    /// entries per class.
    /// </summary>
    public class BestLaptimesReport : ReportBase
    {
        private readonly Event _evt;
        private readonly bool _restrictToOfficialSessions;
        /// <summary>
        /// Caps the rows per class through Take, so zero or less prints no data rows; a value above
        /// 1 also turns on spacer rows between classes.
        /// </summary>
        private readonly int _maxToPrintPerClass;

        public BestLaptimesReport(IPrintProcessor printProcessor, Event evt, bool restrictToOfficialSessions, int maxToPrintPerClass)
            : base(printProcessor)
        {
            _evt = evt;
            _restrictToOfficialSessions = restrictToOfficialSessions;
            _maxToPrintPerClass = maxToPrintPerClass;
        }

        /// <summary>
        /// Both the date part and the event name are cleaned, so the folder is a dated subfolder
        /// named after the event.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        protected override string ReportName => "Best laptimes";

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            Section section = CreateSection(document, pageSetup);
            // The returned header height becomes the top margin below, so the table starts under
            // the header on every page.
            Unit headerHeight = SetupStandardHeader(section, _evt, _evt.Name, "Best laptimes", _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);
            section.PageSetup.TopMargin = headerHeight;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            Table table = section.AddTable();
            table.Rows.Alignment = RowAlignment.Center;

            // The five widths add up to 18.4.
            AddColumn(table, 3.1, ParagraphAlignment.Left); // class
            AddColumn(table, 1.7, ParagraphAlignment.Center); // laptime
            AddColumn(table, 1.1, ParagraphAlignment.Center); // No.
            AddColumn(table, 4.5, ParagraphAlignment.Left); // name
            AddColumn(table, 8, ParagraphAlignment.Left); // session

            Row header = table.AddRow();
            header.Format.Font.Bold = true;
            header.Format.Alignment = ParagraphAlignment.Center;
            header.Cells[0].AddParagraph("Class");
            header.Cells[1].AddParagraph("Laptime");
            header.Cells[2].AddParagraph("No.");
            header.Cells[3].AddParagraph("Name");
            header.Cells[4].AddParagraph("Session");

            // Draws a rule under row 0, the title row, across all five columns.
            table.SetEdge(0, 0, 5, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

            // With the official-only flag set, only race sessions and sessions of type id 2 count.
            // Sessions with no confirmed results are always skipped.
            var laptimes = _evt.Sessions
                .Where(s => (!_restrictToOfficialSessions || s.SessionType.IsRace || s.SessionType.Id == SessionTypeEnum.Qualifying) && s.ConfirmedResults != null)
                .SelectMany(s => s.ConfirmedResults)
                .Where(r => r != null && r.RaceCompetitor != null && r.RaceCompetitor.EventCompetitor != null && r.TrueBestLapTime > TimeStamp.FromSeconds(5) && !r.IsExcluded)
                .GroupBy(r => r.ClassCode, r => r)
                .Select(g => new
                {
                    ClassCode = g.Key,
                    BestLaps = g.GroupBy(x => x.EventCompetitorId).Select(x => x.OrderBy(cl => cl.TrueBestLapTime).First()).OrderBy(cl => cl.TrueBestLapTime).Take(_maxToPrintPerClass).ToList()
                })
                .ToList();

            // A blank spacer row goes before every class except the first, and only when more than
            // one row per class is allowed.
            bool skipFlag = false;
            // Classes come out in the order GroupBy first met each class code, which follows
            // session order, then result order.
            foreach (var bestLaps in laptimes)
            {
                if (skipFlag)
                {
                    Row skipRow = AddStripedRow(table, 1);
                    header.Format.Alignment = ParagraphAlignment.Left;
                    skipRow.VerticalAlignment = VerticalAlignment.Center;
                    skipRow.Height = Unit.FromMillimeter(6);
                }

                // Cleared here and set again after this class's rows, so a spacer only goes
                // between classes, never before the first.
                skipFlag = false;

                // A competitor with laps in several sessions appears once per class, with only
                // their fastest lap kept.
                foreach (ConfirmedResult cll in bestLaps.BestLaps)
                {
                    Row datarow = AddStripedRow(table, 1);

                    header.Format.Alignment = ParagraphAlignment.Left;
                    datarow.VerticalAlignment = VerticalAlignment.Center;
                    datarow.Height = Unit.FromMillimeter(6);
                    AddTextToCell(document, datarow.Cells[0], cll.RaceCompetitor.RaceClassName, Unit.FromPoint(9), '…');
                    // Each lap time is formatted with its own competitor's timing precision, not a
                    // session-wide precision.
                    datarow.Cells[1].AddParagraph(cll.TrueBestLapTime.ToString(cll.RaceCompetitor.TimingPrecision)).Format.Alignment = ParagraphAlignment.Right;
                    datarow.Cells[2].AddParagraph(cll.RaceCompetitor.CompetitorNumber).Format.Alignment = ParagraphAlignment.Right;
                    AddTextToCell(document, datarow.Cells[3], cll.RaceCompetitor.CompetitorName, Unit.FromPoint(9), '…');
                    // Each row comes from one session's result, so this names the session where
                    // that best lap was set.
                    AddTextToCell(document, datarow.Cells[4], cll.Session.FullName, Unit.FromPoint(9), '…');
                }

                // For example, with a maximum of 3 and classes A and B, the output is A's rows, a
                // spacer, then B's rows; with a maximum of 1 the classes run on without spacers.
                if (_maxToPrintPerClass > 1)
                    skipFlag = true;
            }

            // If no result passes the filters, the document holds only the header, footer and
            // title row.
            return document;
        }
    }
}

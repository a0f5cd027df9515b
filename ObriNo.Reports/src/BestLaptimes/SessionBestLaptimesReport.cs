/*
 * Builds a MigraDoc document with one section per given session. Each section lists every non-null
 * confirmed result, fastest best lap first, with its second and third best laps and average lap.
 * BuildDocument sets up the page and styles once, then gives each session its own header, footer
 * and eight-column table. FormatClass decides how the class cell reads from the number of distinct
 * classes in that session. The base class uses FolderName and ReportName to place and title the
 * output.
 */
using System;
using System.Collections.Generic;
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
    public class SessionBestLaptimesReport : ReportBase
    {
        private readonly Event _evt;
        /// <summary>
        /// Sessions are reported in list order; the field holds the caller's list reference, so
        /// later changes to that list show up in the next build.
        /// </summary>
        private readonly IList<Session> _sessions;

        public SessionBestLaptimesReport(IPrintProcessor printProcessor, Event evt, IList<Session> sessions)
            : base(printProcessor)
        {
            _evt = evt;
            _sessions = sessions;
        }

        /// <summary>
        /// The folder path is the event date as yyyy-MM-dd joined with the cleaned event name, and
        /// the combined path is then cleaned again as a whole.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        /// <summary>
        /// With exactly one session the title carries its name, so a session named Heat 1 gives
        /// "Heat 1 best laptimes"; zero or several sessions fall back to the generic title.
        /// </summary>
        protected override string ReportName => _sessions.Count == 1 ? _sessions[0].Name + " best laptimes" : "Session best laptimes";

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            bool first = true;

            foreach (Session session in _sessions)
            {
                // Results are recalculated only when they are missing or empty, so a session that
                // already has confirmed results is printed as it stands.
                if (session.ConfirmedResults == null || session.ConfirmedResults.Count < 1)
                    session.RecalculateResult(false);

                // Null entries are dropped here, so neither the class count nor the rows below see
                // them.
                List<ConfirmedResult> finishers = session.ConfirmedResults.Where(r => r != null).ToList();
                // This counts distinct class codes in this session only, so one class with two
                // subclasses counts as 1 and FormatClass then hides the class code.
                int classCount = finishers.GroupBy(r => r.ClassCode).Count();
                Section section = CreateSection(document, pageSetup);
                if (first)
                {
                    section.AddPageBreak();
                    first = false;
                }

                // The returned header height becomes the top margin, so table rows start below the
                // header on every page of the section.
                Unit headerHeight = SetupStandardHeader(section, _evt, _evt.Name, "Best laptimes", _evt.GetReportHeaderHeight());
                SetupStandardFooter(section, _evt);
                SetupStandardFooter(section, _evt);
                section.PageSetup.TopMargin = headerHeight;
                // This reserves 3.7 cm at the bottom of each page of this section.
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                Table table = section.AddTable();
                table.Rows.Alignment = RowAlignment.Center;

                AddColumn(table, 1.1, ParagraphAlignment.Center); // No.
                AddColumn(table, 4.5, ParagraphAlignment.Left); // name
                AddColumn(table, 1.5, ParagraphAlignment.Center); // class
                AddColumn(table, 0.75, ParagraphAlignment.Right); // laps
                AddColumn(table, 1.66, ParagraphAlignment.Right); // best
                AddColumn(table, 1.66, ParagraphAlignment.Right); // second best
                AddColumn(table, 1.66, ParagraphAlignment.Right); // third best
                AddColumn(table, 1.66, ParagraphAlignment.Right); // average laptime

                Row header = table.AddRow();
                header.Format.Font.Bold = true;
                header.Format.Alignment = ParagraphAlignment.Center;
                header.Cells[0].AddParagraph("No.");
                header.Cells[1].AddParagraph("Name");
                header.Cells[2].AddParagraph("Cls");
                header.Cells[3].AddParagraph("Laps");
                header.Cells[4].AddParagraph("Best");
                header.Cells[5].AddParagraph("2nd Best");
                header.Cells[6].AddParagraph("3rd Best");
                header.Cells[7].AddParagraph("Avg time");

                // Draws a single 0.75 black line under the header row only: it starts at column 0,
                // row 0 and spans eight columns and one row.
                table.SetEdge(0, 0, 8, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);


                // Rows are ranked by ascending BestLapTime, so the quickest best lap heads the
                // table.
                foreach (ConfirmedResult result in finishers.OrderBy(r => r.BestLapTime))
                {
                    Row datarow = AddStripedRow(table, 1);
                    datarow.Cells[0].AddParagraph(result.Number ?? string.Empty);
                    datarow.Cells[1].AddParagraph(result.Name ?? string.Empty);
                    datarow.Cells[2].AddParagraph(FormatClass(classCount, result.ClassCode, result.SubClass));
                    datarow.Cells[3].AddParagraph(result.Laps.ToString());
                    // A best lap that is not above TimeStamp.Zero is left blank, and every time in
                    // the row uses the session's MaxPrecision.
                    datarow.Cells[4].AddParagraph(result.BestLapTime > TimeStamp.Zero ? result.BestLapTime.ToString(session.MaxPrecision) : "");
                    // Missing second, third or average times print as empty cells rather than as
                    // zero.
                    datarow.Cells[5].AddParagraph(result.SecondBestLapTime.HasValue ? result.SecondBestLapTime.Value.ToString(session.MaxPrecision) : "");
                    datarow.Cells[6].AddParagraph(result.ThirdBestLapTime.HasValue ? result.ThirdBestLapTime.Value.ToString(session.MaxPrecision) : "");
                    datarow.Cells[7].AddParagraph(result.AverageLapTime.HasValue ? result.AverageLapTime.Value.ToString(session.MaxPrecision) : "");
                }
            }


            return document;
        }

        /// <summary>
        /// With classCount 2, class A and subclass Pro give "A (Pro)", and a blank or whitespace
        /// subclass gives just "A". With classCount 1 only the subclass shows, even if it is
        /// whitespace, or an empty string when it is null.
        /// </summary>
        string FormatClass(int classCount, string classCode, string subClass)
        {
            if (classCount == 1)
                return subClass ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(subClass))
                return $@"{classCode} ({subClass})";
            return classCode;
        }
    }
}

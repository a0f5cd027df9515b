/*
 * Builds a single-section MigraDoc document listing the penalties of an event's sessions, one
 * table per session. Only finished sessions with at least one penalty are included, ordered by
 * group codes and then race start time. Each table starts with a session name row and a column
 * title row, both marked as heading rows. One striped row per penalty follows, in the order the
 * session holds them. Header, footer and margins are set once for the whole section.
 */
using System.IO;
using System.Linq;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;
using ObriNo.Reports.Extensions;
using MigraDocCore.DocumentObjectModel.Fields;
using ShapePosition = MigraDocCore.DocumentObjectModel.Shapes.ShapePosition;

namespace ObriNo.Reports.EventPenalties
{
    public class EventPenaltiesReport : ReportBase
    {
        private readonly Event _evt;

        public EventPenaltiesReport(IPrintProcessor printProcessor, Event evt)
            : base(printProcessor)
        {
            _evt = evt;
        }

        /// <summary>
        /// This uses the same folder layout as the best laptimes report: a date folder formatted
        /// yyyy-MM-dd, then the cleaned event name.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        protected override string ReportName => "Event Penalties";

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            var section = CreateSection(document, pageSetup);

            Unit headerHeight = SetupStandardHeader(section, _evt, _evt.Name, "Event Penalties", _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);
            // The top margin equals the returned header height, which keeps every table clear of
            // the page header.
            section.PageSetup.TopMargin = headerHeight;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);


            // If no session qualifies, the document still has its header and footer but no tables.
            foreach (var session in _evt.Sessions.Where(s => s.Penalties.Any() && s.Status == RaceStatus.Finished).OrderBy(s => s.GroupCodes).ThenBy(s => s.RaceStartTime))
            {
                Table table = section.AddTable();
                table.Rows.Alignment = RowAlignment.Center;
                AddColumn(table, 1.5, ParagraphAlignment.Center); // class
                AddColumn(table, 1, ParagraphAlignment.Right); // number
                AddColumn(table, 3.5, ParagraphAlignment.Left); // name
                AddColumn(table, 1.5, ParagraphAlignment.Left); // licence
                AddColumn(table, 8, ParagraphAlignment.Left); // message
                AddColumn(table, 3.3, ParagraphAlignment.Left); // applied

                Row sessionheader = table.AddRow();
                Paragraph p = sessionheader.Cells[0].AddParagraph(session.Name);
                p.Format.Font.Size = 14;
                p.Format.Font.Bold = true;
                // HeadingFormat makes MigraDoc repeat this row at the top of each page the table
                // spans, and KeepWith = 1 keeps it on the same page as the column titles below it.
                sessionheader.HeadingFormat = true;
                sessionheader.KeepWith = 1;
                p.Format.SpaceBefore = Unit.FromMillimeter(6);
                sessionheader.Cells[0].MergeRight = 4;

                Row camptitles = table.AddRow();
                camptitles.Format.Font.Bold = true;
                camptitles.Format.Alignment = ParagraphAlignment.Center;
                camptitles.HeadingFormat = true;
                camptitles.Format.Font.Bold = true;
                camptitles.Format.Alignment = ParagraphAlignment.Center;
                camptitles.Cells[0].AddParagraph("Class");
                camptitles.Cells[1].AddParagraph("No.");
                camptitles.Cells[2].AddParagraph("Name");
                camptitles.Cells[3].AddParagraph("Licence");
                camptitles.Cells[4].AddParagraph("Penalty");
                camptitles.Cells[5].AddParagraph("Applied");

                // Draws a bottom border under row 1, the column titles, across six columns
                // starting at column 0.
                table.SetEdge(0, 1, 6, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);


                foreach (PenaltyBase penalty in session.Penalties)
                {
                    Row datarow = AddStripedRow(table, 1);
                    camptitles.Format.Alignment = ParagraphAlignment.Left;
                    datarow.VerticalAlignment = VerticalAlignment.Center;
                    // Each cell is filled through AddTextToCell, with a 9-point size and '…'
                    // passed along with the text.
                    AddTextToCell(document, datarow.Cells[0], penalty.Competitor.RaceClassCode, Unit.FromPoint(9), '…');
                    AddTextToCell(document, datarow.Cells[1], penalty.Competitor.CompetitorNumber, Unit.FromPoint(9), '…');
                    AddTextToCell(document, datarow.Cells[2], penalty.Competitor.CompetitorName, Unit.FromPoint(9), '…');
                    // The licence number is reached through null-conditional steps, so a missing
                    // competitor, event competitor or inner competitor passes null instead of
                    // throwing.
                    AddTextToCell(document, datarow.Cells[3], penalty.Competitor?.EventCompetitor?.Competitor?.LicenseNumber, Unit.FromPoint(9), '…');
                    // The penalty cell joins the formatted penalty and the comment with one space,
                    // so "10s" and "track limits" give "10s track limits".
                    AddTextToCell(document, datarow.Cells[4], penalty.FormattedPenalty + " " + penalty.Comment, Unit.FromPoint(9), '…');
                    // A null FullDate result falls back to an empty string.
                    AddTextToCell(document, datarow.Cells[5], penalty.WhenApplied.FullDate() ?? "", Unit.FromPoint(9), '…');
                }
            }

            return document;
        }
    }
}

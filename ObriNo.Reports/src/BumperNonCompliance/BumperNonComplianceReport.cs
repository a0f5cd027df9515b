/*
 * Builds a printable non-compliance form for an event's sessions, with one document section per
 * session, ordered by SessionComparer. Each section gets the standard header, a signature footer
 * built by SetupFooter and a six-column table listing each competitor with an empty boxed cell to
 * mark. BuildDocument takes the competitors from a session's active race competitors when there
 * are any. Otherwise it uses the group competitors, but only for sessions that everyone qualifies
 * for or finals without a repechage. The fields set in the constructor are read later, when the
 * document is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Comparers;
using ObriNo.Reports.Extensions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.BumperNonCompliance
{
    public class BumperNonComplianceReport : ReportBase
    {
        private readonly Event _evt;
        private readonly IEnumerable<Session> _sessions;
        private readonly string _footerText;

        public BumperNonComplianceReport(IPrintProcessor printProcessor, Event evt, IEnumerable<Session> sessions,
            string footerText) : base(printProcessor)
        {
            _evt = evt;
            _sessions = sessions;
            _footerText = footerText;
        }

        /// <summary>
        /// The output folder is the event date in yyyy-MM-dd form with the cleaned event name
        /// nested under it, so all reports for one event share a folder.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        /// <summary>
        /// Count() enumerates the sessions; only a single session puts its FullName in the title,
        /// while zero or several sessions give the generic name.
        /// </summary>
        protected override string ReportName => _sessions.Count() != 1 ? "Non compliance form" : $"{_sessions.First().FullName} Non compliance form";

        #region report building

        /// <summary>
        /// Orders sessions by race number when both have one, by scheduled start time when both
        /// have that, and by Id otherwise. For example, a session with race number 2 and one
        /// without a race number fall through to their start times.
        /// </summary>
        private class SessionComparer : IComparer<Session>
        {
            public int Compare(Session x, Session y)
            {
                if (x.RaceNumber.HasValue && y.RaceNumber.HasValue) return x.RaceNumber.Value.CompareTo(y.RaceNumber.Value);
                if (x.ScheduledStartTime.HasValue && y.ScheduledStartTime.HasValue)
                    return x.ScheduledStartTime.Value.CompareTo(y.ScheduledStartTime.Value);
                return x.Id.CompareTo(y.Id);
            }
        }

        protected override Document BuildDocument()
        {
            var doc = new Document { Info = { Title = ReportName } };
            var pageSetup = ConfigurePortraitReport(doc, _evt.Promoter.PaperSize);
            ConfigureStyles(doc);

            // Each session gets its own section so that its header shows that session's name and
            // page numbering starts fresh.
            foreach (var ses in _sessions.OrderBy(x => x, new SessionComparer()))
            {
                var section = CreateSection(doc, pageSetup);
                var topMargin = SetupStandardHeader(section, ses.Event, ses.FullName, "Non compliance form",
                    ses.Event.GetReportHeaderHeight());

                SetupFooter(section, ses.Event);

                // The top margin comes from the header setup so the table starts below the header,
                // and the 4.2 cm bottom margin leaves room for the four-row footer.
                section.PageSetup.TopMargin = topMargin;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(4.2);

                var listTable = section.AddTable();
                listTable.Rows.Alignment = RowAlignment.Center;

                // Widths total 16.4 cm and match the six header cells below in order.
                listTable.AddColumn(Unit.FromCentimeter(2.15));
                listTable.AddColumn(Unit.FromCentimeter(1.55));
                listTable.AddColumn(Unit.FromCentimeter(1.2));
                listTable.AddColumn(Unit.FromCentimeter(5.5));
                listTable.AddColumn(Unit.FromCentimeter(2.5));
                listTable.AddColumn(Unit.FromCentimeter(3.5));

                var headerRow = listTable.AddRow();
                headerRow.Format.Font.Bold = true;
                headerRow.Format.Alignment = ParagraphAlignment.Center;

                // Column 1 is headed "No." and gets the number and column 2 "Nov" gets the
                // novice flag; the headers and row cells line up by label.
                headerRow.Cells[0].AddParagraph("Class");
                headerRow.Cells[1].AddParagraph("No.");
                headerRow.Cells[2].AddParagraph("Nov");
                headerRow.Cells[3].AddParagraph("Name");
                headerRow.Cells[4].AddParagraph("License No.");
                headerRow.Cells[5].AddParagraph("Non compliant");

                // Draws a rule under the header row only: six columns from column 0, one row from
                // row 0.
                listTable.SetEdge(0, 0, 6, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

                var numberComparer = new NumberComparer();

                IEnumerable<EventCompetitor> comps;
                // Active race competitors win whenever any exist; entries without an
                // EventCompetitor are skipped. A final with no repechage counts as qualifying only
                // if no session in this report names it as its repechage. Any other session gets
                // an empty table under its header. Both lists sort by class code, then by number
                // through NumberComparer.
                if (ses.ActiveRaceCompetitors.Any()) 
                    comps = ses.ActiveRaceCompetitors.Where(rc => rc.EventCompetitor!=null)
                        .Select(rc => rc.EventCompetitor)
                        .OrderBy(ec => ec.RaceClass.Code)
                        .ThenBy(ec => ec.Number, numberComparer);
                else if (ses.AllCompetitorsQualify ||
                         ses.IsFinal() && ses.Repechage == null && _sessions.All(r => !ReferenceEquals(r.Repechage, ses)))
                    comps = ses.Groups.SelectMany(g => _evt.GetGroupCompetitors(g))
                        .OrderBy(ec => ec.RaceClass.Code)
                        .ThenBy(ec => ec.Number, numberComparer);
                else comps = Enumerable.Empty<EventCompetitor>();

                foreach (var comp in comps)
                {
                    var row = AddStripedRow(listTable);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Format.Alignment = ParagraphAlignment.Center;

                    row.Cells[0].AddParagraph(comp.RaceClass.Code);
                    // Numbers are right-aligned and names left-aligned; the other cells keep the
                    // row's centred alignment.
                    row.Cells[1].AddParagraph(comp.Number).Format.Alignment = ParagraphAlignment.Right;
                    row.Cells[2].AddParagraph(comp.IsNovice ? "N" : "");
                    row.Cells[3].AddParagraph(comp.Name).Format.Alignment = ParagraphAlignment.Left;
                    row.Cells[4].AddParagraph(comp.Competitor.LicenseNumber);

                    // The text frame fixes the cell at 5.5 mm high and holds a one-column, one-row
                    // 1 cm table whose boxed border gives an empty square in the Non compliant
                    // column.
                    var textFrame = row.Cells[5].AddTextFrame();
                    textFrame.MarginTop = Unit.FromMillimeter(0.75);
                    textFrame.MarginBottom = Unit.FromMillimeter(0.75);
                    textFrame.Height = Unit.FromMillimeter(5.5);

                    var matrixTable = textFrame.AddTable();
                    matrixTable.Rows.Alignment = RowAlignment.Center;
                    matrixTable.AddColumn(Unit.FromCentimeter(1));
                    matrixTable.AddRow();

                    matrixTable.SetEdge(0, 0, 1, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);
                }
            }

            return doc;
        }

        /// <summary>
        /// Lays out a nine-column footer, 19 cm wide, in four rows: the footer text, signature
        /// lines, the event name with the print time, and the images.
        /// </summary>
        private void SetupFooter(Section mainSection, Event sesEvent)
        {
            var footerTable = mainSection.Footers.Primary.AddTable();
            footerTable.Format.Font.Size = 8;
            footerTable.LeftPadding = Unit.Zero;
            footerTable.RightPadding = Unit.Zero;
            footerTable.BottomPadding = Unit.Zero;

            footerTable.AddColumn(Unit.FromCentimeter(1.4));
            footerTable.AddColumn(Unit.FromCentimeter(2.8));
            footerTable.AddColumn(Unit.FromCentimeter(2.7));
            footerTable.AddColumn(Unit.FromCentimeter(2.8));
            footerTable.AddColumn(Unit.FromCentimeter(1.2));
            footerTable.AddColumn(Unit.FromCentimeter(2.8));
            footerTable.AddColumn(Unit.FromCentimeter(1.8));
            footerTable.AddColumn(Unit.FromCentimeter(1));
            footerTable.AddColumn(Unit.FromCentimeter(2.5));

            var topRow = footerTable.AddRow();
            // MergeRight = 7 spans columns 0–7, so column 8 stays empty beside the footer text.
            topRow.Cells[0].MergeRight = 7;
            topRow.Cells[0].AddParagraph(_footerText);

            var middleRow = footerTable.AddRow();
            middleRow.VerticalAlignment = VerticalAlignment.Center;
            middleRow.Height = Unit.FromMillimeter(6);
            // Labels sit in even columns and the bottom edges of columns 1, 3 and 5 in row 1 draw
            // the lines to sign on. Labels next to a line are right-aligned so they end against
            // it.
            middleRow.Cells[0].AddParagraph("Scrutineer");
            footerTable.SetEdge(1, 1, 1, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);
            middleRow.Cells[2].AddParagraph("Chief Scrutineer");
            middleRow.Cells[2].Format.Alignment = ParagraphAlignment.Right;
            footerTable.SetEdge(3, 1, 1, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);
            middleRow.Cells[4].AddParagraph("Clerk");
            middleRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;
            footerTable.SetEdge(5, 1, 1, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);
            // "Time posted" spans columns 6–7, and column 8 of the same row is boxed as the field
            // for the time.
            middleRow.Cells[6].MergeRight = 1;
            middleRow.Cells[6].AddParagraph("Time posted  ");
            middleRow.Cells[6].Format.Alignment = ParagraphAlignment.Right;
            middleRow.Cells[6].Format.RightIndent= Unit.FromMillimeter(1);
            footerTable.SetEdge(8, 1, 1, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);

            var promoterRow = footerTable.AddRow();
            promoterRow.Format.SpaceBefore = Unit.FromMillimeter(1);
            promoterRow.Cells[0].AddParagraph(sesEvent.Name);
            promoterRow.Cells[0].MergeRight = 5;
            // The stamp uses the current local time, so each rendering of the report shows when it
            // was produced.
            var p = promoterRow.Cells[6].AddParagraph("Printed: " + DateTime.Now.FullDate());
            promoterRow.Cells[6].MergeRight = 2;
            p.Format.Alignment = ParagraphAlignment.Right;

            var imageRow = footerTable.AddRow();
            imageRow.Height = Unit.FromCentimeter(1.6);
            // The footer image spans columns 0–6, and the logo spans columns 7–8.
            imageRow.Cells[0].MergeRight = 6;
            AddFooterImage(sesEvent, imageRow.Cells[0]);
            imageRow.Cells[7].MergeRight = 1;
            AddPrivenexLogo(imageRow.Cells[7]);

            // Applies top and left edges in HRColour over all nine columns of rows 0–2; the image
            // row is outside this range.
            footerTable.SetEdge(0, 0, 9, 3, Edge.Top | Edge.Left, BorderStyle.Single, 0.5, HRColour);
        }

        #endregion
    }
}

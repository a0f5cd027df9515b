/*
 * Builds a printable document that explains how each session's grid was formed, with one table row
 * per competitor showing their qualification text and one column per grid breakdown entry. Page
 * orientation is chosen once for the whole document from the longest breakdown in any session, so
 * every section shares one page setup. Each session then gets its own section whose header and
 * footer style follow that orientation. Optional class and subclass columns are inserted before
 * the name, which shifts the later column indexes used to fill each row. A breakdown shorter than
 * the session's longest is padded with "-".
 */
using ObriNo.Core.Enums;
using ObriNo.Reports.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObriNo.Reports.Grid
{
    /// <summary>
    /// Keeps the event and sessions passed in; BuildDocument, ReportName and FolderName all read
    /// from these two fields.
    /// </summary>
    public class SessionGridCalculationReport : ReportBase
    {
        private readonly Event _evt;
        private readonly IEnumerable<SessionGrid> _sessions;

        public SessionGridCalculationReport(IPrintProcessor printProcessor, Event evt, IEnumerable<SessionGrid> sessions) : base(printProcessor)
        {
            _evt = evt;
            _sessions = sessions;
        }

        /// <summary>
        /// The output folder is the event date formatted year-month-day with a subfolder for the
        /// cleaned event name, and the combined path is cleaned again.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        protected override string ReportName
        {
            get
            {
                // The title names the session only when exactly one is being printed; with several
                // sessions, or none, the generic title is used.
                if (_sessions.Count() == 1) return $"{_sessions.First().Name} Grid calculation";
                return "Grid Calculation";
            }
        }

        protected override Document BuildDocument()
        {
            var document = new Document
            {
                Info =
                {
                    Title = ReportName
                }
            };

            // Competitors with no breakdown count as zero, and with no competitors at all
            // FirstOrDefault yields 0, which gives a portrait page.
            var maxGridSize = _sessions.SelectMany(s => s.Competitors.Select(x => x.GridBreakdown?.Count() ?? 0))
                .OrderByDescending(x => x).FirstOrDefault();
            // More than seven breakdown columns in any session switches the whole document to
            // landscape, since all sections reuse this one page setup.
            var pageSetup = maxGridSize > 7 ? ConfigureLandscapeReport(document, _evt.Promoter.PaperSize) : ConfigurePortraitReport(document, _evt.Promoter.PaperSize);

            ConfigureStyles(document);

            foreach (var session in _sessions)
            {
                var section = CreateSection(document, pageSetup);

                // The returned header height becomes the section's top margin below, so the table
                // starts under the header.
                var headerHeight = pageSetup.Orientation != Orientation.Landscape ? SetupStandardHeader(section, _evt.Promoter, session.Name, "Grid Calculation", _evt.GetReportHeaderHeight()) : SetupLandscapeHeader(section, _evt.GetEventReportHeaderImage(), session.Name, "Grid Calculation", _evt.GetReportHeaderHeight());
                if (pageSetup.Orientation == Orientation.Landscape)
                    SetupLandscapeFooter(section, _evt.Name, _evt.GetEventReportFooterImage());
                else
                    SetupStandardFooter(section, _evt.Name, _evt.GetEventReportFooterImage());

                section.PageSetup.TopMargin = headerHeight;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                //Determine the additional columns required
                var showClass = session.Competitors.GroupBy(x => x.RaceClassCode).Count() > 1;
                // Novice status is part of the grouping key, so two competitors with the same
                // subclass but different novice flags still make the subclass column appear.
                var showSubclass = session.Competitors.GroupBy(x => $"{x.SubClass}{x.IsNovice}").Count() > 1;

                var table = section.AddTable();
                table.Rows.Alignment = RowAlignment.Center;

                table.AddColumn(Unit.FromCentimeter(0.8));
                table.AddColumn(Unit.FromCentimeter(1));

                // Class, if shown, is always column 2; subclass follows it; name and qualification
                // come next. With both optional columns, class is 2, subclass 3, name 4,
                // qualification 5 and the first breakdown column 6.
                var positionOffset = 2;
                var numberOffset = 2;
                var nameOffset = 2;
                var qualificationPosOffset = 3;
                if (showClass)
                {
                    table.AddColumn(Unit.FromCentimeter(2));
                    nameOffset++;
                    qualificationPosOffset++;
                    numberOffset++;
                }
                if (showSubclass)
                {
                    table.AddColumn(Unit.FromCentimeter(1.5));
                    nameOffset++;
                    qualificationPosOffset++;
                }

                table.AddColumn(Unit.FromCentimeter(3.5));
                table.AddColumn(Unit.FromCentimeter(4));

                // Unlike the document-wide maximum, this count is per session, so each table has
                // only as many breakdown columns as its own longest breakdown.
                var maxlap = session.Competitors.Select(x => x.GridBreakdown?.Count() ?? 0).OrderByDescending(x => x).FirstOrDefault();
                for (var i = 1; i <= maxlap; i++)
                    table.AddColumn(Unit.FromCentimeter(1.5));

                var row = table.AddRow();
                row.Format.Font.Bold = true;
                table.Format.Font.Size = 11;
                row.Format.Alignment = ParagraphAlignment.Center;
                row.Cells[0].AddParagraph("Pos");
                row.Cells[1].AddParagraph("No.");
                if (showClass)
                    row.Cells[positionOffset].AddParagraph("Cls");
                if (showSubclass)
                    row.Cells[numberOffset].AddParagraph("SC");
                row.Cells[nameOffset].AddParagraph("Name");
                row.Cells[nameOffset].Format.Alignment = ParagraphAlignment.Left;

                for (var i = 1; i <= maxlap; i++)
                {
                    // Breakdown columns start one after the qualification column, so S1 sits at
                    // qualificationPosOffset + 1.
                    row.Cells[qualificationPosOffset + i].AddParagraph($"S{i}");
                    row.Cells[qualificationPosOffset + i].Format.Alignment = ParagraphAlignment.Center;
                }

                // The edge spans every column in the header row: two fixed, the optional ones,
                // name, qualification and maxlap breakdown columns, which equals
                // qualificationPosOffset + 1 + maxlap.
                table.SetEdge(0, 0, qualificationPosOffset + 1 + maxlap, 1, Edge.Bottom, BorderStyle.Single, 0.75,
                    MigraDocCore.DocumentObjectModel.Colors.Black);

                // Rows follow the overall position, while the Pos cell shows the class grid
                // position.
                foreach (var competitor in session.Competitors.OrderBy(x => x.OverallPosition))
                {
                    var positionText = string.IsNullOrWhiteSpace(competitor.Number) ? "" : competitor.Number;
                    var nameText = string.IsNullOrWhiteSpace(competitor.Name) ? "" : competitor.Name;
                    var striperow = AddStripedRow(table, 1);
                    // ClassGridPosition is shown plus one, so a stored 0 prints as 1.
                    striperow.Cells[0].AddParagraph((competitor.ClassGridPosition + 1).ToString()).Format.Alignment = ParagraphAlignment.Right;
                    striperow.Cells[1].AddParagraph(positionText).Format.Alignment = ParagraphAlignment.Right;
                    if (showClass)
                        striperow.Cells[positionOffset].AddParagraph(competitor.RaceClassCode ?? string.Empty).Format.Alignment = ParagraphAlignment.Left;
                    if (showSubclass)
                    {
                        // Novices get an "N " prefix before the subclass.
                        var sc = (competitor.IsNovice ? "N " : "") + competitor.SubClass;
                        striperow.Cells[numberOffset].AddParagraph(sc).Format.Alignment = ParagraphAlignment.Left;
                    }

                    striperow.Cells[nameOffset].AddParagraph(nameText).Format.Alignment = ParagraphAlignment.Left;
                    var paragraph = striperow.Cells[qualificationPosOffset].AddParagraph(competitor.Qualification);
                    paragraph.Format.Alignment = ParagraphAlignment.Left;
                    paragraph.Format.Font.Size = 9.5;

                    var breakdown = (competitor.GridBreakdown ?? new List<string>()).ToList();
                    for (var i = 1; i <= maxlap; i++)
                    {
                        // With maxlap 3 and a competitor holding two entries, S1 and S2 show those
                        // entries and S3 shows "-"; a null breakdown fills every column with "-".
                        var gridname = i <= breakdown.Count ? breakdown[i - 1] : "-";
                        var gridparagraph = striperow.Cells[qualificationPosOffset + i].AddParagraph(gridname);
                        gridparagraph.Format.Alignment = ParagraphAlignment.Left;
                        gridparagraph.Format.Font.Size = 7.5;
                    }
                }


            }

            return document;
        }
    }
}

/*
 * Builds a portrait document listing each session's grid order, one section and table per session.
 * Each table has Pos and No. columns, optional class and subclass columns, a name column whose
 * width shrinks to make room for the optional ones, an optional team driver column, and a
 * qualification column. The optional columns are decided per session from the competitors' data,
 * and their presence shifts the column indexes used when filling each row. Title and output folder
 * come from the event and the number of sessions.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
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
    public class SessionGridListReport : ReportBase
    {
        readonly Event _evt;
        private readonly IEnumerable<SessionGrid> _sessions;

        public SessionGridListReport(IPrintProcessor printProcessor, Event evt, IEnumerable<SessionGrid> sessions) : base(printProcessor)
        {
            _evt = evt;
            _sessions = sessions;
        }

        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        protected override string ReportName
        {
            get
            {
                if (_sessions.Count() == 1) return $"{_sessions.First().Name} Grid List";
                return "Grid List";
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

            // This report is always portrait, whatever the number of columns.
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            foreach (var session in _sessions)
            {
                var section = CreateSection(document, pageSetup);

                var headerHeight = SetupStandardHeader(section, _evt, session.Name, "Grid", _evt.GetReportHeaderHeight());
                // The footer is set up from both the event and the session.
                SetupGridFooter(section, _evt, session);
                section.PageSetup.TopMargin = headerHeight;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                //Determine the additional columns required
                var showClass = session.Competitors.GroupBy(x => x.RaceClassCode).Count() > 1;
                var showSubclass = session.Competitors.GroupBy(x => $"{x.SubClass}{x.IsNovice}").Count() > 1;
                // The driver column appears only for team sessions where at least one competitor
                // has a non-blank team driver name.
                var showTeam = session.EventCompetitorType == EventCompetitorType.Team &&
                               session.Competitors.Any(c => !string.IsNullOrWhiteSpace(c.TeamDriverName));

                var table = section.AddTable();
                table.Rows.Alignment = RowAlignment.Center;

                table.AddColumn(Unit.FromCentimeter(1.5));
                table.AddColumn(Unit.FromCentimeter(1.5));
                // The name column gets the width left after the optional columns: 9 cm, or 7 cm
                // with a driver column, less 1.5 cm each for class and subclass; a team table with
                // both gets 7 - 1.5 - 1.5 = 4 cm.
                double remainingCentimetersTotal = showTeam ? 7 : 9;
                var positionOffset = 2;
                var numberOffset = 2;
                var nameOffset = 2;
                var qualificationPosOffset = 3;
                // Stays -1 unless the driver column is added, and it is only read when showTeam is
                // true.
                var driverOffset = -1;
                if (showClass)
                {
                    table.AddColumn(Unit.FromCentimeter(2));
                    nameOffset++;
                    remainingCentimetersTotal -= 1.5;
                    qualificationPosOffset++;
                    numberOffset++;
                }

                if (showSubclass)
                {
                    table.AddColumn(Unit.FromCentimeter(1.5));
                    qualificationPosOffset++;
                    remainingCentimetersTotal -= 1.5;
                    nameOffset++;
                }

                table.AddColumn(Unit.FromCentimeter(remainingCentimetersTotal));
                if (showTeam)
                {
                    table.AddColumn(Unit.FromCentimeter(3.5));
                    // The driver column takes the index the qualification column would have had,
                    // pushing qualification one place right.
                    driverOffset = qualificationPosOffset;
                    qualificationPosOffset++;

                }

                table.AddColumn(Unit.FromCentimeter(4.5));


                var row = table.AddRow();
                row.Format.Font.Bold = true;
                // The font size depends on how many competitors the session has and on the
                // promoter's scaling setting, and applies to the whole table.
                var fontSize = GetFontSize(session.Competitors.Count(), _evt.Promoter.DisableReportScaling);
                table.Format.Font.Size = fontSize;
                row.Format.Alignment = ParagraphAlignment.Center;
                row.Cells[0].AddParagraph("Pos");
                row.Cells[1].AddParagraph("No.");
                if (showClass)
                    row.Cells[positionOffset].AddParagraph("Cls");
                if (showSubclass)
                    row.Cells[numberOffset].AddParagraph("SC");
                row.Cells[nameOffset].AddParagraph("Name");
                row.Cells[nameOffset].Format.Alignment = ParagraphAlignment.Left;
                if (showTeam)
                {
                    row.Cells[driverOffset].AddParagraph("Driver");
                    row.Cells[driverOffset].Format.Alignment = ParagraphAlignment.Left;
                }


                // The edge covers all columns of the header row, whose count is one more than the
                // qualification column's index since that column is last.
                table.SetEdge(0, 0, qualificationPosOffset + 1, 1, Edge.Bottom, BorderStyle.Single, 0.75,
                    MigraDocCore.DocumentObjectModel.Colors.Black);

                foreach (var competitor in session.Competitors.OrderBy(x => x.OverallPosition))
                {
                    var positionText = string.IsNullOrWhiteSpace(competitor.Number) ? "" : competitor.Number;
                    var striperow = ReportBase.AddStripedRow(table, 1);
                    // ClassGridPosition is zero-based here too, so one is added before it is
                    // formatted.
                    striperow.Cells[0].AddParagraph((competitor.ClassGridPosition + 1).ToPosition()).Format.Alignment = ParagraphAlignment.Right;
                    striperow.Cells[1].AddParagraph(positionText).Format.Alignment = ParagraphAlignment.Right;
                    if (showClass)
                        striperow.Cells[positionOffset].AddParagraph(competitor.RaceClassCode ?? string.Empty).Format.Alignment = ParagraphAlignment.Left;
                    if (showSubclass)
                    {
                        var sc = (competitor.IsNovice ? "N " : "") + competitor.SubClass;
                        striperow.Cells[numberOffset].AddParagraph(sc).Format.Alignment = ParagraphAlignment.Left;
                    }

                    striperow.Cells[nameOffset].AddParagraph(competitor.Name ?? "").Format.Alignment = ParagraphAlignment.Left;
                    if (showTeam)
                    {
                        var paragraph = striperow.Cells[driverOffset].AddParagraph(competitor.TeamDriverName ?? "");
                        // Driver names print 1.5 points smaller than the table's font size.
                        paragraph.Format.Font.Size = fontSize - 1.5;
                        paragraph.Format.Alignment = ParagraphAlignment.Left;
                    }

                    // Qualification text goes in the last column, after the driver column when one
                    // is shown.
                    striperow.Cells[qualificationPosOffset].AddParagraph(competitor.Qualification).Format.Alignment = ParagraphAlignment.Left;
                }


            }

            return document;
        }


    }
}

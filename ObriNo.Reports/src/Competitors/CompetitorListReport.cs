/*
 * Builds a MigraDoc document listing one event's racing competitors as one table per
 * group-and-class key, filtered by the flags, classes and hire transponder numbers given to the
 * constructor. The flags are stored once, and BuildDocument applies them together, so every flag
 * that is set must hold for a competitor. ReportName picks the title from the same flags and feeds
 * both the document title and the page header. Page setup, header, footer, column and striped-row
 * helpers come from ReportBase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Comparers;
using ObriNo.Reports.PrintProcessing;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.Competitors
{
    public class CompetitorListReport : ReportBase
    {
        private readonly Event _evt;
        private readonly bool _novicesOnly;
        private readonly bool _unmatchedTxOnly;
        private readonly bool _membersOnly;
        private readonly bool _hireTranspondersOnly;
        private readonly IEnumerable<RaceClass> _classes;
        private readonly IEnumerable<int> _hireTransponders;

        public CompetitorListReport(IPrintProcessor printProcessor, Event evt, bool novicesOnly, bool unmatchedTxOnly, bool membersOnly, bool hireTranspondersOnly, IEnumerable<RaceClass> classes, IEnumerable<int> hireTransponders) : base(printProcessor)
        {
            _evt = evt;
            _novicesOnly = novicesOnly;
            _unmatchedTxOnly = unmatchedTxOnly;
            _membersOnly = membersOnly;
            _hireTranspondersOnly = hireTranspondersOnly;
            _classes = classes;
            _hireTransponders = hireTransponders;
        }

        /// <summary>
        /// Output goes in a folder named by the event date and then its cleaned name, so all
        /// reports for one event share a folder.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        protected override string ReportName
        {
            get
            {
                // When several flags are set, the title is chosen in this order: hire
                // transponders, then novices, then members. The unmatched-transponder flag has no
                // title of its own.
                if (_hireTranspondersOnly) return "Hired transponders";
                if (_novicesOnly) return "Novice List";
                if (_membersOnly) return "Members list";
                return "Competitor List";
            }
        }

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);

            ConfigureStyles(document);
            var section = CreateSection(document, pageSetup);

            // The header helper returns the space it needs, and that value becomes the top margin
            // below so the body starts under the header.
            var topMargin = SetupStandardHeader(section, _evt, _evt.Name, ReportName,
                _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);

            section.PageSetup.TopMargin = topMargin;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            // A flag that is off lets every competitor through. Unmatched means a transponder
            // number of 0, and classes are matched by Code only, so an empty classes collection
            // yields an empty report. Survivors are grouped by FormattedGroupAndClassCode into
            // lists keyed the same way.
            var relevantCompetitors = _evt.EventCompetitors
                .Where(c =>
                    c.IsRacing &&
                    (!_novicesOnly || c.IsNovice) &&
                    (!_unmatchedTxOnly || (c.TransponderNumber == 0)) &&
                    (!_membersOnly || c.IsMember) &&
                    (!_hireTranspondersOnly || _hireTransponders.Contains(c.TransponderNumber)) &&
                    _classes.Any(rc => rc.Code == c.RaceClass.Code))
                .ToLookup(ec => ec.FormattedGroupAndClassCode)
                .Where(x => x.Any())
                .ToDictionary(x => x.Key, x => x.ToList());

            var numberComparer = new NumberComparer();
            // Groups are printed in sorted key order, and each one gets its own table.
            foreach (var groupKey in relevantCompetitors.Keys.OrderBy(x => x))
            {
                var groupedCompetitors = relevantCompetitors[groupKey];
                // The class and group name are read from the first entry, because every entry in a
                // group shares its key.
                var exampleCompetitor = groupedCompetitors.First();
                var raceClass = exampleCompetitor.RaceClass;
                var groupName = exampleCompetitor.CompetitorGroupCode;

                var anyLicences = groupedCompetitors.Any(c => !string.IsNullOrWhiteSpace(c.Competitor.LicenseNumber));
                // The index stays 0 when the column is absent, but it is only read when the
                // matching any flag is true.
                int licenceColIndex = 0;
                var anyMembers = groupedCompetitors.Any(c => c.IsMember);
                int memberColIndex = 0;

                var competitorsTable = section.AddTable();
                competitorsTable.Rows.Alignment = RowAlignment.Center;
                competitorsTable.KeepTogether = true;
                AddColumn(competitorsTable, 1, ParagraphAlignment.Center);
                AddColumn(competitorsTable, 1.6, ParagraphAlignment.Right);
                AddColumn(competitorsTable, 6.2, ParagraphAlignment.Left);
                AddColumn(competitorsTable, 2.8, ParagraphAlignment.Right);

                if (anyLicences)
                {
                    // The optional columns follow the four fixed ones, so Licence is index 4, and
                    // Member is 5, or 4 when there are no licences.
                    licenceColIndex = AddColumn(competitorsTable, 2, ParagraphAlignment.Right).Index;
                }

                if (anyMembers)
                {
                    memberColIndex = AddColumn(competitorsTable, 1.5, ParagraphAlignment.Right).Index;
                }

                var row = competitorsTable.AddRow();
                var subClsStr = string.IsNullOrWhiteSpace(groupName) ? "" : "Group: " + groupName + " ";
                var personDescription = _novicesOnly ? "novices" : "competitors";
                // For example, class Junior, group A and 12 entries give "Junior competitors
                // Group: A (12)", and without a group name the "Group:" part is left out.
                var componentLabelText = $"{raceClass.Name} {personDescription} {subClsStr}({groupedCompetitors.Count})";
                var labelParagraph = row.Cells[0].AddParagraph(componentLabelText);
                labelParagraph.Format.Font.Size = 14;
                labelParagraph.Format.Font.Bold = true;
                row.HeadingFormat = true;
                // HeadingFormat repeats the label and header rows on each page, and KeepWith holds
                // the label on the same page as the header row.
                row.KeepWith = 1;
                labelParagraph.Format.SpaceBefore = Unit.FromMillimeter(6);
                // The label spans only the four fixed columns, not the optional Licence or Member
                // columns.
                row.Cells[0].MergeRight = 3;

                var headerRow = competitorsTable.AddRow();
                headerRow.Format.Font.Bold = true;
                headerRow.Format.Alignment = ParagraphAlignment.Center;
                headerRow.HeadingFormat = true;
                headerRow.Cells[0].AddParagraph("No.");
                headerRow.Cells[1].AddParagraph("sub cls");
                headerRow.Cells[2].AddParagraph("Name");
                headerRow.Cells[3].AddParagraph("Transponder");
                if (anyLicences)
                {
                    headerRow.Cells[licenceColIndex].AddParagraph("Licence");
                }
                if (anyMembers)
                {
                    headerRow.Cells[memberColIndex].AddParagraph("Member");
                }

                competitorsTable.SetEdge(0, 1, competitorsTable.Columns.Count, 1, Edge.Horizontal, BorderStyle.Single, 0.75, Colors.Black);

                // Rows are ordered by race number through NumberComparer.
                foreach (var competitor in groupedCompetitors.OrderBy(x => x.Number, numberComparer))
                {
                    var cr = AddStripedRow(competitorsTable, 2);

                    // Missing text values print as empty cells. A transponder of 0 prints as "0".
                    cr.Cells[0].AddParagraph(competitor.Number ?? string.Empty);
                    cr.Cells[1].AddParagraph(competitor.SubClass ?? string.Empty);
                    cr.Cells[2].AddParagraph(competitor.Name ?? string.Empty);
                    cr.Cells[3].AddParagraph(competitor.TransponderNumber.ToString());
                    if (anyLicences)
                    {
                        cr.Cells[licenceColIndex].AddParagraph(competitor.Competitor.LicenseNumber);
                    }

                    if (anyMembers)
                    {
                        // Members are marked "Yes", and other cells are left blank so that only
                        // members stand out.
                        cr.Cells[memberColIndex].AddParagraph(competitor.IsMember ? "Yes" : "");
                    }
                }
            }

            return document;
        }

    }
}

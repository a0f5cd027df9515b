/*
 * Builds a one-section document that lists circuit safety checks in a two-column table of check
 * time and checker, with the newest check first. The page size and header come from the supplied
 * default promoter. The rows come from the check sequence given to the constructor, which is
 * sorted when the document is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using ObriNo.Reports.Extensions;

namespace ObriNo.Reports.TrackRecords
{
    public class CircuitSafetyChecksReport : ReportBase
    {
        private readonly Promoter _defaultPromoter;
        private readonly IEnumerable<CircuitSafetyCheck> _safetyChecks;
        public CircuitSafetyChecksReport(IPrintProcessor printProcessor, Promoter defaultPromoter, IEnumerable<CircuitSafetyCheck> safetyChecks)
            : base(printProcessor)
        {
            _defaultPromoter = defaultPromoter;
            _safetyChecks = safetyChecks;
        }

        protected override string FolderName
        {
            get { return CleanPathString("Circuit Safety Checks"); }
        }

        protected override string ReportName
        {
            get { return "Circuit Safety Checks"; }
        }

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = this.ReportName } };

            var pageSetup = ConfigurePortraitReport(document, _defaultPromoter.PaperSize);
            ConfigureStyles(document);

            var section = CreateSection(document, pageSetup);
            // The promoter's stored header height is passed in, and the returned height becomes
            // the top margin below.
            var headerHeight = SetupStandardHeader(section, _defaultPromoter, "Circuit Safety Checks", "Circuit Safety Checks", _defaultPromoter.ReportHeaderHeight);
            SetupGeneralFooter(section, _defaultPromoter);
            section.PageSetup.TopMargin = headerHeight;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            var table = section.AddTable();
            table.Rows.Alignment = RowAlignment.Center;
            // KeepTogether asks MigraDoc to keep the table from splitting across pages where it
            // can.
            table.KeepTogether = true;
            table.Format.Font.Size = Unit.FromPoint(11);

            AddColumn(table, 6.0, ParagraphAlignment.Left);
            AddColumn(table, 8.0, ParagraphAlignment.Left);

            var row = table.AddRow();
            row.Format.Font.Bold = true;
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Left;
            row.Cells[0].AddParagraph("Time");
            row.Cells[1].AddParagraph("Checked by");
            // Draws a rule under the heading row across both columns.
            table.SetEdge(0, 0, 2, 1, Edge.Bottom, BorderStyle.Single, Unit.FromPoint(0.75), Colors.Black);

            // Sorted descending by WhenChecked, so the most recent check is listed first.
            foreach (var c in _safetyChecks.OrderByDescending(c => c.WhenChecked))
            {
                var r = AddStripedRow(table, 1);
                r.VerticalAlignment = VerticalAlignment.Center;
                r.Height = Unit.FromMillimeter(6.0);
                r.Cells[0].AddParagraph(c.WhenChecked.FullDate());
                // A check with no recorded checker prints an empty cell instead of failing.
                r.Cells[1].AddParagraph(c.CheckedBy ?? "");
            }

            return document;
        }

    }
}

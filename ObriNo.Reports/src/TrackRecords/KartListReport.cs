/*
 * Prints every kart as one row of a single table on a portrait page, under the default promoter's
 * header and general footer. Rows are ordered by class code and then by kart number using
 * NumberComparer. Each row shows class name, number, name, transponder, chassis, engine and an
 * archived flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Comparers;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNo.Reports.TrackRecords
{
    public class KartListReport : ReportBase
    {
        /// <summary>
        /// A single shared comparer instance, used by the ThenBy below to order the Number values.
        /// </summary>
        private static readonly NumberComparer NumberComparer = new NumberComparer();

        private readonly Promoter                        _defaultPromoter;
        private readonly IEnumerable<Kart>               _karts;
        private readonly IDictionary<int, int>           _transponderShortCodes;

        public KartListReport(IPrintProcessor printProcessor, Promoter defaultPromoter, IEnumerable<Kart> karts, IDictionary<int, int> transponderShortCodes) : base(printProcessor)
            {
                _defaultPromoter       = defaultPromoter;
                _karts                 = karts;
                _transponderShortCodes = transponderShortCodes;
            }

        protected override string FolderName => CleanPathString("Karts");
        protected override string ReportName => "Karts";

        protected override Document BuildDocument()
        {
            var doc = new Document {Info = {Title = ReportName}};
            var pageSetup = ConfigurePortraitReport(doc, _defaultPromoter.PaperSize);

            ConfigureStyles(doc);

            var section = CreateSection(doc, pageSetup);
            // The empty title and "Karts" subtitle go into the standard header. The returned
            // height becomes the top margin.
            var top = SetupStandardHeader(section, _defaultPromoter, "", $"Karts", _defaultPromoter.ReportHeaderHeight);
            SetupGeneralFooter(section, _defaultPromoter);

            section.PageSetup.TopMargin    = top;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            var table = section.AddTable();
            table.Rows.Alignment = RowAlignment.Center;
            table.KeepTogether   = true;
            table.Format.Font.Size = 11;

            // Seven columns, one per heading cell below. The number column is centred.
            AddColumn(table, 3);
            AddColumn(table, 1, ParagraphAlignment.Center);
            AddColumn(table, 4);
            AddColumn(table, 2);
            AddColumn(table, 3);
            AddColumn(table, 3);
            AddColumn(table, 2);

            var heading = table.AddRow();
            heading.Format.Font.Bold    = true;
            heading.HeadingFormat       = true;
            heading.Format.Alignment    = ParagraphAlignment.Left;
            heading.Cells[0].AddParagraph("Class");
            heading.Cells[1].AddParagraph("No");
            heading.Cells[2].AddParagraph("Name");
            heading.Cells[3].AddParagraph("Txp");
            heading.Cells[4].AddParagraph("Chassis");
            heading.Cells[5].AddParagraph("Engine");
            heading.Cells[6].AddParagraph("Archived");

            // Boxes the heading row across all 7 columns; the count must change if columns are
            // added.
            table.SetEdge(0, 0, 7, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);


            // Sorted by class Code, although the row prints the class Name, so classes group by
            // code order.
            foreach (var kart in _karts.OrderBy(k => k.Class.Code).ThenBy(k => k.Number, NumberComparer))
            {
                var row = AddStripedRow(table, 1);
                row.VerticalAlignment = VerticalAlignment.Center;
                row.Height            = Unit.FromMillimeter(6);

                row.Cells[0].AddParagraph(kart.Class.Name);
                row.Cells[1].AddParagraph(kart.Number);
                row.Cells[2].AddParagraph(kart.Name);
                row.Cells[3].AddParagraph(kart.TransponderNumber.ToString());
                // Missing chassis or engine numbers print as blank rather than failing.
                row.Cells[4].AddParagraph(kart.ChassisNumber ?? "");
                row.Cells[5].AddParagraph(kart.EngineNumber ?? "");
                // Only archived karts show "Yes", centred; others are left empty.
                row.Cells[6].AddParagraph(kart.Archived ? "Yes" : "").Format.Alignment = ParagraphAlignment.Center;
            }

            return doc;
        }
    }
}

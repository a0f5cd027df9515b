/*
 * Builds a MigraDoc document listing transponders by Id and long number. They are laid out in up
 * to three Id/Number column pairs, and each pair takes 40 entries before the next pair is used.
 * The page carries the default promoter's header and a footer with the print time and images.
 * BuildDocument sets up the page, styles, header and footer first, then fills a single table.
 */
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using ObriNo.Reports.Extensions;
using RaceManagement.Core.Model;
using Section = MigraDocCore.DocumentObjectModel.Section;
using Table = MigraDocCore.DocumentObjectModel.Tables.Table;

namespace ObriNo.Reports.HireTransponders
{
    public class HireTranspondersReport : ReportBase
    {
        private readonly Promoter _defaultPromoter;
        private readonly IList<Transponder> _transponders;

        public HireTranspondersReport(IPrintProcessor printProcessor, Promoter defaultPromoter, IEnumerable<Transponder> transponders) : base(printProcessor)
        {
            _defaultPromoter = defaultPromoter;
            // ToList enumerates the sequence once, so the count check and the layout loop see the
            // same items.
            _transponders = transponders.ToList();
        }

        protected override string FolderName => string.Empty;

        protected override string ReportName => "Hire transponders";

        protected override Document BuildDocument()
        {
            var doc = new Document
            {
                Info =
                {
                    Title = ReportName,
                }
            };

            var pageSetup = ConfigurePortraitReport(doc, _defaultPromoter.PaperSize);
            ConfigureStyles(doc);
            var mainSection = CreateSection(doc, pageSetup);
            var topMarginForHeader = SetupStandardHeader(mainSection, _defaultPromoter, string.Empty, "Hire transponders", _defaultPromoter.ReportHeaderHeight);
            SetupFooter(mainSection);
            mainSection.PageSetup.TopMargin = topMarginForHeader;
            mainSection.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            var table = mainSection.AddTable();
            table.Format.Font.Size = 11;
            table.Rows.Alignment = RowAlignment.Center;

            // Pairs start at columns 0, 3 and 6, matching the col values chosen below; columns 2
            // and 5 are 1 cm gaps between pairs.
            table.AddColumn(Unit.FromCentimeter(1.8));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(1));
            table.AddColumn(Unit.FromCentimeter(1.8));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(1));
            table.AddColumn(Unit.FromCentimeter(1.8));
            table.AddColumn(Unit.FromCentimeter(2.5));

            Row headingRow = table.AddRow();
            // HeadingFormat makes this row repeat at the top of each page the table covers.
            headingRow.HeadingFormat = true;
            headingRow.Format.Font.Bold = true;
            int transponderCount = _transponders.Count;
            headingRow.Cells[0].AddParagraph("Id");
            headingRow.Cells[1].AddParagraph("Number");
            table.SetEdge(0, 0, 2, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

            // Extra heading pairs appear only when entries reach them: more than 40 items fill the
            // second pair, and more than 80 fill the third.
            if (transponderCount > 40)
            {
                headingRow.Cells[3].AddParagraph("Id");
                headingRow.Cells[4].AddParagraph("Number");
                table.SetEdge(3, 0, 2, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

                if (transponderCount > 80)
                {
                    headingRow.Cells[6].AddParagraph("Id");
                    headingRow.Cells[7].AddParagraph("Number");
                    table.SetEdge(6, 0, 2, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);
                }

            }
            int counter = 1;
            int rowNum = 1;
            foreach (var transponder in _transponders)
            {
                // Every 40 items move one pair to the right, and every 120 wrap back to the first
                // pair: item 41 gives 40/40%3 = 1, so column 3, and item 121 gives 3%3 = 0, so
                // column 0.
                int blockNum = (counter - 1)/ 40 % 3;
                int col;
                switch (blockNum)
                {
                    case 0:
                        col = 0;
                        break;
                    case 1:
                        col = 3;
                        break;
                    case 2:
                        col = 6;
                        break;
                    default:
                        col = 0;
                        break;
                }
                Row row = GetRow(table, rowNum);
                row.Cells[col].AddParagraph(transponder.Id.ToString());
                row.Cells[col + 1].AddParagraph(transponder.LongNumber.ToString());
                // Even positions are shaded; every block of 40 starts on an odd position, so its
                // first entry is plain.
                if (counter % 2 == 0)
                {
                    row.Cells[col].Shading.Color = StripedRowColor;
                    row.Cells[col + 1].Shading.Color = StripedRowColor;
                }

                counter++;
                // After a block's 40th item, rowNum goes back to that block's first row. Counter
                // 41 or 81 gives 41/120 = 0 and row 1, so items 41 and 81 sit beside item 1.
                // Counter 121 gives row 41, which puts items 121–160 below the first 40.
                if ((counter - 1) % 40 == 0)
                {
                    int blockInPage = counter / (40 * 3);
                    rowNum = 1 + 40 * blockInPage;
                }
                else
                {
                    rowNum++;
                }
            }
            return doc;
        }

        /// <summary>
        /// The footer is a table with 15.5 cm and 3.5 cm columns. The first row spans both and
        /// shows the print time right-aligned, the second holds the promoter's footer image and a
        /// logo, and each row gets a thin top border.
        /// </summary>
        private void SetupFooter(Section mainSection)
        {
            var footerTable = mainSection.Footers.Primary.AddTable();
            footerTable.Format.Font.Size = 8;
            footerTable.LeftPadding = Unit.Zero;
            footerTable.RightPadding = Unit.Zero;
            footerTable.BottomPadding = Unit.Zero;
            footerTable.AddColumn(Unit.FromCentimeter(15.5));
            footerTable.AddColumn(Unit.FromCentimeter(3.5));
            var printedRow = footerTable.AddRow();
            printedRow.Cells[0].MergeRight = 1;
            printedRow.Cells[0].AddParagraph("Printed: " + System.DateTime.Now.FullDate()).Format.Alignment = ParagraphAlignment.Right;

            var footerRow = footerTable.AddRow();
            footerRow.Height = Unit.FromCentimeter(1.6);
            AddFooterImage(_defaultPromoter, footerRow.Cells[0]);
            AddPrivenexLogo(footerRow.Cells[1]);
            footerTable.SetEdge(0, 0, 2, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
            footerTable.SetEdge(0, 1, 2, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
        }
    }
}

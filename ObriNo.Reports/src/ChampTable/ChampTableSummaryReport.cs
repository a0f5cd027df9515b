/*
 * Renders championship standings, one section per table, in portrait pages sized by the promoter's
 * paper setting. The columns for each table depend on its data: four fixed competitor columns, one
 * per round, one per distinct bonus-point round, a penalty column only when some penalty is above
 * zero, then To count and Total. The header row and each data row fill cells with the same running
 * cIndex, so their column order must stay in step with the AddColumn calls. Rows come from
 * ScoresToShow after Recalculate(false) has run on the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using ObriNo.Core;

namespace ObriNo.Reports.ChampTable
{
    public class ChampTableSummaryReport : ReportBase
    {
        private readonly Promoter _promoter;
        private readonly bool _isSummary;

        /// <summary>
        /// Materialised once so that Count and First() don't enumerate the source again; FolderName
        /// and ReportName call First(), which needs at least one table.
        /// </summary>
        private readonly List<ChampionshipTable> _tables;

        public ChampTableSummaryReport(IPrintProcessor printProcessor, Promoter promoter, IEnumerable<ChampionshipTable> tables, bool isSummary)
            : base(printProcessor)
        {
            _promoter = promoter;
            _isSummary = isSummary;
            _tables = tables.ToList();
        }

        protected override string FolderName =>
            CleanPathString(Path.Combine(CleanFilenameString(_tables.First().Championship.ChampionshipCode),
                "Championship tables"));

        /// <summary>
        /// Only a single table gives a specific name, with " Summary" added when _isSummary is set;
        /// for example, a table for a championship named X gives "X Championship Table Summary".
        /// </summary>
        protected override string ReportName =>
            _tables.Count != 1 ? "Championship Tables" : _tables.First().Championship.Name + " Championship Table" + (_isSummary ? " Summary" : "");

        protected override Document BuildDocument()
        {
            var doc = new Document { Info = { Title = ReportName } };

            var pageSetup = ConfigurePortraitReport(doc, _promoter.PaperSize);
            ConfigureStyles(doc);

            foreach (var t in _tables)
            {
                // Both of these are read before Recalculate runs. A table whose penalties are all
                // null or zero gets no Pen column.
                var showPenalties = t.Scores.Any(s => s.Penalty.HasValue && s.Penalty > 0);
                // Bonus points for rounds 2, 2 and 5 give two columns, "BP R2" and "BP R5"; a null
                // BonusPoints list gives none.
                var allBonusPoints = t.Championship.BonusPoints?.Select(x => (short)x.RoundNumber).Distinct().ToList() ?? Enumerable.Empty<short>().ToList();

                t.Recalculate(false);

                var numRounds = t.Championship.NumberOfRounds;
                var section = CreateSection(doc, pageSetup);

                var topMargin = SetupStandardHeader(section, _promoter, t.Championship.Name,
                    "Championship standings", _promoter.ReportHeaderHeight);

                SetupStandardFooter(section, "", _promoter.ReportFooterImage);

                section.PageSetup.TopMargin = topMargin;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                var listTable = section.AddTable();
                listTable.Rows.Alignment = RowAlignment.Center;
                listTable.LeftPadding = Unit.FromMillimeter(0.75);
                listTable.RightPadding = Unit.FromMillimeter(0.75);

                listTable.AddColumn(Unit.FromCentimeter(0.6)); // Position
                listTable.AddColumn(Unit.FromCentimeter(0.8)); // No.
                listTable.AddColumn(Unit.FromCentimeter(3.0)); // Name
                listTable.AddColumn(Unit.FromCentimeter(0.6)); // Sub-class
                // With six rounds, two bonus rounds and penalties, the table has 4 + 6 + 2 + 1 + 2
                // = 15 columns.
                for (var round = 1; round <= numRounds; round++)
                    listTable.AddColumn(Unit.FromCentimeter(0.7)); // Scores

                foreach (var _ in allBonusPoints)
                    listTable.AddColumn(Unit.FromCentimeter(0.9)); // Bonus points

                if (showPenalties)
                    listTable.AddColumn(Unit.FromCentimeter(0.7)); // Penalty

                listTable.AddColumn(Unit.FromCentimeter(1.4)); // No. to count
                listTable.AddColumn(Unit.FromCentimeter(0.9)); // Total

                var headerRow = listTable.AddRow();
                // HeadingFormat makes the header row repeat on each page when a table runs onto
                // the next page.
                headerRow.HeadingFormat = true;
                headerRow.Format.Font.Bold = true;
                headerRow.Format.Alignment = ParagraphAlignment.Center;
                headerRow.VerticalAlignment = VerticalAlignment.Bottom;

                var cIndex = 0;
                // "Competitor" goes in cell 1 and merges one cell right to cover No. and Name,
                // leaving cIndex at 2. Adding 2 skips Name and the sub-class column, whose header
                // stays blank, so the round headers start at column 4.
                headerRow.Cells[cIndex++].AddParagraph("Pos");
                headerRow.Cells[cIndex].AddParagraph("Competitor");
                headerRow.Cells[cIndex++].MergeRight = 1;
                cIndex += 2;

                for (var round = 1; round <= numRounds; round++)
                    headerRow.Cells[cIndex++].AddParagraph($"R{round}");

                foreach (var bp in allBonusPoints)
                    headerRow.Cells[cIndex++].AddParagraph($"BP R{bp}");

                if (showPenalties)
                    headerRow.Cells[cIndex++].AddParagraph("Pen");

                headerRow.Cells[cIndex++].AddParagraph("To count");
                headerRow.Cells[cIndex++].AddParagraph("Total");

                // The rule spans Columns.Count, so it covers however many optional columns were
                // added.
                listTable.SetEdge(0, 0, listTable.Columns.Count, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

                foreach (var scores in t.ScoresToShow)
                {
                    var row = AddStripedRow(listTable);
                    row.Format.Alignment = ParagraphAlignment.Right;

                    cIndex = 0;
                    row.Cells[cIndex].AddParagraph(scores.Position.ToString());
                    SetRightBorder(row.Cells[cIndex++]);
                    // A null competitor number prints as blank.
                    row.Cells[cIndex].AddParagraph(scores.Competitor.Number ?? string.Empty);
                    SetRightBorder(row.Cells[cIndex++]);
                    var nameCell = AddTextToCell(doc, row.Cells[cIndex], scores.Competitor.Name, 9, '…');
                    nameCell.Format.Alignment = ParagraphAlignment.Left;
                    SetRightBorder(row.Cells[cIndex++]);
                    var subClassCell = AddTextToCell(doc, row.Cells[cIndex], FormatSubClass(scores.Competitor), 8, '…');
                    subClassCell.Format.Alignment = ParagraphAlignment.Center;
                    SetRightBorder(row.Cells[cIndex++]);

                    for (var round = 1; round <= numRounds; round++)
                    {
                        var roundScore = scores.GetRoundScore((short) round);

                        var cell = row.Cells[cIndex++];
                        cell.AddParagraph(roundScore.ToString());
                        cell.Format.Font.Size = 8;

                        // MustCount shading takes precedence over Dropped when both are set.
                        if (roundScore.MustCount) cell.Format.Shading.Color = MustCountScoreColour;
                        else if (roundScore.Dropped) cell.Format.Shading.Color = DroppedScoreColour;

                        SetRightBorder(cell);
                    }

                    foreach (var bp in allBonusPoints)
                    {
                        // A round that has no entry for this competitor, or an entry of zero or
                        // less, shows a blank cell.
                        var txt = scores.BonusPoints.TryGetValue(bp, out var p) && p > 0 ? p.ToString() : "";
                        row.Cells[cIndex].AddParagraph(txt);
                        SetRightBorder(row.Cells[cIndex++]);
                    }

                    if (showPenalties)
                    {
                        row.Cells[cIndex].AddParagraph(scores.Penalty==null ? "" : scores.Penalty.ToString()??"");
                        SetRightBorder(row.Cells[cIndex++]);
                    }

                    row.Cells[cIndex].AddParagraph(scores.BestScore.ToString());
                    SetRightBorder(row.Cells[cIndex++]);

                    // The Total column is the last one, so it gets no right border.
                    row.Cells[cIndex].AddParagraph(scores.TotalScore.ToString());
                }
            }

            return doc;
        }
    }
}

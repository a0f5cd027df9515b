/*
 * Builds one document page section per championship table, laying out each competitor's session
 * scores round by round, then bonus points, an optional penalty column, the counted score and the
 * total. BuildDocument picks one page orientation for the whole document from the widest
 * championship. For each table it then works out the column count and writes two heading rows and
 * one striped row per shown competitor. A single cell pointer walks the columns left to right, and
 * the heading loops and body loops must advance it in the same order so labels sit over their
 * scores. FormatCell prints and shades each score cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNo.Reports.ChampTable
{
    public class ChampTableDetailReport : ReportBase
    {
        /// <summary>
        /// Session type codes that already get fixed per-round columns; merged scores whose
        /// lower-cased code is in this list are left out of the extra columns.
        /// </summary>
        private static string[]                           _standardHeaders = new[] { "h", "pf", "f" };

        /// <summary>
        /// ToList copies the incoming sequence, so FolderName, ReportName and BuildDocument all
        /// read the same snapshot of tables.
        /// </summary>
        private readonly List<ChampionshipTable>         _tables;
        private readonly Promoter                        _promoter;

        public ChampTableDetailReport(IPrintProcessor printProcessor, Promoter promoter, IEnumerable<ChampionshipTable> tables) : base(printProcessor)
            {
                _tables     = tables.ToList();
                _promoter = promoter;
            }

        /// <summary>
        /// The folder is named from the first table's championship code, so an empty table list
        /// makes First throw here.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(CleanFilenameString(_tables.First().Championship.ChampionshipCode), "Championship tables"));
        protected override string ReportName => _tables.Count == 1 ? $"{_tables.First().Championship.Name} Championship Table" : "Championship Tables";

        protected override Document BuildDocument()
        {
            var doc = new Document {Info = {Title = ReportName}};
            // Landscape is chosen if any championship has more than 20 standard session columns,
            // e.g. 8 rounds × (2 heats + 0 pre-finals + 1 final) = 24. Extra merged-session
            // columns are not counted in this test, and every section reuses the chosen setup.
            var pageSetup = _tables.Any(t => t.Championship.NumberOfRounds * (t.Championship.HeatsPerRound + t.Championship.PreFinalsPerRound + t.Championship.FinalsPerRound) > 20)
                                ? ConfigureLandscapeReport(doc, _promoter.PaperSize)
                                : ConfigurePortraitReport(doc, _promoter.PaperSize);

            ConfigureStyles(doc);

            foreach (var table in _tables)
            {
                // Read before Recalculate; the penalty column appears only if some score has a
                // penalty above zero.
                bool showPenalties = table.Scores.Any(s => s.Penalty > 0);
                // Distinct round numbers that carry bonus points, cast to short to match the keys
                // looked up in driver.BonusPoints. A null BonusPoints gives an empty list, and the
                // columns keep the order the rounds are found in, without sorting.
                var bonusPoints = (table.Championship.BonusPoints?.Select(x => (short)x.RoundNumber) ?? Enumerable.Empty<short>()).Distinct().ToList();

                // Called before ScoresToShow, positions, best and total scores are read further
                // down.
                table.Recalculate(false);
                var champRounds = table.Championship.NumberOfRounds;
                // Each round takes one column per session, matching the HeatsPerRound +
                // PreFinalsPerRound + FinalsPerRound cells that the per-session header and body
                // loops below write per round.
                var tableRounds = table.Championship.HeatsPerRound + table.Championship.PreFinalsPerRound + table.Championship.FinalsPerRound;
                
                // For each round above zero, lists the distinct session codes of merged scores
                // that are not H, PF or F. For example, round 2 merged scores coded "H" and "Q"
                // give 2 → ["Q"]. A round whose merged scores are all standard still gets a key,
                // with an empty list.
                var extraScores = table.Scores.SelectMany(s => s.Scores).Where(s => s.Merge != null && s.RoundNumber > 0).ToLookup(s => s.RoundNumber)
                    .ToDictionary(s => (int)s.Key, s => s.Select(sc => sc.SessionTypeCode).Distinct().Where(ms => !_standardHeaders.Contains(ms.ToLower())).ToList());

                // One column per standard session in every round plus one per extra code, e.g. 3
                // rounds × 3 sessions + 1 extra = 10 score columns.
                var totalScoreColumns = champRounds * tableRounds + extraScores.Sum(x => x.Value.Count);
                
                var section = CreateSection(doc, pageSetup);
                // The header helpers return the height they use, which becomes the top margin so
                // the table starts below the header.
                Unit top;
                if (pageSetup.Orientation == Orientation.Landscape)
                {
                    top  = SetupLandscapeHeader(section, _promoter.ReportImageFullName, table.Championship.Name, "Championship standings", _promoter.ReportHeaderHeight);
                    SetupLandscapeFooter(section, "", _promoter.ReportFooterImage);
                }
                else
                {
                    top  = SetupStandardHeader(section, _promoter, table.Championship.Name, "Championship standings", _promoter.ReportHeaderHeight);
                    SetupStandardFooter(section, "", _promoter.ReportFooterImage);
                }

                section.PageSetup.TopMargin    = top;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);
                
                var pdfTable = section.AddTable();
                
                pdfTable.Rows.Alignment = RowAlignment.Center;
                pdfTable.LeftPadding = Unit.FromMillimeter(0.75);
                pdfTable.RightPadding = Unit.FromMillimeter(0.75);
                // Four fixed leading columns: position, number, name and subclass at indexes 0–3,
                // which is why the score columns start at index 4.
                pdfTable.AddColumn(Unit.FromCentimeter(0.6));
                pdfTable.AddColumn(Unit.FromCentimeter(0.8));
                pdfTable.AddColumn(Unit.FromCentimeter(3));
                pdfTable.AddColumn(Unit.FromCentimeter(0.6));

                for (int roundCtr = 1; roundCtr <= totalScoreColumns; roundCtr++)
                    pdfTable.AddColumn(Unit.FromCentimeter(0.5));

                foreach (var rnd in bonusPoints)
                    pdfTable.AddColumn(Unit.FromCentimeter(0.75));

                // Column order here must match the order of cells written in both heading rows and
                // in each body row.
                if (showPenalties)
                    pdfTable.AddColumn(Unit.FromCentimeter(0.7));
                
                pdfTable.AddColumn(Unit.FromCentimeter(1.4));
                pdfTable.AddColumn(Unit.FromCentimeter(0.9));

                var headerRow1 = pdfTable.AddRow();
                headerRow1.HeadingFormat       = true;
                headerRow1.Format.Font.Bold    = true;
                headerRow1.Format.Alignment    = ParagraphAlignment.Center;

                // Both heading rows are marked HeadingFormat so they repeat on each page. Row 1
                // carries the round and BP group labels, and row 2 carries the per-column labels.
                var headerRow2 = pdfTable.AddRow();
                headerRow2.HeadingFormat       = true;
                headerRow2.Format.Font.Bold    = true;
                headerRow2.Format.Alignment    = ParagraphAlignment.Center;

                headerRow2.Cells[0].AddParagraph("Pos");
                headerRow2.Cells[1].AddParagraph("Competitor");
                // Spans "Competitor" across the number and name columns (1 and 2).
                headerRow2.Cells[1].MergeRight = 1;

                // Starts at the first score column and advances one cell per label written.
                int cellPtr = 4;
                
                for (short roundCtr = 1; roundCtr <= champRounds; roundCtr++)
                {
                    headerRow1.Cells[cellPtr].AddParagraph($"R{roundCtr}");
                    // Spans the round label over its standard session columns, e.g. 3 sessions per
                    // round → MergeRight 2.
                    headerRow1.Cells[cellPtr].MergeRight = tableRounds-1;
                    SetLeftBorder(headerRow2.Cells[cellPtr]);

                    for (short qualifying = 1; qualifying <= table.Championship.HeatsPerRound; qualifying++)
                        headerRow2.Cells[cellPtr++].AddParagraph($"H{(table.Championship.HeatsPerRound < 2 ? "" : qualifying.ToString())}");
                    
                    for (short preFinals = 1; preFinals <= table.Championship.PreFinalsPerRound; preFinals++)
                        headerRow2.Cells[cellPtr++].AddParagraph($"PF{(table.Championship.PreFinalsPerRound < 2 ? "" : preFinals.ToString())}");

                    for (short finals = 1; finals <= table.Championship.FinalsPerRound; finals++)
                        headerRow2.Cells[cellPtr++].AddParagraph($"F{(table.Championship.FinalsPerRound < 2 ? "" : finals.ToString())}");

                    // extraScores is keyed by int, and the short round counter converts
                    // implicitly.
                    if (extraScores.TryGetValue(roundCtr, out var otherScores) == true)
                        foreach (var otherScore in otherScores)
                            headerRow2.Cells[cellPtr++].AddParagraph(otherScore);

                    SetRightBorder(headerRow2.Cells.Cast<Cell>().Last());
                }
                
                // The "BP" group label sits above the first bonus column and is merged across them
                // all when there is more than one.
                if (bonusPoints.Any())
                    headerRow1.Cells[cellPtr].AddParagraph("BP");

                if (bonusPoints.Count > 1)
                    headerRow1.Cells[cellPtr].MergeRight = bonusPoints.Count - 1;

                foreach (var rnd in bonusPoints)
                {
                    headerRow2.Cells[cellPtr++].AddParagraph( $"R{rnd}");
                    SetRightBorder(headerRow2.Cells.Cast<Cell>().Last());
                }

                if (showPenalties == true)
                    headerRow2.Cells[cellPtr++].AddParagraph("Pen");

                headerRow2.Cells[cellPtr++].AddParagraph("To count");
                headerRow2.Cells[cellPtr++].AddParagraph("Total");

                // Draws a box around the second heading row only (row index 1) across every
                // column.
                pdfTable.SetEdge(0, 1, pdfTable.Columns.Count, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);

                foreach (var driver in table.ScoresToShow)
                {
                    var row = AddStripedRow(pdfTable, 1);
                    // Right alignment applies to the scores; the name and subclass cells below
                    // override it with left and centre alignment.
                    row.Format.Alignment = ParagraphAlignment.Right;

                    row.Cells[0].AddParagraph(driver.Position.ToString());
                    SetRightBorder(row.Cells[0]);

                    row.Cells[1].AddParagraph(driver.Competitor.Number ?? string.Empty);
                    SetRightBorder(row.Cells[1]);

                    AddTextToCell(doc, row.Cells[2], driver.Competitor.Name, 9, '…').Format.Alignment = ParagraphAlignment.Left;
                    SetRightBorder(row.Cells[2]);

                    AddTextToCell(doc, row.Cells[3], FormatSubClass(driver.Competitor), 8, '…').Format.Alignment = ParagraphAlignment.Center;
                    SetRightBorder(row.Cells[3]);

                    // Reset to the first score column so each body row lines up with the heading
                    // layout.
                    cellPtr = 4;
                    
                    for (short round = 1; round <= champRounds; round++)
                    {
                        for (short heat = 1; heat <= table.Championship.HeatsPerRound; heat++)
                            FormatCell(row.Cells[cellPtr++], driver.GetScore("H", round, heat));

                        for (short preFinal = 1; preFinal <= table.Championship.PreFinalsPerRound; preFinal++)
                            FormatCell(row.Cells[cellPtr++], driver.GetScore("PF", round, preFinal));
                                
                        for (short final = 1; final <= table.Championship.FinalsPerRound; final++)
                            FormatCell(row.Cells[cellPtr++], driver.GetScore("F", round, final));
                        
                        if (extraScores.TryGetValue(round, out var otherScores) == true)
                            foreach (var otherScore in otherScores)
                                FormatCell(row.Cells[cellPtr++], driver.GetScore(otherScore, round, 1));

                        SetRightBorder(row.Cells.Cast<Cell>().Last());
                    }

                    foreach (var rnd in bonusPoints)
                    {
                        // Blank when the driver has no entry for that round or the value is zero
                        // or less.
                        string score = driver.BonusPoints.TryGetValue(rnd, out double bpscore) && bpscore > 0 ? bpscore.ToString() : "";
                        row.Cells[cellPtr++].AddParagraph(score);
                        SetRightBorder(row.Cells.Cast<Cell>().Last());
                    }

                    if (showPenalties)
                    {
                        // A null penalty prints blank; the column exists only when showPenalties
                        // is set.
                        row.Cells[cellPtr++].AddParagraph(driver.Penalty.HasValue ? driver.Penalty.ToString() : "");
                        SetRightBorder(row.Cells.Cast<Cell>().Last());
                    }

                    // BestScore fills the "To count" column and TotalScore fills the final "Total"
                    // column.
                    row.Cells[cellPtr++].AddParagraph(driver.BestScore.ToString());
                    SetRightBorder(row.Cells.Cast<Cell>().Last());

                    row.Cells[cellPtr++].AddParagraph(driver.TotalScore.ToString());
                }
            }

            return doc;
        }

        /// <summary>
        /// Prints a score in 8 pt. Must-count scores get one shade; otherwise dropped scores get
        /// another. Must-count takes priority.
        /// </summary>
        private void FormatCell(Cell cell, Score score)
        {
            cell.AddParagraph(score.ToString());
            cell.Format.Font.Size = 8;

            if (score.MustCount == true)
            {
                cell.Format.Shading.Color = MustCountScoreColour;
            }
            else if (score.Dropped == true)
            {
                cell.Format.Shading.Color = DroppedScoreColour;
            }
        }
    }
}

/*
 * Builds an .xls workbook through NPOI's HSSF classes, with one sheet per championship table named
 * after the table's race class code, and saves it to a file. ExportTo creates the workbook, calls
 * CreateSheet once for each table and then calls WriteToFile. CreateSheet first lays out two
 * header rows and records each column's index in a dictionary under keys such as "R2H1", "BPR3" or
 * "Total". It then writes one row per competitor by looking up those same keys, so the body must
 * build exactly the keys the header loop built. Each round becomes either one total column or a
 * group of heat, pre-final, final and optional-session columns, depending on CombineRoundScores
 * and the compressed flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Exports.Excel.ChampTable
{
    public class ChampTableToExcel
    {
        /// <summary>
        /// Session codes whose columns come from the championship's fixed per-round counts. Any
        /// other code that has a Merge in a round above zero gets its own optional column instead.
        /// </summary>
        private static readonly string[] _standardSessionTypeCodes = new[] { "H", "PF", "F" };

        /// <summary>
        /// Enumerated once per ExportTo call, and each table adds a sheet.
        /// </summary>
        private readonly IEnumerable<ChampionshipTable> _tables;

        public ChampTableToExcel(IEnumerable<ChampionshipTable> tables)
        {
            _tables = tables;
        }

        /// <summary>
        /// When compressed is true, every round except lastRound collapses to a single total
        /// column. Only lastRound keeps its per-session columns.
        /// </summary>
        public void ExportTo(string workbookFullPath, bool compressed)
        {
            HSSFWorkbook workbook = new HSSFWorkbook();
            foreach (var table in _tables)
            {
                CreateSheet(workbook, table, compressed);
            }

            WriteToFile(workbook, workbookFullPath);
        }

        private void CreateSheet(IWorkbook workbook, ChampionshipTable table, bool compressed)
        {
            var columns = new Dictionary<string, int>();

            // The sheet is named by the race class code, so the tables' codes determine the sheet
            // names.
            ISheet sheet = workbook.CreateSheet(table.Championship.RaceClass.Code);
            ((HSSFWorkbook)workbook).GetCustomPalette().SetColorAtIndex(45, 250, 192, 192);

            int numberOfRounds = table.Championship.NumberOfRounds;

            short heatsPerRound = table.Championship.HeatsPerRound;
            short preFinalsPerRound = table.Championship.PreFinalsPerRound;
            short finalsPerRound = table.Championship.FinalsPerRound;

            // Maps each round number to the distinct non-standard session codes in that round, in
            // order of first appearance across competitors. For example, scores in round 2 with
            // codes "Q", "Q" and "H" give {2: ["Q"]}. Rounds with no such codes are absent from
            // the map, which is why the lookups below use TryGetValue.
            var roundOptionalSessions = table.Scores.SelectMany(s => s.Scores)
                                             .Where(
                                                    s => s.Merge != null && s.RoundNumber > 0
                                                                         && !_standardSessionTypeCodes.Contains(
                                                                                                                s
                                                                                                                   .SessionTypeCode))
                                             .ToLookup(s => s.RoundNumber)
                                             .ToDictionary(s => (int)s.Key, s => s.Select(sc => sc.SessionTypeCode).Distinct().ToList());

            // Finds the highest round that holds a countable score, where MembersOnly decides
            // whether a score counts. For example, scores in rounds 1, 2 and 3 give 3, so
            // compressed mode expands only round 3. With no scores the result is 0, which matches
            // no round, so compressed mode collapses every round.
            int lastRound = table.ScoresToShow.SelectMany(x => x.CountableScores)
                                 .Where(x => x.Score(table.Championship.MembersOnly) != null)
                                 .Select(x => x.RoundNumber)
                                 .OrderByDescending(x => x)
                                 .Select(x => x)
                                 .FirstOrDefault();

            int rowIndex = 0;
            int colIndex = 0;

            // Row 0 holds the "Round n" labels, merged across each expanded round. Row 1 holds the
            // column headers, and competitor rows start at row 2.
            IRow mainHeadersRow = sheet.CreateRow(rowIndex++);
            IRow headersRow = sheet.CreateRow(rowIndex++);

            // NPOI column widths are in 1/256ths of a character, so 1024 is about four characters
            // wide.
            sheet.SetColumnWidth(colIndex, 1024);
            columns["Pos"] = colIndex;
            new CellBuilder(headersRow, colIndex++).WithValue("Pos").WithAlignment(HorizontalAlignment.Center).Build();

            sheet.SetColumnWidth(colIndex, 1280);
            columns["No"] = colIndex;
            new CellBuilder(headersRow, colIndex++).WithValue("No").WithAlignment(HorizontalAlignment.Center).Build();

            sheet.SetColumnWidth(colIndex, 1280);
            columns["SC"] = colIndex;
            new CellBuilder(headersRow, colIndex++).WithValue("SC").WithAlignment(HorizontalAlignment.Center).Build();

            sheet.SetColumnWidth(colIndex, 7680);
            columns["Name"] = colIndex;
            new CellBuilder(headersRow, colIndex++).WithValue("Name").WithAlignment(HorizontalAlignment.Center).Build();

            // This collapse condition must match the one in the competitor loop exactly. Otherwise
            // the body looks up keys that were never added, and the dictionary throws
            // KeyNotFoundException.
            for (int round = 1; round <= numberOfRounds; round++)
            {
                // A collapsed round gets one "R{n}" column and no label in the top row.
                if (table.Championship.CombineRoundScores || (compressed && round != lastRound))
                {
                    columns[$"R{round}"] = colIndex;
                    string roundCellValue = $"R{round}";
                    new CellBuilder(headersRow, colIndex).WithValue(roundCellValue).WithAlignment(HorizontalAlignment.Center).Build();

                    sheet.SetColumnWidth(colIndex, 1280);

                    colIndex++;
                }
                else
                {
                    // The round label goes above the first column of the group, and mergeFrom
                    // keeps that start index for the merge below.
                    new CellBuilder(mainHeadersRow, colIndex).WithValue($"Round {round}").WithAlignment(HorizontalAlignment.Center).Build();
                    var mergeFrom = colIndex;

                    for (int heat = 1; heat <= heatsPerRound; heat++)
                    {
                        columns[$"R{round}H{heat}"] = colIndex;
                        // A single heat is labelled "H" and several heats are labelled "H1", "H2"
                        // and so on. The dictionary key always carries the number, for example
                        // "R1H1".
                        string heatCellValue = heatsPerRound == 1 ? "H" : $"H{heat}";
                        new CellBuilder(headersRow, colIndex).WithValue(heatCellValue).WithAlignment(HorizontalAlignment.Center).Build();
                        sheet.SetColumnWidth(colIndex, 1280);
                        colIndex++;
                    }

                    for (int preFinal = 1; preFinal <= preFinalsPerRound; preFinal++)
                    {
                        columns[$"R{round}PF{preFinal}"] = colIndex;
                        string preFinalCellValue = preFinalsPerRound == 1 ? "PF" : $"PF{preFinal}";
                        new CellBuilder(headersRow, colIndex).WithValue(preFinalCellValue).WithAlignment(HorizontalAlignment.Center)
                                                             .Build();
                        sheet.SetColumnWidth(colIndex, 1280);
                        colIndex++;
                    }

                    for (int final = 1; final <= finalsPerRound; final++)
                    {
                        columns[$"R{round}F{final}"] = colIndex;
                        string finalCellValue = finalsPerRound == 1 ? "F" : $"F{final}";
                        new CellBuilder(headersRow, colIndex).WithValue(finalCellValue).WithAlignment(HorizontalAlignment.Center).Build();
                        sheet.SetColumnWidth(colIndex, 1280);
                        colIndex++;
                    }

                    // Optional session columns follow the finals, in the order stored in
                    // roundOptionalSessions. Their key joins the round and the code with no
                    // instance number, for example "R2Q".
                    if (roundOptionalSessions.TryGetValue(round, out var roundSessionTypes))
                    {
                        foreach (var sessionTypeCode in roundSessionTypes)
                        {
                            columns[$"R{round}{sessionTypeCode}"] = colIndex;
                            string sessionTypeCodeCellValue = sessionTypeCode;
                            new CellBuilder(headersRow, colIndex).WithValue(sessionTypeCodeCellValue)
                                                                 .WithAlignment(HorizontalAlignment.Center)
                                                                 .Build();
                            sheet.SetColumnWidth(colIndex, 1280);
                            colIndex++;
                        }
                    }

                    // Merges only when the round produced two or more columns; NPOI refuses a
                    // one-cell region, and a lone column needs none.
                    if (colIndex > mergeFrom + 1)
                    {
                        // FirstRowNum is 0 here because the main headers row was created first.
                        // For example, a round with two heats and one final starting at column 4
                        // merges columns 4 to 6 of row 0.
                        sheet.AddMergedRegion(
                            new CellRangeAddress(
                                                 sheet.FirstRowNum,
                                                 sheet.FirstRowNum,
                                                 mergeFrom,
                                                 colIndex - 1));
                    }
                }
            }

            // Lists the distinct rounds that carry bonus points, in order of first appearance. A
            // null BonusPoints list yields an empty list and so no bonus columns.
            var bonusPointsRounds = table.Championship.BonusPoints?
                                         .Select(x => (short)x.RoundNumber)
                                         .Distinct()
                                         .ToList() ?? Enumerable.Empty<short>().ToList();

            foreach (var bonusRound in bonusPointsRounds)
            {
                // Bonus columns come after every round column. Each is keyed "BPR{n}" and headed
                // "BP R{n}".
                sheet.SetColumnWidth(colIndex, 2048);
                columns[$"BPR{bonusRound}"] = colIndex;
                new CellBuilder(headersRow, colIndex++).WithValue($"BP R{bonusRound}")
                                                       .WithAlignment(HorizontalAlignment.Center)
                                                       .Build();
            }

            // Total and To Count are always the last two columns.
            sheet.SetColumnWidth(colIndex, 2048);
            columns["Total"] = colIndex;
            new CellBuilder(headersRow, colIndex++).WithValue("Total").WithAlignment(HorizontalAlignment.Center).Build();

            sheet.SetColumnWidth(colIndex, 2560);
            columns["ToCount"] = colIndex;
            new CellBuilder(headersRow, colIndex++).WithValue("To Count").WithAlignment(HorizontalAlignment.Center).Build();

            // Runs after the header layout and before the rows read ScoresToShow. lastRound and
            // roundOptionalSessions were already computed before this call.
            table.Recalculate(false);

            // Writes one sheet row per competitor, in ScoresToShow order.
            foreach (var competitorScore in table.ScoresToShow)
            {
                var row = sheet.CreateRow(rowIndex++);
                new CellBuilder(row, columns["Pos"]).WithValue(competitorScore.Position).WithAlignment(HorizontalAlignment.Right).Build();
                new CellBuilder(row, columns["No"]).WithValue(competitorScore.Competitor.Number).WithAlignment(HorizontalAlignment.Right).Build();
                // Writes the subclass, with " N" appended for novices; for example, subclass "J"
                // becomes "J N".
                new CellBuilder(row, columns["SC"]).WithValue(competitorScore.Competitor.SubClass + (competitorScore.Competitor.IsNovice ? " N" : "")).WithAlignment(HorizontalAlignment.Left).Build();
                new CellBuilder(row, columns["Name"]).WithValue(competitorScore.Competitor.Name).WithAlignment(HorizontalAlignment.Left).Build();

                // round is a short here, and it interpolates into the same "R{n}…" text as the int
                // used in the header loop, so the keys match.
                for (short round = 1; round <= numberOfRounds; round++)
                {
                    if (table.Championship.CombineRoundScores || (compressed && round != lastRound))
                    {
                        // A collapsed round writes a value only when one exists, yet it always
                        // builds the cell so the styling still applies. Dropped takes precedence
                        // over MustCount, and Excluded is applied on top of either.
                        var roundScore = competitorScore.GetRoundScore(round);
                        var roundCell = new CellBuilder(row, columns[$"R{round}"])
                                       .WithAlignment(HorizontalAlignment.Right);

                        if (roundScore.Value.HasValue)
                        {
                            roundCell.WithValue(roundScore.Value.Value);
                        }

                        if (roundScore.Dropped)
                        {
                            roundCell.AsDroppedRound();
                        }
                        else if (roundScore.MustCount)
                        {
                            roundCell.AsMustCount();
                        }

                        if (roundScore.Excluded)
                        {
                            roundCell.AsExcluded();
                        }

                        roundCell.Build();
                    }
                    else
                    {
                        // Every heat column always gets a cell, holding an empty string when there
                        // is no score. Pre-finals, finals and optional sessions below create a
                        // cell only when a value exists.
                        for (short heat = 1; heat <= heatsPerRound; heat++)
                        {
                            var heatScore = competitorScore.GetScore("H", round, heat);
                            var heatCell = new CellBuilder(row, columns[$"R{round}H{heat}"]);
                            if (heatScore.Value.HasValue)
                            {
                                heatCell.WithValue(heatScore.Value.Value);
                            }
                            else
                            {
                                // Writes an empty string so the heat cell is still created and its
                                // alignment and flag styling still apply.
                                heatCell.WithValue("");
                            }

                            heatCell.WithAlignment(HorizontalAlignment.Right);

                            if (heatScore.Dropped)
                            {
                                heatCell.AsDroppedRound();
                            }
                            else if (heatScore.MustCount)
                            {
                                heatCell.AsMustCount();
                            }

                            if (heatScore.Excluded)
                            {
                                heatCell.AsExcluded();
                            }

                            heatCell.Build();
                        }

                        for (short preFinal = 1; preFinal <= preFinalsPerRound; preFinal++)
                        {
                            // Pre-final scores are fetched by the "PF" code, the round and the
                            // pre-final instance number.
                            var preFinalScore = competitorScore.GetScore("PF", round, preFinal);

                            if (preFinalScore.Value.HasValue)
                            {
                                var preFinalCell = new CellBuilder(row, columns[$"R{round}PF{preFinal}"])
                                                  .WithValue(preFinalScore.Value.Value)
                                                  .WithAlignment(HorizontalAlignment.Right);

                                if (preFinalScore.Dropped)
                                {
                                    preFinalCell.AsDroppedRound();
                                }
                                else if (preFinalScore.MustCount)
                                {
                                    preFinalCell.AsMustCount();
                                }

                                if (preFinalScore.Excluded)
                                {
                                    preFinalCell.AsExcluded();
                                }

                                preFinalCell.Build();
                            }
                        }

                        for (short final = 1; final <= finalsPerRound; final++)
                        {
                            // Final scores are fetched by the "F" code, the round and the final
                            // instance number.
                            var finalScore = competitorScore.GetScore("F", round, final);

                            if (finalScore.Value.HasValue)
                            {
                                var finalCell = new CellBuilder(row, columns[$"R{round}F{final}"])
                                               .WithValue(finalScore.Value.Value)
                                               .WithAlignment(HorizontalAlignment.Right);

                                if (finalScore.Dropped)
                                {
                                    finalCell.AsDroppedRound();
                                }
                                else if (finalScore.MustCount)
                                {
                                    finalCell.AsMustCount();
                                }

                                if (finalScore.Excluded)
                                {
                                    finalCell.AsExcluded();
                                }

                                finalCell.Build();
                            }
                        }

                        if (roundOptionalSessions.TryGetValue(round, out var roundSessionTypes))
                        {
                            foreach (var sessionTypeCode in roundSessionTypes)
                            {
                                // Optional sessions are always read as instance 1, which matches
                                // their header key having no instance number.
                                var roundScore = competitorScore.GetScore(sessionTypeCode, round, 1);
                                if (roundScore.Value.HasValue)
                                {
                                    var roundCell = new CellBuilder(row, columns[$"R{round}{sessionTypeCode}"])
                                                   .WithValue(roundScore.Value.Value)
                                                   .WithAlignment(HorizontalAlignment.Right);

                                    if (roundScore.Dropped)
                                    {
                                        roundCell.AsDroppedRound();
                                    }
                                    else if (roundScore.MustCount)
                                    {
                                        roundCell.AsMustCount();
                                    }

                                    if (roundScore.Excluded)
                                    {
                                        roundCell.AsExcluded();
                                    }

                                    roundCell.Build();
                                }
                            }
                        }
                    }
                }

                // Every bonus column gets a cell. It holds text rather than a number, and it is
                // blank when the competitor has no entry for that round or the points are zero or
                // less.
                foreach (var bonusRound in bonusPointsRounds)
                {
                    string cellValue = "";
                    if (competitorScore.BonusPoints.TryGetValue(bonusRound, out var bonusPoints) && bonusPoints > 0)
                    {
                        cellValue = bonusPoints.ToString();
                    }

                    new CellBuilder(row, columns[$"BPR{bonusRound}"]).WithValue(cellValue)
                                                                     .WithAlignment(HorizontalAlignment.Right)
                                                                     .Build();
                }

                // Total writes TotalScore and To Count writes BestScore.
                new CellBuilder(row, columns["Total"]).WithValue(competitorScore.TotalScore).WithAlignment(HorizontalAlignment.Right).Build();
                new CellBuilder(row, columns["ToCount"]).WithValue(competitorScore.BestScore).WithAlignment(HorizontalAlignment.Right).Build();
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at the path. Close releases the handle once
        /// Write has finished.
        /// </summary>
        private static void WriteToFile(IWorkbook workbook, string fullWorksheetPath)
        {
            FileStream outFile = new FileStream(fullWorksheetPath, FileMode.Create);

            workbook.Write(outFile);

            outFile.Close();
        }
    }
}

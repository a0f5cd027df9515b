/*
 * Builds a MigraDoc document of merge results for one event, with one section per merge.
 * BuildDocument first recalculates merges that are not complete. It then turns each merge's
 * results into ReportMerge values that carry a sub-class grouping key and breakdown strings. The
 * page orientation is chosen once, from the longest breakdown across all merges. Each merge that
 * has results gets a header, a footer, a results table from AddResultsTable and, if any result has
 * a comment, a comments table from AddCommentSection.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using Globalization = System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.MergeTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNo.Reports.MergeResult
{
    using MergeResult = RaceManagement.Core.Model.MergeResult;

    /// <summary>
    /// Report over a set of merges from one event, built by overriding the ReportBase folder, name
    /// and document hooks.
    /// </summary>
    public class MergeResultReport : ReportBase
    {
        private readonly Event _event;
        /// <summary>
        /// In each tuple, Item1 is the merge, Item2 turns on the percentage column and Item3 is the
        /// percentage cutoff for that merge. The sequence is enumerated again by ReportName and at
        /// each step of BuildDocument.
        /// </summary>
        private readonly IEnumerable<Tuple<Merge, bool, int>> _merges;

        

        public MergeResultReport(IPrintProcessor printProcessor, Event evt, IEnumerable<Tuple<Merge, bool, int>> merges) : base(printProcessor)
        {
            _event = evt;
            _merges = merges;
        }

        /// <summary>
        /// Gives a folder named by the event date in year-month-day form, with a subfolder holding
        /// the cleaned event name; the combined path is cleaned again as a whole.
        /// </summary>
        protected override string FolderName => CleanPathString(System.IO.Path.Combine(_event.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_event.Name)));

        /// <summary>
        /// With exactly one merge the name is "&lt;merge name&gt; Result"; with none or several it
        /// is "Merge results Result".
        /// </summary>
        protected override string ReportName => $"{(_merges.Count() == 1 ? _merges.First().Item1.Name : "Merge results")} Result";

        protected override Document BuildDocument()
        {
            Document doc = new Document {
                Info = {
                    Title = ReportName
                }
            };

            // Results that are not completed are recalculated before the report rows are built
            // from them.
            foreach (var merge in _merges.Where(x => x.Item1.Status != MergeStatus.Complete))
            {
                merge.Item1.RecalculateResult();
            }

            // When SplitResultsBySubClass is off, every row gets string.Empty as its sub-class, so
            // AddResultsTable puts them all in one group. The two unnamed tuple elements are later
            // read as Item3 and Item4, because m and results come before them.
            var mergeResults = _merges.Select(x =>
                (m: x.Item1,
#pragma warning disable CA1854 // Prefer the 'IDictionary.TryGetValue(TKey, out TValue)' method
                 results: x.Item1.Results.Select(r => new ReportMerge(r,
                                                                      x.Item1.SplitResultsBySubClass ? r.EventCompetitor?.Competitor?.SubClass : string.Empty,
                                                                      x.Item1.MergeType.BuildBreakdown(r, x.Item1.BreakdownOption))).ToList(),
                 x.Item2,
                 x.Item3)
                )
                .ToList();

            // The longest breakdown across every merge, so all tables in the document get the same
            // number of S columns. It is 0 when there are no merges or no results.
            var maxResultCount = mergeResults.Count == 0 ? 0 : mergeResults.Max(x => x.results.Count > 0 ? x.results.Max(y => y.Breakdown.Length) : 0);

            // True only when every merge's type id is 3, 4 or 5; for an empty merge list All
            // returns true.
            var isLaptimeBasedReport = _merges.All(m => m.Item1.MergeType.Id == 3 ||
                                                       m.Item1.MergeType.Id == 4 ||
                                                       m.Item1.MergeType.Id == 5);

            // One page setup is shared by all sections. For example, a report that is not
            // laptime-based and has 8 breakdown entries exceeds 6 and goes landscape, while a
            // laptime-based one needs more than 10.
            var summaryPageSetup = maxResultCount > (isLaptimeBasedReport ? 10 : 6) ? 
                ConfigureLandscapeReport(doc, _event.Promoter.PaperSize) :
                ConfigurePortraitReport(doc, _event.Promoter.PaperSize);

            ConfigureStyles(doc);

            foreach (var mergeResult in mergeResults)
            {
                var thisMerge = mergeResult.m;
                var showPercentageDiff = mergeResult.Item3;
                var percentageDiffBestCutoff = mergeResult.Item4;

                // The section is created before the results check, so a merge without results
                // still adds a section, with no header, table or comments.
                var mainSection = CreateSection(doc, summaryPageSetup);

                // Decided per merge, unlike isLaptimeBasedReport, so a mixed report can show Gap
                // for some merges only.
                var showGap = MergeType.IsLaptimeBased(thisMerge.MergeType);

                var maxPrecision = thisMerge.MaxPrecision;

                if (thisMerge.Results.Any())
                {
                    var isOwnerDriverEvent = thisMerge.Results.Any(r => r.EventCompetitor?.RaceClass?.IsOwnerDriver == true);
                    // The number of distinct class codes, passed to FormatClass so that a
                    // single-class merge leaves out the class code.
                    var clsCount = thisMerge.Results.GroupBy(x => x.CompetitorClassCode).Count();

                    var results = mergeResult.results;

                    Unit headerHeight;
                    // Uses the same test as the page setup, so the header and footer match the
                    // chosen orientation.
                    if (maxResultCount > (isLaptimeBasedReport ? 10 : 6))
                    {
                        headerHeight = SetupLandscapeResultsHeader(mainSection.Headers.Primary, _event, thisMerge.Name, "Result", isOwnerDriverEvent, thisMerge.Status == MergeStatus.Complete, null, 0, null, _event.GetReportHeaderHeight());
                        SetupLandscapeFooter(mainSection, _event.Name, _event.GetEventReportFooterImage());
                    }
                    else
                    {
                        headerHeight = SetupResultsHeader(mainSection.Headers.Primary, _event, thisMerge.Name, "Result", isOwnerDriverEvent, thisMerge.Status == MergeStatus.Complete, null, 0, null, _event.GetReportHeaderHeight());
                        SetupStandardFooter(mainSection, _event);
                    }
                    // The top margin takes the height returned by the header setup, so the table
                    // starts below the header.
                    mainSection.PageSetup.TopMargin = headerHeight;
                    mainSection.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                    AddResultsTable(doc, mainSection, thisMerge, results, showGap, showPercentageDiff, maxResultCount, percentageDiffBestCutoff, clsCount, maxPrecision);

                    // Each entry reads "<competitor name> - <comment>"; results with a blank
                    // comment are skipped.
                    var comments = results.Where(mr => !string.IsNullOrWhiteSpace(mr.Result.Comment)).Select(mr => $"{mr.Result.CompetitorName} - {mr.Result.Comment}").ToList();

                    if (comments.Count > 0)
                    {
                        AddCommentSection(mainSection, comments);
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Columns are added in a fixed order: Pos, optional No., Name, Cls, overall, optional Gap
        /// and %, optional Grp, S1..Sn, Tiebreak, and optional Hps and Cpt. The header row and
        /// every data row fill cells through columnIndex in that same order. A new column must be
        /// added in all three places, or cells shift into the wrong columns.
        /// </summary>
        private void AddResultsTable(Document doc, Section mainSection, Merge m, List<ReportMerge> mergeResults, bool showGap, bool showPercentageDiff, int maxResults, int percentageDiffCutoff, int clsCount, TimeStamp.Precision maxPrecision)
        {
            var table = mainSection.AddTable();
            table.Rows.Alignment = RowAlignment.Center;
            AddColumn(table, 0.67, ParagraphAlignment.Right); // pos

            if (m.MergeOn == MergeGrouping.Driver)
            {
                AddColumn(table, 0.77, ParagraphAlignment.Right); // car No
            }
            AddColumn(table, 3.1, ParagraphAlignment.Left); // name
            AddColumn(table, 1.5, ParagraphAlignment.Left); // class
            AddColumn(table, 2.5, ParagraphAlignment.Center); // overall

            if (showGap)
            {
                AddColumn(table, 1, ParagraphAlignment.Right); // diff
            }

            if (showPercentageDiff)
            {
                AddColumn(table, 1, ParagraphAlignment.Right); // percentage diff
            }

            if (m.NumberOfGroups > 0)
            {
                AddColumn(table, 0.75, ParagraphAlignment.Left); // group
            }
            var totalWidthLeft = 6.5;
            // Splits 6.5 among the result columns, with a floor of 1. For example, 4 results give
            // 1.625 each and 10 results give 0.65, which is raised to 1. When maxResults is 0 the
            // loop adds no columns, so the width is unused.
            var resultWidth = Math.Max(1, totalWidthLeft / maxResults); 
            for (var j = 1; j <= maxResults; j ++)
            {
                AddColumn(table, resultWidth, ParagraphAlignment.Center); // individual results
            }

            AddColumn(table, 2.4, ParagraphAlignment.Right); // tiebreak

            if (m.HeatPoints.Any())
            {
                AddColumn(table, 0.85, ParagraphAlignment.Right); // heat points
            }

            if (m.ChampPoints.Any())
            {
                AddColumn(table, 0.85, ParagraphAlignment.Right); // champ points
            }

            // Write the header section

            var row = table.AddRow();
            var columnIndex = 0;

            row.Format.Font.Bold = true;
            // HeadingFormat makes MigraDoc repeat this row at the top of every page the table
            // spans.
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Cells[columnIndex++].AddParagraph("Pos");
            if (m.MergeOn == MergeGrouping.Driver)
            {
                row.Cells[columnIndex++].AddParagraph("No.");
            }
            row.Cells[columnIndex++].AddParagraph("Name");
            row.Cells[columnIndex++].AddParagraph("Cls");
            row.Cells[columnIndex++].AddParagraph(m.GetOverallHeader());
            if (showGap)
            {
                row.Cells[columnIndex++].AddParagraph("Gap");
            }

            if (showPercentageDiff)
            {
                row.Cells[columnIndex++].AddParagraph("%");
            }

            if (m.NumberOfGroups > 0)
            {
                row.Cells[columnIndex++].AddParagraph("Grp");
            }

            for (var i = 1; i <= maxResults; i ++)
            {
                row.Cells[columnIndex++].AddParagraph("S" + i);
            }

            row.Cells[columnIndex++].AddParagraph("Tiebreak");
            if (m.HeatPoints.Any())
            {
                row.Cells[columnIndex++].AddParagraph("Hps");
            }

            if (m.ChampPoints.Any())
            {
                row.Cells[columnIndex++].AddParagraph("Cpt");
            }

            // Change edge at row 0
            table.SetEdge(0, 0, table.Columns.Count, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);


            // Stays null for merges that are not laptime-based, so Gap is blank and the percentage
            // is 0.
            TimeStamp? bestLaptime = null;

            if (MergeType.IsLaptimeBased(m.MergeType))
            {
                // Takes the first positive overall laptime in list order, not the smallest value
                // in the list.
                bestLaptime = mergeResults.Select(x => x.Result.OverallLaptime).Where(x => x.HasValue && x.Value > TimeStamp.Zero).FirstOrDefault();
            }

            // rowIndex drives the striping. A team-name row reuses its competitor's index so both
            // share one shade, while separator rows use up an index.
            var rowIndex = 0;
            string subCls = null;
            var broughtDown = false;

#pragma warning disable IDE0220 // Add explicit cast
            // Rows are grouped by sub-class, then ordered by Position. subCls starts as null, so
            // the first group gets no spacer, even when its key is string.Empty. Each later change
            // of group inserts one blank striped row and resets the cutoff marker.
            foreach (var mr in mergeResults.OrderBy(x => x.SubCls).ThenBy(x => x.Result.Position))
            {
                double percentageDiff;
                columnIndex = 0;
                MergeResult result = mr.Result;
                if (subCls != mr.SubCls)
                {
                    if (subCls != null)
                    {
                        AddStripedRow(table, 0, rowIndex++);
                    }
                    subCls = mr.SubCls;
                    broughtDown = false;
                }

                percentageDiff = CalculatePercentageDiff(m.MergeType, mr.Result, bestLaptime);
#pragma warning restore IDE0220 // Add explicit cast

                // Within each sub-class, a blank row with a bottom edge is added once, before the
                // first row above the cutoff. For example, with a cutoff of 107, a best lap of 60
                // and a lap of 64.5, the value is 107.5, so the line is drawn. A cutoff of 0 turns
                // this off.
                if (!broughtDown && percentageDiffCutoff > 0 && showPercentageDiff && percentageDiff > percentageDiffCutoff)
                {
                    AddStripedRow(table, 0, rowIndex++);
                    table.SetEdge(0, rowIndex, table.Columns.Count, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);
                    broughtDown = true;
                }

                var newRow = AddStripedRow(table, 0, rowIndex);
                // Pos shows ClassPosition, while the ordering above uses Position.
                newRow.Cells[columnIndex++].AddParagraph(result.ClassPosition.ToString());

                if (m.MergeOn == MergeGrouping.Driver)
                {
                    newRow.Cells[columnIndex++].AddParagraph(result.CompetitorNumber ?? string.Empty);
                }

                AddTextToCell(doc, newRow.Cells[columnIndex++], result.CompetitorName, 9);
                AddTextToCell(doc, newRow.Cells[columnIndex++], FormatClass(clsCount, result.CompetitorClassCode, result.CompetitorSubClass, result.EventCompetitor != null && result.EventCompetitor.IsNovice), 7);

                newRow.Cells[columnIndex++].AddParagraph(result.OverallResult ?? string.Empty);
                if (showGap)
                {
                    AddTextToCell(doc, newRow.Cells[columnIndex++], CalculateGap(mr.Result, bestLaptime, maxPrecision), 8);
                }

                if (showPercentageDiff)
                {
                    AddTextToCell(doc, newRow.Cells[columnIndex++], $"{percentageDiff:N2}", 7);
                }

                if (m.NumberOfGroups > 0)
                {
                    newRow.Cells[columnIndex++].AddParagraph(result.Group);
                }

                for (var s = 0; s < maxResults; s ++)
                {
                    // Rows with fewer breakdown entries than maxResults are padded with empty
                    // cells, so every row has the same number of cells.
                    var text = mr.Breakdown.Length > s ? mr.Breakdown[s] : "";
                    AddTextToCell(doc, newRow.Cells[columnIndex++], text, 7);
                }

                var cell = newRow.Cells[columnIndex++];
                cell.AddParagraph(result.TiebreakText ?? "").Format.Font.Size = 7;

                if (m.HeatPoints.Any())
                {
                    AddTextToCell(doc, newRow.Cells[columnIndex++], result.HeatPoints.ToString(), 9);
                }

                if (m.ChampPoints.Any())
                {
                    AddTextToCell(doc, newRow.Cells[columnIndex++], result.ChampPoints.ToString(), 9);
                }

                // The team name goes in an extra row, in the cell at index 2 merged with the next
                // two cells. Index 2 is Name when the No. column is present and Cls otherwise.
                if (result.EventCompetitor != null && !string.IsNullOrWhiteSpace(result.EventCompetitor.TeamName))
                {
                    var infoRow2 = AddStripedRow(table, 0, rowIndex);
                    infoRow2.Cells[2].AddParagraph(result.EventCompetitor.TeamName).Format.Font.Size = 7;
                    infoRow2.Cells[2].MergeRight = 2;
                }

                rowIndex++;
            }
        }

        /// <summary>
        /// Builds a one-column table, 2 narrower than the page width, with a bold "Comments"
        /// heading row and one striped row per comment.
        /// </summary>
        private void AddCommentSection(Section mainSection, List<string> comments)
        {            
            var clsTable = mainSection.AddTable();
            clsTable.Rows.Alignment = RowAlignment.Left;
            AddColumn(clsTable, mainSection.PageSetup.PageWidth.Centimeter - 2, ParagraphAlignment.Left); 

            // Write the header section

            var row = clsTable.AddRow();
            row.Format.SpaceBefore = Unit.FromMillimeter(5);
            row.Format.Font.Bold = true;
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Left;
            row.Cells[0].AddParagraph("Comments");

            // Change edge at row 0
            clsTable.SetEdge(0, 0, 1, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

            var rowIndex = 0;

            foreach (var comment in comments)
            {
                var r = AddStripedRow(clsTable, 0, rowIndex);
                r.Cells[0].AddParagraph(comment);
                rowIndex++;
            }      
        }

        private string FormatClass(int classCount, string classCode, string subClass, bool isNovice)
        {

            // A novice with sub-class "B" gets "B-N", and a novice with no sub-class gets "N".
            // Anyone else keeps the sub-class as it is, which may be null.
            var cls = isNovice ? (string.IsNullOrWhiteSpace(subClass) ? "N" : $"{subClass}-N" ) : subClass;

            // With a single class only the sub-class part is shown. For example, a novice with no
            // sub-class shows just "N", and a non-novice with no sub-class shows an empty cell.
            if (classCount == 1)
            {
                return cls ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(cls))
            {
                // This uses the cls value that includes the novice mark, for example "GT (B-N)". A
                // novice with no sub-class gets the class code with "N", for example "GT (N)".
                return $"{classCode} ({cls})";
            }

            // Reached when cls is blank and there is more than one class, so only the bare class
            // code is shown.
            return classCode;
        }


        /// <summary>
        /// The ratio to the best lap as a percentage. For example, 61.2 against 60 gives 102.0,
        /// printed as "102.00". It returns 0 when the merge type is not laptime-based or either
        /// laptime is missing.
        /// </summary>
        private static double CalculatePercentageDiff(MergeTypeBase mergeType, MergeResult mergeResult, TimeStamp? bestLaptime)
        {
            if (MergeType.IsLaptimeBased(mergeType))
            {
                if (bestLaptime.HasValue && mergeResult.OverallLaptime.HasValue)
                {
                    return (mergeResult.OverallLaptime.Value.DoubleValue / bestLaptime.Value.DoubleValue) * 100;
                }
            }

            return 0;
        }

        /// <summary>
        /// The difference from the best lap, formatted at the merge's maximum precision. For
        /// example, 61.234 minus 60.000 gives 1.234. It returns an empty string when either laptime
        /// is missing.
        /// </summary>
        private static string CalculateGap(MergeResult mergeResult, TimeStamp? bestLaptime, TimeStamp.Precision maxPrecision)
        {
            if (bestLaptime.HasValue)
            {
                if (mergeResult.OverallLaptime.HasValue)
                {
                    return (mergeResult.OverallLaptime.Value - bestLaptime.Value).ToString(maxPrecision);
                }
            }

            return "";
        }

        /// <summary>
        /// Pairs one merge result with the sub-class key used to group it and the breakdown strings
        /// shown in its S columns.
        /// </summary>
        private readonly struct ReportMerge
        {
            public ReportMerge(MergeResult result, string subCls, string[] breakdown)
            {
                Result = result;
                SubCls = subCls;
                Breakdown = breakdown;
            }

            public MergeResult Result { get; }

            public string SubCls { get; }


            public string[] Breakdown { get; }
        }
    }
}

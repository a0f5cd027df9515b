/*
 * Lays out a two-column trophy list for an event: BuildData collects placed finishers, first
 * novice and best lap for each configured class, and BuildDocument flows each class's block into
 * whichever half of one shared table is shorter. Confirmed results from the event's main finals,
 * minus those referenced as another final's repechage, are grouped by class code. Classes are
 * matched by code throughout, and RaceClassComparer groups the trophy entries the same way. The
 * document relies on base-class helpers for page setup, header, footer and row access.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

#endregion

namespace ObriNo.Reports.Trophies
{
    using Model = RaceManagement.Core.Model;

    public class TrophyReport : ReportBase
    {
        private readonly Model.Event _evt;
        /// <summary>
        /// For each class option, Item1 is the class, Item2 how many placed trophies to list, Item3
        /// whether to add a first-novice trophy and Item4 whether to add a best-lap trophy, as
        /// BuildData reads them.
        /// </summary>
        private readonly IEnumerable<Tuple<Model.RaceClass, int, bool, bool>> _classOptions;

        public TrophyReport(IPrintProcessor printProcessor, Model.Event evt,
            IEnumerable<Tuple<Model.RaceClass, int, bool, bool>> classOptions)
            : base(printProcessor)
        {
            _evt = evt;
            _classOptions = classOptions;
        }

        /// <summary>
        /// One line of a class block; Position and ClassSequence hold the finishing place, or 45
        /// for the novice entry and 50 for the best lap.
        /// </summary>
        private class TrophyInfo
        {
            public Model.RaceClass RaceClass { get; set; }
            public int ClassSequence { get; set; }
            public int Position { get; set; }
            public string PositionString { get; set; }
            public string CompetitorNumber { get; set; }
            public string CompetitorName { get; set; }
            public string Comment { get; set; }
        }

        /// <summary>
        /// The output folder is the event date as yyyy-MM-dd with the cleaned event name as a
        /// subfolder.
        /// </summary>
        protected override string FolderName =>
            CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

        protected override string ReportName => "Trophy report";

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);
            var section = CreateSection(document, pageSetup);
            var headerHeight = SetupStandardHeader(section, _evt, _evt.Name, ReportName, _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);
            // The top margin takes the height returned by the header setup, so the table starts
            // below however tall the header turned out.
            section.PageSetup.TopMargin = headerHeight;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            var table = section.AddTable();
            table.Format.Font.Size = 11;
            table.Rows.Alignment = RowAlignment.Center;
            // Columns 0 to 3 form the left block (Pos, No., Name, Comment), column 4 is an empty
            // gap, and columns 5 to 8 repeat the block for the right side.
            table.AddColumn(Unit.FromCentimeter(1.9));
            table.AddColumn(Unit.FromCentimeter(1.2));
            table.AddColumn(Unit.FromCentimeter(3.5));
            table.AddColumn(Unit.FromCentimeter(2));
            table.AddColumn(Unit.FromCentimeter(1));
            table.AddColumn(Unit.FromCentimeter(1.9));
            table.AddColumn(Unit.FromCentimeter(1.2));
            table.AddColumn(Unit.FromCentimeter(3.5));
            table.AddColumn(Unit.FromCentimeter(2));

            // Next free row index on each side, indexed by the Side enum; both start at row 0.
            var sideYOffset = new int[2];

            foreach (var kvp in BuildData())
            {
                // The shorter side gets the next class, and the left wins ties. Example: a class
                // with three entries on the left uses rows 0 to 4, so left becomes 5; the next
                // class goes right at row 0.
                var side = sideYOffset[(int)Side.Left] <= sideYOffset[(int)Side.Right] ? Side.Left : Side.Right;
                var sideOffset = side == Side.Left ? 0 : 5;
                var offsetY = sideYOffset[(int)side];

                // Any block not at the top of its side is pushed down one row, leaving a blank row
                // between blocks.
                if (offsetY > 0) { offsetY++; }

                var row = GetRow(table, offsetY);
                // The class name spans all four cells of its side.
                row.Cells[sideOffset].MergeRight = 3;
                var p = row.Cells[sideOffset].AddParagraph(kvp.Key.Name);
                p.Format.Alignment = ParagraphAlignment.Center;
                p.Format.Font.Bold = true;

                offsetY++;
                row = GetRow(table, offsetY);
                row.Cells[0 + sideOffset].AddParagraph("Pos").Format.Font.Bold = true;
                row.Cells[1 + sideOffset].AddParagraph("No.").Format.Font.Bold = true;
                row.Cells[2 + sideOffset].AddParagraph("Name").Format.Font.Bold = true;
                row.Cells[3 + sideOffset].AddParagraph("Comment").Format.Font.Bold = true;
                // Draws a line under the header row across the four columns of this side only.
                table.SetEdge(sideOffset, row.Index, 4, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

                foreach (var res in kvp.Value)
                {
                    offsetY++;
                    row = GetRow(table, offsetY);
                    row.Cells[0 + sideOffset].AddParagraph(res.PositionString);
                    row.Cells[1 + sideOffset].AddParagraph(res.CompetitorNumber ?? string.Empty);
                    row.Cells[2 + sideOffset].AddParagraph(res.CompetitorName ?? string.Empty);
                    row.Cells[3 + sideOffset].AddParagraph(res.Comment ?? string.Empty);
                }

                // Records the row after the last one used, so the next block on this side starts
                // there or one lower.
                sideYOffset[(int)side] = offsetY + 1;
            }

            return document;
        }

        private IDictionary<Model.RaceClass, List<TrophyInfo>> BuildData()
        {
            // Finals that another final names as its repechage are removed, so only the remaining
            // finals give positions.
            var allFinals = _evt.GetMainFinals().ToList();
            foreach (var repechageToReference in allFinals.Where(s => s.Repechage != null).Select(s => s.Repechage).ToList())
            {
                allFinals.Remove(repechageToReference);
            }

            // Only finals with confirmed status and at least one result count; results from every
            // such final are pooled by the competitor's class code.
            var resultsByClass = allFinals
                .Where(f => (f.Status == Model.RaceStatus.ResultConfirmed) && (f.ConfirmedResults != null) && f.ConfirmedResults.Any())
                .SelectMany(s => s.ConfirmedResults.Where(r => (r != null) && (r.RaceCompetitor != null)))
                .ToLookup(r => r.RaceCompetitor.RaceClassCode);

            // Places are numbered by order within the class's pooled results, not from the stored
            // Position, and only the first Item2 are kept. With Item2 = 3 and five results,
            // entries 1st to 3rd are made.
            var result = _classOptions.Select(c => new { Cls = c, Results = resultsByClass[c.Item1.Code] }).Where(x => (x.Results != null) && x.Results.Any())
                .SelectMany(x => x.Results.Where(r => (r != null) && (r.RaceCompetitor != null)).Select((r, ix) => new { Pos = ix + 1, r }).TakeWhile(r => r.Pos <= x.Cls.Item2)
                    .Select(r => new { x.Cls, CR = r }))
                .Select(x => new TrophyInfo
                {
                    RaceClass = x.Cls.Item1,
                    Position = x.CR.Pos,
                    PositionString = x.CR.Pos.ToPosition(),
                    ClassSequence = x.CR.Pos,
                    CompetitorNumber = x.CR.r.Number,
                    CompetitorName = x.CR.r.Name
                });

            // The novice with the lowest stored Position in the class's pooled final results gets
            // the novice trophy; classes with no novice get no entry.
            var novices = _classOptions.Where(c => c.Item3).Select(c => new { Cls = c, Results = resultsByClass[c.Item1.Code] }).Where(x => (x.Results != null) && x.Results.Any())
                .Select(x => new { x.Cls, Novice = x.Results.Where(cr => (cr != null) && (cr.RaceCompetitor != null) && cr.RaceCompetitor.IsNovice).OrderBy(cr => cr.Position).FirstOrDefault() })
                .Where(x => x.Novice != null)
                .Select(x => new TrophyInfo
                {
                    RaceClass = x.Cls.Item1,
                    Position = 45,
                    PositionString = "1st Novice",
                    ClassSequence = 45,
                    CompetitorNumber = x.Novice.Number,
                    CompetitorName = x.Novice.Name
                });

            // The best lap is searched across every non-practice session with confirmed results,
            // counting only starters who were not excluded and whose best lap is above
            // TimeStamp(5.0). The fastest one wins, and its time becomes the comment at the
            // class's timing precision.
            var bestLaps = _classOptions.Where(c => c.Item4)
                .Select(c => new
                {
                    Cls = c,
                    BestLap = _evt.Sessions.Where(s => ((s.SessionType.Id != Model.SessionTypeEnum.Practice) && (s.ConfirmedResults != null) && s.ConfirmedResults.Any()))
                        .SelectMany(s => s.ConfirmedResults.Where(cr => (cr != null) && (cr.RaceCompetitor != null) && (cr.RaceCompetitor.RaceClassCode == c.Item1.Code) && cr.Starter && !cr.IsExcluded && cr.TrueBestLapTime > new TimeStamp(5.0)))
                        .OrderBy(x => x.TrueBestLapTime).Take(1).FirstOrDefault()
                })
                .Where(x => x.BestLap != null)
                .Select(x => new TrophyInfo
                {
                    RaceClass = x.Cls.Item1,
                    Position = 50,
                    PositionString = "Best lap",
                    ClassSequence = 50,
                    CompetitorNumber = x.BestLap.Number,
                    CompetitorName = x.BestLap.Name,
                    Comment = x.BestLap.TrueBestLapTime.ToString(x.Cls.Item1.TimingPrecision)
                });

            // Concatenation puts placed entries first, then the novice, then the best lap, and
            // grouping by class code keeps that order within each class's list.
            return result.Concat(novices).Concat(bestLaps).ToLookup(x => x.RaceClass, x => x, new RaceClassComparer()).ToDictionary(x => x.Key, x => x.ToList());
        }

        private enum Side
        {
            Left,
            Right
        }

        /// <summary>
        /// Treats two class objects as the same class when their codes are equal, so entries built
        /// from different class instances share one block.
        /// </summary>
        private class RaceClassComparer : IEqualityComparer<Model.RaceClass>
        {
            public bool Equals(Model.RaceClass x, Model.RaceClass y)
            {
                return x.Code.Equals(y.Code);
            }

            public int GetHashCode(Model.RaceClass obj)
            {
                return obj.Code.GetHashCode();
            }
        }
    }
}

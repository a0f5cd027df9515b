/*
 * Builds a one-table leaderboard for an event from its heats whose results are confirmed.
 * Confirmed results are grouped by event competitor, and each racing competitor gets a
 * CompetitorScoresInfo with summed heat points, best lap and heats started. The list is sorted by
 * the first race's point scheme, then numbered in sorted order and written as striped rows under a
 * boxed header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.Leaderboard
{
    public class LeaderboardReport: ReportBase
    {
        private readonly Event _evt;

        public LeaderboardReport(IPrintProcessor printProcessor, Event evt) : base(printProcessor)
        {
            _evt = evt;
        }

        protected override string FolderName
        {
            get { return CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name))); }
        }

        protected override string ReportName
        {
            get { return "Leaderboard"; }
        }

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };
            var ps = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            var section = CreateSection(document, ps);
            var topMargin = SetupStandardHeader(section, _evt, _evt.Name, ReportName, _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);

            section.PageSetup.TopMargin = topMargin;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            var races = _evt.Sessions.Where(s => s.Status == RaceStatus.ResultConfirmed && s.SessionType.Id == SessionTypeEnum.Heat).ToList();

            // Results lacking a race competitor or its event competitor are left out. The lookup
            // returns an empty sequence for a competitor with no results, so that competitor still
            // appears with zero points.
            var competitorResults = races.SelectMany(x => x.ConfirmedResults).Where(cr => cr != null && cr.RaceCompetitor != null && cr.RaceCompetitor.EventCompetitor != null).ToLookup(x => x.EventCompetitorId, x => x);

            var leaderboard = _evt.EventCompetitors.Where(c => c.IsRacing).Select(ec =>
            {
                var rslts = competitorResults[ec.Id].ToList();

                // The best lap is the smallest best lap time among results where the competitor
                // started and a best lap number is set, and with none it stays at the default
                // TimeStamp.
                return new CompetitorScoresInfo
                {
                    EventCompetitorId = ec.Id,
                    CompetitorName = ec.Name,
                    Points = rslts.Any() ? rslts.Sum(p => p.HeatPoints) : 0,
                    PointsAdjustment = ec.PointsAdjustment.GetValueOrDefault(),
                    BestLaptime = rslts.Where(x => x != null
                                                   && x.Starter
                                                   && x.BestLapNumber > 0).Select(x => x.BestLapTime).OrderBy(x => x).FirstOrDefault(),
                    NumberOfRacesCompleted = rslts.Count(x => x.Starter)
                };
            });

            // Without confirmed heats the list is simply in id order.
            if (races.Any())
            {
                // The sort direction comes from the point scheme of the first heat points entry of
                // the first race only. Ties go first to competitors with a best lap, since false
                // sorts before true, then to the faster lap, then to the lower id.
                if (races.First().HeatPoints.Select(x => x.PointScheme).FirstOrDefault().IsAscending())
                    leaderboard = leaderboard.OrderBy(x => x.TotalPoints).ThenBy(x => x.BestLaptime == TimeStamp.Zero).ThenBy(x => x.BestLaptime).ThenBy(x => x.EventCompetitorId);
                else
                    leaderboard = leaderboard.OrderByDescending(x => x.TotalPoints).ThenBy(x => x.BestLaptime == TimeStamp.Zero).ThenBy(x => x.BestLaptime).ThenBy(x => x.EventCompetitorId);
            }
            else
                leaderboard = leaderboard.OrderBy(x => x.EventCompetitorId);


            //draw the leaderboard
            var pos = 1;
            // Position is set while ToArray enumerates once, so places run 1, 2, 3 in sorted order
            // and equal totals still get distinct places.
            var l = leaderboard.Select(x =>
            {
                x.Position = pos;
                pos++;
                return x;
            }).ToArray();

            var table = section.AddTable();
            table.Rows.Alignment = RowAlignment.Center;
            // KeepTogether, together with the header row's KeepWith covering every other row,
            // keeps the whole table on one page when it fits.
            table.KeepTogether = true;

            AddColumn(table, 1.0, ParagraphAlignment.Left);
            AddColumn(table, 6.2, ParagraphAlignment.Left);
            AddColumn(table, 2, ParagraphAlignment.Right);
            AddColumn(table, 1.5, ParagraphAlignment.Right);
            AddColumn(table, 2, ParagraphAlignment.Right);

            var row = table.AddRow();
            row.Format.Font.Bold = true;
            row.Format.Alignment = ParagraphAlignment.Right;

            row.Cells[0].AddParagraph("Pos.").Format.Alignment = ParagraphAlignment.Center;
            row.Cells[1].AddParagraph("Name").Format.Alignment = ParagraphAlignment.Left;
            row.Cells[2].AddParagraph("Heats run");
            row.Cells[3].AddParagraph("Points");
            row.Cells[4].AddParagraph("Best Lap");

            // Boxes the header row across all five columns.
            table.SetEdge(0, 0, 5, 1, MigraDocCore.DocumentObjectModel.Tables.Edge.Box, BorderStyle.Single, 0.75, MigraDocCore.DocumentObjectModel.Colors.Black);

            foreach (var lb in l)
            {
                row = AddStripedRow(table, 1);

                row.Cells[0].AddParagraph(lb.Position.ToPosition());
                row.Cells[1].AddParagraph(lb.CompetitorName ?? string.Empty);
                row.Cells[2].AddParagraph(lb.NumberOfRacesCompleted.ToString());
                row.Cells[3].AddParagraph(lb.TotalPoints.ToString());
                // A zero best lap prints as "-".
                row.Cells[4].AddParagraph(lb.BestLaptime == TimeStamp.Zero ? "-" : lb.BestLaptime.ToString());
            }

            table.Rows[0].KeepWith = table.Rows.Count - 1;

            return document;
        }
    }
}

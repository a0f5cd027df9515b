/*
 * Builds a MigraDoc document of lap times with one section for each selected racing competitor
 * and, inside it, one table for each chosen session in which that competitor has an active race
 * entry. The constructor narrows the event's sessions and BuildDocument narrows its competitors.
 * In both, an empty id array keeps everything. For each competitor and session pair it finds the
 * race entry, that entry's result row and its laps. Each session's result list is built once and
 * shared by every competitor through a dictionary keyed by session id. Each table row holds ten
 * laps as label/value cell pairs and highlights values that equal the result's best lap or best
 * sector times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel.Shapes;
using System.IO;

namespace ObriNo.Reports.CompetitorLaptimes
{
    public class CompetitorLaptimesReport : ReportBase
    {
        private readonly Event _evt;
        /// <summary>
        /// An empty array means no competitor filter, as applied when competitors are selected in
        /// BuildDocument.
        /// </summary>
        private readonly int[] _eventCompetitorIds;
        private readonly List<Session> _sessions;

        public CompetitorLaptimesReport(IPrintProcessor printProcessor, Event evt, int[] eventCompetitorIds, int[] sessionIds)
            : base(printProcessor)
        {
            _evt = evt;
            _eventCompetitorIds = eventCompetitorIds;
            // With no session ids every event session is kept; otherwise only sessions whose id is
            // listed, in the event's own order.
            _sessions = _evt.Sessions.Where(s => sessionIds.Length == 0 || sessionIds.Contains(s.Id)).ToList();
        }

        protected override string FolderName
        {
            // The subfolder is the event date in year-month-day form, then the cleaned event name,
            // with the combined path cleaned again.
            get { return CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name))); }
        }

        protected override string ReportName
        {
            // Exactly one session gives "<session full name> Laptimes"; zero or several sessions
            // fall back to the plain name.
            get { return _sessions.Count == 1 ? string.Format("{0} Laptimes", CleanFilenameString(_sessions[0].FullName)) : "Laptimes"; }
        }

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = this.ReportName } };

            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            // Only competitors flagged IsRacing appear, whatever ids were passed; an empty id list
            // selects all of them.
            var competitors = _evt.EventCompetitors.Where(ec => ec.IsRacing && (_eventCompetitorIds.Length == 0 || _eventCompetitorIds.Contains(ec.Id))).ToList();
            // Caches each session's result list so it is computed only once, not again for every
            // competitor.
            var confirmedResults = new Dictionary<int, List<ConfirmedResult>>();

            foreach (var c in competitors)
            {
                var section = CreateSection(document, pageSetup);
                var headerHeight = SetupStandardHeader(section, _evt, c.NumberAndName, "Laptimes", _evt.GetReportHeaderHeight());
                SetupStandardFooter(section, _evt);
                // Setting the top margin to the header's height starts the body below the header.
                section.PageSetup.TopMargin = headerHeight;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.5);

                foreach (var session in _sessions)
                {
                    var precision = session.MaxPrecision;
                    // Entries without an event competitor are skipped before the id comparison; a
                    // null result means the competitor did not race this session, so no table is
                    // added.
                    var rc = session.ActiveRaceCompetitors.Where(x => x.EventCompetitor != null).FirstOrDefault(x => x.EventCompetitor.Id == c.Id);
                    if (rc != null)
                    {
                        List<ConfirmedResult> results;
                        if (!confirmedResults.TryGetValue(session.Id, out results))
                        {
                            // Confirmed sessions use their stored results; any other status builds
                            // a temporary result, passing false and no prior results.
                            results = (session.Status == RaceStatus.ResultConfirmed ? session.ConfirmedResults : session.GetTemporaryResult(false, Enumerable.Empty<ConfirmedResult>())).ToList();
                            confirmedResults[session.Id] = results;
                        }
                        // conf stays null when the competitor has no result row, and then nothing
                        // is highlighted.
                        var conf = results.FirstOrDefault(x => x != null && x.RaceCompetitor != null && x.RaceCompetitor.Id == rc.Id);

                        var table = section.AddTable();
                        table.Style = "Table";
                        table.Rows.Alignment = RowAlignment.Right;

                        // Twenty columns: ten pairs of a 0.5 label column and a 1.4 value column,
                        // so each row holds ten laps.
                        for (var i = 0; i < 10; i++)
                        {
                            AddColumn(table, 0.5, ParagraphAlignment.Right);
                            AddColumn(table, 1.4, ParagraphAlignment.Right);
                        }

                        //Heading Row
                        var headerRow = table.AddRow();
                        // Merging 19 cells to the right makes the session name span all twenty
                        // columns.
                        headerRow.Cells[0].MergeRight = 19;
                        headerRow.Cells[0].AddParagraph(session.FullName);
                        headerRow.HeadingFormat = true;
                        headerRow.Format.Alignment = ParagraphAlignment.Center;
                        headerRow.Format.Font.Bold = true;
                        headerRow.Format.Font.Size = Unit.FromPoint(11);
                        table.SetEdge(0, 0, 19, 1, Edge.Bottom, BorderStyle.Single, Unit.FromPoint(0.5), Colors.Black);

                        var laps = session.GetRaceLapsForCompetitor(rc).ToList();
                        if (laps.Count > 0 && laps[0].Status == LapStatus.Valid && laps[0].LapNumber == 0)
                        {
                            laps.RemoveAt(0);
                        }

                        // Takes the highest sector loop sequence that has a time in any of the
                        // first ten laps, plus one. For example, timed sector loops 1 and 2 give 3
                        // sectors, the third read from the finish loop. No timed sector loops give
                        // 0 + 1 = 1, so no sector lines are printed.
                        var numberOfSectors = laps.Take(10).Select(x => x.SectorTimes.Where(st => st.Loop.IsSector && st.SectorTime.HasValue).Select(st => st.Loop.Sequence).OrderByDescending(s => s).FirstOrDefault()).OrderByDescending(x => x).FirstOrDefault() + 1;
                        var lapIndex = 0;
                        var lapValues = 0;
                        Row lapRow = null;
                        foreach (var l in laps)
                        {
                            // Starts a new row on the first lap and after every 20 cells, which is
                            // ten laps of two cells each.
                            if (lapRow == null || lapValues >= 20)
                            {
                                lapRow = table.AddRow();
                                // lapIndex is tested before it is incremented, so the first, third
                                // and fifth rows are shaded.
                                if (lapIndex%2 == 0)
                                {
                                    lapRow.Shading.Color = StripedRowColor;
                                }

                                lapValues = 0;
                                lapIndex++;
                            }

                            lapRow.Cells[lapValues].Format.Font.Size = Unit.FromPoint(6);
                            // The s1/s2/s3 labels use the same paragraph spacing as the sector
                            // values in the next cell, so each label lines up with its value.
                            if (numberOfSectors > 1)
                            {
                                var s1 = lapRow.Cells[lapValues].AddParagraph("s1");
                                s1.Format.SpaceBefore = Unit.FromMillimeter(0.75);
                                s1.Format.SpaceAfter = Unit.FromMillimeter(0.75);
                                var s2 = lapRow.Cells[lapValues].AddParagraph("s2");
                                s2.Format.SpaceBefore = Unit.FromMillimeter(0.75);
                                s2.Format.SpaceAfter = Unit.FromMillimeter(0.75);
                                if (numberOfSectors > 2)
                                {
                                    var s3 = lapRow.Cells[lapValues].AddParagraph("s3");
                                    s3.Format.SpaceBefore = Unit.FromMillimeter(0.75);
                                    s3.Format.SpaceAfter = Unit.FromMillimeter(0.75);
                                }
                            }

                            // Invalid laps are treated the same as ignored ones.
                            var deletedLap = l.Status == LapStatus.Ignored || l.Status == LapStatus.Invalid;
                            // Ignored laps show "DEL" instead of the lap number.
                            var lapNumberParagraph = lapRow.Cells[lapValues].AddParagraph(deletedLap ? "DEL" : string.Format("L{0}", l.LapNumber));
                            lapNumberParagraph.Format.SpaceBefore = Unit.FromMillimeter(0.75);
                            lapNumberParagraph.Format.SpaceAfter = Unit.FromMillimeter(0.75);
                            lapValues++;

                            if (numberOfSectors > 1)
                            {
                                // LastOrDefault takes the latest crossing when a loop has more
                                // than one entry.
                                var sector1 = l.SectorTimes.LastOrDefault(x => x?.Loop != null && x.Loop.IsSector && x.Loop.Sequence == 1);
                                var s1Paragraph = lapRow.Cells[lapValues].AddParagraph(sector1?.SectorTime?.ToString() ?? "-");
                                s1Paragraph.Format.Font.Size = Unit.FromPoint(8);
                                if (sector1 != null && sector1.SectorTime.HasValue && conf != null && sector1.SectorTime == conf.Sector1Time)
                                {
                                    s1Paragraph.Format.Shading.Color = BestLapShading;
                                    s1Paragraph.Format.Font.Color = BestLapForeground;
                                }

                                // With two sectors the second split is the finish-loop time; with
                                // three or more it comes from sector loop 2.
                                var sector2 = l.SectorTimes.LastOrDefault(x => x?.Loop != null && (numberOfSectors == 2 ? x.Loop.IsFinish : x.Loop.IsSector && x.Loop.Sequence == 2));
                                var s2Paragraph = lapRow.Cells[lapValues].AddParagraph(sector2?.SectorTime?.ToString() ?? "-");
                                s2Paragraph.Format.Font.Size = Unit.FromPoint(8);
                                if (sector2 != null && sector2.SectorTime.HasValue && conf != null && sector2.SectorTime == conf.Sector2Time)
                                {
                                    s2Paragraph.Format.Shading.Color = BestLapShading;
                                    s2Paragraph.Format.Font.Color = BestLapForeground;
                                }

                                if (numberOfSectors > 2)
                                {
                                    var sector3 = l.SectorTimes.LastOrDefault(x => x?.Loop != null && (numberOfSectors == 3 ? x.Loop.IsFinish : x.Loop.IsSector && x.Loop.Sequence == 3));
                                    var s3Paragraph = lapRow.Cells[lapValues].AddParagraph(sector3?.SectorTime?.ToString() ?? "-");
                                    s3Paragraph.Format.Font.Size = Unit.FromPoint(8);
                                    if (sector3 != null && sector3.SectorTime.HasValue && conf != null && sector3.SectorTime == conf.Sector3Time)
                                    {
                                        s3Paragraph.Format.Shading.Color = BestLapShading;
                                        s3Paragraph.Format.Font.Color = BestLapForeground;
                                    }
                                }
                            }

                            // Deleted laps, and any LapTimeDisallowed value other than false,
                            // print in parentheses in small grey italics and are never
                            // highlighted.
                            var lapTimeParagraph = lapRow.Cells[lapValues].AddParagraph(deletedLap || l.LapTimeDisallowed != false ? string.Format("({0})", l.LapTime.ToString(precision)) : l.LapTime.ToString(precision));
                            if (deletedLap || l.LapTimeDisallowed != false)
                            {
                                lapTimeParagraph.Format.Font.Size = Unit.FromPoint(7);
                                lapTimeParagraph.Format.Font.Italic = true;
                                lapTimeParagraph.Format.Font.Color = HeadingColour;
                            }
                            else if (conf != null)
                            {
                                // The best-lap shading applies only to laps that count and whose
                                // time equals the result's BestLapTime.
                                if (l.LapTime.Time == conf.BestLapTime)
                                {
                                    lapTimeParagraph.Format.Shading.Color = BestLapShading;
                                    lapTimeParagraph.Format.Font.Color = BestLapForeground;
                                }
                            }
                            // Moves past the value cell, so each lap uses two cells.
                            lapValues++;
                        }
                    }
                }
            }

            return document;
        }

    }
}

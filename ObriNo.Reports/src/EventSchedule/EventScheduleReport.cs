/*
 * Lays out an event's schedule as a MigraDoc document. BuildDocument sets up the page, header and
 * footer with ReportBase helpers, then merges the event's sessions and breaks into one list of
 * SessionListItem rows sorted by start time and then number. When the end date falls after the
 * start date, the rows are split into per-day blocks, each titled when more than one block exists.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Extensions;

namespace ObriNo.Reports.EventSchedule
{
    public class EventScheduleReport : ReportBase
    {
        private readonly Event _evt;

        public EventScheduleReport(IPrintProcessor printProcessor,
                                   Event evt) : base(printProcessor)
        {
            _evt = evt;
        }

        /// <summary>
        /// Path is a yyyy-MM-dd folder for the event date plus a subfolder from the event name
        /// after CleanFilenameString, with the whole path passed through CleanPathString.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));
        protected override string ReportName => "Event Schedule";

        protected override Document BuildDocument()
        {
            var document = new Document { Info = { Title = ReportName } };

            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);

            ConfigureStyles(document);
            var section = CreateSection(document, pageSetup);

            // The header helper returns the height it needs, which becomes the top margin so the
            // table starts below it; the bottom margin leaves 3.7 cm for the footer.
            var topMargin = SetupStandardHeader(section, _evt, _evt.Name, ReportName, _evt.GetReportHeaderHeight());
            SetupStandardFooter(section, _evt);

            section.PageSetup.TopMargin = topMargin;
            section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            var table = section.AddTable();
            table.Rows.Alignment = RowAlignment.Center;
            table.AddColumn(Unit.FromCentimeter(2));
            table.AddColumn(Unit.FromCentimeter(11.5));
            table.AddColumn(Unit.FromCentimeter(5));

            var sessions = _evt.Sessions.ToList();
            var sessionCount = sessions.Count;
            // Font size depends on the number of sessions only; breaks are not counted.
            table.Format.Font.Size = GetFontSize(sessionCount, _evt.Promoter.DisableReportScaling);

            var allSessions = sessions.Select(s => new SessionListItem { Name = s.FullName, StartTime = s.ScheduledStartTime, Number = s.Number }).ToList();
            // Breaks take number 99 so that at an equal start time they sort after lower-numbered
            // sessions; a break and session 3 both at 10:00 list session 3 first.
            allSessions.AddRange(_evt.Breaks.Select(b => new SessionListItem { Name = b.Name, StartTime = b.StartTime, Number = 99, IsBreak = true }));

            Dictionary<DateTime, List<SessionListItem>> daySessions;

            // An event ending on or before its start date keys every item, including any without a
            // start time, to the event date, so no day titles appear.
            if (_evt.EndDate.Date <= _evt.Date.Date)
            {
                daySessions = new Dictionary<DateTime, List<SessionListItem>>
                {
                    {
                        _evt.Date.Date,
                        allSessions.OrderBy(s => s.StartTime).ThenBy(s => s.Number).ToList()
                    }
                };
            }
            else
            {
                // Items with no start time fall into the event's start date.
                daySessions = allSessions.GroupBy(x => x.StartTime?.Date ?? _evt.Date.Date)
                    .ToDictionary(
                        x => x.Key,
                        x => x.OrderBy(s => s.StartTime).ThenBy(s => s.Number).ToList()
                    );
            }

            foreach (var daySession in daySessions)
            {
                // A multi-day event whose items all land on one date still gets no title row.
                if (daySessions.Count > 1)
                {
                    var titleRow = table.AddRow();
                    titleRow.Format.SpaceBefore = Unit.FromCentimeter(0.75);
                    titleRow.Cells[0].AddParagraph($"{daySession.Key.DayOfWeek} {daySession.Key.Day.ToPosition()} {daySession.Key:MMMM}");
                    // Merging two cells to the right spreads the title over all three columns.
                    titleRow.Cells[0].MergeRight = 2;
                    titleRow.Cells[0].Format.Font.Size = 14;
                    titleRow.Cells[0].Format.Font.Bold = true;
                }

                foreach (var session in daySession.Value)
                {
                    var row = AddStripedRow(table, 0);

                    // Uses the current culture's short time pattern; an item without a start time
                    // gets an empty cell.
                    row.Cells[0].AddParagraph(session.StartTime?.ToString("t") ?? string.Empty)
                        .Format.Alignment = ParagraphAlignment.Right;

                    AddTextToCell(document, row.Cells[1], session.Name, table.Format.Font.Size, '…')
                        .Format.Alignment = ParagraphAlignment.Left;

                    // Breaks get 0.25 cm of space above and below to set them apart from sessions.
                    if (session.IsBreak)
                    {
                        row.Format.SpaceBefore = Unit.FromCentimeter(0.25);
                        row.Format.SpaceAfter = Unit.FromCentimeter(0.25);
                    }
                }
            }

            return document;
        }

        /// <summary>
        /// Row shape shared by sessions and breaks so both can be sorted and grouped together.
        /// </summary>
        private class SessionListItem
        {
            public string Name { get; set; }
            public DateTime? StartTime { get; set; }
            public int Number { get; set; }
            public bool IsBreak { get; set; }
        }
    }
}

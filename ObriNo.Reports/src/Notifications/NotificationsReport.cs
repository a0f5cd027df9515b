/*
 * Lays out a MigraDoc document of driver notifications, with one section per session in the order
 * the dictionary yields them. BuildDocument gives each section the standard header and footer. It
 * then builds a ten-column table with a bold header row and one striped row per notification.
 * Cancelled notifications are shown in italic heading colour, with "CANCELLED" in place of their
 * seen details. The nested NotificationSession and Notification classes hold the input data, and
 * Notification converts raw long race-time values to and from TimeStamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;
using ParagraphAlignment = MigraDocCore.DocumentObjectModel.ParagraphAlignment;


namespace ObriNo.Reports.Notifications
{
    public class NotificationsReport : ReportBase
    {
        private readonly Event _evt;

        /// <summary>
        /// Each key becomes one section of the document, and its list supplies that section's rows
        /// in list order.
        /// </summary>
        private readonly Dictionary<NotificationSession, IList<Notification>> _notifications;
        
        public NotificationsReport(IPrintProcessor printProcessor, Event evt, Dictionary<NotificationSession, IList<Notification>> notifications) : base(printProcessor)
        {
            _evt = evt;
            _notifications = notifications;
        }
        
        /// <summary>
        /// The folder path is the event date as yyyy-MM-dd, combined with the cleaned event name.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));
        /// <summary>
        /// With exactly one session the name is that session's full name plus " Notifications".
        /// With zero or several sessions it is plain "Notifications". The same value becomes the
        /// document title.
        /// </summary>
        protected override string ReportName =>  _notifications.Count == 1 ? $"{_notifications.First().Key.FullName} Notifications" : "Notifications";
        protected override Document BuildDocument()
        {
            var doc = new Document() { Info = { Title = ReportName }};

            var pageSetup = ConfigurePortraitReport(doc, _evt.Promoter.PaperSize);

            ConfigureStyles(doc);
            
            foreach (var kvp in _notifications)
            {
                var ses = kvp.Key;
                // One page setup is shared by every section, and each session gets its own section
                // so it can carry its own header text.
                var sec = CreateSection(doc, pageSetup);

                var headerHeight = SetupStandardHeader(sec, _evt, ses.FullName, "Notifications", _evt.GetReportHeaderHeight());
                SetupStandardFooter(sec, _evt);

                // The top margin takes the height returned by the header setup so the table starts
                // below the header. The bottom margin is fixed at 3.7 cm.
                sec.PageSetup.TopMargin = headerHeight;
                sec.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);
    
                var table = sec.AddTable();
                table.Rows.Alignment = RowAlignment.Center;
                // The order of these ten columns must match the cell indexes 0–9 used by the
                // header row and the data rows below.
                AddColumn(table, 1.8, ParagraphAlignment.Center); // Called Time
                AddColumn(table, 1.4, ParagraphAlignment.Center); // Called Race Time
                AddColumn(table, 0.9, ParagraphAlignment.Center); // Called Lap
                AddColumn(table, 1.0, ParagraphAlignment.Right);  // Competitor number

                AddColumn(table, 3.5, ParagraphAlignment.Left);    // Competitor Name
                AddColumn(table, 3.45, ParagraphAlignment.Left);   // Type
                AddColumn(table, 2.8, ParagraphAlignment.Left);    // Content

                AddColumn(table, 2.5, ParagraphAlignment.Right);                // Seen time
                AddColumn(table, 1.4, ParagraphAlignment.Right);                // Seen Race Time
                AddColumn(table, 0.9, ParagraphAlignment.Right);                // Seen Lap
                
                var headerRow = table.AddRow();
                headerRow.Format.Font.Bold = true;
                headerRow.Format.Alignment = ParagraphAlignment.Center;
                // Cells 0–2 describe when the notification was called (clock time, race time,
                // lap), and cells 7–9 repeat that pattern for when it was seen.
                headerRow.Cells[0].AddParagraph("Called");
                headerRow.Cells[1].AddParagraph("Time");
                headerRow.Cells[2].AddParagraph("Lap");
                headerRow.Cells[3].AddParagraph("No.");
                headerRow.Cells[4].AddParagraph("Name");
                headerRow.Cells[5].AddParagraph("Type");
                headerRow.Cells[6].AddParagraph("Reason");
                
                headerRow.Cells[7].AddParagraph("Seen");
                headerRow.Cells[8].AddParagraph("Time");
                headerRow.Cells[9].AddParagraph("Lap");
                
                // Draws a single 0.75 line under the header row only, across all ten columns
                // starting at column 0, row 0.
                table.SetEdge(0, 0, 10, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

                foreach (var notification in kvp.Value)
                {
                    var row = AddStripedRow(table, 1);

                    // The italic and colour formatting is set on the row, so it applies to every
                    // cell in it.
                    if (notification.IsCancelled)
                    {
                        row.Format.Font.Italic = true;
                        row.Format.Font.Color = HeadingColour;
                    }

                    row.Cells[0].AddParagraph(notification.RequestedTime.ToString("T"));
                    // A negative race time or lap means there is no value, so it shows as "-". For
                    // example, a CalledLapNumber of -1 prints "-", and 0 prints "0".
                    row.Cells[1].AddParagraph(notification.RequestedRaceTime.LongValue < 0 ? "-" : notification.RequestedRaceTime.ToShortTimeString())
                        .Format.Alignment = ParagraphAlignment.Right;
                    row.Cells[2].AddParagraph(notification.CalledLapNumber < 0 ? "-" : notification.CalledLapNumber.ToString())
                        .Format.Alignment = ParagraphAlignment.Right;
                    // A null competitor number or name is written as an empty string rather than
                    // passed on.
                    row.Cells[3].AddParagraph(notification.CompetitorNumber ?? "");
                    AddTextToCell(doc, row.Cells[4], notification.CompetitorName ?? "", 9);
                    AddTextToCell(doc, row.Cells[5], notification.NotificationType.Description(), 9);
                    AddTextToCell(doc, row.Cells[6], notification.NotificationMessage, 9);

                    // Cancellation is checked first, so a cancelled notification never shows seen
                    // details. A notification that is not seen, or that lacks a SeenTime, leaves
                    // cells 7–9 empty.
                    if (notification.IsCancelled)
                    {
                        row.Cells[7].AddParagraph("CANCELLED");
                    }
                    else if (notification.Seen && notification.SeenTime.HasValue)
                    {
                        row.Cells[7].AddParagraph(notification.SeenTime.Value.ToString("T"));
                        // The seen race time is printed only when it is strictly greater than
                        // TimeStamp.Zero; a zero or negative value leaves the cell blank.
                        var seenRaceTimeText = notification.Seen && notification.SeenRaceTime > TimeStamp.Zero ? notification.SeenRaceTime.ToShortTimeString() : "";
                        
                        row.Cells[8].AddParagraph(seenRaceTimeText).Format.Alignment = ParagraphAlignment.Right;
                        // A negative seen lap prints "-", the same as the called lap.
                        row.Cells[9].AddParagraph(notification.Seen ? (notification.SeenLapNumber < 0 ? "-" : notification.SeenLapNumber.ToString()) : "").Format.Alignment = ParagraphAlignment.Right;
                    }
                }
            }

            return doc;
        }
        
        /// <summary>
        /// This class does not override Equals or GetHashCode, so as a dictionary key it compares
        /// by reference. FullName is built by Session.FormatFullName from the name and the optional
        /// race number.
        /// </summary>
        public class NotificationSession
        {
            public NotificationSession(long sessionId, string name, int? raceNumber)
            {
                SessionId = sessionId;
                Name = name;
                RaceNumber = raceNumber;
            }
            public long SessionId { get; }
            
            public string Name { get; }
            
            public int? RaceNumber { get; }
            
            public string FullName => Session.FormatFullName(Name, RaceNumber);
        }

        public class Notification
        {
            public long SessionId { get; set; }
            public string SessionName { get; set; }
            public int? SessionRaceNumber { get; set; }
            public DateTime RequestedTime { get; set; }

            /// <summary>
            /// Reading returns the long value of RequestedRaceTime, and writing replaces
            /// RequestedRaceTime with a new TimeStamp built from that long.
            /// </summary>
            public long RequestedRaceTimeMs
            {
                get => RequestedRaceTime.LongValue;
                set => RequestedRaceTime = new TimeStamp(value);
            }
            public TimeStamp RequestedRaceTime { get; set; }
            public long CalledLapNumber { get; set; }
            public string CompetitorNumber { get; set; }
            public string CompetitorName { get; set; }
            public DriverNotificationType NotificationType { get; set; } // The name must match the column name
            public string NotificationMessage { get; set; }  // The name must match the column name
            public long SeenVal { get; set; }
            /// <summary>
            /// Seen is true only for a positive SeenVal, so 0 or any negative value counts as not
            /// seen.
            /// </summary>
            public bool Seen => SeenVal > 0;
            public DateTime? SeenTime { get; set; }
            public long SeenRaceTimeMs
            {
                get => SeenRaceTime.LongValue;
                set => SeenRaceTime = new TimeStamp(value);
            }
            public TimeStamp SeenRaceTime { get; set; }
            public long SeenLapNumber { get; set; }
            
            public bool IsCancelled { get; set;  }
        }
    }
}

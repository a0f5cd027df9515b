/*
 * Builds a MigraDoc results document for one or more sessions, each paired with its confirmed
 * results and driver notifications. BuildDocument works out per-session display flags
 * (owner-driver footer, team driver names, points columns, nationality, class splitting, sector
 * count) and passes them to the table builders. It gives each result group its own section, with
 * header, footer, results table, comment, and penalties and best-times block, then optional
 * lap-time pages. The column indexes used by each table builder and its row builder must stay in
 * step. The only shared state is the read-only fields set in the constructor and the notification
 * icon map, which both filters notifications and picks their icons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ObriNo.Core;
using ObriNo.Core.Comparers;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports.Extensions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;
using RaceManagement.Core.Model.SessionTypes;

namespace ObriNo.Reports.Result
{
    /// <summary>
    /// Report that renders result sheets and, optionally, lap-time sheets. Page setup, styles,
    /// headers, striped rows and column helpers come from ReportBase.
    /// </summary>
    public class ResultReport : ReportBase
    {
        #region Private Fields
        /// <summary>
        /// Height in centimetres of the footer notification row. The same value is used as the icon
        /// column width inside that row and as a narrow column width in the race results table.
        /// </summary>
        private const double notificationRowHeight = 0.6;
        /// <summary>
        /// Directory of the entry assembly, or an empty string when there is none or it has no
        /// location. AddNationalityImage uses it only to build the path that File.Exists checks.
        /// </summary>
        private static readonly string _imgRoot = GetImageRoot();

        /// <summary>
        /// Keyed by session. Item1 holds the confirmed results, which may contain nulls that
        /// BuildDocument drops. Item2 holds the notifications shown in the first-page footer.
        /// </summary>
        private readonly Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>> _sessions;
        /// <summary>
        /// Passed to FormattedShortPenalty for every Pen cell.
        /// </summary>
        private readonly bool _excludeAdjustments;
        /// <summary>
        /// When true, lap-time pages follow each session's result sections.
        /// </summary>
        private readonly bool _showLaptimes;
        /// <summary>
        /// Null means each session's own SeparateResultByClass setting decides. A value overrides
        /// it for every session.
        /// </summary>
        private readonly bool? _separateResultByClass;
        private readonly ILogger _logger;

        /// <summary>
        /// Event of the first session. It drives the folder name and the paper size used by every
        /// section.
        /// </summary>
        private readonly Event _evt;


        /// <summary>
        /// Resolved once through the static field initializer, so every report shares the same
        /// root.
        /// </summary>
        private static string GetImageRoot()
        {
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            return entryAssembly == null || string.IsNullOrEmpty(entryAssembly.Location) ? "" : Path.GetDirectoryName(entryAssembly.Location);
        }
        #endregion

        /// <summary>
        /// Only notification types listed here are shown. BuildDocument drops other types before
        /// counting, and AddNotifications stops at the first unmapped one. Several types share the
        /// warning flag icon and four share the penalty icon.
        /// </summary>
        private Dictionary<DriverNotificationType, string> _notificationImageMap = new Dictionary<DriverNotificationType, string>
        {
            {DriverNotificationType.BlackFlag, "BlackFlag.png"},
            {DriverNotificationType.Mechanical, "Mechanical.png"},
            {DriverNotificationType.Contact, "WarningFlag.png"},
            {DriverNotificationType.Kerbs, "WarningFlag.png"},
            {DriverNotificationType.Flags, "WarningFlag.png"},
            {DriverNotificationType.Cones, "WarningFlag.png"},
            {DriverNotificationType.OTY, "WarningFlag.png"},
            {DriverNotificationType.TrackLimits, "TrackLimitsWarning.png"},
            {DriverNotificationType.ContactPenalty, "Penalty.png"},
            {DriverNotificationType.KerbPenalty, "Penalty.png"},
            {DriverNotificationType.ConePenalty, "Penalty.png"},
            {DriverNotificationType.Penalty, "Penalty.png"}
        };

        /// <param name="separateResultByClass">When provided overwrites the setting on the session</param>
        public ResultReport(IPrintProcessor printProcessor, Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>> sessions, bool excludeAdjustments, bool showLaptimes, bool? separateResultByClass = null, ILogger logger = null) : base(printProcessor)
        {
            _sessions = sessions;
            _excludeAdjustments = excludeAdjustments;
            _showLaptimes = showLaptimes;
            _separateResultByClass = separateResultByClass;
            _logger = logger;
            // FirstOrDefault gives null when the dictionary is empty. FolderName and BuildDocument
            // then dereference a null event, so at least one session is required.
            _evt = _sessions.Select(x => x.Key.Event).FirstOrDefault();
        }

        /// <summary>
        /// Produces a relative folder made of the event date in year-month-day form, then the
        /// cleaned event name. CleanPathString is applied to the combined path.
        /// </summary>
        protected override string FolderName => CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));
        /// <summary>
        /// With one session the name is the session's FullName and version. For example, "Race 1"
        /// at version 2 gives "Race 1 (v2) Result". With several sessions the name is "Results
        /// Result".
        /// </summary>
        protected override string ReportName => (_sessions.Count == 1 ? $"{_sessions.First().Key.FullName} (v{_sessions.First().Key.ResultVersion})" : "Results") + " Result";
       

        /// <summary>
        /// Document order is one or more result sections per session, followed by that session's
        /// lap-time sections when enabled. Sessions come in dictionary enumeration order.
        /// </summary>
        protected override Document BuildDocument()
        {

            // Create a new MigraDoc document
            var document = new Document
            {
                Info =
                {
                    Title = ReportName
                }
            };

            // The page setup is computed once from the first session's promoter and reused by
            // every section, including lap-time sections.
            var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
            ConfigureStyles(document);

            // Only the very first result section of the whole document gets a page break. The flag
            // is not reset between sessions.
            var firstSection = true;
            foreach (var sessionKvp in _sessions)
            {
                var session = sessionKvp.Key;
                // Nulls are removed here, so grouping and class counting below see only real
                // results.
                var results = sessionKvp.Value.Item1.Where(r => r!=null).ToList();

                var notifications = sessionKvp.Value.Item2.ToList();
                // True when any group's race class is owner-driver. It selects the taller footer
                // with the provisional notice, signature and Posted row, and is also passed to the
                // header.
                var formatted = session.Groups.Any(g => g.RaceClass.IsOwnerDriver.IsTrue());

                // Team names are shown with their driver in brackets only for team events where at
                // least one active competitor has a non-blank driver entry.
                var isOwnerDrivers = session.Event.CompetitorType == EventCompetitorType.Team &&
                                     session.ActiveRaceCompetitors.Any(c => c.Drivers?.Any(d => !string.IsNullOrWhiteSpace(d)) == true);

                // Each points column is added only when the session defines points of that kind.
                var showHeatPts = session.HeatPoints.Any();
                var showChampPts = session.ChampPoints.Any();
                // Flags need both the promoter setting and at least one active competitor with a
                // country code.
                var showNationality = session.Event.Promoter.ShowNationality.IsTrue() && session.ActiveRaceCompetitors.Any(c => !string.IsNullOrWhiteSpace(c.EventCompetitor?.Competitor?.CountryCode));

                // Counts distinct class codes among results that have a race competitor. For
                // example, codes A, A and B give 2.
                var classCount = results
                    .Where(cr => cr.RaceCompetitor != null)
                    .ToLookup(cr => cr.ClassCode).Count();
                // Splitting needs at least two classes, whatever the override or session setting
                // says.
                var separateByClass = classCount > 1 && (_separateResultByClass ?? session.SeparateResultByClass);

                // Each result reports 3, 2 or 1 sectors according to which sector times it has,
                // and the largest wins. For example, 2, 1, 3 orders to 3, 2, 1, and with the
                // appended 1 the result is 3. An empty result list yields 1 through the appended
                // value.
                var numberOfSectors = results
                    .Select(x => x.Sector3Time.HasValue ? 3 : x.Sector2Time.HasValue ? 2 : 1)
                    .OrderByDescending(x => x)
                    .Concat(new[] {1})
                    .FirstOrDefault();

                // Groups by class code when splitting, otherwise by session id. Groups are ordered
                // by the position of each group's first result in input order, not by its lowest
                // position.
                var orderedSections = results
                    .GroupBy(x => separateByClass ? x.ClassCode : $"{x.Session.Id}")
                    .OrderBy(x => x.First().Position);

                // The class subheading appears only when the session is really split into more
                // than one section.
                var addSubHeading = separateByClass && orderedSections.Count() > 1;
                foreach (var classResult in orderedSections)
                {
                    // Each group gets its own section, so each has its own header, footer and
                    // margins.
                    var resultsSection = CreateSection(document, pageSetup);

                    // The returned header height becomes the section's top margin below.
                    var headerHeight = SetupResultsHeader(resultsSection.Headers.Primary, session.Event, session.FullName,
                        "Result", formatted, session.Status == RaceStatus.ResultConfirmed, session.GetLastIssuedDate(),
                        session.ResultVersion, session.FirstIssued, session.Event.GetReportHeaderHeight());

                    // The same notification list is used for every group of the session, so each
                    // class section shows the same notifications.
                    var showNotifications = notifications.Where(n =>
                        !n.IsCancelled.IsTrue() && _notificationImageMap.ContainsKey(n.NotificationType)).ToList();
                    // The row holds at most ten icon and text pairs. With more than ten eligible
                    // notifications no row is shown at all.
                    var showNotificationRow = showNotifications.Count > 0 && showNotifications.Count <= 10;
                    // For example, an owner-driver session with a notification row gets 4.5 + 0.6
                    // = 5.1 cm. This bottom margin applies to every page of the section, not only
                    // the first.
                    var footerHeight = CalculateFooterHeight(formatted, showNotificationRow);

                    if (firstSection)
                    {
                        resultsSection.AddPageBreak();
                        firstSection = false;
                    }

                    // With a different first page, MigraDoc uses the FirstPage header and footer
                    // on page one. The header is therefore built a second time there so that page
                    // one is not left without a header.
                    if (showNotificationRow)
                    {
                        resultsSection.PageSetup.DifferentFirstPageHeaderFooter = true;
                        SetupResultsFooter(resultsSection.Footers.FirstPage, session, formatted, true, showNotifications);
                        SetupResultsHeader(resultsSection.Headers.FirstPage, session.Event, session.FullName, "Result",
                            formatted, session.Status == RaceStatus.ResultConfirmed, session.GetLastIssuedDate(),
                            session.ResultVersion, session.FirstIssued, session.Event.GetReportHeaderHeight());
                    }
                    // The primary footer, used after page one or on every page when there is no
                    // notification row, never lists notifications.
                    SetupResultsFooter(resultsSection.Footers.Primary, session, formatted, false, new SpecificDriverNotification[0]);
                    // Margins are set from the measured header and the computed footer height, so
                    // content does not run under either.
                    resultsSection.PageSetup.TopMargin = headerHeight;
                    resultsSection.PageSetup.BottomMargin = Unit.FromCentimeter(footerHeight);

                    // Takes the class name from the first result with a race competitor. Groups
                    // without one get no subheading.
                    var resultsList = classResult.ToList();
                    var className = resultsList.Where(r => r?.RaceCompetitor != null).Select(r => r.RaceCompetitor.RaceClassName).FirstOrDefault();
                    var subHeading = addSubHeading && !string.IsNullOrWhiteSpace(className) ? className + " result" : null;
                    // When split into several sections each table holds one class, so 1 is passed
                    // and FormatClass shows only the subclass. Otherwise the session-wide class
                    // count is kept.
                    var numberOfClasses = separateByClass && orderedSections.Count() > 1 ? 1 : classCount;
                    // Races use the race layout, with time, gap, split and grid columns. Every
                    // other session type uses the practice layout, with best laps and gaps.
                    if (session.SessionType.IsRace)
                    {
                        SetupRaceResultTable(resultsSection, session.SessionType, resultsList, numberOfClasses, numberOfSectors,
                            sessionKvp.Key.MaxPrecision, isOwnerDrivers, showHeatPts, showChampPts, showNationality, addSubHeading, subHeading);
                    }
                    else
                    {
                        SetupPracticeResultTable(resultsSection, session.SessionType, resultsList, numberOfClasses, numberOfSectors,
                            sessionKvp.Key.MaxPrecision, isOwnerDrivers, showHeatPts, showChampPts, showNationality, addSubHeading, subHeading);
                    }
                    // The comment and the penalties and best-times block follow each group's table
                    // in the same section.
                    SetupComment(resultsSection, session);
                    SetupPenaltiesAndBestLaps(resultsSection, session, resultsList, numberOfClasses, numberOfSectors, sessionKvp.Key.MaxPrecision);
                }

                // Lap-time pages cover the whole session, not each class, and are added after all
                // its result sections.
                if (_showLaptimes)
                {
                    SetupLaptimesTable(document, pageSetup, session, numberOfSectors, sessionKvp.Key.MaxPrecision);
                }

            }

            return document;
        }

        /// <summary>
        /// The first argument is the owner-driver formatting flag. Its extra provisional and
        /// signature rows account for the 0.8 cm difference.
        /// </summary>
        private double CalculateFooterHeight(bool isOwnerDriver, bool showNotifications)
        {
            var footerHeight = isOwnerDriver ? 4.5 : 3.7;
            if (showNotifications)
            {
                footerHeight += notificationRowHeight;
            }

            return footerHeight;
        }

        #region Results page footer
        /// <summary>
        /// Builds the footer as one 8-column table, 19 cm wide in total. Rows appear in this order:
        /// for owner-driver, a provisional notice and a signature row, then an optional
        /// notification row, then the event and results link, the session details, and the image
        /// row. The border calls at the end depend on this row order.
        /// </summary>
        private void SetupResultsFooter(HeaderFooter section, Session session, bool isOwnerDriver, bool showNotifications, IReadOnlyCollection<SpecificDriverNotification> notifications)
        {
            var footer = section.AddTable();

            // Set defaults
            footer.Format.Font.Size = 8;
            footer.LeftPadding = 0;
            footer.RightPadding = 0;
            footer.BottomPadding = 0;

            // The footer column widths sum to 19 cm, which matches the ten 1.9 cm pairs of the
            // notification table.
            footer.AddColumn(Unit.FromCentimeter(3.5));
            footer.AddColumn(Unit.FromCentimeter(3.55));
            footer.AddColumn(Unit.FromCentimeter(2.25));
            footer.AddColumn(Unit.FromCentimeter(1.5));
            footer.AddColumn(Unit.FromCentimeter(1.0));
            footer.AddColumn(Unit.FromCentimeter(1.2));
            footer.AddColumn(Unit.FromCentimeter(2.5));
            footer.AddColumn(Unit.FromCentimeter(3.5));

            var evt = session.Event;
            {
                // In owner-driver mode, row 0 is the provisional notice and row 1 the signature
                // row. The borders drawn at the end rely on these indexes.
                if (isOwnerDriver)
                {
                    var progRow = footer.AddRow();

                    // MergeRight of 7 spans all eight columns.
                    progRow.Cells[0].AddParagraph("Results provisional until the conclusion of any judicial & technical investigations").Format.Alignment = ParagraphAlignment.Right;
                    progRow.Cells[0].MergeRight = 7;

                    var sigRow = footer.AddRow();
                    sigRow.Height = Unit.FromMillimeter(8);
                    var officials = evt.Officials;
                    var official = officials.Count > 0 && officials[0].Role != null ? officials[0] : new EventOfficial { Role = new OfficialRole { Role = "Timekeeper" } };
                    sigRow.Cells[0].AddParagraph(official.Role.Role);
                    sigRow.Cells[0].Format.Font.Size = 9;
                    // When there is no name, the 2 mm space before keeps the role label level with
                    // the name-bearing cell beside it.
                    if (official.Official != null && !string.IsNullOrWhiteSpace(official.Official.Name))
                    {
                        sigRow.Cells[0].AddParagraph(official.Official.Name);
                    }
                    else
                    {
                        sigRow.Cells[0].Format.SpaceBefore = Unit.FromMillimeter(2);
                    }

                    // The signature image is added only when the resolved path is non-blank and
                    // the file exists, so a missing file leaves the cell empty instead of failing.
                    var signaturePath = PrivenexFolders.GetSignatureFilePath(official?.Official?.SignatureImagePath);
                    if (!string.IsNullOrWhiteSpace(signaturePath) && File.Exists(signaturePath))
                    {
                        var image1 = sigRow.Cells[1].AddImage(signaturePath);
                        image1.Height = SignatureImageHeight;
                        image1.LockAspectRatio = true;
                        image1.RelativeVertical = RelativeVertical.Line;
                        image1.RelativeHorizontal = RelativeHorizontal.Margin;
                        image1.Left = ShapePosition.Left;
                    }

                    // The second official is shown only when a second entry with a non-blank role
                    // exists. The role spans cells 2 and 3, and the signature spans cells 4 to 6.
                    if (officials.Count > 1 && officials[1].Role != null)
                    {
                        var official2 = officials[1];
                        if (!string.IsNullOrWhiteSpace(official2.Role.Role))
                        {
                            sigRow.Cells[2].AddParagraph(official2.Role.Role);
                            sigRow.Cells[2].Format.Font.Size = 9;
                            sigRow.Cells[2].MergeRight = 1;
                            if (official2.Official != null && !string.IsNullOrWhiteSpace(official2.Official.Name))
                            {
                                sigRow.Cells[2].AddParagraph(official2.Official.Name);
                            }
                            else
                            {
                                sigRow.Cells[2].Format.SpaceBefore = Unit.FromMillimeter(2);
                            }

                            var signaturePath2 = PrivenexFolders.GetSignatureFilePath(official2?.Official?.SignatureImagePath);
                            if (!string.IsNullOrWhiteSpace(signaturePath2) && File.Exists(signaturePath2))
                            {
                                var image2 = sigRow.Cells[4].AddImage(signaturePath2);
                                sigRow.Cells[4].MergeRight = 2;
                                image2.Height = SignatureImageHeight;
                                image2.LockAspectRatio = true;
                                image2.RelativeVertical = RelativeVertical.Line;
                                image2.RelativeHorizontal = RelativeHorizontal.Margin;
                                image2.Left = ShapePosition.Left;
                            }
                        }
                    }
                    // The Posted label sits in the last column, which gets a heavier black bottom
                    // border below.
                    var postedPara = sigRow.Cells[7].AddParagraph("Posted:");
                    postedPara.Format.Font.Size = 9;
                    postedPara.Format.SpaceBefore = Unit.FromMillimeter(2);

                }

            }

            // Notifications are added before the event rows, so in non-owner mode the notification
            // row becomes row 0.
            if (showNotifications)
            {
                AddNotifications(session, notifications, footer, notificationRowHeight);
            }

            // The link text is built in all cases, but it is printed only when the event has a
            // results URL.
            var eventUrl = evt.GetResultsUrl();
            var link = $"Full results at: {eventUrl}";


            // The event name spans the first two columns, and the link takes the remaining six,
            // right aligned.
            var promoterRow = footer.AddRow();
            promoterRow.Cells[0].AddParagraph(evt.Name);
            promoterRow.Cells[0].MergeRight = 1;

            if (!string.IsNullOrWhiteSpace(eventUrl))
            {
                promoterRow.Cells[2].AddParagraph(link).Format.Alignment = ParagraphAlignment.Right;
                promoterRow.Cells[2].MergeRight = 5;
            }

            var sessionRow = footer.AddRow();

            // A missing race start time prints "Start: -".
            sessionRow.Cells[0].AddParagraph("Start: " + (session.RaceStartTime?.FullDate() ?? "-"));
            sessionRow.Cells[1].AddParagraph("Track: " + session.Track.Name);
            sessionRow.Cells[1].MergeRight = 1;
            // Weather and air temperature appear only when the weather is known. A null
            // temperature leaves cell 5 blank.
            if (session.WeatherStatus != null && session.WeatherStatus.Weather != Weather.Unknown)
            {
                sessionRow.Cells[3].AddParagraph("Weather: " + session.WeatherStatus.Weather.Description());
                sessionRow.Cells[3].MergeRight = 1;
                sessionRow.Cells[5].AddParagraph(session.WeatherStatus.Temperature != null ? $"Air: {session.WeatherStatus.Temperature}°c" : "");
            }

            // Builds the track cell from rounded temperatures and the condition. For example, a
            // start of 18.4 and an end of 22.6 give "Track: 18-23°c". Starts of 20.2 and 19.8 both
            // round to 20 and give "Track: 20°c".
            var tempStr = new StringBuilder("Track:");
            var addTemp = false;
            if (session.StartTrackTemp != null || session.EndTrackTemp != null)
            {
                // Temperatures are rounded to whole degrees before being compared, so tiny
                // differences do not produce a range.
                var startTemp = session.StartTrackTemp == null ? (int?)null : (int)Math.Round(session.StartTrackTemp.Value, 0);
                var endTemp = session.EndTrackTemp == null ? (int?)null : (int)Math.Round(session.EndTrackTemp.Value, 0);

                addTemp = true;
                // A range is printed only when both temperatures exist and differ after rounding.
                // Otherwise the start value is used, and failing that the end value.
                if (startTemp != null && endTemp != null && startTemp != endTemp)
                {
                    tempStr.Append($" {startTemp}-{endTemp}{'\u00B0'}c");
                }
                else if (startTemp != null)
                {
                    tempStr.Append($" {startTemp}{'\u00B0'}c");
                }
                else
                {
                    tempStr.Append($" {endTemp}{'\u00B0'}c");
                }
            }

            // The condition is appended as its enum name. It alone is enough to show the cell even
            // without temperatures.
            if (session.WeatherStatus != null && session.WeatherStatus.TrackCondition != TrackCondition.Unknown)
            {
                addTemp = true;
                tempStr.Append(" " + session.WeatherStatus.TrackCondition);
            }

            // With neither temperature nor known condition, cell 6 stays empty instead of showing
            // a bare "Track:".
            if (addTemp)
            {
                sessionRow.Cells[6].AddParagraph(tempStr.ToString());
            }

            // The printed time is the moment the document is built, not any session time.
            sessionRow.Cells[7].AddParagraph("Printed: " + DateTime.Now.FullDate()).Format.Alignment = ParagraphAlignment.Right;

            // The fixed 1.6 cm row holds the event footer image across seven columns and a logo
            // image in the last column.
            var altRow = footer.AddRow();
            altRow.Height = Unit.FromCentimeter(1.6);

            altRow.Cells[0].MergeRight = 6;
            AddFooterImage(evt, altRow.Cells[0]);
            AddPrivenexLogo(altRow.Cells[7]);

            // Add footer border info
            footer.SetEdge(0, isOwnerDriver ? 1 : 0, 8, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);

            // The top border goes on row 1 in owner-driver mode, so the provisional notice stays
            // above the line. Below the signature row, a thin grey line spans columns 0 to 6 and a
            // thicker black line sits under the Posted cell.
            if (isOwnerDriver)
            {
                footer.SetEdge(0, 1, 7, 1, Edge.Bottom, BorderStyle.Single, 0.5, HRColour);
                footer.SetEdge(7, 1, 1, 1, Edge.Bottom, BorderStyle.Single, 1, Colors.Black);
            }

            // Uses the session row's own index, because its position shifts with the optional rows
            // above it.
            footer.SetEdge(0, sessionRow.Index, 8, 1, Edge.Bottom, BorderStyle.Single, 0.5, HRColour);


        }

        /// <summary>
        /// Adds one footer row containing a nested table of up to ten icon and label pairs. Each
        /// label gives the competitor number and, when found, the lap in progress.
        /// </summary>
        private void AddNotifications(Session session, IReadOnlyCollection<SpecificDriverNotification> notifications, Table footer, double notificationRowHeight)
        {
            // Both the wall-clock start time and the raw timing start timestamp are needed to
            // convert each notification time. Without them no row is added.
            if (!session.RaceStartTimestamp.HasValue || !session.RaceStartTime.HasValue)
            {
                return;
            }


            var laps = session.GetSessionLaps(false);
            var notifRow = footer.AddRow();
            notifRow.Height = Unit.FromCentimeter(notificationRowHeight);
            var cell = notifRow.Cells[0];
            cell.MergeRight = 7;
            var notifCell = cell.Elements.AddTable();
            // Ten pairs of a 0.6 cm icon column and a 1.3 cm text column give 19 cm, the full
            // footer width.
            for (int i = 0; i < 10; i++)
            {
                notifCell.AddColumn(Unit.FromCentimeter(notificationRowHeight));
                notifCell.AddColumn(Unit.FromCentimeter(1.3));
            }

            // All notifications share this single row of the nested table.
            var inCell = notifCell.AddRow();
            notifRow.VerticalAlignment = VerticalAlignment.Center;

            var cellIx = 0;
            // At most 10 notifications fit, each taking one icon column and one text column. With
            // more than 10, showNotificationRow is false in BuildDocument, so this row is never requested.
            foreach (var notification in notifications.Take(10))
            {
                // An unmapped type ends the whole method, so later notifications are not drawn.
                // BuildDocument's filter keeps only mapped types in the list it passes.
                if (!_notificationImageMap.TryGetValue(notification.NotificationType, out string image))
                {
                    return;
                }

                // Each notification uses two cells, an icon and then a label, so cellIx advances
                // by two per pass. The image path is relative.
                var img = inCell.Cells[cellIx++].AddImage($@"Images\Notification\{image}");
                img.LockAspectRatio = false;
                img.Height = Unit.FromCentimeter(0.35);
                img.Width = Unit.FromCentimeter(0.52);
                // Converts the notification's wall-clock time into the timing clock. For example,
                // a notification 5 min 30 s after RaceStartTime maps to RaceStartTimestamp plus 5
                // min 30 s.
                var rts = new RawTimeStamp(session.RaceStartTimestamp.Value.Add(new TimeStamp(notification.RequestedTime - session.RaceStartTime.Value)));
                // The lap shown is the last "Valid" lap that started before the notification and that
                // at least one competitor completed.
                var lastLap = laps.LastOrDefault(l => l.Status == LapStatus.Valid && l.LapStartTimestamp < rts && l.Competitors.Any((x => x.IsComplete)));
                inCell.Cells[cellIx].Format.Font.Size = 7;
                // Produces labels such as "#12, L7", or just "#12" when no qualifying lap started
                // before the notification.
                inCell.Cells[cellIx++].AddParagraph($"#{notification.RaceCompetitor.CompetitorNumber}" + (lastLap == null ? "" : $", L{lastLap.LapNumber}"));
            }

        }
        #endregion

        #region Results report
        /// <summary>
        /// Allows 0.22 cm per character, with a floor of 0.5 cm and a ceiling of maxColumnWidth.
        /// For example, "A (Pro)" has 7 characters, giving 1.54 and then the 1.5 cap. A
        /// one-character code gives 0.22, raised to 0.5.
        /// </summary>
        private double GetClassColWidth(int maxClsLength, double maxColumnWidth)
        {
            //0.22 for 7pt grid
            return Math.Min(Math.Max(maxClsLength * 0.22, 0.5), maxColumnWidth);
        }

        /// <summary>
        /// Single-sector columns are Pos, No, Name, flag, Cls, Laps, Time, Gap, Split, Best Lap,
        /// On, Grid and grid change (indexes 0 to 12), then the optional points and Pen. The sector
        /// layout swaps Split for S1 to S3 and drops the grid change column (Grid is index 13).
        /// AddRaceResultRow writes to the same indexes.
        /// </summary>
        private void SetupRaceResultTable(Section resultsSection, SessionTypeBase sessionType, IReadOnlyCollection<ConfirmedResult> results, int classCount, int numberOfSectors, TimeStamp.Precision precision, bool showTeamDrivers, bool showHeatPts, bool showChampPts, bool showNationality, bool addSubHeading, string subHeading)
        {
            if (addSubHeading)
            {
                AddClassSubHeader(resultsSection, subHeading);
            }

            var table = resultsSection.AddTable();
            table.Style = "Table";
            table.Rows.Alignment = RowAlignment.Center;
            // The class column is labelled when several classes are present or any result has a
            // subclass. Otherwise rows merge the name across it.
            var showCls = classCount > 1 || results.Any(r => !string.IsNullOrWhiteSpace(r.SubClass));

            // The widest class label sets the column width. An empty list gives length 0 and so
            // the 0.5 cm minimum.
            int maxClsLength = results.Count != 0 ? (from r in results where r != null select FormatClass(classCount, r.ClassCode, r.SubClass).Length).Max() : 0;
            double clsColWidth = GetClassColWidth(maxClsLength, 1.5);
            var nationalityWidth = 0.75;
            // The name column absorbs the space that the class column gives up against 1.2 cm,
            // plus 0.65 cm for each missing points column. The single-sector table therefore
            // always totals 18.55 cm. For example, a 0.5 cm class column with no points gives a
            // name width of 3.4 + 0.7 + 1.3 = 5.4.
            var nameWidth = 3.4 + (1.2 - clsColWidth) + (showHeatPts ? 0 : .65) + (showChampPts ? 0 : .65);

            // Index 11 uses the 0.6 cm notification width for the grid position, and index 12 the
            // 0.9 cm grid change cell.
            if (numberOfSectors == 1)
            {
                AddColumn(table, 0.66, ParagraphAlignment.Right);
                AddColumn(table, 0.76, ParagraphAlignment.Right);
                AddColumn(table, nameWidth, ParagraphAlignment.Left);
                AddColumn(table, 0.5, ParagraphAlignment.Center);
                AddColumn(table, clsColWidth, ParagraphAlignment.Center);
                AddColumn(table, nationalityWidth, ParagraphAlignment.Right);
                AddColumn(table, 2.28, ParagraphAlignment.Right);
                AddColumn(table, 1.6, ParagraphAlignment.Right);
                AddColumn(table, 1.4, ParagraphAlignment.Right);
                AddColumn(table, 1.66, ParagraphAlignment.Right);
                AddColumn(table, 0.76, ParagraphAlignment.Right);
                AddColumn(table, notificationRowHeight, ParagraphAlignment.Right);
                AddColumn(table, 0.9, ParagraphAlignment.Right);
            }
            else
            {
                // The sector layout starts the name at 3.5 cm. With the same compensation, that
                // table always totals 19.57 cm.
                nameWidth = 3.5 + (1.2 - clsColWidth) + (showHeatPts ? 0 : .65) + (showChampPts ? 0 : .65);

                AddColumn(table, 0.66, ParagraphAlignment.Right);
                AddColumn(table, 0.76, ParagraphAlignment.Right);
                AddColumn(table, nameWidth, ParagraphAlignment.Left);
                AddColumn(table, 0.5, ParagraphAlignment.Center);
                AddColumn(table, clsColWidth, ParagraphAlignment.Center);
                AddColumn(table, nationalityWidth, ParagraphAlignment.Right);
                AddColumn(table, 1.85, ParagraphAlignment.Right);
                AddColumn(table, 1.5, ParagraphAlignment.Right);
                AddColumn(table, 1.66, ParagraphAlignment.Right);
                AddColumn(table, 0.76, ParagraphAlignment.Right);
                AddColumn(table, 1.25, ParagraphAlignment.Right);
                AddColumn(table, 1.25, ParagraphAlignment.Right);
                AddColumn(table, 1.25, ParagraphAlignment.Right);
                AddColumn(table, notificationRowHeight, ParagraphAlignment.Right);
            }


            // The points columns come after the fixed columns, so their indexes move with the
            // sector layout (from 13 or from 14).
            if (showHeatPts)
            {
                AddColumn(table, 0.65, ParagraphAlignment.Right);
            }

            if (showChampPts)
            {
                AddColumn(table, 0.65, ParagraphAlignment.Right);
            }

            // The penalty column is always last.
            AddColumn(table, 0.78, ParagraphAlignment.Right);

            // Create the header of the table
            var header = table.AddRow();
            // Header labels are centred and bold. Only the Name header is realigned left to match
            // its data.
            header.HeadingFormat = true;
            header.Format.Alignment = ParagraphAlignment.Center;
            header.Format.Font.Bold = true;
            header.Cells[0].AddParagraph("Pos");
            header.Cells[1].AddParagraph("No");
            header.Cells[2].AddParagraph("Name");
            header.Cells[2].Format.Alignment = ParagraphAlignment.Left;

            // Cell 3 (the flag) never gets a label, and cell 4 is labelled only when classes are
            // shown.
            if (showCls)
            {
                header.Cells[4].AddParagraph("Cls");
            }

            header.Cells[5].AddParagraph("Laps");
            header.Cells[6].AddParagraph("Time");
            header.Cells[7].AddParagraph("Gap");
            if (numberOfSectors == 1)
            {
                header.Cells[8].AddParagraph("Split");
                header.Cells[9].AddParagraph("Best Lap");
                header.Cells[10].AddParagraph("On");
                header.Cells[11].AddParagraph("Grid");
                // The Grid label spans both the grid position and the grid change columns.
                header.Cells[11].MergeRight = 1;
                var ix = 13;
                if (showHeatPts)
                {
                    header.Cells[ix++].AddParagraph("Hpt");
                }

                if (showChampPts)
                {
                    header.Cells[ix++].AddParagraph("Cpt");
                }

                header.Cells[ix].AddParagraph("Pen");
            }
            else
            {
                header.Cells[8].AddParagraph("Best Lap");
                header.Cells[9].AddParagraph("On");
                header.Cells[10].AddParagraph("Best S1");
                header.Cells[11].AddParagraph("Best S2");
                header.Cells[12].AddParagraph("Best S3");
                header.Cells[13].AddParagraph("Grid");

                // The sector layout has a single Grid column, so the optional columns start at
                // index 14.
                var ix = 14;
                if (showHeatPts)
                {
                    header.Cells[ix++].AddParagraph("Hpt");
                }

                if (showChampPts)
                {
                    header.Cells[ix++].AddParagraph("Cpt");
                }

                header.Cells[ix].AddParagraph("Pen");
            }

            // Draw a line under the header
            table.SetEdge(0, 0, header.Cells.Count, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);
            // i numbers classified rows 1, 2, 3 and so on in input order, whatever their Position
            // value. posCount is passed along but does not affect output.
            var posCount = 0;
            int i = 1;

            ConfirmedResult firstPlace = null;
            ConfirmedResult prevFinisher = null;
            // The first classified row has no leader or previous row yet, so its gap and split are
            // formatted against itself. After that, gaps use the first classified result and
            // splits use the row above.
            foreach (var r in results.Where(cr => cr != null && cr.IsClassified))
            {

                AddRaceResultRow(showCls, classCount, numberOfSectors, table, sessionType, i.ToString(), posCount, r,
                    firstPlace, prevFinisher, precision, showTeamDrivers, showHeatPts, showChampPts, showNationality);
                posCount++;
                i++;
                if (firstPlace == null)
                {
                    firstPlace = r;
                }

                prevFinisher = r;
            }

            // Unclassified results follow a blank spacer row and a bold "Not classified" line
            // spanning five columns, with a rule under it.
            var notClassified = results.Where(cr => cr != null && !cr.IsClassified).ToList();
            if (notClassified.Any())
            {
                table.AddRow();
                var notClasRow = table.AddRow();
                notClasRow.HeadingFormat = true;
                notClasRow.Format.Alignment = ParagraphAlignment.Left;
                notClasRow.Format.Font.Bold = true;
                notClasRow.Cells[0].AddParagraph("Not classified");
                notClasRow.Cells[0].MergeRight = 4;
                table.SetEdge(0, table.Rows.Count - 1, table.Columns.Count, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);

                // Unclassified rows print their own FormattedPosition. Leader and previous carry
                // on from the classified rows, so their gaps are measured against the overall
                // first finisher.
                posCount = 0;
                foreach (var crs in notClassified)
                {
                    AddRaceResultRow(showCls, classCount, numberOfSectors, table, sessionType, crs.FormattedPosition, posCount,
                        crs, firstPlace, prevFinisher, precision, showTeamDrivers, showHeatPts, showChampPts, showNationality);
                    posCount++;
                    if (firstPlace == null)
                    {
                        firstPlace = crs;
                    }

                    prevFinisher = crs;
                }
            }

        }

        /// <summary>
        /// Adds a centred 14 pt heading, such as "Pro result", with spacing above and below, ahead
        /// of the class table.
        /// </summary>
        private static void AddClassSubHeader(Section resultsSection, string subHeading)
        {
            var classRow = resultsSection.AddParagraph(subHeading);
            classRow.Format.Font.Size = 14;
            classRow.Format.Font.Bold = true;
            classRow.Format.Alignment = ParagraphAlignment.Center;
            classRow.Format.SpaceBefore = Unit.FromMillimeter(5);
            classRow.Format.SpaceAfter = Unit.FromMillimeter(2);
        }

        /// <summary>
        /// Fills one striped row using the column indexes laid out by SetupRaceResultTable. The ix
        /// argument is overwritten before use. The row is returned, though callers ignore it.
        /// </summary>
        private Row AddRaceResultRow(bool showCls, int classCount, int numberOfSectors, Table tbl, SessionTypeBase sessionType, string position, int ix, ConfirmedResult cr, ConfirmedResult leader, ConfirmedResult prev, TimeStamp.Precision precision, bool showTeamDrivers, bool showHeatPts, bool showChampPts, bool showNationality)
        {
            var row = AddStripedRow(tbl, 1);
            row.Cells[0].AddParagraph(position);
            row.Cells[1].AddParagraph(cr.Number ?? string.Empty);
            // widthAdjust counts unused columns next to the name. Hiding the flag gives 1, and
            // hiding the class adds 1 more. With neither shown, the name merges over cells 3 and
            // 4. With both shown, there is no merge.
            var widthAdjust = 1;
            if (showNationality)
            {
                widthAdjust = 0;
                AddNationalityImage(row.Cells[3], cr.RaceCompetitor?.EventCompetitor?.Competitor?.CountryCode);
            }

            if (showCls)
            {
                row.Cells[4].AddParagraph(FormatClass(classCount, cr.ClassCode, cr.SubClass));
                row.Cells[4].Format.Font.Size = 8;
            }
            else
            {
                widthAdjust = widthAdjust + 1;
            }

            if (widthAdjust > 0)
            {
                row.Cells[2].MergeRight = widthAdjust;
            }

            // The name is written through AddTextToCell at 9 pt, in whatever form that helper
            // applies to fit the cell.
            AddTextToCell(row.Document, row.Cells[2], FormatName(showTeamDrivers, cr.Name, cr.TeamDriver), 9);

            row.Cells[5].AddParagraph(cr.Laps.ToString());
            row.Cells[6].AddParagraph(cr.RaceTime.ToString(precision));
            // FormatGap receives the reference result first. Passing cr twice, for the first row,
            // compares the result with itself.
            row.Cells[7].AddParagraph(sessionType.FormatGap(leader ?? cr, cr, precision));
            if (numberOfSectors == 1)
            {
                // In the single-sector layout, the split compares the result with the one on the
                // row above.
                row.Cells[8].AddParagraph(sessionType.FormatGap(prev ?? cr, cr, precision));
                row.Cells[9].AddParagraph(cr.BestLapTime.ToString(precision));
                row.Cells[10].AddParagraph(cr.BestLapNumber.ToString());
                row.Cells[11].AddParagraph(cr.GridPosition.ToString());
                // The grid change cell is filled only in the single-sector layout, which is the
                // only one with that column.
                row.Cells[12].AddParagraph(FormatGridChange(cr.GridPosition, cr.Position));
                ix = 13;
                if (showHeatPts)
                {
                    row.Cells[ix++].AddParagraph(cr.HeatPoints.ToString());
                }

                if (showChampPts)
                {
                    row.Cells[ix++].AddParagraph(cr.ChampPoints.ToString());
                }

                row.Cells[ix].AddParagraph(cr.FormattedShortPenalty(_excludeAdjustments));
                row.Cells[ix].Format.Font.Size = 7;
            }
            else
            {
                row.Cells[8].AddParagraph(cr.BestLapTime.ToString(precision));
                row.Cells[9].AddParagraph(cr.BestLapNumber.ToString());
                row.Cells[10].AddParagraph(cr.Sector1Time?.ToString(precision) ?? "");
                row.Cells[11].AddParagraph(cr.Sector2Time?.ToString(precision) ?? "");
                row.Cells[12].AddParagraph(cr.Sector3Time?.ToString(precision) ?? "");
                row.Cells[13].AddParagraph(cr.GridPosition.ToString());
                ix = 14;
                if (showHeatPts)
                {
                    row.Cells[ix++].AddParagraph(cr.HeatPoints.ToString());
                }

                if (showChampPts)
                {
                    row.Cells[ix++].AddParagraph(cr.ChampPoints.ToString());
                }

                row.Cells[ix].AddParagraph(cr.FormattedShortPenalty(_excludeAdjustments));
                row.Cells[ix].Format.Font.Size = 7;
            }

            return row;
        }

        /// <summary>
        /// Returns, for example, "Team A (Driver B)" when team drivers are shown and a driver is
        /// set. Otherwise the plain name is returned.
        /// </summary>
        private string FormatName(bool showTeamDrivers, string name, string teamDriver)
        {
            if (showTeamDrivers && !string.IsNullOrWhiteSpace(teamDriver))
            {
                return name + " (" + teamDriver + ")";
            }

            return name;
        }
        #endregion

        #region Practice report
        /// <summary>
        /// The result is positive for places gained. For example, grid 8 and position 3 give "+5",
        /// grid 2 and position 6 give "-4", and equal values give "=". The race table uses it.
        /// </summary>
        private string FormatGridChange(short gridPosition, short position)
        {
            var diff = gridPosition - position;
            return diff == 0 ? "=" : $"{(diff > 0 ? "+" : "-")}{Math.Abs(diff)}";
        }
        /// <summary>
        /// Columns are Pos, No, Name, flag, Cls, Laps, Best Lap, On, Gap and Split (indexes 0 to
        /// 9). Then come 2nd and 3rd best, or S1 to S3, then the optional points and Pen.
        /// AddPracticeResultRow uses the same indexes.
        /// </summary>
        private void SetupPracticeResultTable(Section resultsSection, SessionTypeBase sessionType, IReadOnlyCollection<ConfirmedResult> results, int classCount, int numberOfSectors, TimeStamp.Precision precision, bool showTeamDrivers, bool showHeatPts, bool showChampPts, bool showNationality, bool addSubHeading, string subHeading)
        {
            if (addSubHeading)
            {
                AddClassSubHeader(resultsSection, subHeading);
            }

            var table = resultsSection.AddTable();
            table.Style = "Table";
            table.Rows.Alignment = RowAlignment.Center;

            var showCls = classCount > 1 || results.Any(r => !string.IsNullOrWhiteSpace(r.SubClass));

            int maxClsLength = results.Count != 0 ? (from r in results where r != null select FormatClass(classCount, r.ClassCode, r.SubClass).Length).Max() : 0;
            double clsColWidth = GetClassColWidth(maxClsLength, 1.5);

            // The name column takes back the class width below 1.2 cm, 0.65 cm per missing points
            // column and the 0.5 cm flag column when flags are off. The table therefore totals
            // 18.49 cm with one sector and 18.92 cm with sectors.
            var nameWidth = 4.0 + (1.2 - clsColWidth) + (showHeatPts ? 0 : .65) + (showChampPts ? 0 : .65) + (showNationality ? 0.0 : 0.5d);
            var nationalityWidth = showNationality ? 0.5 : 0.0;

            var gridWidth = 0.75;

            AddColumn(table, 0.66, ParagraphAlignment.Right);
            AddColumn(table, 0.76, ParagraphAlignment.Right);
            AddColumn(table, nameWidth, ParagraphAlignment.Left);
            AddColumn(table, nationalityWidth, ParagraphAlignment.Center);
            AddColumn(table, clsColWidth, ParagraphAlignment.Center);
            AddColumn(table, gridWidth, ParagraphAlignment.Right);
            AddColumn(table, 1.66, ParagraphAlignment.Right);
            AddColumn(table, 0.76, ParagraphAlignment.Right);
            AddColumn(table, 1.4, ParagraphAlignment.Right);
            AddColumn(table, 1.4, ParagraphAlignment.Right);
            // A single-sector session shows two wider columns for 2nd and 3rd best laps. Otherwise
            // three sector columns are shown.
            if (numberOfSectors == 1)
            {
                AddColumn(table, 1.66, ParagraphAlignment.Right);
                AddColumn(table, 1.66, ParagraphAlignment.Right);
            }
            else
            {
                AddColumn(table, 1.25, ParagraphAlignment.Right);
                AddColumn(table, 1.25, ParagraphAlignment.Right);
                AddColumn(table, 1.25, ParagraphAlignment.Right);
            }

            if (showHeatPts)
            {
                AddColumn(table, 0.65, ParagraphAlignment.Right);
            }

            if (showChampPts)
            {
                AddColumn(table, 0.65, ParagraphAlignment.Right);
            }

            AddColumn(table, 0.78, ParagraphAlignment.Right);

            // Create the header of the table
            var header = table.AddRow();
            header.HeadingFormat = true;
            header.Format.Alignment = ParagraphAlignment.Center;
            header.Format.Font.Bold = true;
            header.Cells[0].AddParagraph("Pos");
            header.Cells[1].AddParagraph("No");
            header.Cells[2].AddParagraph("Name");
            header.Cells[2].Format.Alignment = ParagraphAlignment.Left;
            if (showCls)
            {
                header.Cells[4].AddParagraph("Cls");
            }

            header.Cells[5].AddParagraph("Laps");
            header.Cells[6].AddParagraph("Best Lap");
            header.Cells[7].AddParagraph("On");
            header.Cells[8].AddParagraph("Gap");
            header.Cells[9].AddParagraph("Split");
            // In the single-sector layout, the optional points columns start at index 12. The
            // sector layout starts them at 13.
            if (numberOfSectors == 1)
            {
                header.Cells[10].AddParagraph("2nd Best");
                header.Cells[11].AddParagraph("3rd Best");
                var ix = 12;
                if (showHeatPts)
                {
                    header.Cells[ix++].AddParagraph("Hpt");
                }

                if (showChampPts)
                {
                    header.Cells[ix++].AddParagraph("Cpt");
                }

                header.Cells[ix].AddParagraph("Pen");
            }
            else
            {
                header.Cells[10].AddParagraph("Best S1");
                header.Cells[11].AddParagraph("Best S2");
                header.Cells[12].AddParagraph("Best S3");

                var ix = 13;
                if (showHeatPts)
                {
                    header.Cells[ix++].AddParagraph("Hpt");
                }

                if (showChampPts)
                {
                    header.Cells[ix++].AddParagraph("Cpt");
                }

                header.Cells[ix].AddParagraph("Pen");
            }

            // Draw a line under the header
            table.SetEdge(0, 0, header.Cells.Count, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);
            // Unlike the race table, the displayed position counter starts at 1 and is the only
            // counter.
            var posCount = 1;

            ConfirmedResult firstPlace = null;
            ConfirmedResult prevFinisher = null;
            // Classified rows are numbered in input order. The first row's gap and split are
            // formatted against itself, later rows against the first finisher and the row above.
            foreach (var r in results.Where(cr => cr != null && cr.IsClassified))
            {
                AddPracticeResultRow(showCls, classCount, numberOfSectors, table, sessionType, posCount.ToString(), r,
                    firstPlace, prevFinisher, precision, showTeamDrivers, showHeatPts, showChampPts, showNationality);
                posCount++;
                if (firstPlace == null)
                {
                    firstPlace = r;
                }

                prevFinisher = r;
            }

            // Unclassified results get the same spacer and heading as in the race table, and print
            // their own FormattedPosition.
            var notClassified = results.Where(cr => cr != null && !cr.IsClassified).ToList();
            if (notClassified.Any())
            {
                table.AddRow();
                var notClasRow = table.AddRow();
                notClasRow.HeadingFormat = true;
                notClasRow.Format.Alignment = ParagraphAlignment.Left;
                notClasRow.Format.Font.Bold = true;
                notClasRow.Cells[0].AddParagraph("Not classified");
                notClasRow.Cells[0].MergeRight = 4;
                table.SetEdge(0, table.Rows.Count - 1, table.Columns.Count, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);

                // The position counter is not advanced here, because these rows show
                // FormattedPosition.
                foreach (var r in notClassified)
                {
                    AddPracticeResultRow(showCls, classCount, numberOfSectors, table, sessionType, r.FormattedPosition, r,
                        firstPlace, prevFinisher, precision, showTeamDrivers, showHeatPts, showChampPts, showNationality);
                    if (firstPlace == null)
                    {
                        firstPlace = r;
                    }

                    prevFinisher = r;
                }
            }
        }

        /// <summary>
        /// Fills one striped practice row at the indexes set out by SetupPracticeResultTable. The
        /// name merge follows the same widthAdjust rule as AddRaceResultRow.
        /// </summary>
        private Row AddPracticeResultRow(bool showCls, int classCount, int numberOfSectors, Table tbl, SessionTypeBase sessionType, string position, ConfirmedResult cr, ConfirmedResult leader, ConfirmedResult prev, TimeStamp.Precision precision, bool showTeamDrivers, bool showHeatPts, bool showChampPts, bool showNationality)
        {
            var row = AddStripedRow(tbl, 1);
            row.Cells[0].AddParagraph(position);
            row.Cells[1].AddParagraph(cr.Number ?? string.Empty);
            var widthAdjust = 1;
            if (showNationality)
            {
                widthAdjust = 0;
                AddNationalityImage(row.Cells[3], cr.RaceCompetitor?.EventCompetitor?.Competitor?.CountryCode);
            }

            if (showCls)
            {
                row.Cells[4].AddParagraph(FormatClass(classCount, cr.ClassCode, cr.SubClass));
                row.Cells[4].Format.Font.Size = 8;
            }
            else
            {
                widthAdjust = widthAdjust + 1;
            }


            if (widthAdjust > 0)
            {
                row.Cells[2].MergeRight = widthAdjust;
            }

            AddTextToCell(row.Document, row.Cells[2], FormatName(showTeamDrivers, cr.Name, cr.TeamDriver), 9);

            row.Cells[5].AddParagraph(cr.Laps.ToString());
            row.Cells[6].AddParagraph(cr.BestLapTime.ToString(precision));
            row.Cells[7].AddParagraph(cr.BestLapNumber.ToString());
            // Gap compares with the session leader and Split with the row above, in cells 8 and 9.
            row.Cells[8].AddParagraph(sessionType.FormatGap(leader ?? cr, cr, precision));
            row.Cells[9].AddParagraph(sessionType.FormatGap(prev ?? cr, cr, precision));
            if (numberOfSectors == 1)
            {
                // A missing 2nd or 3rd best lap leaves the cell empty.
                row.Cells[10].AddParagraph(cr.SecondBestLapTime.HasValue ? cr.SecondBestLapTime.Value.ToString(precision) : string.Empty);
                row.Cells[11].AddParagraph(cr.ThirdBestLapTime.HasValue ? cr.ThirdBestLapTime.Value.ToString(precision) : string.Empty);
                var ix = 12;
                if (showHeatPts)
                {
                    row.Cells[ix++].AddParagraph(cr.HeatPoints.ToString());
                }

                if (showChampPts)
                {
                    row.Cells[ix++].AddParagraph(cr.ChampPoints.ToString());
                }

                row.Cells[ix].AddParagraph(cr.FormattedShortPenalty(_excludeAdjustments));
                row.Cells[ix].Format.Font.Size = 7;
            }
            else
            {
                row.Cells[10].AddParagraph(cr.Sector1Time?.ToString(precision) ?? "");
                row.Cells[11].AddParagraph(cr.Sector2Time?.ToString(precision) ?? "");
                row.Cells[12].AddParagraph(cr.Sector3Time?.ToString(precision) ?? "");
                var ix = 13;
                if (showHeatPts)
                {
                    row.Cells[ix++].AddParagraph(cr.HeatPoints.ToString());
                }

                if (showChampPts)
                {
                    row.Cells[ix++].AddParagraph(cr.ChampPoints.ToString());
                }

                row.Cells[ix].AddParagraph(cr.FormattedShortPenalty(_excludeAdjustments));
                row.Cells[ix].Format.Font.Size = 7;
            }

            return row;
        }
        #endregion

        /// <summary>
        /// Adds a 0.4 cm flag image for a country code, or nothing when the code is blank or the
        /// file is absent.
        /// </summary>
        private void AddNationalityImage(Cell cell, string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return;
            }

            // The code is uppercased to build the relative path, so "gb" and "GB" resolve to the
            // same file name.
            var file = @"Images\Countries\" + countryCode.ToUpper() + ".png";
            var foundImage = Path.Combine(_imgRoot, file);
            // Existence is checked under the entry assembly directory, and the outcome is logged
            // either way. A missing file returns before any image is added.
            if (File.Exists(foundImage))
            {
                _logger.Info("Image " + foundImage + " found");
            }
            else
            {
                _logger.Info("Image " + foundImage + " NOT found");
                return;
            }

            // The image is added by its relative path. The aspect lock keeps the height in
            // proportion to the 0.4 cm width, and the image is offset 1 mm from the line top.
            var img = cell.AddImage(file);
            img.Width = Unit.FromCentimeter(0.4);
            img.LockAspectRatio = true;
            img.RelativeVertical = RelativeVertical.Line;
            img.RelativeHorizontal = RelativeHorizontal.Margin;
            img.Left = ShapePosition.Left;
            img.Top = Unit.FromMillimeter(1.0);
        }

        /// <summary>
        /// Adds the session comment under the table, or nothing when it is blank.
        /// </summary>
        private void SetupComment(Section resultsSection, Session session)
        {
            if (string.IsNullOrWhiteSpace(session.Comment))
            {
                return;
            }

            var commentRow = resultsSection.AddParagraph(session.Comment);
            commentRow.Format.SpaceBefore = Unit.FromMillimeter(2);
        }

        /// <summary>
        /// Two-column table with the left 10 cm for penalties and disallowed laps and the right 9
        /// cm for the best-times block. The block is placed in row 1 of the right column and merged
        /// down.
        /// </summary>
        private void SetupPenaltiesAndBestLaps(Section resultsSection, Session session, IEnumerable<ConfirmedResult> results, int classCount, int numberOfSectors, TimeStamp.Precision precision)
        {
            var footer = resultsSection.AddTable();
            footer.AddColumn(Unit.FromCentimeter(10));
            footer.AddColumn(Unit.FromCentimeter(9));
            footer.Format.Font.Size = 8;

            // Only penalties whose competitor appears in this group's results are listed, so each
            // class section shows its own penalties.
            var penalties = session.Penalties.Where(p => results.Any(r => r.RaceCompetitorId == p.Competitor?.Id)).ToList();
            // Disallowed laps come from the whole session and are not filtered by class, so each
            // class section repeats the same list.
            var disallowedLaps = session.GetAllLaps().Where(l => l.LapTimeDisallowed).ToList();
            if (penalties.Any())
            {
                var penaltiesHeader = footer.AddRow();
                penaltiesHeader.HeadingFormat = true;
                penaltiesHeader.Format.Font.Bold = true;
                penaltiesHeader.Format.SpaceBefore = Unit.FromMillimeter(2);
                penaltiesHeader.Format.Font.Underline = Underline.Single;
                penaltiesHeader.Cells[0].AddParagraph("Penalties");
                // Each line reads "<number> <name>: <penalty>, <comment>".
                foreach (PenaltyBase pen in penalties)
                {
                    var addRow = footer.AddRow();
                    addRow.Cells[0].AddParagraph(
                        $"{pen.Competitor.CompetitorNumber} {pen.Competitor.CompetitorName}: {pen.FormattedPenalty}, {pen.Comment}");
                }
            }

            if (disallowedLaps.Any())
            {
                var penaltiesHeader = footer.AddRow();
                penaltiesHeader.HeadingFormat = true;
                penaltiesHeader.Format.Font.Bold = true;
                penaltiesHeader.Format.SpaceBefore = Unit.FromMillimeter(2);
                penaltiesHeader.Format.Font.Underline = Underline.Single;
                penaltiesHeader.Cells[0].AddParagraph("Disallowed Laps");
                // The disallowed-lap list is a nested table inside a text frame in the heading
                // cell. Its columns are time of day (HH:mm:ss), number, name, "L" plus lap number,
                // and lap time, ordered by time of day.
                var frame = penaltiesHeader.Cells[0].AddTextFrame();
                var tbl = frame.AddTable();
                tbl.Format.Alignment = ParagraphAlignment.Left;
                tbl.Format.Font.Size = 8;
                AddColumn(tbl, 1.22, ParagraphAlignment.Right);
                AddColumn(tbl, 0.75, ParagraphAlignment.Left);
                AddColumn(tbl, 4.25, ParagraphAlignment.Left);
                AddColumn(tbl, 0.8, ParagraphAlignment.Left);
                AddColumn(tbl, 1.2, ParagraphAlignment.Right);
                foreach (var disLap in disallowedLaps.OrderBy(l => l.TimeOfDay))
                {
                    var addRow = tbl.AddRow();
                    addRow.Cells[0].AddParagraph($"{disLap.TimeOfDay?.ToString("HH\\:mm\\:ss")}");
                    addRow.Cells[1].AddParagraph($"{disLap.CompetitorNumber}");
                    addRow.Cells[2].AddParagraph($"{disLap.CompetitorName}");
                    addRow.Cells[3].AddParagraph($"L{disLap.LapNumber}");
                    addRow.Cells[4].AddParagraph($"{disLap.LapTime.Time}");
                }
            }

            // Best times are shown for races and for any session with sector times. A
            // single-sector practice session shows none.
            if (session.SessionType.IsRace || numberOfSectors > 1)
            {
                // Pads the table to two rows so that Rows[1] exists even without penalties or
                // disallowed laps. When penalties exist, row 1 is the first penalty row.
                while (footer.Rows.Count < 2)
                {
                    footer.AddRow();
                }

                // The right cell of row 1 receives the block, so it starts level with the first
                // entry under any heading.
                var infoCell = footer.Rows[1].Cells[1];

                var timesFrame = infoCell.AddTextFrame();
                var timesHeader = timesFrame.AddParagraph("Best times");

                timesHeader.Format.Font.Bold = true;
                timesHeader.Format.Font.Underline = Underline.Single;

                var timesTable = timesFrame.AddTable();
                timesTable.Format.Alignment = ParagraphAlignment.Right;
                timesTable.Format.Font.Size = 8;
                AddColumn(timesTable, 0.65, ParagraphAlignment.Right);
                AddColumn(timesTable, 2.5, ParagraphAlignment.Left);
                AddColumn(timesTable, 1.6, ParagraphAlignment.Left);
                AddColumn(timesTable, 1.26, ParagraphAlignment.Left);
                AddColumn(timesTable, 1.38, ParagraphAlignment.Right);
                AddColumn(timesTable, 0.75, ParagraphAlignment.Right);
                AddColumn(timesTable, 0.85, ParagraphAlignment.Right);

                var timesHeaderRow = timesTable.AddRow();
                timesHeaderRow.HeadingFormat = true;
                timesHeaderRow.Format.Font.Bold = true;
                timesHeaderRow.Cells[0].AddParagraph("No");
                timesHeaderRow.Cells[1].AddParagraph("Name");
                timesHeaderRow.Cells[2].AddParagraph("Cls");
                timesHeaderRow.Cells[3].AddParagraph("");
                timesHeaderRow.Cells[4].AddParagraph("Time");
                timesHeaderRow.Cells[5].AddParagraph("On");
                timesHeaderRow.Cells[6].AddParagraph("");
                timesTable.SetEdge(0, 0, 7, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);
                // Only starters that are not excluded and whose true best lap exceeds 5 s are
                // grouped. Groups use the class label from FormatClass. The subclass comes from
                // the race competitor when it has an event competitor, otherwise from the result.
                foreach (var cls in results.Where(cr => cr != null && cr.Starter && !cr.IsExcluded && cr.TrueBestLapTime > TimeStamp.FromSeconds(5)).ToLookup(cr => FormatClass(classCount, cr.ClassCode, cr.RaceCompetitor != null && cr.RaceCompetitor.EventCompetitor != null ? cr.RaceCompetitor.SubClass : cr.SubClass)))
                {
                    TimeStamp? sector1 = null;
                    TimeStamp? sector2 = null;
                    TimeStamp? sector3 = null;
                    var identRowHeight = Unit.FromMillimeter(2.6);

                    // TimeStamp.Zero marks "no best yet" for each of the four loops. It is reset
                    // before every loop.
                    TimeStamp clsBestTime = TimeStamp.Zero;
                    // Sorted by time and then lap number, so the fastest come first. Every result
                    // tied with the fastest gets a row. For example, 61.2, 61.2 and 61.5 give two
                    // rows.
                    foreach (var result in cls.Where(x => x.Starter && x.TrueBestLapTime > TimeStamp.Zero).OrderBy(x => x.TrueBestLapTime).ThenBy(x => x.BestLapNumber))
                    {
                        // Stops at the first time slower than the best, so only ties are listed.
                        if (clsBestTime != TimeStamp.Zero && clsBestTime < result.TrueBestLapTime)
                        {
                            break;
                        }

                        var timesRow = timesTable.AddRow();
                        timesRow.HeightRule = RowHeightRule.Exactly;
                        timesRow.Height = identRowHeight;
                        timesRow.Cells[0].AddParagraph(result.Number ?? string.Empty);
                        AddTextToCell(footer.Document, timesRow.Cells[1], result.Name, 8);
                        timesRow.Cells[2].AddParagraph(cls.Key);
                        timesRow.Cells[3].AddParagraph("");
                        timesRow.Cells[4].AddParagraph(result.TrueBestLapTime.ToString(precision));
                        timesRow.Cells[5].AddParagraph(result.BestLapNumber.ToString());
                        timesRow.Cells[6].AddParagraph(result.IsLapRecord ? "(record)" : "");
                        timesRow.Cells[6].Format.Font.Size = 7;

                        clsBestTime = result.TrueBestLapTime;
                    }

                    clsBestTime = TimeStamp.Zero;
                    // The sector 1 pass works like the best-lap pass, restricted to results with a
                    // positive sector 1 time, and ties are listed.
                    foreach (var result in cls.Where(x => x.Starter && x.Sector1Time != null && x.Sector1Time > TimeStamp.Zero).OrderBy(x => x.Sector1Time).ThenBy(x => x.BestSector1Lap))
                    {
                        if (clsBestTime != TimeStamp.Zero && clsBestTime < result.Sector1Time)
                        {
                            break;
                        }

                        var timesRow = timesTable.AddRow();
                        timesRow.HeightRule = RowHeightRule.Exactly;
                        timesRow.Height = identRowHeight;
                        timesRow.Cells[0].AddParagraph(result.Number ?? string.Empty);
                        AddTextToCell(footer.Document, timesRow.Cells[1], result.Name, 8);
                        timesRow.Cells[2].AddParagraph(cls.Key);
                        timesRow.Cells[3].AddParagraph("S1");
                        timesRow.Cells[4].AddParagraph(result.Sector1Time?.ToString(precision) ?? string.Empty);
                        timesRow.Cells[5].AddParagraph(result.BestSector1Lap != null ? result.BestSector1Lap.ToString() : "");
                        timesRow.Cells[6].AddParagraph("");
                        timesRow.Cells[6].Format.Font.Size = 7;

                        clsBestTime = result.Sector1Time.Value;
                        // Only the first, fastest, sector time is kept for the ultimate lap.
                        if (sector1 == null)
                        {
                            sector1 = result.Sector1Time.Value;
                        }

                    }

                    clsBestTime = TimeStamp.Zero;
                    foreach (var result in cls.Where(x => x.Starter && x.Sector2Time != null && x.Sector2Time > TimeStamp.Zero).OrderBy(x => x.Sector2Time).ThenBy(x => x.BestSector2Lap))
                    {
                        if (clsBestTime != TimeStamp.Zero && clsBestTime < result.Sector2Time)
                        {
                            break;
                        }

                        var timesRow = timesTable.AddRow();
                        timesRow.HeightRule = RowHeightRule.Exactly;
                        timesRow.Height = identRowHeight;
                        timesRow.Cells[0].AddParagraph(result.Number ?? string.Empty);
                        AddTextToCell(footer.Document, timesRow.Cells[1], result.Name, 8);
                        timesRow.Cells[2].AddParagraph(cls.Key);
                        timesRow.Cells[3].AddParagraph("S2");
                        timesRow.Cells[4].AddParagraph(result.Sector2Time?.ToString(precision) ?? string.Empty);
                        timesRow.Cells[5].AddParagraph(result.BestSector2Lap != null ? result.BestSector2Lap.ToString() : "");
                        timesRow.Cells[6].AddParagraph("");
                        timesRow.Cells[6].Format.Font.Size = 7;

                        clsBestTime = result.Sector2Time.Value;
                        if (sector2 == null)
                        {
                            sector2 = result.Sector2Time.Value;
                        }

                    }

                    clsBestTime = TimeStamp.Zero;
                    foreach (var result in cls.Where(x => x.Starter && x.Sector3Time != null && x.Sector3Time > TimeStamp.Zero).OrderBy(x => x.Sector3Time).ThenBy(x => x.BestSector3Lap))
                    {
                        if (clsBestTime != TimeStamp.Zero && clsBestTime < result.Sector3Time)
                        {
                            break;
                        }

                        var timesRow = timesTable.AddRow();
                        timesRow.HeightRule = RowHeightRule.Exactly;
                        timesRow.Height = identRowHeight;
                        timesRow.Cells[0].AddParagraph(result.Number ?? string.Empty);
                        AddTextToCell(footer.Document, timesRow.Cells[1], result.Name, 8);
                        timesRow.Cells[2].AddParagraph(cls.Key);
                        timesRow.Cells[3].AddParagraph("S3");
                        timesRow.Cells[4].AddParagraph(result.Sector3Time?.ToString(precision) ?? string.Empty);
                        timesRow.Cells[5].AddParagraph(result.BestSector3Lap != null ? result.BestSector3Lap.ToString() : "");
                        timesRow.Cells[6].AddParagraph("");
                        timesRow.Cells[6].Format.Font.Size = 7;

                        clsBestTime = result.Sector3Time.Value;
                        if (sector3 == null)
                        {
                            sector3 = result.Sector3Time.Value;
                        }

                    }

                    // Adds the class's best sectors. For example, 20.1 + 25.3 + 18.0 gives 63.4. A
                    // missing sector counts as zero.
                    var ultimateTime = (sector1 ?? TimeStamp.Zero) + (sector2 ?? TimeStamp.Zero) + (sector3 ?? TimeStamp.Zero);
                    // The ultimate row appears only when at least one sector time exists.
                    if (ultimateTime > TimeStamp.Zero)
                    {
                        var timesRow = timesTable.AddRow();
                        timesRow.Cells[0].AddParagraph("");
                        timesRow.Cells[1].AddParagraph("");
                        timesRow.Cells[2].AddParagraph(cls.Key);
                        timesRow.Cells[3].AddParagraph("Ultimate");
                        timesRow.Cells[4].AddParagraph(ultimateTime.ToString(precision));
                        timesRow.Cells[5].AddParagraph("");
                        timesRow.Cells[6].AddParagraph("");
                        timesRow.Cells[6].Format.Font.Size = 7;
                        // Rules off the class's block across columns 2 to 6 under its ultimate
                        // row.
                        timesTable.SetEdge(2, timesTable.Rows.Count - 1, 5, 1, Edge.Bottom, BorderStyle.Single, 0.5, Colors.Black);
                    }
                }

                // Merges the info cell down over the remaining footer rows, capped at the times
                // table row count plus two. For example, 5 footer rows and 9 time rows give min(3,
                // 11) = 3. With only two rows there is no merge.
                infoCell.MergeDown = Math.Min(footer.Rows.Count - 2, timesTable.Rows.Count + 2);
            }


        }

        /// <summary>
        /// Builds lap-time grids with laps as rows and competitors as columns. Each block of up to
        /// twelve competitors gets its own section with the same header and page setup.
        /// </summary>
        private void SetupLaptimesTable(Document doc, PageSetup pageSetup, Session session, int numberOfSectors, TimeStamp.Precision precision)
        {
            // Competitor numbers are ordered with NumberComparer instead of plain string order.
            var comparer = new NumberComparer();
            // Out laps (lap 0), incomplete laps, laps whose status is not "Valid" and laps without a
            // competitor are left out of the time sheet.
            var laps = session.GetAllLaps().Where(l => l.IsComplete && l.Status == LapStatus.Valid && l.LapNumber > 0 && l.RaceCompetitor != null).ToList();

            // Lists each competitor that has at least one kept lap, taking the race competitor
            // from its first lap.
            var competitors = laps.ToLookup(x => x.RaceCompetitorId).Where(x => x.Any()).Select(x => x.First().RaceCompetitor).OrderBy(x => x.CompetitorNumber, comparer).ToList();
            // Maps each lap number, in ascending order, to that lap's entries keyed by competitor
            // id. A competitor with two kept laps under the same lap number would make
            // ToDictionary throw.
            var lapGroups = laps.ToLookup(x => x.LapNumber).ToDictionary(x => x.Key).OrderBy(x => x.Key).Select(x => new { Lap = x.Key, CompetitorLaps = x.Value.ToDictionary(cl => cl.RaceCompetitorId) }).ToList();

            // For example, 30 competitors give blocks starting at 0, 12 and 24, with 12, 12 and 6
            // columns.
            for (int ix = 0; ix < competitors.Count; ix += 12)
            {
                var cRow = competitors.Skip(ix).Take(12).ToList();
                // Each block uses the non-owner footer without notifications. Its 3.7 cm bottom
                // margin matches CalculateFooterHeight for that case.
                var lapSection = CreateSection(doc, pageSetup);

                var headerHeight = SetupResultsHeader(lapSection.Headers.Primary, session.Event, session.FullName, "Laptimes", false, session.Status == RaceStatus.ResultConfirmed, session.GetLastIssuedDate(), session.ResultVersion, session.FirstIssued, session.Event.GetReportHeaderHeight());
                SetupResultsFooter(lapSection.Footers.Primary, session, false, false, new SpecificDriverNotification[0]);
                lapSection.PageSetup.TopMargin = headerHeight;
                lapSection.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                var lapTable = lapSection.AddTable();
                lapTable.Style = "Table";
                lapTable.Format.Alignment = ParagraphAlignment.Right;

                // The lap number and sector label columns come first, then 1.5 cm per competitor.
                // Twelve competitors give 0.7 + 0.55 + 18 = 19.25 cm.
                AddColumn(lapTable, 0.7, ParagraphAlignment.Right);
                AddColumn(lapTable, 0.55, ParagraphAlignment.Left);
                for (int i = 1; i <= cRow.Count; i++)
                {
                    AddColumn(lapTable, 1.5, ParagraphAlignment.Right);
                }

                // There are two header rows, competitor numbers and then short names. The "Lap"
                // label sits in the second row, which gets the rule.
                var numberHeader = lapTable.AddRow();
                numberHeader.Format.Alignment = ParagraphAlignment.Center;
                numberHeader.Format.Font.Bold = true;
                numberHeader.Format.Font.Size = 11;
                var nameHeader = lapTable.AddRow();
                nameHeader.Format.Alignment = ParagraphAlignment.Center;
                nameHeader.Format.Font.Bold = true;
                nameHeader.Format.Font.Size = 11;


                nameHeader.Cells[0].AddParagraph("Lap");
                lapTable.SetEdge(0, 1, cRow.Count + 2, 1, Edge.Bottom, BorderStyle.Single, .5, Colors.Black);
                int cix = 2;
                foreach (var c in cRow)
                {
                    numberHeader.Cells[cix].AddParagraph(c.CompetitorNumber);
                    AddTextToCell(doc, nameHeader.Cells[cix], FormatShortName(c.CompetitorName), 11);
                    cix++;
                }

                foreach (var lap in lapGroups)
                {
                    var first = true;
                    // With sectors, each lap prints S1 to Sn rows and then a bold total row. The
                    // lap number appears only on the first of them. Without sectors, each lap is a
                    // single row.
                    if (numberOfSectors > 1)
                    {
                        for (int six = 1; six <= numberOfSectors; six++)
                        {
                            var sectionRow = AddStripedRow(lapTable, 2);
                            if (first)
                            {
                                sectionRow.Cells[0].AddParagraph(lap.Lap.ToString());
                                first = false;
                            }

                            sectionRow.Cells[1].AddParagraph("S" + six);
                            cix = 2;
                            foreach (var cr in cRow)
                            {
                                if (lap.CompetitorLaps.TryGetValue(cr.Id, out var cl))
                                {
                                    // The sector is taken by its position in SectorTimes. A
                                    // missing or null entry counts as zero and prints "-". A
                                    // competitor without this lap leaves the cell empty.
                                    var sectTime = cl.SectorTimes.Skip(six - 1).Select((s) => s?.SectorTime ?? TimeStamp.Zero).FirstOrDefault();
                                    sectionRow.Cells[cix].AddParagraph(sectTime > TimeStamp.Zero ? sectTime.ToString(precision) : "-");
                                }

                                cix++;
                            }
                        }
                    }
                    {
                        var lapRow = AddStripedRow(lapTable, 2);
                        lapRow.Format.Font.Bold = numberOfSectors > 1;
                        if (first)
                        {
                            lapRow.Cells[0].AddParagraph(lap.Lap.ToString());
                        }

                        cix = 2;
                        foreach (var cr in cRow)
                        {
                            // The total row prints each competitor's lap time, or leaves the cell
                            // empty when the competitor has no entry for this lap.
                            if (lap.CompetitorLaps.TryGetValue(cr.Id, out var cl))
                            {
                                lapRow.Cells[cix].AddParagraph(cl.LapTime.ToString(precision));
                            }

                            cix++;
                        }

                        // The separator under each lap's total row divides one lap from the next.
                        lapTable.SetEdge(0, lapRow.Index, cRow.Count + 2, 1, Edge.Bottom, BorderStyle.Single, 0.5, TableSeparatorColour);
                    }
                }
            }
        }



        /// <summary>
        /// For example, two classes with code "A" and subclass "Pro" give "A (Pro)". One class with
        /// no subclass gives an empty string. A class count of 0 takes the multi-class branch.
        /// </summary>
        private string FormatClass(int classCount, string classCode, string subClass)
        {
            // With a single class, only the subclass is shown, and it may be empty. With
            // several classes, the class code is shown, followed by the subclass in parentheses
            // when one is present.
            if (classCount == 1)
            {
                return subClass ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(subClass))
            {
                return $"{classCode} ({subClass})";
            }

            return classCode;
        }


        /// <summary>
        /// Shortens names to fit an 11 pt header cell. An empty or space-only name gives an empty
        /// string, and a single word is returned as is.
        /// </summary>
        private string FormatShortName(string fullName)
        {
            var names = fullName.Split(new[] { ' ', }, StringSplitOptions.RemoveEmptyEntries);
            switch (names.Length)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return names.FirstOrDefault(x => true) ?? string.Empty;
                default:
                    var lastName = names.LastOrDefault(x => true);
                    if (lastName == null)
                    {
                        return names.FirstOrDefault(x => true) ?? string.Empty;
                    }

                    // A last name longer than 3 characters is returned alone. Otherwise the first
                    // word is cut to 7 minus that length. For example, "Alexander Wu" gives "Alexa
                    // Wu", and "Sam Lee" keeps "Sam Lee".
                    return lastName.Length > 3 ? lastName : names[0].Substring(0, Math.Min(names[0].Length, 7 - lastName.Length)) + " " + lastName;
            }
        }
    }
}

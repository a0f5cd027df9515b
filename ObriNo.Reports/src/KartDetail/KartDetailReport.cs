/*
 * Builds a MigraDoc document for one kart: a details block, a merged service history, its safety
 * checks and its daily usage. Each is its own table, added to one section in that order beneath a
 * promoter header and a general footer. The caller supplies the kart and all its logs up front,
 * and BuildDocument only reads them when rendering. The service history joins service, component
 * and report entries into one time-ordered list. For each item it works out the use since the
 * previous change by remembering the last entry seen for that item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using ObriNo.Core.Model;
using ObriNo.Reports.Extensions;
using RaceManagement.Core.Model;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNo.Reports.KartDetail
{
    public class KartDetailReport : ReportBase
    {
        private readonly Promoter _defaultPromoter;
        private readonly Kart _kart;
        private readonly IList<KartComponentLog> _componentLog;
        private readonly IList<KartServiceLog> _serviceLog;
        private readonly IList<KartReport> _reports;
        private readonly IList<KartSafetyCheckLog> _safetyChecks;
        private readonly List<KartUsageLog> _usageLog;

        public KartDetailReport(IPrintProcessor printProcessor, Promoter defaultPromoter, Kart kart,
            IList<KartComponentLog> componentLog, IList<KartServiceLog> serviceLog, IList<KartReport> reports,
            IList<KartSafetyCheckLog> safetyChecks, List<KartUsageLog> usageLog) : base(printProcessor)
        {
            _defaultPromoter = defaultPromoter;
            _kart = kart;
            _componentLog = componentLog;
            _serviceLog = serviceLog;
            _reports = reports;
            _safetyChecks = safetyChecks;
            _usageLog = usageLog;
        }

        protected override string FolderName => CleanPathString("Kart Details");
        /// <summary>
        /// The report title includes the kart name, so each kart's report is titled differently.
        /// </summary>
        protected override string ReportName => "Kart " + _kart.Name + " Details";

        protected override Document BuildDocument()
        {
            var doc = new Document
            {
                Info =
                {
                    Title = ReportName
                }
            };

            var pageSetup = ConfigurePortraitReport(doc, _defaultPromoter.PaperSize);
            ConfigureStyles(doc);
            var mainSection = CreateSection(doc, pageSetup);
            var topMarginForHeader = SetupStandardHeader(mainSection, _defaultPromoter, _kart.Name, "Kart Details", _defaultPromoter.ReportHeaderHeight);
            SetupGeneralFooter(mainSection, _defaultPromoter);
            mainSection.PageSetup.TopMargin = topMarginForHeader;
            mainSection.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

            // Each Add method appends a new table to mainSection, so the call order is the order
            // the tables appear in.
            AddKartDetails(mainSection);
            AddMaintenanceHistory(mainSection);
            AddSafetyChecksTable(mainSection);
            AddDailyUsage(mainSection);

            return doc;
        }

        /// <summary>
        /// Lays out the kart's fields as three label/value row pairs across three 6.33 cm columns
        /// (about 19 cm in all), with the notes rows merged over all three columns; KeepTogether
        /// keeps the block from splitting across pages.
        /// </summary>
        private void AddKartDetails(Section mainSection)
        {
            const double ColumnWidth = 6.33;
            var table = mainSection.AddTable();
            table.Rows.Alignment = RowAlignment.Center;
            table.KeepTogether = true;
            table.Format.Font.Size = 12;
            AddColumn(table, ColumnWidth);
            AddColumn(table, ColumnWidth);
            AddColumn(table, ColumnWidth);

            var row1 = table.AddRow();
            row1.Format.SpaceBefore = Unit.FromMillimeter(2);
            row1.Format.Font.Bold = true;
            row1.Format.Font.Underline = Underline.Single;
            row1.HeadingFormat = true;
            row1.Format.Alignment = ParagraphAlignment.Left;
            row1.Cells[0].AddParagraph("Number");
            row1.Cells[1].AddParagraph("Name");
            row1.Cells[2].AddParagraph("Transponder");

            var row2 = table.AddRow();
            row2.Format.Alignment = ParagraphAlignment.Left;
            row2.Cells[0].AddParagraph(_kart.Number);
            row2.Cells[1].AddParagraph(_kart.Name);
            row2.Cells[2].AddParagraph(_kart.TransponderNumber.ToString());

            var row3 = table.AddRow();
            row3.Format.SpaceBefore = Unit.FromMillimeter(2);
            row3.Format.Font.Bold = true;
            row3.Format.Font.Underline = Underline.Single;
            row3.HeadingFormat = true;
            row3.Format.Alignment = ParagraphAlignment.Left;
            row3.Cells[0].AddParagraph("Type");
            row3.Cells[1].AddParagraph("Chassis number");
            row3.Cells[2].AddParagraph("Engine number(s)");

            var row4 = table.AddRow();
            row4.Format.Alignment = ParagraphAlignment.Left;
            row4.Cells[0].AddParagraph(_kart.Class.Name);
            // Null chassis, engine and notes values are replaced by empty strings before being
            // added.
            row4.Cells[1].AddParagraph(_kart.ChassisNumber ?? "");
            row4.Cells[2].AddParagraph(_kart.EngineNumber ?? "");

            // Notes
            var row5 = table.AddRow();
            row5.Format.SpaceBefore = Unit.FromMillimeter(2);
            row5.Format.Font.Bold = true;
            row5.Format.Font.Underline = Underline.Single;
            row5.HeadingFormat = true;
            row5.Format.Alignment = ParagraphAlignment.Left;
            row5.Cells[0].AddParagraph("Notes");
            // MergeRight = 2 joins this cell with the two to its right, so the label, and the
            // notes text in the next row, span the full width.
            row5.Cells[0].MergeRight = 2;

            var row6 = table.AddRow();
            row6.Format.Alignment = ParagraphAlignment.Left;
            row6.Format.Font.Size = 10;
            row6.Cells[0].AddParagraph(_kart.Notes ?? "");
            row6.Cells[0].MergeRight = 2;
        }

        /// <summary>
        /// Uses six columns of 3.5, 2, 9.5, 2.5, 1.5 and 1.5 cm for the time, entry type,
        /// description, who made the entry, the reading at the change, and the use since the
        /// previous change of the same item. The title spans all six columns, and the last two
        /// columns share one Hours/Laps heading.
        /// </summary>
        private void AddMaintenanceHistory(Section mainSection)
        {
            const double ColumnWidth = 3.5;
            var table = mainSection.AddTable();
            table.Rows.Alignment = RowAlignment.Left;
            table.KeepTogether = true;
            table.Format.Font.Size = 10;
            AddColumn(table, ColumnWidth);
            AddColumn(table, 2);
            AddColumn(table, 9.5);
            AddColumn(table, 2.5);
            AddColumn(table, 1.5, ParagraphAlignment.Right);
            AddColumn(table, 1.5, ParagraphAlignment.Right);

            var titleRow = table.AddRow();
            titleRow.Format.Font.Bold = true;
            titleRow.HeadingFormat = true;
            titleRow.Format.Alignment = ParagraphAlignment.Center;
            titleRow.Format.SpaceBefore = Unit.FromMillimeter(4);
            titleRow.Cells[0].AddParagraph("Service history");
            titleRow.Cells[0].MergeRight = 5;

            var tableHeaderRow = table.AddRow();
            tableHeaderRow.Format.Font.Bold = true;
            tableHeaderRow.HeadingFormat = true;
            tableHeaderRow.Format.Alignment = ParagraphAlignment.Left;
            tableHeaderRow.Cells[0].AddParagraph("Time");
            tableHeaderRow.Cells[1].AddParagraph("Type");
            tableHeaderRow.Cells[2].AddParagraph("Description");
            tableHeaderRow.Cells[3].AddParagraph("Actioned by");
            tableHeaderRow.Cells[4].AddParagraph("Hours/Laps");
            tableHeaderRow.Cells[4].MergeRight = 1;
            // The underline goes below row 1, the column heading row, not below the title in row
            // 0.
            table.SetEdge(0, 1, 6, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

            // Service entries keep their interval type and readings. Component entries get None
            // with zero readings, and reports get None, an empty name and item id -1. OrderBy is
            // stable, so entries with equal times keep the service, component, report order of the
            // concatenation.
            var serviceHistoryList = _serviceLog.Select(x => new ServiceHistory("SVC", x.LastChanged, x.ServiceItem.Description, x.ChangedBy, x.ServiceItem.ServiceIntervalType, x.LapsAtLastChange, x.RunTimeAtLastChange, x.ServiceItem.Id))
                                                .Concat(_componentLog.Select(x => new ServiceHistory("COMP", x.LastChanged, x.Component.Description, x.ChangedBy, ServiceIntervalType.None, 0, TimeStamp.Zero, x.Component.Id)))
                                                .Concat(_reports.Select(r => new ServiceHistory("REPORT", r.WhenReported, r.Notes, "", ServiceIntervalType.None, 0, TimeStamp.Zero, -1)))
                                                .OrderBy(x => x.LastChanged)
                                                .ToList();

            // Maps each ItemKey to the most recent entry already printed for it; because the list
            // is in time order, this is the item's previous change.
            var serviceItemHistory = new Dictionary<string,ServiceHistory>();
            foreach (ServiceHistory log in serviceHistoryList)
            {
                var row = AddStripedRow(table, 1);

                row.Cells[0].AddParagraph(log.LastChanged.ToString("g"));
                row.Cells[1].AddParagraph(log.Type);
                row.Cells[2].AddParagraph(log.Description ?? "");
                row.Cells[3].AddParagraph(log.ChangedBy ?? "");

                var hours = "";
                // A reading is shown only when it is positive and of the item's own interval kind.
                // For example, 250 laps gives 250L, and 12h 40m gives 12H because the cast
                // truncates. Component and report entries have type None, so this cell stays empty
                // for them.
                if (log.ServiceIntervalType == ServiceIntervalType.Laps && log.LapsAtLastChange > 0)
                {
                    hours = $"{log.LapsAtLastChange}L";
                }
                else if (log.ServiceIntervalType == ServiceIntervalType.Hours && log.RunTimeAtLastChange > TimeStamp.Zero)
                {
                    hours = $"{(int)log.RunTimeAtLastChange.TotalHours}H";
                }
                row.Cells[4].AddParagraph(hours);

                // Work out how much the item has been used since its previous change
                var runTime = "";
                // Only entries with a positive id and an earlier entry under the same key get a
                // value. The first change of an item, reports (id -1) and component entries (type
                // None) leave the cell empty.
                if (log.ItemId > 0 && serviceItemHistory.TryGetValue(log.ItemKey, out var last))
                {
                    if (log.ServiceIntervalType == ServiceIntervalType.Laps)
                    {
                        // Laps since the previous change are clamped at zero: 300 then 450 gives
                        // 150L, while a lower reading, such as 500 then 450, gives 0L.
                        var r = Math.Max(0, log.LapsAtLastChange - last.LapsAtLastChange);
                        runTime = $"{r}L";
                    }
                    else if (log.ServiceIntervalType == ServiceIntervalType.Hours && log.RunTimeAtLastChange > TimeStamp.Zero)
                    {
                        // Hours are computed only when the current reading is positive, and a zero
                        // or negative difference prints nothing; for example, 12.5h then 20.2h
                        // differ by 7.7h, which is shown as 7H.
                        var r = log.RunTimeAtLastChange - last.RunTimeAtLastChange;
                        runTime = r > TimeStamp.Zero ? $"{(int)r.TotalHours}H" : "";
                    }
                }
                row.Cells[5].AddParagraph(runTime);
                // The entry is stored after the comparison, so the next entry for this key
                // compares against this one; entries that never qualify above are stored too.
                serviceItemHistory[log.ItemKey] = log;
            }
        }

        /// <summary>
        /// Gives the three kinds of log entry a common shape. ItemKey prefixes the id with the
        /// entry type, so a service item and a component that share an id are tracked separately,
        /// as in SVC_5 and COMP_5.
        /// </summary>
        private struct ServiceHistory
        {
            public ServiceHistory(string type, DateTime lastChanged, string description, string changedBy, ServiceIntervalType serviceIntervalType, int lapsAtLastChange, TimeStamp runTimeAtLastChange, int itemId)
            {
                Type = type;
                LastChanged = lastChanged;
                Description = description;
                ChangedBy = changedBy;
                ServiceIntervalType = serviceIntervalType;
                LapsAtLastChange = lapsAtLastChange;
                RunTimeAtLastChange = runTimeAtLastChange;
                ItemId = itemId;
            }

            public DateTime LastChanged { get; }
            public string Description { get; }
            public string ChangedBy { get; }
            public ServiceIntervalType ServiceIntervalType { get; }
            public int LapsAtLastChange { get; }
            public TimeStamp RunTimeAtLastChange { get; }
            public int ItemId { get; set; }
            public string ItemKey => $"{Type}_{ItemId}";
            public string Type { get; }
        }

        /// <summary>
        /// Two columns of 4 cm and 15 cm list when each check was done and by whom, in the order
        /// the list was supplied. The title is merged over both columns, and the heading row is
        /// underlined.
        /// </summary>
        private void AddSafetyChecksTable(Section mainSection)
        {
            const double ColumnWidth = 15;
            var table = mainSection.AddTable();
            table.Rows.Alignment = RowAlignment.Left;
            table.KeepTogether = true;
            table.Format.Font.Size = 10;
            AddColumn(table, 4);
            AddColumn(table, ColumnWidth);

            var titleRow = table.AddRow();
            titleRow.Format.Font.Bold = true;
            titleRow.HeadingFormat = true;
            titleRow.Format.Alignment = ParagraphAlignment.Center;
            titleRow.Format.SpaceBefore = Unit.FromMillimeter(4);
            titleRow.Cells[0].AddParagraph("Safety checks");
            titleRow.Cells[0].MergeRight = 1;

            var tableHeaderRow = table.AddRow();
            tableHeaderRow.Format.Font.Bold = true;
            tableHeaderRow.HeadingFormat = true;
            tableHeaderRow.Format.Alignment = ParagraphAlignment.Left;
            tableHeaderRow.Cells[0].AddParagraph("Time");
            tableHeaderRow.Cells[1].AddParagraph("Checked by");
            table.SetEdge(0, 1, 2, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

            foreach (KartSafetyCheckLog log in _safetyChecks)
            {
                var row = AddStripedRow(table, 1);

                // The g format is the current culture's short date and short time pattern.
                row.Cells[0].AddParagraph(log.CheckTime.ToString("g"));
                row.Cells[1].AddParagraph(log.CheckedBy ?? "");
            }
        }

        /// <summary>
        /// Three columns list the laps and run time for each day, newest day first.
        /// </summary>
        private void AddDailyUsage(Section mainSection)
        {
            const double ColumnWidth = 3;
            var table = mainSection.AddTable();
            table.Rows.Alignment = RowAlignment.Left;
            table.KeepTogether = true;
            table.Format.Font.Size = 10;
            AddColumn(table, 4);
            AddColumn(table, ColumnWidth);
            AddColumn(table, ColumnWidth);

            var titleRow = table.AddRow();
            titleRow.Format.Font.Bold = true;
            titleRow.HeadingFormat = true;
            titleRow.Format.Alignment = ParagraphAlignment.Center;
            titleRow.Format.SpaceBefore = Unit.FromMillimeter(4);
            titleRow.Cells[0].AddParagraph("Usage by day");
            titleRow.Cells[0].MergeRight = 2;

            var tableHeaderRow = table.AddRow();
            tableHeaderRow.Format.Font.Bold = true;
            tableHeaderRow.HeadingFormat = true;
            tableHeaderRow.Format.Alignment = ParagraphAlignment.Left;
            tableHeaderRow.Cells[0].AddParagraph("Date");
            tableHeaderRow.Cells[1].AddParagraph("Laps");
            tableHeaderRow.Cells[2].AddParagraph("Hours");
            table.SetEdge(0, 1, 3, 1, Edge.Bottom, BorderStyle.Single, 0.75, Colors.Black);

            foreach (KartUsageLog log in _usageLog.OrderByDescending(l => l.UsageDate))
            {
                var row = AddStripedRow(table, 1);

                row.Cells[0].AddParagraph(log.UsageDate.ToString("d"));
                row.Cells[1].AddParagraph(log.Laps.ToString());
                // Run time is shown in decimal hours to two places; for example, 1h 45m prints as
                // 1.75.
                row.Cells[2].AddParagraph(log.RunTime.TotalHours.ToString("0.00"));
            }
        }
    }
}

/*
 * Prints lap records with one section per track, each with its own header, footer and four-column
 * table. For each record key it lists the fastest laps, up to the promoter's
 * NumberOfRecordsToPrint. The table shows class, lap time, holder and date.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Reports;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using RaceManagement.Core.Model;

namespace ObriNo.Reports.TrackRecords
{
    public class TrackRecordsReport : ReportBase
    {
        private readonly Promoter             _defaultPromoter;
        private readonly IEnumerable<Track>   _tracks;

        public TrackRecordsReport(IPrintProcessor printProcessor, Promoter defaultPromoter, IEnumerable<Track> tracks) : base(printProcessor)
            {
                _defaultPromoter = defaultPromoter;
                _tracks          = tracks;
            }

        protected override string FolderName => CleanPathString("Track Records");
        /// <summary>
        /// Count() enumerates the tracks; a single track puts its name in the title.
        /// </summary>
        protected override string ReportName => _tracks.Count() == 1 ? $"{_tracks.First().Name} Records" : "Track Records";

        protected override Document BuildDocument()
        {
            var doc = new Document {Info = {Title = ReportName}};
            var pageSetup = ConfigurePortraitReport(doc, _defaultPromoter.PaperSize);

            ConfigureStyles(doc);

            // Each track gets its own section, so each starts with its own header and margins.
            foreach (Track track in _tracks)
            {
                var section = CreateSection(doc, pageSetup);
                var top = SetupStandardHeader(section, _defaultPromoter, track.Name, "Records", _defaultPromoter.ReportHeaderHeight);
                SetupGeneralFooter(section, _defaultPromoter);
                
                section.PageSetup.TopMargin    = top;
                section.PageSetup.BottomMargin = Unit.FromCentimeter(3.7);

                var table = section.AddTable();

                table.Rows.Alignment = RowAlignment.Center;
                table.KeepTogether   = true;
                table.Format.Font.Size = 11;

                AddColumn(table, 8);
                AddColumn(table, 2, ParagraphAlignment.Center);
                AddColumn(table, 4);
                AddColumn(table, 3);

                var heading = table.AddRow();
                heading.Format.Font.Bold    = true;
                heading.HeadingFormat       = true;
                heading.Format.Alignment    = ParagraphAlignment.Left;
                heading.Cells[0].AddParagraph("Class");
                heading.Cells[1].AddParagraph("Lap time").Format.Alignment = ParagraphAlignment.Right;
                heading.Cells[2].AddParagraph("Set by");
                heading.Cells[3].AddParagraph("On");

                // Boxes the heading row across the four columns.
                table.SetEdge(0, 0, 4, 1, Edge.Box, BorderStyle.Single, 0.75, Colors.Black);
                var count = _defaultPromoter.NumberOfRecordsToPrint;

                // Records are grouped by Key. Within each group they are sorted by fastest lap and
                // then earliest WhenSet, and the first Max(1, count) are kept, so a count of 0 or
                // less still prints one. For example, a count of 3 on a key with 5 records prints
                // its 3 fastest. Groups follow the order their keys first appear.
                foreach (var record in track.TrackRecords.GroupBy(x => x.Key).SelectMany(x => x.OrderBy(r => r.LapTime).ThenBy(r => r.WhenSet).Take(System.Math.Max(1, count))))
                {
                    var row = AddStripedRow(table, 1);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Height            = Unit.FromMillimeter(6);
                    // The class label combines class and subclass through
                    // TrackRecord.BuildClassName.
                    row.Cells[0].AddParagraph(TrackRecord.BuildClassName(record.Class, record.SubClass));
                    row.Cells[1].AddParagraph(record.LapTime.ToString());
                    row.Cells[2].AddParagraph(record.CompetitorName);
                    // "d" prints the short date pattern of the current culture.
                    row.Cells[3].AddParagraph(record.WhenSet.ToString("d"));
                }
            }

            return doc;
        }
    }
}

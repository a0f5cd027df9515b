/*
 * Renders each report type from a timed race fixture into PDF, and once into PNG, inside a folder
 * of its own, then checks the page text, file names and folder layout. Most tests call
 * PrepareDocument, then ExportToPdf into _folder, then read the page text back with
 * RaceFixture.PageTexts; RenderedText wraps that sequence for the layout tests. xUnit builds a new
 * instance for each test, so each test gets a fresh folder from the field initializer. Dispose
 * deletes that folder recursively, which also removes the per-printer subfolders that printing
 * creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports.CompetitorResult;
using ObriNo.Reports.Formation;
using ObriNo.Reports.Grid;
using ObriNo.Reports.GridSummary;
using ObriNo.Reports.LapChart;
using ObriNo.Reports.Model;
using ObriNo.Reports.PrintProcessing;
using ObriNo.Reports.Result;
using ObriNo.Reports.Trophies;
using RaceManagement.Core;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using Xunit;

namespace ObriNo.Reports.Tests
{
    public class ReportRenderingTests : IDisposable
    {
        /// <summary>
        /// Created fresh for each test instance; every PdfPrintProcessor and export here writes
        /// under it, and Dispose removes it with everything below.
        /// </summary>
        private readonly string _folder = RaceFixture.NewFolder();

        /// <summary>
        /// Builds a result report for one session, mapped to its confirmed results and an empty
        /// list of driver notifications. With no processor given, output goes to a
        /// PdfPrintProcessor over the test folder.
        /// </summary>
        private ResultReport NewResultReport(Session race, IPrintProcessor printProcessor = null)
        {
            return new ResultReport(printProcessor ?? new PdfPrintProcessor(_folder),
                new Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>>
                {
                    { race, Tuple.Create(race.ConfirmedResults.AsEnumerable(), Enumerable.Empty<SpecificDriverNotification>()) }
                }, false, false, null, NullLogger.Instance);
        }

        [Fact]
        public void ResultReportListsTheFinishingOrderWithLapsAndBestLaps()
        {
            var report = NewResultReport(RaceFixture.TimedRace());

            // PrepareDocument must return true before exporting; the export then writes a temp PDF
            // whose folder the next assertion checks is the given one.
            Assert.True(report.PrepareDocument());
            var pdf = report.ExportToPdf(false, _folder);

            Assert.Equal(_folder, Path.GetDirectoryName(pdf.TempFilePath));
            // Page texts are joined with spaces, so order checks and substring checks can span
            // pages.
            var text = string.Join(" ", RaceFixture.PageTexts(pdf.TempFilePath));
            Assert.Contains("Spring Cup", text);
            Assert.Contains("Final", text);
            Assert.Contains("Result", text);
            // 12 wins a lap up, with the best lap of the race (28.5 s); 7 is second.
            Assert.True(text.IndexOf("Bob Racer", StringComparison.Ordinal) < text.IndexOf("Ann Driver", StringComparison.Ordinal), text);
            Assert.Contains("28.500", text);
            Assert.Contains("1 Lap", text);
        }

        [Fact]
        public void ResultReportShortensANameFarWiderThanTheBestTimesColumn()
        {
            var race = RaceFixture.TimedRace();
            // Renames the last active competitor to a name far wider than the best times column;
            // the report must still show at least its first two words.
            race.ActiveRaceCompetitors.Last().EventCompetitor.Competitor.Name = "Maximilian Alexander Fitzgerald-Montgomery";

            Assert.Contains("Maximilian Alexander", RenderedText(NewResultReport(race)));
        }

        [Fact]
        public void LapChartShowsWhoLedAtEachCrossing()
        {
            // A lap chart over the single timed race.
            var report = new LapChartReport(new PdfPrintProcessor(_folder), new[] { RaceFixture.TimedRace() });

            Assert.True(report.PrepareDocument());
            var pdf = report.ExportToPdf(false, _folder);

            var text = string.Join(" ", RaceFixture.PageTexts(pdf.TempFilePath));
            Assert.Contains("Lap analysis", text);
            // Each lap column lists the cars in the order they crossed, with the gap to the car
            // ahead above each: 7 led lap 1, 12 was by on lap 2 and alone on lap 3.
            Assert.Contains("1 2 3 1st 7 12 12 0.700 1.600 2nd 12 7", text);
        }

        [Fact]
        public void PrintingWritesTheReportForEachPrinterGivenCopies()
        {
            var report = NewResultReport(RaceFixture.TimedRace());
            // Print works on the prepared document. The second printer asks for zero copies, so it
            // must produce no file at all.
            report.PrepareDocument();

            report.Print(new[]
            {
                new PrinterInfo { Printer = new Printer { FriendlyName = "Office", PrinterName = "Office Laser" }, NumberOfCopies = 2 },
                new PrinterInfo { Printer = new Printer { FriendlyName = "Pits", PrinterName = "Pit Wall" }, NumberOfCopies = 0 }
            });

            // Exactly one PDF in the whole tree: the Office printer's two copies end up as a
            // single file. It sits in a subfolder named after PrinterName, not FriendlyName.
            var printed = Assert.Single(Directory.GetFiles(_folder, "*.pdf", SearchOption.AllDirectories));
            Assert.Equal("Office Laser", Path.GetFileName(Path.GetDirectoryName(printed)));
            // The file name ends with the session name, the "(v0)" mark and the report title.
            Assert.EndsWith("Final (v0) Result.pdf", printed);
            Assert.Contains("Bob Racer", string.Join(" ", RaceFixture.PageTexts(printed)));
        }

        [Fact]
        public void ImageExportWritesAPagePngAt300Dpi()
        {
            var report = new LapChartReport(new PdfPrintProcessor(_folder), new[] { RaceFixture.TimedRace() });
            report.PrepareDocument();

            // ExportToImage(true) yields one image for the one-page chart. The finally block
            // deletes its temp file whether or not the assertions pass.
            var image = Assert.Single(report.ExportToImage(true));
            try
            {
                Assert.Equal("Final Lap Analysis.png", image.ImageFilename);
                var png = File.ReadAllBytes(image.TempFilePath);
                // These are the first four bytes of the PNG signature. The width read next sits at
                // bytes 16 to 19, after the 8-byte signature, the 4-byte chunk length and the
                // 4-byte IHDR type.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                // IHDR width, big-endian: an A4 page is 8.27 in wide, 2480 px at 300 dpi.
                Assert.Equal(2480, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            }
            finally
            {
                File.Delete(image.TempFilePath);
            }
        }

        /// <summary>
        /// The shared path for the layout tests: asserts that preparation succeeds, exports into
        /// the test folder and returns all page texts joined by spaces.
        /// </summary>
        private string RenderedText(ReportBase report)
        {
            Assert.True(report.PrepareDocument());
            return string.Join(" ", RaceFixture.PageTexts(report.ExportToPdf(false, _folder).TempFilePath));
        }

        /// <summary>
        /// Builds one heat at Home Circuit from (class, number) pairs in grid order. Pair i gets
        /// GridPosition i, counting from zero, OverallPosition and ClassGridPosition i + 1, and the
        /// name "Car " plus its number. ClassGridPosition counts over the whole list, so ("SEN",
        /// "5") at index 4 gets 5.
        /// </summary>
        private static SessionGrid Grid(string gridType, bool splitByClass, params (string cls, string number)[] cars)
        {
            return new SessionGrid
            {
                Name = "Heat 1", GridType = gridType, SplitGridByClass = splitByClass, TrackName = "Home Circuit",
                Competitors = cars.Select((c, i) => new SessionGridCompetitor { RaceClassCode = c.cls, RaceClassName = c.cls, Number = c.number, Name = "Car " + c.number, Qualification = "", GridPosition = i, OverallPosition = i + 1, ClassGridPosition = i + 1 }).ToList()
            };
        }

        [Fact]
        public void ThreeByTwoGridSplitByClassPlacesTheSecondClassAfterAFourCarClass()
        {
            // Four juniors and then two seniors on a three-by-two grid split by class; the last
            // senior, car 6, must still appear on the page.
            var grid = Grid(Track.ThreeByTwoPoleOnLeft, true, ("JUN", "1"), ("JUN", "2"), ("JUN", "3"), ("JUN", "4"), ("SEN", "5"), ("SEN", "6"));

            var text = RenderedText(new FullPageGridReport(new PdfPrintProcessor(_folder), RaceFixture.TimedRace().Event, new[] { grid }, false));

            Assert.Contains("Car 6", text);
        }

        [Fact]
        public void GridSummaryPrintsAHeatHoldingOnlyThePoleCar()
        {
            // A two-by-two grid holding one car, so that car is on pole and the heat has no other
            // slots filled.
            var text = RenderedText(new GridSummaryReport(new PdfPrintProcessor(_folder), new List<SessionGrid> { Grid(Track.TwoByTwoPoleOnLeft, false, ("JUN", "9")) }, RaceFixture.TimedRace().Event, false));

            Assert.Contains("Car 9", text);
        }

        [Fact]
        public void FormationAndTrophyReportsBuildWhileAnotherSessionIsUntimed()
        {
            var race = RaceFixture.TimedRace();
            // A second race on the same track with no results, added to the event with one
            // competitor taken from the timed race.
            var untimed = new Session { Name = "Heat 2", SessionType = new Race(), Track = race.Track };
            race.Event.AddSession(untimed);
            untimed.AddCompetitor(race.ActiveRaceCompetitors.First().EventCompetitor, 0, string.Empty, new string[0], new string[0]);

            // The formation report is built for the untimed session alone and must still prepare.
            Assert.True(new FormationAnalysisReport(new PdfPrintProcessor(_folder), new[] { untimed }).PrepareDocument());
            var trophies = new TrophyReport(new PdfPrintProcessor(_folder), race.Event, new[] { Tuple.Create(race.ActiveRaceCompetitors.First().EventCompetitor.RaceClass, 3, false, true) });
            // The trophy report covers the first competitor's class; it must still carry the timed
            // race's best lap even with the untimed heat in the event.
            Assert.Contains("28.500", RenderedText(trophies));
        }

        [Fact]
        public void CompetitorAnalysisCoversACompetitorAbsentFromTheFirstSession()
        {
            var race = RaceFixture.TimedRace();
            // A heat with an empty confirmed-result list. It is passed first, so the timed race's
            // competitors are absent from the first session the report covers.
            var empty = new Session { Name = "Heat 2", SessionType = new Race(), Track = race.Track, ConfirmedResults = new List<ConfirmedResult>() };
            race.Event.AddSession(empty);

            var report = new CompetitorResultReport(new PdfPrintProcessor(_folder), race.Event, new List<Session> { empty, race }, false, default, new[] { 2 });

            Assert.Contains("Bob Racer", RenderedText(report));
        }

        public void Dispose()
        {
            // The recursive delete also removes the printer subfolders and every exported PDF.
            Directory.Delete(_folder, true);
        }
    }
}

/*
 * Checks what the timing service does with heats that have already been timed and issued. One
 * TwoHeats fixture is shared by every test in the class. Its Arrange builds an event of four
 * drivers, a serviced kart, two three-lap heats, a points merge over them and a final gridded from
 * that merge, then times both heats and keeps the merge result and two grid responses. The tests
 * read that shared state, and the exclusion test changes heat 2 and then undoes the change. The
 * report tests decompress each PDF and search its words, joined by single spaces, for expected
 * runs of text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Maintenance;
using UglyToad.PdfPig;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// Two heats of four drivers timed from decoder crossings and issued, a merge adding up their
    /// heat points and a final gridded on the merge with every driver qualifying; driver 14's
    /// transponder is also on a kart with a service item. The jobs that read issued heats back:
    /// result changes, lap reports, the notifications report, upcoming servicing and the merge grid.
    /// </summary>
    public class IssuedHeatJobTests : IClassFixture<IssuedHeatJobTests.TwoHeats>
    {
        /// <summary>
        /// One (string, int) pair passed as the last argument of every print and exclusion call in
        /// these tests; being static, each call shares the same array.
        /// </summary>
        private static readonly Tuple<string, int>[] Pdf = { Tuple.Create(string.Empty, 1) };
        /// <summary>
        /// xUnit builds one TwoHeats for the whole class and hands the same instance to each test's
        /// constructor, so every test sees the heats, merge and grids set up once.
        /// </summary>
        private readonly TwoHeats _heats;

        public IssuedHeatJobTests(TwoHeats heats)
        {
            _heats = heats;
        }

        /// <summary>
        /// Works on heat 2 and leaves it as timed: the exclusion is cancelled, and the lap goes
        /// back to the driver who already owns it, so the heat ends with the same four drivers and
        /// laps.
        /// </summary>
        [Fact]
        public async Task ExclusionAndLapAssignment_KeepTheOtherDriversLaps()
        {
            var client = _heats.Client;
            var heat = _heats.HeatIds[1];
            // The first event competitor; the assertions below show this is number 11, who is
            // first in the heat.
            var excluded = _heats.EventCompetitorIds[0];

            var exclusion = await client.ExcludeFromMeeting(_heats.EventId, excluded, ExcludeFromMeetingType.Exclude, "Dangerous driving", new[] { heat }, Pdf);
            // The result is read again after each step, so each change is checked on its own
            // snapshot.
            var afterExclusion = (await client.GetSessionResult(heat, null, false)).Result;
            var cancelled = await client.CancelExclusionFromMeeting(_heats.EventId, excluded, new[] { heat }, Pdf);
            var afterCancel = (await client.GetSessionResult(heat, null, false)).Result;
            // Takes number 12's first lap that has a passing behind it (LapPassingId above 0), so
            // AssignLap has a real passing to move; assigning it to its own RaceCompetitorId must
            // leave the result unchanged.
            var lap = (await client.GetLaps(heat)).Laps.SelectMany(l => l.CompetitorLaps).First(c => c.CompetitorNumber == "12" && c.LapPassingId > 0);
            var assigned = await client.AssignLap(heat, lap.LapPassingId, lap.RaceCompetitorId);
            var afterAssign = (await client.GetSessionResult(heat, null, false)).Result;

            Assert.True(exclusion.Success, exclusion.Error);
            // With 11 left out, the other three keep their order and close up to 12, 13, 14.
            Assert.Equal(new[] { "12", "13", "14" }, afterExclusion.Where(r => r.EventCompetitorId != excluded).OrderBy(r => r.Position).Select(r => r.Number));
            // Each of them still has all three laps of the 3L heat, so excluding one driver drops
            // no one else's laps.
            Assert.All(afterExclusion.Where(r => r.EventCompetitorId != excluded), r => Assert.Equal(3, r.NumberOfLaps));
            Assert.True(cancelled.Success, cancelled.Error);
            Assert.True(assigned.Success, assigned.Error);
            // The same full order and lap counts are required after the cancel and again after the
            // reassignment.
            foreach (var result in new[] { afterCancel, afterAssign })
            {
                Assert.Equal(new[] { "11", "12", "13", "14" }, result.OrderBy(r => r.Position).Select(r => r.Number));
                Assert.All(result, r => Assert.Equal(3, r.NumberOfLaps));
            }
        }

        /// <summary>
        /// All three reports are printed for heat 1 only; the two per-competitor reports take every
        /// event competitor.
        /// </summary>
        [Fact]
        public async Task LapChartCompetitorLaptimesAndCompetitorResult_CarryTheLapTimes()
        {
            var reports = _heats.Client.Reports;
            var heat = _heats.HeatIds[0];

            var lapChart = await reports.PrintLapChart(new[] { heat }, ReportOutput.Pdf, Pdf);
            var laptimes = await reports.PrintCompetitorLaptimes(_heats.EventId, _heats.EventCompetitorIds, new[] { heat }, ReportOutput.Pdf, Pdf);
            var competitorResult = await reports.PrintCompetitorResult(_heats.EventId, _heats.EventCompetitorIds, new[] { heat }, false, CompetitorResultSort.Position, ReportOutput.Pdf, Pdf);

            Assert.True(lapChart.Success, lapChart.Error);
            // The leader on each of the four laps, the first timed from the green flag.
            Assert.Contains("1 2 3 4 1st 11 11 11 11 ", Text(Assert.Single(lapChart.ReportFiles)));
            foreach (PrintCommandResponse printed in new PrintCommandResponse[] { laptimes, competitorResult })
            {
                Assert.True(printed.Success, printed.Error);
                // Every driver's laps are 30 s.
                Assert.Contains("30.000", Text(Assert.Single(printed.ReportFiles)));
            }
        }

        [Fact]
        public async Task NotificationsReportAndUpcomingServicing_Answer()
        {
            // The report is printed before the wait; only the servicing read depends on how much
            // time has passed.
            var notifications = await _heats.Client.Reports.PrintNotificationsReport(_heats.EventId, new[] { _heats.HeatIds[0] }, ReportOutput.Pdf, Pdf);
            // Kart usage counts the crossings made by now; the kart's first one in the first heat
            // is 6.5 s after its start.
            var wait = _heats.FirstHeatStarted.AddSeconds(8) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait);
            }

            var servicing = await _heats.Client.Maintenance.GetUpcomingServiceItems();

            Assert.True(notifications.Success, notifications.Error);
            var text = Text(Assert.Single(notifications.ReportFiles));
            // The notification added in Arrange for number 13 prints as one run of words: number,
            // name, type and message.
            Assert.Contains("13 Driver C BlackFlag Pit now", text);
            Assert.True(servicing.Success, servicing.Error);
            // Arrange records one servicing, on kart 14, so exactly one upcoming entry is
            // expected.
            var item = Assert.Single(servicing.ServiceItems);
            Assert.Equal(("14", "Chain", ServiceIntervalTypeInfo.Laps), (item.KartNumber, item.Description, item.ServiceIntervalType));
            // The interval is 100 laps and the kart has covered only a few heat laps, so some of
            // the interval is left; with no laps counted the value would still be 100.
            Assert.True(item.LapsRemaining is > 0 and <= 100);
        }

        [Fact]
        public async Task PassingAnalysis_GivesTheTransponderNumberOfAMappedTransponder()
        {
            // Maps transponder id 1001 to number 21 after Arrange has recorded the passings, so
            // the analysis must apply the mapping to passings already stored.
            Assert.True((await _heats.Client.SaveTransponder(21, 1001)).Success);

            // From yesterday to two days ahead, a window that holds passings recorded today.
            var analysis = await _heats.Client.Analysis.GetPassingAnalysis(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));

            Assert.True(analysis.Success, analysis.Error);
            var passings = analysis.Loops.SelectMany(l => l.Passings).ToList();
            Assert.All(passings.Where(p => p.TransponderId == 1001), p => Assert.Equal(21, p.TransponderNumber));
            // Transponder 1002 has no mapping here, so its reported number falls back to the id
            // itself.
            Assert.All(passings.Where(p => p.TransponderId == 1002), p => Assert.Equal(1002, p.TransponderNumber));
            // Without this check, the first Assert.All would also pass if there were no passings
            // from 1001.
            Assert.Contains(passings, p => p.TransponderId == 1001);
        }

        [Fact]
        public void MergeResultGrid_HoldsTheQualifiedDrivers()
        {
            // Assert.Single also fails if the calculation returned no grid or more than one.
            var grid = Assert.Single(_heats.FinalGrid.Grid);

            Assert.True(_heats.FinalGrid.Success, _heats.FinalGrid.Error);
            // All four drivers qualify, so the final takes four.
            Assert.Equal(4, grid.MaxInRace);
            Assert.True(_heats.RegeneratedGrid.Success, _heats.RegeneratedGrid.Error);
            // Regenerating places drivers on the grid in the order of their merge-result
            // positions.
            Assert.Equal(_heats.MergeResult.OrderBy(m => m.Position).Select(m => m.Number),
                _heats.RegeneratedGrid.Competitors.OrderBy(c => c.GridPosition).Select(c => c.Number));
        }

        /// <summary>
        /// Decompresses a report file, opens it with PdfPig and joins every word on every page with
        /// one space, which is why the assertions look for space-separated runs.
        /// </summary>
        private static string Text(ReportFile file)
        {
            // The client is not on the service's own address, so the PDF comes back gzipped.
            using var gzip = new GZipStream(new MemoryStream(file.Data), CompressionMode.Decompress);
            using var pdfBytes = new MemoryStream();
            gzip.CopyTo(pdfBytes);
            using var pdf = PdfDocument.Open(pdfBytes.ToArray());
            Assert.True(pdf.NumberOfPages > 0);
            return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        }

        /// <summary>
        /// Arrange fills these properties once and they keep the responses captured then, so tests
        /// read a snapshot rather than asking the service again.
        /// </summary>
        public sealed class TwoHeats : TimedServiceRun
        {
            public int EventId { get; private set; }
            public int[] EventCompetitorIds { get; private set; }
            public int[] HeatIds { get; private set; }
            public DateTime FirstHeatStarted { get; private set; }
            public MergeResultInfo[] MergeResult { get; private set; }
            public CalculateGridArgs.Response FinalGrid { get; private set; }
            public RegenerateGridArgs.Response RegeneratedGrid { get; private set; }

            protected override async Task Arrange()
            {
                (EventId, EventCompetitorIds) = await CreateEvent("Heat Cup", 4);
                // Kart 14 is given transponder 1004, the transponder the usage count follows.
                var kart = await Client.AddKart("Kart 14", "14", RaceClassId, "", "", 1004, true);
                Assert.True(kart.Success, kart.Error);
                // A chain item due every 100 laps; the servicing test checks the laps remaining
                // against this 100.
                var chain = await Client.Maintenance.AddServiceItem("CHN", "Chain", ServiceIntervalTypeInfo.Laps, 100);
                Assert.True(chain.Success, chain.Error);
                // Ties the chain item to kart 14 through a servicing record; kart 14 is the one
                // kart the servicing test expects.
                Assert.True((await Client.RecordKartServicing(kart.KartId, chain.ServiceItemId, "Mechanic")).Success);

                // Both heats are type 4, three-lap sessions holding all four event competitors.
                HeatIds = new int[2];
                for (var i = 0; i < HeatIds.Length; i++)
                {
                    var heat = await Client.AddSession(EventId, Session("Heat " + (i + 1), 4, "3L"));
                    Assert.True(heat.Success, heat.Error);
                    HeatIds[i] = heat.NewSessionId;
                    Assert.True((await Client.AddCompetitorsToSession(EventId, HeatIds[i], EventCompetitorIds)).Success);
                }

                // The merge scores its result on the club points, which the final's grid follows.
                var merge = await Client.AddMerge(EventId, new UpdateMergeParams
                {
                    MergeName = "Heats", EventId = EventId, MergeTypeId = 4, // points (high-low)
                    MergeTiebreakId = (await Client.GetMergeTiebreaks()).MergeTiebreaks.First().MergeTiebreakId, TiebreakApplication = MergeTiebreakApplication.Both,
                    MergeOption = MergeOptions.Sum, QualifyingSessionIds = HeatIds, QualifyingMergeIds = new int[0], HeatPointSchemeIds = new[] { PointSchemeId }, ChampPointSchemeIds = new int[0]
                });
                Assert.True(merge.Success, merge.Error);
                // The final is added on the merge, then set so that every driver qualifies, as
                // the session editor saves it.
                var finalSettings = Session("Final", 7, "4L");
                // The final is bound to the merge before it is added, so its grid can be
                // calculated from the merge.
                finalSettings.MergeId = merge.NewMergeId;
                finalSettings.GridTypeInfo = new SessionGridTypeInfo { GridTypeId = 5 };
                var final = await Client.AddSession(EventId, finalSettings);
                Assert.True(final.Success, final.Error);
                // finalSettings is the same object already sent to AddSession; AllQualify is set
                // to true on its GridTypeInfo only here and is sent through UpdateSession.
                finalSettings.GridTypeInfo.AllQualify = true;
                var updated = await Client.UpdateSession(final.NewSessionId, finalSettings);
                Assert.True(updated.Success, updated.Error);

                // FirstHeatStarted is taken right after Restart, before heat 1 is timed, and the
                // notifications test measures its 8 s wait from it.
                await Restart();
                FirstHeatStarted = DateTime.UtcNow;
                // Crossings from 2 s after the green flag, so the kart's are past when usage is read.
                await Time(EventId, HeatIds[0], 3, 2);
                // The notification takes number 13's race-competitor id in heat 1, so it is looked
                // up there rather than taken from EventCompetitorIds.
                var raceCompetitor = (await Client.GetSessionCompetitors(HeatIds[0])).SessionCompetitors.Single(c => c.Number == "13");
                var notification = await Client.DriverNotification.AddDriverNotification(HeatIds[0], raceCompetitor.RaceCompetitorId, "13", "Pit now", DriverNotificationType.BlackFlag);
                Assert.True(notification.Success, notification.Error);
                // Heat 2 is timed without the start offset given to heat 1.
                await Time(EventId, HeatIds[1], 3);

                // The merge is calculated only after both heats are timed, so its summed points
                // cover both heats.
                var mergeResult = await Client.CalculateMergeResult(EventId, merge.NewMergeId, true, true, null);
                Assert.True(mergeResult.Success, mergeResult.Error);
                MergeResult = mergeResult.Result;
                // Both grid responses are stored without checks;
                // MergeResultGrid_HoldsTheQualifiedDrivers asserts on them.
                FinalGrid = await Client.CalculateGrid(EventId, new[] { final.NewSessionId });
                RegeneratedGrid = await Client.RegenerateGrid(final.NewSessionId);
            }

            /// <summary>
            /// Every session built here uses the fixture's track and point scheme and is scheduled
            /// for now; only the name, type and duration change.
            /// </summary>
            private UpdateSessionParams Session(string name, int sessionTypeId, string duration)
            {
                return new UpdateSessionParams
                {
                    SessionName = name, ScheduledStartTime = DateTime.Now, Duration = duration, TrackId = TrackId, SessionTypeId = sessionTypeId,
                    PointSchemeIds = new[] { PointSchemeId }
                };
            }
        }
    }
}

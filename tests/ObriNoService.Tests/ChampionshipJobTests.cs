/*
 * Tests championship scoring, printing and export, and manual score edits. The shared
 * ChampionshipRound fixture creates a two-round championship and an event with three competitors.
 * It adds a final tied to round 1 and the fixture's point scheme, times it, and polls until the
 * table holds scores. The first two tests read that table and print and export it. The other two
 * build their own two-driver championship through TwoDriverChampionship, so they leave the shared
 * table alone.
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
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// A championship for the class whose first round is a final scoring the club points scheme:
    /// once the final is timed and issued the service scores it into the championship table,
    /// which is then printed and exported as the championships screen does.
    /// </summary>
    public class ChampionshipJobTests : IClassFixture<ChampionshipJobTests.ChampionshipRound>
    {
        private readonly ChampionshipRound _round;

        public ChampionshipJobTests(ChampionshipRound round)
        {
            _round = round;
        }

        [Fact]
        public void ChampionshipTable_ScoresTheIssuedFinal()
        {
            var scores = _round.Table.Scores.OrderBy(s => s.Position).ToList();

            Assert.Equal(new[] { "11", "12", "13" }, scores.Select(s => s.CompetitorNumber));
            // With the point scheme from the base run, first to third place score 10, 8 and 6 from
            // the one final.
            Assert.Equal(new[] { 10.0, 8.0, 6.0 }, scores.Select(s => s.TotalScore));
            // Each competitor has exactly one score, and it comes from a session with code "F".
            Assert.All(scores, s => Assert.Equal("F", Assert.Single(s.Scores).SessionTypeCode));
        }

        [Fact]
        public async Task ChampionshipTableReportAndExcelExport_AreWritten()
        {
            var printed = await _round.Client.Reports.PrintChampionshipTable(_round.ChampionshipId, false, ReportOutput.Pdf, new[] { Tuple.Create(string.Empty, 1) });
            var exported = await _round.Client.ExportChampionshipTableToExcel(_round.ChampionshipId, false);

            Assert.True(printed.Success, printed.Error);
            // The report comes back gzipped, so it is unpacked before the PDF header is checked.
            using var pdf = new GZipStream(new MemoryStream(Assert.Single(printed.ReportFiles).Data), CompressionMode.Decompress);
            Assert.Equal("%PDF", new StreamReader(pdf).ReadLine().Substring(0, 4));
            Assert.True(exported.Success, exported.Error);
            // The export is named after the class, "Senior", followed by " Table.xls".
            var workbook = File.ReadAllBytes(Path.Combine(exported.FilePath, "Senior Table.xls"));
            // Checks only the workbook's leading signature bytes, not what the workbook contains.
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, workbook.Take(4));
        }

        [Fact]
        public async Task MergingAScoredCompetitorIntoOneWithoutScores_KeepsTheScores()
        {
            var (championshipId, keep, remove) = await TwoDriverChampionship("Merge Championship");
            // Only the competitor about to be removed gets a score, 10 points, so a merge that
            // moved nothing would leave the table with no points.
            Assert.True((await _round.Client.SetChampionshipTableRaceScore(championshipId, remove, "F", 1, 1, 10)).Success);

            var merged = await _round.Client.MergeCompetitor(championshipId, keep, remove);

            Assert.True(merged.Success, merged.Error);
            var table = (await _round.Client.GetChampionshipTable(championshipId, true)).Table;
            // One row remains, carrying the removed competitor's 10 points.
            Assert.Equal(10.0, Assert.Single(table.Scores).TotalScore);
            Assert.Equal(keep, table.Scores[0].CompetitorId);
        }

        [Fact]
        public async Task ScoreForAnUnknownCompetitor_IsRefused_AndTheTableStillLoads()
        {
            var (championshipId, keep, _) = await TwoDriverChampionship("Manual Championship");
            Assert.True((await _round.Client.SetChampionshipTableRaceScore(championshipId, keep, "F", 1, 1, 10)).Success);

            // 999999 is an id no competitor in this championship has; both the race-score and the
            // round-score paths are tried with it.
            var raceScore = await _round.Client.SetChampionshipTableRaceScore(championshipId, 999999, "F", 1, 1, 8);
            var roundScore = await _round.Client.SetChampionshipTableRoundScore(championshipId, 999999, 1, 8);

            Assert.False(raceScore.Success);
            Assert.False(roundScore.Success);
            var table = await _round.Client.GetChampionshipTable(championshipId, false);
            Assert.True(table.Success, table.Error);
            // The refused scores leave the table as it was: one row with 10 points.
            Assert.Equal(10.0, Assert.Single(table.Table.Scores).TotalScore);
        }

        /// <summary>
        /// Creates a separate two-round championship on the fixture's class with two drivers. It
        /// returns their ids ordered by number, so "21" is first and "22" second.
        /// </summary>
        private async Task<(int ChampionshipId, int First, int Second)> TwoDriverChampionship(string name)
        {
            Assert.True((await _round.Client.AddChampionship(_round.RaceClassId, name, numberOfRounds: 2, finalsPerRound: 1)).Success);
            var championshipId = (await _round.Client.GetChampionships(false)).Championships.Single(c => c.ChampionshipName == name).ChampionshipId;
            Assert.True((await _round.Client.AddChampionshipCompetitors(championshipId, new[]
            {
                new AddChampionshipCompetitorsInfo { Number = "21", Name = "Kim Keep" },
                new AddChampionshipCompetitorsInfo { Number = "22", Name = "Ray Remove" }
            })).Success);
            var competitors = (await _round.Client.GetChampionshipCompetitors(championshipId)).Competitors.OrderBy(c => c.Number).ToList();
            return (championshipId, competitors[0].CompetitorId, competitors[1].CompetitorId);
        }

        public sealed class ChampionshipRound : TimedServiceRun
        {
            public int ChampionshipId { get; private set; }
            public ChampionshipTableInfo Table { get; private set; }

            protected override async Task Arrange()
            {
                // Single() on the next line relies on this being the only championship when the
                // fixture is arranged.
                Assert.True((await Client.AddChampionship(RaceClassId, "Club Championship", numberOfRounds: 2, finalsPerRound: 1)).Success);
                ChampionshipId = (await Client.GetChampionships(false)).Championships.Single().ChampionshipId;
                var (eventId, competitorIds) = await CreateEvent("Round 1", 3, ChampionshipId);
                // Session type 7 is the type these tests treat as the final; round 1 and the
                // fixture's point scheme tie it to the championship.
                var final = await Client.AddSession(eventId, new UpdateSessionParams
                {
                    SessionName = "Final", ScheduledStartTime = DateTime.Now, Duration = "3L", TrackId = TrackId, SessionTypeId = 7,
                    ChampRound = 1, ChampPointSchemeIds = new[] { PointSchemeId }, ChampionshipSessionType = ChampionshipSessionType.Final
                });
                Assert.True(final.Success, final.Error);
                Assert.True((await Client.AddCompetitorsToSession(eventId, final.NewSessionId, competitorIds)).Success);

                await Restart();
                // Times the final over three laps once the service has restarted.
                await Time(eventId, final.NewSessionId, 3);

                // The table is worked out a few seconds after the result is issued.
                for (var attempt = 0; attempt < 30 && (Table?.Scores ?? new CompetitorChampScoresInfo[0]).All(s => s.TotalScore == 0); attempt++)
                {
                    // Retries once a second, up to 30 times, while the table is null or every
                    // total is still zero. If it never fills, Table keeps the last table read and
                    // the score assertions fail.
                    await Task.Delay(1000);
                    Table = (await Client.GetChampionshipTable(ChampionshipId, true)).Table;
                }
            }
        }
    }
}

/*
 * Tests the random heat grid wizard flow from generation through to the final's grid. The shared
 * HeatEvent fixture creates a six-driver event and fills in the wizard settings. It generates and
 * saves the grids twice, so the second save overwrites the first, and it records the grids from
 * each round by session name. It then restarts the service, times every heat, works out the merge
 * and calculates the final's grid. The tests only read what the fixture recorded, apart from the
 * stored grids they fetch again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// A heat event made with the random heat grid wizard as the desktop client drives it: six
    /// drivers, two heats each of at most four, a merge adding up their heat points and a final
    /// gridded on the merge. The grids are generated, saved, generated again and saved over the
    /// first ones; then the heats are timed, the merge worked out and the final's grid calculated.
    /// </summary>
    public class HeatGridJobTests : IClassFixture<HeatGridJobTests.HeatEvent>
    {
        private readonly HeatEvent _event;

        public HeatGridJobTests(HeatEvent heatEvent)
        {
            _event = heatEvent;
        }

        [Fact]
        public async Task SavedWizardGrids_AreTheHeatsGrids()
        {
            // Session type 4 marks the heats.
            var heats = _event.Sessions.Where(s => s.SessionTypeId == 4).ToList();

            // The recorded grid names and the heat sessions must match one for one, so the second
            // save replaced the first round's heats rather than adding to them.
            Assert.Equal(_event.RegeneratedGrids.Keys.OrderBy(n => n), heats.Select(h => h.Name).OrderBy(n => n));
            foreach (var heat in heats)
            {
                Assert.Equal(_event.RegeneratedGrids[heat.Name], await _event.Grid(heat.Id));
            }

            // Each driver appears in exactly two heats, matching HeatsPerDriver = 2.
            Assert.All(_event.RegeneratedGrids.Values.SelectMany(g => g).GroupBy(n => n), driver => Assert.Equal(2, driver.Count()));
            Assert.Equal(6, _event.RegeneratedGrids.Values.SelectMany(g => g).Distinct().Count());
        }

        [Fact]
        public void MergeResult_AddsUpEachDriversHeatPoints()
        {
            // Adds up each driver's points across both heats, keyed by race number.
            var heatPoints = _event.HeatResults.SelectMany(r => r).GroupBy(r => r.Number).ToDictionary(g => g.Key, g => g.Sum(r => r.Points));

            Assert.Equal(6, _event.MergeResult.Length);
            Assert.All(_event.MergeResult, m => Assert.Equal(heatPoints[m.Number], m.OverallPoints));
            var byPosition = _event.MergeResult.OrderBy(m => m.Position).Select(m => m.OverallPoints).ToList();
            // Read in position order, the merge's points never go up.
            Assert.Equal(byPosition.OrderByDescending(p => p), byPosition);
            // The points must differ between drivers, or the ordering check above would prove
            // nothing.
            Assert.True(heatPoints.Values.Max() > heatPoints.Values.Min());
        }

        [Fact]
        public async Task FinalGrid_FollowsTheMergeResult()
        {
            var final = _event.Sessions.Single(s => s.SessionTypeId == 7);

            Assert.True(_event.FinalGrid.Success, _event.FinalGrid.Error);
            // The final's grid lists the drivers in merge position order.
            Assert.Equal(_event.MergeResult.OrderBy(m => m.Position).Select(m => m.Number), await _event.Grid(final.Id));
        }

        public sealed class HeatEvent : TimedServiceRun
        {
            /// <summary>
            /// Holds the grid from the latest generation round for each heat name; the second round
            /// overwrites the first round's entries.
            /// </summary>
            public Dictionary<string, string[]> RegeneratedGrids { get; } = new Dictionary<string, string[]>();
            public List<SessionListInfo> Sessions { get; private set; }
            public List<ConfirmedResultInfo[]> HeatResults { get; } = new List<ConfirmedResultInfo[]>();
            public MergeResultInfo[] MergeResult { get; private set; }
            public CalculateGridArgs.Response FinalGrid { get; private set; }

            protected override async Task Arrange()
            {
                var (eventId, _) = await CreateEvent("Heat Cup", 6);
                var groups = (await Client.GetHeatGroups(eventId)).Groupings.SelectMany(g => g.Groups).ToArray();
                var tiebreak = (await Client.GetMergeTiebreaks()).MergeTiebreaks.First();
                var loaded = await Client.GetHeatGridSettings(eventId, groups);
                Assert.True(loaded.Success, loaded.Error);
                var settings = loaded.Settings;
                // No practice, two heats per driver with at most four on each grid, so six drivers
                // fill three grid slots each time.
                settings.PracticeType = "No Practice";
                settings.HeatsPerDriver = 2;
                settings.MaxOnGrid = 4;
                settings.HeatDuration = "3L";
                settings.HeatGridPoints = new[] { PointSchemeId };
                settings.FinalDuration = "4L";
                settings.GridType = 5;
                settings.GroupOrder = groups.Select(g => g.Id).ToArray();
                // Ten automatic qualifiers is more than the six drivers, so all of them go through
                // to final A.
                settings.FinalsSettings = new[] { new RandomHeatGridFinal { FinalCode = "A", FinalName = "A", NumberOfAutoQualifiers = 10, ChampPoints = new int[0] } };
                settings.MergeSettings = new RandomHeatGridMergeSettings
                {
                    MergeTypeId = 4, // points (high-low)
                    MergeOption = MergeOptions.Sum,
                    MergeTiebreak1Id = tiebreak.MergeTiebreakId,
                    MergeApplication1 = MergeTiebreakApplication.Both
                };

                // Runs generate-and-save twice, so the second save has to replace grids that
                // already exist.
                for (var round = 0; round < 2; round++)
                {
                    var generated = await Client.GenerateRandomHeatGrids(eventId, groups, settings);
                    Assert.True(generated.Success, generated.Error);
                    var saved = await Client.CreateOrUpdateHeatGrids(eventId, groups, settings, generated.SessionGrids.Select(ToHeatGrid).ToArray());
                    Assert.True(saved.Success, saved.Error);
                    foreach (var grid in generated.SessionGrids)
                    {
                        RegeneratedGrids[grid.SessionName] = grid.Qualifications.OrderBy(q => q.Position).Select(q => q.CompetitorNumber).ToArray();
                    }
                }

                // Restarts the service before timing, as the other timed fixtures do.
                await Restart();
                Sessions = (await Client.GetEventSessionList(eventId)).Sessions.ToList();
                foreach (var heat in Sessions.Where(s => s.SessionTypeId == 4))
                {
                    // Times each heat over three laps and keeps its confirmed result for the
                    // points check.
                    HeatResults.Add(await Time(eventId, heat.Id, 3));
                }

                var merge = Sessions.Single(s => s.Type == SessionListTypeInfo.Merge);
                // Works out the merge result from the timed heats before the final's grid is
                // calculated from it.
                var mergeResult = await Client.CalculateMergeResult(eventId, merge.Id, true, true, null);
                Assert.True(mergeResult.Success, mergeResult.Error);
                MergeResult = mergeResult.Result;
                FinalGrid = await Client.CalculateGrid(eventId, new[] { Sessions.Single(s => s.SessionTypeId == 7).Id });
            }

            /// <summary>
            /// Copies each grid back field by field, with only the position and the two competitor
            /// ids kept for each qualification.
            /// </summary>
            private static HeatGridInfo ToHeatGrid(SessionGridInfo grid)
            {
                // As the wizard sends back the grids it was given.
                return new HeatGridInfo
                {
                    SessionId = grid.SessionId,
                    SessionName = grid.SessionName,
                    TrackName = grid.TrackName,
                    SessionTypeId = grid.SessionTypeId,
                    GridTypeId = grid.GridTypeId,
                    Duration = grid.Duration,
                    HeatPointsSchemeIds = grid.HeatPointsSchemeIds,
                    ChampPointsSchemeIds = grid.ChampPointsSchemeIds,
                    MaxInRace = grid.MaxInRace,
                    NumberOfQualifiers = grid.NumberOfQualifiers,
                    Qualifications = grid.Qualifications.Select(q => new HeatQualificationInfo { Position = q.Position, RaceCompetitorId = q.RaceCompetitorId, EventCompetitorId = q.EventCompetitorId }).ToArray()
                };
            }
        }
    }
}

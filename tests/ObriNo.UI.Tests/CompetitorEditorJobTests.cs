/*
 * Runs against the shared timing service fixture, using its own track and class codes. It builds
 * two rounds with the same class group and enters one driver in both by passing the first entry's
 * CompetitorId. It then opens the editor on round one's entry and changes round two's entry. Once
 * that change is announced, it checks that the editor still shows round one's entry and number.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.Modules.Events;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Notification;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The competitor editor of an open event: it shows one entry and keeps showing that entry
    /// while the same driver's entry in another round of the championship is changed.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class CompetitorEditorJobTests
    {
        private readonly ITimingServiceClient _client;

        public CompetitorEditorJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task OpenEntry_IsNotReplacedByTheDriversEntryInAnotherRound()
        {
            var track = await _client.AddTrack("RND", "Round Circuit", 900, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var raceClass = await _client.AddRaceClass("RDK", "Round Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var rounds = new int[2];
            // The rounds fall on consecutive days at 09:00, and each has one total-time group
            // holding the new class.
            for (var i = 0; i < 2; i++)
            {
                rounds[i] = (await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, $"Round {i + 1}", KartAssignmentType.Manual, false, DateTime.Today.AddDays(i).AddHours(9),
                    new[] { new ClassGroupInfo { Name = "Round", ClassCodes = "RDK", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = raceClass.RaceClassId } } } })).NewEventId;
            }
            var first = (await _client.AddCompetitor(rounds[0], raceClass.RaceClassId, "Ann Lee", number: "7")).EventCompetitorId.Value;
            var entry = (await _client.GetCompetitor(first)).Competitor;
            // Reusing entry.CompetitorId makes the round-two entry the same driver, not a new one
            // with the same name.
            var second = (await _client.AddCompetitor(rounds[1], raceClass.RaceClassId, "Ann Lee", number: "7", competitorId: entry.CompetitorId)).EventCompetitorId.Value;
            // The callbacks do nothing and the list lookup returns an empty array, so only the
            // editor's own reaction to service updates is exercised.
            var editor = new CompetitorDetailViewModel(_client, c => Task.CompletedTask, c => Task.CompletedTask, c => Task.CompletedTask, (id, name) => new CompetitorListViewModel[0]);
            editor.Initialize((await _client.GetEventSettings(rounds[0])).EventSettings, entry, new ChampionshipViewModel(), new CompetitorGroupInfo[0], false);
            await ((IActivate)editor).ActivateAsync(CancellationToken.None);
            var heard = new TaskCompletionSource<CompetitorUpdated>();
            // The subscription is made after the editor is active, and the first update heard
            // wins, because TrySetResult ignores later ones.
            using var updates = _client.CompetitorUpdated.Subscribe(u => heard.TrySetResult(u));

            await _client.UpdateCompetitor(rounds[1], second, "Ann Lee", newNumber: "17");
            // Waiting for the announcement about round two's entry means the service has sent the
            // change before the editor is checked, and WaitAsync throws after ten seconds.
            Assert.Equal(second, (await heard.Task.WaitAsync(TimeSpan.FromSeconds(10))).Competitor.EventCompetitorId);

            Assert.Equal((first, "7"), (editor.EventCompetitorId, editor.Number));
        }
    }
}

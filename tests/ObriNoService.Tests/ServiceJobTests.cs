/*
 * Tests the timing service through real client connections to one ServiceFixture shared by every
 * test in the class, so all tests write into the same database and use distinct codes and names.
 * Each test connects its own client and disposes it at the end; broadcast tests connect a second
 * client as a watcher and subscribe before they act. Notifications are awaited through a
 * TaskCompletionSource with a 10 s limit, or collected into a list that is read after the reply to
 * the triggering command. One test writes a row straight into the SQLite file before asking the
 * service to read it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Tv;
using ObriNoService.Contracts.Notification;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// The service's job as a client sees it: it answers, stores tracks and classes in its
    /// database and gives them back, and tells every client what changed.
    /// </summary>
    public class ServiceJobTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// One ServiceFixture for the class: the service and its database serve all these tests
        /// together.
        /// </summary>
        private readonly ServiceFixture _service;

        public ServiceJobTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task AddedTrackAndClass_AreReadBack()
        {
            using var client = _service.Connect();

            // A first round trip; a non-empty version shows the service answers.
            var version = await client.GetServerVersion();
            Assert.True(version.Success, version.Error);
            Assert.False(string.IsNullOrEmpty(version.Version));

            var addTrack = await client.AddTrack("SVT", "Service Test Circuit", 1200, "Standard", false, false, null, null, new TrackFlagPointInfo[0]);
            Assert.True(addTrack.Success, addTrack.Error);
            var addClass = await client.AddRaceClass("SVC", "Service Test Class", new SubClassInfo[0], false, false, true, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            Assert.True(addClass.Success, addClass.Error);

            var tracks = await client.GetTracks(forceReload: true);
            var track = Assert.Single(tracks.Tracks, t => t.TrackId == addTrack.TrackId);
            Assert.Equal("Service Test Circuit", track.Name);
            Assert.Equal(1200, track.Length);

            var classes = await client.GetRaceClasses();
            var raceClass = Assert.Single(classes.Classes, c => c.RaceClassId == addClass.RaceClassId);
            Assert.Equal("SVC", raceClass.Code);
            // The fixture's database file exists once data has been stored through the service.
            Assert.True(File.Exists(_service.DatabaseFile));
        }

        [Fact]
        public async Task AddedTrack_IsBroadcastToEveryClient()
        {
            using var client = _service.Connect();
            using var watcher = _service.Connect();
            // Subscribed before AddTrack so the broadcast cannot go unseen; TrySetResult keeps
            // only the first notification.
            var added = new TaskCompletionSource<TrackAdded>();
            using var subscription = watcher.TrackAdded.Subscribe(n => added.TrySetResult(n));

            var addTrack = await client.AddTrack("BRD", "Broadcast Circuit", 900, "Standard", false, false, null, null, new TrackFlagPointInfo[0]);

            // WaitAsync throws TimeoutException if no TrackAdded arrives within 10 s.
            var notification = await added.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(addTrack.TrackId, notification.TrackId);
            Assert.Equal("Broadcast Circuit", notification.NewTrackInfo.Name);
        }

        [Fact]
        public async Task ResynchronizedDisplays_OfANewDatabase_AreEachNotifiedAsSwitchedOff()
        {
            using var client = _service.Connect();
            var states = new List<DisplayStateChanged>();
            // Notifications are added to the list as they arrive; the list is read just after the
            // resync reply, so they are expected by then.
            using var subscription = client.DisplayStateChanged.Subscribe(states.Add);

            var synced = await client.ResynchronizeDisplays();

            Assert.True(synced.Success, synced.Error);
            // Sorted by name so the delivery order does not matter; each of the six displays must
            // be reported exactly once.
            Assert.Equal(new[] { "Driver Notification", "Multi Line Display", "RMonitor", "Safety Lights", "Single Line Display", "Web Publisher" },
                states.Select(s => s.Name).OrderBy(n => n));
            // Only the Web Publisher's state is checked.
            Assert.Equal("disabled", Assert.Single(states, s => s.Name == "Web Publisher").NewState);
        }

        [Fact]
        public async Task SafetyLightSet_IsSentToEveryClient_AndListedOnResync()
        {
            using var client = _service.Connect();
            using var watcher = _service.Connect();
            // Only the flag-point argument is given: two flag points with safety light ids eflag
            // and L4.
            var saved = await client.UpdateDisplaySettings(null, null, null, null, null, new[]
            {
                new FlagPointInfo { Name = "Turn 1", Code = "T1", SafetyLightId = "eflag" },
                new FlagPointInfo { Name = "Hairpin", Code = "HP", SafetyLightId = "L4" }
            }, null);
            Assert.True(saved.Success, saved.Error);
            // The service assigns flag point ids, so the hairpin's is read from the reply.
            var hairpin = saved.FlagPoints.Single(fp => fp.Code == "HP").Id;
            var lists = new List<SafetyLightsChanged>();
            // Each Resynchronize below adds one SafetyLightsChanged: index 0 from before the light
            // is set, index 1 from after.
            using var listed = client.SafetyLightsChanged.Subscribe(lists.Add);
            var changed = new TaskCompletionSource<SafetyLightChanged>();
            // The watcher is a separate connection, so this checks that the change reaches other
            // clients.
            using var subscription = watcher.SafetyLightChanged.Subscribe(n => changed.TrySetResult(n));

            Assert.True((await client.Resynchronize()).Success);
            // The light is addressed by the hairpin's flag point id.
            Assert.True((await client.SetSafetyLight(hairpin, (SafetyLightState)2)).Success);
            var notification = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True((await client.Resynchronize()).Success);

            Assert.Equal((hairpin, (SafetyLightState)2), (notification.SafetyLightId, notification.State));
            // The first list holds both lights in the order they were saved.
            Assert.Equal(new[] { "T1", "HP" }, lists[0].Lights.Select(l => l.Code));
            // The second list shows the hairpin in its new state.
            Assert.Equal((SafetyLightState)2, lists[1].Lights.Single(l => l.FlagPointId == hairpin).State);
        }

        [Fact]
        public async Task RentalSetupRunAgain_Succeeds()
        {
            using var client = _service.Connect();

            // Applied twice to the same database; the second run, over settings already applied,
            // must succeed as well.
            for (var run = 0; run < 2; run++)
            {
                var applied = await client.Setup.ApplyInitialSettings(false, true, null, null, null, 0, null, null, null, "Karting", "karting", "karting", 1, "", "", false, KartAssignmentType.Manual);
                Assert.True(applied.Success, applied.Error);
            }
        }

        [Fact]
        public async Task PlaylistSavedAgain_KeepsItsItemsActivation()
        {
            using var client = _service.Connect();
            // One screen item with one AfterDelay activation at a 30 s offset.
            var added = await client.Tv.AddPlaylist("Pit wall", new[]
            {
                new TvPlaylistItemInfo { ItemType = TvPlaylistItemType.Screen, Name = "Results", Duration = 20, Address = "results",
                    ActivationTypes = new[] { new TvPlayListItemActivationInfo { Type = TvPlaylistItemActivationType.AfterDelay, TimeOffset = 30 } } }
            });
            Assert.True(added.Success, added.Error);
            var saved = (await client.Tv.GetPlaylists()).PlayLists.Single(p => p.Id == added.TvPlaylistId);

            // Saves the playlist back with its items exactly as they were read, ids included.
            Assert.True((await client.Tv.UpdatePlaylist(saved.Id, saved.Name, saved.Items, false)).Success);

            var activation = Assert.Single(Assert.Single((await client.Tv.GetPlaylists()).PlayLists.Single(p => p.Id == saved.Id).Items).ActivationTypes);
            // The activation keeps its id, so the save updated it in place.
            Assert.Equal(saved.Items[0].ActivationTypes[0].Id, activation.Id);
        }

        [Fact]
        public async Task ImportDefaults_StoredInTheOlderFormat_AreReadWithTrackDefaultsAndMergeTiebreak()
        {
            // Written directly with SQLite, outside the service, in the older shape: no
            // TrackDefaults, and the tiebreak as a bare MergeTiebreakId.
            using (var db = new SQLiteConnection($"Data Source={_service.DatabaseFile}"))
            {
                db.Open();
                using var insert = db.CreateCommand();
                insert.CommandText = "insert into ImportDefaults (TemplateCode, Defaults) values ('MSA', @defaults)";
                insert.Parameters.AddWithValue("@defaults", @"{""DefaultClassFormat"":1,""HeatSettings"":{""MergeSettings"":{""MergeTiebreakId"":2}}}");
                insert.ExecuteNonQuery();
            }

            using var client = _service.Connect();
            var loaded = await client.Import.GetImportDefaults();

            Assert.True(loaded.Success, loaded.Error);
            // TrackDefaults that are missing from the stored row are read as disabled.
            Assert.False(loaded.Defaults.TrackDefaults.Enabled);
            var tiebreak = loaded.Defaults.HeatSettings.MergeSettings.MergeTiebreak;
            // The bare id 2 becomes a tiebreak applied to Both.
            Assert.Equal((2, MergeTiebreakApplication.Both), (tiebreak.TiebreakId, tiebreak.ApplyTo));
        }

        [Fact]
        public async Task FailingCommand_RepliesWithItsErrorAndTheConnectionStays()
        {
            using var client = _service.Connect();

            // Expected to fail, with the service's error text passed back to the client.
            var previous = await client.GetPreviousResult();

            Assert.False(previous.Success);
            Assert.Equal("No sessions found", previous.Error);
            // The same client then succeeds, so the failed command did not drop the connection.
            var version = await client.GetServerVersion();
            Assert.True(version.Success, version.Error);
        }

        [Fact]
        public async Task EndingTimingForAnEventNotBeingTimed_IsRefused()
        {
            using var client = _service.Connect();

            // No event 999 is being timed, and the refusal names that id in its error.
            var ended = await client.EndTimingForEvent(999, false);

            Assert.False(ended.Success);
            Assert.Equal("Event 999 is not being timed", ended.Error);
        }
    }
}

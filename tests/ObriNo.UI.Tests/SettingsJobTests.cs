/*
 * Exercises the desktop settings pages against the shared in-process timing service, without WPF.
 * A small Windsor container supplies the client and transient details screens through a service
 * locator. This lets list pages open a fresh details screen on each add. Each test drives a page
 * or details screen the way the user would and awaits its asynchronous loads with Until. It then
 * reads the stored record back through the real client, or checks the error text the page shows.
 * Failing calls come from CallFails wrapping the client for one named method.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Caliburn.Micro;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Maintenance;
using ObriNo.UI.Modules.Settings.Penalties;
using ObriNo.UI.Modules.Settings.Promoters;
using ObriNo.UI.Modules.Settings.Tracks;
using ObriNo.UI.Modules.Tv.TvConfig;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Tv;
using Xunit;
using static ObriNo.UI.Tests.TimingServiceCollection;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The settings pages as the user works them: open the page, press add, fill in the details
    /// screen it opens, save, and see the new entry listed; the service then holds it. A save that
    /// fails shows why on the page (penalty scheme, fuel laps, TV screen), and a penalty scheme that
    /// fails to load is not saved blank over the stored one.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class SettingsJobTests
    {
        /// <summary>
        /// The client the collection fixture connected; every page here talks to the same service
        /// instance.
        /// </summary>
        private readonly ITimingServiceClient _client;
        private readonly IServiceLocator _serviceLocator;

        public SettingsJobTests(ServiceFixture service)
        {
            _client = service.Client;

            // What the client's bootstrapper registers for these pages, without the WPF dispatcher.
            var container = new WindsorContainer();
            // The details screens take the client as a dependency, so it is registered as the
            // fixture's instance.
            container.Register(Component.For<ITimingServiceClient>().Instance(_client));
            // Transient, so each press of add resolves a new details screen rather than reusing an
            // earlier one.
            container.Register(Component.For<TrackDetailsViewModel>().LifestyleTransient());
            container.Register(Component.For<PromoterDetailsViewModel>().LifestyleTransient());
            // The list pages are given this locator and resolve their details screens through it.
            _serviceLocator = new WindsorServiceLocator(container);
        }

        [Fact]
        public async Task AddedTrack_IsSavedAndListed()
        {
            // The wrapper over Rx's ImmediateScheduler runs dispatched work at once on the calling
            // thread, replacing the WPF dispatcher.
            var settings = new TrackSettingsViewModel(_client, _serviceLocator, new DispatchedSchedulerWrapper(ImmediateScheduler.Instance));
            await ScreenExtensions.TryActivateAsync(settings);

            settings.AddTrack();
            var details = settings.ActiveItem;
            // The new track screen loads asynchronously; IsNew together with an empty circuit map
            // marks it as ready for input.
            await Until(() => details.IsNew && details.CircuitMap == string.Empty, "the new track screen to load");
            details.Code = "UIT";
            details.TrackName = "Desktop Test Circuit";
            details.Length = 1150;
            // Index 2 of the grid type list is the type the final assertion reads back as "3x2L".
            details.SelectedGridType = details.GridTypes[2];
            // Typed as "35.5", the minimum laptime is expected back from the service as "35.500".
            details.MinimumLaptime = "35.5";
            Assert.True(details.CanSave);
            details.Save();

            // The list is refreshed asynchronously after the save, so the test waits until the new
            // entry appears before reading its id.
            await Until(() => settings.Tracks.ToList().Any(t => t.TrackName == "Desktop Test Circuit"), "the saved track to be listed");
            var listed = settings.Tracks.Single(t => t.TrackName == "Desktop Test Circuit");
            var saved = await _client.GetTrack(listed.TrackId);
            Assert.True(saved.Success, saved.Error);
            Assert.Equal(("UIT", 1150, "3x2L", "35.500"), (saved.Track.Code, saved.Track.Length, saved.Track.GridType, saved.Track.MinimumLaptime?.ToString()));
        }

        [Fact]
        public async Task AddedTrack_SavedAgain_IsUpdatedNotAddedTwice()
        {
            // Id 0 opens the details screen for a new track, which is why IsNew is awaited.
            var details = new TrackDetailsViewModel(0, _client);
            await ScreenExtensions.TryActivateAsync(details);
            await Until(() => details.IsNew && details.CircuitMap == string.Empty, "the new track screen to load");
            details.Code = "UIR";
            details.TrackName = "Desktop Resave Circuit";
            details.Length = 900;
            details.SelectedGridType = details.GridTypes[0];
            details.Save();
            // After the first save the screen reloads as the stored track, so the second save must
            // update that record.
            await Until(() => !details.IsNew, "the added track to load");
            details.Length = 950;
            details.Save();

            // The predicate blocks on the call's Result, because Until takes a synchronous
            // condition.
            await Until(() => _client.GetTracks(true).Result.Tracks.Any(t => t.Name == "Desktop Resave Circuit" && t.Length == 950), "the second save");
            // Exactly one track with the name proves the second save updated the record rather
            // than adding another.
            Assert.Single((await _client.GetTracks(true)).Tracks, t => t.Name == "Desktop Resave Circuit");
        }

        [Fact]
        public async Task AddedPromoter_IsSavedWithItsOfficialAndListed()
        {
            var settings = new PromoterSettingsViewModel(_client, _serviceLocator, new DispatchedSchedulerWrapper(ImmediateScheduler.Instance));
            await ScreenExtensions.TryActivateAsync(settings);

            settings.AddPromoter();
            var details = settings.ActiveItem;
            details.Name = "Desktop Test Karting";
            details.Email = "race@example.org";
            details.AddOfficial();
            details.Officials[0].OfficialName = "Clerk of the Course";
            Assert.True(details.CanSave);
            // Unlike the track screen, the promoter save is awaited, so its error message is final
            // on the next line.
            await details.Save();

            Assert.Null(details.ErrorMessage);
            await Until(() => settings.Promoters.ToList().Any(p => p.Name == "Desktop Test Karting"), "the saved promoter to be listed");
            var saved = await _client.GetPromoter(settings.Promoters.Single(p => p.Name == "Desktop Test Karting").PromoterId);
            Assert.Equal("race@example.org", saved.Promoter.Email);
            // Assert.Single both checks that exactly one official was stored and returns it for
            // the name check.
            Assert.Equal("Clerk of the Course", Assert.Single(saved.Promoter.Officials).Name);
        }

        [Fact]
        public async Task RenamedArchivedPenaltyScheme_StaysArchived()
        {
            var id = (await _client.AddPenaltyScheme(new PenaltySchemeInfo { Name = "Old Club Penalties", Templates = new PenaltyTemplateInfo[0] })).NewPenaltySchemeId;
            // A new scheme is archived through an update, giving the stored state the rename must
            // keep.
            await _client.UpdatePenaltyScheme(new PenaltySchemeInfo { PenaltySchemeId = id, Name = "Old Club Penalties", Archived = true, Templates = new PenaltyTemplateInfo[0] });

            var scheme = new PenaltySchemeViewModel(id, _client);
            await ScreenExtensions.TryActivateAsync(scheme);
            await Until(() => scheme.PenaltySchemeName == "Old Club Penalties", "the scheme to load");
            scheme.PenaltySchemeName = "Older Club Penalties";
            await scheme.Save();

            var saved = (await _client.GetPenaltyScheme(id)).Scheme;
            // The name changes while Archived stays true, so the screen's save carries over the
            // loaded archive flag.
            Assert.Equal(("Older Club Penalties", true), (saved.Name, saved.Archived));
        }

        [Fact]
        public async Task PenaltySchemeThatFailsToLoad_IsNotSavedBlankOverTheStoredOne()
        {
            var type = (await _client.GetPenaltyTypes()).PenaltyTypes.First();
            var id = (await _client.AddPenaltyScheme(new PenaltySchemeInfo { Name = "Kept Penalties", Templates = new[]
            {
                new PenaltyTemplateInfo { Name = "Jump start", Comment = "Jumped the start", Sequence = 1, PenaltyType = type, PenaltyValue = 5 }
            } })).NewPenaltySchemeId;

            // Only GetPenaltyScheme fails, so the screen cannot load the stored templates but can
            // still save.
            var scheme = new PenaltySchemeViewModel(id, CallFails.Create(_client, nameof(ITimingServiceClient.GetPenaltyScheme)));
            await ScreenExtensions.TryActivateAsync(scheme);
            await Until(() => scheme.ErrorMessage != null, "the failed load to show");
            scheme.PenaltySchemeName = "Kept Penalties";
            await scheme.Save();

            // The stored scheme still has its single template, so the screen did not save its
            // empty template list over it.
            Assert.Single((await _client.GetPenaltyScheme(id)).Scheme.Templates);
        }

        [Fact]
        public async Task PenaltySchemeSaveThatFails_IsShown()
        {
            // Id 0 opens a new scheme, so saving calls AddPenaltyScheme, the one method made to
            // fail.
            var scheme = new PenaltySchemeViewModel(0, CallFails.Create(_client, nameof(ITimingServiceClient.AddPenaltyScheme)));
            await ScreenExtensions.TryActivateAsync(scheme);
            await Until(() => scheme.PenaltySchemeName == string.Empty, "the new scheme to load");
            scheme.PenaltySchemeName = "Unsaved Penalties";
            await scheme.Save();

            // The page's prefix is followed by the failure's message.
            Assert.Equal("Unable to save penalty scheme, Operation timed out", scheme.ErrorMessage);
        }

        [Fact]
        public async Task FuelLapsSaveThatFails_IsShown()
        {
            // The three trailing dependencies are passed as null; the steps below only load and
            // save fuel laps.
            var settings = new MaintenanceSettingsViewModel(CallFails.Create(_client, nameof(ITimingServiceClient.UpdateKartMaintenanceSettings)),
                new DispatchedSchedulerWrapper(ImmediateScheduler.Instance), new ReactiveMessenger(), null, null, null);
            await ScreenExtensions.TryActivateAsync(settings);
            // An empty service item code marks the settings as loaded, so the change below is not
            // overwritten by the load.
            await Until(() => settings.ServiceItemCode == "", "the settings to load");
            settings.FuelLapsPerTank += 1;

            // The page saves a second after a change.
            await Until(() => settings.ErrorMessage != null, "the failed save to show");
            Assert.Equal("Unable to save fuel laps per tank, Operation timed out", settings.ErrorMessage);
        }

        [Fact]
        public async Task TvSaveThatFails_IsShown()
        {
            // A screen the service no longer holds.
            var tv = new TvDetailViewModel(_client)
            {
                Tv = new TvViewModel { Id = int.MaxValue },
                FriendlyName = "Pit Lane",
                SelectedPlayList = new TvPlaylistInfo { Id = 1, Name = "Results" }
            };
            await tv.Save();

            // Only the start of the message is fixed; the rest depends on the service's error
            // text.
            Assert.StartsWith("The TV could not be saved: TvConfig", tv.Error);
        }

        [Fact]
        public async Task TypedTimingName_SurvivesAReloadBeforeItIsSaved()
        {
            var settings = new TimingSettings(_client, NullLogger.Instance);
            await settings.Load();
            // The subscription is made before the name is typed, and ToTask captures the first
            // TimingName change even if it arrives before the await.
            var saved = _client.TimingSettingChanged.FirstAsync(x => x.SettingKey == TimingSettingKey.TimingName).ToTask();
            settings.TimingName = "Desktop Timing";
            // Another setting's save reloads the settings while the typed name waits for its save.
            await settings.Load();

            // The reload must keep the typed name rather than replace it with the stored value.
            Assert.Equal("Desktop Timing", settings.TimingName);
            // The service must still receive the typed name; the wait is capped at ten seconds.
            Assert.Equal("Desktop Timing", (await saved.WaitAsync(TimeSpan.FromSeconds(10))).NewSettingValue);
        }
    }
}

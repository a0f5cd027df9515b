/*
 * Runs timing control work against the shared in-process timing service. Each test first creates
 * its own track, class, event, race session and one driver through the client. Control builds the
 * Windsor registrations for the timing control and its panels, and the first-start test reuses
 * them. One test resolves the control, moves the service to the session, and presses start and
 * then the chequered flag. The second drives the session through the client and times a passing
 * through the service's simulated decoder. States from TimingStateChanged are gathered in a queue
 * that the Until conditions inspect.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.TimingControl;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Xunit;
using static ObriNo.UI.Tests.TimingServiceCollection;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// Running a race from the timing control the module host shows: a session is timed, the user
    /// presses start and then the chequered flag, and the service runs the session and ends it.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class TimingControlJobTests
    {
        /// <summary>
        /// The fixture's connected client, shared by every test in the collection.
        /// </summary>
        private readonly ITimingServiceClient _client;

        public TimingControlJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        /// <summary>
        /// The control and its panels as the bootstrapper's namespace scans register them. No key
        /// handler can be made without WPF's Key (WindowsBase of the WPF runtime), so it gets none.
        /// </summary>
        public static IRegistration Control() =>
            Classes.From(typeof(TimingControlViewModel), typeof(EFlagControlViewModel), typeof(SafetyFlagsStatusViewModel), typeof(EflagTextFlyoutViewModel),
                typeof(PrintOptionsFlyoutViewModel)).Pick().WithServiceDefaultInterfaces()
                .ConfigureFor<TimingControlViewModel>(c => c.DependsOn(Dependency.OnValue<IKeyHandler>(null)));

        [Fact]
        public async Task StartedRace_RunsAndEndsOnTheChequeredFlag()
        {
            // Each test uses its own codes and names, so its track, class and event do not clash
            // with other tests on the same service.
            var track = await _client.AddTrack("TCT", "Control Circuit", 1000, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var raceClass = await _client.AddRaceClass("TC", "Control Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Control Cup", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9),
                new[] { new ClassGroupInfo { Name = "Control", ClassCodes = "TC", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = raceClass.RaceClassId } } } });
            var race = await _client.AddSession(created.NewEventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Now, Duration = "10m",
                TrackId = track.TrackId, SessionTypeId = (int)SessionType.Race });
            // The driver's personal transponder number is the one the service times this driver
            // by.
            var driver = await _client.AddCompetitor(created.NewEventId, raceClass.RaceClassId, "Dee Driver", number: "7", personalTx: 7007);
            // The session needs a competitor before it can be run.
            Assert.True((await _client.AddCompetitorsToSession(created.NewEventId, race.NewSessionId, new[] { driver.EventCompetitorId.Value })).Success);

            // Registers what the control resolves, with the immediate scheduler replacing the WPF
            // dispatcher.
            var container = new WindsorContainer();
            container.Register(
                Component.For<ITimingServiceClient>().Instance(_client),
                Component.For<ILogger>().Instance(NullLogger.Instance),
                Component.For<IDispatcherScheduler>().Instance(new DispatchedSchedulerWrapper(ImmediateScheduler.Instance)),
                Component.For<IMessenger>().ImplementedBy<ReactiveMessenger>(),
                Component.For<ITimingSettings>().ImplementedBy<TimingSettings>(),
                Component.For<ISystemSettings>().ImplementedBy<SystemSettings>(),
                Component.For<IDialog>().ImplementedBy<Dialog>(),
                Control());
            var control = (TimingControlViewModel)container.Resolve<ITimingControlViewModel>();
            // A concurrent queue, because the subscription enqueues states as they arrive while
            // the test's conditions read the queue.
            var states = new ConcurrentQueue<TimingState>();
            // No session filter is applied here, so states from any session enter the queue, as
            // the end check below allows for.
            using var stateChanges = _client.TimingStateChanged.Where(s => s != null).Subscribe(s => states.Enqueue(s.TimingState));

            // Activated as the module host activates it: OnInitialize subscribes it to the service;
            // OnActivate then fails here only because its F-key handlers name WPF's Key.
            await Record.ExceptionAsync(() => ScreenExtensions.TryActivateAsync(control));
            // Making the race the current session lets the control pick it up through its
            // subscription.
            var changed = await _client.ChangeSession(created.NewEventId, race.NewSessionId);
            Assert.True(changed.Success, changed.Error);
            // The control must both show this session and allow starting it before start is
            // pressed.
            await Until(() => control.CurrentSession?.SessionId == race.NewSessionId && control.CanStartSession, "the control to take the session");
            await control.StartSession();
            await Until(() => states.Contains(TimingState.Running) && control.CanChequredFlag, "the race to run");
            await control.ChequredFlag();
            // Only an Ended that follows a Running counts. With queued states Ended, Running,
            // Ended, SkipWhile drops the first Ended and finds the second, so an earlier session's
            // end cannot pass the check.
            await Until(() => states.SkipWhile(s => s != TimingState.Running).Contains(TimingState.Ended), "the race to end");
        }

        [Fact]
        public async Task RunningRace_PassingOrderKeepsItsPassingsWhenTheSessionIsResent()
        {
            var track = await _client.AddTrack("TPO", "Passing Circuit", 1000, "3x2L", false, false, null, null, new TrackFlagPointInfo[0]);
            var promoter = (await _client.GetPromoters()).Promoters.Single(p => p.IsDefault);
            var raceClass = await _client.AddRaceClass("TP", "Passing Karts", new SubClassInfo[0], false, false, false, false,
                TimeStamp.Precision.Thousandths, false, 0, "#000000", "#FFFFFF", "#FFFF00", "#000000");
            var created = await _client.CreateEmptyEvent(track.TrackId, promoter.PromoterId, "Passing Cup", KartAssignmentType.Manual, false, DateTime.Today.AddHours(9),
                new[] { new ClassGroupInfo { Name = "Passing", ClassCodes = "TP", Format = ClassGroupFormatInfo.TotalTime, Classes = new[] { new RaceClassSelectionDto { RaceClassId = raceClass.RaceClassId } } } });
            var race = await _client.AddSession(created.NewEventId, new UpdateSessionParams { SessionName = "Final", ScheduledStartTime = DateTime.Now, Duration = "10m",
                TrackId = track.TrackId, SessionTypeId = (int)SessionType.Race });
            var driver = await _client.AddCompetitor(created.NewEventId, raceClass.RaceClassId, "Pat Passer", number: "5", personalTx: 5005);
            Assert.True((await _client.AddCompetitorsToSession(created.NewEventId, race.NewSessionId, new[] { driver.EventCompetitorId.Value })).Success);
            var states = new ConcurrentQueue<TimingState>();
            // Filtered to this session, so states from other tests' sessions do not satisfy the
            // waits.
            using var stateChanges = _client.TimingStateChanged.Where(s => s != null && s.SessionId == race.NewSessionId).Subscribe(s => states.Enqueue(s.TimingState));
            // The service's decoder stand-in times the passings.
            await _client.Decoder.ConnectSimulator();
            Assert.True((await _client.ChangeSession(created.NewEventId, race.NewSessionId)).Success);
            // After the change, the session waits in Formation; starting is only attempted after
            // that.
            await Until(() => states.Contains(TimingState.Formation), "the session to wait on the grid");
            await _client.StartSession(race.NewSessionId);
            await Until(() => states.Contains(TimingState.Running), "the race to run");
            try
            {
                // The transponder 5005 matches the driver's personalTx, and the time is given as
                // epoch time.
                Assert.True((await _client.Decoder.SimulatePassing(5005, DateTime.UtcNow.ToEpochTime())).Success);
                // The passing order panel is built directly, with the dependencies it does not
                // need here passed as null.
                var panel = new PassingOrderStatusViewModel(_client, new DispatchedSchedulerWrapper(ImmediateScheduler.Instance), new TimingSettings(_client, NullLogger.Instance),
                    null, null, new ReactiveMessenger(), null);
                await ScreenExtensions.TryActivateAsync(panel);
                // Counts SessionChanged events heard after this subscription, one for each
                // resynchronisation below.
                var sessionsHeard = 0;
                using var sessionChanges = _client.SessionChanged.Subscribe(_ => sessionsHeard++);

                // Each screen that resynchronises has the service send the current session again.
                await _client.Resynchronize();
                // The first resynchronisation gives the panel the session and the passing already
                // recorded.
                await Until(() => panel.LastPassings.Count == 1, "the panel to show the passing");
                await _client.Resynchronize();
                // Two sessions heard means the second resend has reached the client before the
                // passings are checked.
                await Until(() => sessionsHeard == 2, "the session to be sent again");
                // The resent session must neither clear nor duplicate the passing the panel
                // already shows.
                Assert.Single(panel.LastPassings);
            }
            finally
            {
                // Ends the race in finally, so it stops even when an assertion above fails.
                await _client.EndSession(race.NewSessionId);
                await Until(() => states.Contains(TimingState.Ended), "the race to end");
            }
        }

        [Fact]
        public async Task PenaltyTheServiceRejects_ShowsItsError()
        {
            // The penalties view model is built bare and given everything it needs through
            // Initialize.
            var penalties = new CompetitorPenaltiesViewModel();
            // A session the service no longer holds, so adding the penalty fails.
            await penalties.Initialize(int.MaxValue, 1, _client, false, true, () => { });
            // Picks a real penalty type (positive id) that can carry a value, so the value set
            // below is used.
            penalties.SelectedPenaltyType = penalties.PenaltyTypes.First(t => t.Id > 0 && !t.CannotHaveValue);
            penalties.PenaltyValue = 5;
            penalties.PenaltyText = "Track limits";

            await penalties.ApplyPenalty();
            // The service's error names the missing session, and the view model shows it
            // unchanged.
            Assert.Equal($"Session {int.MaxValue} not found", penalties.Error);
        }
    }
}

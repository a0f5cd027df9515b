/*
 * Times a race end to end through the TimingEngine: a DecoderServer on a loopback port sends
 * passings, and the engine's own timing devices reach it through the decoder row that Seed stores.
 * Each test instance builds a new database file, seeds one event, wires a Windsor container that
 * hands out NHibernate sessions, and constructs the engine with shared settings and clock. Tests
 * call StartTiming to load, and optionally start or red-flag, the race, then send crossings and
 * watch the engine's results or observables. Dispose tears down the engine before the decoder,
 * container and session factory, and then deletes the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using DecoderSimulator;
using NHibernate;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Timing.Engine.Notification;
using Xunit;
using RaceSessionType = RaceManagement.Core.Model.SessionTypes.Race;

namespace RaceManagement.Timing.Engine.Tests
{
    /// <summary>
    /// A session timed through the engine from the passings the decoder stand-in sends: the loop's
    /// decoder points at the stand-in, so the engine's own timing devices connect to it. The driver
    /// notification service runs on the same engine.
    /// </summary>
    public class EngineTimingTests : IDisposable
    {
        /// <summary>
        /// A unique temporary file per test instance, so tests never share seeded data; Dispose
        /// deletes it.
        /// </summary>
        private readonly string _dbFile = Path.Combine(Path.GetTempPath(), $"engine-{Guid.NewGuid():N}.db3");
        /// <summary>
        /// Port 0 lets the system choose a free port; Seed reads the decoder's Port to build the
        /// loop's connection details.
        /// </summary>
        private readonly DecoderServer _decoder = new DecoderServer(IPAddress.Loopback, 0);
        private readonly ISessionFactory _sessionFactory;
        private readonly WindsorContainer _container = new WindsorContainer();
        private readonly TimingEngine _engine;
        /// <summary>
        /// _eventId and _sessionId are filled by Seed and used by StartTiming and the tests to
        /// address the seeded race.
        /// </summary>
        private int _eventId;
        private int _sessionId;

        public EngineTimingTests()
        {
            // The decoder is started before Seed, which stores its port in the decoder row the
            // engine later connects to.
            _decoder.Start();
            _sessionFactory = SessionFactoryBuilder.Build(_dbFile);
            Seed();

            // Transient lifestyle means every resolve opens a new session from the shared factory
            // rather than reusing one.
            _container.Register(
                Component.For<ISession>().UsingFactoryMethod(() => _sessionFactory.OpenSession()).LifestyleTransient(),
                Component.For<IStatelessSession>().UsingFactoryMethod(() => _sessionFactory.OpenStatelessSession()).LifestyleTransient(),
                Component.For<IReadOnlySession>().UsingFactoryMethod(() => new ReadOnlySession(_sessionFactory)).LifestyleTransient());
            var locator = new WindsorServiceLocator(_container);
            var logger = NullLogger.Instance;
            var settings = new TimingSettings(_sessionFactory.OpenStatelessSession());
            var time = new CurrentTime();
            // The same locator serves both the engine and its timing devices, and one CurrentTime
            // instance drives both the session timer and the engine.
            _engine = new TimingEngine(locator, new TimingDevices(locator, logger, settings), new ReactiveMessenger(), logger,
                new Instrumentation(logger), null, settings, new SessionTimer(logger, time), time);
        }

        [Fact]
        public void PassingsFromTheDecoder_GiveEachCompetitorItsLapsAndPosition()
        {
            var start = StartTiming(startRace: true, redFlag: false);

            // From the start 101 crosses after 2 s and then every 40 s, 102 after 2.5 s and then
            // every 42 s: the first crossing completes lap 1 from the start, so 101 has four laps
            // and 102 three, and 101 leads.
            foreach (var (tx, seconds) in new[] { (101, 2.0), (102, 2.5), (101, 42.0), (102, 44.5), (101, 82.0), (102, 86.5), (101, 122.0) })
            {
                _decoder.SendPassing(tx, start.AddSeconds(seconds));
            }

            // The race clock starts at start, and crossings are sent at start plus their offsets,
            // so a race time of 122 means 101's fourth crossing has been timed.
            var result = WaitForResult(r => r.Any(c => c.RaceTime.DoubleValue >= 122));
            var first = result.Single(c => c.Position == 1);
            var second = result.Single(c => c.Position == 2);
            // Worked: 101 crosses at 2, 42, 82 and 122 s, giving four laps with a last lap of 122
            // − 82 = 40 s; 102 crosses at 2.5, 44.5 and 86.5 s, giving three laps with a last lap
            // of 86.5 − 44.5 = 42 s.
            Assert.Equal(("1", 4, 40.0), (first.Competitor.CompetitorNumber, (int)first.NumberOfLaps, first.LastLaptime.DoubleValue));
            Assert.Equal(("2", 3, 42.0), (second.Competitor.CompetitorNumber, (int)second.NumberOfLaps, second.LastLaptime.DoubleValue));
        }

        /// <summary>
        /// A crossing counts only while the race runs: before the start it is not recorded, and
        /// under a red flag a competitor not yet seen running is not recorded either.
        /// </summary>
        [Theory]
        [InlineData(false, false, PassingStatus.NoRecordNotStarted)]
        [InlineData(true, false, PassingStatus.Valid)]
        [InlineData(true, true, PassingStatus.NoRecordRed)]
        public void ACrossingIsRecorded_OnlyWhileTheRaceRuns(bool startRace, bool redFlag, PassingStatus expected)
        {
            // A blocking collection lets the test wait, with a timeout, for a passing that the
            // engine raises on another thread.
            var added = new BlockingCollection<Passing>();
            // The subscription is made before timing starts so the passing cannot be raised before
            // anyone listens.
            using var subscription = _engine.PassingAdded.Subscribe(p => added.Add(p.Item1));
            var start = StartTiming(startRace, redFlag);

            _decoder.SendPassing(101, start.AddSeconds(2));

            Assert.True(added.TryTake(out var passing, TimeSpan.FromSeconds(10)), "the engine stored no passing");
            Assert.Equal((101, expected), (passing.Transponder, passing.Status));
        }

        [Fact]
        public void ChangingOnlyTheClockStartModeOfAFinishedRaceKeepsItsStartAndMinimumLaptime()
        {
            // The race is stored as finished, with a start at 1000 and a 20 s minimum laptime
            // override, and committed before StartTiming so SetRace loads those values.
            using (var session = _sessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                var race = session.Get<Session>(_sessionId);
                race.Status = RaceStatus.Finished;
                race.SetRaceStartTime(new TimeStamp(1000.0), DateTime.Now, new TimeStamp(1000.0));
                race.MinLaptimeOverride = TimeStamp.FromSeconds(20);
                tx.Commit();
            }

            StartTiming(startRace: false, redFlag: false);
            var raceStart = _engine.Race.RaceStartTimestamp;
            SessionTimingConfiguration published = null;
            // The subscription must be in place before the update, because the published
            // configuration is captured only from events raised after it.
            using var subscription = _engine.SessionTimingConfigurationChanged.Subscribe(c => published = c);

            // Only the clock start mode is passed; the assertions require the loaded start time
            // and the 20 s override to come through unchanged.
            _engine.UpdateSessionTimingConfiguration(null, ClockStartMode.GreenFlag, null, null);

            Assert.Equal(raceStart, _engine.Race.RaceStartTimestamp);
            Assert.Equal((ClockStartMode.GreenFlag, (TimeStamp?)TimeStamp.FromSeconds(20)), (published.ClockStartMode, published.MinimumLaptime));
        }

        /// <summary>
        /// A flag raised while the board still draws the one before is drawn after it, so the
        /// board and the status both end on the newer flag.
        /// </summary>
        [Fact]
        public async Task AFlagRaisedWhileTheBoardDrawsTheOneBefore_EndsOnTheBoardAndTheStatus()
        {
            // DispatchProxy builds an IDriverNotificationDisplay whose runtime type derives from
            // SlowBoard, so the cast through object exposes Release and Shown.
            var board = DispatchProxy.Create<IDriverNotificationDisplay, SlowBoard>();
            var slowBoard = (SlowBoard)(object)board;
            using var notifications = new NotificationService(board, _engine, new WindsorServiceLocator(_container), NullLogger.Instance,
                new Instrumentation(NullLogger.Instance), new SystemTime());
            DriverNotificationType? status = null;
            using var subscription = notifications.CurrentStatus.Subscribe(s => status = s.Item1);

            // The yellow request reaches the board first, and its drawing waits on Release, so the
            // red request arrives while yellow is still being drawn.
            var yellow = notifications.ShowFlashingYellowFlag(_sessionId);
            var red = notifications.ShowFlashingRedFlag(_sessionId);
            // This gives the red request up to 500 ms to move ahead before the yellow drawing is
            // released.
            await Task.WhenAny(red, Task.Delay(500));
            slowBoard.Release.SetResult(true);
            await Task.WhenAll(yellow, red);

            Assert.Equal((DriverNotificationType.FlashingYellowFlag, DriverNotificationType.FlashingRedFlag), (slowBoard.Shown.First(), slowBoard.Shown.Last()));
            Assert.Equal(DriverNotificationType.FlashingRedFlag, status);
        }

        /// <summary>
        /// Loads the race into the engine and, when asked, starts it with the race clock at the
        /// returned time and shows the red flag.
        /// </summary>
        private DateTime StartTiming(bool startRace, bool redFlag)
        {
            // The engine is initialised on every call, and SetRace reports any failure through the
            // callback, whose text becomes the assertion message.
            _engine.Initialize(false);
            string error = null;
            Assert.True(_engine.SetRace(_eventId, _sessionId, e => error = e), error);
            // The start is taken after the race is set, and the same instant is passed as the race
            // clock in milliseconds since the Unix epoch, so passings sent at start plus n seconds
            // fall n seconds into the race.
            var start = DateTime.UtcNow;
            if (startRace)
            {
                Assert.True(_engine.StartRace(_sessionId));
                Assert.True(_engine.StartRaceClock(_sessionId, new RawTimeStamp((long)(start - DateTime.UnixEpoch).TotalMilliseconds)));
            }

            if (redFlag)
            {
                _engine.RedFlag(_sessionId);
            }

            return start;
        }

        private IList<CompetitorInfo> WaitForResult(Func<IList<CompetitorInfo>, bool> done)
        {
            // Polls the latest result every 100 ms for up to 20 s until the predicate accepts it.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                var result = _engine.LatestResult;
                if (result.HasValue && done(result.Value.Result))
                {
                    return result.Value.Result;
                }

                Thread.Sleep(100);
            }

            // On timeout the message lists transponder:laps for each competitor in the last
            // result, or nothing if there is no result yet; the return below is not reached
            // because Assert.Fail throws.
            Assert.Fail("the engine did not time the passings: " + string.Join(", ",
                _engine.LatestResult?.Result.Select(c => $"{c.Transponder}:{c.NumberOfLaps}") ?? Array.Empty<string>()));
            return null;
        }

        /// <summary>
        /// An event with one race for two competitors on transponders 101 and 102, and a
        /// start/finish loop read by a P3 decoder at the stand-in's address.
        /// </summary>
        private void Seed()
        {
            using var session = _sessionFactory.OpenSession();
            using var tx = session.BeginTransaction();

            // Track, promoter, class, championship and session type are saved first because the
            // event, group, race and competitors below refer to them.
            var track = new Track { Code = "TT", Name = "Test track" };
            var promoter = new Promoter { Name = "Test club" };
            var raceClass = new RaceClass { Code = "CAD", Name = "Cadet", TimingPrecision = TimeStamp.Precision.Thousandths };
            var championship = new Championship { Name = "Cadet", RaceClass = raceClass };
            var sessionType = new RaceSessionType();
            session.Save(track);
            session.Save(promoter);
            session.Save(raceClass);
            session.Save(championship);
            session.Save(sessionType);

            var evt = new Event { Name = "Test meeting", Date = DateTime.Today, EndDate = DateTime.Today, Track = track, Promoter = promoter, CreatedDateTime = DateTime.UtcNow };
            var group = new CompetitorGroup { Name = "Cadet", RaceClass = raceClass, IsDefault = true };
            // The race is limited to 10 laps, so the few laps the tests send never finish it.
            var race = new Session { Name = "Race 1", Number = 1, SessionType = sessionType, Duration = SessionDuration.WithLaps(10) };
            evt.AddSession(race);
            race.AddGroup(group);
            session.Save(group);
            session.Save(evt);

            // Grid positions are handed out in array order, so competitor 1 starts at 1 and
            // competitor 2 at 2.
            short grid = 1;
            foreach (var (number, name, transponder) in new[] { ("1", "Driver One", 101), ("2", "Driver Two", 102) })
            {
                var competitor = new Competitor { Number = number, Name = name, RaceClass = raceClass, Championship = championship };
                session.Save(competitor);
                var eventCompetitor = evt.AddCompetitor(competitor, group);
                eventCompetitor.IsRacing = true;
                // The hire transponder links each competitor to the transponder number the decoder
                // sends, 101 or 102.
                eventCompetitor.HireTransponder = transponder;
                session.Save(eventCompetitor);
                session.Save(race.AddCompetitor(eventCompetitor, grid++, string.Empty, Array.Empty<string>(), Array.Empty<string>()));
            }

            session.Save(race);
            // The decoder's connection details are the loopback address and the port chosen when
            // the decoder was started.
            var decoder = new Decoder { DecoderType = DecoderType.Tranx3, ConnectionDetails = $"127.0.0.1:{_decoder.Port}" };
            session.Save(decoder);
            session.Save(new Loop { Name = "SF", LoopType = LoopType.StartFinish, Sequence = 1, Decoder = decoder });
            tx.Commit();

            // Ids are read after the commit, once the saves have assigned them.
            _eventId = evt.Id;
            _sessionId = race.Id;
        }

        /// <summary>
        /// A notification board that records what it is asked to show and holds the first drawing
        /// until released, as a slow board does.
        /// </summary>
        public class SlowBoard : DispatchProxy
        {
            public readonly TaskCompletionSource<bool> Release = new TaskCompletionSource<bool>();
            public readonly ConcurrentQueue<DriverNotificationType> Shown = new ConcurrentQueue<DriverNotificationType>();

            /// <summary>
            /// Every ShowNotification call is recorded, but only the first, when the queue holds
            /// one entry, returns a drawing that waits for Release; later calls complete at once
            /// with success.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name == nameof(IDriverNotificationDisplay.ShowNotification))
                {
                    Shown.Enqueue((DriverNotificationType)args[0]);
                    return Shown.Count == 1 ? Draw() : Task.FromResult(Tuple.Create(true, (Exception)null));
                }

                // State never emits, and any other member returns the default of a value return
                // type or null.
                if (method.Name == "get_State") return Observable.Never<string>();
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }

            private async Task<Tuple<bool, Exception>> Draw()
            {
                await Release.Task;
                return Tuple.Create(true, (Exception)null);
            }
        }

        public void Dispose()
        {
            // The engine is disposed first so its timing devices stop before the decoder they
            // connect to goes away.
            _engine.Dispose();
            _decoder.Dispose();
            _container.Dispose();
            _sessionFactory.Dispose();
            File.Delete(_dbFile);
        }
    }
}

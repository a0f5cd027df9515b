/*
 * Builds a SQLite database file under the temp path and fills it in one transaction: countries,
 * promoter, track, class, loop and race type, then an event with one group and one race session,
 * three competitors and their timed passings. Each passing goes through the session's AddPassing
 * before it is saved, and RecalculateResult runs before the commit so the stored results exist in
 * the file. Tests open read-only sessions from the kept factory, and Dispose closes the factory
 * and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NHibernate;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Exports.Tests
{
    /// <summary>
    /// A SQLite race database holding one event with one timed race: Ann van Dijk (#7, DE) wins
    /// over 3 laps, Smith (#12, NL) is second; the results are issued, Bob Jones (#3, GB) never crosses the line. The
    /// countries known are DE (IOC GER) and GB (IOC GBR); NL is not.
    /// </summary>
    public sealed class RaceDatabase : IDisposable
    {
        /// <summary>
        /// A GUID in the file name gives each instance its own database, so two instances can exist
        /// at once, as in the lap-time test.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), $"exports-{Guid.NewGuid():N}.db3");

        /// <summary>
        /// smithLapSeconds sets the lap length of #12: the default 61 gives whole-second times,
        /// while 61.5 gives fractional ones.
        /// </summary>
        public RaceDatabase(string resultApiUri = "http://127.0.0.1:1/", double smithLapSeconds = 61.0)
        {
            // The factory is kept for the object's lifetime, because tests open their sessions
            // from it; Dispose closes it.
            Factory = SessionFactoryBuilder.Build(_file);
            using var session = Factory.OpenSession();
            using var tx = session.BeginTransaction();

            // Only two countries are stored, so the code NL given to #12 below matches no country.
            session.Save(new Country { Name = "Germany", Privenex2 = "DE", Privenex3 = "DEU", IocCountryCode = "GER" });
            session.Save(new Country { Name = "Great Britain", Privenex2 = "GB", Privenex3 = "GBR", IocCountryCode = "GBR" });

            var promoter = new Promoter { Name = "Club", ResultsSiteId = 7, ResultApiAuthToken = "secret", ResultApiUri = resultApiUri, ClassificationOption = new AllCarsClassification() };
            var track = new Track { Name = "Circuit", Length = 1200 };
            var raceClass = new RaceClass { Code = "JR", Name = "Junior", TimingPrecision = TimeStamp.Precision.Thousandths };
            var loop = new Loop { Name = "SF", LoopType = LoopType.StartFinish };
            var sessionType = new Race { Name = "Final", Code = "F" };
            session.Save(promoter);
            session.Save(track);
            session.Save(raceClass);
            session.Save(loop);
            session.Save(sessionType);

            var evt = new Event { Name = "Spring Cup", Date = new DateTime(2024, 3, 9), EndDate = new DateTime(2024, 3, 9), Track = track, Promoter = promoter };
            var group = CompetitorGroup.DefaultFor(raceClass, false);
            evt.AddGroup(group);
            session.Save(group);
            session.Save(evt);

            var race = new Session { Name = "Final", Number = 1, SessionType = sessionType, ScheduledStartTime = new DateTime(2024, 3, 9, 10, 0, 0), ConfirmedResults = new List<ConfirmedResult>() };
            evt.AddSession(race);
            race.AddGroup(group);
            session.Save(race);
            // The ids are read after Save, which assigns them; tests use them to load the event
            // and the session again.
            EventId = evt.Id;
            SessionId = race.Id;

            // The last argument is the grid position: #7 starts from 0, #12 from 1 and #3 from 2.
            var ann = AddCompetitor(session, evt, race, group, raceClass, "Ann van Dijk", "7", "DE", "L-7", 0);
            var smith = AddCompetitor(session, evt, race, group, raceClass, "Smith", "12", "NL", "L-12", 1);
            // #3 gets no passings below, so it has no laps.
            AddCompetitor(session, evt, race, group, raceClass, "Bob Jones", "3", "GB", "L-3", 2);

            // a formation lap, the start at 100 s, then three laps of 60 s (Ann) and 61 s (Smith, unless given)
            race.SetRaceStartTime(TimeStamp.FromSeconds(100), new DateTime(2024, 3, 9, 10, 1, 40), TimeStamp.FromSeconds(100));
            // Passing numbers rise by one in time order: 1 and 2 for the crossings before the
            // start, then 3 to 8 for the laps.
            var passingNumber = 1;
            AddPassing(session, race, loop, ann, 7, 90, passingNumber++);
            AddPassing(session, race, loop, smith, 12, 90.5, passingNumber++);
            for (var lap = 1; lap <= 3; lap++)
            {
                // Lap n of #7 crosses at 100 + 60n, giving 160, 220 and 280 s; #12 crosses at 161,
                // 222 and 283 s by default, or at 161.5, 223 and 284.5 s with 61.5.
                AddPassing(session, race, loop, ann, 7, 100 + lap * 60.0, passingNumber++);
                AddPassing(session, race, loop, smith, 12, 100 + lap * smithLapSeconds, passingNumber++);
            }

            // the results are issued
            race.RecalculateResult(true);
            // Nothing is in the file for other sessions until this commit, which happens before
            // the constructor returns.
            tx.Commit();
        }

        public ISessionFactory Factory { get; }

        public int EventId { get; }

        public int SessionId { get; }

        /// <summary>
        /// Each call opens a new read-only session on the shared factory, and the caller disposes
        /// it.
        /// </summary>
        public IReadOnlySession OpenReadOnly() => new ReadOnlySession(Factory);

        /// <summary>
        /// Registers the competitor with the event as racing and enters it in the race at the given
        /// grid position, saving each object; the returned race entry is what passings are attached
        /// to.
        /// </summary>
        private static RaceCompetitor AddCompetitor(ISession session, Event evt, Session race, CompetitorGroup group, RaceClass raceClass,
            string name, string number, string country, string licence, short grid)
        {
            var competitor = new Competitor { Name = name, Number = number, RaceClass = raceClass, CountryCode = country, LicenseNumber = licence };
            session.Save(competitor);
            var ec = evt.AddCompetitor(competitor, group);
            ec.IsRacing = true;
            session.Save(ec);
            var rc = race.AddCompetitor(ec, grid, "", Array.Empty<string>(), Array.Empty<string>());
            session.Save(rc);
            return rc;
        }

        private static void AddPassing(ISession session, Session race, Loop loop, RaceCompetitor rc, int transponder, double seconds, int passingNumber)
        {
            // The raw time and the wall-clock time are both derived from seconds, the latter
            // counted from the scheduled 10:00 start, so they describe the same instant.
            var passing = new Passing(loop, passingNumber, transponder, new RawTimeStamp(seconds), new DateTime(2024, 3, 9, 10, 0, 0).AddSeconds(seconds), 10, 100, race, rc);
            race.AddPassing(passing, TimeStamp.Zero, ClockStartMode.GreenFlag);
            session.Save(passing);
        }

        /// <summary>
        /// Closes the factory before deleting the database file, and deletes the file only if it
        /// exists.
        /// </summary>
        public void Dispose()
        {
            Factory.Dispose();
            if (File.Exists(_file)) File.Delete(_file);
        }
    }
}

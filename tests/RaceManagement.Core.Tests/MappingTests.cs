/*
 * Checks the NHibernate mapping against a real database file. Each test instance gets its own file
 * under the temp folder, and Dispose deletes it. Each test builds its own session factory with
 * SessionFactoryBuilder.Build on that path, which creates the database. One test saves a whole
 * event graph and reads it back through a second session, one deletes a class group and checks
 * what remains, and one opens two sessions at once to show that neither blocks the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using Xunit;

namespace RaceManagement.Core.Tests
{
    public class MappingTests : IDisposable
    {
        /// <summary>
        /// A Guid in the name keeps parallel or repeated runs from sharing one database file.
        /// </summary>
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), $"racecore-{Guid.NewGuid():N}.db3");

        [Fact]
        public void SessionFactoryBuildsFromTheMappingAndCreatesTheDatabase()
        {
            // Building the factory alone is enough to create the file; nothing is saved here.
            using var factory = SessionFactoryBuilder.Build(_databaseFile);

            Assert.True(File.Exists(_databaseFile));
        }

        [Fact]
        public void EventGraphIsSavedAndReadBackWithItsPassings()
        {
            // The session id is captured after the commit so that a second, separate session can
            // load by it; the data then has to come from the database, not from the first
            // session's cache.
            int sessionId;
            using (var factory = SessionFactoryBuilder.Build(_databaseFile))
            {
                using (var nh = factory.OpenSession())
                using (var tx = nh.BeginTransaction())
                {
                    var raceClass = new RaceClass { Code = "JUN", Name = "Juniors", TimingPrecision = TimeStamp.Precision.Thousandths };
                    var competitor = new Competitor { Name = "Ann Driver", Number = "7", RaceClass = raceClass };
                    var track = new Track { Name = "Home", Length = 1000 };
                    var loop = new Loop { Name = "Finish", LoopType = LoopType.StartFinish, Sequence = 1 };
                    var practice = new Practice { Name = "Practice", Code = "P" };
                    var evt = new Event { Name = "Round 1", Date = new DateTime(2026, 5, 1), Track = track };
                    var group = CompetitorGroup.DefaultFor(raceClass, false);
                    evt.AddGroup(group);
                    var eventCompetitor = evt.AddCompetitor(competitor, group);
                    eventCompetitor.Drivers.Add("Ann");
                    var session = new Session { Name = "Practice 1", SessionType = practice, Duration = SessionDuration.WithLaps(10) };
                    evt.AddSession(session);
                    session.AddGroup(group);
                    // The third array becomes QualificationBreakdown and the fourth the race
                    // competitor's drivers, as the checks after the reload show; grid position 0
                    // is the front slot.
                    var raceCompetitor = session.AddCompetitor(eventCompetitor, 0, "1st", new[] { "P1" }, new[] { "Ann" });
                    session.ConfirmedResults = new List<ConfirmedResult>
                    {
                        new ConfirmedResult { Session = session, RaceCompetitor = raceCompetitor, Position = 1, TrueBestLapTime = TimeStamp.FromSeconds(30.5), Starter = true }
                    };

                    // The session, the race competitor and the confirmed result are not saved
                    // directly; the assertions after the reload rely on them reaching the database
                    // through the objects saved here.
                    foreach (var o in new object[] { raceClass, competitor, track, loop, practice, group, evt, eventCompetitor })
                    {
                        nh.Save(o);
                    }

                    // The three crossings are 30.5 s apart, 100 → 130.5 → 161.0, which gives the
                    // two complete 30.5 s laps checked after the reload.
                    foreach (var seconds in new[] { 100.0, 130.5, 161.0 })
                    {
                        nh.Save(new Passing(loop, 1, 4711, new RawTimeStamp(seconds), null, 20, 90.5, session, raceCompetitor));
                    }

                    tx.Commit();
                    sessionId = session.Id;
                }

                using (var nh = factory.OpenSession())
                {
                    // A fresh session means nothing comes from the first session's first-level
                    // cache, so every collection is read back through the mapping.
                    var loaded = new NhSessionWrapper(nh).LoadSessionWithPassings(sessionId);

                    var rc = Assert.Single(loaded.RaceCompetitors);
                    Assert.Equal("Ann Driver", rc.EventCompetitor.Competitor.Name);
                    Assert.Equal(new[] { "Ann" }, rc.EventCompetitor.Drivers);
                    Assert.Equal(new[] { "P1" }, rc.QualificationBreakdown);
                    Assert.Equal(SessionDuration.WithLaps(10), loaded.Duration);
                    Assert.Equal(TimeStamp.FromSeconds(30.5), Assert.Single(loaded.ConfirmedResults).TrueBestLapTime);
                    Assert.Equal("JUN", Assert.Single(loaded.Groups).RaceClass.Code);

                    Assert.Equal(3, loaded.PassingCollection.Count());
                    Assert.All(loaded.PassingCollection, p => Assert.Same(rc, p.RaceCompetitor));
                    // Only complete laps numbered above zero are kept; from three crossings this
                    // leaves the two intervals of 30.5 s each.
                    var laps = loaded.GetLapsForCompetitor(rc).Where(l => l.IsComplete && l.LapNumber > 0).ToList();
                    Assert.Equal(new[] { 30.5, 30.5 }, laps.Select(l => l.LapTime.Time.TotalSeconds));
                }
            }
        }

        [Fact]
        public void DeletingAClassGroupKeepsItsClasses()
        {
            using var factory = SessionFactoryBuilder.Build(_databaseFile);
            int groupId;
            using (var nh = factory.OpenSession())
            using (var tx = nh.BeginTransaction())
            {
                var raceClass = new RaceClass { Code = "JUN", Name = "Juniors" };
                nh.Save(raceClass);
                nh.Save(new Competitor { Name = "Ann Driver", Number = "7", RaceClass = raceClass });
                var group = new ClassGroup { Name = "Karts", Classes = new List<RaceClass> { raceClass } };
                nh.Save(group);
                tx.Commit();
                groupId = group.Id;
            }

            using (var nh = factory.OpenSession())
            using (var tx = nh.BeginTransaction())
            {
                // The group is loaded again in a new session before it is deleted, so the delete
                // works from a freshly read entity and its Classes collection.
                nh.Delete(nh.Get<ClassGroup>(groupId));
                tx.Commit();
            }

            using var check = factory.OpenSession();
            Assert.Empty(check.Query<ClassGroup>().ToList());
            // Deleting the group removes only the group; the class it listed, which a competitor
            // still references, survives with its code.
            Assert.Equal("JUN", Assert.Single(check.Query<RaceClass>().ToList()).Code);
        }

        /// <summary>
        /// The timing engine opens a second session while its main session's transaction is open
        /// (it stores run durations while loading a race), so neither may lock the other out.
        /// </summary>
        [Theory]
        [InlineData(true)] // the first has written: the second reads past it
        [InlineData(false)] // the first has only read: the second writes
        public void SecondSession_WorksWhileTheFirstSessionsTransactionIsOpen(bool firstHasWritten)
        {
            using var factory = SessionFactoryBuilder.Build(_databaseFile);
            using (var first = factory.OpenSession())
            using (var firstTx = first.BeginTransactionEx())
            {
                if (firstHasWritten)
                {
                    first.Save(new Track { Name = "First", Length = 1000 });
                    // Flush sends the insert to the database inside the still-open transaction, so
                    // the second session meets an uncommitted write.
                    first.Flush();
                }
                else
                {
                    first.Query<Track>().ToList();
                }

                using (var second = factory.OpenStatelessSession())
                using (var secondTx = second.BeginTransactionEx())
                {
                    // In both cases the second session sees no track: either none exists yet or
                    // the first session's row is not yet committed.
                    Assert.Empty(second.Query<Track>().ToList());
                    if (!firstHasWritten)
                    {
                        // Only in the read-only case does the second session write, so that both
                        // kinds of overlap are covered.
                        second.Insert(new Track { Name = "Second", Length = 1000 });
                    }

                    secondTx.Commit();
                }

                firstTx.Commit();
            }

            using var check = factory.OpenSession();
            // Exactly one track exists afterwards in either case: the first session's in one case,
            // the second session's in the other.
            Assert.Single(check.Query<Track>().ToList());
        }

        public void Dispose()
        {
            // Removes the database file the test left behind so temp files do not pile up across
            // runs.
            if (File.Exists(_databaseFile)) File.Delete(_databaseFile);
        }
    }
}

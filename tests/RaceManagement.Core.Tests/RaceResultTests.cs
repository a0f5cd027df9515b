/*
 * Drives the race logic of Session in memory, with no database. Most tests build an event with an
 * all-cars classification and a track, add a race session and competitors whose ids are set by
 * hand, and feed finish-line passings through AddPassing. They then call RecalculateResult and
 * read the non-null ConfirmedResults in Position order. Two of these tests differ in how the race
 * clock starts, and a third moves the start back to an earlier passing. Separate tests check the
 * results URL of an event and the removal of an entry from a grid.
 */
using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using Xunit;

namespace RaceManagement.Core.Tests
{
    public class RaceResultTests
    {
        [Fact]
        public void PassingsAfterTheStartBecomeLapsAndTheResultOrdersByLapsThenTime()
        {
            var raceClass = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors", TimingPrecision = TimeStamp.Precision.Thousandths };
            var evt = new Event
            {
                Promoter = new Promoter { ClassificationOption = new AllCarsClassification() },
                Track = new Track { Name = "Home", Length = 1000 }
            };
            var race = new Session { Name = "Final", SessionType = new Race(), ConfirmedResults = new System.Collections.Generic.List<ConfirmedResult>() };
            evt.AddSession(race);
            // Ids are set by hand on the competitor, the event competitor and the race competitor
            // because nothing assigns them without a database; the grid position is the id minus
            // one, so id 1 starts in slot 0.
            RaceCompetitor Enter(int id, string number)
            {
                var ec = evt.AddCompetitor(new Competitor { Id = id, Number = number, Name = "Driver " + number, RaceClass = raceClass }, null);
                ec.Id = id;
                var rc = race.AddCompetitor(ec, (short)(id - 1), string.Empty, new string[0], new string[0]);
                rc.Id = id;
                return rc;
            }

            var slow = Enter(1, "1");
            var fast = Enter(2, "2");
            var finish = new Loop { Id = 1, LoopType = LoopType.StartFinish };
            // The start is set at 100 s, so the crossings at 90 and 91 fall before it and do not
            // count as laps.
            race.SetRaceStartTime(TimeStamp.FromSeconds(100), new DateTime(2026, 5, 1, 12, 0, 0), TimeStamp.FromSeconds(100));
            void Cross(RaceCompetitor rc, double seconds) =>
                race.AddPassing(new Passing(finish, 0, rc.Id, new RawTimeStamp(seconds), null, 10, 80, race, rc), TimeStamp.Zero, ClockStartMode.GreenFlag);

            Cross(slow, 90);   // formation lap, before the start
            Cross(fast, 91);
            Cross(slow, 131);
            Cross(fast, 130);
            Cross(fast, 160);
            Cross(slow, 162);
            Cross(fast, 189);  // the leader is a lap up

            // Traced: the fast car crosses at 130, 160 and 189, giving laps of 30, 30 and 29 s, a
            // best lap of 29 and a race time of 189 − 100 = 89; the slow car crosses at 131 and
            // 162, giving two laps, so it is placed second, one lap down.
            race.RecalculateResult(false);

            // ConfirmedResults can hold null slots, so they are dropped before ordering by
            // position.
            var result = race.ConfirmedResults.Where(r => r != null).OrderBy(r => r.Position).ToList();
            Assert.Equal(new[] { "2", "1" }, result.Select(r => r.Number));
            Assert.Equal(new short[] { 3, 2 }, result.Select(r => r.Laps));
            Assert.Equal(TimeStamp.FromSeconds(89), result[0].RaceTime);
            Assert.Equal(TimeStamp.FromSeconds(29), result[0].BestLapTime);
            Assert.Equal("1 Lap", result[1].Gap);
        }

        [Fact]
        public void WhenTheStartIsTakenFromTheFirstCrossingEachCompetitorsFirstCrossingOpensLapOne()
        {
            var raceClass = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors", TimingPrecision = TimeStamp.Precision.Thousandths };
            var evt = new Event
            {
                Promoter = new Promoter { ClassificationOption = new AllCarsClassification() },
                Track = new Track { Name = "Home", Length = 1000 }
            };
            var race = new Session { Name = "Final", SessionType = new Race(), ConfirmedResults = new System.Collections.Generic.List<ConfirmedResult>() };
            evt.AddSession(race);
            RaceCompetitor Enter(int id, string number)
            {
                var ec = evt.AddCompetitor(new Competitor { Id = id, Number = number, Name = "Driver " + number, RaceClass = raceClass }, null);
                ec.Id = id;
                var rc = race.AddCompetitor(ec, (short)(id - 1), string.Empty, new string[0], new string[0]);
                rc.Id = id;
                return rc;
            }

            var leader = Enter(1, "7");
            var second = Enter(2, "8");
            var finish = new Loop { Id = 1, LoopType = LoopType.StartFinish };
            void Cross(RaceCompetitor rc, double seconds) =>
                race.AddPassing(new Passing(finish, 0, rc.Id, new RawTimeStamp(seconds), null, 10, 80, race, rc), TimeStamp.Zero, ClockStartMode.FirstPassingReceived);

            // The leader's crossing starts the clock; the second car crosses just after it, and
            // the leader stays ahead on every lap.
            foreach (var seconds in new[] { 100.0, 130, 160, 190 })
            {
                // Each car crosses 0.5 s after the leader on every lap, so the second car stays
                // behind while both run identical laps.
                Cross(leader, seconds);
                Cross(second, seconds + 0.5);
            }

            // The leader's first crossing at 100 s starts the clock; each car's own first crossing
            // (100 and 100.5) opens its lap one, so both get three 30 s laps, and the leader's
            // race time is 190 − 100 = 90.
            race.RecalculateResult(false);

            var result = race.ConfirmedResults.Where(r => r != null).OrderBy(r => r.Position).ToList();
            Assert.Equal(TimeStamp.FromSeconds(100), race.RaceStartTimestamp);
            Assert.Equal(new[] { "7", "8" }, result.Select(r => r.Number));
            Assert.Equal(new short[] { 3, 3 }, result.Select(r => r.Laps));
            Assert.Equal(TimeStamp.FromSeconds(90), result[0].RaceTime);
            Assert.All(new[] { leader, second }, rc => Assert.Equal(new[] { 30.0, 30, 30 },
                race.GetLapsForCompetitor(rc).Where(l => l.IsComplete && l.LapNumber > 0).Select(l => l.LapTime.Time.TotalSeconds)));
        }

        [Fact]
        public void ResultsLinkUnderAnApiRootWithoutAPathNamesTheChampionshipAndTheEvent()
        {
            // With no path on the root, the expected URL joins the root, the year of Date and
            // ResultsEventCode with single slashes and nothing in between.
            var evt = new Event
            {
                Date = new DateTime(2026, 5, 1),
                PublishResultsToWeb = true,
                ResultsEventCode = "R1",
                Promoter = new Promoter { ResultApiUri = "https://results.example" }
            };

            // With no championship code the event's year stands in for it.
            Assert.Equal("https://results.example/2026/R1", evt.GetResultsUrl());
        }

        [Fact]
        public void ChoosingAnEarlierFirstPassingMovesTheStartTimeEarlierByTheSameAmount()
        {
            var raceClass = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors", TimingPrecision = TimeStamp.Precision.Thousandths };
            var evt = new Event
            {
                Promoter = new Promoter { ClassificationOption = new AllCarsClassification() },
                Track = new Track { Name = "Home", Length = 1000 }
            };
            var race = new Session { Name = "Final", SessionType = new Race(), ConfirmedResults = new System.Collections.Generic.List<ConfirmedResult>() };
            evt.AddSession(race);
            var ec = evt.AddCompetitor(new Competitor { Id = 1, Number = "1", Name = "Driver 1", RaceClass = raceClass }, null);
            ec.Id = 1;
            var rc = race.AddCompetitor(ec, 0, string.Empty, new string[0], new string[0]);
            rc.Id = 1;
            var finish = new Loop { Id = 1, LoopType = LoopType.StartFinish };
            // The start is at timestamp 100 s, matched to a wall-clock time of exactly noon.
            race.SetRaceStartTime(TimeStamp.FromSeconds(100), new DateTime(2026, 5, 1, 12, 0, 0), TimeStamp.FromSeconds(100));
            var early = new Passing(finish, 0, rc.Id, new RawTimeStamp(98.0), null, 10, 80, race, rc);
            race.AddPassing(early, TimeStamp.Zero, ClockStartMode.GreenFlag);

            // Choosing the passing at 98 s as the first passing moves both the start timestamp and
            // the wall-clock start two seconds earlier, which is what the two checks expect.
            race.SetFirstPassing(early);

            Assert.Equal(TimeStamp.FromSeconds(98), race.RaceStartTimestamp);
            Assert.Equal(new DateTime(2026, 5, 1, 11, 59, 58), race.RaceStartTime);
        }

        [Fact]
        public void RemovingAnUnsavedEntryRemovesThatEntryOnly()
        {
            var raceClass = new RaceClass { Code = "JUN", Name = "Juniors" };
            var evt = new Event();
            var race = new Session { Name = "Heat 1", SessionType = new Race() };
            evt.AddSession(race);
            var entries = new[] { "1", "2", "3" }
                .Select((number, i) => race.AddCompetitor(evt.AddCompetitor(new Competitor { Number = number, Name = "Driver " + number, RaceClass = raceClass }, null), (short)i, string.Empty, new string[0], new string[0]))
                .ToList();

            // The middle entry of three is removed while none has been saved.
            race.RemoveCompetitor(entries[1]);

            Assert.Equal(new[] { "1", "3" }, race.ActiveRaceCompetitors.Select(x => x.CompetitorNumber));
            // The remaining entries close up: the one that was in slot 2 moves to slot 1, leaving
            // grid positions 0 and 1.
            Assert.Equal(new short[] { 0, 1 }, race.ActiveRaceCompetitors.Select(x => x.GridPosition));
        }
    }
}

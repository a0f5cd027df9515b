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

            race.RecalculateResult(false);

            var result = race.ConfirmedResults.Where(r => r != null).OrderBy(r => r.Position).ToList();
            Assert.Equal(new[] { "2", "1" }, result.Select(r => r.Number));
            Assert.Equal(new short[] { 3, 2 }, result.Select(r => r.Laps));
            Assert.Equal(TimeStamp.FromSeconds(89), result[0].RaceTime);
            Assert.Equal(TimeStamp.FromSeconds(29), result[0].BestLapTime);
            Assert.Equal("1 Lap", result[1].Gap);
        }

        [Fact]
        public void WhenTheStartIsTakenFromTheFirstCrossingThatCrossingOpensLapOne()
        {
            var raceClass = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors", TimingPrecision = TimeStamp.Precision.Thousandths };
            var evt = new Event
            {
                Promoter = new Promoter { ClassificationOption = new AllCarsClassification() },
                Track = new Track { Name = "Home", Length = 1000 }
            };
            var race = new Session { Name = "Final", SessionType = new Race(), ConfirmedResults = new System.Collections.Generic.List<ConfirmedResult>() };
            evt.AddSession(race);
            var ec = evt.AddCompetitor(new Competitor { Id = 1, Number = "7", Name = "Driver 7", RaceClass = raceClass }, null);
            ec.Id = 1;
            var rc = race.AddCompetitor(ec, 0, string.Empty, new string[0], new string[0]);
            rc.Id = 1;
            var finish = new Loop { Id = 1, LoopType = LoopType.StartFinish };

            foreach (var seconds in new[] { 100.0, 130, 160, 190 })
            {
                race.AddPassing(new Passing(finish, 0, rc.Id, new RawTimeStamp(seconds), null, 10, 80, race, rc), TimeStamp.Zero, ClockStartMode.FirstPassingReceived);
            }

            race.RecalculateResult(false);

            var result = race.ConfirmedResults.Single(r => r != null);
            Assert.Equal(TimeStamp.FromSeconds(100), race.RaceStartTimestamp);
            Assert.Equal((short)3, result.Laps);
            Assert.Equal(TimeStamp.FromSeconds(90), result.RaceTime);
            Assert.Equal(TimeStamp.FromSeconds(30), result.BestLapTime);
        }
    }
}

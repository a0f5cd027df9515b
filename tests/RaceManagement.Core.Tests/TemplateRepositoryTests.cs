/*
 * Checks heat generation by TemplateGridBuilder and the TemplateRepository it draws templates
 * from. Each test gets a fresh temp directory as its template folder, which the constructor
 * creates and Dispose deletes with everything in it. Most tests build heats through the builder
 * with given counts and options, then check how many heats there are, their sizes and who races
 * where. Others call Load directly. Two write a JSON template file, named for the competitor
 * count, into the folder to show that the stored template wins over a generated one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model;
using Xunit;

namespace RaceManagement.Core.Tests
{
    public class TemplateRepositoryTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "templates-" + Guid.NewGuid());

        public TemplateRepositoryTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Entrants are numbered 1 to competitors, with matching ids and registration order, and no
        /// groups.
        /// </summary>
        private List<NewRaceInfo> CreateHeats(int competitors, int maxInRace, int heatsPerCompetitor)
        {
            var entrants = Enumerable.Range(1, competitors)
                .Select(i => new EventCompetitor { Id = i, Competitor = new Competitor { Id = i, Number = i.ToString() }, RegistrationOrder = (short) i })
                .ToList();
            var builder = new TemplateGridBuilder(new TemplateRepository(), _directory)
                .WithGroupName("Juniors")
                .WithTrack(new Track { Name = "Home" })
                .WithCompetitors(entrants);
            builder.MaxInRace = maxInRace;
            builder.HeatsPerCompetitor = heatsPerCompetitor;
            return builder.CreateHeats();
        }

        [Theory]
        [InlineData(10, 4, 2)]
        [InlineData(12, 4, 3)]
        [InlineData(7, 3, 2)]
        [InlineData(5, 8, 2)]
        public void GeneratedHeatsGiveEveryCompetitorTheirHeatsWithinTheMaximum(int competitors, int maxInRace, int heatsPerCompetitor)
        {
            var heats = CreateHeats(competitors, maxInRace, heatsPerCompetitor);

            // Heat count is the ceiling of total starts over the heat size, where the size is
            // capped at the number of competitors: for 10, 4, 2 it is ceil(20 / 4) = 5, and for 5,
            // 8, 2 it is ceil(10 / 5) = 2.
            Assert.Equal((int) Math.Ceiling((double) competitors * heatsPerCompetitor / Math.Min(competitors, maxInRace)), heats.Count);
            Assert.All(heats, h => Assert.InRange(h.NumberOfCompetitors, 1, maxInRace));
            // Sizes differ by at most one; for 7, 3, 2 the 14 starts in five heats give sizes 3,
            // 3, 3, 3 and 2.
            Assert.True(heats.Max(h => h.NumberOfCompetitors) - heats.Min(h => h.NumberOfCompetitors) <= 1);
            // Distinct ids in a heat equal its size, so no competitor is placed twice in the same
            // heat.
            Assert.All(heats, h => Assert.Equal(h.NumberOfCompetitors, h.Qualifications.Select(q => q.EventCompetitorId).Distinct().Count()));
            var starts = heats.SelectMany(h => h.Qualifications).GroupBy(q => q.EventCompetitorId).ToList();
            Assert.Equal(competitors, starts.Count);
            // Every competitor appears in exactly heatsPerCompetitor heats, no more and no fewer.
            Assert.All(starts, s => Assert.Equal(heatsPerCompetitor, s.Count()));
        }

        [Fact]
        public void FirstHeatInRegistrationOrderStillGivesEveryEntrantTheirHeats()
        {
            // Five entrants registered in order, three with no registration order.
            var entrants = Enumerable.Range(1, 8)
                .Select(i => new EventCompetitor { Id = i, Competitor = new Competitor { Id = i, Number = i.ToString() }, RegistrationOrder = i <= 5 ? (short?) i : null })
                .ToList();
            var builder = new TemplateGridBuilder(new TemplateRepository(), _directory)
                .WithGroupName("Juniors")
                .WithTrack(new Track { Name = "Home" })
                .WithCompetitors(entrants);
            builder.MaxInRace = 4;
            builder.HeatsPerCompetitor = 1;
            builder.FirstHeatInRegistrationOrder = true;

            var heats = builder.CreateHeats();

            // All eight ids appear exactly once, so the three entrants with no registration order
            // are still placed.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, heats.SelectMany(h => h.Qualifications).Select(q => q.EventCompetitorId).OrderBy(x => x));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LateEntryOfASecondGroupTakesAFreeGridSlot(bool lateEntryIsNovice)
        {
            var groups = new List<CompetitorGroup>
            {
                new CompetitorGroup { Id = 1, RaceClass = new RaceClass { Code = "A" } },
                new CompetitorGroup { Id = 2, RaceClass = new RaceClass { Code = "B" } }
            };
            EventCompetitor Entrant(int id, CompetitorGroup group, bool novice = false, bool late = false) =>
                new EventCompetitor { Id = id, Competitor = new Competitor { Id = id, Number = id.ToString() }, Group = group, IsNovice = novice, IsLateEntry = late, RegistrationOrder = (short) id };
            // Group A fills grid slots 0-2, so group B starts on the next even slot, 4.
            var entrants = new List<EventCompetitor>
            {
                Entrant(1, groups[0]), Entrant(2, groups[0]), Entrant(3, groups[0]),
                Entrant(4, groups[1]), Entrant(5, groups[1]), Entrant(6, groups[1], novice: true),
                Entrant(7, groups[1], novice: lateEntryIsNovice, late: true)
            };
            var builder = new TemplateGridBuilder(new TemplateRepository(), _directory)
                .WithGroups(groups)
                .WithGroupName("Juniors")
                .WithTrack(new Track { Name = "Home" })
                .WithCompetitors(entrants);
            builder.MaxInRace = 10;
            builder.HeatsPerCompetitor = 1;
            builder.SplitGrid = true;
            builder.LateEntriesOnBackOfGrid = true;

            // With up to ten in a race, all seven entrants fit in a single heat.
            var heat = Assert.Single(builder.CreateHeats());

            Assert.Equal(7, heat.NumberOfCompetitors);
            // Seven distinct grid positions mean the late entry got a slot nobody else holds,
            // whether it is a novice or not.
            Assert.Equal(7, heat.Qualifications.Select(q => q.Position).Distinct().Count());
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 3)]
        public void LaterRoundsMixOpponentsUnlessGroupsAreKeptTogether(bool keepGroupsTogether, int repeatedHeats)
        {
            var template = new TemplateRepository().Load(12, 4, 2, true, keepGroupsTogether, _directory);

            // Each heat's members are sorted and joined into a key so heats compare regardless of
            // order; the first three heats are taken as one round and the rest as the next.
            var firstRound = template.Heats.Take(3).Select(h => string.Join(",", h.OrderBy(c => c))).ToList();
            var secondRound = template.Heats.Skip(3).Select(h => string.Join(",", h.OrderBy(c => c)));
            // When groups are kept together, every second-round heat repeats a first-round heat
            // exactly; otherwise none does.
            Assert.Equal(repeatedHeats, secondRound.Count(firstRound.Contains));
        }

        [Fact]
        public void StoredTemplateForTheCompetitorCountIsUsed()
        {
            // A template stored under the competitor count is written before the heats are built,
            // so the builder has to read it instead of generating one.
            File.WriteAllText(Path.Combine(_directory, "6.json"),
                "[{\"e\":6,\"k\":3,\"rr\":1,\"nr\":3,\"gs\":[[1,2],[3,4],[5,6]]},{\"e\":6,\"k\":2,\"rr\":1,\"nr\":3,\"gs\":[[1,6],[2,5],[3,4]]}]");

            var heats = CreateHeats(6, 3, 1);

            Assert.Equal(new[] { 2, 2, 2 }, heats.Select(h => h.NumberOfCompetitors));
        }

        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 2)]
        public void StoredTemplateWithExtraRacesNeedsVariableHeats(bool allowVariableHeats, int expectedHeats)
        {
            // Whether variable heats are allowed decides how many heats this stored template
            // yields: three when allowed, two when not.
            File.WriteAllText(Path.Combine(_directory, "6.json"), "[{\"e\":6,\"k\":3,\"rr\":1,\"nr\":3,\"gs\":[[1,2],[3,4],[5,6]]}]");

            var template = new TemplateRepository().Load(6, 3, 1, allowVariableHeats, false, _directory);

            Assert.Equal(expectedHeats, template.Heats.Count);
        }
    }
}

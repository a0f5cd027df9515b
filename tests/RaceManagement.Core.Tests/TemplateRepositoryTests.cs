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

            Assert.Equal((int) Math.Ceiling((double) competitors * heatsPerCompetitor / Math.Min(competitors, maxInRace)), heats.Count);
            Assert.All(heats, h => Assert.InRange(h.NumberOfCompetitors, 1, maxInRace));
            Assert.True(heats.Max(h => h.NumberOfCompetitors) - heats.Min(h => h.NumberOfCompetitors) <= 1);
            Assert.All(heats, h => Assert.Equal(h.NumberOfCompetitors, h.Qualifications.Select(q => q.EventCompetitorId).Distinct().Count()));
            var starts = heats.SelectMany(h => h.Qualifications).GroupBy(q => q.EventCompetitorId).ToList();
            Assert.Equal(competitors, starts.Count);
            Assert.All(starts, s => Assert.Equal(heatsPerCompetitor, s.Count()));
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 3)]
        public void LaterRoundsMixOpponentsUnlessGroupsAreKeptTogether(bool keepGroupsTogether, int repeatedHeats)
        {
            var template = new TemplateRepository().Load(12, 4, 2, true, keepGroupsTogether, _directory);

            var firstRound = template.Heats.Take(3).Select(h => string.Join(",", h.OrderBy(c => c))).ToList();
            var secondRound = template.Heats.Skip(3).Select(h => string.Join(",", h.OrderBy(c => c)));
            Assert.Equal(repeatedHeats, secondRound.Count(firstRound.Contains));
        }

        [Fact]
        public void StoredTemplateForTheCompetitorCountIsUsed()
        {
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
            File.WriteAllText(Path.Combine(_directory, "6.json"), "[{\"e\":6,\"k\":3,\"rr\":1,\"nr\":3,\"gs\":[[1,2],[3,4],[5,6]]}]");

            var template = new TemplateRepository().Load(6, 3, 1, allowVariableHeats, false, _directory);

            Assert.Equal(expectedHeats, template.Heats.Count);
        }
    }
}

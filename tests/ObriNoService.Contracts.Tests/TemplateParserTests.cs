/*
 * Checks how stored template JSON becomes an event setup. Each test runs the text through
 * TemplateParser's deserialize step and then ParseTemplate, and asserts on the TemplateArgs it
 * returns. The cases cover a full template, the ways class ids may be written, and templates that
 * are missing or unreadable.
 */
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using Xunit;

namespace ObriNoService.Contracts.Tests
{
    public class TemplateParserTests
    {
        private static readonly ILogger Logger = NullLogger.Instance;

        /// <summary>
        /// Template id 7 and the name "Club night" are passed in so the first test can see them
        /// come back; defaultKarts is the kart assignment that test expects in place of the stored
        /// None.
        /// </summary>
        private static Dto.Template.EventTemplateArgs Parse(string json, KartAssignmentType defaultKarts = KartAssignmentType.Manual)
        {
            var args = TemplateParser.DeserializeTemplateParameters(json, Logger);
            return TemplateParser.ParseTemplate(7, "Club night", args, defaultKarts).TemplateArgs;
        }

        [Fact]
        public void StoredTemplate_BecomesEventSetup()
        {
            var json = @"{
                ""eventName"": ""Club night"",
                ""classIds"": [""3"", ""x"", 5],
                ""kartAssignment"": " + (int)KartAssignmentType.None + @",
                ""createKarts"": true, ""numberOfDrivers"": 12, ""competitorPrefix"": "" "",
                ""publish"": true, ""resultCodePrefix"": ""CN"",
                ""gridSettings"": { ""groupName"": ""Juniors"", ""heatsPerDriver"": 3, ""maxOnGrid"": 10 },
                ""sessions"": [
                    { ""name"": ""Practice"", ""type"": 1, ""duration"": ""10m"", ""grid"": { ""type"": 0, ""tiebreak"": 4 } },
                    { ""name"": ""Heat 1"", ""type"": 2, ""duration"": ""8L"", ""offset"": 30, ""grid"": { ""type"": 2, ""tiebreak"": 4 } }
                ]
            }";

            var setup = Parse(json);

            Assert.Equal(7, setup.TemplateId);
            Assert.Equal("Club night", setup.EventName);
            // The stored class ids mix a numeric string, a non-numeric string and a number; the
            // expected [3, 5] keeps the two that read as numbers and drops "x".
            Assert.Equal(new[] { 3, 5 }, setup.RaceClassIds);
            // The stored kart assignment is None, yet the expected value is Manual, the default
            // that Parse passes in.
            Assert.Equal(KartAssignmentType.Manual, setup.KartAssignmentType);
            Assert.True(setup.CreateKarts);
            Assert.Equal(12, setup.NumberOfCompetitors);
            // A prefix made only of a space is expected to come back as "Driver".
            Assert.Equal("Driver", setup.CompetitorPrefix);
            Assert.Equal("CN", setup.ResultCodePrefix);
            var grid = Assert.Single(setup.GenerateGridsForGroups);
            Assert.Equal("Juniors", grid.GroupName);
            Assert.Equal(3, grid.HeatsPerDriver);
            Assert.Equal(new[] { "Practice", "Heat 1" }, setup.Sessions.Select(s => s.Name));
            // The practice session's grid has type 0, and the test expects no grid at all for it.
            Assert.Null(setup.Sessions[0].Grid);
            Assert.Equal((int?)2, setup.Sessions[1].Grid.GridTypeId);
            // The heat's stored offset of 30 is expected as a start offset of 30 minutes.
            Assert.Equal(30, setup.Sessions[1].StartTimeOffset.Value.TotalMinutes);
        }

        /// <summary>
        /// Class ids may be a list of numbers or numeric strings, or one number; a lone string
        /// gives no ids; the single classId is used only when classIds is absent, as the fourth and
        /// fifth rows show.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""classIds"": [4, ""6""] }", new[] { 4, 6 })]
        [InlineData(@"{ ""classIds"": 4 }", new[] { 4 })]
        [InlineData(@"{ ""classIds"": ""4"" }", new int[0])]
        [InlineData(@"{ ""classId"": 9 }", new[] { 9 })]
        [InlineData(@"{ ""classIds"": [4], ""classId"": 9 }", new[] { 4 })]
        [InlineData(@"{ }", new int[0])]
        public void ClassIds_TakeAListOrOneNumber(string json, int[] expected)
        {
            Assert.Equal(expected, Parse(json).RaceClassIds);
        }

        /// <summary>
        /// Null, broken text, an empty string and JSON null all fall back to the same defaults: no
        /// classes, no sessions, drivers imported and no karts created.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{ not json")]
        [InlineData("")]
        [InlineData("null")]
        public void MissingOrBrokenTemplate_GivesDefaults(string json)
        {
            var setup = Parse(json);

            Assert.Empty(setup.RaceClassIds);
            Assert.Empty(setup.Sessions);
            Assert.True(setup.ImportDrivers);
            Assert.False(setup.CreateKarts);
        }
    }
}

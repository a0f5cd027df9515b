using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using ObriNo.Core.Infrastructure;

namespace RaceManagement.Core.Data
{
    /// <summary>
    /// Reads heat templates from the grid templates folder and builds one when none is stored.
    /// Each file holds the branch for one number of competitors: "{e}.json" is a JSON array of
    /// templates in their stored keys (e, k, rr, nr, gs). Competitor numbers run from 1 to e.
    /// </summary>
    public class TemplateRepository : ITemplateRepository
    {
        public Template Load(int numberOfCompetitors, int maxPerRace, int heatsPerCompetitor, bool allowVariableHeats, bool keepGroupsTogether, string templatesDirectoryOverride)
        {
            var directory = string.IsNullOrWhiteSpace(templatesDirectoryOverride)
                ? PrivenexFolders.GetGridTemplatesDirectory()
                : templatesDirectoryOverride;
            var perRace = Math.Max(1, Math.Min(maxPerRace, numberOfCompetitors));
            var fewestRaces = (int) Math.Ceiling((double) numberOfCompetitors * heatsPerCompetitor / perRace);

            // A stored template that runs more races than needed is only taken when the heat count
            // may vary.
            var stored = LoadBranch(directory, numberOfCompetitors)
                .FirstOrDefault(t => t.MaxPerRace == perRace && t.NumberOfRacesPerDriver == heatsPerCompetitor
                                     && (allowVariableHeats || t.NumberOfActualRaces == fewestRaces));

            return stored ?? Build(numberOfCompetitors, perRace, heatsPerCompetitor, fewestRaces, keepGroupsTogether);
        }

        private static IEnumerable<Template> LoadBranch(string directory, int numberOfCompetitors)
        {
            var path = Path.Combine(directory, numberOfCompetitors + ".json");
            if (!File.Exists(path))
                return Enumerable.Empty<Template>();

            using (var stream = File.OpenRead(path))
            {
                return (List<Template>) new DataContractJsonSerializer(typeof(List<Template>)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Each round lists every competitor once and the rounds are dealt into the heats one
        /// after another, so heat sizes differ by at most one. A heat that runs over into the next
        /// round takes the first competitors of that round it does not already hold. Unless groups
        /// are kept together, each round starts half a heat further on and steps through the
        /// competitors by a different stride, so the opponents change from round to round.
        /// </summary>
        private static Template Build(int numberOfCompetitors, int perRace, int heatsPerCompetitor, int numberOfRaces, bool keepGroupsTogether)
        {
            var entries = numberOfCompetitors * heatsPerCompetitor;
            var heats = Enumerable.Range(0, numberOfRaces).Select(i => new List<int>()).ToList();
            // Strides coprime to the count visit every competitor; a stride above half the count
            // only mirrors a smaller one, so the widest strides below half come after 1.
            var strides = new[] { 1 }
                .Concat(Enumerable.Range(2, Math.Max(0, numberOfCompetitors / 2 - 1)).Reverse()
                    .Where(s => GreatestCommonDivisor(s, numberOfCompetitors) == 1))
                .ToList();

            var heatIndex = 0;
            for (var round = 0; round < heatsPerCompetitor; round++)
            {
                var stride = keepGroupsTogether ? 1 : strides[round % strides.Count];
                var shift = keepGroupsTogether ? 0 : round * Math.Max(1, perRace / 2);
                var pending = Enumerable.Range(0, numberOfCompetitors).Select(i => (shift + i * stride) % numberOfCompetitors + 1).ToList();
                while (pending.Count > 0)
                {
                    var heatSize = entries / numberOfRaces + (heatIndex < entries % numberOfRaces ? 1 : 0);
                    if (heats[heatIndex].Count == heatSize)
                        heatIndex++;

                    var entrant = pending.First(c => !heats[heatIndex].Contains(c));
                    heats[heatIndex].Add(entrant);
                    pending.Remove(entrant);
                }
            }

            return new Template
            {
                NumberOfCompetitors = numberOfCompetitors,
                MaxPerRace = perRace,
                NumberOfRacesPerDriver = heatsPerCompetitor,
                NumberOfActualRaces = numberOfRaces,
                Heats = heats
            };
        }

        private static int GreatestCommonDivisor(int a, int b)
        {
            return b == 0 ? a : GreatestCommonDivisor(b, a % b);
        }
    }
}

using System;
using System.Collections.Generic;
using RaceManagement.Core.Model;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One booked class and its competitors.
    /// </summary>
    public class ImportClass
    {
        public Guid Id { get; set; }

        public Guid ClsId { get; set; }

        public string ExternalId { get; set; }

        public int? ChampionshipId { get; set; }

        public string ClassCode { get; set; }

        public string FormattedClassCode { get; set; }

        public string ClassName { get; set; }

        /// <summary>
        /// The timing class matched to the booked class, when there is one.
        /// </summary>
        public RaceClass RaceClass { get; set; }

        public ImportCompetitorGroup[] CompetitorGroups { get; set; }

        public IEnumerable<ImportEventCompetitor> Competitors { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// One booked class within an imported class group and the race class and championship it
    /// is run in.
    /// </summary>
    public class GroupedClassInfo
    {
        public Guid Id { get; set; }
        public Guid ClsId { get; set; }
        public string ExternalId { get; set; }
        public int? ChampionshipId { get; set; }
        public string ClassCode { get; set; }
        public string FormattedClassCode { get; set; }
        public IEnumerable<ImportCompetitorGroupInfo> CompetitorGroups { get; set; }
        public string ClassName { get; set; }
        public int? RaceClassId { get; set; }
        public string SubClass { get; set; }
        public int NumberOfCompetitors { get; set; }
        public bool HasGrids { get; set; }
        public int Sequence { get; set; }
    }
}

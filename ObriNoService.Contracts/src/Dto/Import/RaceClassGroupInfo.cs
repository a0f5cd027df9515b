using System;
using System.Linq;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Group of booked classes run together in an imported event, with how it is run.
    /// </summary>
    public class RaceClassGroupInfo
    {
        public Guid GroupId { get; set; }
        public string Name { get; set; }
        public int Sequence { get; set; }
        /// <summary>
        /// Spelled as it stands; the name is part of the JSON.
        /// </summary>
        public int NubmerOfHeats { get; set; }
        public GroupTypeInfo GroupType { get; set; }
        public int? TrackId { get; set; }
        public GroupedClassInfo[] ClassGrouping { get; set; }
        public ClassGroupFormatInfo Format { get; set; }
        public ClassGroupPracticeType PracticeType { get; set; }
        public int MaxOnGrid { get; set; }
        public int FinalAutoQualifiers { get; set; }
        public int NumberToPromote { get; set; }
        /// <summary>
        /// Event template id when the group is run from a template.
        /// </summary>
        public int Template { get; set; }
        public TemplateSessionDurationInfo[] TemplateDurations { get; set; }
        public short? ChampRound { get; set; }
        public bool Removed { get; set; }

        public int NumberOfCompetitors => ClassGrouping?.Sum(c => c.NumberOfCompetitors) ?? 0;

        public string ClassCodes => string.Join(",", (ClassGrouping ?? new GroupedClassInfo[0]).Select(c => c.ClassCode));

        public string FormattedClassCodes => string.Join(",", (ClassGrouping ?? new GroupedClassInfo[0]).Select(c => c.FormattedClassCode));

        /// <summary>
        /// The group's class codes, sorted and joined with "_"; keys the group's template.
        /// </summary>
        public string ClassKey => string.Join("_", (ClassGrouping ?? new GroupedClassInfo[0]).Select(c => c.ClassCode).OrderBy(c => c));
    }
}

/*
 * Holds one championship entry for an event screen: settable DTO references and flags, plus
 * read-only values derived from them. RaceClassId and Name fall back to -1 and an empty string
 * when RaceClass is null, and Info summarises Groups.
 */
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events
{
    public class ChampionshipViewModel
    {
        public EventChampionshipInfo Championship { get; set; }

        public int ChampionshipId { get; set; }

        public string ChampionshipName { get; set; }

        public RaceClassInfo RaceClass { get; set; }

        public int RaceClassId => RaceClass != null ? RaceClass.RaceClassId : -1;

        public string Name => RaceClass != null ? RaceClass.Name : "";

        public string ClassName { get; set; }

        public SubClassInfo[] SubClasses { get; set; }

        public bool AllowPersonalTx { get; set; }

        public bool IsOwnerDriver { get; set; }

        public bool IsTeamEvent { get; set; }

        public bool MembersOnly { get; set; }

        public CompetitorGroupInfo[] Groups { get; set; }

        public bool HasBonusPoints { get; set; }

        /// <summary>
        /// Only more than one group is reported: three groups give "3 groups", while one group,
        /// none or a null array give an empty string.
        /// </summary>
        public string Info => Groups != null && Groups.Length > 1
            ? $"{Groups.Length} groups"
            : string.Empty;

        public string NumberBgColour { get; set; }

        public string NumberFgColour { get; set; }
    }
}

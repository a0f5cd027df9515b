namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Championship as run in one event, with its class, sub classes, groups and the number plate
    /// colours taken from the default group.
    /// </summary>
    public class EventChampionshipInfo
    {
        public int ChampionshipId { get; set; }
        public string ChampionshipName { get; set; }
        public RaceClassInfo RaceClass { get; set; }
        public SubClassInfo[] SubClasses { get; set; }
        public bool MembersOnly { get; set; }
        public bool IsVisible { get; set; }
        public CompetitorGroupInfo[] Groups { get; set; }
        public string DerrivedNumberBgColour { get; set; }
        public string DerrivedNumberFgColour { get; set; }
        public string DerrivedNoviceNumberBgColour { get; set; }
        public string DerrivedNoviceNumberFgColour { get; set; }
        public bool HasBonusPoints { get; set; }
    }
}

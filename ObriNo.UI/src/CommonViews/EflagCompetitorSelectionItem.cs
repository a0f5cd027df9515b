/*
 * Carries one competitor for an e-flag selection list: the race competitor id plus the number,
 * name and plate colours to show. All values are fixed by the constructor and exposed read-only,
 * and the colours stay strings with no parsing or checking here.
 */
namespace ObriNo.UI.CommonViews
{
    public class EflagCompetitorSelectionItem
    {
        public EflagCompetitorSelectionItem(int raceCompetitorId,
                                            string competitorNumber,
                                            string competitorName,
                                            string backgroundColour,
                                            string textColour)
        {
            RaceCompetitorId = raceCompetitorId;
            CompetitorNumber = competitorNumber;
            CompetitorName = competitorName;
            BackgroundColour = backgroundColour;
            TextColour = textColour;
        }

        public int RaceCompetitorId { get; }
        public string CompetitorNumber { get; }
        public string CompetitorName { get; }
        public string BackgroundColour { get; }
        public string TextColour { get; }
    }
}

namespace RaceManagement.Exports.Excel.ChampTable
{
    /// <summary>
    /// Championship tables as posted to the results service. Property names are sent in snake_case
    /// (UnderscoreMappingResolver), e.g. TimingSystemId as timing_system_id.
    /// </summary>
    public class ChampTableUploadModel
    {
        public int? TimingSystemId { get; set; }

        public ChampTableUploadTable[] Tables { get; set; }
    }

    /// <summary>
    /// One championship: its layout of rounds and the standings shown.
    /// </summary>
    public class ChampTableUploadTable
    {
        public int ChampionshipId { get; set; }

        public string Name { get; set; }

        public string ChampionshipCode { get; set; }

        public string ClassCode { get; set; }

        public string ClassName { get; set; }

        public int NumberOfRounds { get; set; }

        public bool CombineRoundScores { get; set; }

        public int HeatsPerRound { get; set; }

        public int PreFinalsPerRound { get; set; }

        public int FinalsPerRound { get; set; }

        public bool ShowDriverNumber { get; set; }

        public ChampTableUploadCompetitor[] Competitors { get; set; }
    }

    /// <summary>
    /// A competitor's standing: TotalScore is every score, BestScore what counts after drops.
    /// </summary>
    public class ChampTableUploadCompetitor
    {
        public int Position { get; set; }

        public int CompetitorId { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string SubClass { get; set; }

        public bool IsNovice { get; set; }

        public string Team { get; set; }

        public double TotalScore { get; set; }

        public double BestScore { get; set; }

        public double? Penalty { get; set; }

        public ChampTableUploadScore[] Scores { get; set; }

        public ChampTableUploadBonusPoints[] BonusPoints { get; set; }
    }

    /// <summary>
    /// One score of a round, e.g. round 2, session type "H", number 1. EventCode is the results
    /// event code of the event it was scored at, null when it has none.
    /// </summary>
    public class ChampTableUploadScore
    {
        public int RoundNumber { get; set; }

        public string SessionTypeCode { get; set; }

        public int SessionTypeNumber { get; set; }

        public string EventCode { get; set; }

        public double? Score { get; set; }

        public int Position { get; set; }

        public bool Dropped { get; set; }

        public bool MustCount { get; set; }

        public bool Excluded { get; set; }

        public string ExclusionCode { get; set; }
    }

    public class ChampTableUploadBonusPoints
    {
        public int RoundNumber { get; set; }

        public double Points { get; set; }
    }
}

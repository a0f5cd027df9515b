namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds a batch of competitors to a championship in one call.
    /// </summary>
    public class AddChampionshipCompetitorsArgs : CommandArgsBase<AddChampionshipCompetitorsArgs.Response>
    {
        public static readonly string Command = "ADDCHAMPCMPS";

        public int ChampionshipId { get; set; }
        public AddChampionshipCompetitorsInfo[] Competitors { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }

    /// <summary>
    /// One competitor to add to a championship; a null transponder means none.
    /// </summary>
    public class AddChampionshipCompetitorsInfo
    {
        public string Number { get; set; }
        public string Name { get; set; }
        public int? Transponder { get; set; }
        public string SubClass { get; set; }
        public bool IsNovice { get; set; }
        public string LicenceNumber { get; set; }
    }
}

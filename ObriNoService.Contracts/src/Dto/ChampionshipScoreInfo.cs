/*
 * One competitor's championship score entry for a session or round, with its position and status
 * flags, and an effective score in which a manual value overrides the computed one.
 */
namespace ObriNoService.Contracts.Dto
{
    public class ChampionshipScoreInfo
    {
        public int Id {get; set;}
        public short RoundNumber {get; set;}
        public int EventId {get; set;}
        public int SessionId {get; set;}
        public int MergeId {get; set; }

        public string SessionName {get; set;}
        public string SessionTypeCode {get; set;}
        public short SessionTypeNumber {get; set;}
        public double? TrueScore {get; set;}
        /// <summary>
        /// Read-only and computed on each read: ManualScore wins when set, so TrueScore 12 with
        /// ManualScore 10 reads 10, and with ManualScore null reads 12.
        /// </summary>
        public double? Score {get { return ManualScore ?? TrueScore; }}
        
        public double? ManualScore { get; set; }
        public short? Position {get; set;}
        
        public bool Excluded {get; set;}
        public string ExclusionCode {get; set;}

        public bool MustCount {get; set; }

        public bool Dropped {get; set;}

        public int ScoreNumber {get; set;}
        public bool IsAdjusted { get; set; }

        public bool NonMember { get; set; }
        public bool Abandoned { get; set; }
    }
}

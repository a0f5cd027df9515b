/*
 * Carries the request that creates a championship: the client fills RaceClassId and any settings
 * it wants to override. The matching Response, tied to the ADDCHAMP command id, reports the
 * outcome but returns no id for the new championship.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Creates a championship for a race class. The settings mirror UpdateChampionshipArgs: null
    /// leaves the default of the new championship.
    /// </summary>
    public class AddChampionshipArgs : CommandArgsBase<AddChampionshipArgs.Response>
    {
        /// <summary>
        /// RaceClassId is the only value that must be given. Every setting below is nullable, a
        /// string or an array, so a caller can send just a class.
        /// </summary>
        public int RaceClassId { get; set; }

        public string NewName { get; set; }
        public bool? IsArchived { get; set; }

        public short? MinimumEntry { get; set; }

        public bool? MembersOnly { get; set; }
        public bool? MustCountNonMemberScores { get; set; }

        public int? NumberOfRounds { get; set; }

        public short? HeatsPerRound { get; set; }
        public short? PreFinalsPerRound { get; set; }
        public short? FinalsPerRound { get; set; }

        public short? HeatsToDrop { get; set; }
        public short? PreFinalsToDrop { get; set; }
        public short? FinalsToDrop { get; set; }

        public short? DropScoresFromRound { get; set; }
        /// <summary>
        /// These three round lists and BonusPoints are the only list-valued settings. Like the
        /// nullable settings, they may be sent as null.
        /// </summary>
        public int[] AbandonedRounds { get; set; }
        public int[] MustCountRounds { get; set; }
        public int[] MandatoryRounds { get; set; }

        public short? RoundsToDrop { get; set; }
        public bool? CombineRoundScores { get; set; }

        public ChampionshipDropScoreOption? DropScoreOption { get; set; }

        public bool? SplitBySubClass { get; set; }

        public bool? MustCountZeroScores { get; set; }
        public int? MaximumZeroOrMissingScoresToCount { get; set; }

        public MustCountExclusionOption? MustCountExclusions { get; set; }

        public bool? SeparateNovices { get; set; }

        public int? PenaltyThreshold { get; set; }

        public string ChampionshipCode { get; set; }

        public bool? LowHighPoints { get; set; }
        public bool? AutoUpload { get; set; }

        public ChampBonusPointsInfo[] BonusPoints { get; set; }

        public bool? ShowDriverNumber { get; set; }

        /// <summary>
        /// Response.CommandId returns this same field, so the request and its reply always share
        /// one command id.
        /// </summary>
        public static readonly string Command = "ADDCHAMP";
        public class Response : CommandResponseBase
        {
            public override string CommandId => AddChampionshipArgs.Command;
        }
    }
}

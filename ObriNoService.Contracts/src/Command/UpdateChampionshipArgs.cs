/*
 * Carries changes to one championship's settings, from its name and archive state to drop rules,
 * rounds and bonus points. It pairs them with a reply that reports the "UPDCHAMP" code. Most
 * settings are nullable, so a null is a value distinct from any setting, while ChampionshipId and
 * RaceClassId always carry a number.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class UpdateChampionshipArgs : CommandArgsBase<UpdateChampionshipArgs.Response>
    {
        public int ChampionshipId { get; set; }

        public int RaceClassId { get; set; }

        public string NewName { get; set; }
        public bool? IsArchived { get; set; }

        public short? MinimumEntry { get; set; }

        public bool? MembersOnly { get; set; }
        public bool? MustCountNonMemberScores { get; set; }

        public int? NumberOfRounds { get; set; }

        /// <summary>
        /// Session counts per round and drop counts come as matching sets of three, for heats,
        /// pre-finals and finals.
        /// </summary>
        public short? HeatsPerRound { get; set; }
        public short? PreFinalsPerRound { get; set; }
        public short? FinalsPerRound { get; set; }

        public short? HeatsToDrop { get; set; }
        public short? PreFinalsToDrop { get; set; }
        public short? FinalsToDrop { get; set; }

        public short? DropScoresFromRound { get; set; }
        /// <summary>
        /// The round lists are int arrays, while RoundsToDrop, DropScoresFromRound and the
        /// per-round counts use short. Each array can be null or empty, and these are two distinct
        /// values.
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

        /// <summary>
        /// An array of ChampBonusPointsInfo from the Dto namespace; null and empty are distinct
        /// values.
        /// </summary>
        public ChampBonusPointsInfo[] BonusPoints { get; set; }

        public bool? ShowDriverNumber { get; set; }
        
        public static readonly string Command = "UPDCHAMP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateChampionshipArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}

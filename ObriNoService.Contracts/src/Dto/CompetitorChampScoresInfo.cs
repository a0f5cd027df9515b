/*
 * Holds one competitor's row in a championship table and reads or edits the flat Scores array
 * behind it. GetScore and GetRoundScore select the entries for one session or a whole round and
 * hand them to CreateScore, which turns none, one or several entries into a single new summary
 * object. SetScore, SetRoundScore and SetMustCount change stored entries in place, and the first
 * two may replace Scores with a longer copy. Each public method fails if Scores is null.
 */
using System.Linq;

namespace ObriNoService.Contracts.Dto
{
    public class CompetitorChampScoresInfo
    {
        public int CompetitorChampScoresId {get; set;}
        public int Position {get; set;}
        public int CompetitorId {get; set;}
        public string CompetitorNumber {get; set;}
        public string CompetitorName {get; set;}
        public string CompetitorSubClass {get; set;}
        public bool IsCompetitorNovice {get; set;}
        public ChampionshipScoreInfo[] Scores {get; set;}
        public double TotalScore {get; set;}
        public double BestScore {get;set; }
        public short Tiebreak {get; set;}
        public double? Penalty { get; set; }
        public ChampBonusPointsInfo[] BonusPoints {get;set; }
        
        public string Chassis { get; set; }
        public string Engine { get; set; }
        public string Team { get; set; }

        /// <summary>
        /// Matches on round, session type code and session type number; several matches are merged
        /// as for a round, and no match gives a blank placeholder.
        /// </summary>
        public ChampionshipScoreInfo GetScore(string sessionTypeCode, short roundNumber, short scoreNumber)
        {
            var scores = Scores.Where(s => s.RoundNumber == roundNumber && s.SessionTypeCode == sessionTypeCode && s.SessionTypeNumber == scoreNumber).ToList();
            return CreateScore(scores);
        }


        /// <summary>
        /// Only ManualScore changes and TrueScore stays, so passing null makes Score fall back to
        /// the computed value; only the first match is touched.
        /// </summary>
        public ChampionshipScoreInfo SetScore(string sessionTypeCode, short roundNumber, short scoreNumber, double? score)
        {
            var existing =
                Scores.FirstOrDefault(
                    s =>
                    s.RoundNumber == roundNumber && s.SessionTypeCode == sessionTypeCode && s.SessionTypeNumber == scoreNumber);

            if (existing != null)
                existing.ManualScore = score;
            else
            {
                // A new entry holds just the keys and the manual value, so its Id is 0 and its
                // TrueScore is null.
                existing = new ChampionshipScoreInfo
                {
                    RoundNumber = roundNumber,
                    SessionTypeCode = sessionTypeCode,
                    SessionTypeNumber = scoreNumber,
                    ManualScore = score
                };

                // Arrays cannot grow, so Scores becomes a new copy with the entry appended; a
                // reference to the old array will not see it.
                Scores = Scores.Concat(new[] {existing}).ToArray();
            }

            return existing;
        }


        private ChampionshipScoreInfo CreateScore(System.Collections.Generic.List<ChampionshipScoreInfo> scores)
        {
            if (scores.Count == 0 )
            {
                // Nothing matched: return a blank placeholder with round 0, an empty session code
                // and no score, so callers always get an object.
                return new ChampionshipScoreInfo()
                {
                    SessionTypeCode = string.Empty,
                    RoundNumber = 0,
                    ScoreNumber = 0,
                    TrueScore = null,
                    Dropped = false,
                    Excluded =false,
                    ExclusionCode = "",
                    MustCount = false,
                    IsAdjusted = false,
                    NonMember = false,
                    Abandoned = false,
                    Position = null
                    };
            }
            if (scores.Count == 1)
            {
                // One match: copy it into a new object, storing its effective Score as TrueScore
                // and setting IsAdjusted when a manual value exists; SessionId, EventId, MergeId
                // and SessionName are not carried over.
                return new ChampionshipScoreInfo()
                {
                    Id = scores[0].Id,
                    SessionTypeCode = scores[0].SessionTypeCode,
                    RoundNumber = scores[0].RoundNumber,
                    ScoreNumber = scores[0].SessionTypeNumber,
                    TrueScore = scores[0].Score,
                    Dropped = scores[0].Dropped,
                    Excluded = scores[0].Excluded,
                    ExclusionCode = scores[0].ExclusionCode,
                    MustCount = scores[0].MustCount,
                    IsAdjusted = scores[0].ManualScore.HasValue,
                    NonMember = scores[0].NonMember,
                    Position = scores[0].Position,
                    Abandoned = scores[0].Abandoned
                };
            }
            // Several matches: Sum skips nulls, so 10 with manual 8, null and 5 give TrueScore 13
            // with IsAdjusted true, and an all-null set gives 0. Flags are true if any entry has
            // them, NonMember only if all do, and ExclusionCode comes from the first excluded
            // entry.
            return new ChampionshipScoreInfo
            {
                SessionTypeCode = string.Empty,
                RoundNumber = scores.First().RoundNumber,
                ScoreNumber = 0,
                TrueScore = scores.Sum(s => s.Score),
                Dropped = scores.Any(s => s.Dropped),
                Excluded = scores.Any(s => s.Excluded),
                ExclusionCode = scores.Where(s => s.Excluded).Select(s => s.ExclusionCode).FirstOrDefault() ?? "",
                MustCount = scores.Any(s => s.MustCount),
                IsAdjusted = scores.Any(s => s.ManualScore != null),
                NonMember = scores.All(s => s.NonMember),
                Abandoned = scores.Any(s => s.Abandoned),
                Position = null
            };
        }

        /// <summary>
        /// Takes every entry of the round whatever its session, so heats scoring 10 and 6 read as
        /// 16.
        /// </summary>
        public ChampionshipScoreInfo GetRoundScore(short roundNumber)
        {
            var scores = Scores.Where(s => s.RoundNumber == roundNumber).ToList();
            return CreateScore(scores);
        }

        /// <summary>
        /// Sets ManualScore on the round's first entry only, so if that is the heat scoring 10,
        /// setting 20 makes the round read 26. When the round has no entry, a new one is appended
        /// and null is returned, because existing still holds the failed lookup.
        /// </summary>
        public ChampionshipScoreInfo SetRoundScore(short roundNumber, double? score)
        {
            var existing =
                Scores.FirstOrDefault(
                    s =>
                    s.RoundNumber == roundNumber );

            if (existing != null)
                existing.ManualScore = score;
            else
            {
                Scores = Scores.Concat(new[]
                                       {
                                           new ChampionshipScoreInfo
                                           {
                                               RoundNumber = roundNumber,
                                               ManualScore = score
                                           }
                                       })
                               .ToArray();

            }

            return existing;
        }

        /// <summary>
        /// Finds the stored entry by Id, so the argument can be a copy made by GetScore; Id 0
        /// matches the first entry whose Id is 0. Returns that entry, or null if none matches.
        /// </summary>
        public ChampionshipScoreInfo SetMustCount(ChampionshipScoreInfo score, bool mustCount)
        {
            var existing =
                Scores.FirstOrDefault(
                    s =>
                    s.Id == score.Id);

            if (existing != null)
                existing.MustCount = mustCount;

            return existing;
        }
    }
}

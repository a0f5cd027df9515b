/*
 * Builds the transfer objects for a championship standings table. ToChampionshipTableInfo takes
 * the round structure from the table's championship. It maps each competitor row through
 * ToCompetitorChampScoresInfo. That method maps each individual score through
 * ToChampionshipScoreInfo, passing the championship's members-only flag and abandoned round list.
 * The showAllCompetitors flag picks between the table's full Scores and its ScoresToShow
 * collection.
 */
using System;
using System.Linq;

using ObriNo.Core.Extensions;

using ObriNoService.Contracts.Dto;

using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Extensions
{
    public static class ChampionshipTableExtensions
    {
        public static ChampionshipTableInfo ToChampionshipTableInfo(this ChampionshipTable table, bool showAllCompetitors)
        {
            // The per-round heat, pre-final and final counts are cast to int for the DTO.
            ChampionshipTableInfo ti =
                new ChampionshipTableInfo
                {
                    ChampionshipTableId = table.Id,
                    CombineRoundScores = table.Championship.CombineRoundScores,
                    HeatsPerRound = (int)table.Championship.HeatsPerRound,
                    PreFinalsPerRound = (int)table.Championship.PreFinalsPerRound,
                    FinalsPerRound = (int)table.Championship.FinalsPerRound,
                    NumberOfRounds = table.Championship.NumberOfRounds,
                    Scores = (showAllCompetitors ? table.Scores : table.ScoresToShow).Select(s => s.ToCompetitorChampScoresInfo()).ToArray(),
                };

            // Groups bonus entries by round number and keeps only the keys, so each round with
            // bonus points appears once. Entries for rounds 2, 2 and 5 give [2, 5], in order of
            // first appearance. A null BonusPoints gives an empty array.
            ti.BonusRounds = (table.Championship.BonusPoints ?? Enumerable.Empty<ChampionshipBonusPoints>()).ToLookup(x => x.RoundNumber).Select(x=>x.Key).ToArray();
            ti.IsOwnerDriver = table.Championship.RaceClass.IsOwnerDriver.IsTrue();
            ti.ShowDriverNumber = table.Championship.ShowDriverNumber;

            return ti;
        }

        /// <summary>
        /// Competitor identity comes through scores.Competitor. The settings needed for each round
        /// score come through Competitor.Championship, so both links must be set. The row's
        /// BonusPoints map is keyed by round number, and each pair becomes a RoundNumber/Points
        /// entry.
        /// </summary>
        public static CompetitorChampScoresInfo ToCompetitorChampScoresInfo(this CompetitorChampScores scores)
        {
            return new CompetitorChampScoresInfo
                   {
                       CompetitorChampScoresId = scores.Id,
                       Position = scores.Position,
                       CompetitorId = scores.Competitor.Id,
                       CompetitorNumber = scores.Competitor.Number,
                       CompetitorName = scores.Competitor.Name,
                       CompetitorSubClass = scores.Competitor.SubClass,
                       
                       BestScore = scores.BestScore,
                       TotalScore = scores.TotalScore,
                       Tiebreak = scores.Tiebreak,
                       Penalty = scores.Penalty,

                       IsCompetitorNovice = scores.Competitor.IsNovice,

                       Scores = scores.Scores.Select(s => ToChampionshipScoreInfo(s, scores.Competitor.Championship.MembersOnly, scores.Competitor.Championship.AbandonedRounds)).ToArray(),
                       BonusPoints = scores.BonusPoints.Select(x => new ChampBonusPointsInfo { RoundNumber = x.Key, Points = x.Value }).ToArray(),

                       Chassis = scores.Chassis,
                       Engine = scores.Engine,
                       Team = scores.Team,
                   };
        }

        /// <summary>
        /// Event, session and merge ids become 0, and the session name becomes null, when that link
        /// is absent on the score.
        /// </summary>
        public static ChampionshipScoreInfo ToChampionshipScoreInfo(this ChampionshipScore score, bool membersOnly, int[] abandonedRounds)
        {
            // An excluded score reports its own code, or "EX" when that code is null or
            // whitespace. A score that is not excluded reports an empty string. NonMember is set
            // only in members-only championships, for a score that has a TrueScore value and is
            // not flagged as a member.
            var si = new ChampionshipScoreInfo
                     {
                         Id = score.Id,
                         Position = score.Position,
                         EventId = score.Event == null ? 0 : score.Event.Id,
                         SessionId = score.Session == null ? 0 : score.Session.Id,
                         MergeId = score.Merge == null ? 0 : score.Merge.Id,
                         SessionName = score.Session == null ? null : score.Session.Name,
                         SessionTypeCode = score.SessionTypeCode,
                         SessionTypeNumber = score.SessionTypeNumber,
                         RoundNumber = score.RoundNumber,
                         ManualScore = score.ManualScore,
                         TrueScore = score.TrueScoreVal(membersOnly),
                         Dropped = score.Dropped,
                         MustCount = score.MustCountScore,
                         Excluded = score.Excluded,
                         ExclusionCode = score.Excluded ? !string.IsNullOrWhiteSpace(score.ExclusionCode) ? score.ExclusionCode : "EX" : "",
                         NonMember = (membersOnly && score.TrueScore.HasValue && !score.IsMember),
                         ScoreNumber = (int)score.SessionTypeNumber,
                     };

            // IsAdjusted marks scores carrying a manual override value.
            si.IsAdjusted = score.ManualScore.HasValue;
            // A score is abandoned when its round number is in the list. For example, round 3 with
            // abandonedRounds [3, 7] gives true.
            si.Abandoned = abandonedRounds.Contains(score.RoundNumber);

            return si;
        }
    }
}

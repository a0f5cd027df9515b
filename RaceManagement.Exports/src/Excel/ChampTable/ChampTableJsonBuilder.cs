/*
 * Turns championship tables into the upload model. CreateJson passes each table through
 * CreateTable, which can recalculate it first, and then copies the championship's round layout and
 * each shown standing. A standing carries the competitor's details, its scores in round order and
 * its bonus points. Each score's event id is looked up in the supplied dictionary, and a score
 * with no event or an unknown id gets a null EventCode. Recalculation runs on the table objects
 * the caller passed in.
 */
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Exports.Excel.ChampTable
{
    /// <summary>
    /// Builds the upload model of championship tables for a results site, giving each score the
    /// results event code of the event it came from.
    /// </summary>
    public class ChampTableJsonBuilder
    {
        /// <summary>
        /// Copied as-is into the model, which widens it to int?, so a null id stays null.
        /// </summary>
        private readonly short? _timingSystemId;
        /// <summary>
        /// Enumerated once per CreateJson call, so a deferred query passed in is evaluated again on
        /// every call.
        /// </summary>
        private readonly IEnumerable<ChampionshipTable> _tables;
        /// <summary>
        /// Keyed by event id, as read from s.Event.Id, with the results event code as the value.
        /// </summary>
        private readonly IDictionary<int, string> _eventCodesById;

        public ChampTableJsonBuilder(short? timingSystemId, IEnumerable<ChampionshipTable> tables, IDictionary<int, string> eventCodesById)
        {
            _timingSystemId = timingSystemId;
            _tables = tables;
            _eventCodesById = eventCodesById;
        }

        /// <summary>
        /// With recalculate, each table's positions, totals and drops are worked out again first
        /// (the standings shown, not every competitor).
        /// </summary>
        public ChampTableUploadModel CreateJson(bool recalculate)
        {
            // ToArray makes the mapping run here, so any recalculation happens during this call
            // rather than when the model is serialized.
            return new ChampTableUploadModel
            {
                TimingSystemId = _timingSystemId,
                Tables = _tables.Select(t => CreateTable(t, recalculate)).ToArray()
            };
        }

        private ChampTableUploadTable CreateTable(ChampionshipTable table, bool recalculate)
        {
            if (recalculate)
            {
                // This must run before ScoresToShow is read below, or the copied positions and
                // drops would be the ones from before recalculation.
                table.Recalculate(false);
            }

            var championship = table.Championship;
            // ClassCode and ClassName are null when the championship has no RaceClass. Scores are
            // sorted by RoundNumber with a stable sort, so heats and finals of the same round keep
            // their original order. BonusPoints pairs become entries with Key as the round, e.g.
            // {3: 5.0} gives RoundNumber 3, Points 5.0. A table with nothing to show yields an
            // empty Competitors array.
            return new ChampTableUploadTable
            {
                ChampionshipId = championship.Id,
                Name = championship.Name,
                ChampionshipCode = championship.ChampionshipCode,
                ClassCode = championship.RaceClass?.Code,
                ClassName = championship.RaceClass?.Name,
                NumberOfRounds = championship.NumberOfRounds,
                CombineRoundScores = championship.CombineRoundScores,
                HeatsPerRound = championship.HeatsPerRound,
                PreFinalsPerRound = championship.PreFinalsPerRound,
                FinalsPerRound = championship.FinalsPerRound,
                ShowDriverNumber = championship.ShowDriverNumber,
                Competitors = table.ScoresToShow.Select(cs => new ChampTableUploadCompetitor
                {
                    Position = cs.Position,
                    CompetitorId = cs.Competitor.Id,
                    Number = cs.Competitor.Number,
                    Name = cs.Competitor.Name,
                    SubClass = cs.Competitor.SubClass,
                    IsNovice = cs.Competitor.IsNovice,
                    Team = cs.Team,
                    TotalScore = cs.TotalScore,
                    BestScore = cs.BestScore,
                    Penalty = cs.Penalty,
                    Scores = cs.Scores.OrderBy(s => s.RoundNumber).Select(s => new ChampTableUploadScore
                    {
                        RoundNumber = s.RoundNumber,
                        SessionTypeCode = s.SessionTypeCode,
                        SessionTypeNumber = s.SessionTypeNumber,
                        EventCode = s.Event != null && _eventCodesById.TryGetValue(s.Event.Id, out var code) ? code : null,
                        Score = s.Score(championship.MembersOnly),
                        Position = s.Position,
                        Dropped = s.Dropped,
                        MustCount = s.MustCountScore,
                        Excluded = s.Excluded,
                        ExclusionCode = s.ExclusionCode
                    }).ToArray(),
                    BonusPoints = cs.BonusPoints.Select(bp => new ChampTableUploadBonusPoints { RoundNumber = bp.Key, Points = bp.Value }).ToArray()
                }).ToArray()
            };
        }
    }
}

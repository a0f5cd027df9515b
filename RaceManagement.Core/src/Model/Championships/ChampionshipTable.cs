/*
 * Builds and ranks a championship standings table from race results, holding one
 * CompetitorChampScores row per competitor in Scores. AddEventScores is the main entry point:
 * ClearScores first takes this event's scores (and loose placeholder scores for the affected
 * rounds) off every row and returns them keyed by competitor id. AddScores and AddMerge then
 * rebuild each round from sessions and merges, carrying manual scores and must-count overrides
 * over from those old scores. After that, some old scores are put back, bonus-round eligibility is
 * set, and Recalculate re-sorts the rows and numbers positions within each class group.
 * RemoveScores deletes one event's scores for chosen competitors and also ends in Recalculate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Extensions;

namespace RaceManagement.Core.Model.Championships
{
    /// <summary>
    /// Entity whose working state is the Scores list; Scores may be null until AddScores, AddMerge
    /// or Recalculate assigns a new list.
    /// </summary>
    public class ChampionshipTable : IEntity
    {
        /// <summary>
        /// When CombineRoundScores is off, AddScores only scores sessions whose championship
        /// session type code is one of these three.
        /// </summary>
        private readonly List<string> _supportedSessionTypeCodes = new List<string> { ChampionshipSessionType.Heat.Code(), ChampionshipSessionType.PreFinal.Code(), ChampionshipSessionType.Final.Code() };

        public virtual int Id { get; set; }

        public virtual Championship Championship { get; set; }

        /// <summary>
        /// After Recalculate, rows are in class-group order with Position numbered within each
        /// group; before that, order follows insertion.
        /// </summary>
        public virtual IList<CompetitorChampScores> Scores { get; set; }

        /// <summary>
        /// Returns a new filtered list on each read, or null when Scores is null; rows are kept
        /// only if HasEligableScores passes for the highest round reached by anyone.
        /// </summary>
        public virtual IList<CompetitorChampScores> ScoresToShow
        {
            get
            {
                if (Scores == null)
                {
                    return null;
                }

                // Highest RoundNumber over all rows, skipping rows with no scores so Max is never
                // called on an empty set; 0 when no row has scores. Example: A has rounds 1 and 2,
                // B has rounds 1 to 3, giving 3.
                var roundsCompleted =
                    Scores
                        .Where(s => s.Scores.Any())
                        .Select(s => s.Scores.Max(x => x.RoundNumber))
                        .OrderByDescending(x => x)
                        .FirstOrDefault();
                return Scores.Where(cs => cs.HasEligableScores(roundsCompleted)).ToList();
            }
        }

        /// <summary>
        /// Both dictionaries are keyed by championship round number. Clearing must come first
        /// because AddScores and AddMerge add to any matching score they find, so leftover scores
        /// from an earlier run would be counted twice.
        /// </summary>
        public virtual void AddEventScores(Event @event, Dictionary<short, List<Session>> eventSessions, Dictionary<short, List<Merge>> merges)
        {
            // Rounds to clear are the union of session and merge round keys; the returned old
            // scores feed the carry-over of manual scores and overrides, and the restore loop
            // below.
            var roundScores = ClearScores(@event.Id, eventSessions.Keys.Concat(merges.Keys).ToList());
            // Collects ids that AddScores or AddMerge report as handled; only competitors missing
            // from this set are candidates for restoring old scores.
            var updatedCompetitors = new HashSet<int>();

            foreach (var pair in eventSessions)
            {
                updatedCompetitors.AddRange(AddScores(@event, pair.Value, pair.Key, roundScores));
            }

            foreach (var pair in merges)
            {
                updatedCompetitors.AddRange(AddMerge(@event, pair.Value, pair.Key, roundScores));
            }

            // Flattened session list, used only to test whether an old score's session is part of
            // this run.
            var sessions = eventSessions.SelectMany(x => x.Value).ToList();

            // cache off any un-updated scores from the db, restoring them if they didn't get updated _and_ their session didn't save
            foreach (var score in roundScores.Where(x => !updatedCompetitors.Contains(x.Key)))
            {
                // Rows for karts or for competitors that no longer have a row are skipped, so
                // their old scores stay dropped.
                var competitorScore = Scores.FirstOrDefault(x => x.Competitor.Id == score.Key);
                if (competitorScore == null || competitorScore.Competitor.IsKart.IsTrue())
                {
                    continue;
                }

                // An old score is left out only when it has a value under the championship's
                // members-only setting, has a session, and that session is one of the sessions
                // passed in; every other old score goes back onto the row.
                foreach (var s in score.Value.Where(s => !s.Score(Championship.MembersOnly).HasValue || s.Session == null || !sessions.Any(x => x.Id == s.Session.Id)))
                {
                    competitorScore.Scores.Add(s);
                }
            }

            // Runs after scoring so that rows created by AddScores or AddMerge are found when
            // bonus rounds are set.
            RecalculateEligableBonusRounds(@event, eventSessions, merges);

            // false leaves out competitors with no scores; this must come last so restored scores
            // count in the ranking.
            Recalculate(false);
        }

        /// <summary>
        /// For each event competitor that already has a row, gathers the rounds they took part in
        /// and hands that set to SetEligableBonusRounds or SetIneligableBonusRounds, depending on
        /// EligableForBonusPoints. Example: active in a round 2 session and in a round 3 merge
        /// result gives {2, 3}. Event competitors without a row are skipped.
        /// </summary>
        private void RecalculateEligableBonusRounds(Event @event, Dictionary<short, List<Session>> eventSessions, Dictionary<short, List<Merge>> merges)
        {
            if (Scores == null)
            {
                return;
            }

            foreach (var eventCompetitor in @event.EventCompetitors)
            {
                var score = Scores.FirstOrDefault(s => s.Competitor.Id == eventCompetitor.Competitor.Id);
                if (score != null)
                {
                    // A round is included when any active race competitor in its sessions, or any
                    // non-null result in its merges, has this event competitor's id.
                    var competitorRounds = new HashSet<int>(eventSessions.Where(es => es.Value.SelectMany(s => s.ActiveRaceCompetitors).Any(rc => rc.EventCompetitorId == eventCompetitor.Id))
                                                                         .Select(es => (int)es.Key)
                                                            .Concat(merges.Where(em => em.Value.SelectMany(m => m.Results).Any(r => r != null && r.EventCompetitorId == eventCompetitor.Id))
                                                                                       .Select(em => (int)em.Key)));

                    if (eventCompetitor.EligableForBonusPoints)
                    {
                        score.SetEligableBonusRounds(competitorRounds);
                    }
                    else
                    {
                        score.SetIneligableBonusRounds(competitorRounds);
                    }
                }
            }
        }

        /// <summary>
        /// Scores completed merges for one round and returns the ids of competitors given a score.
        /// The behaviour matches AddScores in combined mode, except that a separate score is kept
        /// per merge.
        /// </summary>
        private HashSet<int> AddMerge(Event @event, List<Merge> merges, short roundNumber, Dictionary<int, List<ChampionshipScore>> oldScores)
        {
            var updatedCompetitors = new HashSet<int>();

            if (Scores == null)
            {
                Scores = new List<CompetitorChampScores>();
            }

            // Counts distinct event competitors per class code across all results of the merges
            // passed in. Classes below Championship.MinEntry are dropped, and their competitors
            // get no merge score. Example: MinEntry 3, class A with 4 entrants and B with 2 gives
            // {A: 4}.
            Dictionary<string, int> classEntries = merges.SelectMany(m => m.Results)
                                                         .Select(rc => rc.EventCompetitor)
                                                         .Distinct()
                                                         .GroupBy(x => x.RaceClass.Code)
                                                         .Where(x => x.Count() >= Championship.MinEntry)
                                                         .ToDictionary(x => x.Key, x => x.Count());

            // Only complete merges that have champ points and a positive ChampRound equal to this
            // round are scored.
            foreach (var m in merges.Where(m => m.ChampPoints.Any() && m.ChampRound.HasValue && m.ChampRound > 0 && m.ChampRound == roundNumber && m.Status == MergeStatus.Complete))
            {
                // Results count only for non-kart competitors of this championship.
                foreach (var res in m.Results.Where(cr => cr != null && cr.EventCompetitor != null && cr.EventCompetitor.Competitor.Championship.Id == Championship.Id && !cr.EventCompetitor.Competitor.IsKart.IsTrue()))
                {
                    if (classEntries.ContainsKey(res.EventCompetitor.RaceClass.Code))
                    {
                        // Old scores carrying a ManualScore; a new score takes the manual value of
                        // the first one in the same round.
                        var oldChampScores = oldScores.TryGetValue(res.EventCompetitor.Competitor.Id, out var res2) ? res2.Where(x => x.ManualScore.HasValue)
                                                                                                                      .ToList()
                                      : new List<ChampionshipScore>();

                        // Old scores flagged MustCountScore, the source for restoring
                        // MustCountOverride by round.
                        var mustCountOverrideScores = oldScores.TryGetValue(res.EventCompetitor.Competitor.Id, out var res3) ? res3.Where(x => x.MustCountScore)
                                                                                                                                    .ToList()
                                      : new List<ChampionshipScore>();

                        // Rows are found by competitor id, and one is created on first use, so
                        // every later step can assume a row exists.
                        var score = Scores.FirstOrDefault(x => x.Competitor.Id == res.EventCompetitor.Competitor.Id);

                        if (score == null)
                        {
                            score = new CompetitorChampScores(res.EventCompetitor.Competitor);
                            Scores.Add(score);
                        }

                        // Highest SessionTypeNumber already used by this competitor for the same
                        // type code and round, or 0 if none; a new score is numbered one above it.
                        // Example: numbers 1 and 2 exist, so the new one gets 3.
                        var pos = score.Scores.Where(s => s.SessionTypeCode == m.ChampSessionTypeCode && s.RoundNumber == m.ChampRound.Value)
                                              .OrderByDescending(s => s.SessionTypeNumber)
                                              .Select(s => s.SessionTypeNumber)
                                              .FirstOrDefault();

                        // A score is reused only when round, event, type code (null taken as
                        // empty) and merge id all match. In that case several results from the
                        // same merge add into one score rather than creating duplicates.
                        var existing = score.Scores.FirstOrDefault(x => x.RoundNumber == m.ChampRound.Value
                                                                        && x.Event == @event
                                                                        && (x.SessionTypeCode ?? "") == (m.ChampSessionTypeCode ?? "")
                                                                        && x.Merge != null
                                                                        && x.Merge.Id == m.Id);
                        if (existing == null)
                        {
                            existing = new ChampionshipScore
                            {
                                RoundNumber = m.ChampRound.Value,
                                Event = @event,
                                Merge = m,
                                SessionTypeCode = m.ChampSessionTypeCode,
                                SessionTypeNumber = (short)(pos + 1),
                                TrueScore = res.ChampPoints,
                                IsMember = res.EventCompetitor.IsMember,
                                MustCount = Championship.MembersOnly && Championship.MustCountNonMemberRounds.IsTrue() && !res.EventCompetitor.IsMember,
                            };

                            var prevScore = oldChampScores.FirstOrDefault(x => x.RoundNumber == existing.RoundNumber);

                            if (prevScore != null)
                            {
                                existing.ManualScore = prevScore.ManualScore;
                            }

                            var prevOverride = mustCountOverrideScores.FirstOrDefault(x => x.RoundNumber == existing.RoundNumber);

                            if (prevOverride != null)
                            {
                                existing.MustCount = existing.MustCount;
                                existing.MustCountOverride = prevOverride?.MustCountOverride;
                            }

                            score.Scores.Add(existing);
                        }
                        else
                        {
                            // Repeat result for the same merge: points add onto the existing
                            // score.
                            existing.TrueScore += res.ChampPoints;
                        }

                        // These lines run for new and reused scores alike, so membership,
                        // exclusion and MustCount always reflect the latest result processed.
                        existing.IsMember = res.EventCompetitor.IsMember;
                        existing.Excluded = false;
                        existing.ExclusionCode = null;
                        // Excluded was just set to false, so the first part of this expression is
                        // false. MustCount therefore ends up true only when the event competitor
                        // is excluded from the meeting, replacing the value set at creation.
                        existing.MustCount = existing.Excluded && Championship.MustCountExclusions != MustCountExclusionOption.None || res.EventCompetitor.ExcludedFromMeeting.IsTrue();

                        updatedCompetitors.Add(score.Competitor.Id);
                    }
                }
            }

            return updatedCompetitors;
        }

        /// <summary>
        /// Scores one round's sessions and returns the ids treated as handled. With
        /// CombineRoundScores, it keeps one summed score per round. Otherwise it keeps one score
        /// per session, capped per type by the championship's per-round counts. When not combining,
        /// it also adds excluded placeholder scores for competitors excluded from the meeting.
        /// </summary>
        private HashSet<int> AddScores(Event @event, IEnumerable<Session> sessions, short roundNumber, Dictionary<int, List<ChampionshipScore>> oldScores)
        {
            if (Scores == null)
            {
                Scores = new List<CompetitorChampScores>();
            }

            var updatedCompetitors = new HashSet<int>();

            //getting the number of entries per championship class (includes repcharges)
            Dictionary<string, int> classEntries = sessions.SelectMany(x => x.ActiveRaceCompetitors)
                                                        .Where(c => !c.IsKartCompetitor)
                                                        .GroupBy(x => x.RaceClassCode)
                                                        .Where(x => x.GroupBy(c => c.EventCompetitorId).Count() >= Championship.MinEntry)
                                                        .ToDictionary(x => x.Key, x => x.Count());

            // Sessions run in Number order, and that order decides the SessionTypeNumber each new
            // score receives.
            foreach (var s in sessions.Where(ses => ses.ChampRound.HasValue
                                                    && ses.ChampRound > 0
                                                    && ses.ChampRound.Value == roundNumber
                                                    && ses.ChampPoints.Any()
                                                    && (Championship.CombineRoundScores || _supportedSessionTypeCodes.Contains(ses.ChampionshipSessionTypeCode)))
                                      .OrderBy(x => x.Number))
            {
                // Per-round cap for this type; unknown or null codes give 0.
                var maxScoresToCount = GetMaxScores(s.ChampionshipSessionTypeCode ?? "");

                // If another session in this list has this session as its Repechage, its
                // NumberToQualify applies: a result is scored only when its Position is at least
                // that value. With no such session the limit is 0 and every position qualifies.
                var numberToQualify = sessions.FirstOrDefault(x => x.Repechage == s)?.NumberToQualify ?? 0;

                // Uses all RaceCompetitors of the session, not only the active ones; removed
                // entries are screened out later by hasResult.
                foreach (var rc in s.RaceCompetitors.Where(rc => rc.EventCompetitor != null && rc.EventCompetitor.Competitor != null
                                                                 && rc.EventCompetitor.Competitor.Championship.Id == Championship.Id))
                {
                    //Any old scores for this round/ session
                    var competitorOldScores = oldScores.TryGetValue(rc.EventCompetitor.Competitor.Id, out var oldScore) ? oldScore : new List<ChampionshipScore>();

                    var oldChampScores = competitorOldScores.Where(x => x.ManualScore.HasValue).ToList();

                    var mustCountOverrideScores = competitorOldScores.Where(x => x.MustCountScore).ToList();

                    // First confirmed result for this event competitor that is linked to a
                    // non-kart race competitor.
                    var res = s.ConfirmedResults.FirstOrDefault(x => x != null
                                                                     && x.EventCompetitorId == rc.EventCompetitorId
                                                                     && x.RaceCompetitor != null
                                                                     && !x.RaceCompetitor.IsKartCompetitor);

                    // A score is written only for a confirmed qualifying result in a class that
                    // met MinEntry, for a race competitor that is not removed and an event
                    // competitor that is racing.
                    var hasResult = res != null && res.Position >= numberToQualify && classEntries.ContainsKey(res.RaceCompetitor.RaceClassCode) && !rc.Removed && rc.EventCompetitor.IsRacing;

                    // A competitor with no result here but with old manual scores is left
                    // unmarked. AddEventScores can then put those old scores back.
                    if (hasResult || !oldChampScores.Any())
                    {
                        updatedCompetitors.Add(rc.EventCompetitor.Competitor.Id);
                    }

                    if (hasResult)
                    {
                        var score = Scores.FirstOrDefault(x => x.Competitor.Id == res.RaceCompetitor.EventCompetitor.Competitor.Id);
                        if (score == null)
                        {
                            score = new CompetitorChampScores(res.RaceCompetitor.EventCompetitor.Competitor);
                            Scores.Add(score);
                        }

                        // Ineligible results still create the row above, but no score is added.
                        if (!res.RaceCompetitor.IneligibleForChampPoints)
                        {
                            // Combined mode: one score per round with an empty type code and
                            // number 0, summing points from every session of that round.
                            if (Championship.CombineRoundScores)
                            {
                                // Matched by round only, so points from every qualifying session
                                // of the round land in this one score.
                                var existing = score.Scores.FirstOrDefault(x => x.RoundNumber == s.ChampRound.Value);
                                if (existing == null)
                                {
                                    existing = new ChampionshipScore
                                    {
                                        RoundNumber = s.ChampRound.Value,
                                        Event = @event,
                                        SessionTypeCode = string.Empty,
                                        SessionTypeNumber = 0,
                                        TrueScore = res.ChampPoints,
                                        IsMember = res.RaceCompetitor.IsMember,
                                        MustCount = Championship.MembersOnly && Championship.MustCountNonMemberRounds.IsTrue() && !res.RaceCompetitor.IsMember,
                                    };

                                    // A manual score from the same round survives the rebuild.
                                    var prevOverride = oldChampScores.FirstOrDefault(x => x.RoundNumber == existing.RoundNumber);

                                    if (prevOverride != null)
                                    {
                                        existing.ManualScore = prevOverride.ManualScore;
                                    }

                                    var prevMustCountOverride = mustCountOverrideScores.FirstOrDefault(x => x.RoundNumber == existing.RoundNumber);

                                    if (prevMustCountOverride != null)
                                    {
                                        existing.MustCount = existing.MustCount;
                                        existing.MustCountOverride = prevMustCountOverride?.MustCountOverride;
                                    }

                                    score.Scores.Add(existing);
                                }
                                else
                                {
                                    // Example: heat 10 points and then final 25 points give a
                                    // TrueScore of 35.
                                    existing.TrueScore += res.ChampPoints;
                                }

                                existing.IsMember = res.RaceCompetitor.IsMember;
                                // Exclusion sticks once any result in the round is excluded; the
                                // code is taken from the current result.
                                existing.Excluded = existing.Excluded || res.IsExcluded;
                                existing.ExclusionCode = existing.Excluded || res.IsExcluded ? res.ExclusionCode : null;
                                // Recomputed after every session, replacing the members-only value
                                // set at creation: true when excluded under any
                                // MustCountExclusions option other than None, or when excluded
                                // from the meeting.
                                existing.MustCount = existing.Excluded && Championship.MustCountExclusions != MustCountExclusionOption.None || res.RaceCompetitor.ExcludedFromMeeting;
                            }
                            else
                            {
                                // This competitor's existing scores for this session type and
                                // round, in list order.
                                var scores = score.Scores.Where(x => x.SessionTypeCode == s.ChampionshipSessionTypeCode
                                                                     && s.ChampRound.HasValue
                                                                     && x.RoundNumber == s.ChampRound.Value).ToList();

                                // At the cap, a non-excluded zero-point score (null counted as 0)
                                // is dropped to make room. If none exists, this result is skipped.
                                // The scores left are renumbered from 1. Example: HeatsPerRound 2,
                                // heats worth 0 and 12: the 0 is removed, the 12 becomes number 1,
                                // and the new heat becomes 2. A cap of 0 always skips.
                                if (scores.Count == maxScoresToCount)
                                {
                                    //removing the worst score as only x number can be counted
                                    var worstScore = scores.FirstOrDefault(ts => !ts.Excluded && (ts.TrueScore ?? 0) == 0);

                                    if (worstScore == null)
                                    {
                                        continue;
                                    }

                                    score.Scores.Remove(worstScore);
                                    scores.Remove(worstScore);

                                    short i = 1;

                                    foreach (var ts in scores)
                                    {
                                        ts.SessionTypeNumber = i++;
                                    }
                                }

                                // Numbering continues from the scores kept, so it depends on
                                // session processing order.
                                var sessionTypeNumber = scores.Count + 1;
                                // Must count when a non-member rides in a members-only
                                // championship with MustCountNonMemberRounds set, or when excluded
                                // under option All, or under FinalOnly when this session is a
                                // final.
                                var newScore = new ChampionshipScore
                                {
                                    Event = @event,
                                    Session = s,
                                    RoundNumber = s.ChampRound.Value,
                                    Position = res.Position,
                                    TrueScore = res.ChampPoints,
                                    IsMember = res.RaceCompetitor.IsMember,
                                    MustCount = Championship.MembersOnly && Championship.MustCountNonMemberRounds.IsTrue() && !res.RaceCompetitor.IsMember
                                            || res.IsExcluded
                                               && (Championship.MustCountExclusions == MustCountExclusionOption.All
                                                   || (Championship.MustCountExclusions == MustCountExclusionOption.FinalOnly
                                                   && s.ChampionshipSessionTypeCode == ChampionshipSessionType.Final.Code())),
                                    Excluded = res.IsExcluded,
                                    ExclusionCode = res.ExclusionCode,
                                    SessionTypeCode = s.ChampionshipSessionTypeCode,
                                    SessionTypeNumber = (short)sessionTypeNumber,
                                };

                                // Manual carry-over here matches round, type code and number, so a
                                // changed session order moves manual values to different sessions.
                                var prevOverride = oldChampScores.FirstOrDefault(x => x.RoundNumber == newScore.RoundNumber
                                                                         && x.SessionTypeCode == newScore.SessionTypeCode
                                                                         && x.SessionTypeNumber == newScore.SessionTypeNumber);

                                if (prevOverride != null)
                                {
                                    newScore.ManualScore = prevOverride.ManualScore;
                                }

                                var prevMustCountOverride = mustCountOverrideScores.FirstOrDefault(x => x.RoundNumber == newScore.RoundNumber
                                                                             && x.SessionTypeCode == newScore.SessionTypeCode
                                                                             && x.SessionTypeNumber == newScore.SessionTypeNumber);

                                // With a restored override, exclusion from the meeting is not
                                // added to MustCount; without one, it is.
                                if (prevMustCountOverride != null)
                                {
                                    newScore.MustCount = newScore.MustCount;
                                    newScore.MustCountOverride = prevMustCountOverride?.MustCountOverride;
                                }
                                else
                                {
                                    newScore.MustCount = newScore.MustCount || res.RaceCompetitor.ExcludedFromMeeting;
                                }

                                score.Scores.Add(newScore);
                            }
                        }
                    }
                }
            }

            if (!Championship.CombineRoundScores)
            {
                // Competitors in the championship's race class who are excluded from the meeting
                // get excluded zero-point placeholders. This pads each heat, pre-final and final
                // slot up to the per-round counts.
                var missingCompetitors = @event.EventCompetitors
                                                .Where(x => x.RaceClass.Id == Championship.RaceClass.Id && x.ExcludedFromMeeting.IsTrue())
                                                .ToList();

                foreach (var ec in missingCompetitors)
                {
                    var score = Scores.FirstOrDefault(x => x.Competitor.Id == ec.Competitor.Id);
                    if (score == null)
                    {
                        score = new CompetitorChampScores(ec.Competitor);
                        Scores.Add(score);
                    }

                    // This event's existing scores grouped by round, which may cover rounds other
                    // than the one being processed.
                    var existingBuckets = score.Scores.Where(x => x.Event == @event)
                                                         .ToList()
                                                         .ToLookup(x => x.RoundNumber);
                    // With no scores for the event, a single group keyed by this round holding one
                    // null stands in, so the padding below still runs for this round.
                    var rounds = existingBuckets.Any()
                                     ? existingBuckets
                                     : Enumerable.Range(roundNumber, 1).ToLookup(x => (short)x, x => (ChampionshipScore)null);

                    foreach (var roundScores in rounds)
                    {
                        var scoresByType = roundScores.Count() == 0
                                               ? null
                                               : roundScores.Where(x => x != null).ToLookup(x => x.SessionTypeCode);

                        IEnumerable<ChampionshipScore> existingHeats =
                            scoresByType?.Contains(ChampionshipSessionType.Heat.Code()) == true
                                ? scoresByType[ChampionshipSessionType.Heat.Code()]
                                : new List<ChampionshipScore>();
                        // Heat placeholders are numbered from the existing heat count upward.
                        // Example: HeatsPerRound 2 with none existing gives numbers 0 and 1.
                        for (int i = existingHeats.Count(); i < Championship.HeatsPerRound; i++)
                        {
                            score.Scores.Add(new ChampionshipScore
                            {
                                RoundNumber = roundScores.Key,
                                Event = @event,
                                SessionTypeCode = ChampionshipSessionType.Heat.Code(),
                                SessionTypeNumber = (short)i,
                                TrueScore = 0,
                                IsMember = ec.IsMember,
                                Excluded = true,
                                ExclusionCode = ec.ExclusionType?.Code,
                                MustCount = true,
                            });
                        }

                        IEnumerable<ChampionshipScore> existingPreFinals =
                            scoresByType?.Contains(ChampionshipSessionType.PreFinal.Code()) == true
                                ? scoresByType[ChampionshipSessionType.PreFinal.Code()]
                                : new List<ChampionshipScore>();
                        // Pre-final placeholders follow the same numbering as heats, starting at
                        // the existing count.
                        for (int i = existingPreFinals.Count(); i < Championship.PreFinalsPerRound; i++)
                        {
                            score.Scores.Add(new ChampionshipScore
                            {
                                RoundNumber = roundScores.Key,
                                Event = @event,
                                SessionTypeCode = ChampionshipSessionType.PreFinal.Code(),
                                SessionTypeNumber = (short)i,
                                TrueScore = 0,
                                IsMember = ec.IsMember,
                                Excluded = true,
                                ExclusionCode = ec.ExclusionType?.Code,
                                MustCount = true,
                            });
                        }

                        IEnumerable<ChampionshipScore> existingFinals =
                            scoresByType?.Contains(ChampionshipSessionType.Final.Code()) == true
                                ? scoresByType[ChampionshipSessionType.Final.Code()]
                                : new List<ChampionshipScore>();
                        // Final placeholders are numbered from one above the existing count.
                        // Example: FinalsPerRound 1 with none existing gives number 1.
                        var finalsCount = existingFinals.Count();
                        while (finalsCount < Championship.FinalsPerRound)
                        {
                            finalsCount++;
                            score.Scores.Add(new ChampionshipScore
                            {
                                RoundNumber = roundScores.Key,
                                Event = @event,
                                SessionTypeCode = ChampionshipSessionType.Final.Code(),
                                SessionTypeNumber = (short)finalsCount,
                                TrueScore = 0,
                                IsMember = ec.IsMember,
                                Excluded = true,
                                ExclusionCode = ec.ExclusionType?.Code,
                                MustCount = true,
                            });
                        }
                    }
                }
            }

            return updatedCompetitors;
        }

        /// <summary>
        /// Maps a type code to the championship's per-round count; any other code, including empty,
        /// gives 0.
        /// </summary>
        private int GetMaxScores(string championshipSessionTypeCode)
        {
            if (championshipSessionTypeCode == ChampionshipSessionType.Heat.Code())
            {
                return Championship.HeatsPerRound;
            }
            else if (championshipSessionTypeCode == ChampionshipSessionType.PreFinal.Code())
            {
                return Championship.PreFinalsPerRound;
            }
            else if (championshipSessionTypeCode == ChampionshipSessionType.Final.Code())
            {
                return Championship.FinalsPerRound;
            }

            return 0;
        }

        /// <summary>
        /// Rebuilds Scores from Championship.Competitors and ranks each class group.
        /// showAllCompetitors keeps rows without scores and stops eligibility from affecting the
        /// sort.
        /// </summary>
        public virtual void Recalculate(bool showAllCompetitors)
        {
            if (Scores == null)
            {
                Scores = new List<CompetitorChampScores>();
            }

            // The copy is taken before clearing because Scores is refilled in ranked order below.
            var currentScores = Scores.ToList();
            Scores.Clear();

            if (currentScores.Any())
            {
                var champScores = currentScores.SelectMany(x => x.Scores).ToList();
                // The highest round number stands for the number of rounds; 0 when no score
                // exists.
                var numberOfRounds = champScores.Any() ? champScores.Max(x => x.RoundNumber) : 0;
                // Earliest event date per round among scores linked to an event. Example: round 2
                // scores from events on two dates map to the earlier one.
                Dictionary<int, DateTime> roundDateLookup = champScores.Where(x => x.Event != null)
                                        .ToLookup(x => x.RoundNumber, x => x.Event.Date)
                                        .ToDictionary(x => (int)x.Key, x => x.Min(d => d));

                // ToDictionary throws if two rows share a competitor id.
                var lookup = currentScores.ToDictionary(x => x.Competitor.Id);

                //grab all competitors
                var comp = Championship.Competitors
                                        .Where(c => !c.IsKart.GetValueOrDefault())
                                        .Select(x => lookup.ContainsKey(x.Id) ? lookup[x.Id] : new CompetitorChampScores(x))
                                        .ToList();

                foreach (var c in comp)
                {
                    // Every row gets the same round count and date lookup before scores to count
                    // are worked out.
                    c.EnsureAllScores(numberOfRounds, roundDateLookup);
                }

                foreach (var classGroup in comp.GroupBy(cs => GetChampClassKey(cs)))
                {
                    short pos = 1;

                    // Rows with eligible scores sort first unless all are shown, then by
                    // Championship.AddSort on the score to count, then by Tiebreak. Position is
                    // set inside Select while ToList runs, so numbers follow the sorted order.
                    var compForClass = Championship.AddSort(classGroup.OrderByDescending(cs => showAllCompetitors || cs.HasEligableScores(numberOfRounds)), x => x.CalculateScoreToCount(numberOfRounds))
                                                   .ThenBy(x => x.Tiebreak)
                                                   .Select(s =>
                                                   {
                                                       s.Position = pos++;
                                                       return s;
                                                   })
                                                   .ToList();

                    // Positions are already assigned, so rows left out here still used a position
                    // number.
                    foreach (var r in compForClass.Where(cs => showAllCompetitors || cs.Scores.Any()))
                    {
                        Scores.Add(r);
                    }
                }
            }
            else if (showAllCompetitors)
            {
                foreach (var c in Championship.Competitors)
                {
                    Scores.Add(new CompetitorChampScores(c));
                }
            }
        }

        /// <summary>
        /// Example: class code SEN, subclass A, novice, with both options on, gives SEN_A_N.
        /// </summary>
        private string GetChampClassKey(CompetitorChampScores cs)
        {
            var key = new StringBuilder(cs.Competitor.RaceClass.Code);
            if (Championship.SplitBySubClass)
            {
                key.AppendFormat("_{0}", cs.Competitor.SubClass);
            }

            if (Championship.SeparateNovices && cs.Competitor.IsNovice)
            {
                key.AppendFormat("_N");
            }

            return key.ToString();
        }

        /// <summary>
        /// Only rows whose competitor belongs to this championship are touched. Scores from the
        /// given event are removed. So are loose scores with no event, session or merge in one of
        /// the given rounds, provided they have no manual score or must-count override. Removed
        /// scores are returned keyed by competitor id; a null Scores gives an empty dictionary.
        /// </summary>
        public virtual Dictionary<int, List<ChampionshipScore>> ClearScores(int eventId, IEnumerable<short> roundNumbers)
        {
            var oldScores = new Dictionary<int, List<ChampionshipScore>>();
            if (Scores == null)
            {
                return oldScores;
            }

            foreach (var s in Scores.Where(s => s.Competitor.Championship.Id == Championship.Id))
            {
                var scores = s.Scores.Where(x =>
                {
                    if (x.Event == null || x.Event.Id != eventId)
                    {
                        if (roundNumbers.Any(r => r == x.RoundNumber) 
                                && x.Event == null && x.Session == null && x.Merge == null 
                                && !x.ManualScore.HasValue
                                && !x.MustCountOverride.IsTrue())
                        {
                            return true;
                        }

                        return false;
                    }

                    return true;
                }).ToList();

                // Two rows for the same competitor id share one list in the result.
                if (!oldScores.TryGetValue(s.Competitor.Id, out var oldScore))
                {
                    oldScore = new List<ChampionshipScore>();
                    oldScores[s.Competitor.Id] = oldScore;
                }

                oldScore.AddRange(scores);

                foreach (var score in scores)
                {
                    s.Scores.Remove(score);
                }
            }

            return oldScores;
        }

        /// <summary>
        /// Events are matched with ==, competitors by Id. Recalculate runs even when Scores is
        /// null, leaving an empty list.
        /// </summary>
        public virtual void RemoveScores(Event evt, IEnumerable<Competitor> competitorsToRemove)
        {
            if (Scores != null)
            {
                foreach (var c in Scores.Where(s => competitorsToRemove.Any(c => c.Id == s.Competitor.Id)))
                {
                    foreach (var s in c.Scores.Where(s => s.Event == evt).ToList())
                    {
                        c.Scores.Remove(s);
                    }
                }
            }

            Recalculate(false);
        }
    }
}

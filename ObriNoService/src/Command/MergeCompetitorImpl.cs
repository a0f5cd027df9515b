/*
 * Merges one competitor into another for a championship in a single transaction. For every event
 * of the championship, the removed competitor's entries are either reassigned to the kept
 * competitor or deleted, depending on which of the two has laps. Next, the removed competitor's
 * championship score records are folded into the kept competitor's record. The removed competitor
 * is then deleted. A CompetitorMerged message goes out only after the commit, so an exception
 * thrown during the merge sends nothing.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Exports.Excel;
using System;
using System.Linq;
using ObriNo.Core;
using NHibernate;

namespace ObriNoService.Command
{
    public class MergeCompetitorImpl: CommandImplBase<MergeCompetitorArgs, MergeCompetitorArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        public MergeCompetitorImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override MergeCompetitorArgs.Response Execute(MergeCompetitorArgs args)
        {
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var competitorToKeep = _nhSession.Get<Competitor>(args.IdOfCompetitorToKeep);
                var competitorToRemove = _nhSession.Get<Competitor>(args.IdOfCompetitorToRemove);

                // The alias must exist before the query because the join and the Where clause both
                // refer to it.
                Championship cha = null;
                // Loads the events linked through their Championships collection to the
                // championship given in the request.
                var events = _nhSession.QueryOver<Event>()
                    .JoinAlias(e => e.Championships, () => cha)
                    .Where(() => cha.Id == args.ChampionshipId)
                    .List();

                foreach (var e in events)
                {
                    var eventCompetitorsToRemove = e
                        .EventCompetitors
                        .Where(c=>c.Competitor.Id == args.IdOfCompetitorToRemove)
                        .ToList();

                    // Events in which the removed competitor has no entry need no change.
                    if (eventCompetitorsToRemove.Count == 0)
                        continue;

                    var eventCompetitorToKeep = e.EventCompetitors.FirstOrDefault(c => c.Competitor.Id == args.IdOfCompetitorToKeep);
                    // Points to the first session of the event in which the kept competitor has at
                    // least one lap. It stays null when the kept competitor has no entry in this
                    // event or has no laps in it.
                    var keepLaps = eventCompetitorToKeep == null ? null: e.Sessions.FirstOrDefault(s => s.RaceCompetitors.Any(rc => rc.EventCompetitor != null && rc.EventCompetitor.Competitor == competitorToKeep && s.GetLapsForCompetitor(rc).Any()));

                    // Each entry is handled in one of three ways. If the kept competitor is absent
                    // from the event, the entry is reassigned. If the removed competitor has no
                    // laps, the entry is dropped. Otherwise the kept competitor's entry is dropped
                    // and this entry takes its place.
                    foreach (var eventCompetitorToRemove in eventCompetitorsToRemove)
                    {
                        if (eventCompetitorToKeep != null)
                        {
                            var removeLaps = e.Sessions.FirstOrDefault(s => s.RaceCompetitors.Any(rc => rc.EventCompetitor != null && rc.EventCompetitor.Competitor == competitorToRemove && s.GetLapsForCompetitor(rc).Any()));

                            // An exception here leaves the transaction uncommitted, so nothing
                            // from this merge is committed.
                            if (keepLaps != null && removeLaps != null)
                            {
                                throw new Exception($"Cannot merge competitor as both have laps for event {e.Name}, {e.Date.ToShortDateString()}");
                            }

                            // Here the kept competitor's entry stays and the removed competitor's
                            // entry, which has no laps, is deleted.
                            if (removeLaps == null)
                            {
                                e.RemoveCompetitor(eventCompetitorToRemove.Competitor);
                                _nhSession.Delete(eventCompetitorToRemove);
                            }
                            else
                            {
                                // Here the removed competitor has laps and the kept competitor has
                                // none. The kept competitor's empty entry is deleted, and this
                                // entry, laps included, is pointed at the kept competitor.
                                e.RemoveCompetitor(eventCompetitorToKeep.Competitor);
                                _nhSession.Delete(eventCompetitorToKeep);
                                eventCompetitorToRemove.Competitor = competitorToKeep;
                            }
                        }
                        else
                        {
                            // The kept competitor has no entry in this event, so the existing
                            // entry is simply moved over.
                            eventCompetitorToRemove.Competitor = competitorToKeep;
                        }
                    }
                }

                // Takes every score record whose Competitor is the removed one; this query has no
                // championship filter.
                var champScores = _nhSession.QueryOver<CompetitorChampScores>()
                    .Where(s => s.Competitor == competitorToRemove)
                    .List();

                foreach (var toRemove in champScores)
                {
                    // SingleOrDefault expects the kept competitor to have at most one score
                    // record.
                    var keepScores = _nhSession.QueryOver<CompetitorChampScores>()
                        .Where(s => s.Competitor == competitorToKeep)
                        .SingleOrDefault();

                    // When the kept competitor has no score record, a new one is made in the table
                    // holding the removed record, so the removed scores are moved into it below
                    // rather than lost.
                    if (keepScores == null)
                    {
                        // Finds the championship table whose Scores collection contains the record
                        // being removed. The new record takes that record's place in the same
                        // table.
                        var table = _nhSession.QueryOver<ChampionshipTable>()
                            .JoinQueryOver<CompetitorChampScores>(t => t.Scores)
                            .Where(s => s.Id == toRemove.Id)
                            .SingleOrDefault();
                        keepScores = new CompetitorChampScores(competitorToKeep)
                        {
                            Position = toRemove.Position,
                            Tiebreak = toRemove.Tiebreak,
                            Penalty = toRemove.Penalty
                        };
                        // The kept record gets its own new set built from the removed record's
                        // eligible bonus rounds.
                        keepScores.SetEligableBonusRounds(new System.Collections.Generic.HashSet<int>(toRemove.EligableBonusRounds));
                        table.Scores.Remove(toRemove);
                        table.Scores.Add(keepScores);
                    }

                    if (keepScores != null)
                    {
                        // Scores are taken from the front and removed before they are handled, so
                        // the loop ends once the removed record's list is empty.
                        while (toRemove.Scores.Count > 0)
                        {
                            var score = toRemove.Scores[0];
                            toRemove.Scores.Remove(score);

                            // Only scores with a non-null value under the championship's
                            // MembersOnly setting are moved. The rest are dropped along with the
                            // removed record.
                            if (score.Score(toRemove.Competitor.Championship.MembersOnly) != null)
                            {
                                // Looks for a kept score with the same round and session type code
                                // and no TrueScore yet. Example: if the kept competitor's round 3
                                // score of that type has TrueScore null, it is overwritten with
                                // every field below. If that score already has a TrueScore, a
                                // second round 3 score is appended instead.
                                var keep = keepScores.Scores.FirstOrDefault(x => x.RoundNumber == score.RoundNumber &&
                                                                            x.SessionTypeCode == score.SessionTypeCode &&
                                                                            x.TrueScore == null);

                                if (keep != null)
                                {
                                    keep.Dropped = score.Dropped;
                                    keep.Event = score.Event;
                                    keep.Excluded = score.Excluded;
                                    keep.ExclusionCode = score.ExclusionCode;
                                    keep.ManualScore = score.ManualScore;
                                    keep.MustCount = score.MustCount;
                                    keep.MustCountOverride = score.MustCountOverride;
                                    keep.Position = score.Position;
                                    keep.RoundNumber = score.RoundNumber;
                                    keep.Session = score.Session;
                                    keep.SessionTypeCode = score.SessionTypeCode;
                                    keep.SessionTypeNumber = score.SessionTypeNumber;
                                    keep.TrueScore = score.TrueScore;
                                    keep.IsMember = score.IsMember;
                                }
                                else
                                {
                                    keepScores.Scores.Add(new ChampionshipScore
                                    {
                                        Dropped = score.Dropped,
                                        Event = score.Event,
                                        Excluded = score.Excluded,
                                        ExclusionCode = score.ExclusionCode,
                                        ManualScore = score.ManualScore,
                                        MustCount = score.MustCount,
                                        MustCountOverride = score.MustCountOverride,
                                        Position = score.Position,
                                        RoundNumber = score.RoundNumber,
                                        Session = score.Session,
                                        SessionTypeCode = score.SessionTypeCode,
                                        SessionTypeNumber = score.SessionTypeNumber,
                                        TrueScore = score.TrueScore,
                                        IsMember = score.IsMember
                                    });
                                }
                            }
                        }
                    }

                    // The removed score record is deleted only after all its scores have been
                    // moved.
                    _nhSession.Delete(toRemove);
                }

                // The competitor is deleted last, after its event entries and score records no
                // longer point at it.
                _nhSession.Delete(competitorToRemove);

                transaction.Commit();
            }

            // Sent after the using block, so only a committed merge is announced.
            _messenger.Send(new CompetitorMerged
            {
                ChampionshipId = args.ChampionshipId,
                RetainedCompetitorId = args.IdOfCompetitorToKeep,
                RemovedCompetitorId = args.IdOfCompetitorToRemove
            });

            return Success(new MergeCompetitorArgs.Response());
        }

        /// <summary>
        /// The injected session is disposed together with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

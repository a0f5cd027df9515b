/*
 * Recalculates and optionally confirms a merged result inside one database transaction, then
 * notifies listeners about it. Execute loads the merge and its event and decides whether to
 * recalculate. It saves status changes and copies every value the response needs into locals
 * before the using block ends. For laptime-based merges it also measures how far apart the
 * qualifying sessions' best laptimes are, and warns about qualifying sessions without a tiebreak.
 * Messages go out only when the caller confirms, as one pair for each event linked to the merge.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ObriNoService.Command
{
    public class CalculateMergeResultImpl : CommandImplBase<CalculateMergeResultArgs, CalculateMergeResultArgs.Response>
    {
        /// <summary>
        /// The injected session belongs to this instance and is disposed in Dispose.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public CalculateMergeResultImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override CalculateMergeResultArgs.Response Execute(CalculateMergeResultArgs args)
        {
            MergeResultInfo[] result;
            Merge merge;
            bool isChampRound, isProvisional;
            double sessionPercentageDiff, qualifyingSessionPercentageThreshold;
            bool sessionPercentageDiffExceeded;
            var warnings = new List<string>();
            using (var tx = _nhSession.BeginTransactionEx(additionalInfo: new[] { $"mid: {args.MergeId}" }))
            {
                var currentEvent = _nhSession.Get<Event>(args.EventId);
                merge = _nhSession.Get<Merge>(args.MergeId);
                if (merge == null)
                    throw new Exception($"Merge {args.MergeId} not found");

                var force = args.ForceRecalculate;
                // A changed best-lap option forces a recalculation even for a complete merge,
                // because the stored results were computed under the old option.
                if (args.BestLapOption != null)
                {
                    if (merge.BestLaptimeOption != args.BestLapOption)
                    {
                        merge.BestLaptimeOption = args.BestLapOption.Value;
                        force = true;
                    }
                }
                // Results are rebuilt when none exist, when the merge is not yet complete, or when
                // forced; otherwise a complete merge keeps its stored results.
                if (merge.Results.Count == 0 || merge.Status != MergeStatus.Complete || force)
                {
                    merge.RecalculateResult();
                }

                // Confirmation comes after any recalculation, so the completion status and UTC
                // confirmation time apply to the freshly computed results.
                if (args.Confirm)
                {
                    merge.Status = MergeStatus.Complete;
                    merge.ResultConfirmationTime = DateTime.UtcNow;
                }

                tx.Commit();

                result = merge.Results.ToMergeResultInfo(merge.MergeType, merge.BreakdownOption);
                isChampRound = merge.ChampRound.HasValue;
                isProvisional = merge.IsOwnerDriver();
                sessionPercentageDiff = CalculateSessionPercentageDiff(merge);
                qualifyingSessionPercentageThreshold = currentEvent.QualifyingSessionPercentageThreshold;
                // The comparison is strict, and a diff of 0 (returned when the check does not
                // apply) counts as exceeded only if the threshold is below zero.
                sessionPercentageDiffExceeded = sessionPercentageDiff > qualifyingSessionPercentageThreshold;
                // Picks non-race qualifying sessions whose first tiebreak is missing or has no id.
                var qualySessionsWithoutTiebreaksSet = (from s in merge.QualifyingSessions where !s.SessionType.IsRace && s.ResultTiebreak1?.Id == null select s).ToList();

                if (MergeTypeInfo.IsLaptimeBased(merge.MergeType.Id))
                {
                    // The tiebreak warning applies only when the grid uses the overall best time
                    // or the cumulative best laptime over two sessions.
                    if (merge.BestLaptimeOption == GridOption.OverallBestTime || merge.BestLaptimeOption == GridOption.BestCumulativeLaptimeTwoSessions)
                    {
                        if (qualySessionsWithoutTiebreaksSet.Count > 0)
                        {
                            warnings.Add(
                                $"WARNING: qualifying sessions [{string.Join(",", qualySessionsWithoutTiebreaksSet.Select(s => s.Name))}] do not have a tiebreak defined");
                        }
                    }
                }
            }

            // Sent after the using block has closed, so listeners only hear about a result whose
            // transaction was committed.
            if (args.Confirm)
            {
                foreach (var evnt in merge.Events)
                {
                    _messenger.Send(new MergeResultChanged
                    {
                        EventId = evnt.Id,
                        MergeId = args.MergeId,
                        IsChampRound = isChampRound
                    });

                    _messenger.Send(new MergeResultSavedMessage
                    {
                        Source = "CalculateMergeResult",
                        EventId = evnt.Id,
                        MergeId = args.MergeId,
                        Provisional = isProvisional,
                        IsChampRound = isChampRound
                    });
                }
            }

            return Success(new CalculateMergeResultArgs.Response
                {
                    Result = result,
                    SessionPercentageDiff = sessionPercentageDiff,
                    SessionPctDiffExceeded = sessionPercentageDiffExceeded,
                    QualifyingSessionPercentageThreshold = qualifyingSessionPercentageThreshold,
                    HasQualifyingGroups = merge.HasQualifyingGroups,
                    Warnings = warnings.ToArray()
                });
        }

        /// <summary>
        /// Returns the slowest session-best laptime as a percentage of the fastest one. It returns
        /// 0 when the merge is not laptime-based, does not use the Sum option, has no qualifying
        /// sessions, or has fewer than two sessions with a usable time.
        /// </summary>
        private double CalculateSessionPercentageDiff(Merge merge)
        {
            if (!MergeTypeInfo.IsLaptimeBased(merge.MergeType.Id) || merge.MergeOption != MergeOptions.Sum ||
                merge.QualifyingSessions.Count < 1)
                return 0;

            // Groups results by the session that gave their best result and drops results with no
            // session. It takes each session's fastest overall laptime above 5 seconds, drops
            // sessions whose value fails that check (including a default from an empty set), and
            // sorts the rest ascending.
            var times = merge.Results.GroupBy(x => x.BestResultSessionSequence).Where(x => x.Key.HasValue)
                .ToDictionary(x => x.Key, x => x.Where(r => r.OverallLaptime.HasValue && r.OverallLaptime.Value > TimeStamp.FromSeconds(5))
                    .Select(r => r.OverallLaptime.Value).OrderBy(r => r).FirstOrDefault())
                .Where(x => x.Value > TimeStamp.FromSeconds(5)).OrderBy(x => x.Value);

            if (times.Count() < 2)
                return 0.0;

            var first = times.FirstOrDefault();
            // Because the times are sorted ascending the value is at least 100, not a difference:
            // bests of 60.0 s and 61.2 s give 61.2 / 60.0 * 100 = 102.0.
            return times.LastOrDefault().Value.DoubleValue / first.Value.DoubleValue * 100;
        }

        /// <summary>
        /// Nothing to do after execution; the notifications are already sent from Execute.
        /// </summary>
        public override void OnCommandExecuted(CalculateMergeResultArgs.Response response)
        {
        }

        /// <summary>
        /// Disposes the session owned by this command before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

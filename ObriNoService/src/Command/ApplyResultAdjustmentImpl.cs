/*
 * Applies a manual adjustment to one competitor's result in a finished session and then re-derives
 * the confirmed results. Inside one transaction it loads the session and rejects any session that
 * is not finished. If the confirmed results are missing or stale, it rebuilds them from passings.
 * It then copies the requested overrides onto the matching result and its race competitor. After
 * the commit it announces that the session's confirmed result changed.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNoService.Command;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using NHibernate;

namespace ObriNoService.Command
{
    public class ApplyResultAdjustmentImpl : CommandImplBase<ApplyResultAdjustmentArgs, ApplyResultAdjustmentArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public ApplyResultAdjustmentImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override ApplyResultAdjustmentArgs.Response Execute(ApplyResultAdjustmentArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var nhw = new NhSessionWrapper(_nhSession);
                var session = nhw.LoadSession(args.SessionId);
                if (session == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // Adjustments are only accepted once the session has finished; both Finished and
                // ResultConfirmed qualify.
                if (session.Status != RaceManagement.Core.Model.RaceStatus.Finished && session.Status != RaceManagement.Core.Model.RaceStatus.ResultConfirmed)
                {
                    throw new Exception($"Session {args.SessionId} is not finished");
                }

                // Results are rebuilt from the session's passings before the lookup below in three
                // cases: none exist, the list is empty, or HasUnissuedResultChanges reports
                // pending changes.
                if (session.ConfirmedResults == null || session.ConfirmedResults.Count == 0 || session.HasUnissuedResultChanges())
                {
                    nhw.LoadSessionPassings(session.Id, session);
                    session.RecalculateResult(false);
                }

                // find confirmedresult matching race competitor id
                var result = session.ConfirmedResults.FirstOrDefault(x => x != null && x.RaceCompetitor != null && x.RaceCompetitor.Id == args.RaceCompetitorId);
                if (result == null)
                {
                    throw new Exception($"No result found for race competitor {args.RaceCompetitorId} in session {args.SessionId} [{session.Name}]");
                }

                // set result to args values
                result.AdjustedPosition = args.AdjustedPosition;
                // AdjustedLaps is stored as a difference from the true lap count, not as an
                // absolute value. Requesting 12 laps when TrueLaps is 10 stores 2, and a null
                // request stores null.
                result.AdjustedLaps = args.AdjustedLaps == null ? (short?)null : (short)((int?)args.AdjustedLaps - result.TrueLaps);

                // Clear the lap adjustment if we've adjusted to a specific number of laps
                if (args.AdjustedLaps != null && result.RaceCompetitor != null)
                {
                    result.RaceCompetitor.LapAdjustment = 0;
                }
                result.AdjustedRaceTime = args.AdjustedRaceTime;
                result.AdjustedBestLapTime = args.AdjustedBestLapTime;
                result.AdjustedSecondBestLapTime = args.AdjustedSecondBestLapTime;
                result.AdjustedHeatPoints = args.AdjustedHeatPoints;
                result.AdjustedChampPoints = args.AdjustedChampPoints;
                // These flags are written as true or null and never false, so an unset request
                // removes the override.
                result.RaceCompetitor.MustCountHeatPoints = args.MustCountHeatPoints ? true : (bool?)null;
                result.RaceCompetitor.MustCountChampPoints = args.MustCountChampPoints ? true : (bool?)null;
                // NoChampPoints is written only when the requested eligibility differs from the
                // current IneligibleForChampPoints. Otherwise the stored flag is left as it is.
                if (result.RaceCompetitor.IneligibleForChampPoints != args.IneligibleForChampPoints)
                {
                    result.RaceCompetitor.NoChampPoints = args.IneligibleForChampPoints ? true : (bool?)null;
                }
                if (result.RaceCompetitor.IneligibleForHeatPoints != args.IneligibleForHeatPoints)
                {
                    result.RaceCompetitor.NoHeatPoints = args.IneligibleForHeatPoints ? true : (bool?)null;
                }

                result.StarterOverride = args.AdjustedStarter;
                result.FinisherOverride = args.AdjustedFinisher;

                // The result is marked Manual if any of these six adjusted values is set,
                // otherwise None. The second-best lap time, the starter and finisher overrides and
                // the competitor flags are not part of this test.
                if (result.AdjustedLaps.HasValue ||
                    result.AdjustedRaceTime.HasValue ||
                    result.AdjustedHeatPoints.HasValue ||
                    result.AdjustedChampPoints.HasValue ||
                    result.AdjustedPosition.HasValue ||
                    result.AdjustedBestLapTime.HasValue)
                {
                    result.AdjustmentType = AdjustmentType.Manual;
                }
                else
                {
                    result.AdjustmentType = AdjustmentType.None;
                }

                // re-calculate ConfirmedResults including our new adjustment
                session.RecalculateConfirmedResult(false);
                tx.Commit();
            }
            
            // The message is sent after the using block, so it goes out only once the commit has
            // succeeded.
            _messenger.Send(new ConfirmedResultChanged
            {
                SessionId = args.SessionId
            });
            return this.Success(new ApplyResultAdjustmentArgs.Response());
        }

        /// <summary>
        /// This instance disposes the session passed to its constructor.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

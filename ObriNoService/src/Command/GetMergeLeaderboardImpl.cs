using System;
using System.Linq;
using ObriNoService.Command;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using ObriNoService.Extensions;

namespace ObriNoService.Command
{
    /// <summary>
    /// Gets information about sessions and events merged together
    /// </summary>
    public class GetMergeLeaderboard : CommandBase<GetMergeLeaderboardArgs, GetMergeLeaderboardArgs.Response, GetMergeLeaderboardImpl>
    {
        public override string Name => GetMergeLeaderboardArgs.Command;
    }

    /// <summary>
    /// Gets information about sessions and events merged together
    /// </summary>
    public class GetMergeLeaderboardImpl : CommandImplBase<GetMergeLeaderboardArgs, GetMergeLeaderboardArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetMergeLeaderboardImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetMergeLeaderboardArgs.Response Execute(GetMergeLeaderboardArgs args)
        {
            var today = DateTime.Today;
            // Note split/grouping type is same
            var mergeGrouping = args.Team ? ObriNo.Core.Enums.MergeGrouping.Team :  ObriNo.Core.Enums.MergeGrouping.Driver;

            // Picks one published merge, grouped the same way as requested, with an undeleted
            // event running today.
            var mergeInfo = _nhSession.Query<Merge>().Where(m => m.Events.Any(e => e.Date <= today && e.EndDate >= today && !e.IsDeleted) 
                                                                 && m.PublishAsLeaderboard && m.MergeOn == mergeGrouping)
                .Select(mg => new
                {
                    Merge = mg,
                    // Need to check session actually has a race start/scheduled start time and does not pick session with dummy somewhere in them 
                    LatestRaceStartTime = mg.QualifyingSessions.Where(s => s.Status == RaceStatus.ResultConfirmed).OrderByDescending(x => x.RaceStartTime).Select(x => x.RaceStartTime).FirstOrDefault(),
                    LatestScheduledStartTime = mg.QualifyingSessions.OrderByDescending(x => x.ScheduledStartTime).Select(x => x.ScheduledStartTime).FirstOrDefault()
                })
                .OrderByDescending(x => x.LatestRaceStartTime) // first use timestamp to order, ignores time of day and is more accurate than date
                .ThenByDescending(x => x.LatestScheduledStartTime) // finally use scheduled start to order if cannot get a matching time stamp
                .Select(x => x.Merge)
                .FirstOrDefault();

            // Results are recalculated only when the merge has sessions; otherwise the stored
            // results are sent as they are.
            if (mergeInfo != null && mergeInfo.Status != ObriNo.Core.Enums.MergeStatus.NoResult)
            {
                mergeInfo.RecalculateResult();
            }
            
            // When no merge matches, success is still returned with a null name and result.
            return Success(new GetMergeLeaderboardArgs.Response
            {
                Name = mergeInfo?.Name, 
                MergeResult = mergeInfo?.Results.ToMergeResultInfo(mergeInfo.MergeType, mergeInfo.BreakdownOption)
            });
        }

        /// <summary>
        /// The NHibernate session is owned by this command and closed with it.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Returns the fastest laps for a race class, subclass, track and date range from a read-only
 * session. Unset filters get defaults before BestLaptimeQueries runs. The rows are sorted by
 * ascending lap time and capped at the row limit, and the response is flagged multi-class when the
 * laps span more than one race class.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Queries;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetBestLaptimes : CommandBase<GetBestLaptimesArgs, GetBestLaptimesArgs.Response, GetBestLaptimesImpl>
    {
        public override string Name
        {
            get { return GetBestLaptimesArgs.Command; }
        }
    }

    public class GetBestLaptimesImpl : CommandImplBase<GetBestLaptimesArgs, GetBestLaptimesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetBestLaptimesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetBestLaptimesArgs.Response Execute(GetBestLaptimesArgs args)
        {
            // A missing start date reaches back to DateTime.MinValue, and a missing end date
            // becomes the start of tomorrow, so all of today is included; the row cap defaults to
            // 25.
            var fromDate = args.FromDate ?? DateTime.MinValue;
            var toDate = args.ToDate ?? DateTime.Today.AddDays(1);
            var maxRows = args.MaxRows ?? 25;

            var bestLaps = BestLaptimeQueries.GetBestLaptimes(_nhSession, args.RaceClassId, args.SubClass, args.TrackId, fromDate, toDate, maxRows);
            // Counted over every row the query returned, before the Take below trims them.
            var mc = bestLaps.GroupBy(l => l.RaceClassId).Count() > 1;
            return new GetBestLaptimesArgs.Response
            {
                IsMultiClass = mc,
                BestLaps = bestLaps.OrderBy(l => l.BestLaptime).Take(maxRows).ToArray()
            };
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

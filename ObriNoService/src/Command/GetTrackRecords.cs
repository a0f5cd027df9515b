/*
 * Returns every track record stored for one track, read through a read-only NHibernate session and
 * converted to contract info objects. GetTrackRecords names the command and binds it to
 * GetTrackRecordsImpl.
 */
namespace ObriNoService.Command
{
    using System.Linq;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Extensions;
    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Model;

    public class GetTrackRecords
        : CommandBase<GetTrackRecordsArgs, GetTrackRecordsArgs.Response, GetTrackRecordsImpl>
    {
        public override string Name => GetTrackRecordsArgs.Command;
    }

    public class GetTrackRecordsImpl : CommandImplBase<GetTrackRecordsArgs, GetTrackRecordsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;


        public GetTrackRecordsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }


        public override GetTrackRecordsArgs.Response Execute(GetTrackRecordsArgs args)
        {
            // An unknown track id is not an error here: the query simply yields no rows, and the
            // response carries an empty array.
            var records = _nhSession.QueryOver<TrackRecord>()
                .Where(r => r.Track.Id == args.TrackId)
                .List();

            return Success(new GetTrackRecordsArgs.Response
            {
                Records = records.Select(t => t.ToTrackRecordInfo()).ToArray(),
            });
        }


        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}

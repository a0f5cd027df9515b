/*
 * Returns every track as a TrackInfo DTO. It reads the whole Track table through the injected
 * read-only session, maps each row in memory, and disposes that session when the command is
 * disposed.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetTracksImpl : CommandImplBase<GetTracksArgs, GetTracksArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetTracksImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetTracksArgs.Response Execute(GetTracksArgs args)
        {
            // There is no filter or paging. List materialises all rows before the mapping runs.
            var tracks = _nhSession.QueryOver<Track>()
                .List()
                .Select(t => t.ToTrackInfo())
                .ToArray();

            return Success(new GetTracksArgs.Response
            {
                Tracks = tracks
            });
        }

        /// <summary>
        /// Disposes the database session before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Loads one track by id through a read-only NHibernate session and returns it mapped by
 * ToTrackInfo; the session is disposed together with the command.
 */
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using System;
using ObriNoService.Extensions;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command to get track
    /// </summary>
    public class GetTrack : CommandBase<GetTrackArgs, GetTrackArgs.Response, GetTrackImpl>
    {
        /// <summary>
        /// Command name
        /// </summary>
        public override string Name => GetTrackArgs.Command;
    }

    /// <summary>
    /// Implements GetTrack command
    /// </summary>
    public class GetTrackImpl : CommandImplBase<GetTrackArgs, GetTrackArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        /// <summary>
        /// Constructor
        /// </summary>
        public GetTrackImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetTrackArgs.Response Execute(GetTrackArgs args)
        {
            // Get returns null for an unknown id, and that is turned into an exception naming the
            // id rather than an empty response.
            var track = _nhSession.Get<Track>(args.TrackId);

            if (track == null)
            {
                throw new Exception($"Track {args.TrackId} not found");
            }

            var info = track.ToTrackInfo();

            return Success(new GetTrackArgs.Response
            {
                Track = info
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

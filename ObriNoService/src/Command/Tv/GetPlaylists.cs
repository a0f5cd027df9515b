/*
 * Registers the get-playlists command, which loads every TvPlaylist through a read-only NHibernate
 * session and returns them mapped to playlist DTOs.
 */
using System.Linq;
using ObriNoService.Contracts.Command.Tv;
using RaceManagement.Core.Data.NHibernate;
using ObriNoService.Extensions;
using ObriNo.Core;

namespace ObriNoService.Command.Tv
{
    public class GetPlaylists : CommandBase<GetPlaylistsArgs, GetPlaylistsArgs.Response, GetPlaylistsImpl>
    {
        public override string Name => GetPlaylistsArgs.Command;

    }

    public class GetPlaylistsImpl : CommandImplBase<GetPlaylistsArgs, GetPlaylistsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly IMessenger _messenger;

        public GetPlaylistsImpl(IReadOnlySession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override GetPlaylistsArgs.Response Execute(GetPlaylistsArgs args)
        {
            // ToList runs the query first, so the ToPlayListInfo mapping happens in memory and is
            // not handed to the LINQ provider. The result keeps whatever order the query returns.
            var playlists = _nhSession.Query<RaceManagement.Core.Model.Tv.TvPlaylist>()
                .ToList()
                .Select(pl => pl.ToPlayListInfo())
                .ToArray();
            return Success(new GetPlaylistsArgs.Response {PlayLists = playlists});
        }

        /// <summary>
        /// Disposes the session passed to the constructor, so that session is finished once this
        /// instance is disposed.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

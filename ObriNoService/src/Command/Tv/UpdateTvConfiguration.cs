/*
 * Updates a TV configuration's friendly name, playlist, screen size and border flag within one
 * NHibernate transaction, then sends TvConfigurationUpdated with its id after the commit. An
 * unknown configuration id throws before any change, and the session is disposed with the
 * implementation.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using System;

namespace ObriNoService.Command.Tv
{
    public class UpdateTvConfiguration : CommandBase<UpdateTvConfigurationArgs, UpdateTvConfigurationArgs.Response, UpdateTvConfigurationImpl>
    {
        public override string Name => UpdateTvConfigurationArgs.Command;
    }

    public class UpdateTvConfigurationImpl : CommandImplBase<UpdateTvConfigurationArgs, UpdateTvConfigurationArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateTvConfigurationImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateTvConfigurationArgs.Response Execute(UpdateTvConfigurationArgs args)
        {
            using (var tm = _nhSession.BeginTransactionEx())
            {
                var tvConfiguration = _nhSession.Get<RaceManagement.Core.Model.Tv.TvConfig>(args.TvConfigurationId);
                if (tvConfiguration == null)
                {
                    throw new Exception($"TvConfig {args.TvConfigurationId} niot found");
                }
                tvConfiguration.FriendlyName = args.FriendlyName;
                // Load, unlike Get, returns a reference without querying, so an unknown playlist
                // id is not checked here and any error surfaces only when the reference is flushed
                // or used.
                tvConfiguration.Playlist = _nhSession.Load<RaceManagement.Core.Model.Tv.TvPlaylist>(args.TvPlaylistId);
                tvConfiguration.ScreenWidth = args.ScreenWidth;
                tvConfiguration.ScreenHeight = args.ScreenHeight;
                tvConfiguration.ShowBorder = args.ShowBorder;
                tm.Commit();
            }
            // Sent outside the transaction block, so listeners are notified only after the changes
            // are committed.
            _messenger.Send(new TvConfigurationUpdated { TvConfigId = args.TvConfigurationId });
            return Success(new UpdateTvConfigurationArgs.Response() );
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

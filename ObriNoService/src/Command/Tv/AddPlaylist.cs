/*
 * Creates a TV playlist from a request and saves it with its items and per-item activations in one
 * transaction, then announces it by id. The outer class names the command and binds it to the
 * implementation, which is given a session and a messenger. Execute maps each request item and
 * activation into new entities, saves the playlist, commits, and then sends the new id in both a
 * notification and the response.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Model.Tv;

using RaceManagement.Core.Extensions;
using System;
using System.Linq;


namespace ObriNoService.Command.Tv
{

    public class AddPlaylist : CommandBase<AddPlaylistArgs, AddPlaylistArgs.Response, AddPlaylistImpl>
    {
        public override string Name => AddPlaylistArgs.Command;
    }

    public class AddPlaylistImpl : CommandImplBase<AddPlaylistArgs, AddPlaylistArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddPlaylistImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        /// <summary>
        /// Creates a playlist with its items and activations in one save.
        /// </summary>
        public override AddPlaylistArgs.Response Execute(AddPlaylistArgs args)
        {
            int tvPlaylistId;
            using (var trn = _nhSession.BeginTransactionEx())
            {
                // A new playlist always starts unarchived, with its change stamp in UTC ticks. A
                // null Items list, or a null ActivationTypes list on any item, makes Select throw
                // before anything is saved.
                var playList = new TvPlaylist
                {
                    Name = args.Name,
                    Items = args.Items.Select(i => new TvPlaylistItem
                    {
                        ItemType = i.ItemType,
                        Name = i.Name,
                        Duration = i.Duration,
                        Address = i.Address,
                        Args = i.Args,
                        ActivationTypes = i.ActivationTypes.Select(t => new TvPlayListItemActivation
                        {
                            Type = t.Type,
                            LapOffset = t.LapOffset,
                            TimeOffset = t.TimeOffset
                        }).ToList()

                    }).ToList(),
                    Archived = false,
                    LastChangeTimestamp = DateTime.UtcNow.Ticks
                };

                _nhSession.Save(playList);
                trn.Commit();

                // The id is read after the commit, so it holds the value assigned on save. It is
                // returned to the caller and sent with the notification.
                tvPlaylistId = playList.Id;
            }

            // The notice is sent outside the transaction block, after the commit has finished, so
            // listeners that read the playlist find it saved.
            _messenger.Send(new TvPlayListAdded() { TvPlaylistId = tvPlaylistId });
            return Success(new AddPlaylistArgs.Response { TvPlaylistId = tvPlaylistId });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

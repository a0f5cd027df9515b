/*
 * Replaces a TV playlist's name and items with those in the request inside one NHibernate
 * transaction, un-archives it, stamps LastChangeTimestamp with current UTC ticks, and after commit
 * sends TvPlayListUpdated with its id. Items are synced in two passes: RemoveItems drops stored
 * items whose ids the request omits, then AddOrUpdateItems updates items by id and adds the rest,
 * doing the same for each item's activations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Tv;

namespace ObriNoService.Command.Tv
{

    public class UpdatePlaylist : CommandBase<UpdatePlaylistArgs, UpdatePlaylistArgs.Response, UpdatePlaylistImpl>
    {
        public override string Name =>
        UpdatePlaylistArgs.Command;
    }

    public class UpdatePlaylistImpl : CommandImplBase<UpdatePlaylistArgs, UpdatePlaylistArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdatePlaylistImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdatePlaylistArgs.Response Execute(UpdatePlaylistArgs args)
        {
            int tvPlaylistId;
            using (var trn = _nhSession.BeginTransactionEx())
            {
                var playList = _nhSession.Get<TvPlaylist>(args.Id);
                if (playList == null)
                {
                    throw new Exception($"TvPlaylist {args.Id} not found");
                }
                playList.Name = args.Name;
                playList.Archived = false;
                playList.LastChangeTimestamp = DateTime.UtcNow.Ticks;

                // Removal runs first, on the items loaded from the database, so items added by the
                // next call are not checked against the request ids.
                RemoveItems(args, playList);
                AddOrUpdateItems(args, playList);

                trn.Commit();

                tvPlaylistId = playList.Id;
            }

            _messenger.Send(new TvPlayListUpdated { TvPlaylistId = tvPlaylistId });
            return Success(new UpdatePlaylistArgs.Response());
        }

        private static void RemoveItems(UpdatePlaylistArgs args, TvPlaylist playlist)
        {
            // Request ids of zero or below mark new items and are excluded; stored ids 1, 2, 3
            // against request ids 2, 0 remove items 1 and 3.
            var removedItemIds =
                playlist.Items.Select(i => i.Id)
                    .Except(args.Items.Select(i => i.Id).Where(i => i > 0));
            // ToList materializes the matches so the collection is not modified while being
            // enumerated.
            var removedItems = playlist.Items.Where(i => removedItemIds.Contains(i.Id)).ToList();
            foreach (var removedItem in removedItems)
            {
                playlist.Items.Remove(removedItem);
            }
        }

        private static void AddOrUpdateItems(UpdatePlaylistArgs args, TvPlaylist playlist)
        {
            foreach (var i in args.Items)
            {
                // A positive id not found in the playlist also falls through to creating a new
                // item.
                var item = i.Id > 0 ? playlist.Items.FirstOrDefault(ei => ei.Id == i.Id) : null;
                if (item == null)
                {
                    item = new TvPlaylistItem();
                    playlist.Items.Add(item);
                }
                item.ItemType = i.ItemType;
                item.Name = i.Name;
                item.Duration = i.Duration;
                item.Address = i.Address;
                item.Args = i.Args;
                // Activations are synced like items: stored ones whose id is absent from the
                // request are removed, then each request activation updates the stored one with
                // the same positive id or is added new.
                item.ActivationTypes = item.ActivationTypes ?? new List<TvPlayListItemActivation>();

                var removedActivations = item.ActivationTypes.Where(t => i.ActivationTypes.All(it => it.Id != t.Id)).ToList();
                foreach (var a in removedActivations)
                {
                    item.ActivationTypes.Remove(a);
                }
                foreach (var at in i.ActivationTypes)
                {
                    var a = item.ActivationTypes.FirstOrDefault(t => at.Id > 0 && t.Id == at.Id);
                    if (a==null)
                    {
                        a = new TvPlayListItemActivation();
                        item.ActivationTypes.Add(a);
                    }
                    a.Type = at.Type;
                    a.LapOffset = at.LapOffset;
                    a.TimeOffset = at.TimeOffset;

                }
            }
        }


        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

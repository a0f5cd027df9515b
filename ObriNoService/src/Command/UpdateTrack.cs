/*
 * Edits an existing track and reconciles its flag points with the list in the request, then
 * announces the new track info after the commit. Within one transaction the scalar fields are
 * overwritten. Points absent from the request are removed, matching points are updated in place
 * and the rest are added as new. The injected session is disposed along with the implementation.
 */
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command
{
    public class UpdateTrack : CommandBase<UpdateTrackArgs, UpdateTrackArgs.Response, UpdateTrackImpl>
    {
        public override string Name { get { return UpdateTrackArgs.Command; } }
    }

    public class UpdateTrackImpl : CommandImplBase<UpdateTrackArgs, UpdateTrackArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateTrackImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateTrackArgs.Response Execute(UpdateTrackArgs args)
        {
            Contracts.Dto.TrackInfo newTrackInfo;
            using (var tx = _nhSession.BeginTransactionEx("Execute"))
            {
                // An unknown track id throws before any change is committed.
                var track = _nhSession.Get<Track>(args.TrackId);
                if (track == null)
                {
                    throw new Exception(string.Format("Track {0} not found", args.TrackId));
                }

                track.Name = args.TrackName;
                track.Code = args.TrackCode;
                track.Length = args.TrackLength;
                track.GridType = args.GridType;
                track.ShortcutOnFirstLap = args.ShortcutOnFirstLap;
                track.StartLineAfterLoop = args.StartLineAfterLoop;
                track.MinimumLaptime = args.MinimumLaptime;
                track.CircuitMap = string.IsNullOrWhiteSpace(args.CircuitMap) ? null : args.CircuitMap;

                // Existing points are indexed by their own TrackFlagPoint Id, which is what the
                // request's Id refers to, not the FlagPoint id.
                var trackFlagPoints = track.FlagPoints.ToDictionary(x => x.Id);

                // Remove deleted track flagpoints
                foreach (var trackFlagPoint in trackFlagPoints.Values.Where(x => args.FlagPoints.All(fp => fp.Id != x.Id)))
                {
                    // A point is removed when no request entry carries its Id. The loop runs over
                    // the dictionary, a separate copy, so removing a point from the track does not
                    // alter what is being enumerated.
                    track.RemoveTrackPoint(trackFlagPoint);
                }

                var flagPoints = _nhSession.QueryOver<FlagPoint>()
                        .List().ToDictionary(x => x.Id);

                foreach (var trackFlagPoint in args.FlagPoints)
                {
                    TrackFlagPoint model;
                    // Only a positive Id that belongs to this track counts as an update. Zero,
                    // negative or unknown Ids create a new point. For example, with existing Ids
                    // {12, 15} and request Ids {12, 0}, 15 was removed above, 12 is updated and 0
                    // is added.
                    if (trackFlagPoint.Id > 0 && trackFlagPoints.TryGetValue(trackFlagPoint.Id, out model))
                    {
                        // A null FlagPoint yields a null id through ?., which never equals an int,
                        // so it is always replaced. Otherwise the reference changes only when the
                        // id differs.
                        if (model.FlagPoint?.Id != trackFlagPoint.FlagPointId)
                        {
                            model.FlagPoint = _nhSession.Load<FlagPoint>(trackFlagPoint.FlagPointId);
                        }

                        model.FlagPointType = trackFlagPoint.FlagPointType;
                        model.Sequence = trackFlagPoint.Sequence;
                        model.TimingSector = trackFlagPoint.TimingSector;
                    }
                    else
                    {
                        FlagPoint flagPoint;
                        // New points use the preloaded dictionary, so an unknown FlagPointId
                        // leaves FlagPoint null, as in AddTrack.
                        track.AddFlagPoint(new TrackFlagPoint
                        {
                            FlagPoint = flagPoints.TryGetValue(trackFlagPoint.FlagPointId, out flagPoint) ? flagPoint : null,
                            FlagPointType = trackFlagPoint.FlagPointType,
                            Sequence = trackFlagPoint.Sequence,
                            TimingSector = trackFlagPoint.TimingSector,
                        });
                    }
                }

                tx.Commit();

                newTrackInfo = track.ToTrackInfo();
            }

            if (newTrackInfo != null)
            {
                // TrackUpdated uses the request's TrackId. It is sent after the transaction and
                // only when ToTrackInfo returned a value.
                _messenger.Send(new TrackUpdated { TrackId = args.TrackId, NewTrackInfo = newTrackInfo });
            }

            return Success(new UpdateTrackArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

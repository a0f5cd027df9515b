/*
 * Creates a new track with its flag points in one transaction. Once the track is committed, it
 * announces the track to other parts of the service. AddTrack only exposes the command name from
 * AddTrackArgs.Command, and AddTrackImpl does the work in Execute. AddTrackImpl uses the injected
 * NHibernate session and messenger. The implementation owns that session and disposes it in
 * Dispose.
 */
using ObriNoService.Contracts.Command;
using ObriNo.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using NHibernate;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Extensions;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command
{
    public class AddTrack : CommandBase<AddTrackArgs, AddTrackArgs.Response, AddTrackImpl>
    {
        public override string Name { get { return AddTrackArgs.Command; } }
    }

    public class AddTrackImpl : CommandImplBase<AddTrackArgs, AddTrackArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddTrackImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddTrackArgs.Response Execute(AddTrackArgs args)
        {
            Contracts.Dto.TrackInfo newTrackInfo;
            int trackId;
            using (var tx = _nhSession.BeginTransactionEx("Execute"))
            {
                // A blank or whitespace-only circuit map is stored as null, never as an empty or
                // whitespace string.
                var track = new Track
                {
                    Code = args.TrackCode,
                    Name = args.TrackName,
                    Length = args.TrackLength,
                    GridType = args.GridType,
                    ShortcutOnFirstLap = args.ShortcutOnFirstLap,
                    StartLineAfterLoop = args.StartLineAfterLoop,
                    MinimumLaptime = args.MinimumLaptime,
                    CircuitMap = string.IsNullOrWhiteSpace(args.CircuitMap) ? null : args.CircuitMap,
                };

                // All flag points are loaded once into a dictionary keyed by Id, so each requested
                // point is matched without a query per item. An id with no match produces a
                // TrackFlagPoint whose FlagPoint is null.
                var flagPoints = _nhSession.QueryOver<FlagPoint>()
                        .List().ToDictionary(x => x.Id);
                
                foreach (var trackFlagPoint in args.FlagPoints)
                {
                    FlagPoint flagPoint;
                    track.AddFlagPoint(new TrackFlagPoint
                    {
                        FlagPoint = flagPoints.TryGetValue(trackFlagPoint.FlagPointId, out flagPoint) ? flagPoint : null,
                        FlagPointType = trackFlagPoint.FlagPointType,
                        Sequence = trackFlagPoint.Sequence,
                        TimingSector = trackFlagPoint.TimingSector,
                    });
                }

                _nhSession.Save(track);

                tx.Commit();
                // The track info and Id are read after Save and Commit. TrackAdded is sent only
                // after the using block, so listeners hear only about a track that has been
                // committed.
                newTrackInfo = track.ToTrackInfo();
                trackId = track.Id;
            }

            if (newTrackInfo != null)
            {
                _messenger.Send(new TrackAdded {TrackId = trackId, NewTrackInfo = newTrackInfo});
            }

            return Success(new AddTrackArgs.Response {TrackId = trackId});
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

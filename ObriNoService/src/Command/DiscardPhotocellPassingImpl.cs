/*
 * Discards a photocell (aux input) passing in a session, first giving the live timing engine the
 * chance to handle it. If the engine does not take it, the aux input is discarded through the
 * session model and saved. The result is recalculated unless the session is in progress, and the
 * transaction is committed. After that, notifications for the result and for any changed laps are
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command {
    public class DiscardPhotocellPassingImpl : CommandImplBase<PhotocellPassingArgs, PhotocellPassingArgs.Response> {
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _settings;
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public DiscardPhotocellPassingImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger,
            ITimingSettings timingSettings) {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
            _settings = timingSettings;
        }

        public override PhotocellPassingArgs.Response Execute(PhotocellPassingArgs args) {
            Session ses;
            // The session is loaded and checked in its own transaction first, so an unknown id
            // throws before the engine is asked.
            using (var t = _nhSession.BeginTransactionEx()) {
                ses = _nhSession.Get<Session>(args.SessionId);
                if (ses == null) throw new Exception($"Session {args.SessionId} not found");
                t.Commit();
            }

            // A true result means the engine handled the discard, so nothing is written to the
            // database and no notification is sent here.
            if (_timingEngine.DiscardPhotocellPassing(args.SessionId, args.AuxInputId)) {
                return Success(new PhotocellPassingArgs.Response());
            }

            IReadOnlyCollection<Lap> changedLaps;

            using (var t = _nhSession.BeginTransactionEx()) {
                // The aux input must belong to the loaded session; an id from another session
                // throws here.
                var input = ses.AuxInputs.FirstOrDefault(x => x.Id == args.AuxInputId);
                if (input == null) {
                    throw new Exception($"AuxInput {args.AuxInputId} not found");
                }

                // The sector count is the highest sector number found across the non-null result
                // rows: 3 if Sector3Time is set, else 2 if Sector2Time is set, else 1; for
                // example, rows giving 1, 3 and 2 make it 3, and no rows make it 0.
                int numberOfSectors = ses.GetFilteredResult(false, false, ses.ConfirmedResults, null).Item1
                    .Where(x => x != null)
                    .Select(x => {
                        if (x.Sector3Time.HasValue) return 3;
                        if (x.Sector2Time.HasValue) return 2;
                        return 1;
                    })
                    .OrderByDescending(x => x)
                    .Select(x => x)
                    .FirstOrDefault();

                (input, changedLaps) = ses.DiscardPhotocellPassing(input);

                _nhSession.SaveOrUpdate(input);

                // While the session is in progress the result is not recalculated here.
                if (ses.Status != RaceStatus.InProgress) {
                    ses.RecalculateResult();
                }

                t.Commit();

                // Messages are sent only after the commit returns, so a failed commit sends none
                // of them.
                _messenger.Send(new ConfirmedResultChanged {SessionId = ses.Id});

                if (changedLaps.Any()) {
                    _messenger.Send(new LapsChanged {
                        SessionId = ses.Id,
                        MaxSequence = ses.MaxLapSequence(),
                        ChangedLaps = changedLaps.Select(l => l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray()
                    });
                }
            }

            return Success(new PhotocellPassingArgs.Response());
        }

        public override void Dispose() {
            _nhSession.Dispose();
        }
    }
}

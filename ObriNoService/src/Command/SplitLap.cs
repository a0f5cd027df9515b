/*
 * Handles the split-lap command along one of two paths. When the timing engine's current race has
 * the requested session id, the engine splits the passing itself. Otherwise the stored session is
 * loaded in a transaction, the passing is split, the new passings are saved and the results are
 * recalculated. After the commit, a ConfirmedResultChanged notification carrying only the session
 * id is sent. The live path sends no notification from here, and both paths return the same empty
 * success response.
 */
using System;
using System.Reactive.Linq;
using ObriNo.Core;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class SplitLap : CommandBase<SplitLapArgs, SplitLapArgs.Response, SplitLapImpl>
    {
        #region Overrides of CommandBase<SplitLapArgs,SplitLapArgs.Response,SplitLapImpl>

        public override string Name => SplitLapArgs.Command;

        #endregion
    }

    public class SplitLapImpl :  CommandImplBase<SplitLapArgs, SplitLapArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public SplitLapImpl(ITimingEngine timingEngine, ISession nhSession, IMessenger messenger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        #region Overrides of CommandImplBase<SplitLapArgs,SplitLapArgs.Response>

        /// <summary>
        /// Splits a passing through the live engine for the current race, or in the stored session
        /// otherwise.
        /// </summary>
        public override SplitLapArgs.Response Execute(SplitLapArgs args)
        {
            // A null Race means no live race, so every session id then takes the stored-session
            // path.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.SplitPassing(args.PassingId, args.SplitInto);
            }
            else
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    // A missing session throws before the commit, so nothing is written and no
                    // notification is sent.
                    var session = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);
                    if (session == null)
                    {
                        throw new Exception($"Session {args.SessionId} not found");
                    }

                    var passing = session.GetPassing(args.PassingId);
                    // An unknown passing is ignored; the transaction still commits and the
                    // notification is still sent.
                    if (passing != null)
                    {
                        // Only the new passings are used; each is saved so the split is persisted.
                        var (newPassings, _, _) = session.SplitPassing(passing, args.SplitInto);
                        foreach (var newPassing in newPassings)
                        {
                            _nhSession.SaveOrUpdate(newPassing);
                        }

                        // Results are recalculated as not finished, whatever the session status.
                        session.RecalculateResult(false);
                    }

                    // The notification follows the commit so listeners read the saved passings;
                    // its EventId is left at its default.
                    tx.Commit();
                    _messenger.Send(new ConfirmedResultChanged()
                    {
                        SessionId = args.SessionId
                    });
                }
            }

            return Success(new SplitLapArgs.Response());
        }

        #endregion

        #region Overrides of DisposableService

        /// <summary>
        /// Disposes the injected session only; the timing engine and the messenger are not disposed
        /// here.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        #endregion
    }
}

/*
 * Re-sends the full current timing state to the one WebSocket connection that asked for it. Kart
 * classes and a pit-stop flag for the engine's current session are read from the database. The
 * timing-engine subscriptions then push the current session, timing state, results, remaining
 * duration, arrive-and-drive settings, flag points and timing configuration, in that order, to
 * that connection only.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using SuperSocket.WebSocket;

namespace ObriNoService.Command
{
    public class Resynchronize : CommandBase<ResynchronizeArgs, ResynchronizeArgs.Response, ResynchronizeImpl>
    {
        public override string Name => ResynchronizeArgs.Command;
    }

    public class ResynchronizeImpl : CommandImplBase<ResynchronizeArgs, ResynchronizeArgs.Response>
    {
        private readonly ITimingEngineSubscriptions _timingEngineSubscriptions;
        private readonly IReadOnlySession _nhSession;
        /// <summary>
        /// This is the requesting WebSocket connection, distinct from _nhSession, the database
        /// session.
        /// </summary>
        private readonly WebSocketSession _session;

        public ResynchronizeImpl(ITimingEngineSubscriptions timingEngineSubscriptions,
            WebSocketSession session,
            IReadOnlySession nhSession)
        {
            _timingEngineSubscriptions = timingEngineSubscriptions;
            _session = session;
            _nhSession = nhSession;
        }

        public override ResynchronizeArgs.Response Execute(ResynchronizeArgs args)
        {
            // Pre-fetch shared data (avoid N+1 queries)
            var kartClasses = _nhSession.GetKartClasses();
            var session = _timingEngineSubscriptions.CurrentSession;
            // The && skips the pit-stop query when no session is current, and then reports false.
            var hasPitStops = session != null && _nhSession.HasPitStops(session.Id);

            // Every notification targets _session alone, so other subscribers receive nothing from
            // this command.
            _timingEngineSubscriptions.NotifyCurrentSession(_session, kartClasses, hasPitStops);
            _timingEngineSubscriptions.NotifyTimingState(_session);
            _timingEngineSubscriptions.NotifySessionResult(_session);
            _timingEngineSubscriptions.NotifyRemainingDuration(_session);
            _timingEngineSubscriptions.NotifyArriveAndDriveSettings(_session);
            _timingEngineSubscriptions.NotifyFlagPointsChanged(_session);
            _timingEngineSubscriptions.NotifySessionTimingConfig(_session);
            // The response carries no data; the state reaches the client through the notifications
            // above.
            return Success(new ResynchronizeArgs.Response());
        }

        /// <summary>
        /// Here the base is disposed before the database session.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _nhSession.Dispose();
        }
    }
}

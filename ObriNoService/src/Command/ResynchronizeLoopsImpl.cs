/*
 * Handles a client's request to resynchronize loops. It hands that client's WebSocket session to
 * NotifyLoops on the timing engine subscriptions, then replies with an empty success response. It
 * opens no NHibernate session, so it has no Dispose override.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using SuperSocket.WebSocket;

namespace ObriNoService.Command
{
    public class ResynchronizeLoopsImpl : CommandImplBase<ResynchronizeLoopsArgs, ResynchronizeLoopsArgs.Response>
    {
        private readonly ITimingEngineSubscriptions _timingEngineSubscriptions;
        private readonly WebSocketSession _session;

        public ResynchronizeLoopsImpl(
            ITimingEngineSubscriptions timingEngineSubscriptions,
            WebSocketSession session)
        {
            _timingEngineSubscriptions = timingEngineSubscriptions;
            _session = session;
        }

        /// <summary>
        /// The args carry no data used here; the only input is the WebSocket session given to the
        /// constructor.
        /// </summary>
        public override ResynchronizeLoopsArgs.Response Execute(ResynchronizeLoopsArgs args)
        {
            // Only the caller's session is passed, so the call is tied to the client that sent the
            // command.
            _timingEngineSubscriptions.NotifyLoops(_session);

            return Success(new ResynchronizeLoopsArgs.Response());
        }
    }
}

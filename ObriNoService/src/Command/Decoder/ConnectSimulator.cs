/*
 * Attaches a web socket client as the timing simulator. The command class names the command, and
 * the implementation passes the calling session to the simulator handler and replies with an empty
 * success response.
 */
using ObriNoService.Contracts.Command.Decoder;
using SuperSocket.WebSocket;

namespace ObriNoService.Command.Decoder
{
    public class ConnectSimulator : CommandBase<ConnectSimulatorArgs, ConnectSimulatorArgs.Response, ConnectSimulatorImpl>
    {
        public override string Name => ConnectSimulatorArgs.Command;
    }

    public class ConnectSimulatorImpl : CommandImplBase<ConnectSimulatorArgs, ConnectSimulatorArgs.Response>
    {
        private readonly ISimulatorHandler _simulatorHandler;
        private readonly WebSocketSession _session;

        public ConnectSimulatorImpl(ISimulatorHandler simulatorHandler, WebSocketSession session)
            : base()
        {
            _simulatorHandler = simulatorHandler;
            _session = session;
        }

        public override ConnectSimulatorArgs.Response Execute(ConnectSimulatorArgs args)
        {
            // With SimulatorHandler as the handler, this throws when another session that is still
            // connected holds the simulator, so no success response is returned.
            _simulatorHandler.Connect(_session);
            return Success(new ConnectSimulatorArgs.Response());
        }
    }
}

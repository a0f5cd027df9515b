/*
 * Injects a simulated transponder passing. The implementation forwards the transponder number and
 * timestamp from the args, together with the calling session, to the simulator handler, then
 * replies with an empty success response.
 */
using ObriNoService.Contracts.Command.Decoder;
using SuperSocket.WebSocket;

namespace ObriNoService.Command.Decoder
{
    public class SimulatePassing : CommandBase<SimulatePassingArgs, SimulatePassingArgs.Response, SimulatePassingImpl>
    {
        public override string Name => SimulatePassingArgs.Command;
    }

    public class SimulatePassingImpl : CommandImplBase<SimulatePassingArgs, SimulatePassingArgs.Response>
    {
        private readonly ISimulatorHandler _simulatorHandler;
        private readonly WebSocketSession _session;

        public SimulatePassingImpl(ISimulatorHandler simulatorHandler, WebSocketSession session)
            : base()
        {
            _simulatorHandler = simulatorHandler;
            _session = session;
        }

        public override SimulatePassingArgs.Response Execute(SimulatePassingArgs args)
        {
            // The session is passed along so the handler can reject a passing from a client that
            // is not the connected simulator.
            _simulatorHandler.SimulatePassing(_session, args.TransponderNumber, args.Timestamp);
            return Success(new SimulatePassingArgs.Response());
        }
    }
}

using SuperSocket.WebSocket;

namespace ObriNoService.Command.Decoder
{
    /// <summary>
    /// The one client session allowed to feed simulated passings to the timing engine.
    /// </summary>
    public interface ISimulatorHandler
    {
        void Connect(WebSocketSession clientSession);

        void SimulatePassing(WebSocketSession clientSession, int transponder, long timestamp);
    }
}

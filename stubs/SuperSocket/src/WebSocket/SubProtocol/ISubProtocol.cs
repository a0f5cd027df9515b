// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.SubProtocol): written from the timing service's calls.
namespace SuperSocket.WebSocket.SubProtocol
{
    /// <summary>
    /// A set of sub commands found by name.
    /// </summary>
    public interface ISubProtocol<TWebSocketSession>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        bool TryGetCommand(string name, out ISubCommand<TWebSocketSession> command);
    }
}

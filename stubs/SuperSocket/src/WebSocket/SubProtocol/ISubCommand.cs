// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.SubProtocol): written from the timing service's calls.
namespace SuperSocket.WebSocket.SubProtocol
{
    /// <summary>
    /// A command a client runs by sending a text message that starts with its Name.
    /// </summary>
    public interface ISubCommand<TWebSocketSession>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        string Name { get; }

        void ExecuteCommand(TWebSocketSession session, SubRequestInfo requestInfo);
    }
}

// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.SubProtocol): written from the timing service's calls.
namespace SuperSocket.WebSocket.SubProtocol
{
    /// <summary>
    /// Base of a sub command; its Name defaults to the class name.
    /// </summary>
    public abstract class SubCommandBase<TWebSocketSession> : ISubCommand<TWebSocketSession>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        public virtual string Name => GetType().Name;

        public abstract void ExecuteCommand(TWebSocketSession session, SubRequestInfo requestInfo);
    }
}

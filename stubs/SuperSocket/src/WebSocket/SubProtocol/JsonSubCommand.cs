// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.SubProtocol): written from the timing service's calls.
namespace SuperSocket.WebSocket.SubProtocol
{
    /// <summary>
    /// A sub command whose body is JSON. The body is read, and replies are written, with the
    /// server's JsonDeserialize and JsonSerialize, so a server that overrides them decides the
    /// JSON on both ways.
    /// </summary>
    public abstract class JsonSubCommand<TWebSocketSession, TJsonCommandInfo> : SubCommandBase<TWebSocketSession>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        public override void ExecuteCommand(TWebSocketSession session, SubRequestInfo requestInfo)
        {
            var commandInfo = (TJsonCommandInfo)session.AppServer.JsonDeserialize(requestInfo.Body, typeof(TJsonCommandInfo));
            ExecuteJsonCommand(session, commandInfo);
        }

        protected abstract void ExecuteJsonCommand(TWebSocketSession session, TJsonCommandInfo commandInfo);

        /// <summary>
        /// Sends content to the session under this command's name: <c>NAME json</c>, or
        /// <c>NAME-token json</c> when the session has a current token.
        /// </summary>
        protected void SendJsonMessage(TWebSocketSession session, object content)
        {
            string json = session.AppServer.JsonSerialize(content);
            string token = session.CurrentToken;
            session.Send(string.IsNullOrEmpty(token) ? Name + " " + json : Name + "-" + token + " " + json);
        }
    }

    /// <summary>
    /// A JSON sub command of the plain WebSocketSession.
    /// </summary>
    public abstract class JsonSubCommand<TJsonCommandInfo> : JsonSubCommand<WebSocketSession, TJsonCommandInfo>
    {
    }
}

// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.SubProtocol): written from the timing service's calls.
using SuperSocket.WebSocket.Protocol;

namespace SuperSocket.WebSocket.SubProtocol
{
    /// <summary>
    /// One text message split into its parts. A message reads <c>NAME body</c> or
    /// <c>NAME-token body</c>: the command name, an optional token after the first '-', then one
    /// space and the body (the JSON of the command). A message with no space has an empty body.
    /// </summary>
    public class SubRequestInfo : IWebSocketFragment
    {
        public SubRequestInfo(string key, string token, string body)
        {
            Key = key;
            Token = token;
            Body = body;
        }

        /// <summary>
        /// The command name.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// The token the client put after the name, or null when it gave none.
        /// </summary>
        public string Token { get; }

        public string Body { get; }

        internal static SubRequestInfo Parse(string message)
        {
            int space = message.IndexOf(' ');
            string head = space < 0 ? message : message.Substring(0, space);
            string body = space < 0 ? string.Empty : message.Substring(space + 1);

            int dash = head.IndexOf('-');
            if (dash < 0)
            {
                return new SubRequestInfo(head, null, body);
            }

            return new SubRequestInfo(head.Substring(0, dash), head.Substring(dash + 1), body);
        }
    }
}

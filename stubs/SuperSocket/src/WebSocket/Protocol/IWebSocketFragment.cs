// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.Protocol): written from the timing service's calls.
namespace SuperSocket.WebSocket.Protocol
{
    /// <summary>
    /// A message received from a WebSocket client; Key is the command name it starts with.
    /// </summary>
    public interface IWebSocketFragment
    {
        string Key { get; }
    }
}

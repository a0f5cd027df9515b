// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket): written from the timing service's calls.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SuperSocket.SocketBase;
using SuperSocket.WebSocket.Protocol;
using NetWebSocket = System.Net.WebSockets.WebSocket;

namespace SuperSocket.WebSocket
{
    /// <summary>
    /// One WebSocket client. Text frames to it go through a sending queue that one loop writes
    /// out in order, so commands and broadcasts may send from any thread.
    /// </summary>
    public class WebSocketSession<TWebSocketSession> : AppSession<TWebSocketSession, IWebSocketFragment>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        /// <summary>
        /// Frames waiting to be written; TrySend fails while this many are waiting.
        /// </summary>
        private const int SendingQueueSize = 1024;

        private NetWebSocket _socket;
        private Channel<string> _sendingQueue;
        private Task _sending;
        private CloseReason? _closeReason;

        public WebSocketServer<TWebSocketSession> AppServer { get; internal set; }

        /// <summary>
        /// The token of the last command the client sent (the part after '-' in <c>NAME-token</c>),
        /// or null when that command had none.
        /// </summary>
        public string CurrentToken { get; internal set; }

        /// <summary>
        /// The Sec-WebSocket-Version the client asked for in its handshake.
        /// </summary>
        public string SecWebSocketVersion { get; internal set; }

        internal CloseReason CloseReason => _closeReason ?? CloseReason.ClientClosing;

        /// <summary>
        /// Queues a text frame, waiting while the queue is full. Does nothing once the session has
        /// closed.
        /// </summary>
        public void Send(string message)
        {
            if (!_sendingQueue.Writer.TryWrite(message))
            {
                try
                {
                    _sendingQueue.Writer.WriteAsync(message).AsTask().GetAwaiter().GetResult();
                }
                catch (ChannelClosedException)
                {
                }
            }
        }

        /// <summary>
        /// Queues a text frame without waiting; false when the queue is full or the session closed.
        /// </summary>
        public bool TrySend(string message)
        {
            return _sendingQueue.Writer.TryWrite(message);
        }

        internal void Open(NetWebSocket socket)
        {
            _socket = socket;
            _sendingQueue = Channel.CreateBounded<string>(new BoundedChannelOptions(SendingQueueSize)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            Connected = true;
            _sending = Task.Run(SendQueuedAsync);
        }

        private async Task SendQueuedAsync()
        {
            try
            {
                await foreach (var message in _sendingQueue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    await _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A failed write ends the connection; the receive loop then closes the session.
                Abort(CloseReason.SocketError);
            }
        }

        /// <summary>
        /// Stops taking frames, writes out those already queued, then sends the close frame.
        /// </summary>
        internal async Task CloseAsync(CloseReason reason)
        {
            _closeReason ??= reason;
            Connected = false;
            _sendingQueue.Writer.TryComplete();
            try
            {
                await _sending.ConfigureAwait(false);
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                Abort(reason);
            }
        }

        internal void Abort(CloseReason reason)
        {
            _closeReason ??= reason;
            Connected = false;
            _sendingQueue.Writer.TryComplete();
            _socket.Abort();
        }
    }

    /// <summary>
    /// The plain WebSocket session.
    /// </summary>
    public class WebSocketSession : WebSocketSession<WebSocketSession>
    {
    }
}

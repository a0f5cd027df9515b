using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Serialization.Newtonsoft;
using Newtonsoft.Json;
using SuperSocket.ClientEngine;
using SuperSocket.ClientEngine.Proxy;
using WebSocket4Net;

namespace ObriNoService.Client
{
    /// <summary>
    /// The client's JSON socket. Frames are <c>NAME json</c> both ways; the application name goes
    /// to the service as the User-Agent of the handshake. The JSON is read and written as the
    /// service writes it: TimeStamp and RawTimeStamp as their long value, enums as numbers, null
    /// members left out.
    /// </summary>
    public class CustomJsonWebSocket : JsonWebSocket
    {
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters =
            {
                new TimeStampJsonConverter(),
                new NullableTimeStampJsonConverter(),
                new RawTimeStampJsonConverter(),
                new NullableRawTimeStampJsonConverter(),
                new VersionJsonConverter()
            }
        };

        private readonly WebSocket _webSocket;
        private readonly ILogger _logger;

        public CustomJsonWebSocket(string uri, WebSocketVersion version, string appName, ILogger logger)
            : this(new WebSocket(uri, userAgent: appName, version: version), logger)
        {
        }

        private CustomJsonWebSocket(WebSocket webSocket, ILogger logger)
            : base(webSocket)
        {
            _webSocket = webSocket;
            _logger = logger;
            _webSocket.Proxy = new DirectConnector();
        }

        /// <summary>
        /// Connects through the HTTP proxy at endPoint; it takes effect at the next Open.
        /// </summary>
        public void SetWebProxy(IPEndPoint endPoint)
        {
            _webSocket.Proxy = new HttpConnectProxy(endPoint);
        }

        protected override string SerializeObject(object target)
        {
            return JsonConvert.SerializeObject(target, SerializerSettings);
        }

        /// <summary>
        /// A body that can't be read is logged with the type it was read as and rethrown, so the
        /// socket reports it on Error and the message is dropped.
        /// </summary>
        protected override object DeserializeObject(string json, Type type)
        {
            try
            {
                return JsonConvert.DeserializeObject(json, type, SerializerSettings);
            }
            catch (Exception ex)
            {
                _logger.Error($"Unable to read a {type.Name} message", ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the TCP connection without a proxy and hands the connected socket to the
        /// WebSocket. SuperSocket.ClientEngine 0.9.0 starts its own connect with
        /// Socket.ConnectAsync and never handles a connect that completes at once, which on .NET
        /// here happens for a few connects in a hundred: the open then hangs with neither Opened
        /// nor Error. A failed connect reaches Error as a "proxy error" holding the socket error.
        /// </summary>
        private sealed class DirectConnector : IProxyConnector
        {
            public event EventHandler<ProxyEventArgs> Completed;

            public void Connect(EndPoint remoteEndPoint)
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                socket.ConnectAsync(remoteEndPoint).ContinueWith(connect =>
                {
                    if (connect.IsFaulted)
                    {
                        socket.Dispose();
                        Completed?.Invoke(this, new ProxyEventArgs(connect.Exception.GetBaseException()));
                    }
                    else
                    {
                        Completed?.Invoke(this, new ProxyEventArgs(socket));
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}

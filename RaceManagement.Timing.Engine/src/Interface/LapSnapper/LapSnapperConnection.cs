/*
 * Keeps a TCP connection to a timing decoder on port 9001 and exchanges JSON bodies framed by a
 * 2-byte message id and a 4-byte body length. Connect drops any earlier client, starts a
 * background listener, sends a connect message and waits up to two seconds for the server status
 * reply that fills ServerVersion. The listener gathers received bytes in a 4096-byte buffer and
 * passes them to ParseMessage, which decodes whole frames and pushes each message into an Rx
 * subject. GetTime and Connect subscribe to a subject before sending, so a fast reply is not
 * missed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RaceManagement.Timing.Engine.Interface.LapSnapper.Messages;
using System.Threading;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper
{
    public class LapSnapperConnection : IDisposable
    {
        /// <summary>
        /// Property names are camelCased both when sending and when reading replies.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Both are replaced on every Connect, and the listener always reads from whichever client
        /// is current.
        /// </summary>
        private TcpClient _client;
        private CancellationTokenSource _cancellationSource;

        /// <summary>
        /// Once OnError has been called on one of these subjects, it stays terminated, and every
        /// later subscription on this instance gets that same error.
        /// </summary>
        private readonly Subject<ServerStatusMessage> _serverStatusReceived = new Subject<ServerStatusMessage>();
        private readonly Subject<DecoderTimeMessage> _getTimeReceived = new Subject<DecoderTimeMessage>();
        private readonly Subject<HeartbeatMessage> _heartbeat = new Subject<HeartbeatMessage>();
        private readonly Subject<TimeEvent> _passings = new Subject<TimeEvent>();

        /// <summary>
        /// Receives logged wire traffic and connection events, while send failures go to the
        /// console instead.
        /// </summary>
        private readonly Action<string> _log;
        public LapSnapperConnection(IPAddress address, Action<string> log)
        {
            Address = address;
            _log = log;
        }

        public IObservable<HeartbeatMessage> Heartbeat => _heartbeat;
        public IObservable<TimeEvent> PassingReceived => _passings;

        public DecoderVersion ServerVersion { get; private set; }
        public IPAddress Address { get; }

        /// <summary>
        /// Returns false on any failure, including a refused connection, a connect-error reply or
        /// no status within two seconds. It returns true even when the status body deserializes to
        /// null, in which case ServerVersion is left unchanged.
        /// </summary>
        public async Task<bool> Connect()
        {
            try
            {
                if (_cancellationSource != null)
                {
                    // Stops the previous listener before its client is closed.
                    _cancellationSource.Cancel(false);
                    _cancellationSource = null;
                }

                if (_client != null)
                {
                    _client.Close();
                    _client.Dispose();
                    _client = null;
                }

                _client = new TcpClient { SendTimeout = 2000, ReceiveTimeout = 2000 };
                _cancellationSource = new CancellationTokenSource();

                await _client.ConnectAsync(Address, 9001);

                var readyTask = new TaskCompletionSource<bool>();

                _ = Task.Run(async () =>
                {
                    await StartListener(_cancellationSource.Token, readyTask);
                }, _cancellationSource.Token);

                // Wait for the Listener to be ready
                await readyTask.Task;

                // The subscription is made before the connect message goes out, so the reply is
                // caught even if it arrives before the send returns. A TimeoutException after two
                // seconds is caught below and turns into false.
                var serverStatus = _serverStatusReceived.Take(1).Timeout(TimeSpan.FromSeconds(2d)).FirstAsync().ToTask();

                await this.SendMessage(new ConnectMessage(new[] { '1', '2', '3', '4' }));

                // The server will respond with an initial Server Status message
                var response = await serverStatus;

                if (response != null)
                {
                    ServerVersion = new DecoderVersion
                    {
                        DecoderType = "Lap Snapper",
                        Version = response.DecoderInfo.VersionNumber.ToString(),
                        DeviceId = response.DecoderInfo.DeviceID.ToString(),
                        FirmwareVersion = response.DecoderInfo.ProductID.ToString()
                    };
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a frame of id bytes, length bytes and body. For example, a 20-byte JSON body
        /// gives a 26-byte frame: two bytes of MessageID, then the length 20 as four BitConverter
        /// bytes, then the UTF-8 body.
        /// </summary>
        private async Task SendMessage(LapSnapperMessage message)
        {
            var json = JsonConvert.SerializeObject(message, _jsonSettings);
            var bytes = Encoding.UTF8.GetBytes(json);

            var msg = new byte[bytes.Length + 6];
            var typeBytes = BitConverter.GetBytes(message.MessageID);
            var lengthBytes = BitConverter.GetBytes(bytes.Length);

            Array.Copy(typeBytes, msg, 2);
            Array.Copy(lengthBytes, 0, msg, 2, 4);
            Array.Copy(bytes, 0, msg, 6, bytes.Length);

            try
            {
                _log(">> $" + json);
                await _client.GetStream().WriteAsync(msg, 0, msg.Length);
            }
            catch (Exception ex)
            {
                // The error is swallowed, so a caller waiting on a reply sees only the two-second
                // timeout.
                Console.WriteLine("Error sending mesasge to server");
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Unlike Connect, a timeout or a 6102 error reply is not caught here and reaches the
        /// caller as an exception.
        /// </summary>
        public async Task<RawTimeStamp> GetTime()
        {
            var response = _getTimeReceived.Take(1).Timeout(TimeSpan.FromSeconds(2d)).FirstAsync().ToTask();

            await this.SendMessage(new GetTimeMessage());

            var result = await response;

            return new RawTimeStamp(result.DecoderTime);
        }

        /// <summary>
        /// Bytes of an unfinished frame are kept in buffer[0..offset), and each read appends after
        /// them.
        /// </summary>
        private async Task StartListener(CancellationToken cancellationToken, TaskCompletionSource<bool> ready)
        {
            var buffer = new byte[4096];
            int offset = 0;

            var stream = _client.GetStream();

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var readTask = stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken);

                    // first time we'll have started "reading" data, we can assume our listener
                    // is ready to process network data
                    if (ready.Task.Status == TaskStatus.WaitingForActivation || ready.Task.Status == TaskStatus.Created || ready.Task.Status == TaskStatus.Running)
                        ready.TrySetResult(true);

                    // Cancellation surfaces here as OperationCanceledException, and closing the
                    // client surfaces as an IOException or ObjectDisposedException, which ends the
                    // loop.
                    var numBytesRead = await readTask;

                    // Zero bytes means the decoder closed the connection
                    if (numBytesRead == 0)
                    {
                        _log("Connection to decoder closed");
                        break;
                    }

                    if (numBytesRead > 0)
                    {
                        // Joins the kept partial frame with the newly read bytes.
                        var data = new byte[offset + numBytesRead];
                        Array.Copy(buffer, data, offset + numBytesRead);

                        // broken is true only when a whole frame was consumed, and newoffset is
                        // the number of leftover bytes at the start of newbuffer.
                        var (broken, message, newbuffer, newoffset) = this.ParseMessage(data);
                        buffer = newbuffer;
                        offset = newoffset;

                        // Handle any further complete frames already held
                        while (broken && offset > 0)
                        {
                            data = new byte[offset];
                            Array.Copy(buffer, data, offset);
                            (broken, message, buffer, offset) = this.ParseMessage(data);
                        }
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    _log("Connection to decoder lost");
                    break;
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by subscribers inside OnNext also land here, and reading
                    // continues.
                    _log("Error reading from decoder: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Has three outcomes: an out-of-range length discards everything, fewer than 6 bytes or an
        /// incomplete body keeps all bytes, and a whole frame is dispatched with the remainder
        /// returned.
        /// </summary>
        private (bool broken, LapSnapperResponseMessage message, byte[] buffer, int offset) ParseMessage(byte[] data)
        {
            if (data.Length >= 2)
            {
                // Uses the same machine byte order as the BitConverter calls in SendMessage.
                var messageId = BitConverter.ToInt16(data, 0);

                if (data.Length >= 6)
                {
                    var msgLength = BitConverter.ToInt32(data, 2);
                    // The limit of 4090 keeps header plus body within one 4096-byte buffer.
                    if (msgLength < 0 || msgLength > 4096 - 6)
                    {
                        // A frame that cannot fit the receive buffer cannot be parsed; drop what has been buffered
                        return (false, null, new byte[4096], 0);
                    }

                    // For example, msgLength 20 needs at least 26 bytes in data.
                    if (data.Length >= 6 + msgLength)
                    {
                        var body = System.Text.Encoding.UTF8.GetString(data, 6, msgLength);

                        LapSnapperResponseMessage det = null;

                        _log(body);

                        // A body that is not valid JSON is logged and skipped, and the frames
                        // behind it are still read.
                        try
                        {
                            // Ids not listed here are logged and skipped, with det left null.
                            switch (messageId)
                            {
                                case 6001: // Server Status
                                    var serverStatus = JsonConvert.DeserializeObject<ServerStatusMessage>(body, _jsonSettings);

                                    det = serverStatus;

                                    _serverStatusReceived.OnNext(serverStatus);
                                    break;
                                case 6002: // Connect Error
                                    det = JsonConvert.DeserializeObject<ConnectErrorMessage>(body, _jsonSettings);

                                    // Faults the pending status wait, so Connect returns false.
                                    _serverStatusReceived.OnError(new Exception("Unsupported server version"));
                                    break;
                                case 6003: // Heartbeat Server
                                    var heartbeat = JsonConvert.DeserializeObject<HeartbeatMessage>(body, _jsonSettings);

                                    det = heartbeat;

                                    _heartbeat.OnNext(heartbeat);
                                    break;
                                case 6101: // get time
                                    var time = JsonConvert.DeserializeObject<DecoderTimeMessage>(body, _jsonSettings);

                                    det = time;

                                    _getTimeReceived.OnNext(time);
                                    break;
                                case 6102: // get time error
                                    det = JsonConvert.DeserializeObject<DecoderTimeErrorMessage>(body, _jsonSettings);

                                    // Faults the pending wait in GetTime, which then throws to its
                                    // caller.
                                    _getTimeReceived.OnError(new Exception("Error getting decoder time - decodet time is not available"));
                                    break;
                                case 6110: // Response Server Strike 
                                    var passing = JsonConvert.DeserializeObject<TimeEvent>(body, _jsonSettings);

                                    det = passing;

                                    // Subscribers run synchronously on the listener's thread, so a
                                    // slow handler delays reading.
                                    _passings.OnNext(passing);
                                    break;
                            }
                        }
                        catch (JsonException ex)
                        {
                            _log($"Malformed message {messageId} from decoder: {ex.Message}");
                        }

                        var newBuffer = new byte[4096];
                        // For example, with 40 bytes of data and msgLength 20, the 14 bytes from
                        // index 26 move to the start of a fresh buffer.
                        Array.Copy(data, msgLength + 6, newBuffer, 0, data.Length - (msgLength + 6));

                        // Keep the bytes that follow this message
                        return (true, det, newBuffer, data.Length - (msgLength + 6));
                    }
                }
            }

            // No whole frame is present yet, so every byte is kept and the returned offset tells
            // the listener where to append.
            int offset = data.Length;
            var buffer = new byte[4096];
            Array.Copy(data, buffer, data.Length);
            
            return (false, null, buffer, offset);
        }

        /// <summary>
        /// Cancelling the token ends a pending read in the listener, and closing the client makes
        /// any further read fail so the loop exits.
        /// </summary>
        public void Dispose()
        {
            if (_cancellationSource != null)
                _cancellationSource.Cancel(false);

            _client?.Close();
            _client?.Dispose();
        }
    }
}

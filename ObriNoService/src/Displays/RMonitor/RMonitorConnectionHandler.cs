/*
 * Streams timing records to one TCP client as text lines of the form "$" plus the command's
 * description, then comma-separated fields, ended by CRLF. Public Send methods quote and truncate
 * the fields and push each record onto a blocking queue. A background loop started by Start drains
 * that queue onto the network stream and keeps IsConnected current, and the status observer is
 * told whenever that flag flips. Race and passing records timed ahead of the last heartbeat's
 * whole second wait in a deferred list until a later heartbeat reaches that second. Dispose closes
 * the stream and client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNoService.Displays.RMonitor
{
    public class RMonitorConnectionHandler : IDisposable
    {
        /// <summary>
        /// Terminator appended to every record, including the last one written.
        /// </summary>
        private static readonly string _eOR = new string(new char[] { '\r', '\n' });
        private static readonly string _sEP = new string(new char[] { ',' });

        private readonly TcpClient _client;
        private readonly CancellationToken _ct;
        private readonly IObserver<System.Reactive.Unit> _statusChangeHandler;
        private readonly ILogger _logger;
        private readonly NetworkStream _stream;
        /// <summary>
        /// Filled by the Send methods and emptied by the consumer loop. It has no capacity bound,
        /// so adding never waits for the network.
        /// </summary>
        private readonly BlockingCollection<(RmonitorCommandType, string[])> _messageQueue = new BlockingCollection<(RmonitorCommandType, string[])>(new ConcurrentQueue<(RmonitorCommandType, string[])>());
        /// <summary>
        /// Timed records held back until a heartbeat's race time catches up with them; they are
        /// added and released only from the Send methods.
        /// </summary>
        private readonly List<QueuedMessage> _deferredMessages = new List<QueuedMessage>();

        /// <summary>
        /// Stays null until the first heartbeat, and while null every race and passing record is
        /// deferred.
        /// </summary>
        private Heartbeat? _lastHeartbeat;

        private bool _disposedValue;
        private bool _connected;

        public RMonitorConnectionHandler(TcpClient client, CancellationToken ct, IObserver<System.Reactive.Unit> statusChangeHandler, ILogger logger)
        {
            _client = client;
            _ct = ct;
            _statusChangeHandler = statusChangeHandler;
            _logger = logger;

            _stream = client.GetStream();
        }

        /// <summary>
        /// The consumer is started without being awaited. Records queued before Start are kept and
        /// sent once it runs.
        /// </summary>
        public void Start() => Task.Run(StartQueueConsumer, _ct);

        public bool IsConnected
        {
            get => _connected;
            // The observer is notified only on a real change, so repeated writes of the same value
            // from the loop, SendMessage or Dispose raise nothing.
            private set
            {
                var changed = _connected != value;
                _connected = value;
                if (changed)
                {
                    _statusChangeHandler.OnNext(System.Reactive.Unit.Default);
                }
            }
        }

        /// <summary>
        /// Gives an empty string when the remote endpoint is not an IP endpoint.
        /// </summary>
        public string ClientInfo => (_client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";

        private async Task StartQueueConsumer()
        {
            while (!_ct.IsCancellationRequested)
            {
                // Re-polled on each outer pass. Because TryTake waits at most 1000 ms, an idle
                // connection is still rechecked about once a second.
                IsConnected = _client.Connected;

                try
                {
                    // Keeps draining while records arrive within the timeout. Cancellation
                    // surfaces as OperationCanceledException, and the outer condition then ends
                    // the loop.
                    while (_messageQueue.TryTake(out var request, 1000, _ct))
                    {
                        await SendMessage(request.Item1, request.Item2);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ignore
                }
                catch (InvalidOperationException)
                {
                    // Ignore
                }
            }
        }

        public void SendHeartbeat(Heartbeat heartbeat)
        {
            // Laps-to-go goes out unquoted, while every other heartbeat field is quoted.
            QueueMessage(RmonitorCommandType.Heartbeat,
                heartbeat.FormattedLapsToGo,
                Quote(heartbeat.FormattedTimeToGo),
                Quote(heartbeat.FormattedTimeOfDay),
                Quote(heartbeat.FormattedRaceTime),
                Quote(heartbeat.FormattedFlagStatus));

            // Stored before the scan so that records sent after this call are compared against the
            // new race time.
            _lastHeartbeat = heartbeat;

            var toSend = new List<QueuedMessage>();
            // Walks backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = _deferredMessages.Count - 1; i >= 0; i--)
            {
                var message = _deferredMessages[i];
                if (!message.ShouldSend(heartbeat.RaceTime))
                {
                    continue;
                }
                toSend.Add(message);
                _deferredMessages.RemoveAt(i);
            }

            if (toSend.Count > 0)
            {
                // Sorting undoes the reversed scan order. For example, records at 12.9 s and 12.3
                // s released by a 12.0 s heartbeat both pass the whole-second test and go out as
                // 12.3 then 12.9, after the heartbeat record itself.
                foreach (var message in toSend.OrderBy(p => p.RaceTime))
                {
                    QueueMessage(message.Type, message.MessageContent);
                }
            }
        }

        public void SendCompetitorInformation(RegNumber regNumber, string number, string txNumber, string firstName, string lastName, string nationality, int classNumber, string additionalInfo)
        {
            // Sends two records: this one carries txNumber unquoted and untrimmed in third place,
            // and the second puts the class number third and adds additionalInfo. A null text
            // argument makes Trim throw before anything is queued.
            QueueMessage(RmonitorCommandType.CompetitorInformation,
                Quote(Trim(regNumber.Value, 8)),
                Quote(Trim(number, 5)),
                txNumber,
                Quote(Trim(firstName, 9)),
                Quote(Trim(lastName, 30)),
                Quote(Trim(nationality, 50)),
                classNumber.ToString());

            QueueMessage(RmonitorCommandType.CompetitorInformationAlt,
                Quote(Trim(regNumber.Value, 8)),
                Quote(Trim(number, 5)),
                classNumber.ToString(),
                Quote(Trim(firstName, 9)),
                Quote(Trim(lastName, 30)),
                Quote(Trim(nationality, 50)),
                Quote(Trim(additionalInfo, 50)));
        }

        public void SendRunInformation(int runNumber, string description)
        {
            QueueMessage(RmonitorCommandType.RunInformation,
                runNumber.ToString(),
                Quote(Trim(description, 40)));
        }

        public void SendClassInformation(int classNumber, string description)
        {
            QueueMessage(RmonitorCommandType.ClassInformation,
                classNumber.ToString(),
                Quote(Trim(description, 40)));
        }

        public void SendTrackInformation(string trackName, double trackLength)
        {
            QueueMessage(RmonitorCommandType.SettingInformation,
                Quote("TRACKNAME"),
                Quote(Trim(trackName, 40)));

            // With the "#.000" format, 1.5 becomes "1.500" and 0.5 becomes ".500", because the #
            // placeholder drops the leading zero.
            QueueMessage(RmonitorCommandType.SettingInformation,
                Quote("TRACKLENGTH"),
                Quote(trackLength.ToString("#.000")));
        }

        /// <summary>
        /// Defers when the record's whole second is past the heartbeat's. With a heartbeat at 59.8
        /// s, a record at 60.2 s is deferred (59 &lt; 60), but one at 59.1 s is sent now.
        /// </summary>
        private bool ShouldDelayMessage(TimeSpan time) => _lastHeartbeat.HasValue ? Math.Floor(_lastHeartbeat.Value.RaceTime.TotalSeconds) < Math.Floor(time.TotalSeconds) : true;

        public void SendRaceInformation(int position, RegNumber competitorRegNumber, int laps, TimeSpan totalTime)
        {
            var commandArgs = new[]
            {
                position.ToString(),
                Quote(Trim(competitorRegNumber.Value, 8)),
                laps.ToString(),
                Quote(totalTime.ToString("hh\\:mm\\:ss\\.fff")),
            };

            if (ShouldDelayMessage(totalTime))
            {
                _deferredMessages.Add(new QueuedMessage(totalTime, RmonitorCommandType.RaceInformation, commandArgs));
                return;
            }
            QueueMessage(RmonitorCommandType.RaceInformation, commandArgs);
        }

        public void SendPracticeQualInformation(int position, RegNumber competitorRegNumber, int bestLap, TimeSpan bestLapTime)
        {
            QueueMessage(RmonitorCommandType.PracticeQualInformation,
                position.ToString(),
                Quote(Trim(competitorRegNumber.Value, 8)),
                bestLap.ToString(),
                Quote(bestLapTime.ToString("hh\\:mm\\:ss\\.fff")));
        }

        public void SendInitInformation()
        {
            var dateTime = DateTime.Now;
            // Uses the local clock, and month names follow the current culture.
            QueueMessage(RmonitorCommandType.InitRecord,
                Quote(dateTime.ToString("HH:mm:ss.fff")),
                Quote(dateTime.ToString("dd MMM yy")));
        }

        public void SendPassingInformation(PassingMessage passing)
        {
            var commandArgs = new[]
            {
                Quote(Trim(passing.CompetitorRegNumber.Value, 8)),
                Quote(passing.LapTime.ToString("hh\\:mm\\:ss\\.fff")),
                Quote(passing.TotalTime.ToString("hh\\:mm\\:ss\\.fff")),
            };

            if (ShouldDelayMessage(passing.TotalTime))
            {
                _deferredMessages.Add(new QueuedMessage(passing.TotalTime, RmonitorCommandType.PassingInformation, commandArgs));
                return;
            }
            QueueMessage(RmonitorCommandType.PassingInformation, commandArgs);
        }

        private void QueueMessage(RmonitorCommandType type, params string[] messageContent)
        {
            _messageQueue.Add((type, messageContent));
        }

        /// <summary>
        /// A record found while the client is disconnected has already left the queue, so it is
        /// dropped rather than retried.
        /// </summary>
        private async Task SendMessage(RmonitorCommandType type, params string[] messageContent)
        {
            try
            {
                if (!_client.Connected)
                {
                    IsConnected = false;
                    return;
                }

                // For position 3, registration "12", 10 laps and 15:20.123, the fields read
                // 3,"12",10,"00:15:20.123".
                var messageString = "$" + type.Description() + _sEP + string.Join(_sEP, messageContent);
                _logger.Debug($"Sending [{messageString}]");

                var fullMsgString = messageString + _eOR;
                var bytes = Encoding.UTF8.GetBytes(fullMsgString);

                await _stream.WriteAsync(bytes, 0, bytes.Length);

                // Any write failure is logged, and the flag is lowered only if the client itself
                // reports that it is disconnected.
                IsConnected = true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to send message.", ex);
                if (!_client.Connected)
                {
                    IsConnected = false;
                }
            }
        }

        private static string Quote(string val)
            => '"' + val + '"';

        private static string Trim(string val, int maxLength)
            => (val.Length > maxLength) ? val.Substring(0, maxLength) : val;

        /// <summary>
        /// A deferred record: the race time that governs its release, plus the already formatted
        /// fields.
        /// </summary>
        private readonly struct QueuedMessage
        {
            public QueuedMessage(TimeSpan raceTime, RmonitorCommandType type, string[] messageContent)
            {
                RaceTime = raceTime;
                Type = type;
                MessageContent = messageContent;
            }

            public TimeSpan RaceTime { get; }
            public RmonitorCommandType Type { get; }
            public string[] MessageContent { get; }

            /// <summary>
            /// Ready once the heartbeat's whole second is at least the record's whole second, which
            /// mirrors ShouldDelayMessage.
            /// </summary>
            public bool ShouldSend(TimeSpan lastHeartbeatTime) => Math.Floor(lastHeartbeatTime.TotalSeconds) >= Math.Floor(RaceTime.TotalSeconds);
        }

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            // Runs its cleanup only once. The flag is set even if closing throws, since the catch
            // swallows the error.
            if (!_disposedValue)
            {
                try
                {
                    // Lowered first so that observers hear about the disconnect before the socket
                    // goes away.
                    IsConnected = false;
                    _stream.Close();
                    _stream.Dispose();
                    _client.Dispose();
                }
                catch (Exception) { }
                _disposedValue = true;
            }
        }

        ~RMonitorConnectionHandler()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Once disposed explicitly, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

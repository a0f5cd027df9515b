/*
 * Keeps a TCP session to a timing decoder that speaks P3 records and republishes what it sends as
 * Rx streams. A background read loop splits the byte stream into framed records and dispatches
 * them by type. Passings become PassingRecord or AuxMessage events and status records update
 * cached device status. Every other record completes a pending command that SendCommand registered
 * before sending. Connect() opens the socket, then checks the decoder clock, measures the clock
 * offset and reads the version. A watchdog timer and a reconnect loop restart the whole sequence
 * when the link goes quiet or drops.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Reactive.Linq;
	using System.Reactive.Subjects;
	using System.Threading;
	using System.Threading.Tasks;
	using ObriNo.Core.Enums;
	using ObriNo.Core.Extensions;
	using ObriNo.Core.Infrastructure.Logging;
	using ObriNo.Core.Model;
	using RaceManagement.Core.Model;
	using RaceManagement.Timing.Engine.Model;

	public class Tranx3TcpDecoderProxy : IDecoderProxy
	{
		private const byte _esc = 0x8d;

		private const byte _sor = 0x8e;

		private const byte _eor = 0x8f;

		private readonly IPAddress _address;

		private readonly int _port;

		private readonly object _syncLock = new object();

		private readonly Subject<PassingRecord> _passingReceived = new Subject<PassingRecord>();

		private readonly Subject<PassingRecord> _resendReceived = new Subject<PassingRecord>();

		private readonly Subject<AuxMessage> _auxMessageReceived = new Subject<AuxMessage>();

		private readonly Subject<TimingDeviceStatus> _statusChanged = new Subject<TimingDeviceStatus>();

		private readonly BehaviorSubject<bool> _connectionStatusChanged = new BehaviorSubject<bool>(false);

		private readonly Subject<P3Message> _commandResponseReceived = new Subject<P3Message>();

		private readonly Subject<ConnectionError> _connectionError = new Subject<ConnectionError>();

		private readonly Subject<RawTimeStamp?> _startTriggerSubject = new Subject<RawTimeStamp?>();

		private Socket _decoderSocket;

		private bool _gpsConnected;

		private bool _gpsSynchronised;

		/// <summary>
		/// Decoder-to-system clock offset (system UTC minus decoder UTC). It is added to every
		/// passing time and stays null if it could not be measured.
		/// </summary>
		private TimeSpan? _timeOffset;

		private DateTime? _lastConnectionTime;

		/// <summary>
		/// Newest non-resend passing, by passing number. It drives gap detection and the reconnect
		/// checks in Connect().
		/// </summary>
		private PassingRecord? _lastPassing;

		private readonly ILogger _decoderMessageLog;

		/// <summary>
		/// One-shot watchdog. Each received message re-arms it for 5 s; if it fires, CheckConnected
		/// probes the decoder.
		/// </summary>
		private readonly Timer _connectionTimeoutTimer;

		private IDisposable _clockSyncTimer;

		private long _lastRequestId;

		private DateTime? _timeOfLastMessage;

		private short _temp;

		private float _voltage;

		private int _numberOfSatellites;

		private double _noise;

		private static readonly DateTime _epochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public Tranx3TcpDecoderProxy(IPAddress url, int port)
		{
			DecoderLog = Log4NetLogger.LoggerFor(GetType());
			_decoderMessageLog = Log4NetLogger.LoggerFor("Decoder");
			// Created disabled (due time -1), so nothing runs until the first message arms it.
			_connectionTimeoutTimer = new Timer(async delegate(object s)
			{
				await CheckConnected(s);
			}, null, -1, -1);
			_address = url;
			_port = port;
		}

		/// <summary>
		/// Opens a fresh TCP socket and starts the read loop without awaiting it. Returns true at
		/// once if already connected, and false, after logging, if the connect throws.
		/// </summary>
		public async Task<bool> Connect(object state)
		{
			bool result;
			if (IsConnected)
			{
				result = true;
			}
			else
			{
				try
				{
					_decoderSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					await _decoderSocket.ConnectTaskAsync(_address, _port);
					if (_decoderSocket == null)
					{
						result = false;
					}
					else
					{
						BeginListen().NotAwaited(DecoderLog);
						result = true;
					}
				}
				catch (Exception ex)
				{
					DecoderLog.Warn("Connect failed.", ex);
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Closing errors are swallowed so teardown always completes. OnDisconnected only acts if
		/// the proxy was marked connected, so repeated calls raise one status change.
		/// </summary>
		public void Disconnect()
		{
			lock (_syncLock)
			{
				if (_decoderSocket != null)
				{
					try
					{
						_decoderSocket.Disconnect(reuseSocket: false);
					}
					catch (Exception)
					{
					}
					try
					{
						_decoderSocket.Close();
					}
					catch (Exception)
					{
					}
					_decoderSocket = null;
				}
			}
			OnDisconnected();
		}

		/// <summary>
		/// Connects to the device
		/// </summary>
		/// <returns></returns>
		public async Task<bool> Connect()
		{
			try
			{
				bool connected = await ConnectToDecoder();
				PassingRecord? lastPassing = null;
				if (connected)
				{
					try
					{
						// Only on reconnection: the decoder clock must not be behind the last
						// passing already seen.
						if (_lastConnectionTime.HasValue)
						{
							P3TimeMessage timeMessage = await GetTime();
							// Decoder times are microseconds; /1000.0 gives milliseconds, the same
							// unit as RawTimestamp. For example, UtcTime 5,000,000 gives 5000.0.
							// RtcTime is used when UtcTime is 0.
							double timestamp = ((timeMessage.UtcTime > 0) ? timeMessage.UtcTime : timeMessage.RtcTime) / 1000.0;
							if (_lastPassing.HasValue && timestamp < _lastPassing.Value.RawTimestamp)
							{
								_connectionError.OnNext(new ConnectionError(Loop, "Unable to reconnect to decoder as decoder time is in the past."));
								LogDebug("Unable to reconnect to decoder as decoder time is in the past.");
								Disconnect();
								return false;
							}
							if (_lastPassing.HasValue)
							{
								lastPassing = _lastPassing;
							}
						}
					}
					catch (Exception ex)
					{
						DecoderLog.Warn("Failed to check decoder " + Loop?.ToString() + " time.", ex);
					}
					try
					{
						_timeOffset = await CalculateSystemTimeOffset();
						_clockSyncTimer.SafeDispose();
						// Re-measures the offset every 30 s. The previous subscription is disposed
						// first, so repeated connects keep a single timer.
						_clockSyncTimer = Observable.Interval(TimeSpan.FromSeconds(30.0)).Subscribe(delegate
						{
							CheckClockSync();
						});
					}
					catch (Exception ex)
					{
						DecoderLog.Warn("Failed to get time offset", ex);
					}
					try
					{
						Version = await GetVersion().ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception ex)
					{
						DecoderLog.Warn("Failed to get decoder " + Loop?.ToString() + " version.", ex);
					}
					_lastConnectionTime = DateTime.UtcNow;
					OnConnected();
					LogDebug("Connected");
					// After a reconnect on a finish loop, asks the decoder to resend everything
					// from the last known passing onward. This runs in the background and its
					// errors are ignored.
					if (lastPassing.HasValue && Loop.IsFinish)
					{
						Task.Run(async delegate
						{
							try
							{
								await GetMissedPassings(lastPassing.Value.TransponderNumber, new RawTimeStamp(lastPassing.Value.RawTimestamp), lastPassing.Value.PassingNumber, null, null);
							}
							catch (Exception)
							{
							}
						}).NotAwaited(DecoderLog);
					}
					return await Task.Run(() => connected);
				}
			}
			catch (Exception ex)
			{
				DecoderLog.Error("Failed to connect to decoder " + Loop?.ToString() + ".", ex);
			}
			Disconnect();
			TryToReconnect();
			return false;
		}

		public async Task<RawTimeStamp> GetCurrentTimestamp()
		{
			P3TimeMessage timeMessage = await GetTime();
			// Integer division truncates microseconds to whole milliseconds. For example,
			// 1,234,567 becomes 1234.
			ulong timestamp = ((timeMessage.UtcTime > 0) ? timeMessage.UtcTime : timeMessage.RtcTime) / 1000;
			return new RawTimeStamp((long)timestamp);
		}

		/// <summary>
		/// Returns system UTC minus decoder UTC. Returns null on any failure, including a 5 s
		/// command timeout, so callers keep their old offset.
		/// </summary>
		private async Task<TimeSpan?> CalculateSystemTimeOffset()
		{
			try
			{
				LogDebug("Calculating P3 time offset");
				P3TimeMessage timeMessage = await GetTime();
				LogDebug($"Calculating P3 time offset: Decoder timestamp [{timeMessage.RtcTime} {timeMessage.UtcTime}]");
				// Microseconds since the Unix epoch. For example, UtcTime 2,000,000 gives epoch
				// plus 2 s.
				DateTime decoderTimestamp = ((timeMessage.UtcTime > 0) ? _epochUtc.Add(TimeSpan.FromSeconds(timeMessage.UtcTime / 1000000.0)) : _epochUtc.Add(TimeSpan.FromSeconds(timeMessage.RtcTime / 1000000.0)));
				TimeSpan timeOffset = DateTime.UtcNow - decoderTimestamp.ToUniversalTime();
				LogDebug("P3 time offset: " + timeOffset.TotalMilliseconds + "ms");
				return timeOffset;
			}
			catch (Exception e)
			{
				LogError("Error calculating clock offset", e);
				return null;
			}
		}

		/// <summary>
		/// Replaces the stored offset only if there was none or it moved by more than 500 ms. For
		/// example, old 120 ms and new 900 ms gives variance 780, so it is replaced; new 400 ms
		/// gives 280, so it is kept.
		/// </summary>
		private async Task CheckClockSync()
		{
			try
			{
				TimeSpan? tempOffset = await CalculateSystemTimeOffset();
				TimeSpan.FromMilliseconds(500.0);
				if (tempOffset.HasValue)
				{
					double variance = (_timeOffset.HasValue ? Math.Abs(_timeOffset.Value.TotalMilliseconds - tempOffset.Value.TotalMilliseconds) : 0.0);
					if (!_timeOffset.HasValue || variance > 500.0)
					{
						LogDebug($"Updating time offset, was [{_timeOffset}] now [{tempOffset}] variance [{variance}");
						_timeOffset = tempOffset;
					}
					else
					{
						LogDebug($"Skipping offset - variance [{variance}] in range [{_timeOffset}] new [{tempOffset}]");
					}
				}
			}
			catch (Exception e)
			{
				LogError("Failed to check clock sync", e);
			}
		}

		/// <summary>
		/// Read loop. Each receive appends up to 1024 bytes at readOffset into a 4096-byte buffer,
		/// and bytes from currentOffset onward are scanned once. A zero-byte receive or a read
		/// error ends in Disconnect plus a reconnect attempt. ObjectDisposedException, raised once
		/// Disconnect has closed the socket, ends the loop quietly.
		/// </summary>
		private async Task BeginListen()
		{
			int getNextByte;
			try
			{
				byte[] messageBuffer = new byte[4096];
				Socket socket = _decoderSocket;
				int currentOffset = 0;
				int readOffset = 0;
				int start = 0;
				while ((getNextByte = await socket.BeginReceiveTask(messageBuffer, readOffset, 1024, SocketFlags.None)) > 0)
				{
					try
					{
						// Errors inside one chunk are logged and the loop keeps reading.
						while (currentOffset < readOffset + getNextByte)
						{
							// 142 and 143 are the values of _sor and _eor. A record is everything
							// from the latest 142 up to and including the next 143.
							if (messageBuffer[currentOffset] == 142)
							{
								start = currentOffset;
							}
							if (messageBuffer[currentOffset] == 143)
							{
								int count = currentOffset - start + 1;
								byte[] message = new byte[count];
								Array.Copy(messageBuffer, start, message, 0, count);
								OnMessageReceived(message);
								// Leaves start on the end byte, so later bytes up to the next 142
								// are not treated as a record start.
								start = currentOffset;
							}
							currentOffset++;
						}
						// The read was short and start sits on its final byte, for example when
						// the chunk ended on an end marker. The buffer is then reused from offset
						// 0.
						if (getNextByte < 1024 && start == readOffset + getNextByte - 1)
						{
							currentOffset = 0;
							readOffset = 0;
							continue;
						}
						// Past 3072 bytes the unfinished tail, from start onward, is moved to the
						// front. This keeps the next 1024-byte read inside the 4096-byte buffer.
						if (currentOffset >= 3072)
						{
							Array.Copy(messageBuffer, start, messageBuffer, 0, currentOffset - start);
							currentOffset -= start;
							readOffset = currentOffset;
							start = 0;
							continue;
						}
						readOffset = currentOffset;
					}
					catch (Exception ex)
					{
						DecoderLog.Warn("Error handling message for loop: " + Loop, ex);
					}
				}
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (Exception e)
			{
				DecoderLog.Warn("Error reading from decoder " + Loop?.ToString() + ".  Assuming disconnect", e);
				getNextByte = 0;
			}
			if (getNextByte == 0)
			{
				Disconnect();
				TryToReconnect();
			}
		}

		/// <summary>
		/// Parses one framed record and re-arms the 5 s watchdog. Any parse or handling failure is
		/// logged with the raw bytes.
		/// </summary>
		private void OnMessageReceived(byte[] data)
		{
			try
			{
				P3Message msg = P3Message.Parse(data);
				LogDebug($"{msg} [{string.Join(" ", data.Select((byte d) => d.ToString("X2")))}]");
				_timeOfLastMessage = DateTime.UtcNow;
				_connectionTimeoutTimer.Change(5000, -1);
				switch (msg.RecordType)
				{
				case P3RecordType.Passing:
				{
					PassingRecord? lastPassing = _lastPassing;
					P3PassingMessage passingMessage = (P3PassingMessage)msg;
					// Microseconds to milliseconds. UtcTime is preferred and RtcTime is used when
					// UtcTime is 0.
					ulong passingTimestamp = ((passingMessage.UtcTime > 0) ? passingMessage.UtcTime : passingMessage.RtcTime) / 1000;
					DateTime time = GetLocalTime(_epochUtc.Add(TimeSpan.FromMilliseconds(passingTimestamp)));
					PassingRecord passing = new PassingRecord(Loop, (int)passingMessage.PassingNumber, (int)passingMessage.Transponder, new RawTimeStamp((long)passingTimestamp), time, (short)passingMessage.Hits, passingMessage.Strength, passingMessage.LowBattery, passingMessage.UtcTime != 0, passingMessage.GpsLocked, passingTimestamp, passingMessage.IsResend, PassingSource.RawPassing, _noise);
					// The value of field key 133, if present, is passed as requestId and routes
					// the passing to the resend stream.
					UpdatePassing(passing, passingMessage.Fields.Where((KeyValuePair<byte, P3Field> f) => f.Key == 133).Select((KeyValuePair<byte, P3Field> f) => new ulong?(f.Value.ULongValue())).FirstOrDefault());
					// Gap check. For example, last 10 and current 13 gives 10 < 12, so passings 10
					// to 13 are requested again in the background. Consecutive numbers such as 10
					// then 11 trigger nothing.
					if (!passingMessage.IsResend && lastPassing.HasValue && lastPassing.Value.PassingNumber < (long)(passingMessage.PassingNumber - 1))
					{
						LogDebug($"Last passing number {lastPassing.Value.PassingNumber} is more than one behind current passing {passingMessage.PassingNumber} - attempting to re-load missing passings");
						Task.Run(async delegate
						{
							try
							{
								await GetMissedPassings(lastPassing.Value.TransponderNumber, lastPassing.Value.Timestamp, lastPassing.Value.PassingNumber, passing.Timestamp, passing.PassingNumber);
							}
							catch (Exception)
							{
							}
						});
					}
					// Resends and older numbers never move _lastPassing backwards.
					if (!passingMessage.IsResend && (!lastPassing.HasValue || (long)passingMessage.PassingNumber > lastPassing.Value.PassingNumber))
					{
						_lastPassing = passing;
					}
					break;
				}
				case P3RecordType.Status:
				{
					P3StatusMessage statusMessage = (P3StatusMessage)msg;
					UpdateStatus(statusMessage.Noise, statusMessage.GpsState.Locked, statusMessage.GpsState.Connected, statusMessage.GpsState.NumberOfSatellites, statusMessage.Temp, statusMessage.Voltage);
					break;
				}
				default:
					// Replies to commands go to the subject that RegisterCommandHandler waiters
					// filter by type. Error records are dropped.
					_commandResponseReceived.OnNext(msg);
					break;
				case P3RecordType.Error:
					break;
				}
			}
			catch (Exception e)
			{
				LogError("Invalid CRC for message [" + string.Join(" ", data.Select((byte b) => b.ToString("X2"))) + "]", e);
			}
		}

		/// <summary>
		/// Applies the measured offset and converts the result to local time. For example, with an
		/// offset of +250 ms, a decoder time of 12:00:00.000 UTC becomes 12:00:00.250 UTC before
		/// conversion. Without an offset the decoder time is used as is.
		/// </summary>
		private DateTime GetLocalTime(DateTime utcPassingTimestamp)
		{
			DateTime time;
			if (_timeOffset.HasValue)
			{
				time = utcPassingTimestamp + _timeOffset.Value;
			}
			else
			{
				LogWarning("GetLocalTime: No time offset - using P3 timestamp");
				time = utcPassingTimestamp;
			}
			LogDebug($"Calculated local time: original: {utcPassingTimestamp:HH:mm:ss.fff}, local:{time.ToLocalTime():HH:mm:ss.fff}");
			return time.ToLocalTime();
		}

		private void UpdateStatus(int noise, bool gpsSynced, bool gpsConnected, int numberOfSatellites, short temp, float voltage)
		{
			_temp = temp;
			_voltage = voltage;
			_gpsConnected = gpsConnected;
			_gpsSynchronised = gpsSynced;
			_numberOfSatellites = numberOfSatellites;
			_noise = noise;
			NotifyStatus();
		}

		private void NotifyStatus()
		{
			// Noise below 25 is Good, 25 to 50 is Poor and above 50 is Bad. For example, noise 30
			// is Poor.
			_statusChanged.OnNext(new TimingDeviceStatus(_noise, (_noise < 25.0) ? LoopQuality.Good : (_noise <= 50.0) ? LoopQuality.Poor : LoopQuality.Bad, _gpsConnected, _gpsSynchronised, _numberOfSatellites, _temp, _voltage, null, true, false, false, ""));
		}

		/// <summary>
		/// Transponders 9991 to 9993 are auxiliary inputs. Their channel name is matched against
		/// the loop's configured channels in the order Photocell1, Photocell2, ManTrigger,
		/// TimeSync. The first match wins and unmatched events are logged and dropped. Aux events
		/// never reach the passing streams.
		/// </summary>
		private void UpdatePassing(PassingRecord passing, ulong? requestId)
		{
			string channel;
			switch (passing.TransponderNumber)
			{
			case 9991:
			case 9992:
			case 9993:
				channel = MapChannelToTransponder(passing.TransponderNumber);
				if (string.Equals(Loop.Photocell1Channel, channel))
				{
					OnAuxMessage(passing, AuxChannel.PhotocellCell1);
					break;
				}
				if (string.Equals(Loop.Photocell2Channel, channel))
				{
					OnAuxMessage(passing, AuxChannel.PhotocellCell2);
					break;
				}
				if (string.Equals(Loop.ManTriggerChannel, channel))
				{
					OnAuxMessage(passing, AuxChannel.Manual);
					break;
				}
				if (string.Equals(Loop.TimeSyncChannel, channel))
				{
					OnAuxMessage(passing, AuxChannel.TimeSync);
					break;
				}
				DecoderLog.Warn("Unmapped aux event " + channel + " ignored");
				break;
			default:
				if (requestId.HasValue)
				{
					_resendReceived.OnNext(passing);
				}
				else
				{
					_passingReceived.OnNext(passing);
				}
				break;
			}
		}

		private string MapChannelToTransponder(int txNumber)
		{
			switch (txNumber)
			{
			case 9991:
				return "CELL1";
			case 9992:
				return "CELL2";
			case 9993:
				return "SYNC";
			default:
				return string.Empty;
			}
		}

		private void OnAuxMessage(PassingRecord passing, AuxChannel channel)
		{
			_auxMessageReceived.OnNext(new AuxMessage(passing.Loop, passing.PassingNumber, channel, passing.Timestamp, passing.Time, passing.Utc, passing.GpsSyncOk, passing.RawTimestamp, passing.IsResend, AuxInputFlag.None, 0));
		}

		/// <summary>
		/// Waits 2 s and runs the full Connect() sequence. Because a failed Connect() calls this
		/// again, retries continue every 2 s until one succeeds.
		/// </summary>
		protected void TryToReconnect()
		{
			Task.Run(async delegate
			{
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(2.0));
					await Connect();
				}
				catch (Exception)
				{
				}
			});
		}

		private async Task<P3TimeMessage> GetTime()
		{
			return await SendCommand<P3TimeMessage>(new P3TimeCommand());
		}

		private async Task<DecoderVersion> GetVersion()
		{
			P3VersionMessage temp = await SendCommand<P3VersionMessage>(new P3VersionCommand());
			return new DecoderVersion
			{
				DecoderType = temp.Description,
				Version = temp.Description,
				FirmwareVersion = temp.Version.ToString(),
				FirmwareDate = temp.FirmwareReleaseDate,
				FirmwareRevision = temp.BuildNumber.ToString()
			};
		}

		private async Task<bool> ConnectToDecoder()
		{
			return await Connect(null);
		}

		public Loop Loop { get; set; }

		public bool IsConnected { get; private set; }

		public string Address => _address.ToString();

		public IObservable<PassingRecord> PassingReceived => _passingReceived;

		public IObservable<AuxMessage> AuxMessageReceived => _auxMessageReceived;

		/// <summary>
		/// Derived from live passings only, excluding those flagged as resends, so aux events and
		/// requested resends produce no first contact.
		/// </summary>
		public IObservable<FirstContact> FirstContactReceived => from x in _passingReceived
			where !x.IsResend
			select new FirstContact(x.Loop, x.TransponderNumber, x.Timestamp, x.Source, x.IsResend);

		public IObservable<RawTimeStamp?> StartTrigger => _startTriggerSubject;

		public void AcknowledgePassing()
		{
		}

		public void Start()
		{
		}

		public void Stop()
		{
		}

		public void RestartDevice()
		{
		}

		public IObservable<TimingDeviceStatus> StatusChanged => _statusChanged;

		public IObservable<bool> ConnectionStatus => _connectionStatusChanged;

		public string ConnectionDetails => string.Join(Environment.NewLine, DeviceInfo.Select((KeyValuePair<string, string> x) => $"{x.Key}: {x.Value}"));

		/// <summary>
		/// A new dictionary is built on each read. Satellites appear only while GPS is connected,
		/// and firmware only once a version with a DecoderType has been read.
		/// </summary>
		public IDictionary<string, string> DeviceInfo
		{
			get
			{
				Dictionary<string, string> dictionary = new Dictionary<string, string>
				{
					{
						"Type",
						"MyLaps TranX 3"
					},
					{
						"Connected",
						IsConnected ? "Yes" : "No"
					},
					{
						"IpAddress",
						$"{_address}:{_port}"
					},
					{
						"Temp",
						_temp.ToString()
					},
					{
						"Voltage",
						_voltage.ToString()
					},
					{
						"GPS Connected",
						_gpsConnected ? "Yes" : "No"
					},
					{
						"GPS Synchronised",
						_gpsSynchronised ? "Yes" : "No"
					}
				};
				if (_gpsConnected)
				{
					dictionary.Add("Satellites", _numberOfSatellites.ToString());
				}
				if (Version.DecoderType != null)
				{
					dictionary.Add("Firmware", $"{Version.FirmwareVersion} ({Version.FirmwareDate.ToShortDateString()} {Version.FirmwareTime})");
				}
				return dictionary;
			}
		}

		public DecoderVersion Version { get; private set; }

		/// <summary>
		/// Asks the decoder for its stored passing range and clamps the request to it. For example,
		/// from 10 with range 5..40 gives 10..40 when no end is given, and 10..13 when the end is
		/// 13; from 2 starts at 5. Nothing is sent when the range is empty.
		/// </summary>
		public async Task GetMissedPassings(int txNumber, RawTimeStamp fromTimestamp, int fromPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber)
		{
			LogDebug($"Finding missed passings in range [{fromPassingNumber},{(toPassingNumber.HasValue ? toPassingNumber.Value.ToString() : "")}] ");
			Tuple<uint, uint> serverPassingRange = await GetPassingRange();
			if (serverPassingRange.Item2 >= serverPassingRange.Item1)
			{
				uint passingStart = Math.Max((uint)fromPassingNumber, serverPassingRange.Item1);
				uint passingEnd = ((!toPassingNumber.HasValue || toPassingNumber.Value >= (long)serverPassingRange.Item2) ? serverPassingRange.Item2 : ((uint)toPassingNumber.Value));
				LogDebug($"Getting missed passings for range [{passingStart},{passingEnd}] ");
				await ResendPassings(passingStart, passingEnd);
			}
		}

		private Task ResendPassings(uint fromPassingNumber, uint toPassingNumber)
		{
			return SendCommand<P3ResendMessage>(new P3ResendCommand(fromPassingNumber, toPassingNumber, null));
		}

		private async Task<Tuple<uint, uint>> GetPassingRange()
		{
			P3SessionMessage response = await SendCommand<P3SessionMessage>(new P3SessionCommand());
			return Tuple.Create(response.FirstPassing, response.LastPassing);
		}

		public bool CanResyncPassings => true;

		/// <summary>
		/// Sends the resend request unclamped. The resent passings arrive later through the read
		/// loop, not through this task.
		/// </summary>
		public async Task GetMissedPassings(uint fromPassingNumber, uint toPassingNumber)
		{
			await SendCommand<P3ResendMessage>(new P3ResendCommand(fromPassingNumber, toPassingNumber, null));
		}

		public IObservable<ConnectionError> ConnectionError => _connectionError;

		public IObservable<TwoWayMessageNotification> TwoWayMessageReceived { get; private set; }

		protected ILogger DecoderLog { get; }

		private void LogDebug(string message)
		{
			_decoderMessageLog.DebugFormat("{0}({1}) {2}", Loop, Address, message.StripNewLine());
		}

		private void LogWarning(string message)
		{
			_decoderMessageLog.WarnFormat("{0}({1}) {2}", Loop, Address, message.StripNewLine());
		}

		private void LogError(string message, Exception e)
		{
			_decoderMessageLog.Error($"{Loop}({Address}) {message.StripNewLine()}", e);
		}

		/// <summary>
		/// Runs when no message has arrived for 5 s. A time query that times out is treated as a
		/// dropped link.
		/// </summary>
		private async Task CheckConnected(object state)
		{
			if (!IsConnected)
			{
				return;
			}
			try
			{
				await GetTime();
			}
			catch (TimeoutException)
			{
				Disconnect();
				TryToReconnect();
			}
		}

		private async Task<TMessage> SendCommand<TMessage>(P3Command command) where TMessage : P3Message
		{
			byte[] bytes = command.GetBytes();
			LogDebug($"> {command.RecordType} [{string.Join(" ", bytes.Select((byte x) => x.ToString("X2")))}]");
			return await SendMessage<TMessage>(bytes);
		}

		/// <summary>
		/// The handler is registered before sending so a fast reply is not missed. Await order
		/// matters: the send completes first, then the reply or a 5 s TimeoutException.
		/// </summary>
		private async Task<TMessage> SendMessage<TMessage>(byte[] data) where TMessage : P3Message
		{
			Task<TMessage> awaitResult = RegisterCommandHandler<TMessage>();
			await SendMessage(data);
			return await awaitResult;
		}

		/// <summary>
		/// Does nothing when there is no connected socket, so a waiting command then fails with its
		/// 5 s timeout. Send errors are logged, not thrown.
		/// </summary>
		protected async Task SendMessage(byte[] data)
		{
			if (_decoderSocket != null && _decoderSocket.Connected)
			{
				SocketError errorCode = SocketError.Success;
				try
				{
					await _decoderSocket.BeginSendTask(data, 0, data.Length, SocketFlags.None, out errorCode);
				}
				catch (ObjectDisposedException)
				{
				}
				catch (Exception e)
				{
					LogError($"Error sending command to decoder {Loop}. Errorcode: {errorCode}. Data: [{string.Join(",", data.Select((byte x) => x.ToString("X2")))}]", e);
				}
			}
		}

		private Task<TMessage> RegisterCommandHandler<TMessage>() where TMessage : P3Message
		{
			Interlocked.Increment(ref _lastRequestId);
			TaskCompletionSource<TMessage> taskCompleteSource = new TaskCompletionSource<TMessage>();
			// Completes with the first reply of the requested type within 5 s; otherwise Rx raises
			// a TimeoutException through SetException.
			_commandResponseReceived.OfType<TMessage>().Timeout(TimeSpan.FromSeconds(5.0)).Take(1).Subscribe(taskCompleteSource.SetResult, taskCompleteSource.SetException);
			return taskCompleteSource.Task;
		}

		/// <summary>
		/// The BehaviorSubject replays the current state to new subscribers, and the IsConnected
		/// guard keeps it from repeating true.
		/// </summary>
		protected void OnConnected()
		{
			if (!IsConnected)
			{
				IsConnected = true;
				_connectionStatusChanged.OnNext(value: true);
			}
		}

		/// <summary>
		/// Also stops the 30 s clock sync and clears the last message time.
		/// </summary>
		protected void OnDisconnected()
		{
			if (IsConnected)
			{
				this.LogDebug("Disconnected");
				IsConnected = false;
				_timeOfLastMessage = null;
				_clockSyncTimer.SafeDispose();
				_connectionStatusChanged.OnNext(value: false);
			}
		}

		/// <summary>
		/// Disposing the socket makes a pending receive throw ObjectDisposedException, which ends
		/// the read loop without reconnecting.
		/// </summary>
		public void Dispose()
		{
			_connectionTimeoutTimer?.Dispose();
			_decoderSocket?.Dispose();
		}
	}
}

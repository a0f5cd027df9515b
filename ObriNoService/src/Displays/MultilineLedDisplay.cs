/*
 * Drives a serial-connected multi-line LED results board from a timing engine. Results and
 * remaining race time are cached as they arrive, and a 250 ms timer redraws the board only when
 * something has changed. Timer and engine callbacks are all marshalled onto one scheduler (by
 * default a dedicated background event-loop thread), so the cached fields and the dirty flag are
 * only touched there, apart from the test flag. Model picks one of four nested IDisplayModel
 * implementations; each formats rows, frames them into bytes and, on a separate scroll timer,
 * pages through results beyond its fixed rows. Start must run before anything is sent, and Stop
 * tears down the timers and closes the port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Displays
{
	public class MultilineLedDisplay : IMultiLineLedDisplay
	{
		public MultilineLedDisplay(ITimingEngine timingEngine, ISerialPort serialPort, IScheduler scheduler = null)
		{
			_timingEngine = timingEngine;
			_serialPort = serialPort;
			// Without an injected scheduler, a named background event-loop thread is created, so
			// every timer and engine callback later runs on it one at a time and it does not keep
			// the process alive.
			_scheduler = scheduler ?? new EventLoopScheduler( a => new Thread(a) {Name = "Multiline disp Loop", IsBackground = true});
			// Port state strings reach State only while Enabled; otherwise subscribers see
			// "disabled" in their place. The subscription is live from construction, before Start
			// opens the port.
			_portStatusSubscription = _serialPort.StateChanged.Subscribe(s => _stateChanged.OnNext(Enabled ? s : "disabled"));

			// Setting false here also publishes "disabled" to State, replacing the
			// BehaviorSubject's initial empty string.
			Enabled = false;
			ScrollPeriod = 8;
		}

		public bool Enabled
		{
			get => _enabled;
			// Only disabling publishes a state; enabling publishes nothing until the port next
			// reports a change, so State keeps showing "disabled" until then.
			set
			{
				_enabled = value;
				if (!value)
				{
					_stateChanged.OnNext("disabled");
				}
			}
		}

		public bool CanEnable { get; set; }

		public string ConnectionDetails => ComPort;
		public string Name { get; set; }

		public IObservable<string> State => _stateChanged;

		public string LastError { get; set; }

		public string LastWarning { get; set; }

		public string ComPort { get; set; }

		public int DisplayId { get; set; }

		/// <summary>
		/// Assigning a model replaces the display implementation with a fresh instance, so its page
		/// resets to 0 and any per-line cache is lost; a value outside the four cases keeps the
		/// previous implementation.
		/// </summary>
		public MultilineDisplayModel Model
		{
			get => _model;
			set
			{
				_model = value;
				switch (value)
				{
					case MultilineDisplayModel.Type1:
						_displayModel = new Type1Display();
						break;
					case MultilineDisplayModel.Type2:
						_displayModel = new Type2Display();
						break;
					case MultilineDisplayModel.Type3:
						_displayModel = new Type3Display();
						break;
					case MultilineDisplayModel.Type4:
						_displayModel = new Type4Display();
						break;
				}
			}
		}

		/// <summary>
		/// Seconds between page flips. It is read only in Start, so a change takes effect at the
		/// next Start, and 0 or less turns paging off.
		/// </summary>
		public int ScrollPeriod { get; set; }

		public void Start()
		{
			// The port is opened before any timer starts, so the first 250 ms tick already has a
			// port to write to.
			_serialPort.Open(ComPort, 9600, 2000);
			// Polling tick: every 250 ms SendToDisplay decides whether the board needs a redraw;
			// engine events only set fields and the dirty flag.
			_updateTimer = Observable.Interval(TimeSpan.FromMilliseconds(250), _scheduler).Subscribe(_ => SendToDisplay());
			// Observed on the same scheduler as the timers, so caching a new result never
			// interleaves with a send in progress.
			_resultChangedSubscription = _timingEngine.ResultsChanged.ObserveOn(_scheduler).Subscribe(res => UpdateResult(res.Result, res.State));
			_raceTimerSubscription = _timingEngine.RemainingDurationChanged.ObserveOn(_scheduler).Subscribe(rt =>
			{
				// A null formatted time becomes an empty string. The value is upper-cased before
				// comparison, so only a change in the upper-cased text marks the board dirty.
				var value = (rt.FormattedValue ?? string.Empty).ToUpper();
				UpdateResultRaceTime(value);
			});
			// Without a positive period no scroll timer exists and every model stays on page 0.
			if (ScrollPeriod > 0)
			{
				_scrollTimer = Observable.Interval(TimeSpan.FromSeconds(ScrollPeriod), _scheduler).Subscribe(_ =>
				{
					try
					{
						// Paging waits for a first result and a display model, and pauses while a
						// test pattern is running.
						if (_currentResult.HasValue && !_testRunning && _displayModel != null)
						{
							// ShowNextPage only advances the page counter and returns true when
							// the page changed; that marks the board dirty so the next 250 ms tick
							// redraws the new page. OR-ing keeps an already pending redraw from
							// being cancelled when the page did not change.
							_dirty |= _displayModel.ShowNextPage(_serialPort, DisplayId, _currentResult.Value.Session.SessionType.IsRace, _currentResult.Value.Session?.Event?.NumberDisplayMode ?? NumberDisplayMode.KartNumber, _currentResult.Value.Result, _currentRaceTime);
						}
					}
					catch (Exception) { }
				});
			}
		}

		readonly List<IDisposable> _disposables = new List<IDisposable>();
		readonly object _lock = new object();
		readonly ITimingEngine _timingEngine;
		/// <summary>
		/// A BehaviorSubject, so a new subscriber immediately receives the latest state string.
		/// </summary>
		readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>(string.Empty);
		readonly ISerialPort _serialPort;
		IDisposable _resultChangedSubscription;
		IDisposable _raceTimerSubscription;
		/// <summary>
		/// Null until the first ResultsChanged event; afterwards holds only the rows marked for
		/// screen.
		/// </summary>
		CurrentResult? _currentResult;
		RaceState _currentTimingState;
		string _currentRaceTime;
		IDisposable _scrollTimer;
		IDisposable _updateTimer;
		private readonly IScheduler _scheduler;
		private readonly IDisposable _portStatusSubscription;
		private bool _enabled;
		private MultilineDisplayModel _model;
		private IDisplayModel _displayModel;
		private bool _testRunning;
		/// <summary>
		/// Set by any change of results, race time or page, and cleared only after a successful
		/// UpdateResult send; while set, each tick re-evaluates what to show.
		/// </summary>
		private bool _dirty;

		void UpdateResult(CurrentResult result, RaceState timingState)
		{
			// A null result list is treated as empty. The filtered rows are materialised with
			// ToList, so paging and sending work on this snapshot instead of re-running the query.
			// Every results event marks the board dirty, even when the content is identical.
			_currentResult = new CurrentResult(result.Session, (result.Result ?? Enumerable.Empty<CompetitorInfo>()).Where(r => r.ShowOnScreen).ToList());
			_currentTimingState = timingState;
			_dirty = true;
		}

		void UpdateResultRaceTime(string raceTime)
		{
			// Only an actual change of the text dirties the board, so a stream repeating the same
			// formatted time causes no redraw.
			if (_currentRaceTime != raceTime)
			{
				_currentRaceTime = raceTime;
				_dirty = true;
			}
		}

		private void SendToDisplay()
		{
			try
			{
				// Live data must not overwrite a running test pattern. The dirty flag is left as
				// it is, so a pending redraw still happens after the test.
				if (_testRunning)
					return;

				// Nothing has changed since the last successful send, so no bytes go to the port.
				if (!_dirty)
					return;

				// When disabled, or when the engine is not publishing live results, the board is
				// cleared. The dirty flag stays set, so the clear is repeated every tick until a
				// redraw succeeds.
				if (!Enabled || !_timingEngine.PublishLiveResults)
				{
					ClearDisplay();
					return;
				}
						
				// Results are shown only in the Running, ChequeredFlag and Ended states. In any
				// other state the board keeps its last content and the dirty flag stays set for a
				// later tick. Because && binds tighter than ||, the three state tests form one
				// clause.
				if (!_currentResult.HasValue || _currentResult.Value.Result == null || _currentTimingState != RaceState.ChequeredFlag && _currentTimingState != RaceState.Running && _currentTimingState != RaceState.Ended)
				{
					return;
				}
				// Sessions without an event fall back to kart-number display. The race time passed
				// here is used only by Type4, as its heading.
				_displayModel?.UpdateResult(_serialPort, DisplayId, _currentResult.Value.Session.SessionType.IsRace, _currentResult.Value.Session?.Event?.NumberDisplayMode ?? NumberDisplayMode.KartNumber, _currentResult.Value.Result, _currentRaceTime);
				// Cleared only after the model's send returned. An exception skips this line, so
				// the next tick retries the whole draw.
				_dirty = false;
			}
			catch (Exception)
			{
			}
		}

		void ClearDisplay()
		{
			try
			{
				// Clearing is also held off while a test pattern is on the board.
				if (_testRunning) return;
				_displayModel?.Clear(_serialPort, DisplayId);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Closes the port, then disposes each subscription and nulls it so a later Start creates
		/// fresh ones. The port-state subscription made in the constructor stays active.
		/// </summary>
		public void Stop()
		{
			_serialPort.Close();
			_resultChangedSubscription.SafeDispose();
			_resultChangedSubscription = null;
			_raceTimerSubscription.SafeDispose();
			_raceTimerSubscription = null;
			_scrollTimer.SafeDispose();
			_scrollTimer = null;
			_updateTimer.SafeDispose();
			_updateTimer = null;
		}

		/// <summary>
		/// The flag suppresses redraws, clears and page flips for the length of the pattern. It is
		/// reset in finally even if the pattern throws. The pattern runs on a thread-pool task
		/// started by the model, not on the display scheduler.
		/// </summary>
		public async Task Test(TimeSpan delay)
		{
			try
			{
				_testRunning = true;
				if (_displayModel != null)
					await _displayModel.Test(_serialPort, DisplayId, delay);
			}
			finally
			{
				_testRunning = false;
			}
		}

		/// <summary>
		/// Clears the board only if it was enabled, then releases the port-state subscription and
		/// the port itself; the timer subscriptions are released by Stop, not here.
		/// </summary>
		public void Dispose()
		{
			if (Enabled)
			{
				ClearDisplay();
			}

			_portStatusSubscription.SafeDispose();
			((IDisposable)_serialPort).SafeDispose();
			foreach (var disposable in _disposables)
				disposable.SafeDispose();
		}

		/// <summary>
		/// Each implementation formats rows for one board type, frames them into bytes and keeps
		/// its own page number. UpdateResult draws the current page, and ShowNextPage only moves
		/// the page counter.
		/// </summary>
		interface IDisplayModel
		{
			void Clear(ISerialPort serialPort, int displayId);
			void UpdateResult(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime);
			/// <summary>
			/// Returns true when the page number changed, which the caller uses to mark the board
			/// dirty.
			/// </summary>
			bool ShowNextPage(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime);
			Task Test(ISerialPort serialPort, int displayId, TimeSpan delay);
		}

		/// <summary>
		/// Ten rows addressed one at a time, each 32-byte row wrapped in its own 47-byte frame.
		/// Rows 1 to 5 always show the leaders, and rows 6 to 10 page through the rest.
		/// </summary>
		class Type1Display : IDisplayModel
		{
			/// <summary>
			/// Maps row numbers 1 to 10 to the two bytes written at offset 5 of each frame; any
			/// other row number throws KeyNotFoundException in SendMessage.
			/// </summary>
			private static readonly Dictionary<int, byte[]> _linePrefixes = new Dictionary<int, byte[]>
			{
				{1, new byte[] {0x31, 0x31}},
				{2, new byte[] {0x31, 0x32}},
				{3, new byte[] {0x32, 0x31}},
				{4, new byte[] {0x32, 0x32}},
				{5, new byte[] {0x33, 0x31}},
				{6, new byte[] {0x33, 0x32}},
				{7, new byte[] {0x34, 0x31}},
				{8, new byte[] {0x34, 0x32}},
				{9, new byte[] {0x35, 0x31}},
				{10, new byte[] {0x35, 0x32}}
			};

			private static readonly byte[] _sol = new byte[] {0x01, 0x30, 0x31, 0x07, 0x02};
			private static readonly byte[] _eol = new byte[] {0x03, 0x04};
			private const int _totalLines = 10;
			/// <summary>
			/// Rows that always show the leading positions; the other _totalLines - _staticRows
			/// rows page.
			/// </summary>
			private static readonly int _staticRows = 5;
			/// <summary>
			/// Last payload sent per row, keyed by row number. SendMessage skips a row whose
			/// payload is byte-for-byte unchanged, so a redraw only sends rows that differ.
			/// </summary>
			private readonly IDictionary<int, byte[]> _msgCache = new ConcurrentDictionary<int, byte[]>();
			
			private int _page = 0;

			/// <summary>
			/// Blanks every row; rows already blank in the cache are not resent.
			/// </summary>
			public void Clear(ISerialPort serialPort, int displayId)
			{
				for (var i = 0; i < _totalLines; i++)
					SendMessage(serialPort, displayId, i + 1, Clear());
			}

			private static byte[] Clear()
			{
				// 32 spaces, the same width as a formatted row, so a blank row replaces every
				// character.
				return new byte[32].InitializeWith((byte) ' ');
			}

			/// <summary>
			/// Rows past the end of the shown results are blanked. Example with 17 results: page 0
			/// shows positions 1-5 and 6-10; page 1 skips 5 + 5 = 10 and shows 11-15; page 2 skips
			/// 15, shows 16-17 and blanks rows 8-10.
			/// </summary>
			public void UpdateResult(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var fixedPositions = results.Take(_staticRows);
				var pageableRows = _totalLines - _staticRows;
				var nonFixedResults = results.Skip(_staticRows + (pageableRows * _page)).Take(pageableRows);

				var formatted = fixedPositions.Concat(nonFixedResults).ToList();

				for (var i = 0; i < _totalLines; i++)
				{
					if (formatted.Count <= i)
					{
						SendMessage(serialPort, displayId, i + 1, Clear());
					}
					else
					{
						var r = formatted[i];
						// Race rows show laps for the leader and the gap for everyone else;
						// practice rows show the best lap time.
						var message = isRace ? FormatRaceMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.AdjustedLaps, r.Behind) : FormatPracticeMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.BestLaptime);
						SendMessage(serialPort, displayId, i + 1, message);
					}
				}
			}

			/// <summary>
			/// With 17 results the page goes 0, then 1 (17 &gt; 10), then 2 (17 &gt; 15), then back
			/// to 0 (17 &lt;= 20). With 10 or fewer results the page stays 0 and false is returned,
			/// so no redraw is triggered. A null list also resets to page 0.
			/// </summary>
			public bool ShowNextPage(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var prevPage = _page;
				_page++;
				if (results == null || results.Count <= (_staticRows + ((_totalLines - _staticRows) * _page)))
					_page = 0;
				return _page != prevPage;
			}
					
			/// <summary>
			/// A row is sent the first time it is seen or when its bytes differ from the cached
			/// copy.
			/// </summary>
			private void SendMessage(ISerialPort serialPort, int displayId, int lineNumber, byte[] message)
			{
				byte[] cached;
				// cache it
				if (!_msgCache.TryGetValue(lineNumber, out cached) || !message.SequenceEqual(cached))
				{
					// ensure full width
					var framedMessage = new byte[47].InitializeWith((byte) ' ');
					// Frame layout: fixed start bytes at 0-4, the row prefix at 5-6, two fixed
					// bytes at 7-8, the 32-byte payload at 9-40, spaces at 41-44 and the end bytes
					// at 45-46.
					_sol.CopyTo(framedMessage, 0);
					_linePrefixes[lineNumber].CopyTo(framedMessage, 5);
					new byte[] {0x30, 0x31}.CopyTo(framedMessage, 7);
					message.CopyTo(framedMessage, 9);
					_eol.CopyTo(framedMessage, 45);
					serialPort.Send(framedMessage);
					// The cache is updated only after Send returns, so a send that throws leaves
					// the row to be sent again next time.
					_msgCache[lineNumber] = message;
				}
			}

			/// <summary>
			/// Writes a practice screen to all ten rows, waits for delay, then writes a race screen
			/// and waits again, leaving the race screen shown. It runs on a thread-pool task, and
			/// its sends update the same row cache as live redraws.
			/// </summary>
			public Task Test(ISerialPort serialPort, int displayId, TimeSpan delay)
			{
				return Task.Run(() =>
				{
					SendMessage(serialPort, displayId, 1, FormatPracticeMessage(1, "1", "Test Kart 1", new TimeStamp(47.351)));
					SendMessage(serialPort, displayId, 2, FormatPracticeMessage(2, "2", "Test Kart 2", new TimeStamp(47.364)));
					SendMessage(serialPort, displayId, 3, FormatPracticeMessage(3, "3", "Test Kart 3", new TimeStamp(47.367)));
					SendMessage(serialPort, displayId, 4, FormatPracticeMessage(4, "4", "Test Kart 4", new TimeStamp(47.78)));
					SendMessage(serialPort, displayId, 5, FormatPracticeMessage(5, "5", "Test Kart 5", new TimeStamp(47.815)));
					SendMessage(serialPort, displayId, 6, FormatPracticeMessage(6, "6", "Test Kart 6", new TimeStamp(47.899)));
					SendMessage(serialPort, displayId, 7, FormatPracticeMessage(7, "7", "Test Kart 7", new TimeStamp(47.997)));
					SendMessage(serialPort, displayId, 8, FormatPracticeMessage(8, "8", "Test Kart 8", new TimeStamp(48.02)));
					SendMessage(serialPort, displayId, 9, FormatPracticeMessage(9, "9", "Test Kart 9", new TimeStamp(48.541)));
					SendMessage(serialPort, displayId, _totalLines, FormatPracticeMessage(10, "10", "Test Kart 10", new TimeStamp(48.784)));

					Thread.Sleep(delay);

					SendMessage(serialPort, displayId, 1, FormatRaceMessage(1, "1", "Test Kart 1", 15, ""));
					SendMessage(serialPort, displayId, 2, FormatRaceMessage(2, "2", "Test Kart 2", 15, "1.254"));
					SendMessage(serialPort, displayId, 3, FormatRaceMessage(3, "3", "Test Kart 3", 15, "1.701"));
					SendMessage(serialPort, displayId, 4, FormatRaceMessage(4, "4", "Test Kart 4", 15, "3.031"));
					SendMessage(serialPort, displayId, 5, FormatRaceMessage(5, "5", "Test Kart 5", 15, "3.074"));
					SendMessage(serialPort, displayId, 6, FormatRaceMessage(6, "6", "Test Kart 6", 15, "5.000"));
					SendMessage(serialPort, displayId, 7, FormatRaceMessage(7, "7", "Test Kart 7", 15, "6.412"));
					SendMessage(serialPort, displayId, 8, FormatRaceMessage(8, "8", "Test Kart 8", 14, "1 Lap"));
					SendMessage(serialPort, displayId, 9, FormatRaceMessage(9, "9", "Test Kart 9", 14, "15.431"));
					SendMessage(serialPort, displayId, _totalLines, FormatRaceMessage(10, "10", "Test Kart 10", 12, "2 Laps"));

					Thread.Sleep(delay);
				});
			}

			/// <summary>
			/// 32-byte row: position, number and name in bytes 0-21, an 8-character right-aligned
			/// field at 22-29, and spaces at 30-31. The leader gets its lap count, such as "1 Lap"
			/// or "15 Laps"; every other row gets its split text. Text longer than 8 keeps its
			/// first 8 characters.
			/// </summary>
			private static byte[] FormatRaceMessage(int pos, string number, string name, int laps, string split)
			{
				var framedMessage = new byte[31 + 1].InitializeWith((byte) ' ');
				var pnn = FormatPosNameAndNumber(pos, number, name);
				pnn.CopyTo(framedMessage, 0);
				var nextInfo = pos == 1 ? $"{laps} Lap{(laps > 1 ? "s" : "")}" : split;
				var nextInfoBytes = Encoding.ASCII.GetBytes(nextInfo.PadLeft(8).Substring(0, 8));
				nextInfoBytes.CopyTo(framedMessage, 22);
				return framedMessage;
			}

			/// <summary>
			/// Same layout, with the best lap's text in the 8-character field.
			/// </summary>
			private static byte[] FormatPracticeMessage(int pos, string number, string name, TimeStamp bestLap)
			{
				var framedMessage = new byte[31 + 1].InitializeWith((byte) ' ');
				var pnn = FormatPosNameAndNumber(pos, number, name);
				pnn.CopyTo(framedMessage, 0);
				var bestLapBytes = Encoding.ASCII.GetBytes(bestLap.ToString().PadLeft(8).Substring(0, 8));
				bestLapBytes.CopyTo(framedMessage, 22);
				return framedMessage;
			}

			/// <summary>
			/// Position right-aligned in 0-1; number right-aligned and cut to 3 characters at 3-5,
			/// so "1234" shows as "123"; name left-aligned and cut to 14 characters at 7-20. ASCII
			/// encoding turns non-ASCII characters into '?'.
			/// </summary>
			private static byte[] FormatPosNameAndNumber(int pos, string number, string name)
			{
				byte[] bytes = new byte[23].InitializeWith((byte) ' ');
				Encoding.ASCII.GetBytes(pos.ToString().PadLeft(2, ' ')).CopyTo(bytes, 0);
				Encoding.ASCII.GetBytes(number.PadLeft(3, ' ').Substring(0, 3)).CopyTo(bytes, 3);
				Encoding.ASCII.GetBytes(name.PadRight(16, ' ').Substring(0, 14)).CopyTo(bytes, 7);
				return bytes;
			}
		}

		/// <summary>
		/// Sends the whole board as one ASCII string of 36-character rows, with a length field and
		/// an additive checksum. Up to 12 results are all shown; above that, rows 1-6 stay fixed
		/// and rows 7-12 page.
		/// </summary>
		class Type2Display : IDisplayModel
		{
			int _staticRows = 6;
			private int _page = 0;
			private const int _totalLines = 12;
				
			public void Clear(ISerialPort serialPort, int displayId)
			{
				// A single space as the whole payload.
				SendMessage(serialPort, displayId, " ");
			}

			public void UpdateResult(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				// With 12 or fewer results every row is fixed and there are no paged rows; with
				// more, six rows are fixed and six page. Example with 20 results: page 0 shows 1-6
				// and 7-12; page 1 skips 6 + 6 = 12 and shows 13-18; page 2 shows 19-20.
				var fixedNumberToShow = results.Count <= _totalLines ? _totalLines : _staticRows;
				var numberOfRaceTimeLines = _totalLines - fixedNumberToShow;
				var fixedPositions = results.Take(fixedNumberToShow);
				var nonFixedResults = results.Skip(fixedNumberToShow + numberOfRaceTimeLines * _page).Take(numberOfRaceTimeLines);
				
				// Rows are concatenated without separators, so each must keep its exact width of
				// 36 characters.
				var data = string.Join("", fixedPositions.Concat(nonFixedResults).Select(r =>isRace ? FormatRaceMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.AdjustedLaps, r.Behind) : FormatPracticeMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.BestLaptime)));
				SendMessage(serialPort, displayId, data);
			}

			/// <summary>
			/// Counts pages with six fixed rows: with 20 results the page goes 0, 1, 2, and then
			/// back to 0 once 20 &lt;= 6 + 6 × 3 = 24.
			/// </summary>
			public bool ShowNextPage(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var prevPage = _page;
				_page++;
				if (results == null || results.Count <= _staticRows + ((_totalLines - _staticRows) * _page))
					_page = 0;
				return _page != prevPage;
			}

			/// <summary>
			/// The length field is the message length plus 11, zero-padded to four digits; twelve
			/// 36-character rows give 432 + 11 = 443, sent as "0443". The checksum covers the body
			/// only, not the three-character prefix, and is appended as one raw byte.
			/// </summary>
			private void SendMessage(ISerialPort serialPort, int displayId, string message)
			{
				var len = message.Length + 11;
				var strLength = len.ToString().PadLeft(4, '0');
				var body = $"{'A'}{strLength}00000000080{message}";
				var checksum = CalculateChecksum(body);
				var strMsg = $"#@&{body}";

				var bytes = Encoding.ASCII.GetBytes(strMsg).Concat(new byte[] { (byte)checksum }).ToArray();
				serialPort.Send(bytes);
			}

			private int CalculateChecksum(string msg)
			{
				// Sum of character codes reduced modulo 256 by subtracting the largest multiple of
				// 256 not above it; e.g. a sum of 1000 gives 1000 - 768 = 232.
				var sum = msg.Select(c => (int)c).Sum();
				int h = sum / 256 * 256;
				return sum - h;
			}

			/// <summary>
			/// Twelve practice rows, a wait, twelve race rows, a wait, and then a single-space
			/// payload.
			/// </summary>
			public Task Test(ISerialPort serialPort, int displayId, TimeSpan delay)
			{
				return Task.Run(() =>
				{
					var s = FormatPracticeMessage(1, "1", "Test Kart 1", new TimeStamp(47.351)) +
					        FormatPracticeMessage(2, "2", "Test Kart 2", new TimeStamp(47.364)) +
					        FormatPracticeMessage(3, "3", "Test Kart 3", new TimeStamp(47.367)) +
					        FormatPracticeMessage(4, "4", "Test Kart 4", new TimeStamp(47.78)) +
					        FormatPracticeMessage(5, "5", "Test Kart 5", new TimeStamp(47.815)) +
					        FormatPracticeMessage(6, "6", "Test Kart 6", new TimeStamp(47.899)) +
					        FormatPracticeMessage(7, "7", "Test Kart 7", new TimeStamp(47.997)) +
					        FormatPracticeMessage(8, "8", "Test Kart 8", new TimeStamp(48.02)) +
					        FormatPracticeMessage(9, "9", "Test Kart 9", new TimeStamp(48.541)) +
					        FormatPracticeMessage(10, "10", "Test Kart 10", new TimeStamp(48.784)) +
					        FormatPracticeMessage(11, "11", "Test Kart 11", new TimeStamp(48.971)) +
					        FormatPracticeMessage(_totalLines, "12", "Test Kart 12", new TimeStamp(61.512));

					SendMessage(serialPort, displayId, s);

					Thread.Sleep(delay);

					s = FormatRaceMessage(1, "1", "Test Kart 1", 15, "") +
					    FormatRaceMessage(2, "2", "Test Kart 2", 15, "1.254") +
					    FormatRaceMessage(3, "3", "Test Kart 3", 15, "1.701") +
					    FormatRaceMessage(4, "4", "Test Kart 4", 15, "3.031") +
					    FormatRaceMessage(5, "5", "Test Kart 5", 15, "3.074") +
					    FormatRaceMessage(6, "6", "Test Kart 6", 15, "5.000") +
					    FormatRaceMessage(7, "7", "Test Kart 7", 15, "6.412") +
					    FormatRaceMessage(8, "8", "Test Kart 8", 14, "1 Lap") +
					    FormatRaceMessage(9, "9", "Test Kart 9", 14, "1 Lap") +
					    FormatRaceMessage(10, "10", "Test Kart 10", _totalLines, "2 Laps") +
					    FormatRaceMessage(11, "11", "Test Kart 11", 3, "12 Laps") +
					    FormatRaceMessage(_totalLines, "12", "Test Kart 12", 0, "15 Laps");
					SendMessage(serialPort, displayId, s);
					Thread.Sleep(delay);
					SendMessage(serialPort, displayId, " ");
				});
			}

			/// <summary>
			/// 36 characters: 27 from FormatPosNameAndNumber, a space and an 8-character
			/// right-aligned field. The leader shows "1 LAP" or "15 LAPS", switching to the short
			/// "123 L" form at 100 laps or more. Everyone else shows the upper-cased split cut to
			/// its first 8 characters, with null treated as blank.
			/// </summary>
			private static string FormatRaceMessage(int pos, string number, string name, int laps, string split)
			{
				var sb = new StringBuilder(36);
				FormatPosNameAndNumber(sb, pos, number, name);
				sb.Append(" ");
				if (pos == 1)
				{
					if (laps < 100)
					{
						sb.Append($"{laps} LAP{(laps > 1 ? "S" : string.Empty)}".PadLeft(8));
					}
					else
					{
						sb.Append($"{laps} L".PadLeft(8));
					}
				}
				else
				{
					sb.Append((split ?? string.Empty).ToUpper().PadLeft(8).Substring(0, 8));
				}
				return sb.ToString();
			}

			/// <summary>
			/// Same 36-character layout, with the best lap's text in the last field.
			/// </summary>
			private static string FormatPracticeMessage(int pos, string number, string name, TimeStamp bestLap)
			{
				var sb = new StringBuilder(36);
				FormatPosNameAndNumber(sb, pos, number, name);
				sb.Append(" ");
				sb.Append(bestLap.ToString().PadLeft(8).Substring(0, 8));
				return sb.ToString();
			}

			/// <summary>
			/// Position and number are right-aligned and cut to 2 and 3 characters; the name is
			/// upper-cased and padded or cut to 20. A null number or name becomes blanks.
			/// </summary>
			private static void FormatPosNameAndNumber(StringBuilder sb, int pos, string number, string name)
			{
				sb.Append(pos.ToString().PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				sb.Append((number ?? string.Empty).PadLeft(3, ' ').Substring(0, 3));
				sb.Append(" ");
				var n = (name ?? string.Empty).ToUpper().PadRight(20, ' ').Substring(0, 20);
				sb.Append(n);
			}
		}

		/// <summary>
		/// Sends the board as one fixed 384-character block, framed by four header bytes, an end
		/// byte and an XOR checksum; twelve 32-character rows fill the block exactly. Paging works
		/// as in Type2.
		/// </summary>
		class Type3Display : IDisplayModel
		{
			int _staticRows = 6;
			private int _page = 0;
			private const int _totalLines = 12;
						
			public void Clear(ISerialPort serialPort, int displayId)
			{
				// 384 spaces, a fully blank block.
				SendMessage(serialPort, displayId, " ".PadRight(384, ' '));
			}

			public void UpdateResult(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var fixedNumberToShow = results.Count <= _totalLines ? _totalLines : _staticRows;
				var numberOfRaceTimeLines = _totalLines - fixedNumberToShow;
				var fixedPositions = results.Take(fixedNumberToShow);
				var nonFixedResults = results.Skip(fixedNumberToShow + numberOfRaceTimeLines * _page).Take(numberOfRaceTimeLines);

				// Race rows carry laps and best lap time; practice rows carry last and best lap
				// times.
				var data = string.Join("", fixedPositions.Concat(nonFixedResults).Select(r => isRace ? FormatRaceMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.AdjustedLaps, r.BestLaptime) : FormatPracticeMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.BestLaptime, r.LastLaptime)));
				SendMessage(serialPort, displayId, data);
			}

			public bool ShowNextPage(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var prevPage = _page;
				_page++;
				if (results == null || results.Count <= _staticRows + ((_totalLines - _staticRows) * _page))
					_page = 0;
				return prevPage != _page;
			}

			private void SendMessage(ISerialPort serialPort, int displayId, string message)
			{
				// The displayId is sent as a single header byte, so ids above 255 wrap. The
				// message is padded to 384 characters, which turns a short string such as the
				// single space in Test into a blank board.
				var msg = (new byte[] {0x00, 0x53, (byte) displayId, 0x03}).Concat(Encoding.ASCII.GetBytes(message.PadRight(384, ' '))).Concat(new byte[] { 0x04 }).ToArray();
				var checksum = CalculateChecksum(msg);
				var bytes = msg.Concat(new[] {(byte) checksum}).ToArray();
				serialPort.Send(bytes);
			}

			private int CalculateChecksum(byte[] data)
			{
				// XOR of every byte, header and end byte included; the result always fits in one
				// byte.
				return data.Aggregate(0, (current, c) => current ^ c);
			}

			/// <summary>
			/// Practice screen, a wait, race screen, a wait, and then a blank board.
			/// </summary>
			public Task Test(ISerialPort serialPort, int displayId, TimeSpan delay)
			{
				return Task.Run(() =>
				{
					var newBody = FormatPracticeMessage(1, "1", "Test Kart 1", new TimeStamp(47.351), new TimeStamp(47.411)) +
						      FormatPracticeMessage(2, "2", "Test Kart 2", new TimeStamp(47.364), new TimeStamp(47.398)) +
						      FormatPracticeMessage(3, "3", "Test Kart 3", new TimeStamp(47.367), new TimeStamp(47.582)) +
						      FormatPracticeMessage(4, "4", "Test Kart 4", new TimeStamp(47.78), new TimeStamp(47.780)) +
						      FormatPracticeMessage(5, "5", "Test Kart 5", new TimeStamp(47.815), new TimeStamp(47.899)) +
						      FormatPracticeMessage(6, "6", "Test Kart 6", new TimeStamp(47.899), new TimeStamp(48.412)) +
						      FormatPracticeMessage(7, "7", "Test Kart 7", new TimeStamp(47.997), new TimeStamp(48.012)) +
						      FormatPracticeMessage(8, "8", "Test Kart 8", new TimeStamp(48.02), new TimeStamp(48.671)) +
						      FormatPracticeMessage(9, "9", "Test Kart 9", new TimeStamp(48.541), new TimeStamp(48.788)) +
						      FormatPracticeMessage(10, "10", "Test Kart 10", new TimeStamp(48.784), new TimeStamp(48.808)) +
						      FormatPracticeMessage(11, "11", "Test Kart 11", new TimeStamp(48.971), new TimeStamp(49.114)) +
						      FormatPracticeMessage(_totalLines, "12", "Test Kart 12", new TimeStamp(61.512), new TimeStamp(101.512));

					SendMessage(serialPort, displayId, newBody);

					Thread.Sleep(delay);

					newBody = FormatRaceMessage(1, "1", "Test Kart 1", 15, new TimeStamp(47.351)) +
								    FormatRaceMessage(2, "2", "Test Kart 2", 15, new TimeStamp(47.364)) +
							      FormatRaceMessage(3, "3", "Test Kart 3", 15, new TimeStamp(47.367)) +
								    FormatRaceMessage(4, "4", "Test Kart 4", 15, new TimeStamp(47.780)) +
								    FormatRaceMessage(5, "5", "Test Kart 5", 15, new TimeStamp(47.815)) +
								    FormatRaceMessage(6, "6", "Test Kart 6", 15, new TimeStamp(47.899)) +
								    FormatRaceMessage(7, "7", "Test Kart 7", 15, new TimeStamp(47.997)) +
								    FormatRaceMessage(8, "8", "Test Kart 8", 14, new TimeStamp(48.020)) +
								    FormatRaceMessage(9, "9", "Test Kart 9", 14, new TimeStamp(48.541)) +
								    FormatRaceMessage(10, "10", "Test Kart 10", _totalLines, new TimeStamp(48.784)) +
								    FormatRaceMessage(11, "11", "Test Kart 11", 3, new TimeStamp(48.971)) +
								    FormatRaceMessage(_totalLines, "12", "Test Kart 12", 0, new TimeStamp(61.512));
					SendMessage(serialPort, displayId, newBody);
					Thread.Sleep(delay);
					SendMessage(serialPort, displayId, " ");
				});
			}

			/// <summary>
			/// 32 characters: 19 from FormatPosNameAndNumber, a space, laps right-aligned to 3, a
			/// space, and the best lap right-aligned to 9. A longer time keeps its last 9
			/// characters, so its rightmost digits stay visible.
			/// </summary>
			private static string FormatRaceMessage(int pos, string number, string name, int laps, TimeStamp bestLaptime)
			{
				var sb = new StringBuilder(32);
				FormatPosNameAndNumber(sb, pos, number, name);
				sb.Append(" ");
				sb.Append(laps.ToString().PadLeft(3, ' '));
				sb.Append(" ");
				var t = bestLaptime.ToString().PadLeft(9, ' ');
				sb.Append(t.Length > 9 ? t.Substring(t.Length - 9, 9) : t);
				return sb.ToString();
			}

			/// <summary>
			/// 32 characters: the 19-character prefix, a space, the last lap, a space and the best
			/// lap, each lap 6 characters wide.
			/// </summary>
			private static string FormatPracticeMessage(int pos, string number, string name, TimeStamp bestLap, TimeStamp lastLap)
			{
				var sb = new StringBuilder(32);
				FormatPosNameAndNumber(sb, pos, number, name);
				sb.Append(" ");
				sb.Append(FormatLaptime(lastLap));
				sb.Append(" ");
				sb.Append(FormatLaptime(bestLap));
				return sb.ToString();
			}

			/// <summary>
			/// Times over 99.999 s cannot fit the 6-character field and show as dashes. For
			/// example, 47.351 gives "47.351" and 5.2 gives " 5.200". The decimal separator follows
			/// the current culture.
			/// </summary>
			private static string FormatLaptime(TimeStamp time)
			{
				if (time.TotalSeconds > 99.999)
				{
					return "------";
				}
				return time.TotalSeconds.ToString("#0.000").PadLeft(6, ' ');
			}

			/// <summary>
			/// Position and number are right-aligned and cut to 2 characters each; the name is
			/// upper-cased and padded or cut to 12 (the _totalLines value), giving 19 characters in
			/// all.
			/// </summary>
			private static void FormatPosNameAndNumber(StringBuilder sb, int pos, string number, string name)
			{
				sb.Append(pos.ToString().PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				sb.Append((number ?? string.Empty).PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				var n = (name ?? string.Empty).ToUpper().PadRight(_totalLines, ' ').Substring(0, _totalLines);
				sb.Append(n);
			}
		}

		/// <summary>
		/// Sends a heading line plus up to 11 result rows, each 24 characters, as one frame with
		/// the same header, end byte and XOR checksum as Type3 but no fixed total length. Up to 11
		/// results are all shown; above that, six are fixed and five page.
		/// </summary>
		class Type4Display : IDisplayModel
		{
			int _staticRows = 6;
			private int _page = 0;
			private const int _totalLines = 11;

			public void Clear(ISerialPort serialPort, int displayId)
			{
				// A one-space payload with no heading.
				SendMessage(serialPort, displayId, new[] { " " });
			}

			public void UpdateResult(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var fixedNumberToShow = results.Count <= _totalLines ? _totalLines : _staticRows;
				var numberOfRaceTimeLines = _totalLines - fixedNumberToShow;
				// The engine's remaining race time becomes the centred heading; a blank or missing
				// time gives an all-space heading.
				var heading = FormatHeading(!string.IsNullOrWhiteSpace(raceTime) ? raceTime : "", 24);
				var fixedPositions = results.Take(fixedNumberToShow);
				var nonFixedResults = results.Skip(fixedNumberToShow + numberOfRaceTimeLines * _page).Take(numberOfRaceTimeLines);

				var lines = new[]{ heading }.Concat(fixedPositions.Concat(nonFixedResults).Select(r =>
				{
					if (!isRace)
						return FormatPracticeMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.BestLaptime, r.LastLaptime);
					// Gap wording is shortened before being cut to 6 characters, so "2 Laps"
					// becomes "2 L". "Laps" is replaced before "Lap" so the plural leaves no
					// trailing "s".
					return FormatRaceMessage(r.Position, r.CompetitorOrKartNumber(numberDisplayMode), r.CompetitorName, r.AdjustedLaps, (r.Gap ?? "").Replace("Laps", "L").Replace("Lap", "L"));
				})).ToArray();

				SendMessage(serialPort, displayId, lines);
			}

			public bool ShowNextPage(ISerialPort serialPort, int displayId, bool isRace, NumberDisplayMode numberDisplayMode, ICollection<CompetitorInfo> results, string raceTime)
			{
				var prevPage = _page;
				_page++;
				// With 15 results: page 0 shows 7-11; page 1 skips 6 + 5 = 11 and shows 12-15;
				// then 15 <= 6 + 5 × 2 = 16 resets the page to 0.
				if (results == null || results.Count <= _staticRows + ((_totalLines - _staticRows) * _page))
					_page = 0;
				return prevPage != _page;
			}

			/// <summary>
			/// Longer text is cut to the line length; shorter text is centred with any odd space on
			/// the right. For example, "12:00" in 24 columns gets 9 spaces before it and 10 after.
			/// </summary>
			private static string FormatHeading(string text, int lineLength)
			{
				var len = text.Length;
				if (len > lineLength)
					return text.Substring(0, lineLength);
				var pad = (int)Math.Floor((lineLength - len) / 2.0);
				return (new string(' ', pad) + text).PadRight(lineLength);
			}

			/// <summary>
			/// Lines are joined with no separator, so each must be exactly 24 characters for the
			/// rows to line up on the board.
			/// </summary>
			private void SendMessage(ISerialPort serialPort, int displayId, string[] lines)
			{
				var msg = new List<byte> { 0x00, 0x53, (byte)displayId, 0x03 };
				foreach (var l in lines)
				{
					msg.AddRange(Encoding.ASCII.GetBytes(l));
				}
				msg.Add(0x04);

				var checksum = CalculateChecksum(msg);
				var bytes = msg.Concat(new[] { (byte)checksum }).ToArray();
				serialPort.Send(bytes);
			}

			private int CalculateChecksum(IEnumerable<byte> data)
			{
				return data.Aggregate(0, (current, c) => current ^ c);
			}

			/// <summary>
			/// Heading plus 11 practice rows, a wait, heading plus 11 race rows, a wait, and then
			/// Clear.
			/// </summary>
			public Task Test(ISerialPort serialPort, int displayId, TimeSpan delay)
			{
				return Task.Run(() =>
				{
					var lines = new[]
					{
						FormatHeading("12:00", 24),
						FormatPracticeMessage(1, "1", "Kart 1", new TimeStamp(47.351), new TimeStamp(47.411)),
						FormatPracticeMessage(2, "2", "Kart 2", new TimeStamp(47.364), new TimeStamp(47.398)),
						FormatPracticeMessage(3, "3", "Kart 3", new TimeStamp(47.367), new TimeStamp(47.582)),
						FormatPracticeMessage(4, "4", "Kart 4", new TimeStamp(47.78), new TimeStamp(47.780)),
						FormatPracticeMessage(5, "5", "Kart 5", new TimeStamp(47.815), new TimeStamp(47.899)),
						FormatPracticeMessage(6, "6", "Kart 6", new TimeStamp(47.899), new TimeStamp(48.412)),
						FormatPracticeMessage(7, "7", "Kart 7", new TimeStamp(47.997), new TimeStamp(48.012)),
						FormatPracticeMessage(8, "8", "Kart 8", new TimeStamp(48.02), new TimeStamp(48.671)),
						FormatPracticeMessage(9, "9", "Kart 9", new TimeStamp(48.541), new TimeStamp(48.788)),
						FormatPracticeMessage(10, "10", "Kart 10", new TimeStamp(48.784), new TimeStamp(48.808)),
						FormatPracticeMessage(_totalLines, "11", "Kart 11", new TimeStamp(48.971), new TimeStamp(49.114)),
					};

					SendMessage(serialPort, displayId, lines);

					Thread.Sleep(delay);

					lines = new[]
					{
						FormatHeading("15 LAPS", 24),
						FormatRaceMessage(1, "1", "Kart 1", 15,"0.312"),
						FormatRaceMessage(2, "2", "Kart 2", 15,"11.412"),
						FormatRaceMessage(3, "3", "Kart 3", 15,"12.001"),
						FormatRaceMessage(4, "4", "Kart 4", 15,"15.921"),
						FormatRaceMessage(5, "5", "Kart 5", 15,"16.761"),
						FormatRaceMessage(6, "6", "Kart 6", 15,"21.517"),
						FormatRaceMessage(7, "7", "Kart 7", 15,"27.412"),
						FormatRaceMessage(8, "8", "Kart 8", 14,"1L"),
						FormatRaceMessage(9, "9", "Kart 9", 14,"1L"),
						FormatRaceMessage(10, "10", "Kart 10", 12,"3L"),
						FormatRaceMessage(_totalLines, "11", "Kart 11", 3,"4L")
					};

					SendMessage(serialPort, displayId, lines);

					Thread.Sleep(delay);
					Clear(serialPort, displayId);
				});
			}

			/// <summary>
			/// 24 characters: position 2, space, number 2, space, name, space, laps, space, gap 6.
			/// A lap count of 100 or more takes three columns, so the name shrinks from 8 to 7
			/// characters to keep the width. The gap keeps its first 6 characters.
			/// </summary>
			private static string FormatRaceMessage(int pos, string number, string name, int laps, string gap)
			{
				var sb = new StringBuilder(24);
				sb.Append(pos.ToString().PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				sb.Append((number ?? string.Empty).PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				var maxNameLength = laps < 100 ? 8 : 7;
				sb.Append((name ?? string.Empty).ToUpper().PadRight(maxNameLength, ' ').Substring(0, maxNameLength));
				sb.Append(" ");
				sb.Append(laps.ToString().PadLeft(laps < 100 ? 2 : 3,' '));
				sb.Append(" ");
				sb.Append(gap.PadLeft(6, ' ').Substring(0, 6));
				return sb.ToString();
			}

			/// <summary>
			/// 24 characters: position, number, a name padded or cut to 11 (the _totalLines value),
			/// a space, and the best lap time in 6 characters.
			/// </summary>
			private static string FormatPracticeMessage(int pos, string number, string name, TimeStamp bestLap, TimeStamp lastLap)
			{
				var sb = new StringBuilder(24);
				sb.Append(pos.ToString().PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				sb.Append((number ?? string.Empty).PadLeft(2, ' ').Substring(0, 2));
				sb.Append(" ");
				var n = (name ?? string.Empty).ToUpper().PadRight(_totalLines, ' ').Substring(0, _totalLines);
				sb.Append(n);
				sb.Append(" ");
				sb.Append(FormatLaptime(bestLap));
				return sb.ToString();
			}

			/// <summary>
			/// Same rule as Type3: over 99.999 s shows dashes; otherwise three decimals,
			/// right-aligned to 6 characters.
			/// </summary>
			private static string FormatLaptime(TimeStamp time)
			{
				if (time.TotalSeconds > 99.999)
				{
					return "------";
				}
				return time.TotalSeconds.ToString("#0.000").PadLeft(6, ' ');
			}
		}
	}
}

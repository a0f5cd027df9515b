/*
 * Flyout view model for editing one competitor in an arrive-and-drive session. Show loads the
 * state and opens the flyout, and it also loads race classes when no kart is given. Changes to the
 * name, the class or the run duration are saved to the timing service through keyed timers, so
 * only the last edit in a quick burst is sent. Name saves either add a new competitor or update an
 * existing one, run under an async lock, and show the outcome in a result panel. Overlays ask for
 * confirmation before the kart is ignored or the run is ended.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;

using MahApps.Metro.Controls;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
	public class EditCompetitorViewModel : FlyoutBaseViewModel, IEditCompetitorViewModel, IDataErrorInfo
	{
		private readonly ITimingServiceClient _timingServiceClient;
		private int _sessionId;
		private int _raceCompetitorId;
		private string _competitorName;
		private string _originalName;
		private SessionDuration _runDuration;
		private int _eventId;
		private EventChampionshipInfo[] _eventChampionships;
		private int _eventCompetitorId;
		private int? _kartId;
		private bool _showEndRunOverlay;
		private bool _printRunResult;
		private bool _showIgnoreKartOverlay;
		private bool _showClassesPanel;
		private RaceClassInfo _selectedClasse;
		private string _saveMessage;
		private SaveStatus _saveState;
		private bool _showSaveResultPanel;

		/// <summary>
		/// Serialises name saves, so a debounced save and an Enter-key save never call the service
		/// at the same time.
		/// </summary>
		private readonly AsyncLock _updateNameLock = new AsyncLock();
		/// <summary>
		/// One timer per debounce key; the name and class edits share the key "CompetitorName".
		/// </summary>
		private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

		public EditCompetitorViewModel(ITimingServiceClient timingServiceClient) : base("EditCompetitor", "Edit competitor")
		{
			_timingServiceClient = timingServiceClient;
			Classes = new Caliburn.Micro.BindableCollection<RaceClassInfo>();
		}

		public async Task Show(
			int eventId,
			int sessionId,
			int eventCompetitorId,
			int raceCompetitorId,
			string competitorName,
			int raceClassId,
			SessionDuration runDuration,
			int? kartId,
			EventChampionshipInfo[] eventChampionships)
		{
			// The fields are written directly rather than through the setters, so opening the
			// flyout starts no debounced save; the notifications below refresh the bindings
			// instead.
			_eventId = eventId;
			_eventChampionships = eventChampionships;
			_sessionId = sessionId;
			_eventCompetitorId = eventCompetitorId;
			_raceCompetitorId = raceCompetitorId;
			_competitorName = competitorName;
			_originalName = competitorName;
			_runDuration = runDuration;

			_kartId = kartId;
			ShowEndRunOverlay = false;
			ShowIgnoreKartOverlay = false;
			ShowClassesPanel = false;
			ShowSaveResultPanel = false;

			NotifyOfPropertyChange(nameof(CompetitorName));
			NotifyOfPropertyChange(nameof(RunDuration));
			NotifyOfPropertyChange(nameof(ShowIgnoreKart));

			// With no kart the competitor must be given a class, so the class list is loaded and
			// the picker shown before the flyout opens.
			if (!kartId.HasValue)
			{
				await LoadClasses(raceClassId);

				ShowClassesPanel = true;
			}

			IsOpen = true;
		}

		public string CompetitorName
		{
			get => _competitorName;
			set
			{
				if (Set(ref _competitorName, value, nameof(CompetitorName) ))
				{
					if (!string.IsNullOrWhiteSpace(value))
					{
						// Debounce: with keystrokes 200 ms apart, each one restarts the 500 ms
						// timer, so the save runs once, 500 ms after the last key.
						Delay("CompetitorName", 500, async () =>
						{
							try
							{
								await UpdateCompetitorName();
							}
							catch (Exception)
							{

							}
						});
					}
				}
			}
		}

		public Caliburn.Micro.IObservableCollection<RaceClassInfo> Classes { get; }

		public RaceClassInfo SelectedClasse
		{
			get => _selectedClasse;
			set
			{
				Set(ref _selectedClasse, value, nameof(SelectedClasse));
				// Raising Classes makes the IDataErrorInfo indexer check again and clear or show
				// the "Please select class" error.
				NotifyOfPropertyChange(nameof(Classes));
				// A class change is saved only once the name differs from the one given to Show.
				if (_originalName != CompetitorName)
				{
					Delay("CompetitorName", 500, async () =>
					{
						try
						{
							await UpdateCompetitorName();
						}
						catch (Exception)
						{

						}
					});
				}
			}
		}

		public bool ShowClassesPanel
		{ 
			get => _showClassesPanel; 
			set => Set(ref _showClassesPanel, value); 
		}

		public async Task OnKeyPress(Caliburn.Micro.ActionExecutionContext context)
		{
			if (context.EventArgs is System.Windows.Input.KeyEventArgs keyArgs)
			{
				if (keyArgs.Key == System.Windows.Input.Key.Return)
				{
					// Enter saves at once, without the debounce, and closes the flyout only when
					// the save succeeds.
					if (await UpdateCompetitorName())
					{
						IsOpen = false;
					}
				}
			}
		}

		private async Task LoadClasses(int raceClassId)
		{
			try
			{
				GetRaceClassesArgs.Response response = await _timingServiceClient.GetRaceClasses(false);

				if (response.Success)
				{
					Classes.Clear();
					Classes.AddRange(response.Classes);
					// A single class is picked automatically; otherwise the class matching
					// raceClassId is picked, or none if no class matches.
					SelectedClasse = Classes.Count == 1 ? Classes.First() : Classes.FirstOrDefault(c => c.RaceClassId == raceClassId);
				}
			}
			catch (Exception)
			{

			}
		}

		public bool ShowSaveResultPanel
		{
			get { return _showSaveResultPanel; }
			set { Set(ref _showSaveResultPanel, value); }
		}

		public string SaveMessage
		{
			get => _saveMessage;
			set => Set(ref _saveMessage, value);
		}

		public SaveStatus SaveState
		{
			get => _saveState;
			set => Set(ref _saveState, value);
		}

		private async Task<bool> UpdateCompetitorName()
		{
			// While the class picker is shown, nothing is saved until a class is picked.
			if (ShowClassesPanel && SelectedClasse == null)
			{
				return false;
			}
			bool response = false;

			using (await _updateNameLock.LockAsync(2000))
			{
				string name = CompetitorName;

				// A negative run competitor id takes the add path: for example -42 adds a
				// competitor on transponder 42.
				if (_raceCompetitorId < 0)
				{
					// With no class picked, the first championship's class is used, or 0 when
					// there are no championships.
					var classId = SelectedClasse != null ? SelectedClasse.RaceClassId : _eventChampionships.Select(x => x.RaceClass.RaceClassId).FirstOrDefault();
					var uniqueCompetitorId = _eventCompetitorId <= 0 ? null : (int?)_eventCompetitorId;
					var transponder = _raceCompetitorId <= 0 ? _raceCompetitorId * -1 : (int?)null;
					var result = await _timingServiceClient.AddCompetitor(_eventId, classId, name, uniqueCompetitorId, _sessionId, null, null, null, transponder);

					if (result.Success && result.EventCompetitorId.HasValue)
					{
						// The new id is kept, so later saves within the same flyout send it as the
						// existing competitor.
						_eventCompetitorId = result.EventCompetitorId.Value;
						SaveState = SaveStatus.Ok;
						SaveMessage = $"{name} assigned to transponder {transponder}";
						response = true;
					}
					else
					{
						SaveState = SaveStatus.Failed;
						SaveMessage = "Faied to save name: " + result.Error;
					}
				}
				else
				{
					var result = await _timingServiceClient.UpdateCompetitor(_eventId, _eventCompetitorId, CompetitorName, _raceCompetitorId);

					if (result.Success)
					{
						_eventCompetitorId = result.EventCompetitorId;
						SaveState = SaveStatus.Ok;
						SaveMessage = "Name changed to " + name;
						response = true;
					}
					else
					{
						SaveState = SaveStatus.Failed;
						SaveMessage = "Faied to save name: " + result.Error;
					}
				}
			}
			// The result panel is shown on both success and failure, and SaveMessage holds the
			// text.
			ShowSaveResultPanel = true;
			return response;
		}

		public SessionDuration RunDuration
		{
			get => _runDuration;
			set
			{
				// A duration is sent only when it changes and has a value, 1000 ms after the last
				// edit, under its own timer key.
				if (Set(ref _runDuration, value, nameof(RunDuration)) && value.HasValue )
				{
					Delay("RunDuration", 1000, () => _timingServiceClient.UpdateRunDuration(_sessionId, _raceCompetitorId, RunDuration.EditValue));
				}
			}
		}

		public void PrintLaptimes()
		{
			// Prints the result for this one run competitor straight to the printer, sorted by
			// number.
			_timingServiceClient.Reports.PrintCompetitorResult(_eventId, _sessionId, new int[] { _raceCompetitorId }, false, CompetitorResultSort.Number, ReportOutput.Printer, new[] { Tuple.Create(string.Empty, 1) });
		}

		/// <summary>
		/// True only for a kart id above zero.
		/// </summary>
		public bool ShowIgnoreKart => _kartId.HasValue && _kartId > 0;

		public bool ShowIgnoreKartOverlay
		{
			get => _showIgnoreKartOverlay;
			set => Set(ref _showIgnoreKartOverlay, value);
		}

		public void IgnoreKart()
		{
			ShowIgnoreKartOverlay = true;
		}

		public async Task ConfirmIgnoreKart()
		{
			try
			{
				if (!_kartId.HasValue)
				{
					return;
				}

				var response = await _timingServiceClient.IgnoreKart(_sessionId, _kartId.Value);

				if (response.Success)
				{
					IsOpen = false;
				}
			}
			catch (Exception)
			{

			}
			finally
			{
				// The overlay is hidden whatever happens, including a failed call or an exception.
				ShowIgnoreKartOverlay = false;
			}
		}

		public void CancelIgnoreKart()
		{
			ShowIgnoreKartOverlay = false;
		}

		public bool ShowEndRunOverlay

		{
			get => _showEndRunOverlay;
			set => Set(ref _showEndRunOverlay, value);
		}

		public bool PrintRunResult
		{
			get => _printRunResult;
			set => Set(ref _printRunResult, value);
		}

		public void EndRun()
		{
			// Printing the run result is on by default each time the end-run overlay opens.
			PrintRunResult = true;
			ShowEndRunOverlay = true;
		}

		public async Task ConfirmEndRun()
		{
			try
			{
				if (!_kartId.HasValue)
				{
					return;
				}

				var response = await _timingServiceClient.EndRun(_sessionId, _raceCompetitorId, PrintRunResult);

				if (response.Success)
				{
					IsOpen = false;
				}
			}
			catch (Exception)
			{

			}
			finally
			{
				ShowEndRunOverlay = false;
			}
		}

		public void CancelEndRun()
		{
			ShowEndRunOverlay = false;
		}

		/// <summary>
		/// Starts a one-shot timer for the key, or restarts the existing one. Only the action given
		/// on the first call for a key is kept; later calls just restart its countdown.
		/// </summary>
		private void Delay(string key,  double delay, Action action)
		{
			if (!_timers.TryGetValue(key, out Timer timer))
			{
				timer = new Timer(delay)
				{
					AutoReset = false
				};

				timer.Elapsed += (sender, args) =>
				{
					action.Invoke();
				};

				_timers[key] = timer;
			}

			timer.Stop();
			timer.Start();

		}
		public string this[string columnName]
		{
			get
			{
				// Only the Classes column reports an error, and only while the picker is shown
				// with nothing picked.
				if (columnName == nameof(Classes) && ShowClassesPanel && SelectedClasse == null)
				{
					return "Please select class";
				}

				return null;
			}
		}

		public string Error { get; }
	}
}

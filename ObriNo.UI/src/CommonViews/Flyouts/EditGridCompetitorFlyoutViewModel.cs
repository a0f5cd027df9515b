/*
 * Backs a left-side flyout for editing one competitor on a grid. Show loads the competitor and the
 * class list from the timing service and fills the bound properties, and later edits are written
 * back through the same client. Name, number, qualification and team-driver edits are debounced
 * through Delay, which keeps one one-shot timer per property key so only the last edit in a burst
 * triggers a save. The point flags save on every assignment, while kart unassignment and grid
 * removal run on user command. Successful point, team-driver, kart and removal calls, and the
 * Return key, call Close, which flushes a pending name or number change and hides the flyout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;

namespace ObriNo.UI.CommonViews.Flyouts
{    
    public class EditGridCompetitorFlyoutViewModel : FlyoutBaseViewModel, IEditGridCompetitorFlyoutViewModel
    {
        private readonly ILogger _logger;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;
        /// <summary>
        /// Debounce timers keyed by property name. An entry is reused while its interval matches,
        /// so rapid edits restart one timer instead of stacking calls.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        private string _classHeading;
        private string _className;
        private string _competitorName;
        private string _competitorNumber;
        private string _error;
        private int _eventCompetitorId;
        private int _eventId;
        private bool _noChampPoints;
        private bool _noHeatPoints;
        /// <summary>
        /// Name and number as last loaded or saved. UpdateCompetitorNameAndNumber compares against
        /// them to skip the service call when nothing changed.
        /// </summary>
        private string _originalName;
        private string _originalNumber;
        private int _raceCompetitorId;
        private int _sessionId;
        private bool _showCompetitorNumberPanel;
        private bool _showTeamDrivers;
        private int _transponderNumber;
        private string _kartNumber;
        private bool _showKartPanel;
        private bool _canUnassignKart;
        private string _qualification;

        public EditGridCompetitorFlyoutViewModel(
            ITimingServiceClient timingServiceClient,
            ITimingSettings timingSettings,
            ILogger logger) 
            : base("EditCompetitor", "Edit Competitor", MahApps.Metro.Controls.Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _timingSettings = timingSettings;
            _logger = logger;
            TeamDrivers = new BindableCollection<CheckedSelectionItem<string>>();
        }

        public IObservableCollection<CheckedSelectionItem<string>> TeamDrivers { get; }

        public bool ShowTeamDrivers
        {
            get => _showTeamDrivers;
            set => Set(ref _showTeamDrivers, value);
        }

        public string ClassHeading
        {
            get => _classHeading;
            set => Set(ref _classHeading, value);
        }

        public string ClassName
        {
            get => _className;
            set => Set(ref _className, value);
        }

        public bool ShowCompetitorNumberPanel
        {
            get => _showCompetitorNumberPanel;
            set => Set(ref _showCompetitorNumberPanel, value);
        }

        public string CompetitorName
        {
            get => _competitorName;
            set
            {
                // Only a real change to a non-blank name schedules a save, so clearing the box
                // saves nothing. Typing "Ab" then "Abc" within 500 ms restarts the timer, so one
                // update is sent 500 ms after the last keystroke.
                if (Set(ref _competitorName, value) && !string.IsNullOrWhiteSpace(value))
                {
                    Delay(nameof(CompetitorName), 500, async () => await UpdateCompetitorNameAndNumber());
                }
            }
        }

        public string CompetitorNumber
        {
            get => _competitorNumber;
            set
            {
                // Uses its own timer key but the same update method as the name, so either edit
                // sends both current values.
                if (Set(ref _competitorNumber, value) && !string.IsNullOrWhiteSpace(value))
                {
                    Delay(nameof(CompetitorNumber), 500, async () => await UpdateCompetitorNameAndNumber());
                }
            }
        }

        public int TransponderNumber
        {
            get => _transponderNumber;
            set => Set(ref _transponderNumber, value);
        }

        public string KartNumber
        {
            get => _kartNumber;
            set => Set(ref _kartNumber, value);
        }

        public bool ShowKartPanel
        {
            get => _showKartPanel;
            set => Set(ref _showKartPanel, value);
        }

        public bool NoChampPoints
        {
            get => _noChampPoints;
            set
            {
                Set(ref _noChampPoints, value);
                // Saves on every assignment, even when the value is unchanged. Show sets the
                // backing field directly so that loading does not save.
                SaveNoChampPoints().NotAwaited(_logger);
            }
        }

        public bool NoHeatPoints
        {
            get => _noHeatPoints;
            set
            {
                _noHeatPoints = value;
                // SaveNoChampPoints sends both flags together, so this also resends the current
                // NoChampPoints.
                SaveNoChampPoints().NotAwaited(_logger);
            }
        }

        public string Qualification
        {
            get => _qualification;
            set
            {
                if (Set(ref _qualification, value) && !string.IsNullOrWhiteSpace(value))
                {
                    // Debounced for 1 s under its own key, separately from name and number.
                    Delay(nameof(Qualification), 1000, async () => await UpdateQualification());
                }
            }
        }

        public string Error
        {
            get => _error;
            set => Set(ref _error, value);
        }

        public async Task Show(int eventId, int sessionId, int eventCompetitorId, int raceCompetitorId, string kartNumber, EventCompetitorType eventCompetitorType, bool canUnallocateKart)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _eventCompetitorId = eventCompetitorId;
            _raceCompetitorId = raceCompetitorId;
            // The originals are cleared before the blank assignments below. Blank values never
            // schedule a save, so resetting the fields sends nothing.
            _originalNumber = string.Empty;
            _originalName = string.Empty;
            CompetitorNumber = string.Empty;
            CompetitorName = string.Empty;
            TransponderNumber = 0;

            KartNumber = kartNumber;
            ShowKartPanel = !string.IsNullOrWhiteSpace(kartNumber);
            CanUnassignKart = ShowKartPanel && canUnallocateKart;
            // The flyout opens before the awaited service calls, so its fields fill in once the
            // responses arrive.
            IsOpen = true;
            ClassHeading = string.IsNullOrWhiteSpace(kartNumber) ? "Class" : "Kart type";
            ShowCompetitorNumberPanel = _timingSettings.Mode.HasFlag(SystemMode.Club);

            var classesResponse = await _timingServiceClient.GetRaceClasses(false);
            // A failed class request falls back to an empty array, so the lookup below finds
            // nothing and FormatClass yields an empty ClassName.
            var classes = classesResponse.Success
                ? classesResponse.Classes
                : new ObriNoService.Contracts.Dto.RaceClassInfo[0];

            TeamDrivers.Clear();
            ShowTeamDrivers = eventCompetitorType == EventCompetitorType.Team;

            var competitorResponse = await _timingServiceClient.GetRaceCompetitor(raceCompetitorId);
            if (competitorResponse.Success)
            {
                var compInfo = competitorResponse.Competitor;
                // The originals are set before the properties, so the debounced update these
                // assignments schedule finds no difference and returns without calling the
                // service.
                _originalNumber = compInfo.Number;
                _originalName = compInfo.Name;
                CompetitorNumber = compInfo.Number;
                CompetitorName = compInfo.Name;
                ClassName = FormatClass(classes.FirstOrDefault(c => c.RaceClassId == compInfo.RaceClassId), compInfo.SubClass);

                // Backing fields are set and notified by hand so loading does not run
                // SaveNoChampPoints, which would also close the flyout on success.
                _noChampPoints = competitorResponse.NoChampPoints;
                NotifyOfPropertyChange(() => NoChampPoints);
                _noHeatPoints = competitorResponse.NoHeatPoints;
                NotifyOfPropertyChange(() => NoHeatPoints);
                // Goes through the setter, so a non-blank value that differs from the previous one
                // schedules UpdateQualification after 1 s.
                Qualification = competitorResponse.Qualification;
                // A temporary transponder wins. Otherwise the hire transponder is used if it is
                // positive, else the personal one. Example: temp null, hire 0 and personal 1234
                // give 1234.
                TransponderNumber = competitorResponse.TempTransponder 
                    ?? (compInfo.HireTransponder > 0 ? compInfo.HireTransponder : compInfo.PersonalTransponder);

                // The stored names are comma-separated, and each offered driver is pre-checked
                // only on an exact name match.
                var selectedDrivers = competitorResponse.TeamDriverName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                TeamDrivers.AddRange(
                    compInfo.TeamDrivers.Select(x => new CheckedSelectionItem<string>
                    {
                        Name = x,
                        Selected = selectedDrivers.Contains(x),
                        SelectedChanged = selected => OnTeamDriverSelectionChanged(x, selected)
                    }));
            }
        }

        /// <summary>
        /// Checking a driver unchecks every other one, giving single selection. Any change,
        /// including an uncheck, then schedules SaveTeamDrivers 500 ms later.
        /// </summary>
        private void OnTeamDriverSelectionChanged(string name, bool selected)
        {
            if (selected)
            {
                foreach (var driver in TeamDrivers.Where(x => x.Name != name))
                {
                    driver.Selected = false;
                }
            }

            Delay(nameof(TeamDrivers), 500, async () => await SaveTeamDrivers());
        }

        public async Task UpdateQualification()
        {
            // Sends Qualification as it stands when the timer fires, not the value that scheduled
            // the call. Success clears Error to null, and failure logs and shows the service
            // message.
            var response = await _timingServiceClient.UpdateQualification(_raceCompetitorId, Qualification);
            if (response.Success)
            {
                Error = null;
            }
            else
            {
                _logger.WarnFormat($"Error updating qualification {_raceCompetitorId} ({CompetitorNumber} {CompetitorName}). {response.Error}");
                Error = response.Error;
            }
        }

        public async Task UpdateCompetitorNameAndNumber()
        {
            // Nothing is sent when both values match the last loaded or saved ones. This makes the
            // extra call from Close harmless when no edit is pending.
            if (_originalNumber == CompetitorNumber && _originalName == CompetitorName)
            {
                return;
            }

            Error = string.Empty;

            // Create local copies to check smae values were submitted
            var number = CompetitorNumber;
            var name = CompetitorName;

            var response = await _timingServiceClient.UpdateCompetitor(_eventId, _eventCompetitorId, name, newNumber: number);

            if (response.Success)
            {
                // The originals take the submitted copies rather than the live properties. An edit
                // typed during the await therefore still counts as unsaved and is sent by the next
                // call.
                _originalNumber = number;
                _originalName = name;
            }
            else
            {
                _logger.WarnFormat("Error updating competitor {0} ({1} {2}). {3}", _eventCompetitorId, number, name, response.Error);
                Error = response.Error;
            }
        }

        /// <summary>
        /// Returns an empty string for an unknown class. Example: class "A" with sub-class "B"
        /// gives "A (B)", and with a blank sub-class just "A".
        /// </summary>
        private string FormatClass(ObriNoService.Contracts.Dto.RaceClassInfo classInfo, string subClass)
        {
            if (classInfo == null)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(subClass)
                ? classInfo.Name
                : $"{classInfo.Name} ({subClass})";
        }

        /// <summary>
        /// Return closes the flyout, and through Close this also flushes a pending name or number
        /// edit.
        /// </summary>
        public void HandleKeypress(System.Windows.Input.KeyEventArgs keyArgs)
        {
            if (keyArgs.Key == System.Windows.Input.Key.Return)
            {
                Close();
            }
        }

        public bool CanUnassignKart
        {
            get => _canUnassignKart;
            set => Set(ref _canUnassignKart, value);
        }

        /// <summary>
        /// Closes only on success. A failed response leaves the flyout open, and an exception is
        /// discarded. The other command methods below follow the same pattern.
        /// </summary>
        public async Task UnassignKart()
        {
            try
            {
                var response = await _timingServiceClient.UnassignKart(_sessionId, _raceCompetitorId, false);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A successful save closes the flyout, so toggling either point flag ends the edit.
        /// </summary>
        public async Task SaveNoChampPoints()
        {
            try
            {
                var response = await _timingServiceClient.SetNoChampPoints(_raceCompetitorId, NoChampPoints, NoHeatPoints);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task SaveTeamDrivers() 
        {
            try
            {
                // Sends every checked name, so an empty array is sent when all drivers are
                // unchecked.
                var drivers = TeamDrivers.Where(d => d.Selected).Select(d => d.Name).ToArray();
                var response = await _timingServiceClient.SetTeamDriver(_sessionId, _raceCompetitorId, drivers);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task RemoveCompetitor()
        {
            try
            {
                var response = await _timingServiceClient.RemoveCompetitorFromGrid(_sessionId, _raceCompetitorId);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Close()
        {
            // The 1 ms interval differs from the setter's 500 ms, so Delay replaces any pending
            // number timer and the name and number update runs almost at once instead of waiting
            // out the debounce.
            Delay(nameof(CompetitorNumber), 1, async () => await UpdateCompetitorNameAndNumber());
            
            IsOpen = false;
        }

        private void Delay(string key, double delay, Action action)
        {
            // A new timer is built when the key is new or the interval changed, and the old one is
            // disposed and replaced. A reused timer keeps the action it was created with, and the
            // action passed in is ignored.
            if (!_timers.TryGetValue(key, out var timer) || timer.Interval != delay)
            {
                timer?.Dispose();
                // AutoReset false makes the timer fire once for each Start.
                timer = new Timer(delay)
                {
                    AutoReset = false
                };
                // System.Timers raises Elapsed on a thread-pool thread, so the action runs off the
                // UI thread.
                timer.Elapsed += (sender, args) =>
                {
                    action();
                };

                _timers[key] = timer;
            }

            // Stop followed by Start restarts the countdown, so each call pushes the action back
            // by the full interval.
            timer.Stop();
            timer.Start();
        }
    }
}

/*
 * Backs an edit flyout for one class within one championship of an event. Show loads the class's
 * groups, number-plate colours, sub-classes and transponder-map flag into bindable state, opens
 * the flyout, then loads championships for the same race class so the class can be moved. Save
 * sends the colour and sub-class overrides first and the group list second, and closes only if
 * both calls succeed. Moving championship takes two steps: ChangeChampionship raises a
 * confirmation overlay and ConfirmChangeChampionship calls the service. Show must run before Save
 * or the championship commands, because they read the event and championship that Show stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Settings.Classes;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;
using Xceed.Wpf.Toolkit;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class EditClassFlyoutViewModel : FlyoutBaseViewModel, IEditClassFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _message;
        /// <summary>
        /// Set only by Show; Save, CanChangeChampionship and ConfirmChangeChampionship dereference
        /// these without null checks.
        /// </summary>
        private EventInfo _eventInfo;
        private EventChampionshipInfo _championship;
        private bool _enableGroups;
        private ChampionshipInfo _selectedChampionship;
        private bool _showConfirmChangeChampOverlay;
        private string _changeChampErrorMessage;
        private System.Windows.Media.Color? _selectedBackgroundColour;
        private System.Windows.Media.Color? _selectedTextColour;
        private System.Windows.Media.Color? _selectedNoviceBackgroundColour;
        private System.Windows.Media.Color? _selectedNoviceTextColour;
        private bool _useTransponderMap;
        private bool _showUseTransponderMap;

        /// <summary>
        /// Every collection is created once here; Show clears and refills the same instances rather
        /// than replacing them, so views bound to them stay attached.
        /// </summary>
        public EditClassFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditClassToEvent", "Edit class", Position.Left)
        {
            _timingServiceClient = timingServiceClient;

            Groups = new BindableCollection<CompetitorGroupViewModel>();
            Championships = new BindableCollection<ChampionshipInfo>();
            // Searched by GetSelectedColour after the standard palettes when matching a stored
            // colour string; nothing here adds to these recent lists.
            RecentPlateColours = new BindableCollection<ColorItem>();
            RecentTextColours = new BindableCollection<ColorItem>();
            SubClasses = new BindableCollection<SubClassViewModel>();
        }

        public IObservableCollection<CompetitorGroupViewModel> Groups
        {
            get;
            private set;
        }

        public IObservableCollection<ChampionshipInfo> Championships
        {
            get;
            private set;
        }

        /// <summary>
        /// CanChangeChampionship is computed from this value, so its change notice is raised here
        /// by hand.
        /// </summary>
        public ChampionshipInfo SelectedChampionship
        {
            get { return _selectedChampionship; }
            set
            {
                Set(ref _selectedChampionship, value);
                NotifyOfPropertyChange(() => CanChangeChampionship);
            }
        }

        /// <summary>
        /// Computed from _championship, so these read empty before Show, and Show raises their
        /// change notices after storing a championship.
        /// </summary>
        public string ClassName => _championship != null ? _championship.RaceClass.Name : string.Empty;

        public string ChampionshipName => _championship != null ? _championship.ChampionshipName : string.Empty;

        public IObservableCollection<SubClassViewModel> SubClasses { get; }

        public IObservableCollection<ColorItem> RecentPlateColours { get; }

        public IObservableCollection<ColorItem> RecentTextColours { get; }

        public System.Windows.Media.Color? SelectedBackgroundColour
        {
            get { return _selectedBackgroundColour; }
            set { Set(ref _selectedBackgroundColour, value); }
        }

        public System.Windows.Media.Color? SelectedTextColour
        {
            get { return _selectedTextColour; }
            set { Set(ref _selectedTextColour, value); }
        }

        /// <summary>
        /// Novice plate pickers are offered only for owner-driver classes; Show raises this notice
        /// last, after the class is loaded.
        /// </summary>
        public bool ShowNovicePlateColours => _championship != null && _championship.RaceClass.IsOwnerDriver;

        public System.Windows.Media.Color? SelectedNoviceBackgroundColour
        {
            get { return _selectedNoviceBackgroundColour; }
            set { Set(ref _selectedNoviceBackgroundColour, value); }
        }

        public System.Windows.Media.Color? SelectedNoviceTextColour
        {
            get { return _selectedNoviceTextColour; }
            set { Set(ref _selectedNoviceTextColour, value); }
        }

        public bool UseTransponderMap
        {
            get { return _useTransponderMap; }
            set { Set(ref _useTransponderMap, value); }
        }

        /// <summary>
        /// Copied from the event-level flag in Show, while UseTransponderMap holds the class's own
        /// setting.
        /// </summary>
        public bool ShowUseTransponderMap
        {
            get { return _showUseTransponderMap; }
            set { Set(ref _showUseTransponderMap, value); }
        }

        public bool EnableGroups
        {
            get { return _enableGroups; }
            set
            {
                // ShowGroupsPanel simply mirrors this flag, so its notice is raised here by name.
                Set(ref _enableGroups, value);
                NotifyOfPropertyChange("ShowGroupsPanel");
            }
        }

        public bool ShowGroupsPanel => EnableGroups;

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        /// <summary>
        /// Reopening the flyout resets every field from the arguments, so state from an earlier
        /// class does not carry over.
        /// </summary>
        public async Task Show(EventInfo eventInfo, EventChampionshipInfo championship, CompetitorGroupInfo[] groups)
        {
            // Hides any confirmation overlay left open from a previous use of the flyout.
            ShowConfirmChangeChampOverlay = false;

            _eventInfo = eventInfo;
            _championship = championship;

            Groups.Clear();
            // Each row gets this view model's duplicate checks as callbacks, so a row can validate
            // itself against its siblings in Groups.
            Groups.AddRange(
                groups.Select(
                    g =>
                    new CompetitorGroupViewModel(CheckDuplicateName, CheckDuplicateShortCode)
                        {
                            CompetitorGroupId = g.Id,
                            Name = g.Name,
                            ShortCode = g.ShortCode,
                            IsDefault = g.IsDefault
                        }));

            NotifyOfPropertyChange(() => ClassName);
            NotifyOfPropertyChange(() => ChampionshipName);

            // Groups start enabled when there is more than one group or any group is not the
            // default. For example, one default group gives false, one non-default group gives
            // true, and two groups give true whatever their flags.
            EnableGroups = (Groups.Count > 1 || Groups.Any(g => !g.IsDefault));

            var raceClass = _championship.RaceClass;
            // Each stored colour string is matched to a palette entry where possible and parsed
            // otherwise; a blank string leaves the picker empty (null).
            SelectedBackgroundColour = GetSelectedColour(Colours.StandardNumberPlateColors, RecentPlateColours, raceClass.DerrivedNumberBgColour);
            SelectedTextColour = GetSelectedColour(Colours.StandardTextColors, RecentTextColours, raceClass.DerrivedNumberFgColour);
            SelectedNoviceBackgroundColour = GetSelectedColour(Colours.StandardNumberPlateColors, RecentPlateColours, raceClass.DerrivedNoviceNumberBgColour);
            SelectedNoviceTextColour = GetSelectedColour(Colours.StandardTextColors, RecentTextColours, raceClass.DerrivedNoviceNumberFgColour);
            UseTransponderMap = raceClass.UseTransponderMap;
            ShowUseTransponderMap = eventInfo.UseTransponderMap;

            SubClasses.Clear();
            SubClasses.AddRange(
                raceClass.SubClasses.Select(
                    sc => new SubClassViewModel
                        {
                            Code = sc.Code,
                            NumberBgColour = sc.DerrivedNumberBgColour,
                            NumberFgColour = sc.DerrivedNumberFgColour
                        }));
            NotifyOfPropertyChange(() => ShowNovicePlateColours);

            // The flyout opens before the championship list loads, so the form can be used while
            // that request is still pending.
            IsOpen = true;

            await LoadChampionships(championship);
        }

        /// <summary>
        /// Any failure, whether an unsuccessful response or an exception, is swallowed and shows no
        /// message. The list is cleared first, so after a failure it stays empty and no move target
        /// can be picked.
        /// </summary>
        private async Task LoadChampionships(EventChampionshipInfo championship)
        {
            try
            {
                Championships.Clear();

                var response = await _timingServiceClient.GetChampionships(false);
                if (response.Success)
                {
                    // Only allow moving to another championship for the same class
                    Championships.AddRange(response.Championships.Where(c => c.RaceClass.RaceClassId == championship.RaceClass.RaceClassId));

                    // Preselects the current championship, which keeps CanChangeChampionship false
                    // until the user picks another one. If the current championship is not in the
                    // filtered list, this is null.
                    SelectedChampionship = Championships.FirstOrDefault(c => c.ChampionshipId == championship.ChampionshipId);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A new row has CompetitorGroupId 0. Save sends it only once both Name and ShortCode are
        /// filled in.
        /// </summary>
        public void AddGroup()
        {
            Groups.Add(new CompetitorGroupViewModel(CheckDuplicateName, CheckDuplicateShortCode));
        }

        /// <summary>
        /// The row is looked up by Uuid because new rows all share CompetitorGroupId 0; an unknown
        /// Uuid reports no duplicate. The comparison ignores case, so "Pro" and "pro" count as the
        /// same name.
        /// </summary>
        private bool CheckDuplicateName(Guid groupUuid)
        {
            var grp = Groups.FirstOrDefault(g => g.Uuid == groupUuid);
            if (grp == null) return false;

            return (Groups.Any(g => g.Uuid != groupUuid && string.Equals(g.Name, grp.Name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Same lookup and case-insensitive comparison as CheckDuplicateName, applied to ShortCode.
        /// </summary>
        private bool CheckDuplicateShortCode(Guid groupUuid)
        {
            var grp = Groups.FirstOrDefault(g => g.Uuid == groupUuid);
            if (grp == null) return false;

            return (Groups.Any(g => g.Uuid != groupUuid && string.Equals(g.ShortCode, grp.ShortCode, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Two service calls run in order, overrides then groups. If the first call fails, the
        /// groups are not sent and the flyout stays open with the error in Message.
        /// </summary>
        public async Task Save()
        {
            try
            {
                var response = await _timingServiceClient.UpdateCompetitorGroupOverrides(_eventInfo.EventId,
                                                                                          _championship.ChampionshipId,
                                                                                          SelectedBackgroundColour.ToHtmlString(),
                                                                                          SelectedTextColour.ToHtmlString(),
                                                                                          SelectedNoviceBackgroundColour.ToHtmlString(),
                                                                                          SelectedNoviceTextColour.ToHtmlString(),
                                                                                          SubClasses.Select(sc => new SubClassInfo
                                                                                              {
                                                                                                  Code = sc.Code,
                                                                                                  NumberBgColour = sc.NumberBgColour,
                                                                                                  NumberFgColour = sc.NumberFgColour
                                                                                              }).ToArray(),
                                                                                          UseTransponderMap);

                if (!response.Success)
                {
                    Message = "Failed to update class settings. " + response.Error;
                    return;
                }

                // Add / update new groups

                var groups = Groups
                    .Where(c => c.CompetitorGroupId > 0 || 
                                (!string.IsNullOrWhiteSpace(c.Name) && !string.IsNullOrWhiteSpace(c.ShortCode)))
                    .Select(g => new CompetitorGroupInfo { Id = g.CompetitorGroupId, Name = g.Name, ShortCode = g.ShortCode, RaceClass = _championship.RaceClass })
                    .ToArray();

                var response2 = await _timingServiceClient.UpdateCompetitorGroups(_eventInfo.EventId, groups, _championship.RaceClass.RaceClassId);

                if (!response2.Success)
                {
                    Message = "Failed to update class settings. " + response2.Error;
                    return;
                }

                // Reached only when both updates succeeded; any failure above returns early or
                // lands in the catch, leaving the flyout open.
                IsOpen = false;
            }
            catch (Exception ex)
            {
                Message = "Failed to update class settings. " + ex.Message;
            }
        }

        /// <summary>
        /// True only once the user has picked a championship other than the one being edited.
        /// </summary>
        public bool CanChangeChampionship => SelectedChampionship != null &&
                                             SelectedChampionship.ChampionshipId != _championship.ChampionshipId;

        public void ChangeChampionship()
        {
            // Also cleared by the overlay setter when it is shown; either step alone empties the
            // error before the overlay appears.
            ChangeChampErrorMessage = null;
            ShowConfirmChangeChampOverlay = true;
        }

        public bool ShowConfirmChangeChampOverlay
        {
            get { return _showConfirmChangeChampOverlay; }
            set
            {
                // Showing the overlay clears any error from an earlier attempt, so a fresh
                // confirmation never opens with a stale message.
                Set(ref _showConfirmChangeChampOverlay, value);
                if (value)
                {
                    ChangeChampErrorMessage = null;
                }
            }
        }

        public string ChangeChampErrorMessage
        {
            get { return _changeChampErrorMessage; }
            set { Set(ref _changeChampErrorMessage, value); }
        }

        /// <summary>
        /// Errors go to ChangeChampErrorMessage rather than Message and the overlay is left open,
        /// so the user can read the error and then retry or cancel.
        /// </summary>
        public async Task ConfirmChangeChampionship()
        {
            try
            {
                // Uses SelectedChampionship without a null check; the CanChangeChampionship guard
                // on the command that opens the overlay ensures a selection exists.
                var response = await _timingServiceClient.SwitchChampionship(_eventInfo.EventId, _championship.ChampionshipId,
                                                                             SelectedChampionship.ChampionshipId);
                if (!response.Success)
                {
                    // The line break puts the service's error text on its own line below the fixed
                    // heading.
                    ChangeChampErrorMessage = $"An error occurred changing championship{Environment.NewLine}{response.Error}";
                    return;
                }

                IsOpen = false;
            }
            catch (Exception ex)
            {
                ChangeChampErrorMessage = $"An error occurred changing championship{Environment.NewLine}{ex.Message}";
            }
        }

        /// <summary>
        /// Hides the overlay without calling the service, so the selected championship stays as
        /// picked.
        /// </summary>
        public void CancelChangeChampionship()
        {
            ShowConfirmChangeChampOverlay = false;
        }

        /// <summary>
        /// One editable group row. Validation errors are reported through IDataErrorInfo, and
        /// uniqueness is checked through callbacks into the owning view model's Groups collection.
        /// </summary>
        public class CompetitorGroupViewModel : NotifyObject, IDataErrorInfo
        {
            /// <summary>
            /// Gives each row a fixed identity for the duplicate checks, which works even for rows
            /// not yet saved, whose CompetitorGroupId is still 0.
            /// </summary>
            public Guid Uuid { get; } = Guid.NewGuid();

            public int CompetitorGroupId { get; set; }

            private string _name;
            private string _shortCode;
            private bool _isDefault;

            private readonly Func<Guid, bool> _checkNameDuplicate;
            private readonly Func<Guid, bool> _checkCodeDuplicate;

            public CompetitorGroupViewModel(Func<Guid, bool> checkNameDuplicate, Func<Guid, bool> checkCodeDuplicate)
            {
                _checkNameDuplicate = checkNameDuplicate;
                _checkCodeDuplicate = checkCodeDuplicate;
            }

            public string Name
            {
                get { return _name; }
                set { Set(ref _name, value); }
            }

            public string ShortCode
            {
                get { return _shortCode; }
                set { Set(ref _shortCode, value); }
            }

            public bool IsDefault
            {
                get { return _isDefault; }
                set { Set(ref _isDefault, value); }
            }

            /// <summary>
            /// Rules are checked in order: a blank name when a code is present, then a blank code
            /// when a name is present, then uniqueness of the requested property. For example, Name
            /// "" with ShortCode "X" gives "Name cannot be blank", and when both are blank neither
            /// blank-field message is returned.
            /// </summary>
            public string this[string columnName]
            {
                get
                {
                    if (columnName == "Name" && string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(ShortCode))
                        return "Name cannot be blank";

                    if (columnName == "ShortCode" && !string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(ShortCode))
                        return "Code cannot be blank";

                    return columnName == "Name" && _checkNameDuplicate(Uuid)
                        ? "Name must be unique"
                        : columnName == "ShortCode" && _checkCodeDuplicate(Uuid) ? "Code must be unique" : null;
                }
            }

            /// <summary>
            /// Never assigned, so it stays null and only the per-property messages from the indexer
            /// are reported.
            /// </summary>
            public string Error { get; }
        }

        /// <summary>
        /// Tries the standard palette first, then the recent colours, and falls back to parsing the
        /// string with ToColor. A palette match returns that entry's own Color value.
        /// </summary>
        private static System.Windows.Media.Color? GetSelectedColour(IEnumerable<ColorItem> standardColours,
                                                                     IEnumerable<ColorItem> recentColours,
                                                                     string selectedColour)
        {
            if (string.IsNullOrWhiteSpace(selectedColour)) return null;

            // Entries without a colour are skipped, so ToHtmlString is compared only for real
            // colours.
            var found = standardColours.FirstOrDefault(c => c.Color.HasValue && c.Color.ToHtmlString() == selectedColour);
            if (found != null) return found.Color;

            found = recentColours.FirstOrDefault(c => c.Color.HasValue && c.Color.ToHtmlString() == selectedColour);
            if (found != null) return found.Color;

            return selectedColour.ToColor();
        }
    }
}

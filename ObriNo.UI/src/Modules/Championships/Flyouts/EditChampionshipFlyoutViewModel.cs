/*
 * Drives a left-side flyout that adds a championship or edits one. Show must run first: it stores
 * the id, reloads the class list from the timing service, then either fills the fields from the
 * fetched championship (id above 0) or resets them for a new one, and opens the flyout. Save then
 * sends an update or an add according to that stored id, closes the flyout on success, and
 * otherwise leaves it open with the service's error or the exception message. CanSave is re-raised
 * whenever the name or the class changes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    /// <summary>
    /// Adds a championship (id 0) or edits one: its name, class and whether only members score;
    /// the other settings of an edited championship are left as they are.
    /// </summary>
    public class EditChampionshipFlyoutViewModel : FlyoutBaseViewModel, IEditChampionshipFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Zero or less means a new championship; written by Show and read by Save.
        /// </summary>
        private int _championshipId;
        private string _championshipName;
        private RaceClassInfo _selectedClass;
        private bool _membersOnly;
        private string _errorMessage;

        public EditChampionshipFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditChampionship", "Edit championship", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Classes = new BindableCollection<RaceClassInfo>();
        }

        public IObservableCollection<RaceClassInfo> Classes { get; }

        public string ChampionshipName
        {
            get => _championshipName;
            set
            {
                Set(ref _championshipName, value);
                // Refreshes CanSave, which Caliburn.Micro uses as the guard for Save.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public RaceClassInfo SelectedClass
        {
            get => _selectedClass;
            set
            {
                Set(ref _selectedClass, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool MembersOnly
        {
            get => _membersOnly;
            set => Set(ref _membersOnly, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        /// <summary>
        /// Also keeps Save from reading RaceClassId off a null SelectedClass.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(ChampionshipName) && SelectedClass != null;

        public async Task Show(int championshipId)
        {
            _championshipId = championshipId;
            ErrorMessage = null;
            Header = championshipId > 0 ? "Edit championship" : "Add championship";

            var classes = await _timingServiceClient.GetRaceClasses();
            // On failure Classes keeps whatever an earlier Show loaded, possibly nothing, and no
            // error is shown.
            if (classes.Success)
            {
                Classes.Clear();
                Classes.AddRange(classes.Classes);
            }

            if (championshipId > 0)
            {
                var response = await _timingServiceClient.GetChampionship(championshipId);
                if (response.Success)
                {
                    ChampionshipName = response.Championship.ChampionshipName;
                    MembersOnly = response.Championship.MembersOnly;
                    // Matched by id, not by reference; a championship with no class, or one whose
                    // class is not in the list, leaves SelectedClass null and Save disabled.
                    SelectedClass = Classes.FirstOrDefault(c => c.RaceClassId == response.Championship.RaceClass?.RaceClassId);
                }
                else
                {
                    // The fields keep the values from the previous Show, and the flyout still
                    // opens below, showing this error.
                    ErrorMessage = response.Error;
                }
            }
            else
            {
                ChampionshipName = string.Empty;
                MembersOnly = false;
                // A new championship defaults to the first class, or to null when the list is
                // empty, which keeps Save disabled.
                SelectedClass = Classes.FirstOrDefault();
            }

            // Any exception from the service calls above propagates to the caller, and the flyout
            // then stays closed.
            IsOpen = true;
        }

        public async Task Save()
        {
            ErrorMessage = null;
            try
            {
                bool success;
                string error;
                if (_championshipId > 0)
                {
                    var response = await _timingServiceClient.UpdateChampionship(_championshipId, SelectedClass.RaceClassId, ChampionshipName, membersOnly: MembersOnly);
                    success = response.Success;
                    error = response.Error;
                }
                else
                {
                    var response = await _timingServiceClient.AddChampionship(SelectedClass.RaceClassId, ChampionshipName, membersOnly: MembersOnly);
                    success = response.Success;
                    error = response.Error;
                }

                if (success)
                {
                    // The flyout closes only on success; on failure it stays open so the user can
                    // correct the fields and retry.
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = error;
                }
            }
            catch (Exception e)
            {
                // Exceptions become the error message rather than escaping the async action.
                ErrorMessage = e.Message;
            }
        }
    }
}

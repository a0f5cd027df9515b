/*
 * Copies an existing championship into a new one with a chosen race class, name and code. Show
 * must run first: it records the source id, resets the fields, loads the source championship and
 * the class list from the timing service client, preselects the source's class and opens the
 * flyout. One dictionary of validation closures serves both the IDataErrorInfo indexer and
 * CanSave. Each closure stays silent until _initialized is set, so a freshly reset form shows no
 * errors. Save sends the stored id and the current fields, and closes the flyout only on success;
 * every failure is reported through Error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    public class CopyChampionshipFlyoutViewModel : FlyoutBaseViewModel, ICopyChampionshipFlyoutViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Maps a property name to a closure that returns an error message or null; both the
        /// indexer and CanSave read it.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _validations;
        private int _championshipIdToCopy;
        /// <summary>
        /// False while Show is loading; while false every validation returns null, so CanSave is
        /// true and no field shows an error.
        /// </summary>
        private bool _initialized;
        private string _championshipName;
        private string _championshipCode;
        private string _existingChampionshipName;
        private RaceClassInfo _selectedClasse;

        public CopyChampionshipFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("CopyChampionship", "Copy championship", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _validations = BuildValidations();
            Classes = new BindableCollection<RaceClassInfo>();
        }

        public IObservableCollection<RaceClassInfo> Classes { get; }

        public RaceClassInfo SelectedClasse
        {
            get { return _selectedClasse; }
            set { Set(ref _selectedClasse, value); }
        }

        public string ExistingChampionshipName
        {
            get { return _existingChampionshipName; }
            set { Set(ref _existingChampionshipName, value); }
        }

        public string ChampionshipName
        {
            get { return _championshipName; }
            set
            {
                Set(ref _championshipName, value);
                // CanSave is computed, so it needs an explicit notification whenever a field it
                // checks changes.
                this.NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string ChampionshipCode
        {
            get { return _championshipCode; }
            set
            {
                Set(ref _championshipCode, value);
                this.NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public async Task Show(int championshipId)
        {
            _championshipIdToCopy = championshipId;
            // Cleared before the fields are reset, so the empty name and code do not raise errors
            // during loading.
            _initialized = false;
            ChampionshipName = string.Empty;
            ChampionshipCode = string.Empty;
            Error = null;

            try
            {
                ChampionshipInfo championship = null;
                var championshipResponse = await _timingServiceClient.GetChampionship(championshipId);

                if (championshipResponse.Success)
                {
                    championship = championshipResponse.Championship;
                    ExistingChampionshipName = championshipResponse.Championship.ChampionshipName;
                }
                else
                {
                    Error = $"Loading failed, {championshipResponse.Error}";
                }

                // Runs even if the championship load failed, in which case championship stays null
                // and no class is preselected; a class load failure then overwrites the earlier
                // Error text.
                var classResponse = await _timingServiceClient.GetRaceClasses(false);

                if (classResponse.Success)
                {
                    Classes.Clear();
                    Classes.AddRange(classResponse.Classes);
                    // Example: if the source's class id is 3 and the classes have ids 1, 3 and 5,
                    // the class with id 3 is selected; with no source championship the result is
                    // null, and the "Classes" validation then reports "Please select class".
                    SelectedClasse = Classes.FirstOrDefault(c => championship != null && championship.RaceClass.RaceClassId == c.RaceClassId);
                }
                else
                {
                    Error = $"Loading failed, {classResponse.Error}";
                }

                _initialized = true;
                IsOpen = true;
                // An empty property name tells WPF that every property changed, so bindings
                // re-read the error indexer, Error and CanSave now that validation is active.
                NotifyOfPropertyChange(string.Empty);
            }
            catch (Exception ex)
            {
                // Opened anyway, so the error shows in the flyout.
                Error = $"Loading failed, {ex.Message}";
                // Error has a private setter with no notification, so each assignment outside
                // Show's all-properties notification is followed by an explicit one.
                NotifyOfPropertyChange(nameof(Error));
                IsOpen = true;
            }
        }

        /// <summary>
        /// True only when all three closures return null; before Show finishes this holds because
        /// _initialized is false.
        /// </summary>
        public bool CanSave => _validations.Values.All(x => x() == null);
        
        public async Task Save()
        {
            try
            {
                // Uses the id recorded by Show and dereferences SelectedClasse; once initialized,
                // CanSave is false while no class is selected.
                var response = await _timingServiceClient.CopyChampionship(_championshipIdToCopy, SelectedClasse.RaceClassId, ChampionshipName, ChampionshipCode);
                if (response.Success)
                {
                    // Closing the flyout is the only effect of a successful copy here.
                    IsOpen = false;
                }
                else
                {
                    Error = $"Copy failed, {response.Error}";
                    NotifyOfPropertyChange(nameof(Error));
                }
            }
            catch (Exception ex)
            {
                Error = $"Copy failed, {ex.Message}";
                NotifyOfPropertyChange(nameof(Error));
              
            }
        }

        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    "Classes", () =>
                    {
                        // Passes while uninitialized or whenever any class is selected.
                        if (!_initialized || SelectedClasse != null)
                        {
                            return null;
                        }

                        return "Please select class";
                    }
                },
                {
                    "ChampionshipName", () =>
                    {
                        // Whitespace-only input counts as missing, so a name of two spaces yields
                        // "Please enter name".
                        if (!_initialized || !string.IsNullOrWhiteSpace(ChampionshipName))
                        {
                            return null;
                        }

                        return "Please enter name";
                    }
                },
                {
                    "ChampionshipCode", () =>
                    {
                        if (!_initialized || !string.IsNullOrWhiteSpace(ChampionshipCode))
                        {
                            return null;
                        }

                        return "Please enter championship code";
                    }
                }
            };
        }

        /// <summary>
        /// Property names without a validation, such as ExistingChampionshipName, get null, meaning
        /// no error.
        /// </summary>
        public string this[string columnName] => _validations.TryGetValue(columnName, out var validation) ? validation() : null;

        public string Error { get; private set; }
    }
}

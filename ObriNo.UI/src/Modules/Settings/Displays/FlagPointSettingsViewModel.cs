/*
 * Edits a safety-light display's settings together with its list of flag points, keeping a blank
 * row in the list for entering a new point. Each FlagPointVm reports its own edits through
 * OnFlagPointChanged. That method adds a blank row when none is left, removes cleared saved rows,
 * and schedules a Save under a 2.5-second debounce once a row is complete or deleted. Save sends
 * the display settings and the named flag points through SaveFunc. Its continuation copies the Ids
 * the service assigns back onto new rows, matching them by TempId.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class FlagPointSettingsViewModel : DisplaySettingsBase
    {
        private EnumItemViewModel<SafetyLightDisplayType> _selectedDisplayType;
        private string _connectionString;

        public FlagPointSettingsViewModel()
        {
            FlagPoints = new BindableCollection<FlagPointVm>();
            DisplayTypes = new BindableCollection<EnumItemViewModel<SafetyLightDisplayType>>(Enum.GetValues(typeof(SafetyLightDisplayType)).Cast<SafetyLightDisplayType>().Select(x => new EnumItemViewModel<SafetyLightDisplayType>(x)));
        }

        public void Initialize(FlagPointInfo[] flagPoints, SafetyLightDisplaySettings dsp)
        {
            // Saving is turned off here so the property setters below schedule no save, and it is
            // turned back on at the end.
            _initialized = false;

            FlagPoints.Clear();
            // Loaded rows keep TempId at Guid.Empty; only rows created by AddEmptyFlagPoint get
            // one.
            FlagPoints.AddRange(flagPoints.Select((FlagPointInfo fp) => new FlagPointVm(fp.Id, fp.Name, fp.Code, fp.SafetyLightId, OnFlagPointChanged)));
            AddEmptyFlagPoint();

            if (dsp == null)
            {
                Initialise(0, string.Empty, StartupModeInfo.Automatic, false);
                SelectedDisplayType = DisplayTypes.First();
                ConnectionString = "";
            }
            else
            {
                Initialise(dsp.DisplayId, dsp.Name, dsp.Mode, dsp.Enabled);
                // A stored display type with no matching item falls back to the first enum value.
                SelectedDisplayType = DisplayTypes.FirstOrDefault(x => x.Item == dsp.DisplayType) ?? DisplayTypes.First();
                ConnectionString = dsp.ConnectionString;
            }
            _initialized = true;
        }

        /// <summary>
        /// Runs on every changed Name, Code or SafetyLightId of any row. For example, typing a name
        /// into the blank row makes it non-blank, so a new blank row is appended. No save is
        /// scheduled until that row also has a code and a safety light id.
        /// </summary>
        private void OnFlagPointChanged(FlagPointVm vm)
        {
            // Add new empty flag point if none exist
            if (!FlagPoints.Any(fp => fp.Id == 0 && string.IsNullOrWhiteSpace(fp.Name) && string.IsNullOrWhiteSpace(fp.Code) && string.IsNullOrWhiteSpace(fp.SafetyLightId)))
            {
                AddEmptyFlagPoint();
            }

            bool saveSettings = false;
            // A saved row (Id above zero) whose three fields are all cleared is removed, and the
            // following save sends the list without it.
            if (vm.Id > 0 && string.IsNullOrWhiteSpace(vm.Name) && string.IsNullOrWhiteSpace(vm.SafetyLightId) && string.IsNullOrWhiteSpace(vm.Code))
            {
                FlagPoints.Remove(vm);
                saveSettings = true;
            }
            else if(!string.IsNullOrWhiteSpace(vm.Name) && !string.IsNullOrWhiteSpace(vm.Code) && !string.IsNullOrWhiteSpace(vm.SafetyLightId))
            {
                saveSettings = true;
            }

            if (saveSettings)
                Delay(nameof(FlagPoints), 2500.0, Save);
        }

        private void AddEmptyFlagPoint()
        {
            // TempId lets Save's continuation find this row in the response and give it the
            // service's Id.
            FlagPoints.Add(new FlagPointVm(0, "", "", "", OnFlagPointChanged)
            {
                TempId = Guid.NewGuid()
            });
        }

        public IObservableCollection<FlagPointVm> FlagPoints
        {
            get;
        }

        public IObservableCollection<EnumItemViewModel<SafetyLightDisplayType>> DisplayTypes
        {
            get;
        }

        public EnumItemViewModel<SafetyLightDisplayType> SelectedDisplayType
        {
            get => _selectedDisplayType;
            set => SetAndSave(ref _selectedDisplayType, value);
        }

        public string ConnectionString
        {
            get => _connectionString;
            set => SetAndSave(ref _connectionString, value);
        }

        protected override void Save()
        {
            // Runs after the save task ends. Reading Result rethrows a faulted task's error, which
            // the catch discards, leaving Ids unchanged.
            void OnResult(Task<ObriNoService.Contracts.Command.Displays.UpdateDisplaySettingsArgs.Response> response)
            {
                try
                {
                    var result = response.Result;
                    // Ids are copied only when the service reports success and returns at least
                    // one flag point.
                    if (result.Success && result.FlagPoints != null && result.FlagPoints.Any())
                    {
                        // Get temp id flag points and update
                        foreach (var fp in FlagPoints.Where(x => x.Id < 1 && x.TempId != Guid.Empty))
                        {
                            // A row with no returned match keeps its Id and is sent again with the
                            // same TempId on the next save.
                            var returned = result.FlagPoints.FirstOrDefault(x => x.TempId == fp.TempId);
                            if (returned != null)
                                fp.Id = returned.Id;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // Only rows with both a name and a safety light id are sent, which also leaves out
                // the blank entry row.
                var flagPoints = FlagPoints
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name) && !string.IsNullOrWhiteSpace(x.SafetyLightId))
                    .Select(fp => 
                        new FlagPointInfo()
                        {
                            Id = fp.Id, 
                            Name = fp.Name, 
                            Code = fp.Code, 
                            SafetyLightId = fp.SafetyLightId,
                            TempId = fp.TempId}
                            )
                    .ToArray();
                // The arguments are positional: the safety-light settings go fifth and the flag
                // points sixth, with the other display kinds null. A null SaveFunc skips the whole
                // call chain.
                SaveFunc?.Invoke(null, null, null, null, new SafetyLightDisplaySettings()
                { Name = Name, Mode = SelectedStartupMode.Item, Enabled = Enabled, ConnectionString = ConnectionString, DisplayType = SelectedDisplayType.Item}, flagPoints, null)
                    .ContinueWith(OnResult);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// One editable flag point row; each changed field calls the callback it was created with,
    /// passing the row itself.
    /// </summary>
    public class FlagPointVm : NotifyObject
    {
        private string _name;

        private string _safetyLightId;

        private string _code;

        public FlagPointVm(int id, string name, string code, string safetyLightId, Action<FlagPointVm> valueChanged)
        {
            Id = id;
            // Fields are assigned directly so construction does not invoke valueChanged.
            _name = name;
            _code = code;
            _safetyLightId = safetyLightId;
            ValueChanged = valueChanged;
        }

        public int Id
        {
            get; set;
        }

        public Guid TempId
        {
            get; set;
        }

        public string Name
        {
            get => _name;
            set => NotifyChanged(Set(ref _name, value));
        }

        public string Code
        {
            get => _code;
            set => NotifyChanged(Set(ref _code, value));
        }

        public string SafetyLightId
        {
            get => _safetyLightId;
            set => NotifyChanged(Set(ref _safetyLightId, value));
        }

        private void NotifyChanged(bool changed)
        {
            if (changed)
            {
                ValueChanged?.Invoke(this);
            }
        }

        private Action<FlagPointVm> ValueChanged
        {
            get;
        }
    }
}

/*
 * Edits the display advance value, loading it from ITimingSettings and writing it back there one
 * second after the last change.
 */
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class GeneralDisplaySettingsViewModel : DisplaySettingsBase
    {
        private readonly ITimingSettings _timingSettings;
        private int _displayAdvance;

        public GeneralDisplaySettingsViewModel(ITimingSettings timingSettings)
        {
            _timingSettings = timingSettings;
        }

        public void Initialise()
        {
            _initialized = false;
            // The backing field is set directly with a manual notification, so this load does not
            // go through SetAndSave.
            _displayAdvance = _timingSettings.DisplayAdvance;
            NotifyOfPropertyChange(nameof(DisplayAdvance));
            _initialized = true;
        }

        public int DisplayAdvance
        {
            get => _displayAdvance;
            set => SetAndSave(ref _displayAdvance, value);
        }

        protected override void Save()
        {
            _timingSettings.DisplayAdvance = DisplayAdvance;
        }
    }
}

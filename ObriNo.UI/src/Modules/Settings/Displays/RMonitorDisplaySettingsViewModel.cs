/*
 * Edits an RMonitor display's name, startup mode, enabled flag and port, and saves them through
 * SaveFunc one second after the last change.
 */
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class RMonitorDisplaySettingsViewModel : DisplaySettingsBase
    {
        private int _port;

        public int Port
        {
            get => _port;
            set => SetAndSave(ref _port, value);
        }

        public void Initialise(RMonitorDisplaySettings dsp)
        {
            _initialized = false;
            if (dsp == null)
            {
                Initialise(0, string.Empty, StartupModeInfo.Automatic, false);
                // With no stored settings the port defaults to 5000. _initialized is still false,
                // so no save follows.
                Port = 5000;
            }
            else
            {
                Initialise(dsp.DisplayId, dsp.Name, dsp.Mode, dsp.Enabled);
                Port = dsp.Port;
            }
            _initialized = true;
        }

        protected override void Save()
        {
            if (SaveFunc == null)
                return;

            void OnResult(Task<ObriNoService.Contracts.Command.Displays.UpdateDisplaySettingsArgs.Response> response)
            {
            }

            // The RMonitor settings are the seventh argument, and all the other arguments are
            // null.
            SaveFunc?.Invoke(null, null, null, null, null, null, new RMonitorDisplaySettings()
            { Name = Name, Mode = SelectedStartupMode.Item, Enabled = Enabled, Port = Port })
                .ContinueWith(OnResult);
        }
    }
}

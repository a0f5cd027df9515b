/*
 * Holds the settings for a live timing display, which has only the shared name, startup mode and
 * enabled fields: Initialise loads them from stored settings or defaults, and Save sends them
 * through SaveFunc in the third argument slot.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class LiveTimingDisplayViewModel : DisplaySettingsBase
    {
        public void Initialise(LiveTimingDisplaySettings dsp)
        {
            // Stays false while the base Initialise runs and is set once loading ends.
            _initialized = false;

            if (dsp == null)
            {
                this.Initialise(0, string.Empty, StartupModeInfo.Automatic, false);
            }
            else
            {
                this.Initialise(dsp.DisplayId, dsp.Name, dsp.Mode, dsp.Enabled);
            }

            _initialized = true;
        }

        protected override void Save()
        {
            // With no startup mode chosen, nothing is saved; any other exception inside Save stops
            // at its catch.
            if (this.SelectedStartupMode == null)
            {
                return;
            }

            try
            {
                if (this.SaveFunc == null)
                {
                    return;
                }

                this.SaveFunc(
                    null,
                    null,
                    new LiveTimingDisplaySettings
                    {
                        Name = this.Name,
                        Mode = this.SelectedStartupMode.Item,
                        Enabled = this.Enabled

                    },
                    null,
                    null,
                    null,
                    null)
                    .ContinueWith(e =>
                    {
                    }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception)
            {
            }
        }

    }
}

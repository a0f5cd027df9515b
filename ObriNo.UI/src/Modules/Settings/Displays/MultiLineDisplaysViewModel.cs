/*
 * Manages a list of multi-line display boards that are saved together. Initialise builds one child
 * view model per stored board, or a single default board when none are stored, and hands each
 * child the port names, this class's Save and TestFunc. Save rebuilds a settings array from every
 * child's current values and sends it through SaveFunc in the second argument slot, so each save
 * writes all boards.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class MultiLineDisplaysViewModel : DisplaySettingsBase
    {
        private string _selectedComPort;
        private readonly string[] _comPorts;

        public MultiLineDisplaysViewModel()
        {
            // Port names are read once here, and every board created by Initialise shares this
            // snapshot, so ports attached later appear only in a new instance.
            _comPorts = SerialPort.GetPortNames();
            this.Displays = new BindableCollection<MultiLineDisplayViewModel>();
        }

        public IObservableCollection<MultiLineDisplayViewModel> Displays { get; private set; }

        public string SelectedComPort
        {
            get { return _selectedComPort; }
            set { this.SetAndSave(ref _selectedComPort, value); }
        }

        public void Initialise(MultiLineDisplaySettings[] displays)
        {
            // The list is cleared first, so repeated Initialise calls replace the boards rather
            // than add to them.
            _initialized = false;
            this.Displays.Clear();
            // With no stored boards, one default disabled Type1 board is added so the screen is
            // never empty.
            if (displays == null || displays.Length == 0)
            {
                //none; add one
                var mlds = new MultiLineDisplayViewModel();
                mlds.Initialise(
                    0,
                    string.Empty,
                    StartupModeInfo.Automatic,
                    false,
                    string.Empty,
                    MultilineDisplayModelInfo.Type1,
                    0,
                    _comPorts,
                    this.Save,
                    this.TestFunc);

                this.Displays.Add(mlds);
            }
            else
            {
                // Boards keep their stored order, which is also the order in which Save writes
                // them back.
                foreach (var display in displays)
                {
                    var mlds = new MultiLineDisplayViewModel();
                    mlds.Initialise(
                        display.DisplayId,
                        display.Name,
                        display.Mode,
                        display.Enabled,
                        display.ComPort,
                        display.Model,
                        display.Number,
                        _comPorts,
                        this.Save,
                        this.TestFunc);

                    this.Displays.Add(mlds);
                }
            }

            _initialized = true;
        }

        protected override void Save()
        {
            try
            {
                if (this.SaveFunc != null)
                {
                    // The array holds every board, not only the changed one, and maps each child's
                    // selected mode and model to their enum items; exceptions while building or
                    // starting the save stop at the catch.
                    this.SaveFunc(
                        null,
                        this.Displays.Select(x => new MultiLineDisplaySettings
                        {
                            DisplayId = x.DisplayId,
                            Name = x.Name,
                            Mode = x.SelectedStartupMode.Item,
                            ComPort = x.SelectedComPort,
                            Model = x.SelectedDisplayModel.Item,
                            Enabled = x.Enabled,
                            Number = x.Number

                        }).ToArray(),
                        null,
                        null,
                        null,
                        null,
                        null)
                        .ContinueWith(e =>
                        {
                        }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

/*
 * Holds the serial-link settings for a Chronelec decoder (COM port, time sync mode and
 * acknowledgement flag) for a settings form to bind to. Both IsValid and the IDataErrorInfo
 * indexer check the entered port against the names SerialPort.GetPortNames reports at the moment
 * of the call, so the same text can pass or fail depending on which ports the machine currently
 * has.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Decoder;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    public class ChronelecSerialConnectionDetailsViewModel : NotifyObject, IDecoderSpecificDetailsViewModel, IDataErrorInfo
    {
        private string _comPort;
        private TimeSyncModeInfo _selectedTimeSyncMode;
        private bool _disableAck;

        public ChronelecSerialConnectionDetailsViewModel()
        {
            // The choice of time sync modes is fixed to None and Hardware when the object is
            // built, and the private setter keeps the list from being replaced.
            TimeSyncModes = new BindableCollection<TimeSyncModeInfo>(new[]
            {
                TimeSyncModeInfo.None,
                TimeSyncModeInfo.Hardware
            });
        }

        public string ComPort
        {
            get { return _comPort; }
            set { Set(ref _comPort, value); }
        }

        public IObservableCollection<TimeSyncModeInfo> TimeSyncModes { get; private set; }

        public TimeSyncModeInfo SelectedTimeSyncMode
        {
            get { return _selectedTimeSyncMode; }
            set { Set(ref _selectedTimeSyncMode, value); }
        }

        public bool DisableAck
        {
            get { return _disableAck; }
            set { Set(ref _disableAck, value); }
        }

        public bool IsValid()
        {
            return SerialPort.GetPortNames().Any(p => p == ComPort);
        }

        public string this[string columnName]
        {
            get
            {
                // The comparison is exact string equality, so "com3" does not match "COM3". When
                // no ports exist, All over the empty list is true and the message is returned.
                if (columnName == "ComPort" && SerialPort.GetPortNames().All(p => p != ComPort))
                {
                    return "Please enter a valid com port, e.g. COM3";
                }
                return null;
            }
        }

        public string Error { get; set; }
    }
}

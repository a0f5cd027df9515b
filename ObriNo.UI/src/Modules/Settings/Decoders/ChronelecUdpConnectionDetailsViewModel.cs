/*
 * Holds the UDP connection settings for a Chronelec decoder (IP address, port, time sync mode and
 * acknowledgement flag) for a settings screen to bind to. IsValid gives one overall answer. The
 * IDataErrorInfo indexer returns a message for DecoderAddress or DecoderPort and null for any
 * other property name.
 */
using System.ComponentModel;
using System.Net;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Decoder;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    public class ChronelecUdpConnectionDetailsViewModel : NotifyObject, IDecoderSpecificDetailsViewModel, IDataErrorInfo
    {
        private int _decoderPort;
        private string _decoderAddress;
        private TimeSyncModeInfo _selectedTimeSyncMode;
        private bool _disableAck;

        public ChronelecUdpConnectionDetailsViewModel()
        {
            // Only None and Hardware are offered, the same pair as in the serial variant.
            TimeSyncModes = new BindableCollection<TimeSyncModeInfo>(new[]
            {
                TimeSyncModeInfo.None,
                TimeSyncModeInfo.Hardware
            });
        }

        public string DecoderAddress
        {
            get { return _decoderAddress; }
            set { Set(ref _decoderAddress, value); }
        }

        /// <summary>
        /// The port starts at the int default of 0, which fails both IsValid and the indexer check
        /// until a port is set.
        /// </summary>
        public int DecoderPort
        {
            get { return _decoderPort; }
            set { Set(ref _decoderPort, value); }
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
            IPAddress output;
            // A null or empty address makes TryParse return false. The port must lie between 1 and
            // 65534 here: 65534 passes but 65535 does not.
            return IPAddress.TryParse(DecoderAddress, out output) && DecoderPort > 0 && DecoderPort < 65535;
        }

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    // With nameof, these cases follow the property names if the properties are
                    // renamed.
                    case nameof(DecoderAddress):
                        IPAddress address;
                        if (!IPAddress.TryParse(DecoderAddress, out address))
                        {
                            return "Decoder address must be a valid IP address";
                        }
                        break;

                    case nameof(DecoderPort):
                        // The accepted range here is 1 to 65535 inclusive. Both 0 and 70000 return
                        // the same message.
                        if (DecoderPort < 1 || DecoderPort > 65535)
                        {
                            return "Port must be greater than 0";
                        }
                        break;
                }
                return null;
            }
        }

        public string Error { get; set; }
    }
}

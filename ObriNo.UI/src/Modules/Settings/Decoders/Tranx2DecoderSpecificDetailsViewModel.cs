/*
 * Holds one bindable flag, SoftwareTimeSync, that raises change notification through Set. It
 * reports itself valid unconditionally, so it adds no constraint to decoder settings.
 */
namespace ObriNo.UI.Modules.Settings.Decoders
{
    using ObriNo.Core.UI.Infrastructure;

    public class Tranx2DecoderSpecificDetailsViewModel : NotifyObject, IDecoderSpecificDetailsViewModel
    {
        private bool _softwareTimeSync;

        public bool SoftwareTimeSync
        {
            get { return _softwareTimeSync; }
            set { Set(ref _softwareTimeSync, value, nameof(SoftwareTimeSync)); }
        }

        public bool IsValid()
        {
            return true;
        }
    }
}

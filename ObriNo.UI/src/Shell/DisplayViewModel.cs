using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of one display or outside connection of the timing service, shown in the status
    /// bar.
    /// </summary>
    public abstract class DisplayViewModel : NotifyObject
    {
        private string _name;
        private string _state;
        private string _connectionDetails;
        private string _lastError;

        public string Type { get; set; }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string State
        {
            get => _state;
            set => Set(ref _state, value);
        }

        public string ConnectionDetails
        {
            get => _connectionDetails;
            set => Set(ref _connectionDetails, value);
        }

        public string LastError
        {
            get => _lastError;
            set => Set(ref _lastError, value);
        }
    }
}

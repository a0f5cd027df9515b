namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A flag panel that shows drivers notifications and flags, on a serial link.
    /// </summary>
    public class DriverNotificationDisplay : LedDisplay
    {
        public override string Type => "Driver Notification";

        public virtual string Model
        {
            get => GetSetting<string>(nameof(Model), null);
            set => SetSetting(nameof(Model), value);
        }

        public virtual int ControllerId
        {
            get => GetSetting(nameof(ControllerId), 0);
            set => SetSetting(nameof(ControllerId), value);
        }

        public virtual int BaudRate
        {
            get => GetSetting(nameof(BaudRate), 0);
            set => SetSetting(nameof(BaudRate), value);
        }
    }
}

namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A multi line LED results board on a serial port.
    /// </summary>
    public class MultiLineDisplay : LedDisplay
    {
        public override string Type => "Multi Line Display";

        public virtual MultilineDisplayModel Model
        {
            get => GetSetting(nameof(Model), MultilineDisplayModel.NotSet);
            set => SetSetting(nameof(Model), value);
        }

        public virtual int DisplayId
        {
            get => GetSetting(nameof(DisplayId), 1);
            set => SetSetting(nameof(DisplayId), value);
        }
    }
}

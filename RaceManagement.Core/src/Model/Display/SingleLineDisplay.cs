/*
 * Holds a single line lap counter's options, each read from and written to one key of the Settings
 * JSON through GetSetting and SetSetting, so every setter rewrites the whole JSON string.
 */
using System.Collections.Generic;

namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A single line LED lap counter on a serial port.
    /// </summary>
    public class SingleLineDisplay : LedDisplay
    {
        public override string Type => "Single Line Display";

        public virtual int Luminicity
        {
            get => GetSetting(nameof(Luminicity), 0);
            set => SetSetting(nameof(Luminicity), value);
        }

        public virtual int DisplayId
        {
            get => GetSetting(nameof(DisplayId), 1);
            set => SetSetting(nameof(DisplayId), value);
        }

        public virtual SingleLineDisplayModel Model
        {
            get => GetSetting(nameof(Model), SingleLineDisplayModel.NotSet);
            set => SetSetting(nameof(Model), value);
        }

        public virtual Dictionary<string, string> AdditionalSettings
        {
            // Each read builds a new dictionary, whether stored or the empty default, so editing
            // its entries changes nothing kept; assign the property to save changes.
            get => GetSetting(nameof(AdditionalSettings), new Dictionary<string, string>());
            set => SetSetting(nameof(AdditionalSettings), value);
        }
    }
}

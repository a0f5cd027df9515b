using System.Windows.Controls;

namespace ObriNo.UI.Controls
{
    /// <summary>
    /// The date picker the views use to pick an event date.
    /// </summary>
    public class HighlightDatePicker : DatePicker
    {
    }
}

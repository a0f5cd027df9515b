using System.Windows.Controls;

namespace ObriNo.Core.UI.Controls
{
    /// <summary>
    /// The list view the views name for their lists.
    /// </summary>
    public class ExtendedListView : ListView
    {
    }
}

using System.Collections;
using System.ComponentModel;

namespace ObriNo.Core.UI.Behaviours
{
    /// <summary>
    /// Sorts the rows of a list column in the given direction.
    /// </summary>
    public interface ICustomSorter : IComparer
    {
        ListSortDirection SortDirection { get; set; }
    }
}

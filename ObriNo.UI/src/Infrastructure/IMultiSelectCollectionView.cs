/*
 * Adds and removes WPF Selector controls from a multi-select collection view.
 */
using System.Windows.Controls.Primitives;

namespace ObriNo.UI.Infrastructure
{
    public interface IMultiSelectCollectionView
    {
        void AddControl(Selector selector);

        void RemoveControl(Selector selector);
    }
}

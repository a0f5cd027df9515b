/*
 * Flyout contract whose Show takes a callback that is given the selected transponder's int value.
 */
using System;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    public interface IPickTransponderFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(Action<int> transponderSelected);
    }
}

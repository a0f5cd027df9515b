/*
 * Code-behind for another session options view; its constructor body is empty.
 */
using System.Reactive.Disposables;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session;

public partial class NoGridTypeOptionsView
{
    public NoGridTypeOptionsView()
    {
    }
}

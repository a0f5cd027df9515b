/*
 * Partial view class with an empty constructor that adds no behavior here.
 */
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public partial class CreateEventFlyoutView
    {
        public CreateEventFlyoutView()
        {
        }
    }
}

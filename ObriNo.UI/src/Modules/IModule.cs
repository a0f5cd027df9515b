/*
 * Caliburn.Micro screen with a name, an untyped icon and an integer order.
 */
using Caliburn.Micro;

namespace ObriNo.UI.Modules
{
    public interface IModule : IScreen
    {
        string Name { get; }
        object Icon { get; }

        int Order { get; }
    }
}

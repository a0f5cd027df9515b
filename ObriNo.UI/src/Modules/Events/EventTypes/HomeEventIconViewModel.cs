/*
 * Declares an empty class with no members or behaviour.
 */
using System.Windows;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public class HomeEventIconViewModel
    {
    }
}

/*
 * Empty class; a new instance is the module's Icon object.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Maintenance
{
    public class MaintenanceIconViewModel
    {
    }
}

/*
 * Declares no members and only inherits property-change support from NotifyObject.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Records
{
    public class ClassRecordsDetailViewModel : NotifyObject
    {
    }
}

/*
 * Declares an empty class in the records module with no members.
 */
namespace ObriNo.UI.Modules.Records
{
    public class RecordsIconViewModel
    {
    }
}

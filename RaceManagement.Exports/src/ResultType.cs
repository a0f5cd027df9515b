/*
 * Two result kinds, Session and Merge, pinned to values 0 and 1.
 */
namespace RaceManagement.Exports
{
    public enum ResultType
    {
        Session = 0,
        Merge = 1
    }
}

/*
 * Declares an internal class named OverallResult with no members.
 */
namespace RaceManagement.Core.Model
{ 
    internal class OverallResult
    {
    }
}

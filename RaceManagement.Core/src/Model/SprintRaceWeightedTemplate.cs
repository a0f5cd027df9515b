/*
 * An internal class with no members apart from an empty constructor.
 */
namespace RaceManagement.Core.Model;

class SprintRaceWeightedTemplate
{
    public SprintRaceWeightedTemplate()
    {
    }
}

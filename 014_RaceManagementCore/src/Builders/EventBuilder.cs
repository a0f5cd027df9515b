namespace RaceManagement.Core.Builders
{
    /// <summary>
    /// Builds a new event step by step from a template or an import.
    /// </summary>
    public class EventBuilder
    {
    }
}

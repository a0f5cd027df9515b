namespace RaceManagement.Core.Data
{
    /// <summary>
    /// Finds the stored heat template for a grid draw: how many competitors, how many per race,
    /// how many heats each drives, whether the heat count may vary and whether groups stay
    /// together. The directory override, when set, is searched instead of the default folder.
    /// </summary>
    public interface ITemplateRepository
    {
        Template Load(int numberOfCompetitors, int maxPerRace, int heatsPerCompetitor, bool allowVariableHeats, bool keepGroupsTogether, string templatesDirectoryOverride);
    }
}

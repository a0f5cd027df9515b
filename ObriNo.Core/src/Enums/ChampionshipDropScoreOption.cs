namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How a championship drops scores. No member is named by the code; values come from the
    /// clients.
    /// </summary>
    public enum ChampionshipDropScoreOption
    {
    }
}

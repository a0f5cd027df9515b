namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Whether the groups in a heat draw are mixed on one grid or split by heat number.
    /// </summary>
    public enum HeatGroupType
    {
        Mixed,
        ByHeatNumber
    }
}

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// What a points scheme scores: heat points decide grids, championship points the tables.
    /// </summary>
    public enum PointSchemeType
    {
        Heat,
        Champ,
        Championship = Champ,
        HeatPointScheme = Heat,
        ChampPointScheme = Champ,
        MergeHeat = Heat,
        ChampQualifying = Champ
    }
}

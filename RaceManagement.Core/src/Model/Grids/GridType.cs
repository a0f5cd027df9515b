namespace RaceManagement.Core.Model.Grids
{
    /// <summary>
    /// Ids of the stored grid types callers pick by name. 2 and 3 are the points grids and 5 the
    /// merge result grid (the ids the grand prix and session commands use), so the grid from
    /// qualifying positions is 1.
    /// </summary>
    public static class GridType
    {
        public static int QualifyingPosition = 1;
    }
}

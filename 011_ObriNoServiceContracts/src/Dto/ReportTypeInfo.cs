namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Unspecified is 0, so it is the default.
    /// </summary>
    public enum ReportTypeInfo
    {
        Unspecified=0,
        Result=1,
        Grid=2,
        CompetitorList = 3,
        HireTransponders = 4,
        Html = 5,
        Merge = 6,
        Momentum = 7,
        Predefined = 8,
        RestartOrder = 9,
        Run = 10,
        Text = 11,
        None = Unspecified,
        Results = Result,
        ResultReports = Result,
        Grids = Grid,
        GridReports = Grid,
        HeatGrids = Grid
    }
}

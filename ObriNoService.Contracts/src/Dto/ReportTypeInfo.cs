/*
 * Three values, 0 to 2, each with several alias names; for example, Grids, GridReports and
 * HeatGrids all equal Grid, which is 2.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum ReportTypeInfo
    {
        Unspecified=0,
        Result=1,
        Grid=2,
        None = Unspecified,
        Results = Result,
        ResultReports = Result,
        Grids = Grid,
        GridReports = Grid,
        HeatGrids = Grid
    }
}

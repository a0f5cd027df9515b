/*
 * Binds the heat-grids command name to its argument, response and implementation types.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintHeatGrids : CommandBase<PrintHeatGridsArgs, PrintHeatGridsArgs.Response, PrintHeatGridsImpl>
    {
        public override string Name => PrintHeatGridsArgs.Command;
    }
}

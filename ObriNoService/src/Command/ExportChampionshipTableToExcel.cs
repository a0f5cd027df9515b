/*
 * Registers the championship-table Excel export command under its argument's command name and
 * binds it to ExportChampionshipTableToExcelImpl.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class ExportChampionshipTableToExcel : CommandBase<ExportChampionshipTableToExcelArgs, ExportChampionshipTableToExcelArgs.Response, ExportChampionshipTableToExcelImpl>
    {
        public override string Name { get { return ExportChampionshipTableToExcelArgs.Command; } }
    }
}

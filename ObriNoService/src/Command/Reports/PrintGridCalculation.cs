/*
 * Registers the grid calculation command under the name from its args, binding it to
 * PrintGridCalculationImpl and its response type.
 */
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintGridCalculation : CommandBase<
        PrintGridCalculationArgs,
        PrintGridCalculationArgs.Response,
        PrintGridCalculationImpl>
    {
        public override string Name => PrintGridCalculationArgs.Command;
    }
}

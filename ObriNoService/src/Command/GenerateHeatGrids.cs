/*
 * Binds the generate-heat-grids command name to its args, response and implementation types.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GenerateHeatGrids : CommandBase<GenerateHeatGridsArgs, GenerateHeatGridsArgs.Response, GenerateHeatGridsImpl>
    {
        public override string Name => GenerateHeatGridsArgs.Command;
    }
}

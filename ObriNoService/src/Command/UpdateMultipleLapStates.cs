/*
 * Ties the command's arguments and response types to UpdateMultipleLapStatesImpl through the
 * generic base class, and names the command with the constant declared on the arguments contract.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command {
    /// <summary>
    /// Command wrapper that maps UpdateMultipleLapStatesArgs.Command to
    /// UpdateMultipleLapStatesImpl.
    /// </summary>
    public class UpdateMultipleLapStates : CommandBase<UpdateMultipleLapStatesArgs, UpdateMultipleLapStatesArgs.Response, UpdateMultipleLapStatesImpl>
    {
        public override string Name
        {
            // Reading the contract constant keeps this name equal to the one callers use.
            get { return UpdateMultipleLapStatesArgs.Command; }
        }
    }
}

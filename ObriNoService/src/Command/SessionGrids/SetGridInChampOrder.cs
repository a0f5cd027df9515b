/*
 * Ties the SetGridInChampOrderArgs request and response types to SetGridInChampOrderImpl through
 * CommandBase's generic parameters, and adds only the command name.
 */
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using ObriNoService.Contracts.Command.SessionGrids;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;

namespace ObriNoService.Command.SessionGrids
{
    /// <summary>
    /// Registers the command name; the work is done by SetGridInChampOrderImpl.
    /// </summary>
    public class SetGridInChampOrder : CommandBase<SetGridInChampOrderArgs, SetGridInChampOrderArgs.Response, SetGridInChampOrderImpl>
    {
        /// <summary>
        /// The name is read from the args contract's constant, so it always matches that value.
        /// </summary>
        public override string Name => SetGridInChampOrderArgs.Command;
    }
}

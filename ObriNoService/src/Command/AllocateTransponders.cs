/*
 * Registers the transponder-allocation command by binding its argument and response contracts to
 * AllocateTranspondersImpl.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using ObriNoService.Extensions;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command
{
    public class AllocateTransponders : CommandBase<
            AllocateTranspondersArgs,
            AllocateTranspondersArgs.Response,
            AllocateTranspondersImpl>
    {
        /// <summary>
        /// The command is known by the name defined on its argument contract.
        /// </summary>
        public override string Name => AllocateTranspondersArgs.Command;
    }
}

/*
 * Registers the passing-status update under its contract command name and binds its args and
 * response types to UpdatePassingStatusImpl, which carries out the work.
 */
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command
{
    public class UpdatePassingStatus : CommandBase<UpdatePassingStatusArgs, UpdatePassingStatusArgs.Response, UpdatePassingStatusImpl>
    {
        public override string Name => UpdatePassingStatusArgs.Command;
    }
}

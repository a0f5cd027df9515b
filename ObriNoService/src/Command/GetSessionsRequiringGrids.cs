/*
 * Declares the GetSessionsRequiringGrids command. Through CommandBase, it binds the command name
 * to the args type, the response type and GetSessionsRequiringGridsImpl.
 */
using ObriNo.Core;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command
{
    public class GetSessionsRequiringGrids : CommandBase<GetSessionsRequiringGridsArgs, GetSessionsRequiringGridsArgs.Response, GetSessionsRequiringGridsImpl>
    {
        /// <summary>
        /// The name is the constant from the args contract class.
        /// </summary>
        public override string Name => GetSessionsRequiringGridsArgs.Command;
    }
}

/*
 * Declares the previous-result command: its name comes from GetPreviousResultArgs.Command, and its
 * type arguments bind it to its args, its response and GetPreviousResultImpl.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using SessionInfo = ObriNoService.Contracts.Dto.SessionInfo;

namespace ObriNoService.Command
{
    public class GetPreviousResult : CommandBase<GetPreviousResultArgs, GetPreviousResultArgs.Response, GetPreviousResultImpl>
    {
        public override string Name => GetPreviousResultArgs.Command;
   }
}

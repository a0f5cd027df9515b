/*
 * Pairs the name constant from CalculateMergeResultArgs with the argument type, the response type
 * and the handler type CalculateMergeResultImpl, all passed as the generic arguments of
 * CommandBase.
 */
using ObriNo.Core.Serialization;
using ObriNoService.Contracts.Command;
using NHibernate;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using ObriNo.Core.Enums;
using RaceManagement.Core.Messages;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;
using ObriNoService.Contracts.Notification;
using PassingInfo = ObriNoService.Contracts.Dto.PassingInfo;
using RaceManagement.Core.Model;
using Newtonsoft.Json;
using ObriNo.Core.Model;

namespace ObriNoService.Command
{
    /// <summary>
    /// Only the command name is defined here; the work is done by CalculateMergeResultImpl.
    /// </summary>
    public class CalculateMergeResult : CommandBase<CalculateMergeResultArgs, CalculateMergeResultArgs.Response, CalculateMergeResultImpl>
    {
        public override string Name
        {
            get
            {
                // The name is not written here but read from the arguments contract, so renaming
                // the command means changing that constant.
                return CalculateMergeResultArgs.Command;
            }
        }
    }
}

/*
 * Binds the command name GetMeetingExclusionInfoArgs.Command to GetMeetingExclusionInfoImpl, which
 * handles the request.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command 
{
    public class GetMeetingExclusionInfo : CommandBase<GetMeetingExclusionInfoArgs, GetMeetingExclusionInfoArgs.Response, GetMeetingExclusionInfoImpl> 
    {
        public override string Name => GetMeetingExclusionInfoArgs.Command;
    }
}

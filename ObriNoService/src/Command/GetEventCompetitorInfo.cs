/*
 * Names the event-competitor-info command after GetEventCompetitorInfoArgs.Command and pairs its
 * argument and response types with GetEventCompetitorInfoImpl through CommandBase.
 */
namespace ObriNoService.Command
{
    using ObriNoService.Contracts.Command;

    public class GetEventCompetitorInfo : CommandBase<GetEventCompetitorInfoArgs, GetEventCompetitorInfoArgs.Response, GetEventCompetitorInfoImpl>
    {
        public override string Name => GetEventCompetitorInfoArgs.Command;
    }
}

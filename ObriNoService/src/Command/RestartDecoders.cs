/*
 * Asks the timing engine to restart its decoders and returns an empty success response.
 * RestartDecodersImpl reads nothing from its arguments and does not override Dispose.
 */
namespace ObriNoService.Command
{
    using ObriNoService.Contracts.Command;
    using RaceManagement.Timing.Engine;

    public class RestartDecoders : CommandBase<RestartDecodersArgs, RestartDecodersArgs.Response, RestartDecodersImpl>
    {
        public override string Name => RestartDecodersArgs.Command;
    }

    public class RestartDecodersImpl : CommandImplBase<RestartDecodersArgs, RestartDecodersArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;


        public RestartDecodersImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }


        public override RestartDecodersArgs.Response Execute(RestartDecodersArgs args)
        {
            _timingEngine.RestartDecoders();

            return Success(new RestartDecodersArgs.Response());
        }
    }
}

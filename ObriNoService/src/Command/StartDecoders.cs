/*
 * Provides a command, named by StartDecodersArgs.Command, that asks the timing engine to start its
 * decoders and answers with an empty success response.
 */
using ObriNoService.Command;
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class StartDecoders : CommandBase<StartDecodersArgs, StartDecodersArgs.Response, StartDecodersImpl>
    {
        public override string Name => StartDecodersArgs.Command;
    }
    
    public class StartDecodersImpl : CommandImplBase<StartDecodersArgs, StartDecodersArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public StartDecodersImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }
        public override StartDecodersArgs.Response Execute(StartDecodersArgs args)
        {
            // No exception is caught here, so a failure in starting the decoders escapes before
            // Success is reached.
            _timingEngine.StartDecoders();
            
            return Success(new StartDecodersArgs.Response());
        }
    }
}

/*
 * Passes a track's timing settings from the command arguments straight to the timing engine and
 * reports success. No database transaction is opened and no notification is sent, unlike the other
 * commands here.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class ChangeSessionTimingConfigurationImpl :
        CommandImplBase<ChangeSessionTimingConfigurationArgs, ChangeSessionTimingConfigurationArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public ChangeSessionTimingConfigurationImpl(ITimingEngine timingEngine) 
        {
            _timingEngine = timingEngine;
        }

        public override ChangeSessionTimingConfigurationArgs.Response Execute(ChangeSessionTimingConfigurationArgs args)
        {
            // None of the four values is checked in this method before the call.
            _timingEngine.UpdateSessionTimingConfiguration(args.TrackId, args.ClockStartMode, args.MinLaptime, args.StartLapNumber);

            return Success(new ChangeSessionTimingConfigurationArgs.Response());
        }
    }
}

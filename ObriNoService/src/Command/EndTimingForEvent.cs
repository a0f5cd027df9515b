/*
 * Ends timing for one event through the timing engine; EndTimingForEvent names the command and
 * EndTimingForEventImpl does the work.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;


namespace ObriNoService.Command
{
    public class EndTimingForEvent:CommandBase<EndTimingForEventArgs,EndTimingForEventArgs.Response, EndTimingForEventImpl>
    {
        public override string Name
        {
            get { return EndTimingForEventArgs.Command; }
        }
    }


    public class EndTimingForEventImpl : CommandImplBase<EndTimingForEventArgs, EndTimingForEventArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public EndTimingForEventImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override EndTimingForEventArgs.Response Execute(EndTimingForEventArgs args)
        {
            var eventId = args.EventId;
            var ret = _timingEngine.EndTimingForEvent(eventId, args.ForceStopDecoder);

            // A false result from the engine becomes a failed response saying the event is not
            // being timed; on success Error stays null.
            return new EndTimingForEventArgs.Response() { Success = ret, Error = ret ? null : $"Event {eventId} is not being timed" };
            
        }     
    }
}

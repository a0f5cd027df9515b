/*
 * Closes an event by ending its timing and then pushing the event's results to the import client.
 * The results come from EventQueries.BuildEventResults over a read-only session. They are sent
 * with the event's promoter, booking event id and results URL, and the call blocks until the
 * update completes.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using ObriNoService.Integrations.Import;
using ObriNoService.Queries;
using Castle.Facilities.TypedFactory;
using Newtonsoft.Json;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command {
    public class CompleteEvent : CommandBase<CompleteEventArgs, CompleteEventArgs.Response, CompleteEventImpl> {
        public override string Name => CompleteEventArgs.Command;
    }

    public class CompleteEventImpl : CommandImplBase<CompleteEventArgs, CompleteEventArgs.Response> {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;
        private readonly IImportClient _importClient;

        public CompleteEventImpl(IReadOnlySession nhSession, ITimingEngine timingEngine, IImportClient importClient) {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _importClient = importClient;
        }

        public override CompleteEventArgs.Response Execute(CompleteEventArgs args) {
            var eventId = args.EventId;
            // Timing is ended first, and the flag it returns becomes the response's Success
            // whatever the import step below does.
            var result = _timingEngine.EndTimingForEvent(eventId, args.ForceStopDecoder);

            (var eventRecord, var sessionResults) = EventQueries.BuildEventResults(_nhSession, eventId);

            var promoter = eventRecord.Promoter;
            var bookingReference = eventRecord.BookingEventId;
            var resultsUrl = eventRecord.GetResultsUrl();

            // Execute waits here for the update, so an exception from it escapes Execute and no
            // response is returned, even though timing has already been ended.
            _importClient.UpdateEventResults(promoter, bookingReference, resultsUrl, sessionResults, true).Wait();
            return new CompleteEventArgs.Response {Success = result};
        }

        public override void Dispose() {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

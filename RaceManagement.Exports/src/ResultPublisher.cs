/*
 * Queues events whose results need publishing whenever the messenger reports saved session or
 * merge results, a created event, a schedule change or a grid change, and a background loop
 * uploads them to the promoter's results web API. The message handlers and the loop share a set of
 * (event id, provisional) pairs guarded by a lock, and each pass of the loop takes a snapshot of
 * that set and clears it. Publishing an event first reads event and promoter settings in a
 * read-only session, then announces the publish, uploads, and reports success or failure as
 * messages. Dispose cancels the loop and drops the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace RaceManagement.Exports;





public class ResultPublisher : IResultPublisher, IDisposable

{

    private readonly object _lock = new();

    private readonly IServiceLocator _serviceLocator;

    private readonly IMessenger _messenger;

    private readonly ILogger _logger;

    private readonly List<IDisposable> _subscriptions;

    private readonly CancellationTokenSource _taskCancellationSource;



    /// <summary>
    /// Being a set, it merges repeated notifications within one cycle: three saves of event 12 as
    /// provisional between passes give one upload. The same event queued as both provisional and
    /// final is published twice.
    /// </summary>
    private HashSet<(int eventId,bool provisional)> _eventsToUpdate = [];



    public ResultPublisher(IServiceLocator serviceLocator, IMessenger messenger, ILogger logger)

    {

        _serviceLocator = serviceLocator;

        _messenger = messenger;

        _logger = logger;

        _taskCancellationSource = new CancellationTokenSource();

        // The subscription handles are kept so that Dispose can unsubscribe; all five message
        // types queue work in the same way.
        _subscriptions = [

            _messenger.Register<SessionResultSavedMessage>().Subscribe(m => this.QueueUpdate(m.EventId, m.Provisional)),

            _messenger.Register<MergeResultSavedMessage>().Subscribe(m => this.QueueUpdate(m.EventId, m.Provisional)),

            _messenger.Register<EventCreated>().Subscribe(m => this.QueueUpdate(m.EventId, m.Provisional)),

            _messenger.Register<EventScheduleChanged>().Subscribe(m => this.QueueUpdate(m.EventId, m.Provisional)),

            _messenger.Register<RaceGridChanged>().Subscribe(m => this.QueueUpdate(m.EventId, m.Provisional))

        ];



        // The loop starts at construction, so its first pass runs at once with whatever has been
        // queued by then.
        _ = Task.Run(async () =>  // // we don't want to wait for this to complete, fire and forget.

        {

            await this.PublishLoop(_taskCancellationSource.Token);

        });



    }



    private void QueueUpdate(int eventId, bool provisional)

    {

        // Handlers can run on threads other than the loop's, and the lock stops this Add from
        // racing with the loop's copy-and-clear.
        lock (_lock)

            _eventsToUpdate.Add((eventId, provisional));

    }



    public void Dispose()

    {

        // The loop sees cancellation between events or at the top of its next pass; an upload
        // already running is not interrupted, because PublishResults takes no token.
        _taskCancellationSource.Cancel();

        _subscriptions.ForEach(d => d.SafeDispose());

        _subscriptions.Clear();

    }



    private async Task PublishLoop(CancellationToken ct)

    {

        while (!ct.IsCancellationRequested)

        {

            try

            {

                var toProcess = new List<(int eventId, bool provisional)>();

                // Copying and clearing under one lock means an update queued while publishing is
                // underway is kept for the next pass rather than lost.
                lock (_lock) 

                {

                    toProcess.AddRange([.. _eventsToUpdate]);

                    _eventsToUpdate.Clear();

                }



                foreach (var (eventId,provisional) in toProcess)
                {
                    // On cancellation, any events left in this snapshot are dropped.
                    if (ct.IsCancellationRequested)
                        break;

                    await this.PublishResults(eventId, provisional);

                }



            }

            catch (Exception ex)

            {

                _logger.Error("Processing results failed", ex);

            }



            // The 30-second wait follows every pass, even an empty or failed one, so a queued
            // update can wait about 30 seconds plus the time earlier uploads take. The delay is
            // not given the token.
            await Task.Delay(TimeSpan.FromSeconds(30));

        }

    }



    private async Task PublishResults(int eventId, bool provisional)

    {

        try

        {

            // Get event and find out if we need to publish results

            using var resolver = _serviceLocator.CreateResolutionContext();

            // Read inside the session scope because it is needed after the session is disposed.
            bool showInWebsiteEventList;

            using (var session = resolver.Resolve<IReadOnlySession>())

            {

                var evtDetails = session.Query<Event>().Where(e => e.Id == eventId).Select(e => new

                {

                    PublishEnabled = e.PublishResultsToWeb,

                    PromoterId = e.Promoter.Id,

                    ShowInWebsiteEventList = e.ShowInWebsiteEventList,

                }).FirstOrDefault();



                // A missing event or one with web publishing turned off returns quietly, with no
                // message sent.
                if (evtDetails == null || !evtDetails.PublishEnabled)

                    return;



                var promoter = session.Query<Promoter>()

                    .Where(p => p.Id == evtDetails.PromoterId)

                    .Select(p => new

                    {

                        p.ResultApiAuthToken,

                        p.ResultApiUri,

                        p.ResultsSiteId,

                    })

                    .FirstOrDefault();



                // Publishing needs a results site id of at least 1 and a non-blank token and URI;
                // otherwise the event is skipped with no message sent.
                if (promoter == null || promoter.ResultsSiteId == null || promoter.ResultsSiteId < 1 ||

                    string.IsNullOrWhiteSpace(promoter.ResultApiAuthToken) || string.IsNullOrWhiteSpace(promoter.ResultApiUri))

                    return;

                
                showInWebsiteEventList = evtDetails.ShowInWebsiteEventList;

            }



            _logger.Info("Publishing result to web.");

            // Sent before the upload so listeners know a publish has started; the two nulls match
            // those passed to UploadResults.
            _messenger.Send<PublishingResultsMessage>(new PublishingResultsMessage(eventId, null, null, provisional, showInWebsiteEventList));



            // Get Api Client and upload

            using var resultApiClient = resolver.Resolve<IResultApiClient>();

            try

            {

                // The last flag is the negation, so an event shown in the website event list is
                // uploaded with false. The progress callback does nothing.
                var result = await resultApiClient.UploadResults(eventId, null, null, provisional, !showInWebsiteEventList, (sts, msg) =>

                {



                });



                if (!result.Success)

                {

                    _logger.Error($"Error publishing results to web, error: {result.ErrorMessage}");

                    _messenger.Send<ResultPublishFailed>(new ResultPublishFailed()

                    {

                        Message = result.ErrorMessage,

                    });

                }

                else

                    _messenger.Send<ResultPublishSucceeded>(new ResultPublishSucceeded());

            }

            catch (AggregateException aex)

            {

                // Failures that surface as AggregateException are logged and reported through
                // Unwrap; other exceptions are handled as they are in the next catch.
                _logger.Error("Error publishing results to web.", aex.Unwrap());

                _messenger.Send<ResultPublishFailed>(new ResultPublishFailed()

                {

                    Message = "Foo",

                    Exception = aex.Unwrap(),

                });

            }

            catch (Exception ex)

            {

                _logger.Error("Error publishing results to web.", ex);

                _messenger.Send<ResultPublishFailed>(new ResultPublishFailed()

                {

                    Message = "Foo",

                    Exception = ex,

                });

            }

        }

        catch (Exception ex)

        {

            // This outer catch covers failures before the upload, such as queries or resolution;
            // they are only logged, and no ResultPublishFailed is sent.
            _logger.Error("Failed to publish results", ex);

        }



    }

}

/*
 * Publishes an event's results to the website and records the outcome. First, one database
 * transaction saves the requested event code, the website-list visibility and which sessions and
 * merges to exclude. The result API client then uploads the results, and its progress callbacks
 * are relayed as ResultUploadStatus messages tagged with the caller's UploadId. Only after a
 * successful upload does a second transaction stamp LastWebUpload and build fresh event info.
 * PublishingResultsMessage and EventUpdated are then sent. A failed upload returns an error
 * response and sends neither message, but the settings saved in the first transaction stay
 * committed.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model.Display;
using RaceManagement.Exports;

namespace ObriNoService.Command
{
    public class UploadResultImpl : CommandImplBase<UploadResultArgs, UploadResultArgs.Response>
    {
        /// <summary>
        /// The command owns this injected session and disposes it in Dispose.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IResultApiClient _resultApiClient;
        private readonly IMessenger _messenger;

        public UploadResultImpl(NHibernate.ISession nhSession, IResultApiClient resultApiClient, IMessenger messenger)
        {
            _nhSession = nhSession;
            _resultApiClient = resultApiClient;
            _messenger = messenger;
        }

        public override UploadResultArgs.Response Execute(UploadResultArgs args)
        {
            DateTime? lastUpload;
            RaceManagement.Exports.UploadResult result;
            ObriNoService.Contracts.Dto.EventInfo eventInfo;

            // These settings are committed before UploadResults is called, so they are stored
            // before the upload starts.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var nhEvent = _nhSession.Get<RaceManagement.Core.Model.Event>(args.EventId);
                
                if (nhEvent.ResultsEventCode != args.EventCode)
                {
                    nhEvent.ResultsEventCode = args.EventCode;
                }

                if (nhEvent.ShowInWebsiteEventList != args.ShowInWebsiteEventList)
                {
                    nhEvent.ShowInWebsiteEventList = args.ShowInWebsiteEventList;
                }

                lastUpload = nhEvent.LastWebUpload;

                // Check for any disabled sessions 
                var nhSessions = _nhSession.QueryOver<RaceManagement.Core.Model.Session>().Where(s => s.Event.Id == args.EventId).List();
                foreach (var nhSession in nhSessions)
                {
                    // A session absent from SessionIds is excluded. With SessionIds {3, 5} and
                    // sessions 3, 4 and 5, only session 4 gets DisableWebResults true, and an
                    // empty list excludes all of them.
                    nhSession.DisableWebResults = !args.SessionIds.Contains(nhSession.Id);
                }

                // Check for any disabled merges
                RaceManagement.Core.Model.Event mergeEvent = null;
                // Merges are found through their Events collection, so a merge linked to this
                // event is included even when it spans other events.
                var nhMerges = _nhSession.QueryOver<RaceManagement.Core.Model.Merge>()
                    .JoinAlias(m => m.Events, () => mergeEvent)
                    .Where(() => mergeEvent.Id == args.EventId)
                    .List();

                foreach (var nhMerge in nhMerges)
                {
                    nhMerge.DisableWebResults = !args.MergeIds.Contains(nhMerge.Id);
                }

                tx.Commit();
            }

            // The fifth argument is the inverse of ShowInWebsiteEventList, and each status
            // callback is forwarded to the messenger as it arrives.
            var resultUploadTask = _resultApiClient.UploadResults(args.EventId, args.EventCode, args.EventName, false, !args.ShowInWebsiteEventList, (sts, msg) => { _messenger.Send( new ResultUploadStatus{UploadId = args.UploadId, State = sts, Message = msg}); });
            resultUploadTask.Wait(TimeSpan.FromMinutes(2));
            // A faulted upload makes Wait or Result rethrow inside an AggregateException, so that
            // failure escapes instead of taking the error-response path below.
            result = resultUploadTask.Result;

            // Only a result that reports failure reaches this branch, which returns without
            // marking success.
            if (!result.Success)
            {
                return new UploadResultArgs.Response
                {
                    Error = result.ErrorMessage,
                    Success = false
                };
            }

            // LastWebUpload is stored in UTC and returned in the response, replacing the value
            // read in the first transaction.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var nhEvent = _nhSession.Get<RaceManagement.Core.Model.Event>(args.EventId);
                nhEvent.LastWebUpload = DateTime.UtcNow;

                lastUpload = nhEvent.LastWebUpload;

                // Kart classes are needed to build the EventInfo carried by EventUpdated.
                var kartClasses = _nhSession.GetKartClasses();
                eventInfo = nhEvent.ToEventInfo(kartClasses);

                tx.Commit();
            }

            // Both messages go out only after the second commit, so listeners see the new upload
            // time.
            _messenger.Send(new PublishingResultsMessage(
                args.EventId,
                args.EventCode,
                args.EventName,
                false,
                args.ShowInWebsiteEventList));

            _messenger.Send(new EventUpdated
            {
                EventId = args.EventId,
                NewEventInfo = eventInfo
            });

            return Success(new UploadResultArgs.Response{LastUpload = lastUpload});
        }

        /// <summary>
        /// The session is disposed before the base class cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

    }
}

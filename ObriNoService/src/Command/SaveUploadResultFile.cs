/*
 * Stores an event's web-result settings, then builds the event's result upload as JSON in memory
 * and returns the bytes. The first transaction records the results event code and which sessions
 * and merges stay visible. JsonResultUpload reads the event through the same session only after
 * that commit. A failed upload returns an unsuccessful response with the error message, while a
 * missing event throws.
 */
using System.IO;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Exports;
using System;

namespace ObriNoService.Command
{
    public class SaveUploadResultFile : CommandBase<SaveUploadResultFileArgs, SaveUploadResultFileArgs.Response, SaveUploadResultFileImpl>
    {
        public override string Name { get { return SaveUploadResultFileArgs.Command; } }
    }

    public class SaveUploadResultFileImpl : CommandImplBase<SaveUploadResultFileArgs, SaveUploadResultFileArgs.Response>
    {
        private readonly ISession _nhSession;

        public SaveUploadResultFileImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override SaveUploadResultFileArgs.Response Execute(SaveUploadResultFileArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx("Execute"))
            {
                var ev = _nhSession.Get<Event>(args.EventId);
                // The event code is assigned only when it differs, so an unchanged code is left
                // untouched.
                if (ev.ResultsEventCode != args.EventCode)
                {
                    ev.ResultsEventCode = args.EventCode;
                }

                foreach (var session in _nhSession.QueryOver<Session>()
                    .Where(s => s.Event.Id == args.EventId)
                    .List())
                {
                    // Every session of the event that is not listed in SessionIds is hidden from
                    // web results, and every listed one is shown. With SessionIds {5} and sessions
                    // 5 and 6, session 6 gets DisableWebResults true and session 5 gets false. An
                    // empty list hides them all.
                    session.DisableWebResults = !args.SessionIds.Contains(session.Id);
                }

                Event mergeEvent = null;
                // Merges are found through their Events collection, so any merge that contains
                // this event is set the same way from MergeIds.
                foreach (var merge in _nhSession.QueryOver<Merge>()
                    .JoinAlias(m => m.Events, ()=>mergeEvent)
                    .Where(()=>mergeEvent.Id == args.EventId)
                    .List())
                {
                    merge.DisableWebResults = !args.MergeIds.Contains(merge.Id);
                }

                tx.Commit();
            }

            var jsonUploader = new JsonResultUpload();
            var firstEvent = _nhSession.Get<Event>(args.EventId);
            if (firstEvent == null)
            {
                throw new Exception(string.Format("Event {0} not found", args.EventId));
            }

            using (var stream = new MemoryStream())
            {
                // The last argument is the inverse of ShowInWebsiteEventList. The JSON is written
                // into the memory stream and returned only when Success is true.
                var result = jsonUploader.Upload(_nhSession, stream, firstEvent, args.EventCode, args.EventName, false, !args.ShowInWebsiteEventList);
                if (result.Success)
                {
                    var content = stream.ToArray();
                    return Success(new SaveUploadResultFileArgs.Response {FileData = content});
                }
                return new SaveUploadResultFileArgs.Response
                {
                    Error = result.ErrorMessage,
                    Success = false
                };
            }
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

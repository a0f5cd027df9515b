/*
 * Overwrites the name, start and end of an existing break, then sends BreakUpdated with the event
 * id from the request. Unlike AddBreakImpl it moves no session start times, so sessions keep
 * whatever times they already have. The NHibernate session is owned by this object and disposed
 * with it.
 */
using System;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class UpdateBreak : CommandBase<UpdateBreakArgs, UpdateBreakArgs.Response, UpdateBreakImpl>
    {
        public override string Name
        {
            get { return UpdateBreakArgs.Command; }
        }
    }

    public class UpdateBreakImpl : CommandImplBase<UpdateBreakArgs, UpdateBreakArgs.Response>
    {
        private readonly NHibernate.ISession _nhSession;
        private readonly ObriNo.Core.IMessenger _messenger;

        public UpdateBreakImpl(NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateBreakArgs.Response Execute(UpdateBreakArgs args)
        {
            int breakId;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                // A missing break throws inside the transaction, so nothing is committed and no
                // message is sent.
                var @break = _nhSession.Get<Break>(args.BreakId);
                if (@break == null)
                    throw new Exception($"Break {args.BreakId} not found");

                @break.Name = args.Name;
                @break.StartTime = args.StartTime;
                @break.EndTime = args.EndTime;
                transaction.Commit();
                breakId = @break.Id;
            }

            // Sent only after the using block has committed and closed the transaction.
            _messenger.Send(new BreakUpdated
            {
                EventId = args.EventId,
                BreakId = breakId
            });

            return Success(new UpdateBreakArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

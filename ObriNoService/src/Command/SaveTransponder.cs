/*
 * Creates or updates a transponder record from a command and then announces the change. Inside one
 * transaction, SaveTransponderImpl loads the transponder by id, creates and saves it if it is
 * absent or else overwrites its long number, and commits. Two notifications follow: one with the
 * id and new number, and one carrying the entity itself. The NHibernate session is injected and is
 * disposed with the implementation.
 */
using ObriNo.Core;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class SaveTransponder : CommandBase<SaveTransponderArgs, SaveTransponderArgs.Response, SaveTransponderImpl>
    {
        #region Overrides of CommandBase<SaveTransponderArgs,SaveTransponderArgs.Response,SaveTransponderImpl>

        public override string Name => SaveTransponderArgs.Command;

        #endregion
    }

    public class SaveTransponderImpl : CommandImplBase<SaveTransponderArgs, SaveTransponderArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public SaveTransponderImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        #region Overrides of CommandImplBase<SaveTransponderArgs,SaveTransponderArgs.Response>

        public override SaveTransponderArgs.Response Execute(SaveTransponderArgs args)
        {
            Transponder transponder;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Get returns null when no row has this id, which selects the create branch.
                transponder = _nhSession.Get<Transponder>(args.TransponderId);
                if (transponder == null)
                {
                    transponder = new Transponder(args.TransponderId, args.LongNumber);
                    _nhSession.Save(transponder);
                }
                else
                {
                    // The loaded entity belongs to this session, so only the property is changed
                    // here and no explicit save is issued.
                    transponder.LongNumber = args.LongNumber;
                }

                tx.Commit();
            }
            // Both messages are sent after the using block, so they follow the commit.
            _messenger.Send(new TransponderUpdated()
            {
                TransponderId = args.TransponderId,
                NewLongNumber = args.LongNumber
            });

            _messenger.Send(new TransponderChanged()
            {
                Transponder = transponder
            });
            return Success(new SaveTransponderArgs.Response());
        }

        #endregion

        #region Overrides of DisposableService

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        #endregion
    }
}

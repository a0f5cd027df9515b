/*
 * Deletes one TV configuration by id inside an NHibernate transaction, then sends a
 * TvConfigurationDeleted notification carrying that id. The notification goes out only after the
 * commit, so it is skipped when the id is unknown or the delete fails. The implementation disposes
 * its injected session when it is disposed.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using System;

namespace ObriNoService.Command.Tv
{

    public class DeleteTvConfiguration : CommandBase<DeleteTvConfigurationArgs, DeleteTvConfigurationArgs.Response, DeleteTvConfigurationImpl>
    {
        public override string Name => DeleteTvConfigurationArgs.Command;
    }

    public class DeleteTvConfigurationImpl : CommandImplBase<DeleteTvConfigurationArgs, DeleteTvConfigurationArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public DeleteTvConfigurationImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override DeleteTvConfigurationArgs.Response Execute(DeleteTvConfigurationArgs args)
        {
            using (var trn = _nhSession.BeginTransactionEx())
            {
                var config = _nhSession.Get<RaceManagement.Core.Model.Tv.TvConfig>(args.TvConfigurationId);
                // An unknown id throws inside the using block, so the transaction is disposed
                // without Commit.
                if (config == null)
                {
                    throw new Exception($"TvConfig {args.TvConfigurationId} niot found");
                }

                _nhSession.Delete(config);
                trn.Commit();
            }

            _messenger.Send(new TvConfigurationDeleted { TvConfigId = args.TvConfigurationId });
            return Success(new DeleteTvConfigurationArgs.Response());
        }

        /// <summary>
        /// The session is disposed here, so this implementation cannot run another command after
        /// Dispose.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Stores the client's import defaults as JSON on the ImportDefaults row with template code "MSA",
 * creating that row when none exists, and then announces the change. SaveImportDefaults binds the
 * command name to this implementation. The read and the write share one transaction, and the
 * ImportDefaultsUpdated message is sent only after the commit.
 */
using ObriNo.Core;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Notification.Import;
using NHibernate;
using Newtonsoft.Json;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Import
{
    public class SaveImportDefaults : CommandBase<SaveImportDefaultsArgs, SaveImportDefaultsArgs.Response, SaveImportDefaultsImpl>
    {
        public override string Name => SaveImportDefaultsArgs.Command;
    }

    public class SaveImportDefaultsImpl : CommandImplBase<SaveImportDefaultsArgs, SaveImportDefaultsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public SaveImportDefaultsImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override SaveImportDefaultsArgs.Response Execute(SaveImportDefaultsArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var defaults = _nhSession.QueryOver<ImportDefaults>()
                    .Where(x => x.TemplateCode == "MSA").SingleOrDefault();

                var isNew = false;

                if (defaults == null)
                {
                    isNew = true;
                    defaults = new ImportDefaults { TemplateCode = "MSA" };
                }

                // The whole args.Defaults object replaces any earlier JSON; nothing is merged.
                defaults.Defaults = JsonConvert.SerializeObject(args.Defaults);

                // An existing row was loaded through the session, so changing Defaults is enough
                // for NHibernate to flush it at commit; only a new row needs Save.
                if (isNew)
                {
                    _nhSession.Save(defaults);
                }

                tx.Commit();
            }
            
            // Reached only if the commit succeeded, because a failing commit throws before this
            // line.
            _messenger.Send(new ImportDefaultsUpdated());

            return Success(new SaveImportDefaultsArgs.Response());
        }

        /// <summary>
        /// Disposes the injected session before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Inserts or updates transponder long numbers in one transaction. All requested ids are loaded
 * with a single query. A long number is written only when it differs from the stored value, and
 * any missing transponder is created. After the commit, TransponderUpdated and TransponderChanged
 * messages are sent for each transponder that was changed or created, and none for unchanged ones.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using ObriNo.Core;
using ObriNoService.Contracts.Dto;
using NHibernate;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command
{
    public class SaveTransponders : CommandBase<SaveTranspondersArgs, SaveTranspondersArgs.Response, SaveTranspondersImpl>
    {
        public override string Name => SaveTranspondersArgs.Command;
    }

    public class SaveTranspondersImpl : CommandImplBase<SaveTranspondersArgs, SaveTranspondersArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;
        public SaveTranspondersImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override SaveTranspondersArgs.Response Execute(SaveTranspondersArgs args)
        {
            // Holds only the transponders that were created or whose long number actually changed,
            // so that only those produce messages.
            var intsSaved = new List<Transponder>();

            using (var transaction = _nhSession.BeginTransactionEx())
            {
                // A single IN query loads all requested ids instead of one lookup per entry.
                var transponders = _nhSession.QueryOver<Transponder>().WhereRestrictionOn(t => t.Id).IsIn(args.Transponders.Select(x => x.TransponderId).ToArray()).List();
                foreach (var transponder in args.Transponders)
                {
                    // If an id appears twice in the request, both entries are applied in turn to
                    // the same loaded object.
                    var foundTransponder = transponders.FirstOrDefault(t => t.Id == transponder.TransponderId);

                    if (foundTransponder != null)
                    {
                        // An equal long number leaves the transponder untouched and unreported.
                        if (foundTransponder.LongNumber != transponder.LongNumber)
                        {
                            foundTransponder.LongNumber = transponder.LongNumber;
                            intsSaved.Add(foundTransponder);
                        }
                    }
                    else
                    {
                        // The new transponder keeps the id given in the request rather than
                        // getting a new one.
                        foundTransponder = new Transponder(transponder.TransponderId, transponder.LongNumber);
                        _nhSession.Save(foundTransponder);
                        intsSaved.Add(foundTransponder);
                    }
                }

                transaction.Commit();
            }

            // Messages are sent after the commit, two per transponder.
            foreach (var savedTransponder in intsSaved)
            {
                _messenger.Send(new TransponderUpdated
                {
                    TransponderId = savedTransponder.Id,
                    NewLongNumber = savedTransponder.LongNumber
                });
                _messenger.Send(new TransponderChanged
                {
                    Transponder = savedTransponder
                });
            }

            return Success(new SaveTranspondersArgs.Response());
        }

        /// <summary>
        /// The injected session is disposed together with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();

        }
    }

}

/*
 * Assigns a transponder to a kart and reports every mapping that changed. When the transponder id
 * is positive, it ends up on this kart alone. Within one transaction the kart's map is created or
 * updated, and any other kart holding the same transponder is cleared to 0. After the commit a
 * TransponderMapChanged message goes out for the requested kart, then one for each cleared kart.
 */
using System.Collections.Generic;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using NHibernate;

namespace ObriNoService.Command
{
    public class UpdateTransponderMap : CommandBase<UpdateTransponderMapArgs, UpdateTransponderMapArgs.Response, UpdateTransponderMapImpl>
    {
        public override string Name { get { return UpdateTransponderMapArgs.Command; } }
    }

    public class UpdateTransponderMapImpl : CommandImplBase<UpdateTransponderMapArgs, UpdateTransponderMapArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateTransponderMapImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

         public override UpdateTransponderMapArgs.Response Execute(UpdateTransponderMapArgs args)
         {
             // Starts empty, so the message loop below sends nothing extra when no other kart was
             // cleared or the transponder id is not positive.
             IList<TransponderMap> unassignedMaps = new List<TransponderMap>();
             using (var tx = _nhSession.BeginTransactionEx("Execute"))
             {
                 // Maps are keyed by kart number, so a kart's first assignment creates and saves a
                 // new row.
                 var transponderMap = _nhSession.Get<TransponderMap>(args.KartNumber);
                 if (transponderMap == null)
                 {
                     transponderMap = new TransponderMap
                     {
                         KartNumber = args.KartNumber,
                         TransponderId = args.TransponderId,
                     };
                     _nhSession.Save(transponderMap);
                 }
                 else
                 {
                     transponderMap.TransponderId = args.TransponderId;
                 }

                 // A transponder id of 0 or less never clears other karts, so several karts may
                 // share 0.
                 if (args.TransponderId > 0)
                 {
                     unassignedMaps =
                         _nhSession.QueryOver<TransponderMap>()
                             .Where(x => x.TransponderId == args.TransponderId && x.KartNumber != args.KartNumber)
                             .List();

                     foreach (var map in unassignedMaps)
                     {
                         // For example, giving kart 7 transponder 1234 while kart 3 holds it sets
                         // kart 3 to 0. The messages sent are then (7, 1234) followed by (3, 0).
                         map.TransponderId = 0;
                     }
                 }

                 tx.Commit();
             }

             _messenger.Send(new TransponderMapChanged(args.KartNumber, args.TransponderId));
             foreach (var unassignedMap in unassignedMaps)
             {
                 _messenger.Send(new TransponderMapChanged(unassignedMap.KartNumber, unassignedMap.TransponderId));
             }

             return Success(new UpdateTransponderMapArgs.Response());
         }

    public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Replaces a promoter's list of default officials, each pairing one of the promoter's officials
 * with one of its roles, and broadcasts the updated promoter. Execute loads the promoter, empties
 * DefaultOfficials and rebuilds it from the request inside one transaction. It then converts the
 * promoter to a PromoterInfo and, outside the transaction, sends PromoterUpdated when that result
 * is non-null.
 */
namespace ObriNoService.Command
{
    using System.Linq;
    using Contracts.Command;
    using Extensions;
    using Castle.Core;
    using NHibernate;
    using ObriNo.Core;
    using Model = RaceManagement.Core.Model;
    using RaceManagement.Core.Extensions;

    public class UpdatePromoterDefaultOfficials : CommandBase<UpdatePromoterDefaultOfficialsArgs,
        UpdatePromoterDefaultOfficialsArgs.Response, UpdatePromoterDefaultOfficialsImpl>
    {
        public override string Name => UpdatePromoterDefaultOfficialsArgs.Command;
    }

    public class UpdatePromoterDefaultOfficialsImpl : CommandImplBase<UpdatePromoterDefaultOfficialsArgs,
        UpdatePromoterDefaultOfficialsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdatePromoterDefaultOfficialsImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdatePromoterDefaultOfficialsArgs.Response Execute(UpdatePromoterDefaultOfficialsArgs args)
        {
            Contracts.Dto.PromoterInfo promoterInfo;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var promoter = _nhSession.GetPromoter(args.PromoterId);

                if (promoter == null)
                {
                    throw new System.Exception(string.Format("Promoter {0} not found", args.PromoterId));
                }

                // Existing entries are copied before Clear so that their objects are reused, in
                // order, for the incoming entries; a new DefaultOfficial is only created once the
                // copy runs out. Example: with 3 existing and 2 incoming entries, the first two
                // objects are reused and the third is left out of the collection.
                var defaults = promoter.DefaultOfficials.ToList();

                promoter.DefaultOfficials.Clear();
                foreach (var defaultOfficialInfo in args.DefaultOfficials)
                {
                    Model.DefaultOfficial defaultOfficial;
                    if (defaults.Count > 0)
                    {
                        defaultOfficial = defaults[0];
                        defaults.RemoveAt(0);
                    }
                    else
                    {
                        defaultOfficial = new Model.DefaultOfficial();
                    }

                    // Ids are resolved only against this promoter's own Officials and
                    // OfficialRoles, and FirstOrDefault gives null for an id not found there.
                    defaultOfficial.Official = promoter.Officials.FirstOrDefault(x => x.Id == defaultOfficialInfo.OfficialId);
                    defaultOfficial.Role = promoter.OfficialRoles.FirstOrDefault(x => x.Id == defaultOfficialInfo.RoleId);

                    // An entry whose official or role could not be resolved is dropped, though it
                    // has still used up one of the reused objects.
                    if (defaultOfficial.Official != null && defaultOfficial.Role != null)
                    {
                        promoter.DefaultOfficials.Add(defaultOfficial);
                    }
                }

                transaction.Commit();
                // Built after Commit from the in-memory promoter, which now holds the rebuilt
                // list.
                promoterInfo = promoter.ToPromoterInfo();
            }

            if (promoterInfo != null)
            {
                _messenger.Send(new Contracts.Notification.PromoterUpdated
                {
                    PromoterId = args.PromoterId,
                    NewPromoterInfo = promoterInfo
                });
            }

            return Success(new UpdatePromoterDefaultOfficialsArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}

/*
 * Replaces a promoter's officials with the list in the request and then publishes PromoterUpdated.
 * Officials matched by id keep their object and get a new name and signature image path; every
 * other entry becomes a new Official. The promoter is loaded, its Officials collection is cleared
 * and refilled inside one transaction, and the notification is sent after the transaction closes
 * if ToPromoterInfo returned a value.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using ObriNo.Core;
using Castle.Core;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    public class UpdatePromoterOfficials : CommandBase<UpdatePromoterOfficialsArgs,
        UpdatePromoterOfficialsArgs.Response, UpdatePromoterOfficialsImpl>
    {
        public override string Name => UpdatePromoterOfficialsArgs.Command;
    }

    public class UpdatePromoterOfficialsImpl : CommandImplBase<UpdatePromoterOfficialsArgs,
        UpdatePromoterOfficialsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdatePromoterOfficialsImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdatePromoterOfficialsArgs.Response Execute(UpdatePromoterOfficialsArgs args)
        {
            Contracts.Dto.PromoterInfo promoterInfo;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var promoter = _nhSession.GetPromoter(args.PromoterId);

                if (promoter == null)
                {
                    throw new System.Exception(string.Format("Promoter {0} not found", args.PromoterId));
                }

                // Captured before Clear so that matched officials keep their object identity.
                // Officials not named in the request are not added back.
                var officialsDict = promoter.Officials.ToDictionary(x => x.Id);

                promoter.Officials.Clear();

                foreach (var officialInfo in args.Officials)
                {
                    RaceManagement.Core.Model.Official official;
                    // An OffialId of 0, or one not in this promoter's dictionary, yields a new
                    // Official, because the dictionary holds only this promoter's officials.
                    if (officialInfo.OffialId == 0 || !officialsDict.TryGetValue(officialInfo.OffialId, out official))
                    {
                        official = new RaceManagement.Core.Model.Official();
                    }

                    official.Name = officialInfo.Name;
                    official.SignatureImagePath = officialInfo.SignatureImagePath;
                    promoter.Officials.Add(official);
                }

                transaction.Commit();
                // Built after Commit from the updated in-memory promoter, so the notification
                // reflects the new list order and values.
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

            return Success(new UpdatePromoterOfficialsArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}

/*
 * Replaces the official roles held by a promoter with the names sent in the request, reusing
 * existing role objects matched by id. It then publishes PromoterUpdated with the resulting
 * promoter info. All changes happen inside one transaction, and the notification is sent only
 * after that block closes with a non-null info.
 */
using System;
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
    public class UpdatePromoterOfficialRolesImpl : CommandImplBase<UpdatePromoterOfficialRolesArgs, UpdatePromoterOfficialRolesArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdatePromoterOfficialRolesImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdatePromoterOfficialRolesArgs.Response Execute(UpdatePromoterOfficialRolesArgs args)
        {
            Contracts.Dto.PromoterInfo promoterInfo;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var promoter = _nhSession.GetPromoter(args.PromoterId);

                if (promoter == null)
                {
                    throw new Exception(string.Format("Promoter {0} not found", args.PromoterId));
                }

                // Indexed by id before Clear, so a role that still appears in the request keeps
                // its existing object and only has its name changed.
                var rolesDict = promoter.OfficialRoles.ToDictionary(x => x.Id);

                promoter.OfficialRoles.Clear();

                foreach (var roleInfo in args.Roles)
                {
                    // A RoleId of 0, or an id this promoter does not hold, creates a new role.
                    // Roles missing from the request are not added back, and the collection ends
                    // up in request order.
                    if (roleInfo.RoleId == 0 || !rolesDict.TryGetValue(roleInfo.RoleId, out var role))
                    {
                        role = new RaceManagement.Core.Model.OfficialRole();
                    }

                    role.Role = roleInfo.Name;
                    promoter.OfficialRoles.Add(role);
                }

                transaction.Commit();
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

            return Success(new UpdatePromoterOfficialRolesArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}

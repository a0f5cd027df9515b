/*
 * Returns one promoter by id, converted by ToPromoterInfo. It loads the promoter through the
 * GetPromoter session extension and throws an Exception when the result is null. Dispose disposes
 * the injected read-only session.
 */
using System;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Penalties;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    /// <summary>
    /// Ties the command name from the args contract to GetPromoterImpl.
    /// </summary>
    public class GetPromoter : CommandBase<GetPromoterArgs, GetPromoterArgs.Response, GetPromoterImpl>
    {
        public override string Name => GetPromoterArgs.Command;
    }

    public class GetPromoterImpl : CommandImplBase<GetPromoterArgs, GetPromoterArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPromoterImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPromoterArgs.Response Execute(GetPromoterArgs args)
        {
            var promoter = _nhSession.GetPromoter(args.PromoterId);
            // A null result becomes an Exception that names the requested id.
            if (promoter == null)
            {
                throw new Exception($"Promoter {args.PromoterId} not found");
            }

            return Success(new GetPromoterArgs.Response
            {
                Promoter = promoter.ToPromoterInfo()
            });
        }

        public override void Dispose()
		{
			// The session belongs to this instance and is released with it.
			_nhSession.Dispose();
			base.Dispose();
        }
	}
}

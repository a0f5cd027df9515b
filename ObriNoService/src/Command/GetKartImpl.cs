/*
 * Loads one kart by id through a read-only session and returns it converted to kart info.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
    public class GetKartImpl: CommandImplBase<GetKartArgs, GetKartArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetKartImpl( IReadOnlySession nhSession )
        {
            _nhSession = nhSession;
        }

        public override GetKartArgs.Response Execute(GetKartArgs args)
        {
            var kart = _nhSession.Get<Kart>(args.KartId);
            if (kart == null)
            {                
                // A missing kart throws rather than returning an unsuccessful response.
                throw new Exception($"Kart {args.KartId} not found");
            }

            var info = kart.ToKartInfo();

            return Success(new GetKartArgs.Response
            {
                Kart = info
            });
        }
        /// <summary>
        /// Disposes the read-only session, then runs the base class cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

    }
}

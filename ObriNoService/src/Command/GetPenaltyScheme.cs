/*
 * Returns a single penalty scheme by id, converted by ToPenaltySchemeInfo. An unknown id throws
 * instead of returning an empty response. Dispose disposes the injected read-only session.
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

namespace ObriNoService.Command
{
    /// <summary>
    /// Ties the command name from the args contract to GetPenaltySchemeImpl.
    /// </summary>
    public class GetPenaltyScheme : CommandBase<GetPenaltySchemeArgs, GetPenaltySchemeArgs.Response, GetPenaltySchemeImpl>
    {
        public override string Name => GetPenaltySchemeArgs.Command;
    }

    public class GetPenaltySchemeImpl : CommandImplBase<GetPenaltySchemeArgs, GetPenaltySchemeArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPenaltySchemeImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPenaltySchemeArgs.Response Execute(GetPenaltySchemeArgs args)
        {
            var scheme = _nhSession.Get<PenaltyScheme>(args.PenaltySchemeId);
            // Get returns null when no row has that id. That case becomes an Exception that names
            // the id.
            if (scheme == null)
            {
                throw new Exception($"Penalty Scheme {args.PenaltySchemeId} not found");
            }
            // The entity itself is never returned; only the converted info is.
            return Success(new GetPenaltySchemeArgs.Response
            {
                Scheme = scheme.ToPenaltySchemeInfo(),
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

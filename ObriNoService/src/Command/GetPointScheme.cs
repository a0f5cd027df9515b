/*
 * Returns one points scheme looked up by id through a read-only session and converted with
 * ToPointSchemeInfo. GetPointScheme supplies the command name, and GetPointSchemeImpl does the
 * lookup and owns the session.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetPointScheme : CommandBase<GetPointSchemeArgs, GetPointSchemeArgs.Response, GetPointSchemeImpl>
    {
        public override string Name => GetPointSchemeArgs.Command;
   }


    public class GetPointSchemeImpl : CommandImplBase<GetPointSchemeArgs, GetPointSchemeArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPointSchemeImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPointSchemeArgs.Response Execute(GetPointSchemeArgs args)
        {
            // The lookup is typed to the base class PointsSchemeBase.
            var scheme = _nhSession.Get<PointsSchemeBase>(args.PointSchemeId);
            if (scheme == null)
            {
                // An unknown id fails with a plain Exception, not the ArgumentException that
                // GetMerge throws.
                throw new Exception($"Point Scheme {args.PointSchemeId} not found");
            }

            var pointSchemeInfo = scheme.ToPointSchemeInfo();

            return Success(new GetPointSchemeArgs.Response
            {
                PointScheme = pointSchemeInfo
            });
        }

        /// <summary>
        /// Disposes the injected session with the implementation.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using Castle.Windsor;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Proxy;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command {
    /// <summary>
    /// Command body for listing a session's competitors; it owns the read-only NHibernate session
    /// it is given.
    /// </summary>
    public class GetSessionCompetitorsImpl : CommandImplBase<GetSessionCompetitorsArgs, GetSessionCompetitorsArgs.Response> {
        private readonly IReadOnlySession _nhSession;

        public GetSessionCompetitorsImpl(IReadOnlySession nhSession) {
            _nhSession = nhSession;
        }

        /// <summary>
        /// The injected session is disposed here, so it must not be shared with another command
        /// instance.
        /// </summary>
        public override void Dispose() {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    using Contracts.Command;
    using Extensions;

    public class LookupEventCompetitor : CommandBase<LookupEventCompetitorArgs, LookupEventCompetitorArgs.Response, LookupEventCompetitorImpl>
    {
        public override string Name => LookupEventCompetitorArgs.Command;
    }

    /// <summary>
    /// The work of the command; its members are in LookupEventCompetitorImpl.cs (this file held a
    /// second copy of them, searching by transponder or kart number, which the command's args do
    /// not carry).
    /// </summary>
    public partial class LookupEventCompetitorImpl : CommandImplBase<LookupEventCompetitorArgs, LookupEventCompetitorArgs.Response>
    {
    }
}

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
    /// Finds an active event entrant by transponder or by champ kart number.
    /// </summary>
    public class LookupEventCompetitorImpl : CommandImplBase<LookupEventCompetitorArgs, LookupEventCompetitorArgs.Response>
	{
        private readonly IReadOnlySession _nhSession;
        public LookupEventCompetitorImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override LookupEventCompetitorArgs.Response Execute(LookupEventCompetitorArgs args)
		{
            EventCompetitor result = null;
            switch (args.SearchTarget)
			{
				case LookupEventCompetitorArgs.Target.Transponder:
                    // Active is nullable, so entrants with no value are treated as inactive.
                    result = _nhSession.Query<EventCompetitor>().FirstOrDefault(x =>
                        x.Event.Id == args.EventId && x.Active.HasValue && x.Active.Value && x.TransponderNumber == args.Transponder);
					break;
				case LookupEventCompetitorArgs.Target.Kart:
                    result = _nhSession.Query<EventCompetitor>().FirstOrDefault(x => 
                        x.Event.Id == args.EventId && x.Active.HasValue && x.Active.Value && x.ChampKart.Number == args.KartNumber);
					break;
			}

			// No match, or a search target outside these two cases, returns a successful response
			// with no competitor.
			if (result == null) return Success(new LookupEventCompetitorArgs.Response());

			var mode = _nhSession.GetNumberDisplayModeForEventCompetitor(result.Id);

			return Success(new LookupEventCompetitorArgs.Response
			{
				Competitor = result.ToCompetitorInfo(mode)
			});
		}

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

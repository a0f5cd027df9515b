/*
 * Summarises an event's entries per championship. It loads the event by id, throwing if it is
 * absent, and groups its event competitors by their competitor's championship. Each group becomes
 * one ClassCompetitorInfo with race-class details and counts of racing competitors and racing
 * novices. The per-class counts are then summed into event totals for the response.
 */
using System;

namespace ObriNoService.Command
{
    using System.Linq;

    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Dto;

    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Model;

    public class GetEventCompetitorInfoImpl : CommandImplBase<GetEventCompetitorInfoArgs, GetEventCompetitorInfoArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetEventCompetitorInfoImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetEventCompetitorInfoArgs.Response Execute(GetEventCompetitorInfoArgs args)
        {
            Event e = _nhSession.Get<Event>(args.EventId);
            if (e is null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // Groups also keep entries that are not racing, so a class whose entrants all have
            // IsRacing false still appears, with zero counts. For example, two racing entries (one
            // a novice) plus one non-racing novice give 2 competitors and 1 novice.
            ClassCompetitorInfo[] classCompetitorInfos = e.EventCompetitors.ToLookup(c => c.Competitor.Championship).Select(x => new ClassCompetitorInfo
                                                       {
                                                           ChampionshipId = x.Key.Id,
                                                           RaceClassId = x.Key.RaceClass.Id,
                                                           RaceClassCode = x.Key.RaceClass.Code,
                                                           RaceClassName = x.Key.RaceClass.Name,
                                                           NumberOfCompetitors = x.Count(c => c.IsRacing),
                                                           NumberOfNovices = x.Count(c => c.IsNovice && c.IsRacing)
                                                       }).ToArray();
            // An event with no entries yields an empty array and totals of zero.
            var numberOfCompetitors = classCompetitorInfos.Any() ? classCompetitorInfos.Sum(x => x.NumberOfCompetitors) : 0;
            var totalNumberOfNovices = classCompetitorInfos.Any() ? classCompetitorInfos.Sum(x => x.NumberOfNovices) : 0;

            var response = new GetEventCompetitorInfoArgs.Response { CompetitorsByClass = classCompetitorInfos, TotalNumberOfCompetitors = numberOfCompetitors, NumberOfNovices = totalNumberOfNovices};
            return Success(response);
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

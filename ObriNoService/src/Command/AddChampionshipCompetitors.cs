/*
 * Registers a batch of competitors to one championship in a single transaction.
 * AddChampionshipCompetitorsImpl loads the championship and throws if it is missing, then builds,
 * attaches and saves one Competitor per request entry, and commits once at the end.
 */
using System;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command
{
    public class AddChampionshipCompetitors : CommandBase<AddChampionshipCompetitorsArgs, AddChampionshipCompetitorsArgs.Response, AddChampionshipCompetitorsImpl>
    {
        public override string Name
        {
            get { return AddChampionshipCompetitorsArgs.Command; }
        }
    }

    public class AddChampionshipCompetitorsImpl : CommandImplBase<AddChampionshipCompetitorsArgs, AddChampionshipCompetitorsArgs.Response>
    {
        private readonly NHibernate.ISession _nhSession;

        public AddChampionshipCompetitorsImpl(NHibernate.ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override AddChampionshipCompetitorsArgs.Response Execute(AddChampionshipCompetitorsArgs args)
        {
            using var transaction = _nhSession.BeginTransactionEx();
            var championship = _nhSession.Get<Championship>(args.ChampionshipId);
            if (championship == null)
                throw new Exception($"Championship {args.ChampionshipId} not found");

            foreach (var competitorInfo in args.Competitors)
            {
                // The race class comes from the championship rather than the request, and a
                // missing transponder is stored as 0.
                var competitor = new Competitor
                {
                    Championship = championship,
                    Number = competitorInfo.Number,
                    Name = competitorInfo.Name,
                    RaceClass = championship.RaceClass,
                    SubClass = competitorInfo.SubClass,
                    IsNovice = competitorInfo.IsNovice,
                    PersonalTransponder = competitorInfo.Transponder ?? 0,
                    LicenseNumber = competitorInfo.LicenceNumber
                };
                // Each competitor is added to the championship's collection and also saved
                // explicitly; the transaction, declared with using var, is disposed when Execute
                // returns.
                championship.AddCompetitor(competitor);
                _nhSession.Save(competitor);
            }

            transaction.Commit();
            // An empty competitor list still commits and returns an empty response.
            return new AddChampionshipCompetitorsArgs.Response();
        }
    }
}

/*
 * Returns every stored country as a CountryInfo array, mapped field by field from the read-only
 * NHibernate session.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Data.NHibernate;

namespace ObriNoService.Command {
    public class GetCountries : CommandBase<GetCountriesArgs, GetCountriesArgs.Response, GetCountriesImpl> {
        public override string Name => GetCountriesArgs.Command;
    }

    public class GetCountriesImpl : CommandImplBase<GetCountriesArgs, GetCountriesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        public GetCountriesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetCountriesArgs.Response Execute(GetCountriesArgs args)
        {
            // All countries are loaded with no filter and no ordering, and Sequence is copied as
            // it is; an empty table gives an empty array.
            var countries = _nhSession.QueryOver<RaceManagement.Core.Model.Country>().List().Select(
                c => new CountryInfo {
                    Id = c.Id,
                    Name = c.Name,
                    Sequence = c.Sequence,
                    Privenex2 = c.Privenex2,
                    Privenex3 = c.Privenex3
                }).ToArray();
            return Success(new GetCountriesArgs.Response {
                Countries = countries
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

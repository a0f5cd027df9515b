/*
 * Returns a fixed table of transponder ids 1 to 999, each paired with the long number stored for
 * it, or 0 when none is stored. GetTranspondersImpl loads all Transponder rows into a dictionary
 * keyed by id and then walks the range.
 */
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    using Contracts.Command;
    using Contracts.Dto;

    public class GetTransponders : CommandBase<GetTranspondersArgs, GetTranspondersArgs.Response, GetTranspondersImpl>
    {
        public override string Name => GetTranspondersArgs.Command;
    }

    public class GetTranspondersImpl : CommandImplBase<GetTranspondersArgs, GetTranspondersArgs.Response>
	{
        private readonly IReadOnlySession _nhSession;
        public GetTranspondersImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }
        public override GetTranspondersArgs.Response Execute(GetTranspondersArgs args)
		{
            // Stored ids outside 1 to 999 are loaded here but never appear in the response.
            var transponders = _nhSession.QueryOver<Transponder>().List().Select(tx => new TransponderInfo
            {
                TransponderId = tx.Id,
                LongNumber = tx.LongNumber
            }).ToDictionary(x => x.TransponderId, x => x.LongNumber);

            // Range(1, 999) yields 1 through 999. For example, if only id 5 is stored, with long
            // number 12345, entry 5 carries 12345 and the other 998 entries carry 0.
            var result = Enumerable.Range(1, 999).Select(x => new TransponderInfo
            {
                TransponderId = x,
                LongNumber = transponders.TryGetValue(x, out var ln) ? ln : 0
            }).ToArray();

            return Success(new GetTranspondersArgs.Response { Transponders = result });
		}
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Returns every TransponderMap row as a TransponderMapInfo DTO that carries the kart number,
 * transponder id and alias. GetTransponderMap names the command. GetTransponderMapImpl reads the
 * rows through a read-only session, with no filter or ordering, and disposes the session
 * afterwards.
 */
using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    using Contracts.Command;

    public class GetTransponderMap : CommandBase<GetTransponderMapArgs, GetTransponderMapArgs.Response, GetTransponderMapImpl>
    {
        public override string Name => GetTransponderMapArgs.Command;
    }

    public class GetTransponderMapImpl : CommandImplBase<GetTransponderMapArgs, GetTransponderMapArgs.Response>
	{
        private readonly IReadOnlySession _nhSession;
        public GetTransponderMapImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetTransponderMapArgs.Response Execute(GetTransponderMapArgs args)
		{
            // List loads all rows before the projection, so an empty table gives an empty Map
            // array.
            var result = _nhSession.QueryOver<TransponderMap>().List().Select(t => new Contracts.Dto.TransponderMapInfo
            {
                KartNumber = t.KartNumber,
                TransponderId = t.TransponderId,
                Alias = t.Alias,
            }).ToArray();

			return Success(new GetTransponderMapArgs.Response
			{
				Map = result
			});
		}

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

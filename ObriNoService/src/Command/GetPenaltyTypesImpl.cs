/*
 * Returns every stored penalty type as a PenaltyTypeInfo DTO, reading through a read-only session.
 * It queries the PenaltyTypeBase type, and each entity is converted by its ToPenaltyTypeInfo
 * extension.
 */
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command;

public class GetPenaltyTypes : CommandBase<GetPenaltyTypesArgs, GetPenaltyTypesArgs.Response, GetPenaltyTypesImpl>
{
	public override string Name => GetPenaltyTypesArgs.Command;
}

public class GetPenaltyTypesImpl : CommandImplBase<GetPenaltyTypesArgs, GetPenaltyTypesArgs.Response>
{
	private readonly IReadOnlySession _nhSession;

	public GetPenaltyTypesImpl(IReadOnlySession nhSession)
	{
		_nhSession = nhSession;
	}

	public override GetPenaltyTypesArgs.Response Execute(GetPenaltyTypesArgs args)
	{
		// The full list is loaded without any filter or ordering, and the conversion then runs in
		// memory.
		var pts = _nhSession.QueryOver<PenaltyTypeBase>().List()
			.Select(pt => pt.ToPenaltyTypeInfo()).ToArray();

		return Success(new GetPenaltyTypesArgs.Response
		{
			PenaltyTypes = pts
		});
	}

	public override void Dispose()
	{
		// The command owns the session and disposes it along with itself.
		_nhSession.Dispose();
		base.Dispose();
	}
}

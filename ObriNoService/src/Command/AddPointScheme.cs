/*
 * Adds a points scheme of a requested kind and announces it. AddPointScheme gives the command its
 * name and binds it to AddPointSchemeImpl. Execute picks a concrete scheme class from the
 * requested type and copies the name, flags, fixed scores and per-position points into it. It
 * saves and commits the scheme in one transaction. After the transaction it sends PointSchemeAdded
 * with the new id and name, and returns only the id in the response.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using NHibernate;
using RaceManagement.Core.Model;
using ObriNo.Core;
using AddPointSchemeResponse = ObriNoService.Contracts.Command.AddPointSchemeArgs.Response;
using AddPointSchemeArgs = ObriNoService.Contracts.Command.AddPointSchemeArgs;

namespace ObriNoService.Command
{
	/// <summary>
	/// The command name comes from the contract's Command constant.
	/// </summary>
	public class AddPointScheme : CommandBase<AddPointSchemeArgs, AddPointSchemeResponse, AddPointSchemeImpl>
	{
		#region Overrides of CommandBase<AddPointSchemeArgs,AddPointSchemeResponse>

		public override string Name
		{
			get { return AddPointSchemeArgs.Command; }
		}

		#endregion
	}

	public class AddPointSchemeImpl : CommandImplBase<AddPointSchemeArgs, AddPointSchemeResponse>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		
		public AddPointSchemeImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<AddPointSchemeArgs,AddPointSchemeArgs.Response>

		public override AddPointSchemeResponse Execute(AddPointSchemeArgs args)
		{
			Contracts.Dto.PointSchemeInfo newScheme;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				PointsSchemeBase pointsScheme;
				// Each listed type value maps to one concrete scheme class, and any other value
				// falls to StandardPointsScheme.
				switch (args.PointSchemeType)
				{
					case Contracts.Dto.PointSchemeTypeInfo.SplitBySubClass:
						pointsScheme = new RaceManagement.Core.Model.PointSchemes.C100EndurancePointsScheme();
						break;
					case Contracts.Dto.PointSchemeTypeInfo.BestLapInRace:
						pointsScheme = new RaceManagement.Core.Model.PointSchemes.FastestLapInRacePointsScheme();
						break;
					case Contracts.Dto.PointSchemeTypeInfo.GridPosition:
						pointsScheme = new RaceManagement.Core.Model.PointSchemes.GridPositionPointsScheme();
						break;
					case Contracts.Dto.PointSchemeTypeInfo.GridPositionBySubClass:
						pointsScheme = new RaceManagement.Core.Model.PointSchemes.GridPositionBySubClassPointsScheme();
						break;
					case Contracts.Dto.PointSchemeTypeInfo.BestLapInRaceBySubClass:
						pointsScheme = new RaceManagement.Core.Model.PointSchemes.FastestLapInRaceBySubClassPointsScheme();
						break;
					default:
						pointsScheme = new RaceManagement.Core.Model.PointSchemes.StandardPointsScheme();
						break;
				}

				pointsScheme.Name = args.PointSchemeName;
				// The archived flag from the request is stored in the scheme's Deleted property.
				pointsScheme.Deleted = args.Archived;
				pointsScheme.MembersOnlyScore = args.MembersOnly;
				// Excluded, non-finisher and non-starter scores are set separately from the
				// position table below.
				pointsScheme.SetPointsForExclusion(args.ExcludedScore);
				pointsScheme.SetPointsForNonFinisher(args.DnfScore);
				pointsScheme.SetPointsForNonStarter(args.DnsScore);
				// Positions are 1-based while Scores is 0-based, so Scores {25, 18, 15} sets
				// position 1 to 25, position 2 to 18 and position 3 to 15. Scores must not be
				// null.
				for(short i = 1; i <= args.Scores.Length; ++i)
					pointsScheme.SetPoints(i, args.Scores[i - 1]);

				_nhSession.Save(pointsScheme);
				tx.Commit();
				// Only the id and name are copied into the DTO, and the id is read after the save.
				newScheme = new Contracts.Dto.PointSchemeInfo
				{
					PointSchemeId = pointsScheme.Id,
					PointSchemeName = pointsScheme.Name,
				};
			}
			
			// Listeners learn of the scheme only after the commit has succeeded.
			_messenger.Send(new PointSchemeAdded
			                   	{
			                   		PointSchemeId = newScheme.PointSchemeId,
			                   		PointSchemeName = newScheme.PointSchemeName,
			                   	});

			return Success(new AddPointSchemeResponse
			               {
			               		PointSchemeId = newScheme.PointSchemeId, 
							});
		}

		/// <summary>
		/// The injected session is owned by this instance and is closed here.
		/// </summary>
		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
		#endregion
	}
}

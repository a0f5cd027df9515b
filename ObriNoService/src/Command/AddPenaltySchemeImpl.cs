/*
 * Creates a penalty scheme and its templates in one NHibernate transaction, then announces it and
 * returns it. Execute builds a non-archived PenaltyScheme, adds one PenaltyTemplate per supplied
 * template, saves and commits, and turns the saved entity into a PenaltySchemeInfo. That one DTO
 * goes into both the PenaltySchemeAdded notification and the response. The instance owns its
 * session and disposes it in Dispose.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command
{
	public class AddPenaltySchemeImpl : CommandImplBase<AddPenaltySchemeArgs, AddPenaltySchemeArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		
		public AddPenaltySchemeImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<AddPenaltySchemeArgs,AddPenaltySchemeArgs.Response>

		public override AddPenaltySchemeArgs.Response Execute(AddPenaltySchemeArgs args)
		{
			PenaltySchemeInfo newScheme;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var penaltyScheme = new PenaltyScheme
				{
					Name = args.PenaltyScheme.Name,
					Archived = false,
				};

				// A null Templates array is treated as empty, so the scheme is saved with no
				// templates.
				foreach (var pt in args.PenaltyScheme.Templates ?? new PenaltyTemplateInfo[0])
				{
					// Session.Load returns a reference by id without requiring a database read, so
					// the penalty type is linked by its id alone.
					penaltyScheme.AddTemplate(new PenaltyTemplate
					{
						Name = pt.Name,
						Sequence = pt.Sequence,
						PenaltyType = _nhSession.Load<PenaltyTypeBase>(pt.PenaltyType.Id),
						Comment = pt.Comment,
						PenaltyValue = pt.PenaltyValue,
						AppliesTo = pt.AppliesTo,
					});
				}

				_nhSession.Save(penaltyScheme);
				tx.Commit();
				// The DTO is built from the saved entity, so it carries the id assigned when it
				// was persisted.
				newScheme = penaltyScheme.ToPenaltySchemeInfo();
			}

			// The notification goes out only after the transaction block has completed, so if
			// Commit throws, nothing is announced.
			_messenger.Send(new PenaltySchemeAdded
			{
				PenaltySchemeId = newScheme.PenaltySchemeId,
				NewPenaltySchemeInfo = newScheme,
			});

			return Success(new AddPenaltySchemeArgs.Response
			{
				NewPenaltySchemeId = newScheme.PenaltySchemeId,
				NewPenaltyScheme = newScheme,
			});
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}

		#endregion
	}
}

/*
 * Reports import settings built from all stored promoters. The id and date offsets come from the
 * default promoter, while the enabled flag looks across every promoter. The injected session
 * belongs to this command and is disposed with it.
 */
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;
using System.Linq;
using System.Transactions;

namespace ObriNoService.Command.Import
{
	public class GetImportSettings : CommandBase<GetImportSettingsArgs, GetImportSettingsArgs.Response, GetImportSettingsImpl>
	{
		public override string Name => GetImportSettingsArgs.Command;
	}

	public class GetImportSettingsImpl : CommandImplBase<GetImportSettingsArgs, GetImportSettingsArgs.Response>
	{
		private readonly ISession _nhSession;

		public GetImportSettingsImpl(ISession nhSession)
		{
			_nhSession = nhSession;
		}

		public override GetImportSettingsArgs.Response Execute(GetImportSettingsArgs args)
		{
			var promoters = _nhSession.QueryOver<Promoter>().List();
			// The first promoter flagged as default is used. If none is flagged, the command
			// throws rather than returning partial settings.
			var defaultPromoter = promoters.FirstOrDefault(p => p.IsDefaultPromoter);

			if (defaultPromoter == null)
			{
				throw new Exception("No default promoter found.  Please check configuration");
			}

			// For example, a default promoter with EventSource None plus a second promoter that
			// has a source and an ImportUrl still gives IsImportEnbled true.
			return Success(new()
			{
				Settings = new()
				{
					IsImportEnbled = promoters.Any(p => p.EventSource != ObriNo.Core.Enums.EventSource.None && !string.IsNullOrWhiteSpace(p.ImportUrl)),
					PromoterId = defaultPromoter.Id,
					SearchStartDateOffset = defaultPromoter.SearchStartOffset,
					SearchEndDateOffset = defaultPromoter.SearchEndOffset
				}
			});
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}

/*
 * Creates and saves a promoter from the request, then notifies listeners and returns the new id
 * and promoter info. AddPromoter is the named command entry, and AddPromoterImpl does the work
 * with an injected NHibernate session and messenger. Execute does all database work inside one
 * transaction, converts the saved entity to its DTO and then sends PromoterAdded after the
 * transaction has closed. Dispose releases the session.
 */
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using NHibernate;
using RaceManagement.Core.Model;
using ObriNo.Core;
using NHibernate.Linq;
using System.Linq;
using AddPromoterArgs = ObriNoService.Contracts.Command.AddPromoterArgs;
using AddPromoterResponse = ObriNoService.Contracts.Command.AddPromoterArgs.Response;

namespace ObriNoService.Command
{
	public class AddPromoter : CommandBase<AddPromoterArgs, AddPromoterResponse, AddPromoterImpl>
	{
		public override string Name
		{
			get { return AddPromoterArgs.Command; }
		}
	}

	public class AddPromoterImpl : CommandImplBase<AddPromoterArgs, AddPromoterResponse>
	{
		/// <summary>
		/// This implementation owns the session: Dispose closes it, so it must not be handed on to
		/// anything that outlives the command.
		/// </summary>
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		
		public AddPromoterImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<AddPromoterArgs,AddPromoterArgs.Response>

		/// <summary>
		/// Saves a promoter; when it is marked default, every existing default promoter is cleared
		/// first.
		/// </summary>
		public override AddPromoterResponse Execute(AddPromoterArgs args)
		{
            // Both values are declared outside the using block so that they are still available
            // for the notification and response after the transaction ends.
            Contracts.Dto.PromoterInfo promoterInfo;
			int promoterId;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				// At most one promoter should be default, so current defaults are switched off in
				// the same transaction and saved with it on commit.
				if (args.IsDefault)
				{
					foreach (var innerPromoter in _nhSession.QueryOver<Promoter>().Where(p => p.IsDefaultPromoter).List())
					{
						innerPromoter.IsDefaultPromoter = false;
					}
				}
				// Only the file name is kept from each image path, so "C:\img\logo.png" becomes
				// "logo.png", and a blank or whitespace path becomes "". The tokens and key are
				// trimmed, but a null value stays null through the ?. operator. ToList copies the
				// selected resources into a new list; a null selection throws here, before
				// anything is saved.
				var promoter = new Promoter
				{
					Name = args.Name,
					IsDefaultPromoter = args.IsDefault,
					Website = args.WebsiteAddress,
					Email = args.Email,
					PhoneNumber = args.PhoneNumber,
					ReportImageFullName = string.IsNullOrWhiteSpace(args.ImageUrl) ? "" : System.IO.Path.GetFileName(args.ImageUrl),
                    ReportFooterImage = string.IsNullOrWhiteSpace(args.FooterImageUrl) ? "" : System.IO.Path.GetFileName(args.FooterImageUrl),
                    ReportHeaderHeight = args.ReportHeaderHeight,
                    CompetitorResultReportText = args.CompetitorResultReportText,
                    CompetitorResultReportImage = args.CompetitorResultReportImage,
					WebPublishUri = args.LiveTimingAddress,
					ResultApiUri = args.ResultSiteUrl,
					ResultApiAuthToken = args.ResultApiToken?.Trim(),
                    ResultsSiteId = args.ResultSiteId == null ? null : (short?) args.ResultSiteId,
                    PublicResultUrlRoot = args.PublicResultUrlRoot,
					EventSource = args.EventSource,
                    ImportUrl = args.ImportUrl,
					ImportToken = args.ImportToken?.Trim(), 
                    ImportKey = args.ImportKey?.Trim(),
					SearchStartOffset = args.SearchStartOffset,
					SearchEndOffset = args.SearchEndOffset,
					FirstHeatInOrderOfEntry = args.FirstHeatInEntryOrder,
					RaceNumebrsForQual = args.RaceNumebrsForQual,
					AutoConfirmResults = args.AutoConfirmResults,
					ClassificationOption = ClassificationOptionBase.Create(args.ClassificationOption, args.ClassificationLaps, args.ClassificationPercentage),
                    DefaultKartAssignmentType = args.KartAssignmentType,
					DriverNumberDisplayMode = args.NumberDisplayMode,
                    PenaltyApplicationOrder = args.PenaltyApplicationOrder,
                    DefaultGridReportFormat = args.DefaultGridReportFormat,
                    NumberOfRecordsToPrint = args.NumberOfRecordsToPrint,
                    PlacePenaltyMode = (PlacePenaltyMode)args.PlacePenaltyMode,
                    DisableReportScaling = args.DisableReportScaling,
                    AutoHoldResult = args.AutoHoldResult,
                    ShowNationality = args.ShowNationality,
					ImportResources = args.SelectedResources.ToList(),
					LateEntriesOnBackOfGrid = args.LateEntriesOnBackOfGrid,
					PaperSize = args.PaperSize,
					PublishScheduledStartTimes = args.PublishScheduledStartTimes,
					QualifyingSessionPercentageThreshold = args.QualifyingSessionPercentageThreshold,
					PublishNotifications = args.PublishNotifications,
					PublishSessionRunningTime = args.PublishSessionRunningTime,
					IncludeDnfInReverseGrids = args.IncludeDnfInReverseGrids,
					IncludeDnsInReverseGrids = args.IncludeDnsInReverseGrids,
					IncludeDsqInReverseGrids = args.IncludeDsqInReverseGrids,
				};

				_nhSession.Save(promoter);
				tx.Commit();
				// The save and commit come first, so the DTO and promoterId carry the id the save
				// assigned.
				promoterInfo = promoter.ToPromoterInfo();
				promoterId = promoter.Id;
			}

            // The notification depends on the conversion result, but the response is returned
            // either way.
            if(promoterInfo != null)
				_messenger.Send(new PromoterAdded
					{
						PromoterId = promoterId,
						NewPromoterInfo = promoterInfo,
					});

			return Success(new AddPromoterResponse
			{
				PromoterId = promoterId, 
				Promoter = promoterInfo,
			});
		}

		/// <summary>
		/// The session is disposed before the base cleanup runs.
		/// </summary>
		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
		#endregion
	}
}

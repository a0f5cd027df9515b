/*
 * Updates a stored promoter from a request. UpdatePromoter reports the command name and names
 * UpdatePromoterImpl as its implementation. When the request marks this promoter as default, every
 * promoter that is currently the default is cleared first, in the same transaction. The request
 * fields are then copied, and the classification option is either recreated or updated. After the
 * commit, PromoterUpdated is sent. WebPublisherUrlChanged follows when the live timing address
 * changed to a non-blank value.
 */
using System;
using System.IO;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using NHibernate;
using NHibernate.Linq;

namespace ObriNoService.Command;

public class UpdatePromoter : CommandBase<UpdatePromoterArgs, UpdatePromoterArgs.Response, UpdatePromoterImpl>
{
  public override string Name => UpdatePromoterArgs.Command;
}

public class UpdatePromoterImpl : CommandImplBase<UpdatePromoterArgs, UpdatePromoterArgs.Response>
{
  private readonly ISession _nhSession;
  private readonly IMessenger _messenger;

  public UpdatePromoterImpl(ISession nhSession, IMessenger messenger)
  {
    _nhSession = nhSession;
    _messenger = messenger;
  }

  public override UpdatePromoterArgs.Response Execute(UpdatePromoterArgs args)
  {
    PromoterInfo promoterInfo;
    bool liveTimingAddressChanged;
    using (ITransaction transaction = _nhSession.BeginTransactionEx())
    {
      // The promoter being updated may be among those cleared; it gets its flag back from the
      // request further down.
      if (args.IsDefault)
      {
        foreach (var proIsDefault in _nhSession.QueryOver<Promoter>().Where(p => p.IsDefaultPromoter).List())
        {
          proIsDefault.IsDefaultPromoter = false;
        }
      }

      Promoter promoter = _nhSession.GetPromoter(args.PromoterId);
      if (promoter == null)
        throw new Exception($"Promoter {args.PromoterId} not found");

      promoter.Name = args.Name;
      promoter.IsDefaultPromoter = args.IsDefault;
      promoter.Website = args.WebsiteAddress;
      promoter.Email = args.Email;
      promoter.PhoneNumber = args.PhoneNumber;

      // Only the file name of each image path is stored, and a blank path becomes an empty string.
      // For example, a path ending in \img\logo.png is stored as logo.png.
      promoter.ReportImageFullName = string.IsNullOrWhiteSpace(args.ImageUrl) ? "" :
                                     Path.GetFileName(args.ImageUrl);
      promoter.ReportFooterImage = string.IsNullOrWhiteSpace(args.FooterImageUrl) ? "" :
                                   Path.GetFileName(args.FooterImageUrl);

      promoter.CompetitorResultReportText = args.CompetitorResultReportText;
      promoter.CompetitorResultReportImage = args.CompetitorResultReportImage;

      promoter.ReportHeaderHeight = args.ReportHeaderHeight;

      // The comparison runs before the old value is overwritten. It is ordinal, so a change only
      // in letter case counts as a change.
      liveTimingAddressChanged = !string.Equals(promoter.WebPublishUri, args.LiveTimingAddress, StringComparison.Ordinal);
      promoter.WebPublishUri = args.LiveTimingAddress;

      promoter.ResultApiUri = args.ResultSiteUrl;
      // Tokens and keys are trimmed, and a null value stays null.
      promoter.ResultApiAuthToken = args.ResultApiToken?.Trim();
      promoter.ResultsSiteId = (short?)args.ResultSiteId;
      promoter.PublicResultUrlRoot = args.PublicResultUrlRoot;
      promoter.EventSource = args.EventSource;

      promoter.ImportUrl = args.ImportUrl;
      promoter.ImportToken = args.ImportToken?.Trim();
      promoter.ImportKey = args.ImportKey?.Trim();
      promoter.SearchStartOffset = args.SearchStartOffset;
      promoter.SearchEndOffset = args.SearchEndOffset;
      promoter.FirstHeatInOrderOfEntry = args.FirstHeatInEntryOrder;

      // A new option is created when there is none or when its type changes. Otherwise the
      // existing one is updated with the new laps and percentage, and the returned object is
      // assigned.
      if (promoter.ClassificationOption == null || promoter.ClassificationOption.Type != args.ClassificationOption)
      {
        promoter.ClassificationOption = ClassificationOptionBase.Create(args.ClassificationOption, args.ClassificationLaps, args.ClassificationPercentage);
      }
      else
      {
        promoter.ClassificationOption = promoter.ClassificationOption.Update(args.ClassificationLaps, args.ClassificationPercentage);
      }

      promoter.DefaultKartAssignmentType = args.KartAssignmentType;

      promoter.DriverNumberDisplayMode = args.NumberDisplayMode;
      promoter.PenaltyApplicationOrder = args.PenaltyApplicationOrder;
      promoter.RaceNumebrsForQual = args.RaceNumbersForQualifying;

      promoter.DefaultGridReportFormat = args.DefaultGridReportFormat;
      promoter.NumberOfRecordsToPrint = args.NumberOfRecordsToPrint;

      promoter.PlacePenaltyMode = (PlacePenaltyMode)args.PlacePenaltyMode;
      promoter.DisableReportScaling = args.DisableReportScaling;
      promoter.AutoHoldResult = args.AutoHoldResult;
      promoter.ShowNationality = args.ShowNationality;

      promoter.AutoConfirmResults = args.AutoConfirmResults;

      // ToList stores a new list built from the request's selection.
      promoter.ImportResources = args.SelectedResources.ToList();

      promoter.LateEntriesOnBackOfGrid = args.LateEntriesOnBackOfGrid;
      promoter.PaperSize = args.PaperSize;
      promoter.PublishScheduledStartTimes = args.PublishScheduledStartTimes;
      promoter.PublishNotifications = args.PublishNotifications;
      promoter.QualifyingSessionPercentageThreshold = args.QualifyingSessionPercentageThreshold;
      promoter.PublishSessionRunningTime = args.PublishSessionRunningTime;

      promoter.IncludeDnfInReverseGrids = args.IncludeDnfInReverseGrids;
      promoter.IncludeDnsInReverseGrids = args.IncludeDnsInReverseGrids;
      promoter.IncludeDsqInReverseGrids = args.IncludeDsqInReverseGrids;
      // Changes to the loaded promoters are written on commit without an explicit save.
      transaction.Commit();

      promoterInfo = promoter.ToPromoterInfo();
    }

    if (promoterInfo != null)
    {
      _messenger.Send(new PromoterUpdated()
      {
        PromoterId = args.PromoterId,
        NewPromoterInfo = promoterInfo
      });

      // A live timing address that is cleared or blank is not announced.
      if (liveTimingAddressChanged && !string.IsNullOrWhiteSpace(promoterInfo.WebPublishUri))
      {
        _messenger.Send(new WebPublisherUrlChanged
        {
          PromoterId = promoterInfo.PromoterId,
          WebPublisherUrl = promoterInfo.WebPublishUri
        });
      }
    }

    return Success(new UpdatePromoterArgs.Response());
  }

  public override void Dispose()
  {
    _nhSession.Dispose();
    base.Dispose();
  }
}

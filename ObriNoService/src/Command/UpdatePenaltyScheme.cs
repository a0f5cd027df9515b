/*
 * Updates a stored penalty scheme and its templates from a request. UpdatePenaltyScheme reports
 * the command name and names UpdatePenaltySchemeImpl as its implementation. The implementation
 * overwrites the scheme's name and archived flag, then syncs the templates with the request:
 * templates missing from it are removed, matching ones are updated, and the rest are added as new.
 * After the commit it sends PenaltySchemeUpdated and returns the same info.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Penalties;
using NHibernate;

namespace ObriNoService.Command;

public class UpdatePenaltyScheme : CommandBase<UpdatePenaltySchemeArgs, UpdatePenaltySchemeArgs.Response, UpdatePenaltySchemeImpl>
{
  public override string Name => UpdatePenaltySchemeArgs.Command;
}

public class UpdatePenaltySchemeImpl : CommandImplBase<UpdatePenaltySchemeArgs, UpdatePenaltySchemeArgs.Response>
{
  private readonly ISession _nhSession;
  private readonly IMessenger _messenger;

  public UpdatePenaltySchemeImpl(ISession nhSession, IMessenger messenger)
  {
    _nhSession = nhSession;
    _messenger = messenger;
  }

  public override UpdatePenaltySchemeArgs.Response Execute(UpdatePenaltySchemeArgs args)
  {
    PenaltyScheme penaltyScheme;
    PenaltySchemeInfo penaltySchemeInfo;
    using (ITransaction transaction = _nhSession.BeginTransactionEx())
    {
      penaltyScheme = _nhSession.Get<PenaltyScheme>(args.PenaltyScheme.PenaltySchemeId);
      if (penaltyScheme == null)
        throw new Exception($"PenaltyScheme {args.PenaltyScheme.PenaltySchemeId} not found");

      penaltyScheme.Name = args.PenaltyScheme.Name;
      penaltyScheme.Archived = args.PenaltyScheme.Archived;
      // Templates whose ids are not in the request are removed first. A missing list is treated as
      // empty, as in the loop below.
      foreach (PenaltyTemplate template in penaltyScheme.Templates.Where(x => (args.PenaltyScheme.Templates ?? []).All(t => t.PenaltyTemplateId != x.Id)).ToList())
      {
        penaltyScheme.RemoveTemplate(template);
      }

      foreach (PenaltyTemplateInfo t in args.PenaltyScheme.Templates ?? [])
      {
        // Only positive ids match. A request entry with id 0 or a negative id always becomes a new
        // template.
        PenaltyTemplate template = penaltyScheme.Templates.FirstOrDefault(x => x.Id > 0 && x.Id == t.PenaltyTemplateId);
        if (template == null)
        {
          template = new PenaltyTemplate();
          penaltyScheme.AddTemplate(template);
        }

        template.Name = t.Name;
        template.Sequence = t.Sequence;
        template.Comment = t.Comment;
        // Load returns a reference by id without reading the penalty type.
        template.PenaltyType = _nhSession.Load<PenaltyTypeBase>(t.PenaltyType.Id);
        template.PenaltyValue = t.PenaltyValue;
        template.AppliesTo = t.AppliesTo;
      }

      _nhSession.Save(penaltyScheme);
      transaction.Commit();
    }

    // The info is built from the in-memory entity after the transaction has ended.
    penaltySchemeInfo = penaltyScheme.ToPenaltySchemeInfo();

    _messenger.Send(new PenaltySchemeUpdated()
    {
      PenaltySchemeId = penaltyScheme.Id,
      PenaltyScheme = penaltySchemeInfo
    });

    return Success(new UpdatePenaltySchemeArgs.Response()
    {
      PenaltyScheme = penaltySchemeInfo
    });
  }

  public override void Dispose()
  {
    _nhSession.Dispose();
    base.Dispose();
  }
}

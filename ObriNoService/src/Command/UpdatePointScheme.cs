/*
 * Updates a stored points scheme and can change its concrete class. The requested scheme type is
 * mapped to a class. If the stored object is of another class, it is swapped for a new instance
 * with the same id, and its discriminator column is rewritten by SQL. The name, flags and
 * per-position points are then set, the scheme is written, the transaction commits, and
 * PointSchemeUpdated is sent.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.PointSchemes;
using NHibernate;

namespace ObriNoService.Command;

public class UpdatePointScheme : CommandBase<UpdatePointSchemeArgs, UpdatePointSchemeArgs.Response, UpdatePointSchemeImpl>
{
  public override string Name => UpdatePointSchemeArgs.Command;
}

public class UpdatePointSchemeImpl : CommandImplBase<UpdatePointSchemeArgs, UpdatePointSchemeArgs.Response>
{
  private readonly ISession _nhSession;
  private readonly IMessenger _messenger;

  public UpdatePointSchemeImpl(ISession nhSession, IMessenger messenger)
  {
    _nhSession = nhSession;
    _messenger = messenger;
  }

  public override UpdatePointSchemeArgs.Response Execute(UpdatePointSchemeArgs args)
  {
    PointsSchemeBase pSchemebase;
    using (ITransaction transaction = _nhSession.BeginTransactionEx())
    {
      bool replace = false;
      pSchemebase = _nhSession.Get<PointsSchemeBase>(args.PointSchemeId);
      if (pSchemebase == null)
        throw new Exception($"PointScheme {args.PointSchemeId} not found");

      // Any type not listed in the switch keeps StandardPointsScheme.
      var schemeType = typeof(StandardPointsScheme);
      switch (args.PointSchemeType)
      {
        case PointSchemeTypeInfo.SplitBySubClass:
          schemeType = typeof(C100EndurancePointsScheme);
          break;
        case PointSchemeTypeInfo.BestLapInRace:
          schemeType = typeof(FastestLapInRacePointsScheme);
          break;
        case PointSchemeTypeInfo.GridPosition:
          schemeType = typeof(GridPositionPointsScheme);
          break;
        case PointSchemeTypeInfo.GridPositionBySubClass:
          schemeType = typeof(GridPositionBySubClassPointsScheme);
          break;
        case PointSchemeTypeInfo.BestLapInRaceBySubClass:
          schemeType = typeof(FastestLapInRaceBySubClassPointsScheme);
          break;
      }


      if (pSchemebase.GetType() != schemeType)
      {
        var id = pSchemebase.Id;
        // The old instance is evicted so the session no longer tracks an object with this id
        // before the new one takes its place.
        _nhSession.Evict(pSchemebase);
        pSchemebase = Activator.CreateInstance(schemeType) as PointsSchemeBase;
        pSchemebase.Id = id;
        replace = true;

        // Setting the discriminator to the new class's full name makes the row load as that class
        // from now on.
        _nhSession.CreateSQLQuery("UPDATE [PointsSchemeBase] SET [discriminator]=:discriminator where Id=:id")
          .SetString("discriminator", pSchemebase.GetType().FullName)
          .SetInt32("id", id)
          .ExecuteUpdate();
      }

      pSchemebase.Name = args.PointSchemeName;
      pSchemebase.Deleted = args.Archived;
      pSchemebase.MembersOnlyScore = args.MembersOnly;

      pSchemebase.SetPointsForExclusion(args.ExcludedScore);
      pSchemebase.SetPointsForNonFinisher(args.DnfScore);
      pSchemebase.SetPointsForNonStarter(args.DnsScore);
      // Positions start at 1, so Scores[0] gives position 1.
      for (short i = 1; i <= args.Scores.Length; i++)
      {
        pSchemebase.SetPoints(i, args.Scores[i - 1]);
      }

      // Positions after the last given score, up to 99, are cleared. With 3 scores, positions 1–3
      // are set and 4–99 are cleared. With 99 or more scores this loop does not run.
      for (short i = (short)(args.Scores.Length + 1); i < 100; i++)
      {
        pSchemebase.SetPoints(i, null);
      }

      if (replace)
      {
        // Replicate with Overwrite writes the replacement object's state onto the existing row
        // under the same id.
        _nhSession.Replicate(pSchemebase, ReplicationMode.Overwrite);
      }
      else
      {
        _nhSession.SaveOrUpdate(pSchemebase);
      }
      transaction.Commit();

      _messenger.Send(new PointSchemeUpdated
      {
        PointSchemeId = args.PointSchemeId,
        NewPointSchemeInfo = pSchemebase.ToPointSchemeInfo()
      });
    }

    return Success(new UpdatePointSchemeArgs.Response
    {
      PointSchemeInfo = pSchemebase.ToPointSchemeInfo()
    });
  }

  public override void Dispose()
  {
    _nhSession.Dispose();
    base.Dispose();
  }
}

/*
 * Finds the entry of an event whose competitor has the given external id and returns it as
 * competitor info, formatted with the number display mode that applies to that event competitor.
 * The injected read-only session is disposed along with the implementation.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
  public partial class LookupEventCompetitorImpl : CommandImplBase<LookupEventCompetitorArgs, LookupEventCompetitorArgs.Response>
  {
    private readonly IReadOnlySession _nhSession;

    public LookupEventCompetitorImpl(IReadOnlySession nhSession)
    {
      _nhSession = nhSession;
    }

    public override LookupEventCompetitorArgs.Response Execute(LookupEventCompetitorArgs args)
    {
      // Filtering runs in the query; if several entries share the external id, the first one
      // returned is used.
      var flaggedCols = _nhSession.Query<Event>()
        .Where(e => e.Id == args.EventId)
        .SelectMany(e => e.EventCompetitors)
        .Where(ec => ec.Competitor.ExternalId == args.ExternalCompetitorId)
        .Select(ec => ec)
        .FirstOrDefault();

      // An unknown event or external id is reported as an exception, not as an empty response.
      if (flaggedCols == null)
        throw new ArgumentException(string.Format("No EventCompetitor found for Event {0} with ExternalId {1}", args.EventId, args.ExternalCompetitorId));

      var numberDisplayMode = _nhSession.GetNumberDisplayModeForEventCompetitor(flaggedCols.Id);
      var info = flaggedCols.ToCompetitorInfo(numberDisplayMode);
      return Success(new LookupEventCompetitorArgs.Response
      {
        Competitor = info
      });
    }

    public override void Dispose()
    {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}

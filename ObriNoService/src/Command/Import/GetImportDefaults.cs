/*
 * Gathers everything the import screen needs for choosing defaults: active race classes, tracks,
 * event templates, non-deleted points schemes, grid and merge rules, plus the stored import
 * defaults. Execute registers the list queries as NHibernate futures and loads the defaults and
 * kart class ids in the same transaction. It then projects each entity list into its DTO for the
 * response.
 */
namespace ObriNoService.Command.Import {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using ObriNo.Core.Enums;
  using ObriNo.Core.Extensions;
  using ObriNoService.Contracts.Command.Import;
  using ObriNoService.Contracts.Dto;
  using ObriNoService.Contracts.Dto.Import;
  using ObriNoService.Extensions;
  using ObriNoService.Queries;
  using NHibernate;
  using RaceManagement.Core.Extensions;
  using RaceManagement.Core.Model;
  using RaceManagement.Core.Model.Grids;
  using RaceManagement.Core.Model.MergeTiebreaks;
  using RaceManagement.Core.Model.MergeTypes;
  using RaceManagement.Core.Model.Tiebreaks;
  using RaceManagement.Timing.Engine.Model;

  public class GetImportDefaults
    : CommandBase<GetImportDefaultsArgs, GetImportDefaultsArgs.Response,
      GetImportDefaultsImpl> {
    public override string Name => GetImportDefaultsArgs.Command;
  }

  public class GetImportDefaultsImpl
    : CommandImplBase<GetImportDefaultsArgs, GetImportDefaultsArgs.Response> {
    private readonly ISession _nhSession;
    private readonly ITimingSettings _timingSettings;

    public GetImportDefaultsImpl(
      ISession nhSession,
      ITimingSettings timingSettings) {
      _nhSession = nhSession;
      _timingSettings = timingSettings;
    }

    public override GetImportDefaultsArgs.Response Execute(
      GetImportDefaultsArgs args) {
      var kartClasses = new List<int>();
      IEnumerable<RaceClass> classes;
      IEnumerable<Track> tracks;
      IEnumerable<EventTemplate> templates;
      IEnumerable<PointsSchemeBase> schemes;
      IEnumerable<GridTypeBase> gridTypes;
      IEnumerable<GridTiebreakBase> gridTiebreaks;
      IEnumerable<MergeTypeBase> mergeTypes;
      IEnumerable<MergeTiebreakBase> mergeTiebreaks;
      ImportDefaultInfo defaults;
      using (var tx = _nhSession.BeginTransactionEx()) {
        // Future defers each query so NHibernate can send the batch together when one of them is
        // first enumerated, at the latest in the projections below.
        classes = _nhSession.QueryOver<RaceClass>()
          .Where(c => c.Archived == false).Future();
        tracks = _nhSession.QueryOver<Track>().Future();
        templates = _nhSession.QueryOver<EventTemplate>().Future();
        schemes = _nhSession.QueryOver<PointsSchemeBase>()
          .Where(p => p.Deleted == false).Future();
        gridTypes = _nhSession.QueryOver<GridTypeBase>().Future();
        gridTiebreaks = _nhSession.QueryOver<GridTiebreakBase>().Future();
        mergeTypes = _nhSession.QueryOver<MergeTypeBase>().Future();
        // Merge tiebreaks are the only list returned in a defined order, ascending by Sequence.
        mergeTiebreaks = _nhSession.QueryOver<MergeTiebreakBase>().OrderBy(x => x.Sequence).Asc.Future();

        defaults = ImportDefaultsQueries.LoadImportDefaults(_nhSession);
        // Ids of classes treated as kart classes; a class's membership in this list becomes a flag
        // on its RaceClassInfo.
        kartClasses = _nhSession.GetKartClasses();
        tx.Commit();
      }
      return Success(new GetImportDefaultsArgs.Response {
        Defaults = defaults,
        Classes = classes.Select(c => 
          c.ToRaceClassInfo(null, kartClasses.Contains(c.Id), 
          (c.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap)))
          .ToArray(),
        Tracks = tracks.Select(t => t.ToTrackInfo()).ToArray(),
        Points = schemes.Select(p => p.ToPointSchemeInfo()).ToArray(),
        GridTypes = gridTypes.Select(t => t.ToGridTypeInfo()).ToArray(),
        GridTiebreaks = gridTiebreaks.Select(tb => tb.ToGridTiebreakInfo()).ToArray(),
        Formats = new[] { new ImportFormatInfo { Format = ClassGroupFormatInfo.DoNotCreate } }
          .Concat(templates.Select(t => new ImportFormatInfo {
            Format = ClassGroupFormatInfo.CreateFromTemplate,
            TemplateId = t.Id,
            TemplateName = t.Name
          })).ToArray(),
        MergeTypes = mergeTypes.Select(x => new MergeTypeInfo {
          MergeTypeId = x.Id,
          MergeTypeName = x.Name,
        }).ToArray(),
        MergeTiebreaks = mergeTiebreaks.Select(x => new MergeTiebreakInfo {
          MergeTiebreakId = x.Id,
          MergeTiebreakName = x.Name,
        }).ToArray()
      });
    }

    /// <summary>
    /// The command owns its session and disposes it before the base class cleanup.
    /// </summary>
    public override void Dispose() {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}

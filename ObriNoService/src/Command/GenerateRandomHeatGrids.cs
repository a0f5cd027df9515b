/*
 * Builds heat grids for an event's selected competitor groups and returns them as session grid
 * infos. The event is loaded with its groups, and the requested groups are resolved and ordered by
 * Settings.GroupOrder. A TemplateGridBuilder is configured from the settings, the non-deleted
 * points schemes and the session types. It is then given groups, competitors, track and each final
 * before CreateHeats runs. HasChanges is always returned as true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using ISession = NHibernate.ISession;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command entry that binds GenerateRandomHeatGridsArgs to GenerateRandomHeatGridsImpl under
    /// the args' command name.
    /// </summary>
    public class GenerateRandomHeatGrids : CommandBase<GenerateRandomHeatGridsArgs, GenerateRandomHeatGridsArgs.Response, GenerateRandomHeatGridsImpl>
    {
        public override string Name => GenerateRandomHeatGridsArgs.Command;
    }

    public class GenerateRandomHeatGridsImpl : CommandImplBase<GenerateRandomHeatGridsArgs, GenerateRandomHeatGridsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly ITemplateRepository _templateRepository;

        public GenerateRandomHeatGridsImpl(ISession nhSession, ITemplateRepository templateRepository)
        {
            _nhSession = nhSession;
            _templateRepository = templateRepository;
        }

        public override GenerateRandomHeatGridsArgs.Response Execute(GenerateRandomHeatGridsArgs args)
        {
            // The eager fetch loads Groups together with the event instead of lazily later.
            var evt = _nhSession.QueryOver<Event>()
                .Where(e => e.Id == args.EventId)
                .Fetch(e => e.Groups).Eager
                .SingleOrDefault();

            if (evt == null)
            {
                throw new ArgumentException($"Event {args.EventId} not found");
            }

            // An event with exactly one group gets a blank group name; otherwise
            // Settings.GroupName is used.
            var groupName = evt.Groups.Count() == 1 ? "" : args.Settings.GroupName;

            var groupIds = _nhSession.QueryOver<CompetitorGroup>().WhereRestrictionOn(g => g.Id).IsIn(args.Groups.Select(x => x.Id).ToArray()).List();
            var groups = groupIds.ToDictionary(x => x.Id);

            var selectedGroups = new List<CompetitorGroup>();
            // GroupOrder sets the order. Ids absent from args.Groups or the database are skipped,
            // and a repeated id adds its group twice. GroupOrder [3,1,7] with args.Groups {1,3}
            // gives [group 3, group 1].
            foreach (var id in args.Settings.GroupOrder)
            {
                if(groups.TryGetValue(id, out var group)){
                    selectedGroups.Add(group);
                }
            }

            // Only non-deleted schemes are in this map, so GetPoints drops ids of deleted schemes.
            var pointsSchemes = _nhSession.QueryOver<PointsSchemeBase>().Where(ps => ps.Deleted == false).List().ToDictionary(ps => ps.Id, ps => ps);
            var competitors = evt.GetGroupCompetitors(selectedGroups).ToList();

            // Session types are loaded as proxies without a query. SplitGrid is true only when the
            // selection text equals "Split grids" exactly.
            var builder = new TemplateGridBuilder(_templateRepository, args.Settings.GridTemplatesDirectory)
            {
                HeatGridPoints = GetPoints(pointsSchemes, args.Settings.HeatGridPoints),
                HeatChampPoints = GetPoints(pointsSchemes, args.Settings.HeatChampPoints),
                PracticeSessionType = _nhSession.Load<SessionTypeBase>(1),
                HeatSessionType = _nhSession.Load<SessionTypeBase>(4),
                FinalSessionType = _nhSession.Load<SessionTypeBase>(3),
                HeatsPerCompetitor = args.Settings.HeatsPerDriver,
                LateEntriesOnBackOfGrid = args.Settings.LateEntriesOnBackOfGrid,
                MaxInRace = args.Settings.MaxOnGrid,
                SplitGrid = args.Settings.SplitOrMixedSelection == "Split grids",
                SplitFinals = args.Settings.SplitFinals,
                FirstHeatInRegistrationOrder = evt.Promoter.FirstHeatInOrderOfEntry
            };

            builder.WithGroups(selectedGroups)
                .WithGroupName(groupName)
                .WithCompetitors(competitors)
                .WithTrack(evt.Track);

            foreach (var final in args.Settings.FinalsSettings)
            {
                // Final champ points are fetched one id at a time with Get, unknown ids are
                // dropped, and a null list becomes an empty array. This path does not consult the
                // non-deleted map.
                builder.WithFinal(final.FinalCode, final.FinalName, final.NumberOfAutoQualifiers, final.NumberToPromote,
                    (final.ChampPoints == null? null: final.ChampPoints.Select(cp => _nhSession.Get<PointsSchemeBase>(cp)).Where(cp => cp != null)?.ToArray()) ?? new PointsSchemeBase[]{});
            }

            // Each grid CreateHeats returns is converted with the event's promoter.
            var numbers = builder.CreateHeats();

            var hasChanges = true; 

            return Success(new GenerateRandomHeatGridsArgs.Response()
            {
                SessionGrids = numbers.Select(nr => nr.ToSessionGridInfo(evt.Promoter)).ToArray(),
                HasChanges = hasChanges
            });
        }

        /// <summary>
        /// Maps ids to schemes in the given order and skips unknown ids; a null array gives an
        /// empty list.
        /// </summary>
        private System.Collections.Generic.IList<PointsSchemeBase> GetPoints(System.Collections.Generic.Dictionary<int, PointsSchemeBase> pointsMap, int[] selectedPoints)
        {
            var list = new System.Collections.Generic.List<PointsSchemeBase>();
            if (selectedPoints != null)
            {
                foreach (var id in selectedPoints)
                {
                    if(pointsMap.TryGetValue(id, out var point)){
                        list.Add(point);
                    }
                }
            }
            return list;
        }

        public override void Dispose()
        {
            // The session is owned by this command and disposed before the base class.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Creates or updates an event template from a request and notifies listeners. SaveEventTemplate
 * pairs the command name with SaveEventTemplateImpl. Its Execute loads or creates the
 * EventTemplate and copies the header fields. It stores the request's nested settings as a compact
 * camel-case JSON string built by SerializeTemplate, then saves and commits. Afterwards it sends
 * EventTemplateAdded or EventTemplateUpdated, depending on whether the entity was new.
 * SerializeTemplate reads the injected timing settings to decide whether the transponder-map flag
 * is kept.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto.Template;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using Newtonsoft.Json;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;
using System;
using System.Linq;

namespace ObriNoService.Command.Templates
{
    /// <summary>
    /// Pairs the save command's name with SaveEventTemplateImpl as its handler type.
    /// </summary>
    public class SaveEventTemplate : CommandBase<SaveEventTemplateArgs, SaveEventTemplateArgs.Response, SaveEventTemplateImpl>
    {
        public override string Name => SaveEventTemplateArgs.Command;
    }

    public class SaveEventTemplateImpl : CommandImplBase<SaveEventTemplateArgs, SaveEventTemplateArgs.Response>
    {
        /// <summary>
        /// Injected session used for the lookup and the save; Dispose closes it.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Only UseTransponderMap is read from these settings, in SerializeTemplate.
        /// </summary>
        private readonly ITimingSettings _timingSettings;

        public SaveEventTemplateImpl(
            ISession nhSession,
            IMessenger messenger,
            ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingSettings = timingSettings;
        }

        #region Methods

        public override SaveEventTemplateArgs.Response Execute(SaveEventTemplateArgs args)
        {
            // Both are declared outside the using block because the notification and the response
            // after the transaction still need the entity and the new-or-existing flag.
            EventTemplate eventTemplate = null;
            bool isNew = false;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                // An id of zero or below always means create, and no lookup is made.
                if (args.TemplateId > 0)
                {
                    eventTemplate = _nhSession.Get<EventTemplate>(args.TemplateId);
                }

                // A positive id that matches no stored template is also treated as new, so it is
                // saved as a new entity and announced with EventTemplateAdded rather than
                // EventTemplateUpdated.
                isNew = eventTemplate == null;

                if (isNew)
                {
                    eventTemplate = new EventTemplate();
                }

                // Every field is overwritten from the request on both paths, so an update replaces
                // the whole template, including its parameter JSON.
                eventTemplate.EventType = args.EventType;
                eventTemplate.Name = args.TemplateName;
                eventTemplate.GroupName = args.GroupName;
                eventTemplate.Sequence = args.Sequence;
                // The parameters are rebuilt from the request DTO each time; nothing from the
                // previously stored JSON is merged in.
                eventTemplate.TemplateParameters = SerializeTemplate(args.Template);

                // Save is called for new and loaded entities alike, and the commit writes the
                // changes.
                _nhSession.Save(eventTemplate);
                transaction.Commit();
            }

            // Messages go out after the transaction is disposed, so listeners only hear of saves
            // whose commit returned without throwing.
            if (isNew)
            {
                _messenger.Send(new EventTemplateAdded
                {
                    EventTemplateId = eventTemplate.Id,
                    TemplateName = eventTemplate.Name,
                    EventType = eventTemplate.EventType,
                    GroupName = eventTemplate.GroupName,
                    Sequence = eventTemplate.Sequence
                });
            }
            else
            {
                _messenger.Send(new EventTemplateUpdated
                {
                    EventTemplateId = eventTemplate.Id,
                    TemplateName = eventTemplate.Name,
                    EventType = eventTemplate.EventType,
                    GroupName = eventTemplate.GroupName,
                    Sequence = eventTemplate.Sequence
                });
            }

            // The response carries the id of the saved entity, whether it was loaded or newly
            // created.
            return Success(new SaveEventTemplateArgs.Response { EventTemplateId = eventTemplate.Id });

        }

        #endregion

        /// <summary>
        /// Maps the request DTO onto the stored parameter contract. Optional values become null
        /// when arrays are empty, strings are blank or numbers are not positive, and flags pass
        /// through TrueOrNull. Because the serializer ignores nulls, those values are left out of
        /// the JSON, so the stored string holds only the settings that survive these checks.
        /// </summary>
        private string SerializeTemplate(ObriNoService.Contracts.Dto.Template.EventTemplateArgs template)
        {
            // When the timing settings turn the transponder map off, UseTxMap is stored as null
            // and omitted, whatever the request says.
            var useTxMap = _timingSettings.UseTransponderMap;

            // GroupAssignment is kept only when there are competitor groups. A session Sequence is
            // rounded with Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives 4.
            // StartTimeOffset is stored as whole minutes by truncating TotalMinutes, so 1h30m45s
            // gives 90. A session grid is written only when present with a non-zero GridTypeId.
            // Merge Tiebreak is set to null, while Tiebreaks collects up to three entries,
            // skipping null ones and ids of zero or below, so ids 5, 0 and 7 give two entries. An
            // empty Tiebreaks array is still written, since only nulls are ignored.
            var tArgs = new ObriNoService.Contracts.EventTemplateArgs
            {
                ImportDrivers = template.ImportDrivers,
                ChampEvent = template.ChampEvent.TrueOrNull(),
                CreateKarts = template.CreateKarts.TrueOrNull(),
                EventName = template.EventName,
                PromoterId = template.PromoterId,
                ClassIds = template.RaceClassIds?.Length > 0 ? template.RaceClassIds : null,
                ChampionshipIds = template.ChampionshipIds?.Length > 0 ? template.ChampionshipIds : null,
                TrackId = template.TrackId,
                KartAssignment = template.KartAssignmentType,
                UseSameKart = template.RetainKartAcrossSessions.TrueOrNull(),
                NumberDisplayMode = template.NumberDisplayMode,
                UseTxMap = useTxMap ? template.UseTransponderMap : (bool?)null,
                AllocateKartNumbers = template.AllocateKartNumbers.TrueOrNull(),
                NumberOfDrivers = template.NumberOfCompetitors,
                CompetitorPrefix = string.IsNullOrWhiteSpace(template.CompetitorPrefix) ? null : template.CompetitorPrefix,
                Publish = template.PublishResults,
                ResultCodePrefix = template.ResultCodePrefix,
                ShowGridWizard = template.ShowGridWizard,
                Interleave = template.Interleave.TrueOrNull(),
                CompetitorGroups = template.CompetitorGroups.Length > 0 ? template.CompetitorGroups.Select(g =>
                        new EventTemplateCompetitorGroup
                        {
                            Code = g.Code,
                            Name = g.Name,
                            MinCompetitorThreshold = g.MinCompetitorThreshold
                        }).ToArray() : null,
                GroupAssignment = template.CompetitorGroups.Length == 0 ? (CompetitorGroupAssignment?)null :
                    template.GroupAssignment,
                GridSettings = template.GenerateGridsForGroups?.Length > 0 ? template.GenerateGridsForGroups.Select(g =>
                    new EventTemplateGridSettings
                    {
                        GroupName = g.GroupName,
                        HeatsPerDriver = g.HeatsPerDriver,
                        MaxOnGrid = g.MaxOnGrid,
                        KeepGroupsTogether = g.KeepGroupsTogether
                    }).ToArray() : null,
                Sessions = template.Sessions?.Length > 0 ? template.Sessions.Select(s =>
                    new EventTemplateSessions
                    {
                        Name = s.Name,
                        Type = s.SessionTypeId,
                        Duration = s.Duration,
                        Results = s.ResultCopies > 0 ? s.ResultCopies : (int?)null,
                        Grids = s.GridCopies > 0 ? s.GridCopies : (int?)null,
                        CompetitorResults = s.CompetitorResultCopies > 0 ? s.CompetitorResultCopies : (int?)null,
                        SplitPointsByClass = s.SplitPointsByClass.TrueOrNull(),
                        SplitGridPointsByClass = s.SplitGridPointsByClass.TrueOrNull(),
                        SeparateResultsByClass = s.SeparateResultsByClass.TrueOrNull(),
                        Sequence = s.Sequence == null ? s.Sequence : Math.Round((double)s.Sequence),
                        Repecharge = s.Repecharge,
                        Promote = s.Promote,
                        AutoQualifiers = s.AutoQualifiers,
                        Skip = s.Skip,
                        Key = s.GridKey,
                        Group = s.Group,
                        PointsSchemeId = s.PointsSchemeIds?.Length > 0 ? s.PointsSchemeIds : null,
                        ChampPointsId = s.ChampPointsSchemeIds?.Length > 0 ? s.ChampPointsSchemeIds : null,
                        ChampSessionTypeId = s.ChampSessionTypeId,
                        Grid = s.Grid != null && s.Grid.GridTypeId != 0 ?
                            new EventTemplateSessionGrid
                            {
                                Type = s.Grid.GridTypeId,
                                Tiebreak = s.Grid.TiebreakId,
                                SplitGridByClass = s.Grid.SplitGridByClass,
                                GroupName = s.Grid.GroupNames,
                                Reverse = s.Grid.Reverse,
                                ReverseTop = s.Grid.ReverseTop,
                                ReverseDnf = s.Grid.ReverseDnf,
                                ReverseDns = s.Grid.ReverseDns,
                                ReverseDsq = s.Grid.ReverseDsq,
                                SelectNthDrivers = s.Grid.SelectNthDriver,
                                SelectNthOffset = s.Grid.SelectNthOffset,
                                MergeGroups = s.Grid.MergeGroups,
                                GridOption = (int?)s.Grid.GridOption
                            } : null,
                        AllCompetitors = s.AllCompetitors.TrueOrNull(),
                        AutoAssignTx = s.AutoAssignTx.TrueOrNull(),
                        CompetitorGroupCode = string.IsNullOrWhiteSpace(s.CompetitorGroupCode) ? null : s.CompetitorGroupCode,
                        CompetitorGroupIndex = s.CompetitorGroupIndex,
                        MinGroups = s.MinGroups,
                        HeatGridNumber = s.HeatGridNumber,
                        Offset = s.StartTimeOffset == null ? (int?)null : (int?)s.StartTimeOffset.GetValueOrDefault().TotalMinutes,
                        DayOffset = s.StartDayOffset,
                        SyncGrid = string.IsNullOrWhiteSpace(s.SyncGridsWithSession) ? null : s.SyncGridsWithSession,
                        SyncKarts = string.IsNullOrWhiteSpace(s.SyncKartAssignmentsWithSession) ? null : s.SyncKartAssignmentsWithSession,
                        TrackId = s.TrackId > 0 ? s.TrackId : (int?)null,
                        MinCompetitorsThreshold = s.MinCompetitorsThreshold,
                        HideUnknownTxp = s.HideUnknownTxpOnResult.TrueOrNull(),
                        NumberOfLapsToCountForAverageLapTime = s.NumberOfLapsToCountForAverageLapTime,
                        ResultTiebreak1 = s.ResultTiebreak1Id,
                        ResultTiebreak2 = s.ResultTiebreak2Id,
                        ResultTiebreak3 = s.ResultTiebreak3Id
                    }).ToArray() : null,
                Merges = template.Merges?.Length > 0 ? template.Merges.Select(m => new EventTemplateMerges
                {
                    Name = m.Name,
                    MergeOn = m.MergeOn,
                    Option = m.MergeOption,
                    Type = m.MergeTypeId,
                    ScoresToCount = m.ScoresToCount,
                    SplitBySubClass = m.SplitBySubClass,
                    SplitByClass = m.SplitByClass,
                    NumberOfGroups = m.NumberOfGroups,
                    Tiebreak = null,
                    Tiebreaks = new[] { m.MergeTiebreak, m.MergeTiebreak2, m.MergeTiebreak3 }
                                .Where(t => t != null && t.TiebreakId > 0)
                                .Select(t => new EventTemplateMergeTiebreak
                                {
                                    TiebreakId = t.TiebreakId,
                                    ApplyTo = t.AppliesTo
                                }).ToArray(),
                    Group = m.GroupNames,
                    PointsSchemeId = m.PointsSchemeId,
                    ChampPointsId = m.ChampPointsSchemeIds?.Length > 0 ? m.ChampPointsSchemeIds : null,
                    ChampTypeCode = m.ChampSessionTypeCode,
                    BreakdownOption = m.BreakdownOption,
                    PublishLeaderboard = m.PublishAsLeaderboard,
                    PlaceNonStartersAtBack = m.PlaceNonStartersAtBack,
                    DefaultBestLaptimeOption = m.DefaultBestLaptimeOption
                }).ToArray() : null
            };

            // Property names are written in camel case and null-valued properties are dropped, so
            // a reader of TemplateParameters must treat a missing key as unset. EventName is
            // written as the eventName key that CopyEventTemplate edits.
            return JsonConvert.SerializeObject(tArgs,
                    new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                        {
                            NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                        },
                        NullValueHandling = NullValueHandling.Ignore
                    });
        }

        /// <summary>
        /// Disposes the injected session before the base class cleanup, so the implementation
        /// cannot run another command after this call.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}

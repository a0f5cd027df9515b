/*
 * Returns what is needed to edit one event template: its name, group, sequence, parsed arguments,
 * the transponder-map setting and the default number display mode. Execute queues NHibernate
 * future queries for templates, session types and the default promoter, so they run as one batch
 * when the first result is enumerated. It then picks the template matching the requested id, or a
 * blank placeholder when the id is zero or negative. Parameter text is parsed into arguments, and
 * blank text yields hard-coded defaults.
 */
using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Model;
using EventTemplateArgs = ObriNoService.Contracts.Dto.Template.EventTemplateArgs;

namespace ObriNoService.Command.Templates
{
    public class GetEventTemplateImpl : CommandImplBase<GetEventTemplateArgs, GetEventTemplateArgs.Response>
    {
        /// <summary>
        /// Owned by this command: Dispose closes it, so it must not be used elsewhere afterwards.
        /// </summary>
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;
        private readonly ILogger _logger;

        public GetEventTemplateImpl(
            IReadOnlySession nhSession,
            ITimingSettings timingSettings,
            ILogger logger)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
            _logger = logger;
        }

        public override GetEventTemplateArgs.Response Execute(GetEventTemplateArgs args)
        {
            // We are in synchronous method, so we cannot go async here
            var templates = _nhSession.QueryOver<RaceManagement.Core.Model.EventTemplate>().Future();
            var templateTypes = _nhSession.QueryOver<SessionTypeBase>().Future();

            // We need the default promoter, so perform this query too then queue them together
            var defaultPromoterName = _nhSession.QueryOver<RaceManagement.Core.Model.Promoter>()
                .Where(p => p.IsDefaultPromoter)
                .Take(1)
                .Future();

            // Enumerating one future here sends the whole queued batch, including the promoter
            // query, in a single round trip.
            var templateTypesMap = templateTypes.ToDictionary(x => x.Id);

            // Take(1) limits the result to one flagged promoter; when none is flagged this is
            // null.
            var defaultPromoter = defaultPromoterName.FirstOrDefault();

            // A zero or negative id gives a placeholder with Id -1 and empty parameters, so the
            // next step builds default arguments. Sequence is left at its default value in that
            // case.
            var templateInfo = args.TemplateId <= 0
                ? new EventTemplateInfo
                {
                    Id = -1,
                    Name = "",
                    GroupName = "",
                    EventType = EventType.General,
                    TemplateParameters = ""
                }
                : templates.Select(t => new EventTemplateInfo
                {
                    Id = t.Id,
                    Name = t.Name,
                    GroupName = t.GroupName,
                    EventType = t.EventType,
                    Sequence = t.Sequence,
                    TemplateParameters = t.TemplateParameters
                }).FirstOrDefault(t => t.Id == args.TemplateId);

            // Empty or whitespace-only parameter text uses BuildDefaultArgs. Otherwise the text is
            // deserialized, with the logger passed in, and parsed with ChangeWithSession as the
            // kart assignment type. Only the resulting TemplateArgs is kept.
            var templateArgs = string.IsNullOrWhiteSpace(templateInfo.TemplateParameters)
                ? BuildDefaultArgs()
                : TemplateParser.ParseTemplate(
                    templateInfo.Id,
                    templateInfo.Name,
                    TemplateParser.DeserializeTemplateParameters(
                        templateInfo.TemplateParameters, _logger),
                    KartAssignmentType.ChangeWithSession).TemplateArgs;

            // Comes from the timing settings, not from the template, so it is the same for every
            // template requested.
            var canUseTxMap = _timingSettings.UseTransponderMap;

            // When no promoter is flagged as default, the display mode falls back to CompetitorNumber.
            var defaultNumberDisplayMode = defaultPromoter?.DriverNumberDisplayMode ?? NumberDisplayMode.CompetitorNumber;

            return Success(new GetEventTemplateArgs.Response 
            {
                Name = templateInfo.Name,
                Group = templateInfo.GroupName,
                Sequence = templateInfo.Sequence,
                CanUseTxMap = canUseTxMap,
                DefaultNumberDisplayMode = defaultNumberDisplayMode,
                Template = templateArgs
            });
        }

        /// <summary>
        /// Blank arguments for a new template: driver import and result publishing are on, every
        /// other flag is off, ids are null, and all collections are empty arrays rather than null.
        /// </summary>
        private EventTemplateArgs BuildDefaultArgs()
        {
            return new EventTemplateArgs
            {
                ImportDrivers = true,
                ChampEvent = false,
                CreateKarts = false,
                EventName = "",
                PromoterId = null,
                RaceClassIds = Array.Empty<int>(),
                ChampionshipIds = Array.Empty<int>(),
                TrackId = null,
                KartAssignmentType = KartAssignmentType.ChangeWithSession,
                RetainKartAcrossSessions = false,
                NumberDisplayMode = null,
                UseTransponderMap = false,
                AllocateKartNumbers = false,
                NumberOfCompetitors = 0,
                CompetitorPrefix = "",
                PublishResults = true,
                ResultCodePrefix = "",
                ShowGridWizard = false,
                Interleave = false,
                CompetitorGroups = Array.Empty<CompetitorGroupTemplateInfo>(),
                GroupAssignment = CompetitorGroupAssignment.None,
                GenerateGridsForGroups = Array.Empty<GridGenerationOptions>(),
                Sessions = Array.Empty<SessionTemplateInfo>(),
                Merges = Array.Empty<MergeTemplateInfo>(),
            };
        }

        /// <summary>
        /// The session is released before the base class cleans up, because this command owns it.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

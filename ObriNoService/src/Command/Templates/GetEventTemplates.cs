/*
 * Returns every stored event template, each with its session settings, together with the import
 * defaults, read through a read-only session. Both queries are registered as NHibernate futures,
 * and enumerating the session types runs them. GetSessionSettings deserialises each template's
 * parameters and pairs each of its sessions with a loaded session type by id. Sessions with an
 * unknown type are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Queries;

using NHibernate.Linq;

using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;

namespace ObriNoService.Command.Templates
{
    public class GetEventTemplates : CommandBase<GetEventTemplatesArgs, GetEventTemplatesArgs.Response, GetEventTemplatesImpl>
    {
        public override string Name { get { return GetEventTemplatesArgs.Command; } }
    }

    public class GetEventTemplatesImpl : CommandImplBase<GetEventTemplatesArgs, GetEventTemplatesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ILogger _logger;

        public GetEventTemplatesImpl(IReadOnlySession nhSession,
                                     ILogger logger)
        {
            _nhSession = nhSession;
            _logger = logger;
        }

        public override GetEventTemplatesArgs.Response Execute(GetEventTemplatesArgs args)
        {
            // Future defers execution, so this query and the next can be sent together when the
            // first of them is enumerated.
            var templatesQuery = _nhSession.QueryOver<EventTemplate>().Future();
            var sessionTypesQuery = _nhSession.QueryOver<SessionTypeBase>().Future();

            // Keyed by Id so each template session can find its type in constant time instead of
            // searching the list again.
            var sessionTypes = sessionTypesQuery.ToDictionary(x => x.Id);

            var templates = templatesQuery
                .Select(t => new EventTemplateInfo
                {
                    Id = t.Id,
                    Name = t.Name,
                    GroupName = t.GroupName,
                    EventType = t.EventType,
                    Sequence = t.Sequence,
                    TemplateParameters = t.TemplateParameters,
                    SessionSettings = GetSessionSettings(t, sessionTypes)
                })
                .ToArray();

            // Import defaults come from a separate query helper on the same read-only session and
            // are returned alongside the templates.
            var importDefaults = ImportDefaultsQueries.LoadImportDefaults(_nhSession);
           
            return Success(new GetEventTemplatesArgs.Response
            {
                Templates = templates,
                ImportDefaults = importDefaults
            });
        }

        private TemplateSessionInfo[] GetSessionSettings(EventTemplate eventTemplate, Dictionary<int, SessionTypeBase> sessionTypes)
        {
            EventTemplateArgs args = TemplateParser.DeserializeTemplateParameters(eventTemplate.TemplateParameters, _logger);
            // Parameters that fail to deserialise give an empty array, so one bad template does
            // not stop the whole list from loading.
            if (args == null)
            {
                return new TemplateSessionInfo[0];
            }
            EventTemplateSessions[] sessions = args.Sessions;

            // A template whose parameters have no Sessions array also yields an empty array
            // instead of null.
            if (sessions == null)
            {
                return new TemplateSessionInfo[0];
            }

            return sessions.Select(s =>
            {
                // A session whose Type matches no loaded session type maps to null and is removed
                // by the Where below. For example, a template with types 1 and 99, where 99 does
                // not exist, returns a single entry.
                if (sessionTypes.TryGetValue(s.Type, out var sessionType))
                {
                    return new TemplateSessionInfo
                               {
                                   SessionTypeId = sessionType.Id, SessionTypeCode = sessionType.Code, 
                                   SessionTypeName = sessionType.Name, SessionName = s.Name, 
                                   GroupName = s.Group, Duration = s.Duration
                               };
                }

                return null;
            })
            .Where(s => s != null)
            .ToArray();
        }

        /// <summary>
        /// Disposes the read-only session before the base class cleans up, tying the session's
        /// lifetime to this command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Exposes the private web UI's HTTP endpoints for timing events. They list, delete and update
 * events, manage competitors and sessions, read booked events and templates, and create general,
 * grand prix and arrive-and-drive events. Each action forwards to the injected
 * ITimingServiceClient and reshapes the reply into an anonymous object serialized as JSON. The two
 * settings endpoints for general and grand prix events prepare an import, and the general settings
 * reply returns an importId that a later /createGeneralEvent call can send back to resume that
 * import instead of building from a template. Most actions turn a service failure into a thrown
 * Exception. The create actions for general events answer with BadRequest instead. The controller
 * holds no mutable state beyond the injected client and logger.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Web.Private.Core.Extensions;
using ObriNoService.Client;
using ObriNoService.Client.Services.Import;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Dto.Template;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.Web.Private.Core.Controllers
{
    /// <summary>
    /// With [ApiController], attribute routing is required and complex parameters without a source
    /// attribute are bound from the body, so UploadResultsArgs is read from the request body even
    /// without [FromBody].
    /// </summary>
    [ApiController]
    public class EventController : ControllerBase
    {
        /// <summary>
        /// The single backend used by every action; all reads and writes go through it.
        /// </summary>
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Built once per controller instance for EventController and handed to
        /// GeneralEventImportService and TemplateParser, so their log entries carry this
        /// controller's category.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Both dependencies come from dependency injection.
        /// </summary>
        public EventController(ITimingServiceClient timingServiceClient, IPrivenexLoggerFactory loggerFactory)
        {
            _timingServiceClient = timingServiceClient;
            _logger = loggerFactory.LoggerFor<EventController>();
        }

        /// <summary>
        /// Both bounds are required query values; they are widened through the Floor and Ceiling
        /// extensions before the search.
        /// </summary>
        [HttpGet("/events")]
        public async Task<IActionResult> GetEvents([FromQuery] DateTime from, [FromQuery] DateTime to)
        {
            // Floor is applied to the start and Ceiling to the end, so the requested range is
            // rounded outward before it reaches the service.
            var response = await _timingServiceClient.FindEvents(from.Floor(), to.Ceiling());

            // Only the event list is returned, wrapped so the client reads it from a named
            // property; no Success check is made here.
            return Ok(new { response.Events });

        }

        /// <summary>
        /// Route values match case-insensitively, so {eventid} in the template still binds to the
        /// eventId parameter.
        /// </summary>
        [HttpPost("/event/{eventid}/delete")]
        public async Task<IActionResult> DeleteEvent(int eventId)
        {
            // A successful delete returns an empty 200. A failure becomes an unhandled Exception
            // carrying the service's error text, so the status code comes from the app's exception
            // handling.
            var response = await _timingServiceClient.DeleteEvent(eventId);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// sessionId is optional and is forwarded as null when absent; showAllCompetitors defaults
        /// to true when the query omits it.
        /// </summary>
        [HttpGet("/event/{eventid}/competitors")]
        public async Task<IActionResult> GetEventCompetitors(int eventId, [FromQuery] int? sessionId, [FromQuery] bool showAllCompetitors = true)
        {
            // The second argument is passed as null.
            var response = await _timingServiceClient.GetEventCompetitors(eventId, null, sessionId, showAllCompetitors);
            if (response.Success)
            {
                //  Now work out the classes.
                var classes = await _timingServiceClient.GetRaceClasses(false);

                // Race classes are fetched only after the competitor call succeeds. The projection
                // is an explicit whitelist, so a new competitor field from the service will not
                // reach the client until it is added here.
                return Ok(new
                {
                    competitors = response.Competitors.Select(c => new
                    {
                        c.ChampionshipId,
                        c.EventId,
                        c.CompetitorId,
                        c.EventCompetitorId,
                        c.IsRacing,
                        c.Number,
                        c.Name,
                        c.ResultsNickname,
                        c.RaceClassId,
                        c.ClassCode,
                        c.ClassName,
                        c.SubClass,
                        c.PersonalTransponder,
                        c.HireTransponder,
                        c.GroupId,
                        c.GroupName,
                        c.GroupCode,
                        c.IsNovice,
                        c.IsLateEntry,
                        c.RegistrationOrder,
                        c.IsMember,
                        c.Info,
                        c.ExternalId,
                        c.WasImported,
                        c.IsKartCompetitor,
                        c.IsInRace,
                        c.HideOnResults,
                        c.CanDelete,
                        c.GlobalPrivenexId,
                        c.ThirdPartyId
                    }).ToArray(),
                    groups = response.Groups.Select(g => new
                    {
                        g.Id,
                        raceClassId = g.RaceClass.RaceClassId,
                        g.Name,
                        g.ShortCode,
                        g.Code,
                        isOwnerDriver = g.RaceClass.IsOwnerDriver,
                        g.NumberBgColourOverride,
                        g.NumberFgColourOverride
                    }),
                    classes = classes.Classes
                });
            }
            // Reached only when the competitor call failed; the class lookup is skipped in that
            // case.
            throw new Exception(response.Error);
        }

        /// <summary>
        /// eventId comes from the route, while the competitor to change is identified by
        /// EventCompetitorId in the body.
        /// </summary>
        [HttpPut("/event/{eventid}/competitor")]
        public async Task<IActionResult> UpdateEventCompetitor(int eventId, [FromBody]UpdateEventCompetitorArgs args)
        {
            // Arguments are positional, so their order must match the client signature exactly.
            // Fields this form does not edit are passed as null. Nullable flags such as IsRacing
            // are forwarded as given, so a null there is sent as null.
            var response = await _timingServiceClient.UpdateCompetitor(eventId, args.EventCompetitorId, args.Name, null, args.Number, args.SubClass, args.PersonalTx, args.HireTx, args.IsRacing, args.IsNovice, null, null, null, args.IsMember, null, null, args.GroupId, null, null, null, null, null, null, "", null, args.ResultsNickname, args.HideOnResults);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// Adds a competitor to the event's entry list; CompetitorId may be null and is forwarded
        /// as such.
        /// </summary>
        [HttpPost("/event/{eventid}/addCompetitor")]
        public async Task<IActionResult> AddEventCompetitor(int eventId, [FromBody]AddEventCompetitorArgs args)
        {
            // As with updates, the long positional list must track the client signature. The race
            // class and other values come from the body, and one position is fixed to true.
            var response = await _timingServiceClient.AddCompetitor(eventId, args.RaceClassId, args.Name, null, null, null, args.Number, args.SubClass, args.PersonalTx,
                args.HireTx, args.CompetitorId, args.IsNovice, null, null, null, args.IsMember, null, null, args.GroupId, null, null, true, null, null, null,
                null, "", null, args.ResultsNickname, args.HideOnResults, null, null);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// The session comes from the route value, which is the sessionId passed to the service.
        /// </summary>
        [HttpPost("/event/{eventid}/addCompetitor/{sessionId}")]
        public async Task<IActionResult> AddCompetitorToSession(int eventId, int sessionId, [FromBody]AddCompetitorToSessionArgs args)
        {
            // Uses the short AddCompetitor overload, which carries the event competitor id and
            // session id and none of the entry details.
            var response = await _timingServiceClient.AddCompetitor(eventId, args.RaceClassId, args.Name, args.EventCompetitorId, sessionId);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// Returns the event header fields plus a flattened session list.
        /// </summary>
        [HttpGet("/event/{eventid}/sessionList")]
        public async Task<IActionResult> GetEventSessionList(int eventId)
        {
            // No Success check is made, so the response properties are read directly.
            var response = await _timingServiceClient.GetEventSessionList(eventId);

            // Each session gains a colour computed from its type code by GetSessionColour; the
            // other fields are passed through unchanged.
            return Ok(new
            {
                response.IsMultiDayEvent,
                response.EventName,
                response.StartDate,
                response.EndDate,
                sessions = response.Sessions.Select(s => new
                {
                    s.Type,
                    s.Id,
                    s.Name,
                    s.Number,
                    s.SessionTypeCode,
                    s.SessionTypeName,
                    colour = GetSessionColour(s.SessionTypeCode),
                    s.FullName,
                    s.RaceNumber,
                    s.Status,
                    s.State,
                    s.IsCurrentlyLoadedSession,
                    s.Duration,
                    s.ScheduledStartTime,
                    s.ActualStartTime,
                    s.EndTime,
                    s.GridLastGenerated,
                    s.LastIssued,
                    s.ResultVersion,
                    s.TechnicalState,
                    s.SportingState,
                    s.CombinedInvestigatoryState
                })
            });
        }

        /// <summary>
        /// Lists bookings from the import source for the default promoter over the widened date
        /// range.
        /// </summary>
        [HttpGet("/bookedEvents")]
        public async Task<IActionResult> GetBookedEvents([FromQuery] DateTime from, [FromQuery] DateTime to)
        {
            //  Get all the promoters.
            var promoters = await _timingServiceClient.GetPromoters();

            //  Get the default promoter.
            var promoterId = promoters.Promoters.Where(p => p.IsDefault).Select(p => p.PromoterId).FirstOrDefault();

            // promoterId is whichever promoter has IsDefault set first. If none does,
            // FirstOrDefault yields the type's default value, which is then sent as is. Any
            // Warning from the import lookup is passed to the client beside the events.
            var result = await _timingServiceClient.Import.FindEvents(promoterId, from.Floor(), to.Ceiling(), true);

            return Ok(new
            {
                events = result.Events,
                result.Warning
            });
        }

        /// <summary>
        /// Returns the event templates for the template picker.
        /// </summary>
        [HttpGet("/templates")]
        public async Task<IActionResult> GetTemplates()
        {
            // The false flag is the same one CreateGeneralEvent uses, so the picker and the create
            // path search the same template list.
            var response = await _timingServiceClient.Templates.GetEventTemplates(false);

            return Ok(new
            {
                response.Templates
            });
        }

        /// <summary>
        /// Prepares an import for a general event and returns its editable settings.
        /// </summary>
        [HttpGet("/generalEventSettings")]
        public async Task<IActionResult> GetGeneralTemplateSettings([FromQuery] int templateId, [FromQuery] string externalEventBookingId, [FromQuery] DateTime externalEventDate)
        {
            //  First, find the default promoter.
            var promoters = await _timingServiceClient.GetPromoters();
            // If no promoter is marked default, promoter is null and a null promoter id goes to
            // Initialize.
            var promoter = promoters.Promoters.FirstOrDefault(p => p.IsDefault);

            //  Initialize the general event import service.
            var generalEventImportService = new GeneralEventImportService(_timingServiceClient, _logger);
            // A new import service is created per request. Initialize returns the settings whose
            // ImportId the client later sends back to /createGeneralEvent to resume this import.
            var settings = await generalEventImportService.Initialize(externalEventBookingId, promoter?.PromoterId, externalEventDate, templateId);
            // Tracks, classes and championships are reduced to ids, codes and names. Each class
            // lists only its sub-class codes, and each championship exposes its class as classId.
            return Ok(new
            {
                Settings = new
                {
                    importId = settings.ImportId,
                    settings.TemplateId,
                    settings.PromoterId,
                    settings.EventName,
                    settings.TrackId,
                    settings.ChampRoundNumber,
                    settings.NumberOfCompetitors,
                    settings.ClassSettings,
                    tracks = settings.Tracks.Select(t => new { t.TrackId, t.Code, t.Name }),
                    classes = settings.Classes.Select(c => new
                    {
                        c.RaceClassId,
                        c.Code,
                        c.Name,
                        subClasses = c.SubClasses.Select(sc => sc.Code)
                    }),
                    championships = settings.Championships.Select(c => new { c.ChampionshipId, c.ChampionshipName, classId = c.RaceClass.RaceClassId }),
                    settings.DefaultKartAssignmentType,
                    settings.IsChampEvent,
                    settings.ShowNumberOfCompetitorsPanel,
                    settings.ShowRaceClassesPanel,
                    settings.ShowChampsPanel,
                    settings.ImportDrivers,
                    settings.ShowSubClass,
                    settings.ShowGroup,
                    settings.ShowChamp,
                    settings.ShowTracksPanel,
                    settings.ShowCompetitorGroups,
                    settings.CompetitorGroups
                }
            });
        }

        //  Create
        public class CreateGeneralEventArgs
        {
            /// <summary>
            /// Body of /createGeneralEvent.
            /// </summary>
            public int PromoterId { get; set; }
            public int TemplateId { get; set; }
            /// <summary>
            /// Decides the create path: non-null resumes the import started by
            /// /generalEventSettings, while null builds the event from the template given by
            /// TemplateId.
            /// </summary>
            public Guid? ImportId { get; set; }
            public KartAssignmentType DefaultKartAssignmentType { get; set; }
            public string EventName { get; set; }
            public int TrackId { get; set; }
            public bool ImportDrivers { get; set; }
            public int? ChampRoundNumber { get; set; }
            public int NumberOfCompetitors { get; set; }
            /// <summary>
            /// ClassSettings and CompetitorGroups are projected unconditionally in
            /// CreateGeneralEvent, so the body is expected to supply both, possibly as empty
            /// arrays.
            /// </summary>
            public GeneralEventClassSetting[] ClassSettings { get; set; }
            public CompetitorGroup[] CompetitorGroups { get; set; }

        }
        /// <summary>
        /// One class row from the general event form; each row becomes a ClassSetting keyed by its
        /// Id.
        /// </summary>
        public class GeneralEventClassSetting
        {
            public Guid Id { get; set; }
            public string GroupName { get; set; }
            /// <summary>
            /// On the template path, rows with a null class are dropped from the event's class
            /// list.
            /// </summary>
            public int? RaceClassId { get; set; }
            /// <summary>
            /// On the template path, only values above zero count as a championship.
            /// </summary>
            public int ChampionshipId { get; set; }
            public string SubClass { get; set; }
        }

        /// <summary>
        /// Same flow as the general settings endpoint, but uses the grand prix import service,
        /// which is built without a logger.
        /// </summary>
        [HttpGet("/grandPrixEventSettings")]
        public async Task<IActionResult> GetGrandPrixTemplateSettings([FromQuery] int templateId, [FromQuery] string externalEventBookingId, [FromQuery] DateTime externalEventDate)
        {
            //  First, find the default promoter.
            var promoters = await _timingServiceClient.GetPromoters();
            // A null promoter again yields a null promoter id for Initialize.
            var promoter = promoters.Promoters.FirstOrDefault(p => p.IsDefault);

            //  Initialize the grand prix event import service.
            var grandPrixEventImportService = new GrandPrixEventImportService(_timingServiceClient);
            // A new service instance per request; settings come back with the lists and values
            // used to fill the grand prix form.
            var settings = await grandPrixEventImportService.Initialize(externalEventBookingId, promoter?.PromoterId, externalEventDate, templateId);
            // Flattens the settings for the form. The start time becomes a whole number of
            // milliseconds, so 14:30 gives 14.5 × 3,600,000 = 52,200,000. Each duration is sent as
            // its EditValue, or an empty string when unset. isPracticeRequired is true exactly
            // when a practice duration exists. A championship without a race class gets a null
            // classId instead of failing.
            return Ok(new
            {
                Settings = new
                {
                    settings.ExternalEventBookingId,
                    settings.EventImportId,
                    settings.EventName,
                    settings.EventDate,
                    TotalMilliseconds = (long)settings.EventStartTime.TotalMilliseconds,
                    settings.NumberOfDrivers,
                    settings.SelectedTrackId,
                    settings.SelectedClassId,
                    settings.SelectedNumberDisplayOption,
                    settings.SelectedHeatPointsId,
                    settings.SelectedKartAssignment,
                    isPracticeRequired = settings.PracticeDuration != null,
                    settings.MaxPerPractice,
                    practiceDuration = settings.PracticeDuration?.EditValue ?? "",
                    settings.NumHeatResults,
                    settings.NumHeatCompetitorResults,
                    settings.NumHeatGrids,
                    settings.NumFinalResults,
                    settings.NumFinalGrids,
                    settings.NumFinalCompetitorResults,
                    settings.PublishResults,
                    settings.UseSameKartForWholeEvent,
                    settings.HeatsPerDriver,
                    settings.MaxPerHeat,
                    heatDuration = settings.HeatDuration?.EditValue ?? "",
                    settings.NumberOfQuarterFinals,
                    settings.MaxPerQuarterFinal,
                    quarterFinalDuration = settings.QuarterFinalDuration?.EditValue ?? "",
                    settings.NumberOfSemiFinals,
                    settings.MaxPerSemiFinal,
                    semiFinalDuration = settings.SemiFinalDuration?.EditValue ?? "",
                    settings.NumberOfFinals,
                    settings.MaxPerFinal,
                    finalDuration = settings.FinalDuration?.EditValue ?? "",
                    settings.FinalGridCalculationType,
                    tracks = settings.Tracks,
                    classes = settings.Classes,
                    championships = settings.Championships.Select(c => new
                    {
                        c.ChampionshipId,
                        c.ChampionshipName,
                        classId = c.RaceClass?.RaceClassId
                    }).ToArray(),
                    settings.ShowClassSelection,
                    heatPoints = settings.HeatPoints.Select(ps => new { ps.PointSchemeId, ps.PointSchemeName }),
                    settings.Error
                }
            });
        }

        /// <summary>
        /// Settings are looked up by templateId alone and returned unchanged.
        /// </summary>
        [HttpGet("/arriveAndDriveEventSettings")]
        public async Task<IActionResult> GetArriveAndDriveTemplateSettings([FromQuery] int templateId, [FromQuery] string externalEventBookingId, [FromQuery] DateTime externalEventDate)
        {
            var response = await _timingServiceClient.Import.GetArriveAndDriveSettings(templateId);
            return Ok(new
            {
                response.Settings
            });
        }

        /// <summary>
        /// Builds a general event, either by resuming an import or from a template, and returns the
        /// new event id.
        /// </summary>
        [HttpPost("/createGeneralEvent")]
        public async Task<IActionResult> CreateGeneralEvent([FromBody]CreateGeneralEventArgs settings)
        {
            // Class settings and competitor groups are converted first because both paths use
            // them.
            var clsSettings = settings.ClassSettings.Select(s => new ClassSetting(s.Id) { RaceClassId = s.RaceClassId, ChampionshipId = s.ChampionshipId, SubClass = s.SubClass, GroupName = s.GroupName }).ToList();
            var competitorGroups = settings.CompetitorGroups.Select(g => new CompetitorGroupTemplateInfo
            {
                Code = g.Code,
                Name = g.Name
            }).ToArray();

            // A non-null ImportId means /generalEventSettings already started an import for this
            // event.
            if (settings.ImportId != null)
            {
                //  There is an import id, so resume the import.

                var service = new GeneralEventImportService(_timingServiceClient, _logger);

                //  Resume the import to get an import result.
                var result = await service.Resume(settings.PromoterId, settings.TemplateId, settings.ImportId.Value, settings.DefaultKartAssignmentType);
                // Resume returns a tuple whose first item is the template arguments and whose
                // second is the import result; both are needed by CreateEvent.
                var templateArgs = result.Item1;
                var importResult = result.Item2;

                // The form values are passed separately, so the event uses the request's name,
                // track, counts, classes and groups rather than the stored import defaults.
                var createResult = await service.CreateEvent(templateArgs, importResult, settings.EventName, settings.TrackId, settings.ImportDrivers, settings.ChampRoundNumber, settings.NumberOfCompetitors, clsSettings, competitorGroups);

                // The tuple holds a success flag, the new event id and an error message, in that
                // order.
                if (createResult.Item1)
                {
                    return Ok(new
                    {
                        newEventId = createResult.Item2
                    });
                }
                else
                {
                    // Unlike most actions here, a failure is returned as a 400 with the message
                    // instead of being thrown.
                    return BadRequest(new
                    {
                        error = createResult.Item3
                    });
                }
            }
            else
            {
                //  No import, so use a template.
                var response = await _timingServiceClient.Templates.GetEventTemplates(false);
                // The template is matched by id within the same list /templates returns; an
                // unknown id leaves template null.
                var template = response.Templates.FirstOrDefault(t => t.Id == settings.TemplateId);
                if (template != null)
                {
                    //  Parse the template
                    var p = TemplateParser.DeserializeTemplateParameters(template.TemplateParameters, _logger);
                    // Parameters are deserialized from the template's stored text and then parsed
                    // together with the chosen kart assignment type into TemplateArgs.
                    var parsed = TemplateParser.ParseTemplate(template.Id, template.Name, p, settings.DefaultKartAssignmentType);
                    var args = parsed.TemplateArgs;
                    // The template's own arguments are overwritten with the request's promoter,
                    // classes, championships, round, competitor count, groups and track before the
                    // event is created.
                    args.PromoterId = settings.PromoterId;
                    // Class and championship ids are taken independently from the same rows. For
                    // example, rows {class 3, champ 0}, {class null, champ 7} and {class 5, champ
                    // 7} give RaceClassIds [3,5] and ChampionshipIds [7,7], because duplicates are
                    // kept.
                    args.RaceClassIds = clsSettings.Where(cs => cs.RaceClassId != null).Select(cd => cd.RaceClassId.Value).ToArray();
                    args.ChampionshipIds = clsSettings.Where(cs => cs.ChampionshipId > 0).Select(cs => cs.ChampionshipId).ToArray();
                    args.ChampRound = settings.ChampRoundNumber;
                    args.NumberOfCompetitors = settings.NumberOfCompetitors;
                    args.CompetitorGroups = competitorGroups.ToArray();
                    args.TrackId = settings.TrackId;

                    // The third argument is passed as null.
                    var r = await _timingServiceClient.CreateEvent(settings.EventName, args, null);
                    if (r.Success)
                    {
                        return Ok(new
                        {
                            newEventId = r.NewEventId
                        });
                    }
                    else
                    {
                        // The service error is returned under its own property name, while the
                        // resume path uses an error property.
                        return BadRequest(new
                        {
                            r.Error
                        });
                    }
                }
                else
                {
                    // The template id matched nothing in the list, so a 400 with an empty error
                    // field is returned.
                    return BadRequest(new
                    {
                        error = ""
                    });
                }
            }
        }

        /// <summary>
        /// The body binds directly to the grand prix settings type, which is handed whole to the
        /// import service.
        /// </summary>
        [HttpPost("/createGrandPrixEvent")]
        public async Task<IActionResult> CreateGrandPrixEvent([FromBody]GrandPrixEventCoreSettings settings)
        {
            var importService = new GrandPrixEventImportService(_timingServiceClient);

            var result = await importService.CreateEvent(settings);

            // The result tuple has the same shape as in the general create path, but failure here
            // is thrown rather than returned as a 400.
            if (result.Item1)
            {
                return Ok(new
                {
                    newEventId = result.Item2
                });
            }
            else
            {
                throw new Exception(result.Item3);
            }
        }

        /// <summary>
        /// Creates an arrive-and-drive event from the settings the form posts back.
        /// </summary>
        [HttpPost("/createArriveAndDriveEvent")]
        public async Task<IActionResult> CreateArriveAndDriveEvent([FromBody]ArriveAndDriveSettings settings)
        {
            // DelayBetweenSessions and HideCompeitorAfter are read as seconds, so 90 becomes a
            // TimeSpan of 1 minute 30 seconds. One argument is fixed to null.
            var response = await _timingServiceClient.CreateArriveAndDrive(settings.SelectedTrackId, settings.SelectedRaceClassId, 
                settings.SelectedKartAssignmentType, settings.StartTime, settings.RunIndividualSessions, settings.RunDuration, TimeSpan.FromSeconds(settings.DelayBetweenSessions),
                TimeSpan.FromSeconds(settings.HideCompeitorAfter), settings.AutoPrintResult, settings.AutoPrintLaptimes, null, settings.PublishResultsToWeb);
            if (response.Success)
            {
                return Ok(new
                {
                    newEventId = response.NewEventId
                });
            }
            else
            {
                throw new Exception(response.Error);
            }
        }

        /// <summary>
        /// The event id comes from the body, not the route.
        /// </summary>
        [HttpPost("/reimport")]
        public async Task<IActionResult> ReImportCompetitors([FromBody]ReImportCompetitorsArgs args)
        {
            var response = await _timingServiceClient.Import.ReImportCompetitors(args.EventId);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        public class ReImportCompetitorsArgs
        {
            public int EventId { get; set; }
        }

        /// <summary>
        /// The service update needs every event field, so the current event is read first and most
        /// values are copied from it. Only name, code, listing, publishing flags and the qualifying
        /// threshold come from the request.
        /// </summary>
        [HttpPut("/event/{eventId}/update")]
        public async Task<IActionResult> UpdateEvent([FromRoute]int eventId, [FromBody]UpdateEventArgs args)
        {
            // If this lookup fails, nothing is written and its error is thrown.
            var eventResponse = await _timingServiceClient.FindEvent(eventId);
            if (eventResponse.Success)
            {
                var existingInfo = eventResponse.Event;

                //  currently have to preserve the event type, race classes and championships.

                var response = await _timingServiceClient.UpdateEvent(eventId, args.EventName, existingInfo.EventDate, existingInfo.EventEndDate, existingInfo.PromoterId,
                    existingInfo.TrackId, existingInfo.IsTeamEvent, args.PublishResults, args.EventCode,
                    existingInfo.KartAssignmentType, existingInfo.RetainKartAcrossSessions, existingInfo.UseTransponderMap, existingInfo.EventOfficials,
                    null, null, args.ShowInList, existingInfo.CompetitorType,
                    existingInfo.PrimaryTimingSource, existingInfo.NumberDisplayMode, null, args.PublishScheduledStartTimes, args.QualifyingSessionPercentageThreshold, args.PublishNotifications, args.PublishSessionRunningTime);
                // The write can fail separately after a successful read; that error is thrown too.
                if (response.Success)
                {
                    return Ok();
                }
                throw new Exception(response.Error);
            }
            throw new Exception(eventResponse.Error);
        }

        /// <summary>
        /// Uploads the event's results with its session ids split by type.
        /// </summary>
        [HttpPost("/uploadResults/{eventId}")]
        public async Task<IActionResult> UploadResults([FromRoute]int eventId, UploadResultsArgs args)
        {
            var eventSessionResult = await _timingServiceClient.GetEventSessionList(eventId);
            // Sessions are partitioned by list type; only Race and Qualifying entries are
            // uploaded, and any other type is left out of both arrays.
            var raceIds = eventSessionResult.Sessions.Where(s => s.Type == SessionListTypeInfo.Race).Select(s => s.Id).ToArray();
            var qualifyIds = eventSessionResult.Sessions.Where(s => s.Type == SessionListTypeInfo.Qualifying).Select(s => s.Id).ToArray();

            // A fresh Guid is generated on every call, so repeated uploads of the same event never
            // share this value.
            var response = await _timingServiceClient.UploadResult(eventId, args.EventDate, args.EventName, args.EventCode, raceIds, qualifyIds, args.ShowInList, Guid.NewGuid());
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// The requested groups are forwarded unchanged to heat grid generation for the route's
        /// event.
        /// </summary>
        [HttpPost("/event/{eventId}/generateHeatGrids")]
        public async Task<IActionResult> GenerateHeatGrids([FromRoute]int eventId, [FromBody]GenerateHeatGridsArgs args)
        {
            var response = await _timingServiceClient.GenerateHeatGrids(eventId, args.Groups);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        [HttpPost("/event/{eventId}/complete")]
        public async Task<IActionResult> CompleteEvent([FromRoute]int eventId)
        {
            // The second argument is fixed to false.
            var response = await _timingServiceClient.CompleteEvent(eventId, false);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        [HttpPost("/event/{eventId}/endTiming")]
        public async Task<IActionResult> EndTimingForEvent([FromRoute]int eventId, [FromBody]GenerateHeatGridsArgs args)
        {
            // Timing is ended for the route's event with the flag fixed to false.
            var response = await _timingServiceClient.EndTimingForEvent(eventId, false);
            if (response.Success)
            {
                return Ok();
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// Maps a session type code to a hex colour string for the session list. Each listed code
        /// has its own colour, while unknown codes and null fall to the default case, which returns
        /// the same colour as "M".
        /// </summary>
        private object GetSessionColour(string sessionTypeCode)
        {
            switch (sessionTypeCode)
            {
                case "P":
                    return "#cea539";
                case "Q":
                    return "#7F6E94";
                case "H":
                    return "#6BA5E7";
                case "PF":
                    return "#94BD4A";
                case "QF":
                    return "#423173";
                case "SF":
                    return "#2C4566";
                case "F":
                    return "#439D9A";
                case "R":
                    return "#306772";
                case "TT":
                    return "#AA4344";
                case "M":
                    return "#6E7E94";
                default:
                    return "#6E7E94";
            }
        }

        //  Create GrandPrix Event
        public class CreateGrandPrixEventArgs
        {

        }

        //  Event Updates
        public class UpdateEventCompetitorArgs
        {
            /// <summary>
            /// Body for the competitor update. Nullable fields are forwarded as given, so null
            /// reaches the service. GroupId and HideOnResults are non-nullable, so an omitted value
            /// arrives as 0 or false.
            /// </summary>
            public int EventCompetitorId { get; set; }
            public string Name { get; set; }
            public string ResultsNickname { get; set; }
            public string Number { get; set; }
            public string SubClass { get; set; }
            public int GroupId { get; set; }
            public int? PersonalTx { get; set; }
            public int? HireTx { get; set; }
            public bool? IsRacing { get; set; }
            public bool? IsNovice { get; set; }
            public bool? IsMember { get; set; }
            public bool HideOnResults { get; set; }
        }

        /// <summary>
        /// Body for adding a competitor. A null CompetitorId is forwarded as null, and an omitted
        /// GroupId arrives as 0.
        /// </summary>
        public class AddEventCompetitorArgs
        {
            public int RaceClassId { get; set; }
            public int? CompetitorId { get; set; }
            public string Name { get; set; }
            public string Number { get; set; }
            public string SubClass { get; set; }
            public int GroupId { get; set; }
            public int? PersonalTx { get; set; }
            public int? HireTx { get; set; }
            public bool? IsNovice { get; set; }
            public bool? IsMember { get; set; }
            public string ResultsNickname { get; set; }
            public bool HideOnResults { get; set; }
        }

        /// <summary>
        /// Competitor group from the general event form; only Code and Name are copied into
        /// CompetitorGroupTemplateInfo.
        /// </summary>
        public class CompetitorGroup
        {
            public string Code { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Body for adding a competitor to a session; the action takes the session from its route.
        /// </summary>
        public class AddCompetitorToSessionArgs
        {
            public int RaceClassId { get; set; }
            public string Name { get; set; }
            public int EventCompetitorId { get; set; }
            public int SessionId { get; set; }
        }

        /// <summary>
        /// Editable event fields for /event/{eventId}/update; every other event field is copied
        /// from the stored event.
        /// </summary>
        public class UpdateEventArgs
        {
            public string EventName { get; set; }
            public bool PublishResults { get; set; }
            public string EventCode { get; set; }
            public bool ShowInList { get; set; }
            public bool PublishScheduledStartTimes { get; set; }
            public bool PublishSessionRunningTime { get; set; }
            public bool PublishNotifications { get; set; }
            /// <summary>
            /// When the body omits this value, 101 is sent to the service.
            /// </summary>
            public double QualifyingSessionPercentageThreshold { get; set; } = 101;
        }

        /// <summary>
        /// Upload metadata; these values are sent in place of the stored event's date, name and
        /// code.
        /// </summary>
        public class UploadResultsArgs
        {
            public DateTime EventDate { get; set; }
            public string EventName { get; set; }
            public string EventCode { get; set; }
            public bool ShowInList { get; set; }
        }

        /// <summary>
        /// Group list for heat grid generation; the endTiming action also binds its body to this
        /// type.
        /// </summary>
        public class GenerateHeatGridsArgs
        {
            public CompetitorGroupInfo[] Groups { get; set; }
        }
    }
}

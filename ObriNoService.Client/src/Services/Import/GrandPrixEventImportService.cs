/*
 * Builds the starting settings for a new Grand Prix event and sends finished settings to the
 * timing service to create it. Initialize fills a GrandPrixEventSettings object in stages. First
 * it loads the lists of tracks, classes, championships and point schemes from the timing service
 * client. Next it sets defaults, then applies values from a JSON template string, and last applies
 * data from an external booking when a booking id is given. Each stage can overwrite the one
 * before. CreateEvent is a separate step: it packs a GrandPrixEventCoreSettings into practice,
 * heat and final groups, makes one CreateGrandPrix call and reports the outcome as a tuple.
 */
using ObriNo.Core;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObriNoService.Client.Services.Import
{
    /// <summary>
    /// Holds no state but the client, so one instance can serve repeated Initialize and CreateEvent
    /// calls.
    /// </summary>
    public class GrandPrixEventImportService
    {
        /// <summary>
        /// Every list, template, booking and create request goes through this client.
        /// </summary>
        private readonly ITimingServiceClient _timingServiceClient;

        public GrandPrixEventImportService(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
        }

        /// <summary>
        /// Resolves a template id to its parameter text and continues in the string overload. A
        /// failed template request throws. An id with no match passes null, so only the defaults
        /// are used. For example, templateId 7 when the list holds ids 1 and 2 gives a settings
        /// object with no template values.
        /// </summary>
        public async Task<GrandPrixEventSettings> Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId)
        {
            GetEventTemplatesArgs.Response templatesRsp = await _timingServiceClient.Templates.GetEventTemplates(false);

            if (!templatesRsp.Success)
            {
                throw new Exception("Error loading template - " + templatesRsp.Error);
            }

            // FirstOrDefault yields null when no template has the id, and the ?. on the next call
            // turns that into a null template string.
            EventTemplateInfo template = templatesRsp.Templates.FirstOrDefault(t => { return t.Id == templateId; });

            return await Initialize(externalEventBookingId, promoterId, externalEventDate, template?.TemplateParameters);
        }

        /// <summary>
        /// The order of stages matters. Lists are loaded before the template is read so that
        /// template ids can be checked against them. The booking is applied last, so its name,
        /// date, time, driver count and track win over the template. A list request that reports
        /// Success false leaves that list empty rather than stopping the method.
        /// </summary>
        public async Task<GrandPrixEventSettings> Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, string template)
        {
            GrandPrixEventSettings result = new GrandPrixEventSettings();
            result.Tracks = new List<TrackInfo>();
            // 0 means no track chosen. It stays 0 unless exactly one track exists, the template
            // names a listed track, or a booking is loaded.
            result.SelectedTrackId = 0;

            result.Classes = new List<RaceClassInfo>();
            result.SelectedClassId = 0;

            // -1 marks that no championship and no round are chosen.
            result.SelectedChampionshipId = -1;
            result.ChampionshipRoundNumber = -1;
            result.ShowClassSelection = false;
            result.Championships = new List<ChampionshipInfo>();

            result.HeatPoints = new List<PointSchemeInfo>();
            result.SelectedHeatPointsId = 0;

            var rspTracks = await _timingServiceClient.GetTracks(false);
            if (rspTracks.Success)
            {
                result.Tracks.AddRange(rspTracks.Tracks);
                // A track is picked automatically only when exactly one exists. With two or more
                // the choice is left open at 0.
                if (result.Tracks.Count == 1)
                {
                    result.SelectedTrackId = result.Tracks.Select(t => { return t.TrackId; }).First();
                }
            }

            var rspClasses = await _timingServiceClient.GetRaceClasses(false);
            if (rspClasses.Success)
            {
                result.Classes.AddRange(rspClasses.Classes);
                // The first class is preselected. FirstOrDefault gives 0 for an empty list. Class
                // selection is shown only when the class request succeeded, though a template
                // class may hide it again later.
                result.SelectedClassId = result.Classes.Select(c => { return c.RaceClassId; }).FirstOrDefault();
                result.ShowClassSelection = true;
            }

            var rspChamps = await _timingServiceClient.GetChampionships(false);
            if (rspChamps.Success)
            {
                result.Championships.AddRange(rspChamps.Championships);
            }

            var rspPnt = await _timingServiceClient.GetPointSchemes(false);
            if (rspPnt.Success)
            {
                result.HeatPoints.AddRange(rspPnt.PointSchemes);
            }

            // Sits outside the success check, so it also runs when the request failed, and then
            // yields 0 from the empty list.
            result.SelectedHeatPointsId = result.HeatPoints.Select(p => { return p.PointSchemeId; }).FirstOrDefault();

            result.EventName = "";
            result.EventDate = DateTime.Today;
            result.EventStartTime = DateTime.Now.RoundUp(5).TimeOfDay;
            result.NumberOfDrivers = 0;

            var rspPromoters = await _timingServiceClient.GetPromoters();
            // A failed request or a missing default promoter leaves SelectedKartAssignment at
            // whatever the new settings object started with.
            var thisPromoter = rspPromoters.Success ? rspPromoters.Promoters.FirstOrDefault(p => { return p.IsDefault; }) : null;
            if (thisPromoter != null)
            {
                result.SelectedKartAssignment = thisPromoter.DefaultKartAssignmentType;
            }

            var rspKarts = await _timingServiceClient.GetKarts(false, false);
            // KartNumber numbering is chosen only when the server lists at least one kart. If the
            // request fails or returns none, numbers are assigned.
            result.SelectedNumberDisplayOption = rspKarts.Success && rspKarts.Karts.Any() ? NumberDisplayMode.KartNumber : NumberDisplayMode.CompetitorNumber;

            // Print counts for result and grid sheets. A template with heats or finals sections
            // overwrites all of them in its section.
            result.NumHeatResults = 1;
            result.NumHeatCompetitorResults = 0;
            result.NumHeatGrids = 0;
            result.NumFinalResults = 1;
            result.NumFinalGrids = 1;
            result.NumFinalCompetitorResults = 1;
            result.PublishResults = false;

            // JSON is parsed into an ExpandoObject, and Dynamic.SetupHelpers is run on it before
            // it is read. Errors in parsing or setup are swallowed, leaving the defaults above.
            // Errors inside SetValuesFromTemplate are caught there instead.
            if (template != null)
            {
                try
                {
                    dynamic t = JsonConvert.DeserializeObject<ExpandoObject>(template, new ExpandoObjectConverter());

                    if (t != null)
                    {
                        Dynamic.SetupHelpers(t);
                        SetValuesFromTemplate(t, result);
                    }
                }
                catch (Exception ex)
                {
                    // ignore - for some reason whatever we did - didn't work.
                }
            }

            result.ExternalEventBookingId = externalEventBookingId;
            result.Booking = null;
            result.Error = null;

            // Booking import runs only for a non-blank id other than "0". A null promoterId is
            // sent as 0.
            if (!string.IsNullOrWhiteSpace(externalEventBookingId) && externalEventBookingId != "0")
            {
                try
                {
                    var initResult = await _timingServiceClient.Import.LoadEvent(promoterId ?? 0, externalEventBookingId, externalEventDate);

                    if (initResult.Success)
                    {
                        result.Booking = initResult.Event;
                        result.EventImportId = initResult.Event.ImportId;
                        result.EventName = initResult.Event.EventName;
                        result.EventDate = initResult.Event.EventDate;
                        result.EventStartTime = initResult.Event.StartTime;
                        result.NumberOfDrivers = initResult.Event.BookedCompetitors;
                        // Puts the booking's track first and falls back to the first listed track,
                        // or to 0 when there are no tracks. For example, with tracks 3 and 5,
                        // booking track 5 gives 5, and booking track 9 gives 3.
                        result.SelectedTrackId = result.Tracks.Where(t => t.TrackId == initResult.Event.TrackId).Concat(result.Tracks.Take(1)).Select(t => t.TrackId).FirstOrDefault();
                    }
                    else
                    {
                        // An unsuccessful load is reported through Error while the template and
                        // default values stay. An exception from the load is swallowed and leaves
                        // Error null.
                        result.Error = "Error importing event - " + initResult.Error;
                    }
                }
                catch (Exception ex)
                {
                    // no movement.
                }
            }

            return result;
        }

        /// <summary>
        /// Any exception while building the groups or calling the service becomes (false, 0,
        /// message), so callers only need to check the tuple.
        /// </summary>
        public async Task<(bool success, int eventId, string error)> CreateEvent(GrandPrixEventCoreSettings settings)
        {
            try
            {
                var practiceSettings = new GrandPrixPracticeSettings()
                {
                    MaxPerPractice = settings.MaxPerPractice,
                    Settings = new SessionSettingsInfo()
                    {
                        Duration = settings?.PracticeDuration?.EditValue ?? ""
                    }
                };

                var heatSettings = new GrandPrixHeatSettings()
                {
                    MaxOnGrid = settings.MaxPerHeat,
                    HeatsPerDriver = settings.HeatsPerDriver,
                    HeatPointsId = settings.SelectedHeatPointsId,
                    ChampPointsId = settings.HeatChampPointsId,
                    Settings = new SessionSettingsInfo()
                    {
                        Duration = settings.HeatDuration.EditValue,
                        ResultSheetsToprint = settings.NumHeatResults,
                        GridSheetsToPrint = settings.NumHeatGrids,
                        CompetitorResultsToPrint = settings.NumHeatCompetitorResults
                    }
                };

                var finalSettings = new GrandPrixFinalSettings()
                {
                    NumberOfQuarterFinals = settings.NumberOfQuarterFinals,
                    MaxPerQuarterFinal = settings.MaxPerQuarterFinal,
                    QuarterFinalDuration = settings.NumberOfQuarterFinals > 0 ? settings.QuarterFinalDuration.EditValue : string.Empty,
                    QuarterFinalChampPointsId = settings.QuarterFinalChampPointsId,
                    NumberOfSemiFinals = settings.NumberOfSemiFinals,
                    MaxPerSemiFinal = settings.MaxPerSemiFinal,
                    SemiFinalDuration = settings.NumberOfSemiFinals > 0 ? settings.SemiFinalDuration.EditValue : string.Empty,
                    SemiFinalChampPointsId = settings.SemiFinalChampPointsId,
                    NumberOfFinals = settings.NumberOfFinals,
                    MaxPerFinal = settings.MaxPerFinal,
                    FinalDuration = settings.NumberOfFinals > 0 ? settings.FinalDuration.EditValue : string.Empty,
                    FinalGridCalculationType = settings.FinalGridCalculationType,
                    FinalChampPointsId = settings.FinalChampPointsId,
                    Settings = new SessionSettingsInfo()
                    {
                        ResultSheetsToprint = settings.NumFinalResults,
                        CompetitorResultsToPrint = settings.NumFinalCompetitorResults,
                        GridSheetsToPrint = settings.NumFinalGrids
                    }
                };

                // Joins the calendar day of EventDate with the start time of day. For example, any
                // time on a given day plus a 14:30 TimeSpan gives 14:30 on that day.
                var eventStartTime = settings.EventDate.Date.Add(settings.EventStartTime);

                var rsp = await _timingServiceClient.CreateGrandPrix(settings.EventName, eventStartTime, settings.SelectedTrackId, settings.SelectedClassId, settings.SelectedChampionshipId, settings.ChampionshipRoundNumber, settings.NumberOfDrivers,
                    settings.SelectedKartAssignment, settings.UseSameKartForWholeEvent, settings.SelectedNumberDisplayOption,
                    settings.UseTxMap, practiceSettings, heatSettings, finalSettings, settings.ExternalEventBookingId, settings.EventImportId, settings.PublishResults);

                // The server's success flag, new id and error text are passed through unchanged.
                return (rsp.Success, rsp.NewEventId, rsp.Error);
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        /// <summary>
        /// Copies template values onto the settings. Track, class and heat point ids are applied
        /// only when they match a loaded list entry. Enum values are applied only when the enum
        /// defines them. Counts, durations and championship point ids overwrite unconditionally.
        /// Any exception stops the copy, keeps the values already set and writes the message to
        /// Error.
        /// </summary>
        private void SetValuesFromTemplate(dynamic template, GrandPrixEventSettings settings)
        {
            if (template == null)
            {
                return;
            }

            try
            {
                // Overwrites the name even when the template has no eventName key, with whatever
                // GetStringValue returns for it.
                settings.EventName = template.GetStringValue("eventName");

                var trackId = template.GetIntValue("trackId");
                var track = settings.Tracks.FirstOrDefault(t => t.TrackId == trackId);

                if (track != null)
                {
                    settings.SelectedTrackId = track.TrackId;
                }

                // Enum.IsDefined throws when the value's type differs from the enum's underlying
                // type. Such a throw is caught below and recorded in Error.
                dynamic kartAssignment = template.GetByteValue("kartAssignment");
                if (Enum.IsDefined(typeof(KartAssignmentType), kartAssignment))
                {
                    settings.SelectedKartAssignment = (KartAssignmentType)kartAssignment;
                }

                // A class named in the template that is also in the loaded list both selects that
                // class and hides class selection. An unknown id changes nothing.
                if (template.HasValue("classId"))
                {
                    var clsId = template.GetIntValue("classId");
                    var cls = settings.Classes.FirstOrDefault(c => c.RaceClassId == clsId);
                    if (cls != null)
                    {
                        settings.SelectedClassId = cls.RaceClassId;
                        settings.ShowClassSelection = false;
                    }
                }

                dynamic numberDisplayOption = template.GetIntValue("numberDisplayOption");
                if (Enum.IsDefined(typeof(NumberDisplayMode), numberDisplayOption))
                {
                    settings.SelectedNumberDisplayOption = (NumberDisplayMode)numberDisplayOption;
                }

                // The HasValue check keeps the earlier value when the key is absent, instead of
                // taking the helper's result for a missing key.
                if (template.HasValue("useTxMap"))
                {
                    settings.UseTxMap = template.GetBoolValue("useTxMap");
                }

                // The OR means a template can switch same-kart mode on but never off.
                settings.UseSameKartForWholeEvent = settings.UseSameKartForWholeEvent || template.GetBoolValue("useSameKart");

                if (template.HasValue("publish"))
                {
                    settings.PublishResults = template.GetBoolValue("publish");
                }

                // Each nested section gets its own SetupHelpers call before its helper methods are
                // used.
                dynamic practice = template.GetValue("practice");
                if (practice != null)
                {
                    Dynamic.SetupHelpers(practice);

                    settings.MaxPerPractice = practice.GetIntValue("maxPerPractice");
                    // "5m" is the fallback passed to GetDuration for a missing duration, as for
                    // every duration below.
                    settings.PracticeDuration = practice.GetDuration("duration", "5m");
                }

                dynamic heats = template.GetValue("heats");
                if (heats != null)
                {
                    Dynamic.SetupHelpers(heats);

                    settings.HeatsPerDriver = heats.GetIntValue("heatsPerDriver");
                    settings.MaxPerHeat = heats.GetIntValue("maxPerHeat");

                    // An id missing from the loaded point schemes keeps the default chosen in
                    // Initialize, the first listed scheme.
                    var ptsId = heats.GetIntValue("pointsId");
                    var pts = settings.HeatPoints.FirstOrDefault(x => x.PointSchemeId == ptsId);
                    if (pts != null)
                    {
                        settings.SelectedHeatPointsId = pts.PointSchemeId;
                    }

                    settings.HeatDuration = heats.GetDuration("duration", "5m");

                    settings.NumHeatResults = heats.GetIntValue("results");
                    settings.NumHeatCompetitorResults = heats.GetIntValue("competitorResults");
                    settings.NumHeatGrids = heats.GetIntValue("grids");

                    // Championship point ids are taken as given, with no check against any loaded
                    // list.
                    settings.HeatChampPointsId = heats.GetIntValue("heatChampPointsId");
                }

                dynamic finals = template.GetValue("finals");
                if (finals != null)
                {
                    Dynamic.SetupHelpers(finals);

                    settings.NumberOfQuarterFinals = finals.GetIntValue("numberOfQuarterFinals");
                    settings.MaxPerQuarterFinal = finals.GetIntValue("maxPerQuarterFinal");
                    settings.QuarterFinalDuration = finals.GetDuration("quarterFinalDuration", "5m");
                    settings.QuarterFinalChampPointsId = finals.GetIntValue("quarterFinalChampPointsId");

                    settings.NumberOfSemiFinals = finals.GetIntValue("numberOfSemiFinals");
                    settings.MaxPerSemiFinal = finals.GetIntValue("maxPerSemiFinal");
                    settings.SemiFinalDuration = finals.GetDuration("semiFinalDuration", "5m");
                    settings.SemiFinalChampPointsId = finals.GetIntValue("semiFinalChampPointsId");

                    settings.NumberOfFinals = finals.GetIntValue("numberOfFinals");
                    settings.MaxPerFinal = finals.GetIntValue("maxPerFinal");
                    settings.FinalDuration = finals.GetDuration("finalDuration", "5m");

                    settings.NumFinalResults = finals.GetIntValue("results");
                    settings.NumFinalCompetitorResults = finals.GetIntValue("competitorResults");
                    settings.NumFinalGrids = finals.GetIntValue("grids");

                    settings.FinalChampPointsId = finals.GetIntValue("finalChampPointsId");

                    // A value the enum does not define leaves FinalGridCalculationType unchanged.
                    dynamic finalGridCalculationType = finals.GetIntValue("finalGridCalculationType");
                    if (Enum.IsDefined(typeof(GrandPrixGridCalculationType), finalGridCalculationType))
                    {
                        settings.FinalGridCalculationType = (GrandPrixGridCalculationType)finalGridCalculationType;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is stored in Error, and any values assigned before the failure
                // remain on the settings.
                settings.Error = "Unable to prcess template. Error " + ex.Message;
            }
        }
    }
}

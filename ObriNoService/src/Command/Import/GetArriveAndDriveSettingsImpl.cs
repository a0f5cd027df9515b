/*
 * Builds the arrive-and-drive settings offered to a client. It loads every track and each
 * non-archived race class through an NHibernate session and starts from fixed defaults. If an
 * event template is found, its JSON parameters override those defaults. Track and class ids from
 * the template are used only when they match a loaded record. The response holds the track and
 * class lists, all kart assignment types, the chosen selections and the timing and output options,
 * and disposing the command also disposes the injected session.
 */
using System;
using System.Dynamic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;
using ArriveAndDriveSettings = ObriNoService.Contracts.Dto.Import.ArriveAndDriveSettings;

namespace ObriNoService.Command.Import
{
    public class GetArriveAndDriveSettingsImpl : CommandImplBase<GetArriveAndDriveSettingsArgs, GetArriveAndDriveSettingsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetArriveAndDriveSettingsImpl(ISession nhSession, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetArriveAndDriveSettingsArgs.Response Execute(GetArriveAndDriveSettingsArgs args)
        {
            // Get returns null when no template has this id, and then the defaults below are
            // returned unchanged.
            var template = _nhSession.Get<EventTemplate>(args.TemplateId);
            var allTracks = _nhSession.Query<Track>().ToList();
            // With no tracks this yields 0, and the same holds for the class id when no unarchived
            // class exists.
            var selectedTrackId = allTracks.Select(t => t.Id).FirstOrDefault();
            var allClasses = _nhSession.Query<RaceClass>().Where(c => !c.Archived).ToList();
            var selectedClassId = allClasses.Select(c => c.Id).FirstOrDefault();
            var selectedKartAssignmentType = KartAssignmentType.CommunalSwap;
            var now = DateTime.Now;
            // Seconds and fractions are dropped, so 14:37:52.6 becomes 14:37:00.
            var selectedStartTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            // Default values
            var runIndividualSessions = true;
            var runDuration = SessionDuration.WithTime(10.Minutes());
            var delay = 90;
            var hideCompetitorAfter = 120;

            var printResult = false;
            var printLaptimes = false;
            var publishResult = false;

            if (template != null)
            {
                var converter = new ExpandoObjectConverter();
                // The ExpandoObjectConverter turns nested JSON objects into expandos too, and a
                // JSON literal null gives null, which the next check skips.
                dynamic templateData = JsonConvert.DeserializeObject<ExpandoObject>(template.TemplateParameters, converter);
                if (templateData != null)
                {
                    // Called on the expando before any of the helper lookups such as HasValue and
                    // GetIntValue below.
                    Dynamic.SetupHelpers(templateData);

                    if (templateData.HasValue("trackId"))
                    {
                        // An id with no matching loaded track leaves the default first track
                        // selected.
                        var track = allTracks.FirstOrDefault(t => t.Id == templateData.GetIntValue("trackId"));
                        if (track != null)
                        {
                            selectedTrackId = track.Id;
                        }
                    }

                    if (templateData.HasValue("classId"))
                    {
                        var selectedClass = allClasses.FirstOrDefault(c => c.Id == templateData.GetIntValue("classId"));
                        if (selectedClass != null)
                        {
                            selectedClassId = selectedClass.Id;
                        }
                    }

                    // Unlike the print and publish flags, this is set without a HasValue check, so
                    // any non-true result replaces the default of true with false.
                    runIndividualSessions = templateData.GetBoolValue("runIndividualSessions") == true;
                    // A null result keeps the ten-minute default set earlier.
                    SessionDuration envDur = templateData.GetDuration("runDuration", "10m");
                    if (envDur != null)
                    {
                        runDuration = envDur;
                    }

                    var endRunAfter = templateData.GetIntValue("endRunAfter");
                    // A value of zero or less keeps the defaults of 90 and 120. A positive value,
                    // such as 60, sets both the delay between sessions and the hide time to 60.
                    if (endRunAfter > 0)
                    {
                        delay = endRunAfter;
                        hideCompetitorAfter = endRunAfter;
                    }

                    if (templateData.HasValue("printResult"))
                    {
                        printResult = templateData.GetBoolValue("printResult") == true;
                    }

                    if (templateData.HasValue("printLaptimes"))
                    {
                        printLaptimes = templateData.GetBoolValue("printLaptimes") == true;
                    }

                    if (templateData.HasValue("publishResultsToWeb"))
                    {
                        publishResult = templateData.GetBoolValue("publishResultsToWeb") == true;
                    }
                }
            }


            // Used to mark each class as a kart class, while the transponder map flag is set only
            // for classes that are not owner-driver and only when the timing settings enable it.
            var kartClasses = _nhSession.GetKartClasses();

            return Success(
                new GetArriveAndDriveSettingsArgs.Response
                {
                    Settings = new ArriveAndDriveSettings
                    {
                        Tracks = allTracks.Select(t => t.ToTrackInfo()).ToArray(),
                        SelectedTrackId = selectedTrackId,
                        Classes = allClasses.Select(c => c.ToRaceClassInfo(null, isKartClass: kartClasses.Contains(c.Id), useTransponderMap: c.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap)).ToArray(),
                        SelectedRaceClassId = selectedClassId,
                        KartAssignmentTypes = Enum.GetValues(typeof(KartAssignmentType)).OfType<KartAssignmentType>().ToArray(),
                        SelectedKartAssignmentType = selectedKartAssignmentType,
                        StartTime = selectedStartTime,
                        RunIndividualSessions = runIndividualSessions,
                        RunDuration = runDuration.EditValue,
                        DelayBetweenSessions = delay,
                        HideCompeitorAfter = hideCompetitorAfter,
                        AutoPrintResult = printResult,
                        AutoPrintLaptimes = printLaptimes,
                        PublishResultsToWeb = publishResult
                    }
                });
        }

        public override void Dispose()
        {
            // The session came in through the constructor but is disposed here, so it must not be
            // used once this command is disposed.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

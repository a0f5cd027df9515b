/*
 * Turns booking-system import data into contract DTOs for the import screens. ToImportEventInfo
 * merges an imported event with local-event state that the caller supplies.
 * ToImportEventDetailsInfo builds one RaceClassGroupInfo per imported class group. Each group's
 * track is chosen from the import track defaults, and the group then passes through ApplyDefaults
 * for format, practice type and heat settings. MapGroupType sets the grouping kind from the class
 * count and the imported group type text.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Integrations.Import;
using ObriNo.Core.Enums;

using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Extensions
{
    public static class ImportExtensions
    {
        public static ImportEventInfo ToImportEventInfo(
            this ImportEvent evt,
            bool hasBeenImported,
            int eventId,
            DateTime eventCreationDateTime,
            int competitorCount,
            DateTime? lastImport,
            DateTime? actualStartTime,
            EventStatus status,
            bool useTxMap,
            bool retainKartAcrossSessions,
            EventType importEventType,
            EventType? createdEventType,
            bool publishResults,
            string resultsEventCode,
            bool showInWebsiteEventList,
            bool isOwnerDriver)
        {
            // Key joins the external and local ids with an underscore, for example "ABC_42".
            // DateTime adds the imported time of day to the date part of evt.Date.
            return new ImportEventInfo
            {
                ExternalId = evt.ExternalId,
                ExternalRef = evt.ExternalRef,
                Key = $"{evt.ExternalId}_{eventId}",
                Name = evt.Name,
                DateTime = evt.Date.Date.Add(evt.Time), 
                Circuit = evt.Circuit,
                BookedEventType = evt.ImportEventType,
                TemplateName = evt.TemplateName,
                ImportEventType = importEventType,
                CreatedEventType = createdEventType,
                HasBeenImported = hasBeenImported,
                EventId = eventId,
                EventCreationDateTime = eventCreationDateTime,
                CompetitorCount = competitorCount,
                LastImportDateTime = lastImport,
                ActualStartTime = actualStartTime,
                Status = status,
                UseTxMap = useTxMap,
                RetainKartAcrossSessions = retainKartAcrossSessions,
                PublishResults = publishResults,
                ResultsEventCode = resultsEventCode,
                ShowInWebsiteEventList = showInWebsiteEventList,
                IsOwnerDriver = isOwnerDriver
            };
        }

        public static ImportEventDetailsInfo ToImportEventDetailsInfo(this ImportEventDetails evt, Track track, ImportDefaultInfo importDefaults)
        {
            // With no import defaults or no track defaults, a fresh ImportTrackDefaults with an
            // empty class-track map stands in, so later dictionary lookups never meet a null map.
            var trackDefaults = importDefaults?.TrackDefaults ?? new ImportTrackDefaults { ClassDefaultTracks = new Dictionary<string, int>() };
            // A given track wins. Without one, the default track is used only when defaults are
            // enabled, and a null default ends as 0, so 0 means no track chosen.
            var trackId = track?.Id ?? (trackDefaults.Enabled ? trackDefaults.DefaultTrackId : 0) ?? 0;

            // Results publishing starts switched on for every import, and a null ClassGroups
            // yields an empty array.
            var ied = new ImportEventDetailsInfo
            {
                ImportId = evt.ImportId,
                EventName = evt.EventName,
                EventDate = evt.EventDate.Date,
                StartTime = evt.EventDate.TimeOfDay,
                BookedCompetitors = evt.BookedCompetitors,
                RegisteredCompetitors = evt.RegisteredCompetitors,
                PublishResultsToWeb = true,
                TrackId = trackId,
                EnableClassTrackSelection = trackDefaults.Enabled,
                ClassGroups = evt.ClassGroups?.Select(g =>
                {
                    // The counter is declared per group, so Sequence restarts at 1 in each group
                    // and numbers its classes 1, 2, 3 in import order; null CompetitorGroups
                    // become an empty array, while Competitors is counted directly.
                    var seq = 1;
                    return ApplyDefaults(new RaceClassGroupInfo()
                    {
                        GroupId = Guid.NewGuid(),
                        Name = g.Name,
                        NubmerOfHeats = g.TotalHeats,
                        GroupType = MapGroupType(g),
                        TrackId = GetTrackIdForGroup(g),
                        ClassGrouping = g.Classes.Select(x => new GroupedClassInfo()
                        {
                            Id = x.Id,
                            ClsId = x.ClsId,
                            ExternalId = x.ExternalId,
                            ChampionshipId = x.ChampionshipId,
                            ClassCode = x.ClassCode,
                            FormattedClassCode = x.FormattedClassCode,
                            CompetitorGroups = x.CompetitorGroups?.Select(cg => new ImportCompetitorGroupInfo()
                            {
                                Code = cg.Code,
                                Name = cg.Name
                            }) ?? new ImportCompetitorGroupInfo[0],
                            ClassName = x.ClassName,
                            RaceClassId = x.RaceClass?.Id,
                            NumberOfCompetitors = x.Competitors.Count(),
                            HasGrids = g.HasGrids,
                            Sequence = seq++
                        }).ToArray()
                    }, importDefaults);
                }).ToArray() ?? new RaceClassGroupInfo[0],
                Warnings = evt.Warnings
            };


            return ied;
            // Returns null when track defaults are disabled. Otherwise the code of the group's
            // first class is looked up in the class map, falling back to DefaultTrackId. For
            // example, a first class mapped to track 7 gives 7, and a group with no classes looks
            // up "".
            int? GetTrackIdForGroup(ImportClassGroup grp)
            {
                if (!trackDefaults.Enabled) return null;
                var cls = grp.Classes.FirstOrDefault()?.ClassCode ?? "";
                return trackDefaults.ClassDefaultTracks.TryGetValue(cls, out var dtrk)
                    ? dtrk
                    : trackDefaults.DefaultTrackId;
            }
        }

        /// <summary>
        /// Changes the group in place and returns that same object; with null defaults the group
        /// comes back unchanged. The format comes from the first ClassFormats entry whose key
        /// matches any class code in the group, else from DefaultClassFormat. Any format other than
        /// Grid is treated as SessionList.
        /// </summary>
        static RaceClassGroupInfo ApplyDefaults(RaceClassGroupInfo clsGrp, ImportDefaultInfo importDefaults)
        {
            if (importDefaults != null)
            {
                var importFormat = importDefaults.ClassFormats.Where(x => clsGrp.ClassGrouping.Any(g => g.ClassCode == x.Key)).Select(x => x.Value).FirstOrDefault() ?? importDefaults.DefaultClassFormat;
                clsGrp.Format = importFormat.Format == ClassGroupFormatInfo.Grid ? ClassGroupFormatInfo.Grid : ClassGroupFormatInfo.SessionList;
                if (clsGrp.Format == ClassGroupFormatInfo.SessionList)
                {
                    var heatDefs = importDefaults.HeatSettings;
                    // Only strictly more competitors than the threshold gives running practice.
                    // With a threshold of 20, 24 competitors give Running and exactly 20 give
                    // TimeTrial.
                    clsGrp.PracticeType = clsGrp.NumberOfCompetitors > heatDefs.GroupPracticeThreshold ? ClassGroupPracticeType.Running : ClassGroupPracticeType.TimeTrial;
                    // The grid limit is the larger of the two thresholds; for example, 20 and 16
                    // give 20.
                    clsGrp.MaxOnGrid = Math.Max(heatDefs.GroupPracticeThreshold, heatDefs.BFinalThreshold);
                    clsGrp.FinalAutoQualifiers = heatDefs.AFinalAutoQualifiers;
                    clsGrp.NumberToPromote = heatDefs.NumberToPromoteFromB;
                    // A heat count of 0 from the import is replaced by the default heats per
                    // driver, and a non-zero imported count is kept.
                    if (clsGrp.NubmerOfHeats == 0)
                    {
                        clsGrp.NubmerOfHeats = heatDefs.HeatsPerDriver;
                    }
                }
                else
                {
                    // Grid-format groups take only the template id; the session-list settings
                    // above are left at their defaults.
                    clsGrp.Template = importFormat.TemplateId;
                }
            }
            return clsGrp;
        }


        /// <summary>
        /// A group with fewer than two classes is never grouped, whatever its type text. Otherwise
        /// only the exact, case-sensitive text "Split" gives a split group, and anything else gives
        /// a conventional group.
        /// </summary>
        private static GroupTypeInfo MapGroupType(ImportClassGroup grp)
        {
            if (grp.Classes.Length < 2) return GroupTypeInfo.NotGrouped;
            return grp.GroupType == "Split" ? GroupTypeInfo.SplitGroup : GroupTypeInfo.ConventionalGroup;
        }

    }
}

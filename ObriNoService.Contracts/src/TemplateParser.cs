/*
 * Turns a loosely typed JSON event template into the strongly typed settings used to set up an
 * event. DeserializeTemplateParameters reads camel-case JSON into EventTemplateArgs and never
 * returns null. ParseTemplate copies those args into a new EventTemplateParseResult, filling in
 * defaults for absent values, and hands grid settings, sessions and merges to ParseGridSettings,
 * GetTemplateSessions and GetTemplateMerges. Id fields typed as object are normalised to int
 * arrays by accepting a JSON array or a single integer (boxed as long), and for some session
 * fields a numeric string. All methods are static and share no state.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Dto.Template;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Contracts
{
    public static class TemplateParser
    {
        /// <summary>
        /// Returns a fresh empty EventTemplateArgs for null data, for JSON that deserializes to
        /// null, and on any exception. The failure is logged together with the raw text, so callers
        /// never receive null and never see the exception.
        /// </summary>
        public static EventTemplateArgs DeserializeTemplateParameters(string data, ILogger logger)
        {
            if (data != null)
            {
                try
                {
                    // The camel-case naming strategy maps keys such as eventName onto the
                    // PascalCase properties. The ?? covers input like the literal null, which
                    // Json.NET turns into a null object rather than an exception.
                    return JsonConvert.DeserializeObject<EventTemplateArgs>(
                               data,
                               new JsonSerializerSettings
                               {
                                   ContractResolver = new DefaultContractResolver
                                   {
                                       NamingStrategy = new CamelCaseNamingStrategy()
                                   }
                               }) ?? new EventTemplateArgs();
                }
                catch (Exception exception)
                {
                    logger.Error("Failed to deserialize template " + data, exception);
                }
            }

            return new EventTemplateArgs();
        }

        /// <summary>
        /// Builds the parse result from already deserialized args, with fallbacks for nullable
        /// values: ImportDrivers defaults to true, ChampEvent and CreateKarts to false. Settings
        /// are written into result.TemplateArgs rather than a separate object, so they travel back
        /// inside the returned result.
        /// </summary>
        public static EventTemplateParseResult ParseTemplate(
            int templateId,
            string templateName,
            EventTemplateArgs eventTemplate,
            KartAssignmentType defaultKartAssignmentType)
        {
            var result = new EventTemplateParseResult
                         {
                             TemplateId   = templateId,
                             TemplateName = templateName,
                             ImportDrivers = eventTemplate.ImportDrivers ?? true,
                             IsChampEvent = eventTemplate.ChampEvent ?? false,
                             CreateKarts  = eventTemplate.CreateKarts ?? false
                         };

            // template aliases result.TemplateArgs, so every assignment below changes the object
            // that the returned result holds.
            var template = result.TemplateArgs;
            template.TemplateId = templateId;
            template.TemplateName = templateName;
            template.ChampEvent = eventTemplate.ChampEvent ?? false;
            template.EventName = eventTemplate.EventName;
            // The event date and start time come from the local clock at call time, not from the
            // template. The start time goes through RoundUp(15), so two calls can produce
            // different times.
            template.EventDate = DateTime.Today;
            template.StartTime = DateTime.Now.RoundUp(15);
            // PromoterId is overwritten only when the template supplies one; otherwise the
            // TemplateArgs default stays.
            if (eventTemplate.PromoterId != null) template.PromoterId = eventTemplate.PromoterId.Value;

            // Setup class selection
            if (eventTemplate.ClassIds != null)
            {
                // ClassIds
                switch (eventTemplate.ClassIds)
                {
                    // ClassIds is untyped. A JSON array arrives as a JArray, which matches
                    // IEnumerable<object>. Each entry's text is parsed and non-integers are
                    // silently dropped, so [3, "7", "x"] yields {3, 7}.
                    case IEnumerable<object> list:
                        var classIds = new List<int>();
                        foreach (var item in list)
                        {
                            if (int.TryParse(item.ToString(), out var intItem))
                            {
                                classIds.Add(intItem);
                            }
                        }

                        template.RaceClassIds = classIds.ToArray();
                        break;
                    // A lone JSON integer is boxed as long and becomes a one-element array. Any
                    // other shape, including a bare string such as "5", falls to default and
                    // selects no classes.
                    case long classId:
                        template.RaceClassIds = new[] { (int)classId };
                        break;
                    default:
                        template.RaceClassIds = Array.Empty<int>();
                        break;
                }
            }
            else if (eventTemplate.ClassId != null)
            {
                // The single ClassId is consulted only when ClassIds is absent, so ClassIds wins
                // if both are given.
                template.RaceClassIds = new[] { eventTemplate.ClassId.Value };
            }
            else
            {
                template.RaceClassIds = Array.Empty<int>();
            }

            // Set championship selection
            if (eventTemplate.ChampionshipIds != null)
            {
                // Same normalisation as ClassIds, but with no single-id fallback. A missing or
                // unrecognised value leaves no championships selected.
                switch (eventTemplate.ChampionshipIds)
                {
                    case IEnumerable<object> list:
                        var champIds = new List<int>();
                        foreach (var item in list)
                        {
                            if (int.TryParse(item.ToString(), out var intItem))
                            {
                                champIds.Add(intItem);
                            }
                        }

                        template.ChampionshipIds = champIds.ToArray();
                        break;
                    case long champId:
                        template.ChampionshipIds = new[] { (int)champId };
                        break;
                    default:
                        template.ChampionshipIds = Array.Empty<int>();
                        break;
                }
            }
            else
            {
                template.ChampionshipIds = Array.Empty<int>();
            }

            if (eventTemplate.TrackId != null) template.TrackId = eventTemplate.TrackId;

            if (eventTemplate.KartAssignment != null)
            {
                template.KartAssignmentType = eventTemplate.KartAssignment.Value;
                // None in the template means "use the caller's default", so it is swapped for
                // defaultKartAssignmentType.
                if (template.KartAssignmentType == KartAssignmentType.None)
                {
                    template.KartAssignmentType = defaultKartAssignmentType;
                }
            }

            // UseSameKart, NumberDisplayMode and UseTxMap override the TemplateArgs defaults only
            // when present. Absent values leave whatever TemplateArgs already held.
            if (eventTemplate.UseSameKart != null)
            {
                template.RetainKartAcrossSessions = eventTemplate.UseSameKart.Value;
            }

            // Set the kart/driver number display mode
            if (eventTemplate.NumberDisplayMode != null)
            {
                template.NumberDisplayMode = eventTemplate.NumberDisplayMode.Value;
            }

            // Set the use transponder map option
            if (eventTemplate.UseTxMap != null)
            {
                template.UseTransponderMap = eventTemplate.UseTxMap.Value;
            }

            // Allocate kart nos flag - whether to add new karts and allocate numbers or just sync
            template.AllocateKartNumbers = eventTemplate.AllocateKartNumbers ?? false;

            // Populate creation settings if creating drivers/karts
            if (eventTemplate.CreateKarts.IsTrue())
            {
                // result.CreateKarts was already set from the same flag. The template copy is set
                // only when the flag is true, so a false or missing value keeps the TemplateArgs
                // default.
                template.CreateKarts = true;
                // NumberOfDrivers is copied as given, with no default applied when it is missing.
                template.NumberOfCompetitors = eventTemplate.NumberOfDrivers;
                // A null, empty or whitespace prefix falls back to "Driver": "  " gives "Driver",
                // while "Kart" is kept.
                template.CompetitorPrefix = !string.IsNullOrWhiteSpace(eventTemplate.CompetitorPrefix)
                                                ? eventTemplate.CompetitorPrefix
                                                : "Driver";
            }

            // A missing ImportDrivers means true, matching result.ImportDrivers, so drivers are
            // imported unless the template turns this off.
            template.ImportDrivers = eventTemplate.ImportDrivers != null
                    ? eventTemplate.ImportDrivers.Value
                    : true;

            // Populate results settings if automatically publishing results
            if (eventTemplate.Publish)
            {
                // PublishResults can only become true here. A ResultCodePrefix is kept only when
                // results are published and the prefix is not blank, so a prefix without Publish
                // is ignored.
                template.PublishResults = eventTemplate.Publish;
                if (!string.IsNullOrWhiteSpace(eventTemplate.ResultCodePrefix))
                {
                    template.ResultCodePrefix = eventTemplate.ResultCodePrefix;
                }
            }

            // Set show grid wizard
            if (eventTemplate.ShowGridWizard)
            {
                // ShowGridWizard, like Publish and Interleave, is only ever switched on here; a
                // false template value leaves the TemplateArgs default in place.
                template.ShowGridWizard = eventTemplate.ShowGridWizard;
            }

            // Set interleave
            if (eventTemplate.Interleave.IsTrue())
            {
                template.Interleave = eventTemplate.Interleave;
            }

            // Setup auto-grid settings
            EventTemplateGridSettings[] gridSettings = ParseGridSettings(eventTemplate.GridSettings);
            // Each grid setting maps one-to-one to a GridGenerationOptions, in order. With no grid
            // settings the array is empty, not null.
            template.GenerateGridsForGroups = gridSettings
                .Select(gs => new GridGenerationOptions
                              {
                                  GroupName = gs.GroupName,
                                  HeatsPerDriver = gs.HeatsPerDriver,
                                  MaxOnGrid = gs.MaxOnGrid,
                                  KeepGroupsTogether = gs.KeepGroupsTogether
                              }).ToArray();

            // Setup competitor groups
            template.CompetitorGroups = (eventTemplate.CompetitorGroups ?? Array.Empty<EventTemplateCompetitorGroup>()).Select(x => new CompetitorGroupTemplateInfo
                                                            {
                                                                Code = x.Code,
                                                                Name = x.Name,
                                                                MinCompetitorThreshold = x.MinCompetitorThreshold
                                                            }).ToArray();

            // GroupAssignment is copied as-is, including when it is null.
            template.GroupAssignment = eventTemplate.GroupAssignment;

            // Add session templates
            template.Sessions = GetTemplateSessions(eventTemplate.Sessions);

            // Add merge templates
            template.Merges = GetTemplateMerges(eventTemplate.Merges);

            return result;
        }

        /// <summary>
        /// Grid settings may be written as a JSON array or as a single object; a single object
        /// becomes a one-element array. Null or any scalar value gives an empty array.
        /// </summary>
        private static EventTemplateGridSettings[] ParseGridSettings(object gridSettings)
        {
            if (gridSettings is JArray array)
            {
                return array.ToObject<EventTemplateGridSettings[]>();
            }

            if (gridSettings is JObject jObject)
            {
                var value = jObject.ToObject<EventTemplateGridSettings>();
                return new[] { value };
            }

            return Array.Empty<EventTemplateGridSettings>();
        }

        /// <summary>
        /// Converts each session entry, in template order, to a SessionTemplateInfo; a null list
        /// gives an empty array. Missing copy counts become 0, and nullable flags are reduced to
        /// bools with IsTrue.
        /// </summary>
        private static SessionTemplateInfo[] GetTemplateSessions(EventTemplateSessions[] sessionSettings)
        {
            if (sessionSettings == null) return Array.Empty<SessionTemplateInfo>();

            var sessions = new List<SessionTemplateInfo>();

            foreach (var sessionTemplate in sessionSettings)
            {
                // Offset is in minutes: an Offset of 90 becomes a StartTimeOffset of 1 hour 30
                // minutes. A missing offset stays null rather than becoming zero.
                var session = new SessionTemplateInfo
                              {
                                  Name = sessionTemplate.Name,
                                  SessionTypeId = sessionTemplate.Type,
                                  Duration = sessionTemplate.Duration,
                                  ResultCopies = sessionTemplate.Results ?? 0,
                                  GridCopies = sessionTemplate.Grids ?? 0,
                                  CompetitorResultCopies = sessionTemplate.CompetitorResults ?? 0,
                                  SplitPointsByClass = sessionTemplate.SplitPointsByClass.IsTrue(),
                                  SplitGridPointsByClass = sessionTemplate.SplitGridPointsByClass.IsTrue(),
                                  SeparateResultsByClass = sessionTemplate.SeparateResultsByClass.IsTrue(),
                                  CompetitorGroupCode = sessionTemplate.CompetitorGroupCode,
                                  CompetitorGroupIndex = sessionTemplate.CompetitorGroupIndex,
                                  ChampSessionTypeId = sessionTemplate.ChampSessionTypeId,
                                  HeatGridNumber = sessionTemplate.HeatGridNumber,
                                  StartTimeOffset = sessionTemplate.Offset == null
                                      ? (TimeSpan?)null
                                      : TimeSpan.FromMinutes(sessionTemplate.Offset.Value),
                                  StartDayOffset = sessionTemplate.DayOffset,
                                  MinGroups = sessionTemplate.MinGroups,
                                  TrackId = sessionTemplate.TrackId,
                                  MinCompetitorsThreshold = sessionTemplate.MinCompetitorsThreshold,
                                  HideUnknownTxpOnResult = sessionTemplate.HideUnknownTxp.IsTrue(),
                                  NumberOfLapsToCountForAverageLapTime = sessionTemplate.NumberOfLapsToCountForAverageLapTime,
                                  ResultTiebreak1Id = sessionTemplate.ResultTiebreak1,
                                  ResultTiebreak2Id = sessionTemplate.ResultTiebreak2,
                                  ResultTiebreak3Id = sessionTemplate.ResultTiebreak3,
                              };

                // Sequence and Skip are copied only when present, so absent values keep the
                // SessionTemplateInfo defaults.
                if (sessionTemplate.Sequence != null)
                {
                    session.Sequence = sessionTemplate.Sequence;
                }

                // Promote is read only for repecharge sessions. Without a non-blank Repecharge
                // value, any Promote in the template is ignored.
                if (!string.IsNullOrWhiteSpace(sessionTemplate.Repecharge))
                {
                    session.Repecharge = sessionTemplate.Repecharge;

                    if (sessionTemplate.Promote != null)
                    {
                        session.Promote = sessionTemplate.Promote.Value;
                    }
                }

                if (sessionTemplate.AutoQualifiers != null)
                {
                    session.AutoQualifiers = sessionTemplate.AutoQualifiers.Value;
                }

                if (sessionTemplate.Skip != null)
                {
                    session.Skip = sessionTemplate.Skip;
                }

                // The template's Key field becomes GridKey. A blank key is skipped and the default
                // is kept.
                if (!string.IsNullOrWhiteSpace(sessionTemplate.Key))
                {
                    session.GridKey = sessionTemplate.Key;
                }

                if (!string.IsNullOrWhiteSpace(sessionTemplate.Group))
                {
                    session.Group = sessionTemplate.Group;
                }

                // Points scheme ids accept an array, a single integer or a numeric string, so "12"
                // gives {12}. Unlike ClassIds, strings are parsed here.
                if (sessionTemplate.PointsSchemeId != null)
                {
                    switch (sessionTemplate.PointsSchemeId)
                    {
                        case IEnumerable<object> list:
                            var schemeIds = new List<int>();
                            foreach (var item in list)
                            {
                                if (int.TryParse(item.ToString(), out var intItem))
                                {
                                    schemeIds.Add(intItem);
                                }
                            }

                            session.PointsSchemeIds = schemeIds.ToArray();
                            break;
                        case long schemeId:
                            session.PointsSchemeIds = new[] { (int)schemeId };
                            break;
                        case string strId:
                            // A non-numeric string assigns nothing, so PointsSchemeIds keeps
                            // whatever value it had after construction.
                            if (int.TryParse(strId, out var intId))
                            {
                                session.PointsSchemeIds = new[] { intId };
                            }

                            break;
                        default:
                            session.PointsSchemeIds = Array.Empty<int>();
                            break;
                    }
                }
                else
                {
                    session.PointsSchemeIds = Array.Empty<int>();
                }

                if (sessionTemplate.ChampPointsId != null)
                {
                    // Accepts the same three shapes as PointsSchemeId and writes the result to
                    // ChampPointsSchemeIds.
                    switch (sessionTemplate.ChampPointsId)
                    {
                        case IEnumerable<object> list:
                            var schemeIds = new List<int>();
                            foreach (var item in list)
                            {
                                if (int.TryParse(item.ToString(), out var intItem))
                                {
                                    schemeIds.Add(intItem);
                                }
                            }

                            session.ChampPointsSchemeIds = schemeIds.ToArray();
                            break;
                        case long schemeId:
                            session.ChampPointsSchemeIds = new[] { (int)schemeId };
                            break;
                        case string strId:
                            if (int.TryParse(strId, out var intId))
                            {
                                session.ChampPointsSchemeIds = new[] { intId };
                            }

                            break;
                        default:
                            session.ChampPointsSchemeIds = Array.Empty<int>();
                            break;
                    }
                }
                else
                {
                    session.ChampPointsSchemeIds = Array.Empty<int>();
                }

                var grid = sessionTemplate.Grid;
                // A grid is built only for a positive grid type. With a null, zero or negative
                // type, session.Grid is not set, and every grid option below, MergeGroups
                // included, is ignored.
                if (grid != null && grid.Type != null && grid.Type > 0)
                {
                    session.Grid = new SessionTemplateGrid
                                   {
                                       GridTypeId      = grid.Type,
                                       TiebreakId      = grid.Tiebreak,
                                       SplitGridByClass = grid.SplitGridByClass
                                   };

                    if (grid.GroupName != null)
                    {
                        // Group names take either an array, whose entries are converted with
                        // ToString, or a single string, so "A" gives {"A"}. A bare number gives an
                        // empty array.
                        switch (grid.GroupName)
                        {
                            case IEnumerable<object> list:
                                session.Grid.GroupNames = list.Select(g => g.ToString()).ToArray();
                                break;
                            case string str:
                                session.Grid.GroupNames = new[] { str };
                                break;
                            default:
                                session.Grid.GroupNames = Array.Empty<string>();
                                break;
                        }
                    }

                    // Each reverse option overrides the grid default only when the template
                    // supplies it.
                    if (grid.Reverse != null)
                    {
                        session.Grid.Reverse = grid.Reverse.Value;
                    }

                    if (grid.ReverseTop != null)
                    {
                        session.Grid.ReverseTop = grid.ReverseTop.Value;
                    }

                    if (grid.ReverseDnf != null)
                    {
                        session.Grid.ReverseDnf = grid.ReverseDnf.Value;
                    }

                    if (grid.ReverseDns != null)
                    {
                        session.Grid.ReverseDns = grid.ReverseDns.Value;
                    }

                    if (grid.ReverseDsq != null)
                    {
                        session.Grid.ReverseDsq = grid.ReverseDsq.Value;
                    }

                    // SelectNthOffset is copied only together with SelectNthDrivers, so an offset
                    // without a driver count is ignored.
                    if (grid.SelectNthDrivers != null)
                    {
                        session.Grid.SelectNthDriver = grid.SelectNthDrivers;
                        session.Grid.SelectNthOffset = grid.SelectNthOffset;
                    }

                    // A missing grid option is cast from 0, which selects whichever GridOption
                    // member has the value 0.
                    session.Grid.GridOption = (GridOption)(grid.GridOption ?? 0);

                    // Merge groups are read from the grid block but stored on the session. Only an
                    // array is accepted, so a single string is ignored.
                    if (grid.MergeGroups is IEnumerable<object> mergeGrpList)
                    {
                        session.MergeGroups = mergeGrpList.Select(g => g.ToString()).ToArray();
                    }
                }

                // AllCompetitors and AutoAssignTx override defaults only when present; SyncGrid
                // and SyncKarts do so only when non-blank.
                if (sessionTemplate.AllCompetitors != null)
                {
                    session.AllCompetitors = sessionTemplate.AllCompetitors.Value;
                }

                if (sessionTemplate.AutoAssignTx != null)
                {
                    session.AutoAssignTx = sessionTemplate.AutoAssignTx.Value;
                }

                if (!string.IsNullOrWhiteSpace(sessionTemplate.SyncGrid))
                {
                    session.SyncGridsWithSession = sessionTemplate.SyncGrid;
                }

                if (!string.IsNullOrWhiteSpace(sessionTemplate.SyncKarts))
                {
                    session.SyncKartAssignmentsWithSession = sessionTemplate.SyncKarts;
                }

                sessions.Add(session);
            }

            return sessions.ToArray();
        }

        /// <summary>
        /// Converts each merge entry, in template order, to a MergeTemplateInfo; a null list yields
        /// an empty array.
        /// </summary>
        private static MergeTemplateInfo[] GetTemplateMerges(EventTemplateMerges[] mergeSettings)
        {
            if (mergeSettings == null) return Array.Empty<MergeTemplateInfo>();

            var merges = new List<MergeTemplateInfo>();

            foreach (var mergeTemplate in mergeSettings)
            {
                // BreakdownOption is normalised so that any value other than Combined becomes
                // Breakdown.
                var mergeInfo = new MergeTemplateInfo
                {
                    Name = mergeTemplate.Name,
                    MergeOn = mergeTemplate.MergeOn,
                    MergeOption = mergeTemplate.Option,
                    MergeTypeId = mergeTemplate.Type,
                    ScoresToCount = mergeTemplate.ScoresToCount,
                    SplitBySubClass = mergeTemplate.SplitBySubClass,
                    SplitByClass = mergeTemplate.SplitByClass,
                    NumberOfGroups = mergeTemplate.NumberOfGroups,
                    BreakdownOption = mergeTemplate.BreakdownOption == MergeBreakdownOption.Combined ? MergeBreakdownOption.Combined : MergeBreakdownOption.Breakdown,
                    PublishAsLeaderboard = mergeTemplate.PublishLeaderboard,
                    PlaceNonStartersAtBack = mergeTemplate.PlaceNonStartersAtBack,
                    DefaultBestLaptimeOption = mergeTemplate.DefaultBestLaptimeOption,
                };

                // A single Tiebreak takes precedence over the Tiebreaks list and always applies to
                // NotDropped. The list is read only when Tiebreak is absent.
                if (mergeTemplate.Tiebreak != null)
                {
                    mergeInfo.MergeTiebreak = new MergeTiebreakTemplateInfo
                    {
                        TiebreakId = mergeTemplate.Tiebreak.Value,
                        AppliesTo = MergeTiebreakApplication.NotDropped,
                    };
                }
                else if (mergeTemplate.Tiebreaks != null)
                {
                    var merged = mergeTemplate.Tiebreaks.Select(tb => new MergeTiebreakTemplateInfo
                    {
                        TiebreakId = tb.TiebreakId,
                        AppliesTo = tb.ApplyTo,
                    }).ToList();

                    // Only the first three list entries are used, in order. Two entries fill
                    // MergeTiebreak and MergeTiebreak2 and leave MergeTiebreak3 null; a fourth
                    // entry is ignored, and an empty list gives three nulls.
                    mergeInfo.MergeTiebreak = merged.Count > 0 ? merged[0] : null;
                    mergeInfo.MergeTiebreak2 = merged.Count > 1 ? merged[1] : null;
                    mergeInfo.MergeTiebreak3 = merged.Count > 2 ? merged[2] : null;
                }

                if (mergeTemplate.Group != null)
                {
                    mergeInfo.GroupNames = mergeTemplate.Group;
                }

                // PointsSchemeId is a single nullable id here, unlike the session points ids, and
                // overrides the default only when present.
                if (mergeTemplate.PointsSchemeId != null)
                {
                    mergeInfo.PointsSchemeId = mergeTemplate.PointsSchemeId.Value;
                }

                if (mergeTemplate.ChampPointsId != null)
                {
                    // Champ points ids accept an array or a single integer. There is no string
                    // case here, so "4" gives an empty array.
                    switch (mergeTemplate.ChampPointsId)
                    {
                        case IEnumerable<object> list:
                            var schemeIds = new List<int>();
                            foreach (var item in list)
                            {
                                if (int.TryParse(item.ToString(), out var intItem))
                                {
                                    schemeIds.Add(intItem);
                                }
                            }

                            mergeInfo.ChampPointsSchemeIds = schemeIds.ToArray();
                            break;
                        case long schemeId:
                            mergeInfo.ChampPointsSchemeIds = new[] { (int)schemeId };
                            break;
                        default:
                            mergeInfo.ChampPointsSchemeIds = Array.Empty<int>();
                            break;
                    }
                }
                else
                {
                    mergeInfo.ChampPointsSchemeIds = Array.Empty<int>();
                }

                // ChampTypeCode is copied unconditionally, so a null in the template stays null.
                mergeInfo.ChampSessionTypeCode = mergeTemplate.ChampTypeCode;

                merges.Add(mergeInfo);
            }

            return merges.ToArray();
        }
    }
}

/*
 * Loads the stored import defaults for the MSA template and turns their JSON into an
 * ImportDefaultInfo. Missing parts are filled with built-in values. Older JSON shapes are upgraded
 * along the way. A bare MergeTiebreakId becomes a MergeTiebreak setting applied to Both. When
 * reading ImportFormatInfo fails, a numeric DefaultClassFormat is rewritten as a Dynamic or Fixed
 * format object and per-class formats are cleared before the JSON is read again.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using NHibernate;
using NHibernate.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace ObriNoService.Queries
{
    public static class ImportDefaultsQueries
    {
        public static ImportDefaultInfo LoadImportDefaults(this IReadOnlySession nhSession)
        {
            // Take(1) with SingleOrDefault yields the first row with template code MSA, or null
            // when there is none; the two overloads differ only in session type.
            var defaults = nhSession.QueryOver<ImportDefaults>().Where(x => x.TemplateCode == "MSA").Take(1).SingleOrDefault();
            return DeserializeImportDefaults(defaults);
        }

        public static ImportDefaultInfo LoadImportDefaults(this ISession nhSession)
        {
            var defaults = nhSession.QueryOver<ImportDefaults>().Where(x => x.TemplateCode == "MSA").Take(1).SingleOrDefault();
            return DeserializeImportDefaults(defaults);
        }

        private static ImportDefaultInfo DeserializeImportDefaults(ImportDefaults defaults)
        {
            ImportDefaultInfo defaultInfo = null;
            try
            {
                // This disabled, empty track setup is used both for blank stored JSON and for
                // parsed JSON that lacks TrackDefaults.
                var empty = new ImportTrackDefaults {Enabled = false,
                    ClassDefaultTracks = new Dictionary<string, int>()};

                // Null or whitespace stored JSON gives built-in defaults: new heat settings, a
                // Dynamic default class format, no per-class formats and disabled track defaults.
                defaultInfo = string.IsNullOrWhiteSpace(defaults?.Defaults)
                    ? new ImportDefaultInfo {HeatSettings = new HeatSettings(),
                        DefaultClassFormat = new ImportFormatInfo {Format = ClassGroupFormatInfo.Dynamic},
                        ClassFormats = new Dictionary<string, ImportFormatInfo>(), TrackDefaults = empty}
                    : JsonConvert.DeserializeObject<ImportDefaultInfo>(defaults.Defaults);

                // When the deserialized merge settings have no MergeTiebreak, the raw JSON is read
                // again for a MergeTiebreakId, which is turned into a tiebreak applied to Both.
                if (defaultInfo.HeatSettings?.MergeSettings != null && defaultInfo.HeatSettings.MergeSettings.MergeTiebreak == null)
                {
                    var heatSettings = JObject.Parse(defaults.Defaults)["HeatSettings"];
                    if (heatSettings != null)
                    {
                        var mergeSettings = heatSettings["MergeSettings"];
                        if (mergeSettings != null)
                        {
                            var mergeTiebreakId = mergeSettings["MergeTiebreakId"];
                            if (mergeTiebreakId != null)
                            {
                                defaultInfo.HeatSettings.MergeSettings.MergeTiebreak = new MergeTiebreakSettingInfo
                                {
                                    TiebreakId = mergeTiebreakId.Value<int>(),
                                    ApplyTo = MergeTiebreakApplication.Both
                                };
                            }
                        }
                    }
                }

                if (defaultInfo.TrackDefaults == null)
                {
                    defaultInfo.TrackDefaults = empty;
                }
            }
            catch (JsonSerializationException e)
            {
                // Only the failure to read an ImportFormatInfo is handled here, and the code
                // treats DefaultClassFormat as a plain number; any other serialization error
                // leaves defaultInfo null, so the method returns null.
                if (e.Message.Contains("to type 'ObriNoService.Contracts.Dto.Import.ImportFormatInfo'"))
                {
                    var defaultsJson = JObject.Parse(defaults.Defaults);
                    // The number maps 0 to Dynamic and any other value to Fixed; for example, a
                    // stored 0 becomes an object with Format Dynamic.
                    if (defaultsJson["DefaultClassFormat"].Value<int>() == 0) defaultsJson["DefaultClassFormat"] = JObject.FromObject(new ImportFormatInfo { Format = ClassGroupFormatInfo.Dynamic}); 
                    else defaultsJson["DefaultClassFormat"] = JObject.FromObject(new ImportFormatInfo { Format = ClassGroupFormatInfo.Fixed});

                    // Any per-class formats are dropped and replaced with an empty object before
                    // the JSON is deserialized again.
                    defaultsJson["ClassFormats"] = JObject.Parse("{}");
                    defaultInfo = JsonConvert.DeserializeObject<ImportDefaultInfo>(defaultsJson.ToString(Formatting.None));

                    if (defaultInfo.HeatSettings?.MergeSettings != null && defaultInfo.HeatSettings.MergeSettings.MergeTiebreak == null)
                    {
                        // Same MergeTiebreakId upgrade as in the try block, read from the
                        // rewritten JSON.
                        var mergeTiebreakId = defaultsJson["HeatSettings"]?["MergeSettings"]?["MergeTiebreakId"];
                        if (mergeTiebreakId != null)
                        {
                            defaultInfo.HeatSettings.MergeSettings.MergeTiebreak = new MergeTiebreakSettingInfo
                            {
                                TiebreakId = mergeTiebreakId.Value<int>(),
                                ApplyTo = MergeTiebreakApplication.Both
                            };
                        }
                    }

                    // A new disabled track setup is built here because the one declared in the try
                    // block is out of scope.
                    if (defaultInfo.TrackDefaults == null)
                    {
                        defaultInfo.TrackDefaults = new ImportTrackDefaults {Enabled = false,
                            ClassDefaultTracks = new Dictionary<string, int>()};
                    }
                }
            }

            return defaultInfo;
        }
    }
}

/*
 * Converts deserialized event records from the online event manager into the service's import
 * models. The summary overload builds one listing entry. The detail overload builds classes keyed
 * by external class id and wraps them in class groups, taken from grids when there are any and
 * otherwise one per class. It also flattens grid races into heats and reports duplicate
 * competitors as warnings. Both overloads join the event's calendar date with the time of day
 * parsed from its start-time text. The mapper has no fields, so one instance can serve any number
 * of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using Castle.Core.Internal;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    public class PrivenexJalnotiaImportMapper
    {
        /// <summary>
        /// Summary form used for event listings. The time of day comes from StartTime and the date
        /// from Date.
        /// </summary>
        public ImportEvent Map(JalnotiaEventInfo e)
        {
            // Only the calendar part of Date is used. Its own time of day is replaced by the one
            // parsed from StartTime.
            DateTime eventDate = e.Date;
            DateTime startDate;
            // The listing endpoint uses a text format such as "2024-05-04 09:30:00 UTC". If
            // parsing fails, 10:00 on today's date is used, and only its time of day is kept.
            if (!DateTime.TryParseExact(e.StartTime, "yyyy-MM-dd HH:mm:ss UTC", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out startDate))
                startDate = DateTime.Today.AddHours(10.0);

            // With AssumeUniversal and no AdjustToUniversal, the parsed time is converted to the
            // machine's local time. On a UTC machine, a Date of 2024-05-04 and the StartTime
            // "2024-05-04 09:30:00 UTC" give 2024-05-04 09:30.
            return new ImportEvent
            {
                ExternalId = e.Id,
                Date = eventDate.Date.Add(startDate.TimeOfDay),
                Name = e.Name,
                Circuit = e.Venue == null ? string.Empty : e.Venue.Name,
                EventType = EventType.Club,
                ImportEventType = this.MapEventType(e.Type)
            };
        }

        /// <summary>
        /// Appends a non-blank group code in brackets, so class "JR" with group "A" gives "JR (A)".
        /// A blank code leaves just the class code. grp must not be null.
        /// </summary>
        private static string FormatDisplayClassCode(JalnotiaClassInfo cls, JalnotiaClassGroup grp)
        {
            if (!string.IsNullOrWhiteSpace(grp.Code))
                return cls.ClassCode + " (" + grp.Code + ")";
            else
                return cls.ClassCode;
        }

        /// <summary>
        /// Joins the two with a colon, so "12" and "B" give "12:B". A null or blank code gives the
        /// bare class id, which is the form of the classMap keys built from cls.Id.
        /// </summary>
        private static string FormatClassKey(string classId, string groupCode)
        {
            if (!string.IsNullOrWhiteSpace(groupCode))
                return classId + ":" + groupCode;
            else
                return classId;
        }

        /// <summary>
        /// A blank group name gives the class name. A single class gives the group name alone.
        /// Otherwise both are joined, so "Junior" with "Heavy" gives "Junior Heavy".
        /// </summary>
        private static string FormatGroupClassName(int clsCount, JalnotiaClassInfo cls, JalnotiaClassGroup grp)
        {
            if (string.IsNullOrWhiteSpace(grp.Name))
                return cls.ClassName;
            else if (clsCount == 1)
                return grp.Name;
            else
                return cls.ClassName + " " + grp.Name;
        }

        /// <summary>
        /// Any failure in mapping is rethrown as a single exception with the cause as its inner
        /// exception.
        /// </summary>
        public ImportEventDetails Map(JalnotiaEventDetails evt)
        {
            try
            {
                // As in the summary overload, only the calendar part is kept and the time of day
                // comes from StartTime.
                var eventDate = evt.Date;

                DateTime startDate;
                // The detail endpoint uses an ISO format, for example "2024-05-04T09:30:00.000Z",
                // which differs from the listing format above.
                if (!DateTime.TryParseExact(evt.StartTime, "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out startDate))
                    startDate = DateTime.Today.AddHours(10.0);

                // ToDictionary throws on a duplicate class id. Null Classes or Competitors arrays
                // also throw, and both are reported as an import file error.
                var classMap = evt.Classes.ToDictionary(cls => cls.Id, cls => new ImportClass
                {
                    Id = Guid.NewGuid(),
                    ClsId = Guid.NewGuid(),
                    ClassCode = cls.ClassCode,
                    FormattedClassCode = cls.ClassCode,
                    ExternalId = cls.Id,
                    ClassName = cls.ClassName,
                    CompetitorGroups = (cls.Groups ?? Enumerable.Empty<JalnotiaClassGroup>()).Select(g => new ImportCompetitorGroup {Code = g.Code, Name = g.Name}).ToArray(),
                    Competitors = cls.Competitors.Select(c => new ImportEventCompetitor
                    {
                        ExternalId = c.Id,
                        CustomerId = c.CustomerId,
                        PrivenexId = c.DriverId,
                        MergedFromCustomerIds = c.MergedFrom,
                        Name = c.Name,
                        Number = c.Number,
                        SignedOn = true,
                        RegistrationOrder = c.RegistrationOrder,
                        IsNovice = c.IsNovice,
                        LicenseNumber = c.LicenseNumber,
                        TransponderNumber = ParseIntValue(c.TransponderNumber),
                        IsLateEntry = c.IsLateEntry,
                        IsClubMember = c.IsClubMember,
                        MembershipStartDate = c.MembershipStartDate,
                        TeamName = c.TeamName,
                        ExternalTeamId = c.ExternalTeamId,
                        CountryCode = MapCountryCode(c.CountryCode),
                        ExternalClassId = cls.Id,
                        ClassCode = cls.ClassCode,
                        SubClass = c.SubClass,
                        CompetitorGroupCode = c.GroupCode,
                        Chassis = c.Chassis ?? string.Empty,
                        Engine = c.Engine ?? string.Empty,
                        ThirdPartyId = c.ThirdPartyIdentifier,
                        TeamDriverNames = (c.Drivers ?? Enumerable.Empty<JalnotiaTeamDriver>()).Select(td => new ImportTeamDriver
                        {
                            CompetitorId = td.CustomerId,
                            Name = td.Name
                        }).ToArray(),
                        HireTransponder = ParseIntValue(c.HireTransponder)
                    }).ToArray()
                });

                List<ImportClassGroup> classGroups;
                // Grids decide the grouping: when present each grid becomes a group, and when
                // absent each class becomes its own group.
                if (evt.Grids != null)
                {
                    // Class ids with no match in classMap are skipped without error. HasGrids is
                    // true when the grid lists at least one race. A null Races or ClassIds throws
                    // and ends in the import file error below.
                    var mappedClassGroups = evt.Grids.Select(x => new ImportClassGroup
                    {
                        Name = x.Name,
                        GroupType = x.GridType,
                        HeatsPerDriver = x.HeatsPerDriver,
                        TotalHeats = x.TotalHeats,
                        HasGrids = x.Races.Any(),
                        Classes = x.ClassIds.Where(c => classMap.ContainsKey(FormatClassKey(c, null))).Select(c => classMap[FormatClassKey(c, null)]).ToArray()
                    }).ToList();
                    // External ids of classes already placed in a grid group, used to find the
                    // leftovers. A class named by two grids appears in both groups.
                    var mappedClasses = mappedClassGroups.SelectMany(x => x.Classes).Select(c => c.ExternalId).ToList();

                    // Any class not referenced by a grid gets its own group, so it is still
                    // imported, just without grids.
                    var groupsWithoutGrids = classMap.Where(m => mappedClasses.All(c => FormatClassKey(c, null) != m.Key)).Select(m =>
                        new ImportClassGroup
                        {
                            Name = m.Value.ClassName,
                            Classes = new[] {m.Value}
                        }).ToArray();

                    // Drops any group in which no class has a competitor, for example a grid whose
                    // only class has an empty Competitors array.
                    classGroups = mappedClassGroups.Concat(groupsWithoutGrids)
                        .Where(c => c.Classes.Any(x => x.Competitors.Any())).ToList();
                }
                else
                {
                    // Without grids, each class becomes its own Split group with zero heats.
                    classGroups = classMap.Values.Select(cls => new ImportClassGroup
                    {
                        Name = cls.ClassName,
                        GroupType = "Split",
                        HasGrids = false,
                        HeatsPerDriver = 0,
                        TotalHeats = 0,
                        Classes = new [] {cls}
                    }).ToList();
                }

                var eventType = MapEventType(evt.Type);
                // Both competitor counts add up every competitor in every class, duplicates
                // included, so classes of 5 and 3 give 8. ClassGroups is filtered again here,
                // which also removes empty groups from the no-grid branch. Each race grid with
                // non-null ClassIds becomes one heat, keyed by its sorted class ids joined with
                // underscores, so ["7","12"] gives "12_7". Warnings name the first competitor of
                // each CustomerId repeated within one class. A repeat across different classes
                // gives no warning.
                return new ImportEventDetails
                {
                    ExternalEventId = evt.Id,
                    EventDate = eventDate.Date.Add(startDate.TimeOfDay),
                    EventName = evt.Name,
                    BookedCompetitors = evt.Classes.Any() ? evt.Classes.Sum(c => c.Competitors.Length) : 0,
                    RegisteredCompetitors = evt.Classes.Any() ? evt.Classes.Sum(c => c.Competitors.Length) : 0,
                    TrackName = evt.Venue == null ? string.Empty : evt.Venue.Name,
                    Type = eventType,
                    IsTeamEvent = evt.Classes.Any(c => c.IsTeamEvent),
                    ClassGroups = classGroups.Where(g => g.Classes.Any(x => x.Competitors.Any())),
                    ImportHeats = evt.Grids != null ? evt.Grids.SelectMany(h => h.Races, (h, r) => new {h, r}).SelectMany(t => t.r.Grids.Where(g => g.ClassIds != null), (t, g) => new ImportHeat
                    {
                        Name = t.r.Name,
                        Number = t.r.Number,
                        GridType = t.h.GridType,
                        HeatsPerCompetitor = t.h.HeatsPerDriver,
                        ClassKey = string.Join("_", g.ClassIds.OrderBy(cid => cid)),
                        Grid = g.Competitors.Select(c => new HeatGrid
                        {
                            Position = c.Position,
                            ExternalCompetitorId = c.CompetitorId,
                            DriverNames = (c.Drivers ?? new JalnotiaRaceCompetitorDriver[0]).Select(d => d.Name).ToArray()
                        }).ToArray()
                    }).ToArray() : Enumerable.Empty<ImportHeat>(),
                    Warnings = classMap.SelectMany(m => m.Value.Competitors.ToLookup(x => x.CustomerId).Where(x => x.Count() > 1).Select(x => x.First()))
                        .Select(x => $"Duplicate competitor {x.ClassCode} {x.Name} - duplicate will be ignored").ToArray()
                };
            }
            catch (Exception e)
            {
                // Callers see one fixed message. The cause, for example an ArgumentException from
                // a duplicate class id or a NullReferenceException from a missing array, is kept
                // as the inner exception.
                throw new Exception("There are errors in the import file", e);
            }
        }

        private string MapCountryCode(string countryCode)
        {
            // Only GBR is translated. Any other value passes through unchanged.
            if (countryCode == "GBR")
                return "GB";
            // otherwise assume value is 2 letter country code
            return countryCode;
        }

        /// <summary>
        /// The comparisons are exact and case-sensitive, so "race" maps to Practice.
        /// </summary>
        private ImportEventType MapEventType(string type)
        {
            if (type == "RACE")
                return ImportEventType.Race;

            if (type == "TEST")
                return ImportEventType.Test;

            // Any type other than RACE or TEST, including null, is treated as practice.
            return ImportEventType.Practice;
        }

        /// <summary>
        /// Null, empty or non-numeric text gives null, for example "A12" becomes null.
        /// </summary>
        private static int? ParseIntValue(string val)
        {
            int num;
            // int.TryParse accepts surrounding whitespace and a sign, and returns false on
            // overflow, so "99999999999" gives null.
            if (int.TryParse(val, out num))
                return num;
            return null;
        }
    }
}

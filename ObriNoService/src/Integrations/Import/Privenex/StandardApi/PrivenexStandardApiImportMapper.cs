/*
 * Converts deserialized Standard API event payloads into the service's import models. One Map
 * overload turns a listing entry into an ImportEvent. The other builds full event details: it
 * indexes classes by class code, arranges them into class groups from the event's grids (or one
 * group per class when no grids are sent), flattens every race grid into heats, and derives
 * duplicate-competitor warnings. The private helpers normalise event type, country code and
 * numeric transponder strings, and any exception inside the detailed mapping is rethrown wrapped
 * with a generic import-file message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObriNo.Core.Enums;

namespace ObriNoService.Integrations.Import.Privenex.StandardApi
{
    public class PrivenexStandardApiImportMapper
    {
        /// <summary>
        /// Maps a summary entry by dropping the time part of the payload date and adding the parsed
        /// start time, so a date at midnight with start_time "14:30" becomes 14:30 on that day.
        /// </summary>
        public ImportEvent Map(StandardApiEventInfo e)
        {
            var date = e.Date;
            // A null, empty or non-hh:mm start time falls back to 10:00 instead of failing; this
            // overload parses with the current culture.
            if (!TimeSpan.TryParseExact(e.StartTime, @"hh\:mm", CultureInfo.CurrentCulture, out var startTime))
            {
                startTime = TimeSpan.FromHours(10);
            }

            return new ImportEvent
            {
                ExternalId = e.Id,
                Date = date.Date.Add(startTime),
                Name = e.Name,
                Circuit = e.VenueName,
                EventType = EventType.Club,
                ImportEventType = MapEventType(e.Type)
            };
        }

        /// <summary>
        /// Any exception raised while mapping, such as a duplicate or null class code in
        /// ToDictionary or a null collection that LINQ enumerates, reaches the caller as one
        /// Exception with the original as InnerException.
        /// </summary>
        public ImportEventDetails Map(StandardApiEventDetails evt)
        {
            try
            {
                var date = evt.Date;
                // Same 10:00 fallback as the summary overload, but parsed with the invariant
                // culture.
                if (!TimeSpan.TryParseExact(evt.StartTime, @"hh\:mm", CultureInfo.InvariantCulture, out var startTime))
                {
                    startTime = TimeSpan.FromHours(10);
                }

                // Class code is the dictionary key, so codes must be unique and non-null; grids
                // later look classes up by this key.
                var classMap = evt.Classes.ToDictionary(
                                        cls => cls.ClassCode,
                                        cls =>
                                        {
                                            var output = new ImportClass
                                                 {
                                                     Id = Guid.NewGuid(),
                                                     ClsId = Guid.NewGuid(),
                                                     ClassCode = cls.ClassCode,
                                                     FormattedClassCode = cls.ClassCode,
                                                     ClassName = cls.ClassName,
                                                 };

                                            // A missing groups array yields an empty group list
                                            // rather than null.
                                            output.CompetitorGroups = (cls.Groups ?? Enumerable.Empty<StandardApiClassGroup>()).Select(g => new ImportCompetitorGroup { Code = g.Code, Name = g.Name }).ToArray();

                                            output.Competitors = cls.Competitors.Select(c => new ImportEventCompetitor
                                            {
                                                ExternalId = c.Id,
                                                CustomerId = c.Id,
                                                Name = c.Name,
                                                Number = c.Number,
                                                SignedOn = true,
                                                RegistrationOrder = c.RegistrationOrder,
                                                IsNovice = c.IsNovice,
                                                LicenseNumber = c.LicenseNumber,
                                                TransponderNumber = ParseIntValue(c.TransponderNumber),
                                                IsLateEntry = c.IsLateEntry,
                                                IsClubMember = c.IsClubMember,
                                                TeamName = c.TeamName,
                                                CountryCode = MapCountryCode(c.CountryCode),
                                                ExternalClassId = cls.ClassCode,
                                                ClassCode = cls.ClassCode,
                                                SubClass = c.SubClass,
                                                CompetitorGroupCode = c.GroupCode,
                                                Chassis = c.Chassis ?? string.Empty,
                                                Engine = c.Engine ?? string.Empty,
                                                ThirdPartyId = c.ThirdPartyIdentifier,
                                                TeamDriverNames = Array.Empty<ImportTeamDriver>(),
                                                HireTransponder = ParseIntValue(c.HireTransponder)
                                            }).ToArray();

                                        return output;
                                        });

                List<ImportClassGroup> classGroups;

                // With grids, class groups follow the grids; without them each class becomes its
                // own group.
                if (evt.Grids != null)
                {
                    var mappedGrids = evt.Grids
                                         .Select(x => new ImportClassGroup
                                         {
                                             Name = x.Name,
                                             GroupType = x.GridType,
                                             HeatsPerDriver = x.HeatsPerDriver,
                                             TotalHeats = x.TotalHeats,
                                             HasGrids = x.Races.Any(),
                                             Classes = x.ClassCodes.Where(c => classMap.ContainsKey(c)).Select(c => classMap[c]).ToArray()
                                         })
                                         .ToList();

                    var mappedClasses = mappedGrids.SelectMany(x => x.Classes).Select(c => c.ClassCode).ToList();

                    // A class that no grid references still gets a group of its own, holding only
                    // its name and that class, with the other group fields left at their defaults.
                    var unmappedCompetitorClasses = classMap
                                                    .Where(m => mappedClasses.All(c => c != m.Key))
                                                    .Select(m =>
                                                     {
                                                        var c = new ImportClassGroup();
                                                        c.Name = m.Value.ClassName;
                                                        c.Classes = new[] { m.Value };
                                                        return c;
                                                     })
                                                    .ToArray();
                    // Groups in which no class has any competitor are removed; for example, a grid
                    // listing only a class with an empty competitors array disappears.
                    classGroups = mappedGrids.Concat(unmappedCompetitorClasses).Where(c => c.Classes.Any(x => x.Competitors.Any())).ToList();
                }
                else
                {
                    // The fallback grouping marks each group as Split, with no grids and zero
                    // heats.
                    classGroups = classMap.Values.Select(cls =>
                              {
                                  var c = new ImportClassGroup();
                                  c.Name = cls.ClassName;
                                  c.GroupType = "Split";
                                  c.HasGrids = false;
                                  c.HeatsPerDriver = 0;
                                  c.TotalHeats = 0;
                                  c.Classes = new[] { cls };
                                  return c;
                              })
                              .ToList();
                }

                var eventType = MapEventType(evt.Type);
                
                var output = new ImportEventDetails
                {
                    ExternalEventId = evt.Id,
                    EventDate = date.Date.Add(startTime),
                    EventName = evt.Name,
                    BookedCompetitors = evt.Classes.Any() ? evt.Classes.Sum(c => c.Competitors.Length) : 0,
                    RegisteredCompetitors = evt.Classes.Any() ? evt.Classes.Sum(c => c.Competitors.Length) : 0,
                    TrackName = evt.TrackName,
                    Type = eventType,
                    IsTeamEvent = false,
                    ClassGroups = classGroups.Where(g => g.Classes.Any(x => x.Competitors.Any())),
                    ImportHeats = evt.Grids == null ? Enumerable.Empty<ImportHeat>() : evt.Grids.SelectMany(h => h.Races, (h, r) => new {h, r }).SelectMany(t => t.r.Grids.Where(g => g.ClassCodes != null), (t, g) => new ImportHeat
                                {
                                    Name = t.r.Name,
                                    Number = t.r.Number,
                                    GridType = t.h.GridType,
                                    HeatsPerCompetitor = t.h.HeatsPerDriver,
                                    ClassKey = string.Join("_", g.ClassCodes.OrderBy(cid => cid)),
                                    Grid = g.Competitors.Select(c => new HeatGrid
                                    {
                                        Position = c.Position,
                                        ExternalCompetitorId = c.CompetitorId,
                                        DriverNames = Array.Empty<string>()
                                    }).ToArray()
                                }).ToArray()
                };

                // Duplicates are found per class by CustomerId. An id that appears two or more
                // times in one class yields exactly one warning naming its first entry, while the
                // same id in two different classes yields none.
                output.Warnings = classMap.SelectMany(m => m.Value.Competitors
                                                                 .ToLookup(x => x.CustomerId)
                                                                 .Where(x => x.Count() > 1)
                                                                 .Select(x => x.First()))
                                          .Select(x => $"Duplicate competitor {x.ClassCode} {x.Name} - duplicate will be ignored").ToArray();

                return output;
            }
            catch (Exception ex)
            {
                throw new Exception("There are errors in the import file", ex);
            }
        }

        /// <summary>
        /// Only "GBR" is rewritten, to "GB"; any other value, null included, passes through
        /// unchanged.
        /// </summary>
        private string MapCountryCode(string countryCode)
        {
            if (countryCode == "GBR")
            {
                return "GB";
            }

            return countryCode;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "race", null or any unknown string maps to
        /// Practice.
        /// </summary>
        private ImportEventType MapEventType(string type)
        {
            if (type == "RACE")
            {
                return ImportEventType.Race;
            }

            if (type == "TEST")
            {
                return ImportEventType.Test;
            }

            return ImportEventType.Practice;
        }

        /// <summary>
        /// Returns null for null, empty, non-numeric or out-of-range input; "0042" parses to 42, so
        /// leading zeros are not kept.
        /// </summary>
        private static int? ParseIntValue(string val)
        {
            if (!int.TryParse(val, out var reg))
            {
                return null;
            }

            return reg;
        }
    }
}

/*
 * Compares an event's stored competitor entries with the competitors returned by the import
 * client, and produces a list of proposed changes plus the import records that are new or changed.
 * Execute loads the event and its entries, finds the latest stored booking change time, and asks
 * the import client for competitors changed since then, waiting at most 60 seconds. It matches
 * each import record to an existing entry by customer id and class, falling back to merged ids,
 * and records field differences only when the booking hash differs. Unmatched records become
 * new-competitor changes, and racing entries missing from a full import become deleted-competitor
 * changes. The read-only session is disposed together with the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Integrations.Import;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Import
{
    public class FindImportChangesImpl : CommandImplBase<FindImportChangesArgs, FindImportChangesArgs.Response>
    {
        private readonly IImportClient _importClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Used for both the event lookup and the competitor query, and disposed in Dispose, so
        /// each command instance owns its session.
        /// </summary>
        private readonly IReadOnlySession _nhSession;

        public FindImportChangesImpl(
            IReadOnlySession nhSession,
            IImportClient importClient,
            ILogger logger)
        {
            _nhSession = nhSession;
            _importClient = importClient;
            _logger = logger;
        }

        /// <summary>
        /// Throws a plain Exception when the event is missing, has no booking event id, or its
        /// promoter has EventSource.None. Otherwise it returns a Success response whose changes are
        /// all unaccepted.
        /// </summary>
        public override FindImportChangesArgs.Response Execute(FindImportChangesArgs args)
        {
            var changes = new List<ImportCompetitorChange>();
            var newCompetitors = new List<ImportEventCompetitor>();
            var evt = _nhSession.Get<Event>(args.EventId);
            if (evt == null)
                throw new Exception($"Event {args.EventId} not found");
            if (string.IsNullOrWhiteSpace(evt.BookingEventId))
                throw new Exception($"Event {args.EventId} was not imported");

            // The promoter is read without a null check, so the event must have one.
            var promoter = evt.Promoter;
            if (promoter.EventSource == EventSource.None)
                throw new Exception($"EventSource not set on promoter {promoter.Id}");

            // Eagerly fetches each entry's Competitor and that competitor's RaceClass in one
            // query, because the matching loop reads Competitor.ExternalId and
            // Competitor.RaceClass.Id for every import record.
            var existingEventCompetitors = _nhSession.Query<Event>()
                .FetchMany(e => e.EventCompetitors).ThenFetch(ec => ec.Competitor).ThenFetch(c => c.RaceClass)
                .Where(e => e.Id == evt.Id)
                .SelectMany(e => e.EventCompetitors)
                .ToList();

            // Takes the latest stored booking change. For example, 10:00, 12:30 and 11:15 sort to
            // 10:00, 11:15, 12:30, and 12:30 is taken. When no entry has a value, this is null,
            // and null is passed on to the client unchanged.
            var lastBookingChange = existingEventCompetitors
                .Where(x => x.BookingLastChange.HasValue)
                .Select(x => x.BookingLastChange)
                .OrderBy(x => x)
                .LastOrDefault();
            // The two tasks race. WaitAny returns as soon as either finishes, blocking this thread
            // for up to 60 seconds.
            var importCompetitorsTask = _importClient.FindChangedCompetitors(promoter, evt.BookingEventId, evt.Date, lastBookingChange);
            var delayTask = Task.Delay(TimeSpan.FromSeconds(60));
            Task.WaitAny(importCompetitorsTask, delayTask);
            // If the delay wins, the command throws TimeoutException and no changes are returned.
            if (!importCompetitorsTask.IsCompleted)
                throw new TimeoutException($"Timed out loading changed competitors for {promoter.EventSource} event {evt.BookingEventId}");

            // Result rethrows a failure from the import task, wrapped in an AggregateException.
            var importCompetitors = importCompetitorsTask.Result;

            // Collects entries matched through any route, including merged ids, so that the
            // deletion pass below does not report them as withdrawn.
            var matchedEventCompetitorIds = new HashSet<int>();
            foreach (var c in importCompetitors)
            {
                var (classId, className) = GetClassForCompetitor(c, evt);
                // GetClassForCompetitor returns -1 when no event group matches. Such records are
                // skipped and appear in neither output, but their CustomerId still goes into
                // importBookingIds below.
                if (classId < 1)
                {
                    _logger.Info($"Unable to add new comptitor [{c.Number} {c.Name}] - unable to find class for id {c.ExternalClassId}, code {c.ClassCode}");
                    continue;
                }
                // The hash is compared with the stored BookingHash, so an unchanged booking
                // produces no field comparisons and no output record.
                var newHashCode = c.GetBookingHash();
                // An existing entry matches only when both the customer id and the class agree. If
                // several entries match, the first one in query order wins.
                EventCompetitor existing = existingEventCompetitors.FirstOrDefault(x => x.Competitor.ExternalId == c.CustomerId && x.Competitor.RaceClass.Id == classId);

                if (existing == null && c.MergedFromCustomerIds != null && c.MergedFromCustomerIds.Length > 0)
                {
                    // Ordering by the boolean IsRacing descending puts true before false, so a
                    // racing entry wins over a non-racing one.
                    existing = existingEventCompetitors.Where(x => c.MergedFromCustomerIds.Contains(x.Competitor.ExternalId) && x.Competitor.RaceClass.Id == classId)
                        .OrderByDescending(x => x.IsRacing) // Make sure that we pick the competitor that is taking part, events may have multiple EventCompetitors
                        .FirstOrDefault();
                }
                if (existing != null)
                {
                    // Recorded even when the hash is unchanged, so an entry that matched keeps out
                    // of the deleted list.
                    matchedEventCompetitorIds.Add(existing.Id);
                    // Any hash difference sends the record to NewOrChangedCompetitors, even if
                    // none of the checks below finds a field that differs.
                    if (existing.BookingHash != newHashCode)
                    {
                        if (!string.Equals(existing.Name, c.Name, StringComparison.OrdinalIgnoreCase))
                            AddChange(ImportChangeType.NameUpdated, existing, newHashCode, existing.Name, c.Name);

                        if (!string.Equals(existing.Number, c.Number, StringComparison.OrdinalIgnoreCase))
                            AddChange(ImportChangeType.NumberUpdated, existing, newHashCode, existing.Number, c.Number);

                        // The three transponder and novice checks report a change only when the
                        // import supplies a value. A null import value never proposes clearing the
                        // stored one. For example, stored 1234 and imported null gives no change.
                        if (existing.Competitor.PersonalTransponder != c.TransponderNumber)
                        {
                            if (c.TransponderNumber != null)
                                AddChange(ImportChangeType.PersonalTransponderUpdated, existing, newHashCode, existing.Competitor.PersonalTransponder.ToString(), c.TransponderNumber.ToString());
                        }

                        if (existing.HireTransponder != c.HireTransponder)
                        {
                            if (c.HireTransponder != null)
                                AddChange(ImportChangeType.HireTransponderUpdated, existing, newHashCode, existing.HireTransponder.ToString(), c.HireTransponder.ToString());
                        }

                        if (existing.IsNovice != c.IsNovice)
                        {
                            if (c.IsNovice != null)
                                AddChange(ImportChangeType.NoviceUpdated, existing, newHashCode, existing.IsNovice.ToString(), c.IsNovice.ToString());
                        }
                        // Name, number, subclass and licence use a case-insensitive comparison, so
                        // "smith" against "Smith" is not a change. A null import subclass or
                        // licence is compared as an empty string.
                        if (!string.Equals(existing.SubClass, c.SubClass ?? "", StringComparison.OrdinalIgnoreCase))
                            AddChange(ImportChangeType.SubClassUpdated, existing, newHashCode, existing.SubClass, c.SubClass);

                        if (!string.Equals(existing.Competitor.LicenseNumber, c.LicenseNumber ?? "", StringComparison.OrdinalIgnoreCase))
                            AddChange(ImportChangeType.MotorcycleLicenceUpdated, existing, newHashCode, existing.Competitor.LicenseNumber, c.LicenseNumber);

                        // Membership and late entry are compared directly, so every difference is
                        // reported, including a change from true to false.
                        if (existing.IsMember != c.IsClubMember)
                            AddChange(ImportChangeType.ClubMemberUpdated, existing, newHashCode, existing.IsMember.ToString(), c.IsClubMember.ToString());

                        if (existing.IsLateEntry != c.IsLateEntry)
                            AddChange(ImportChangeType.LateEntryUpdated, existing, newHashCode, existing.IsLateEntry.ToString(), c.IsLateEntry.ToString());

                        // Country, team name, chassis and engine treat null and empty as equal on
                        // both sides, and compare case-sensitively.
                        if (!string.Equals(existing.Competitor.CountryCode ?? "", (c.CountryCode ?? "")))
                            AddChange(ImportChangeType.CountryUpdated, existing, newHashCode, existing.Competitor.CountryCode, c.CountryCode);

                        if (!string.Equals(existing.TeamName ?? "", c.TeamName ?? ""))
                            AddChange(ImportChangeType.TeamNameUpdated, existing, newHashCode, existing.TeamName, c.TeamName);

                        if (existing.ExternalTeamId != c.ExternalTeamId)
                            AddChange(ImportChangeType.ExternalTeamIdUpdated, existing, newHashCode, existing.ExternalTeamId, c.ExternalTeamId);

                        if (!string.Equals(existing.Chassis ?? "", c.Chassis ?? ""))
                            AddChange(ImportChangeType.ChassisUpdated, existing, newHashCode, existing.Chassis, c.Chassis);

                        if (!string.Equals(existing.Engine ?? "", c.Engine ?? ""))
                            AddChange(ImportChangeType.EngineUpdated, existing, newHashCode, existing.Engine, c.Engine);

                        // Third-party ids are compared case-sensitively without null coalescing.
                        if (!string.Equals(existing.Competitor.ThirdPartyId, c.ThirdPartyId))
                            AddChange(ImportChangeType.ThirdPartyIdUpdated, existing, newHashCode, existing.Competitor.ThirdPartyId, c.ThirdPartyId);

                        newCompetitors.Add(c);

                    }
                }
                else
                {
                    // A new competitor has no stored records yet, so its competitor and entry ids
                    // are 0. It carries the class found for it and its CustomerId as ExternalId.
                    changes.Add(new ImportCompetitorChange
                    {
                        Type = ImportChangeType.NewCompetitor,
                        ExternalId = c.CustomerId,
                        CompetitorId = 0,
                        EventCompetitorId = 0,
                        RaceClassId = classId,
                        RaceClassName = className,
                        OriginalName = c.Name,
                        OriginalNumber = c.Number,
                        OriginalValue = "",
                        NewValue = "",
                        Acccepted = false,
                        NewBookingHash = newHashCode
                    });

                    newCompetitors.Add(c);
                }
            }

            // Withdrawn means a racing entry with an external id that appears nowhere in this
            // import and was not matched by a merge. Only a full fetch lists every booking, so
            // withdrawals are looked for only when no earlier booking change was stored.
            var importBookingIds = new HashSet<string>(importCompetitors.Select(c => c.CustomerId));
            // Entries without an external id are never reported as deleted. The change keeps the
            // entry's current BookingHash, because there is no import hash to carry.
            var deletedCompetitorChanges = existingEventCompetitors
                .Where(c => lastBookingChange == null && c.IsRacing && !String.IsNullOrWhiteSpace(c.Competitor.ExternalId) && !importBookingIds.Contains(c.Competitor.ExternalId) && !matchedEventCompetitorIds.Contains(c.Id))
                .Select(c => new ImportCompetitorChange
                {
                    Type = ImportChangeType.DeletedCompetitor,
                    CompetitorId = c.Competitor.Id,
                    EventCompetitorId = c.Id,
                    RaceClassId = c.RaceClass.Id,
                    RaceClassName = c.RaceClass.Name,
                    OriginalName = c.Name,
                    OriginalNumber = c.Number,
                    OriginalValue = "",
                    NewValue = "",
                    NewBookingHash = c.BookingHash,
                    Acccepted = false
                });
            changes.AddRange(deletedCompetitorChanges);

            // Changes are sorted by class name, then by the name the entry had before any change.
            // Each DTO gets a freshly computed booking hash from its import record.
            return Success(new FindImportChangesArgs.Response
            {
                Changes = changes.OrderBy(c => c.RaceClassName).ThenBy(c => c.OriginalName).ToArray(),
                NewOrChangedCompetitors = newCompetitors.Select(ic => new ImportEventCompetitorDetails
                {
                    ExternalId = ic.ExternalId,
                    CustomerId = ic.CustomerId,
                    IsCareOf = ic.IsCareOf,
                    MergedFromCustomerIds = ic.MergedFromCustomerIds,
                    PrivenexId = ic.PrivenexId,
                    Name = ic.Name,
                    ResultsNickname = ic.ResultsNickname,
                    HideOnResults = ic.HideOnResults,
                    Unregistered = ic.Unregistered,
                    Number = ic.Number,
                    ExternalClassId = ic.ExternalClassId,
                    ClassCode = ic.ClassCode,
                    SignedOn = ic.SignedOn,
                    SubClass = ic.SubClass,
                    CompetitorGroupCode = ic.CompetitorGroupCode,
                    TeamName = ic.TeamName,
                    ExternalTeamId = ic.ExternalTeamId,
                    ImageUri = ic.ImageUri,
                    RegistrationOrder = ic.RegistrationOrder,
                    IsNovice = ic.IsNovice,
                    LicenseNumber = ic.LicenseNumber,
                    TransponderNumber = ic.TransponderNumber,
                    HireTransponder = ic.HireTransponder,
                    IsLateEntry = ic.IsLateEntry,
                    IsClubMember = ic.IsClubMember,
                    MembershipStartDate = ic.MembershipStartDate,
                    CountryCode = ic.CountryCode,
                    Chassis = ic.Chassis,
                    Engine = ic.Engine,
                    TeamDriverNames = ic.TeamDriverNames?.Select(d => new ImportTeamDriverDetails
                    {
                        CompetitorId = d.CompetitorId,
                        Name = d.Name
                    }).ToArray(),
                    EmailResults = ic.EmailResults,
                    PrintLaptimes = ic.PrintLaptimes,
                    ThirdPartyId = ic.ThirdPartyId,
                    LastChanged = ic.LastChanged,
                    BookingHash = ic.GetBookingHash()
                }).ToArray()
            });

            // A local function that appends to the captured changes list. Every field change
            // repeats the matched entry's identity, class and current name and number, together
            // with the new booking hash shared by all changes for that record.
            void AddChange(ImportChangeType type, EventCompetitor existing, int newBookingHash, string oldValue, string newValue)
            {
                changes.Add(new ImportCompetitorChange
                {
                    Type = type,
                    ExternalId = existing.Competitor.ExternalId,
                    CompetitorId = existing.Competitor.Id,
                    EventCompetitorId = existing.Id,
                    RaceClassId = existing.RaceClass.Id,
                    RaceClassName = existing.RaceClass.Name,
                    OriginalName = existing.Name,
                    OriginalNumber = existing.Number,
                    OriginalValue = oldValue,
                    NewValue = newValue,
                    Acccepted = false,
                    NewBookingHash = newBookingHash
                });
            }
        }

        /// <summary>
        /// Tries an exact ExternalClassId match on the event's groups first, then the first group
        /// whose race class code equals ClassCode. For example, class id 7 with no group for id 7
        /// but a group coded "MX2" matches on "MX2". If neither matches, it returns (-1, null).
        /// </summary>
        private (int classId, string className) GetClassForCompetitor(ImportEventCompetitor importCompetitor, Event evt)
        {
            // Match by class id
            var compGroup = evt.Groups.FirstOrDefault(g => g.ExternalClassId == importCompetitor.ExternalClassId);
            if (compGroup != null)
                return (compGroup.RaceClass.Id, compGroup.RaceClass.Name);

            //Match by class code
            var matchedGroups = evt.Groups.Where(g => g.RaceClass.Code == importCompetitor.ClassCode).ToList();
            if (matchedGroups.Count > 0)
                return (matchedGroups[0].RaceClass.Id, matchedGroups[0].RaceClass.Name);

            return (-1, null);
        }

        public override void Dispose()
        {
            // Disposes the injected session before the base cleanup runs, so the session must not
            // be shared past this command's lifetime.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

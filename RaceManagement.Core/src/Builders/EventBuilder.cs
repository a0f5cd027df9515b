/*
 * Builds an Event through fluent setters that write straight into a single Event instance. It also
 * keeps every EventCompetitor it adds in a list, so that later per-competitor calls can find them.
 * The per-competitor setters all go through the private With helper, which matches on race class
 * id and external id. They therefore only reach competitors added before the call, and never reach
 * a competitor whose external id is blank. Sign-on is held back until the end: every competitor is
 * added as not racing, and Build sets IsRacing from the all-signed-on flag or the signed-on set,
 * then stamps the creation time and returns the same Event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Builders
{
    /// <summary>
    /// Builds a new event step by step from a template or an import. Competitors added through the
    /// builder are not signed on (racing) unless WithAllCompetitorsSignedOn or IsSignedOn says so;
    /// the per-competitor settings find the competitor by class id and external id.
    /// </summary>
    public class EventBuilder
    {
        /// <summary>
        /// The one event every setter writes into; Build returns this instance itself rather than a
        /// copy, so two Build calls hand back the same object.
        /// </summary>
        private readonly Event _event = new Event();
        /// <summary>
        /// Competitors added through this builder, in the order they were added. The per-competitor
        /// setters and Build only walk this list, and the string overload of WithCompetitor reads
        /// its last entry.
        /// </summary>
        private readonly List<EventCompetitor> _competitors = new List<EventCompetitor>();
        /// <summary>
        /// Competitors marked by IsSignedOn; being a set, marking the same competitor twice has no
        /// further effect. It is only read in Build.
        /// </summary>
        private readonly HashSet<EventCompetitor> _signedOn = new HashSet<EventCompetitor>();
        /// <summary>
        /// Set by WithAllCompetitorsSignedOn; when true, Build marks every listed competitor
        /// racing, whatever the signed-on set holds.
        /// </summary>
        private bool _allSignedOn;

        /// <summary>
        /// Whether kart numbers are handed out to the competitors.
        /// </summary>
        public bool AllocateKartNumbers { get; private set; }

        public EventBuilder WithName(string name)
        {
            _event.Name = name;
            return this;
        }

        public EventBuilder WithDate(DateTime date)
        {
            // Start and end date get the same value, so the event covers one day unless EndDate is
            // changed afterwards.
            _event.Date = date;
            _event.EndDate = date;
            return this;
        }

        public EventBuilder WithStartTime(DateTime? startTime)
        {
            _event.ScheduledStartTime = startTime;
            return this;
        }

        public EventBuilder WithType(EventType eventType)
        {
            _event.EventType = eventType;
            return this;
        }

        public EventBuilder WithTrack(Track track)
        {
            _event.Track = track;
            return this;
        }

        public EventBuilder WithPromoter(Promoter promoter)
        {
            _event.Promoter = promoter;
            return this;
        }

        /// <summary>
        /// retainKartAcrossSessions defaults to false, so calling this without it clears an earlier
        /// true.
        /// </summary>
        public EventBuilder WithKartAssignment(KartAssignmentType kartAssignmentType, bool retainKartAcrossSessions = false)
        {
            _event.KartAssignmentType = kartAssignmentType;
            _event.RetainKartAcrossSessions = retainKartAcrossSessions;
            return this;
        }

        public EventBuilder WithAllocateKartNumbers(bool allocateKartNumbers)
        {
            // Kept on the builder, not on the event, so it is read from this property rather than
            // from the built Event.
            AllocateKartNumbers = allocateKartNumbers;
            return this;
        }

        public EventBuilder WithNumberDisplayMode(NumberDisplayMode numberDisplayMode)
        {
            _event.NumberDisplayMode = numberDisplayMode;
            return this;
        }

        public EventBuilder WithTransponderMap()
        {
            // Only ever turns the flag on; nothing in this builder turns it off again.
            _event.UseTransponderMap = true;
            return this;
        }

        public EventBuilder WithBookingEventId(string bookingEventId)
        {
            _event.BookingEventId = bookingEventId;
            return this;
        }

        public EventBuilder WithBookingEventUri(string bookingEventUri)
        {
            _event.BookingEventUri = bookingEventUri;
            return this;
        }

        public EventBuilder WithBookingEventSource(EventSource eventSource)
        {
            _event.BookingEventSource = eventSource;
            return this;
        }

        public EventBuilder WithImportDate(DateTime importDate)
        {
            _event.LastImportDateTime = importDate;
            return this;
        }

        public EventBuilder PublishResultsToWeb(bool publish = true, string resultsEventCode = null)
        {
            // A plain call publishes with a null results code; the code is overwritten on every
            // call, including with publish false.
            _event.PublishResultsToWeb = publish;
            _event.ResultsEventCode = resultsEventCode;
            return this;
        }

        public EventBuilder ShowGridGeneration()
        {
            _event.ShowGridGeneration = true;
            return this;
        }

        public EventBuilder WithTeamCompetitors()
        {
            // The team flag and the team competitor type are set together so they cannot disagree.
            _event.IsTeamEvent = true;
            _event.CompetitorType = EventCompetitorType.Team;
            return this;
        }

        public EventBuilder WithDefaultRunDuration(SessionDuration duration)
        {
            _event.DefaultRunDuration = duration;
            return this;
        }

        /// <summary>
        /// An arrive-and-drive event: competitors run when they arrive, optionally each in a
        /// session of their own.
        /// </summary>
        public EventBuilder AsArriveAndDrive(bool? runSeparateSessions, TimeSpan? delayBetweenSessions, TimeSpan? hideCompetitorsAfter)
        {
            _event.IsArriveAndDriveEvent = true;
            // Null arguments are stored as null, leaving those settings unset rather than false or
            // zero.
            _event.RunSeparateSessions = runSeparateSessions;
            _event.DelayBetweenSessions = delayBetweenSessions;
            _event.HideCompetitorsAfter = hideCompetitorsAfter;
            return this;
        }

        public EventBuilder AutoPrintResults(bool autoPrint)
        {
            _event.AutoPrintResult = autoPrint;
            return this;
        }

        public EventBuilder AutoPrintLaptimes(bool autoPrint)
        {
            _event.AutoPrintLaptimes = autoPrint;
            return this;
        }

        /// <summary>
        /// Adds the championship; with createGroup its class gets a default group, marked with
        /// the championship's external class id and whether it uses the transponder map.
        /// </summary>
        public EventBuilder WithChampionship(Championship championship, bool createGroup = false, string externalClassId = null, bool useTransponderMap = false)
        {
            // The championship is passed on on every call; the group step below does not depend on
            // whether it was already there.
            _event.AddChampionships(new[] { championship });
            // A group is only made when createGroup is set, the championship has a race class, and
            // no existing group already has that class, so a second call for the same class adds
            // no second group.
            if (createGroup && championship.RaceClass != null && _event.Groups.All(g => g.RaceClass != championship.RaceClass))
            {
                // Built with the transponder-map setting passed to this method, not with the
                // event's own UseTransponderMap flag.
                var group = CompetitorGroup.DefaultFor(championship.RaceClass, useTransponderMap);
                group.ExternalClassId = externalClassId;
                _event.AddGroup(group);
            }

            return this;
        }

        public EventBuilder WithCompetitorGroup(CompetitorGroup group)
        {
            // The same group instance is added once even if this is called repeatedly with it.
            if (!_event.Groups.Contains(group))
            {
                _event.AddGroup(group);
            }

            return this;
        }

        /// <summary>
        /// Adds the competitor; a new one (in no championship yet) joins the event's championship
        /// for its class, which saves it.
        /// </summary>
        public EventBuilder WithCompetitor(Competitor competitor, CompetitorGroup group)
        {
            if (competitor.Championship == null)
            {
                // The competitor joins the first championship whose class id equals its own. When
                // both race classes are null, null equals null and that matches. If nothing
                // matches, ?. skips the call and the competitor stays in no championship.
                _event.Championships.FirstOrDefault(c => c.RaceClass?.Id == competitor.RaceClass?.Id)?.AddCompetitor(competitor);
            }

            var eventCompetitor = _event.AddCompetitor(competitor, group);
            // Every competitor starts as not racing; Build overwrites IsRacing for all listed
            // competitors, so setting it between here and Build has no lasting effect.
            eventCompetitor.IsRacing = false;
            _competitors.Add(eventCompetitor);
            return this;
        }

        /// <summary>
        /// Adds a new competitor with the given number and name; the external id, when given,
        /// is the key the per-competitor settings use, and the transponder number is the
        /// competitor's own transponder.
        /// </summary>
        public EventBuilder WithCompetitor(
            string number,
            string name,
            RaceClass rc,
            bool isNovice,
            string subClass = null,
            int? transponderNumber = null,
            string externalId = null,
            CompetitorGroup cg = null,
            string resultsNickname = null,
            bool hideOnResults = false,
            string privenexId = null,
            string thirdPartyId = null)
        {
            // WasImported is true only when the external id has non-whitespace text, the same test
            // With uses, so only imported competitors can be reached by the per-competitor
            // setters.
            var competitor = new Competitor
            {
                Number = number,
                Name = name,
                RaceClass = rc,
                SubClass = subClass,
                ExternalId = externalId,
                ResultsNickname = resultsNickname,
                HideOnResults = hideOnResults,
                GlobalPrivenexId = privenexId,
                ThirdPartyId = thirdPartyId,
                WasImported = !string.IsNullOrWhiteSpace(externalId)
            };
            // Without a transponder number the competitor's own default PersonalTransponder is
            // left as it is.
            if (transponderNumber.HasValue)
            {
                competitor.PersonalTransponder = transponderNumber.Value;
            }

            WithCompetitor(competitor, cg);
            // The overload just called always appends the new EventCompetitor, so the last list
            // entry is the one for this competitor and gets the novice flag.
            _competitors[_competitors.Count - 1].IsNovice = isNovice;
            return this;
        }

        public EventBuilder WithCompetitor(string number, string name, RaceClass rc, CompetitorGroup grp)
        {
            // No external id is passed, so competitors added this way can never be reached by
            // IsSignedOn or the other per-competitor setters.
            return WithCompetitor(number, name, rc, false, cg: grp);
        }

        public EventBuilder WithAllCompetitorsSignedOn()
        {
            _allSignedOn = true;
            return this;
        }

        public EventBuilder IsSignedOn(int raceClassId, string externalId)
        {
            // A competitor that is not found is ignored silently, so this must come after the
            // matching WithCompetitor call.
            return With(raceClassId, externalId, ec => _signedOn.Add(ec));
        }

        public EventBuilder WithEmailResults(int raceClassId, string externalId, bool emailResults)
        {
            return With(raceClassId, externalId, ec => ec.EmailResults = emailResults);
        }

        public EventBuilder WithPrintLaptimes(int raceClassId, string externalId, bool printLaptimes)
        {
            return With(raceClassId, externalId, ec => ec.PrintLaptimes = printLaptimes);
        }

        public EventBuilder WithLastBookingChanged(int raceClassId, string externalId, DateTimeOffset? lastChanged)
        {
            return With(raceClassId, externalId, ec => ec.BookingLastChange = lastChanged);
        }

        public EventBuilder WithBookingHash(int raceClassId, string externalId, int bookingHash)
        {
            return With(raceClassId, externalId, ec => ec.BookingHash = bookingHash);
        }

        public EventBuilder WithChassis(int raceClassId, string externalId, string chassis)
        {
            return With(raceClassId, externalId, ec => ec.Chassis = chassis);
        }

        public EventBuilder WithEngine(int raceClassId, string externalId, string engine)
        {
            return With(raceClassId, externalId, ec => ec.Engine = engine);
        }

        public EventBuilder WithCountryCode(int raceClassId, string externalId, string countryCode)
        {
            // Country, licence number and membership date are written to the shared Competitor,
            // not to the event entry.
            return With(raceClassId, externalId, ec => ec.Competitor.CountryCode = countryCode);
        }

        public EventBuilder WithLicenseNumber(int raceClassId, string externalId, string licenseNumber)
        {
            return With(raceClassId, externalId, ec => ec.Competitor.LicenseNumber = licenseNumber);
        }

        public EventBuilder WithMembershipStartDate(int raceClassId, string externalId, DateTime membershipStartDate)
        {
            return With(raceClassId, externalId, ec => ec.Competitor.MembershipStartDate = membershipStartDate);
        }

        public EventBuilder WithExternalTeamId(int raceClassId, string externalId, string externalTeamId)
        {
            return With(raceClassId, externalId, ec => ec.ExternalTeamId = externalTeamId);
        }

        public EventBuilder WithHireTransponder(int raceClassId, string externalId, int hireTransponder)
        {
            return With(raceClassId, externalId, ec => ec.HireTransponder = hireTransponder);
        }

        public EventBuilder WithIsClubMember(int raceClassId, string externalId)
        {
            // This and WithLateEntry can only set their flag to true.
            return With(raceClassId, externalId, ec => ec.IsMember = true);
        }

        public EventBuilder WithLateEntry(int raceClassId, string externalId)
        {
            return With(raceClassId, externalId, ec => ec.IsLateEntry = true);
        }

        public EventBuilder WithRegistrationOrder(int raceClassId, string externalId, short? registrationOrder)
        {
            return With(raceClassId, externalId, ec => ec.RegistrationOrder = registrationOrder);
        }

        public EventBuilder WithTeam(int raceClassId, string externalId, string teamName)
        {
            return With(raceClassId, externalId, ec => ec.TeamName = teamName);
        }

        public EventBuilder WithTeamDrivers(int raceClassId, string externalId, IEnumerable<string> drivers)
        {
            // The drivers are copied into a new list when a competitor matches; with no match the
            // sequence is never read.
            return With(raceClassId, externalId, ec => ec.Drivers = drivers.ToList());
        }

        public EventBuilder WithUnregistered(int raceClassId, string externalId, bool unregistered)
        {
            return With(raceClassId, externalId, ec => ec.Unregistered = unregistered);
        }

        /// <summary>
        /// The event, with the signed-on competitors racing.
        /// </summary>
        public Event Build()
        {
            // Local time, taken again on each Build call.
            _event.CreatedDateTime = DateTime.Now;
            foreach (var eventCompetitor in _competitors)
            {
                // Example: with _allSignedOn false and only competitor B in the set, B races and A
                // and C do not.
                eventCompetitor.IsRacing = _allSignedOn || _signedOn.Contains(eventCompetitor);
            }

            return _event;
        }

        /// <summary>
        /// Applies the change to every listed competitor whose race class id equals raceClassId and
        /// whose external id equals externalId. For example, With(3, "A12", apply) changes each
        /// competitor in class 3 with external id "A12", so duplicates both change. A competitor
        /// with no race class never matches, because a null id is not equal to an int. A blank
        /// externalId matches nothing.
        /// </summary>
        private EventBuilder With(int raceClassId, string externalId, Action<EventCompetitor> apply)
        {
            foreach (var eventCompetitor in _competitors.Where(ec =>
                         ec.Competitor?.RaceClass?.Id == raceClassId
                         && !string.IsNullOrWhiteSpace(externalId)
                         && ec.Competitor.ExternalId == externalId))
            {
                apply(eventCompetitor);
            }

            return this;
        }
    }
}

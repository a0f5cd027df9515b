/*
 * Tests that an event can be created from a booking fetched over HTTP, and that a later re-sync
 * finds nothing to change. The constructor picks a free loopback port and starts an HttpListener
 * on it, then leaves a background loop answering requests for two bookings. Each test first points
 * the fixture's promoter at that listener with a token. It then creates an event through either
 * the general import service or the composite import command, and checks the competitors, sessions
 * and championship entries, and that FindImportChanges reports an empty list. The Club fixture is
 * shared by the class, but each test instance starts its own listener.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Client.Services.Import;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// An event created from a booking of the club's booking system (a receiver in the test
    /// answering as the Jalnotia event manager does), then re-synced with it.
    /// </summary>
    public class BookingImportJobTests : IClassFixture<BookingImportJobTests.Club>, IDisposable
    {
        /// <summary>
        /// First booking: one class with two entrants, each with a race number and a transponder
        /// number that the first test expects to find as the competitor's personal transponder.
        /// </summary>
        private const string Booking = @"{""event"":{""id"":""J1"",""name"":""Round 1"",""date"":""2026-06-07"",""start_time"":""2026-06-07T09:30:00.000Z"",""type"":""RACE"",
            ""classes"":[{""id"":""C1"",""name"":""Senior"",""champ_code"":""SNR"",""entrants"":[
                {""id"":""E1"",""customer_id"":""501"",""name"":""Alice Archer"",""number"":""11"",""tx_number"":""4001"",""license_number"":""L-501"",""country"":""GBR""},
                {""id"":""E2"",""customer_id"":""502"",""name"":""Ben Baker"",""number"":""22"",""tx_number"":""4002"",""class"":""Heavy""}]}]}}";

        /// <summary>
        /// Second booking: one class whose champ_code matches the class the composite test adds,
        /// with three entrants. The third entrant's name matches the championship competitor the
        /// test stores beforehand.
        /// </summary>
        private const string JuniorBooking = @"{""event"":{""id"":""J2"",""name"":""Junior Cup"",""date"":""2026-06-14"",""start_time"":""2026-06-14T09:30:00.000Z"",""type"":""RACE"",
            ""classes"":[{""id"":""C2"",""name"":""Junior"",""champ_code"":""JNR"",""entrants"":[
                {""id"":""E3"",""customer_id"":""601"",""name"":""Cal Carter"",""number"":""31"",""tx_number"":""5001""},
                {""id"":""E4"",""customer_id"":""602"",""name"":""Dee Drew"",""number"":""32"",""tx_number"":""5002""},
                {""id"":""E5"",""customer_id"":""603"",""name"":""Eve Ellis"",""number"":""33"",""tx_number"":""5003""}]}]}}";

        private readonly Club _club;
        /// <summary>
        /// Owned by this test instance; Dispose closes it, which ends the answer loop's IsListening
        /// condition.
        /// </summary>
        private readonly HttpListener _bookingSystem = new HttpListener();
        private readonly string _address;

        public BookingImportJobTests(Club club)
        {
            _club = club;
            // Port 0 lets the OS choose a free port. The TcpListener is stopped at once so that
            // the HttpListener can take the same port under an http prefix.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            // HttpListener prefixes must end with a slash.
            _bookingSystem.Prefixes.Add(_address + "/");
            _bookingSystem.Start();
            // The task is discarded so that the loop keeps answering in the background while the
            // test runs.
            _ = AnswerBookings();
        }

        public void Dispose()
        {
            _bookingSystem.Close();
        }

        /// <summary>
        /// Answers one request per pass for as long as the listener is open. Only the two event
        /// paths, sent with the expected Authorization header, get their booking and a 200;
        /// anything else gets "{}" and a 404.
        /// </summary>
        private async Task AnswerBookings()
        {
            while (_bookingSystem.IsListening)
            {
                var context = await _bookingSystem.GetContextAsync();
                // Routing is by AbsolutePath alone, so a query string on the request does not
                // change which booking is chosen.
                var booking = context.Request.Url.AbsolutePath == "/api/v1/events/J1.json" ? Booking : context.Request.Url.AbsolutePath == "/api/v1/events/J2.json" ? JuniorBooking : null;
                // Both the path and the token must match: a wrong token gets the same 404 as an
                // unknown event.
                var known = booking != null && context.Request.Headers["Authorization"] == "Token token=secret";
                var body = Encoding.UTF8.GetBytes(known ? booking : "{}");
                context.Response.StatusCode = known ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }

        [Fact]
        public async Task EventFromBooking_HasTheBookedCompetitors_AndAResyncWithNoChangeFindsNone()
        {
            // Puts the listener's address and token on the promoter before any import call reads
            // them.
            await UseTheBookingSystem();
            var template = (await _club.Client.Templates.GetEventTemplates(true)).Templates.Single(t => t.Name == "Driver Only");
            var service = new GeneralEventImportService(_club.Client, NullLogger.Instance);
            // Fetches booking J1 for the promoter and the event's date, and returns settings built
            // from the chosen template. CreateEvent then takes those settings back as separate
            // arguments.
            var settings = await service.Initialize("J1", _club.PromoterId, new DateTime(2026, 6, 7), template.Id, template.Name, template.TemplateParameters);

            // The event is made at the fixture's track, with an empty competitor-group array.
            var (success, eventId, error) = await service.CreateEvent(settings.Template, settings.Booking, settings.EventName, _club.TrackId, settings.ImportDrivers, null, 0,
                settings.ClassSettings, new CompetitorGroupTemplateInfo[0]);

            Assert.True(success, error);
            var competitors = (await _club.Client.GetEventCompetitors(eventId, null, null, null)).Competitors.OrderBy(c => c.Number);
            // The tuples are (number, personal transponder, hire transponder). Each booked
            // transponder lands as personal, and hire stays 0.
            Assert.Equal(new[] { ("11", 4001, 0), ("22", 4002, 0) }, competitors.Select(c => (c.Number, c.PersonalTransponder, c.HireTransponder)));
            // Compares the stored event against the booking again; empty change lists mean the
            // import kept everything the booking holds.
            var resync = await _club.Client.Import.FindImportChanges(eventId);
            Assert.True(resync.Success, resync.Error);
            Assert.Empty(resync.Changes);
            Assert.Empty(resync.NewOrChangedCompetitors);
        }

        [Fact]
        public async Task CompositeEventFromBooking_HasTheBookedEntrantsSessionsAndMerge_ReusesTheStoredOne_AndAResyncFindsNoChange()
        {
            await UseTheBookingSystem();
            // The code "JNR" matches the booking's champ_code, so the booked class maps onto this
            // class.
            var juniorId = (await _club.Client.AddRaceClass("JNR", "Junior", new SubClassInfo[0], false, false, true, true, TimeStamp.Precision.Thousandths, false, 0, "#FFFFFF", "#000000", "#FFFF00", "#000000")).RaceClassId;
            Assert.True((await _club.Client.AddChampionship(juniorId, "Junior Championship")).Success);
            var championshipId = (await _club.Client.GetChampionships(false)).Championships.Single(c => c.RaceClassCode == "JNR").ChampionshipId;
            // Stores a championship competitor named like the third junior entrant but with number
            // 9 instead of 33. The later id and count checks then show whether the import reuses
            // this record.
            Assert.True((await _club.Client.AddChampionshipCompetitors(championshipId, new[] { new AddChampionshipCompetitorsInfo { Number = "9", Name = "Eve Ellis" } })).Success);
            var stored = (await _club.Client.GetChampionshipCompetitors(championshipId)).Competitors.Single();
            // Builds two heats in group "Heats" at sequences 2 and 3, after the practice at
            // sequence 1. Session type 4 is the type the heat tests also select heats by.
            var heats = new[] { 1, 2 }.Select(h => new SessionTemplateInfo { Name = "Heat " + h, SessionTypeId = 4, Duration = "5L", AllCompetitors = true, Group = "Heats", Sequence = 1 + h }).ToArray();
            Assert.True((await _club.Client.Templates.SaveEventTemplate(0, "Junior Heats", EventType.General, 1, "", new EventTemplateArgs
            {
                TemplateName = "Junior Heats", KartAssignmentType = KartAssignmentType.Manual, CompetitorGroups = new CompetitorGroupTemplateInfo[0], GenerateGridsForGroups = new GridGenerationOptions[0],
                Sessions = new[] { new SessionTemplateInfo { Name = "Practice", SessionTypeId = 1, Duration = "10m", AllCompetitors = true, Sequence = 1 } }.Concat(heats).ToArray(),
                Merges = new[] { new MergeTemplateInfo { Name = "Heats result", MergeTypeId = 4, GroupNames = new[] { "Heats" } } }
            })).Success);
            // Loads the booking as an editable model, so the test can set the track and the class
            // group's template before creating the event.
            var loaded = await _club.Client.Import.LoadEvent(_club.PromoterId, "J2", new DateTime(2026, 6, 14));
            Assert.True(loaded.Success, loaded.Error);
            var booked = loaded.Event;
            booked.TrackId = _club.TrackId;
            // The template id is looked up by name, because the save call's response is only
            // checked for success.
            booked.ClassGroups.Single().Template = (await _club.Client.Templates.GetEventTemplates(true)).Templates.Single(t => t.Name == "Junior Heats").Id;

            var created = await _club.Client.CreateCompositeEventFromImport(booked);

            Assert.True(created.Success, created.Error);
            var competitors = (await _club.Client.GetEventCompetitors(created.NewEventId, null, null, null)).Competitors.OrderBy(c => c.Number);
            // Ordering by number as a string is safe here because every number has two digits.
            Assert.Equal(new[] { ("31", "Cal Carter", 5001, "JNR", "Junior"), ("32", "Dee Drew", 5002, "JNR", "Junior"), ("33", "Eve Ellis", 5003, "JNR", "Junior") },
                competitors.Select(c => (c.Number, c.Name, c.PersonalTransponder, c.ClassCode, c.GroupName)));
            // The last competitor by number is 33, so its id matching the stored record shows that
            // the record was reused rather than copied.
            Assert.Equal(stored.CompetitorId, competitors.Last().CompetitorId);
            // One stored competitor plus two new ones makes three: the reused record is not added
            // twice.
            Assert.Equal(3, (await _club.Client.GetChampionshipCompetitors(championshipId)).Competitors.Length);
            var sessions = (await _club.Client.GetEventSessionList(created.NewEventId)).Sessions;
            // Each name is the session type code followed by the template's session name, with the
            // class name put in front of that name.
            Assert.Equal(new[] { "PR Junior Practice", "H Junior Heat 1", "H Junior Heat 2" }, sessions.Where(s => s.Type == SessionListTypeInfo.Session).OrderBy(s => s.Number).Select(s => s.SessionTypeCode + " " + s.Name));
            // The merge named in the template gets the same class-name prefix.
            Assert.Single(sessions, s => s.Type == SessionListTypeInfo.Merge && s.Name == "Junior Heats result");
            var resync = await _club.Client.Import.FindImportChanges(created.NewEventId);
            Assert.True(resync.Success, resync.Error);
            Assert.Empty(resync.Changes);
            Assert.Empty(resync.NewOrChangedCompetitors);
        }

        private async Task UseTheBookingSystem()
        {
            // Reads the whole promoter so that every other field can be sent back unchanged.
            var p = (await _club.Client.GetPromoter(_club.PromoterId)).Promoter;
            // UpdatePromoter takes every promoter field. Only the event source, address and token
            // are set from this test, and one string array is passed empty.
            Assert.True((await _club.Client.UpdatePromoter(p.PromoterId, p.Name, p.Website, p.Email, p.PhoneNumber, p.ReportImageFullName, p.ReportHeaderHeight, p.WebPublishUri, p.ResultsSiteId,
                p.ResultApiUri, p.ResultApiToken, EventSource.JALNOTIA, _address, "secret", p.ImportKey, p.SearchStartOffset, p.SearchEndOffset, p.FirstHeatInOrderOfEntry, p.ClassificationOption,
                p.ClassifiationLaps, p.ClassificationPercentage, p.AutoConfirmResults, p.IsDefaultPromoter, p.DefaultKartAssignmentType, p.DriverNumberDisplayMode, p.PenaltyApplicationOrder,
                p.RaceNumbersForQualifying, p.ReportFooterImageFullName, p.DefaultGridReportFormat, p.PublicResultUrlRoot, p.NumberOfRecordsToPrint, p.PlacePenaltyMode, p.DisableReportScaling,
                p.AutoHoldResult, p.ShowNationality, new string[0], p.LateEntriesOnBackOfGrid, p.CompetitorResultReportText, p.CompetitorResultReportImage, p.PaperSize, p.PublishScheduledStartTimes,
                p.QualifyingSessionPercentageThreshold, p.PublishNotifications, p.PublishSessionRunningTime, p.IncludeDnfInReverseGrids, p.IncludeDnsInReverseGrids, p.IncludeDsqInReverseGrids)).Success);
        }

        /// <summary>
        /// Adds no arrangement of its own; the base run supplies the client, promoter and track
        /// that these tests use.
        /// </summary>
        public sealed class Club : TimedServiceRun
        {
            protected override Task Arrange()
            {
                return Task.CompletedTask;
            }
        }
    }
}

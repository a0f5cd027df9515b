using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Client.Services.Import;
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
        private const string Booking = @"{""event"":{""id"":""J1"",""name"":""Round 1"",""date"":""2026-06-07"",""start_time"":""2026-06-07T09:30:00.000Z"",""type"":""RACE"",
            ""classes"":[{""id"":""C1"",""name"":""Senior"",""champ_code"":""SNR"",""entrants"":[
                {""id"":""E1"",""customer_id"":""501"",""name"":""Alice Archer"",""number"":""11"",""tx_number"":""4001"",""license_number"":""L-501"",""country"":""GBR""},
                {""id"":""E2"",""customer_id"":""502"",""name"":""Ben Baker"",""number"":""22"",""tx_number"":""4002"",""class"":""Heavy""}]}]}}";

        private readonly Club _club;
        private readonly HttpListener _bookingSystem = new HttpListener();
        private readonly string _address;

        public BookingImportJobTests(Club club)
        {
            _club = club;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            _bookingSystem.Prefixes.Add(_address + "/");
            _bookingSystem.Start();
            _ = AnswerBookings();
        }

        public void Dispose()
        {
            _bookingSystem.Close();
        }

        private async Task AnswerBookings()
        {
            while (_bookingSystem.IsListening)
            {
                var context = await _bookingSystem.GetContextAsync();
                var known = context.Request.Url.AbsolutePath == "/api/v1/events/J1.json" && context.Request.Headers["Authorization"] == "Token token=secret";
                var body = Encoding.UTF8.GetBytes(known ? Booking : "{}");
                context.Response.StatusCode = known ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }

        [Fact]
        public async Task EventFromBooking_HasTheBookedCompetitors_AndAResyncWithNoChangeFindsNone()
        {
            var p = (await _club.Client.GetPromoter(_club.PromoterId)).Promoter;
            Assert.True((await _club.Client.UpdatePromoter(p.PromoterId, p.Name, p.Website, p.Email, p.PhoneNumber, p.ReportImageFullName, p.ReportHeaderHeight, p.WebPublishUri, p.ResultsSiteId,
                p.ResultApiUri, p.ResultApiToken, EventSource.JALNOTIA, _address, "secret", p.ImportKey, p.SearchStartOffset, p.SearchEndOffset, p.FirstHeatInOrderOfEntry, p.ClassificationOption,
                p.ClassifiationLaps, p.ClassificationPercentage, p.AutoConfirmResults, p.IsDefaultPromoter, p.DefaultKartAssignmentType, p.DriverNumberDisplayMode, p.PenaltyApplicationOrder,
                p.RaceNumbersForQualifying, p.ReportFooterImageFullName, p.DefaultGridReportFormat, p.PublicResultUrlRoot, p.NumberOfRecordsToPrint, p.PlacePenaltyMode, p.DisableReportScaling,
                p.AutoHoldResult, p.ShowNationality, new string[0], p.LateEntriesOnBackOfGrid, p.CompetitorResultReportText, p.CompetitorResultReportImage, p.PaperSize, p.PublishScheduledStartTimes,
                p.QualifyingSessionPercentageThreshold, p.PublishNotifications, p.PublishSessionRunningTime, p.IncludeDnfInReverseGrids, p.IncludeDnsInReverseGrids, p.IncludeDsqInReverseGrids)).Success);
            var template = (await _club.Client.Templates.GetEventTemplates(true)).Templates.Single(t => t.Name == "Driver Only");
            var service = new GeneralEventImportService(_club.Client, NullLogger.Instance);
            var settings = await service.Initialize("J1", _club.PromoterId, new DateTime(2026, 6, 7), template.Id, template.Name, template.TemplateParameters);

            var (success, eventId, error) = await service.CreateEvent(settings.Template, settings.Booking, settings.EventName, _club.TrackId, settings.ImportDrivers, null, 0,
                settings.ClassSettings, new CompetitorGroupTemplateInfo[0]);

            Assert.True(success, error);
            var competitors = (await _club.Client.GetEventCompetitors(eventId, null, null, null)).Competitors.OrderBy(c => c.Number);
            Assert.Equal(new[] { ("11", 4001, 0), ("22", 4002, 0) }, competitors.Select(c => (c.Number, c.PersonalTransponder, c.HireTransponder)));
            var resync = await _club.Client.Import.FindImportChanges(eventId);
            Assert.True(resync.Success, resync.Error);
            Assert.Empty(resync.Changes);
            Assert.Empty(resync.NewOrChangedCompetitors);
        }

        public sealed class Club : TimedServiceRun
        {
            protected override Task Arrange()
            {
                return Task.CompletedTask;
            }
        }
    }
}

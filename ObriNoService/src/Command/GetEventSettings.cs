/*
 * Builds the settings summary for one event from a read-only session. It combines the event's own
 * fields with settings held on its promoter, the track id, and facts derived from the event's
 * championships.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetEventSettings : CommandBase<GetEventSettingsArgs, GetEventSettingsArgs.Response, GetEventSettingsImpl>
    {
        public override string Name
        {
            get { return GetEventSettingsArgs.Command; }
        }
    }

    public class GetEventSettingsImpl : CommandImplBase<GetEventSettingsArgs, GetEventSettingsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetEventSettingsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetEventSettingsArgs.Response Execute(GetEventSettingsArgs args)
        {
            // Loaded first so the HasKarts check below can test each championship's race class id
            // against this list.
            var kartClasses = _nhSession.GetKartClasses();
            var evt = _nhSession.Query<Event>().Where(ev => ev.Id == args.EventId).SingleOrDefault();

            // An unset ShowGridGeneration on the event and an unset ShowNationality on the
            // promoter both count as false. CanResyncCompetitors holds only for the competitor and
            // championship booking-app sources. IsChampEvent needs a championship with at least
            // one round, and HasKarts needs a championship whose race class id is among the kart
            // classes. An event with no championships gets false for both.
            var eventSettings = new EventSettingsInfo
            {
                EventId = evt.Id,
                PromoterId = evt.Promoter.Id,
                Name = evt.Name,
                EventType = evt.EventType,
                EventStartDate = evt.Date,
                EventEndDate = evt.EndDate,
                RetainKartAcrossSessions = evt.RetainKartAcrossSessions,
                UseTransponderMap = evt.UseTransponderMap,
                IsTeamEvent = evt.IsTeamEvent,
                BookingEventId = evt.BookingEventId,
                EventSource = evt.BookingEventSource,
                CanResyncCompetitors = evt.BookingEventSource == ObriNo.Core.Enums.EventSource.CompetitorBookingApp || evt.BookingEventSource == ObriNo.Core.Enums.EventSource.ChampionshipBookingApp,
                DriverNumberDisplayMode = evt.NumberDisplayMode,
                ShowGridGeneration = evt.ShowGridGeneration ?? false,
                CompetitorType = evt.CompetitorType,
                DefaultGridReportFormat = evt.Promoter.DefaultGridReportFormat,
                FirstHeatInOrderOfEntry = evt.Promoter.FirstHeatInOrderOfEntry,
                ShowNationality = evt.Promoter.ShowNationality ?? false,
                TrackId = evt.Track.Id,
                IsChampEvent = evt.Championships.Any(c => c.NumberOfRounds > 0),
                HasKarts = evt.Championships.Any(c => kartClasses.Contains(c.RaceClass.Id)),
            };

            return Success(new GetEventSettingsArgs.Response
            {
                EventSettings = eventSettings
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}

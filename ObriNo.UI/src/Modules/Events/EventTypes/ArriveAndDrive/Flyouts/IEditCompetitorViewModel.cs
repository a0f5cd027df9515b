/*
 * Flyout contract whose asynchronous Show takes event, session and competitor identifiers, a name
 * and a class. It also takes a run duration, a nullable kart identifier and the event's
 * championships.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
    public interface IEditCompetitorViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, int eventCompetitorId, int raceCompetitorId, string competitorName, int raceClassId, SessionDuration runDuration, int? kartId, EventChampionshipInfo[] eventChampionships);
    }
}

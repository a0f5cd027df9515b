/*
 * Contract for an event-creation template wizard. Initialize loads the booking details and the
 * template text. MoveToNextStep and MoveBack page through the steps, and CreateSessions produces
 * the outcome. Error, MustShowUi and the page and forward flags describe the wizard's current
 * state.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Templates
{
    public interface ITemplateViewModel : INotifyPropertyChanged
    {
        string Name { get; }

        Task Initialize(
            string externalEventBookingId,
            int? promoterId,
            DateTime externalEventDate,
            int templateId,
            string templateName,
            string template);

        Task<Tuple<bool, int, string>> CreateSessions();

        Task MoveToNextStep();

        Task MoveBack();

        string Error { get; }

        bool MustShowUi { get; }

        bool IsFirstPage { get; }

        bool IsLastPage { get; }

        bool CanGoForward { get; }
    }
}

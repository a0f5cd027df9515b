/*
 * Flyout for creating an event from a template view model. Show passes in the external booking,
 * the template details, and a callback for changing the template.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events.Templates;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public interface ICreateEventFlyoutViewModel : IFlyoutBaseViewModel
    {
        Task Show(ITemplateViewModel template, string externalEventId, DateTime externalEventDate, int? promoterId, int templateId, string templateName, string parameters, Action changeTemplate);
    }
}

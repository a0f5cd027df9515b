/*
 * Partial flyout contract shown synchronously with an event identifier, a default SessionDuration
 * and a start DateTime.
 */
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using System;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    public partial interface IAddCompetitorRegistrationViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId, SessionDuration defaultRunDuration, DateTime startTime);
    }
}

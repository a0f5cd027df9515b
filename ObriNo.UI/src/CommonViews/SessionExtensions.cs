/*
 * Copies a session record's identity, schedule, timing and result-version fields onto the caller's
 * SessionSelectionViewModel and returns that same instance. Status comes from a separate MapStatus
 * extension on the session, while the raw State is copied alongside it.
 */
using ObriNo.Core.Enums;
using ObriNo.UI.Modules.Events.EventTypes.Endurance;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews
{
    public static class SessionExtensions
    {
        public static SessionSelectionViewModel MapSession(this SessionInfo s, SessionSelectionViewModel vm)
        {
            vm.SessionId = s.SessionId;
            vm.EventId = s.EventId;
            vm.EventName = s.EventName;
            vm.EventStartDate = s.EventStartDate;
            vm.Name = s.SessionName;
            vm.ScheduledStartTime = s.ScheduledStartTime;
            vm.StartTime = s.SessionStartTime;
            vm.EndTime = s.SessionEndTime;
            vm.LastPrinted = s.LastPrintedTime;
            vm.Duration = s.Duration;
            vm.Status = s.MapStatus();
            vm.State = s.State;
            vm.ResultVersion = s.CurrentResultVersion;
            vm.NumberOfCompetitors = s.NumberOfCompetitors;
            return vm;
        }
    }
}

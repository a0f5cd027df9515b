/*
 * Translates session state values from service contract types into the UI's SessionStatus. The
 * SessionState mapping covers five values. The SessionListInfo mapping covers eight, adding
 * NoResult, PartialResultAvailable and ResultAvailable. The SessionInfo overload reads its Status
 * and delegates to the SessionState mapping.
 */
using System;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Timing
{
    public static class SessionInfoExtensions
    {
        /// <summary>
        /// Reads sessionInfo.Status directly, so a null SessionInfo throws before any mapping
        /// happens.
        /// </summary>
        public static SessionStatus MapStatus(this SessionInfo sessionInfo)
        {
            return MapStatus(sessionInfo.Status);
        }

        /// <summary>
        /// NotStarted becomes Pending, InProgress becomes Running and ResultConfirmed becomes
        /// ResultIssued; RedFlag and Finished keep their names.
        /// </summary>
        public static SessionStatus MapStatus(this SessionState state)
        {
            switch (state)
            {
                case SessionState.NotStarted:
                    return SessionStatus.Pending;
                case SessionState.InProgress:
                    return SessionStatus.Running;
                case SessionState.RedFlag:
                    return SessionStatus.RedFlag;
                case SessionState.Finished:
                    return SessionStatus.Finished;
                case SessionState.ResultConfirmed:
                    return SessionStatus.ResultIssued;
                default:
                    // Any other value, such as an out-of-range integer cast to SessionState,
                    // throws rather than falling back to a default status.
                    throw new InvalidOperationException("Unknown status " + state);
            }
        }

        /// <summary>
        /// Uses its own switch over SessionListStatusInfo; the five values it shares by name with
        /// SessionState map to the same statuses as in the overload above.
        /// </summary>
        public static SessionStatus MapStatus(this SessionListInfo sessionInfo)
        {
            switch (sessionInfo.Status)
            {
                case SessionListStatusInfo.NotStarted:
                    return SessionStatus.Pending;
                case SessionListStatusInfo.InProgress:
                    return SessionStatus.Running;
                case SessionListStatusInfo.RedFlag:
                    return SessionStatus.RedFlag;
                case SessionListStatusInfo.Finished:
                    return SessionStatus.Finished;
                case SessionListStatusInfo.ResultConfirmed:
                    return SessionStatus.ResultIssued;
                case SessionListStatusInfo.NoResult:
                    return SessionStatus.NoResult;
                case SessionListStatusInfo.PartialResultAvailable:
                    return SessionStatus.PartialResultAvailable;
                case SessionListStatusInfo.ResultAvailable:
                    return SessionStatus.ResultAvailable;
                default:
                    // Unmatched values throw, with the raw status included in the message.
                    throw new InvalidOperationException("Unknown status " + sessionInfo.Status);
            }
        }
    }
}

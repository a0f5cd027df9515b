/*
 * Asks for a session's confirmed result. The reply returns the result rows and the classes present
 * in the session, and flags whether there are changes not yet issued.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionResultArgs : CommandArgsBase<GetSessionResultArgs.Response>
    {
        public int SessionId { get; set; }
        public bool ForceRecalculate { get; set; }
        /// <summary>
        /// Class filters to apply to the result. ForceRecalculate asks for a fresh calculation
        /// rather than reuse of the existing one.
        /// </summary>
        public ClassFilterInfo[] ClassFilter { get; set; }
        public static readonly string Command = "GETSESRES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public ConfirmedResultInfo[] Result { get; set; }
            public SessionClassInfo[] ClassesInSession { get; set; }
            public bool HasUnissuedChanges { get; set; }
        }
    }
}

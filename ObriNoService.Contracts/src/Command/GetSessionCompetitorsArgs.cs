/*
 * Asks for the competitors on one session's list. The reply also gives the session name, the grid
 * type and whether the grid is split by class, so a client can lay out the grid.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionCompetitorsArgs : CommandArgsBase<GetSessionCompetitorsArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GETSESCMP";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public string SessionName { get; set; }
            /// <summary>
            /// Sent as text rather than an enum, so clients receive whatever string the server
            /// writes for the grid type.
            /// </summary>
            public string GridType { get; set; }
            public bool SplitGridByClass { get; set; }
            public SessionCompetitorInfo[] SessionCompetitors { get; set; }
            /// <summary>
            /// An enum from ObriNo.Core. Json.NET writes it as its numeric value unless
            /// configured otherwise.
            /// </summary>
            public NumberDisplayMode NumberDisplayMode { get; set; }
        }
    }
}

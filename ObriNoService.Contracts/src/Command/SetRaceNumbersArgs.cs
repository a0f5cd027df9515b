/*
 * Assigns race numbers to several sessions of one event in one request. Each entry pairs a session
 * id with a nullable number, and the reply returns the command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class SetRaceNumbersArgs : CommandArgsBase<SetRaceNumbersArgs.Response>
    {
        public int EventId { get; set; }
        public SessionRaceNumberInfo[] SessionNumbering { get; set; }

        public static readonly string Command = "SETRACENBRS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetRaceNumbersArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }

    /// <summary>
    /// One item of SessionNumbering. A null RaceNumber is a value distinct from any number,
    /// including 0.
    /// </summary>
    public class SessionRaceNumberInfo
    {
        public int SessionId { get; set; }
        public int? RaceNumber { get; set; }

        public SessionRaceNumberInfo()
        {

        }
    }

}

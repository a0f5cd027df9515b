/*
 * Request with timing settings and no session or event id of its own; TrackId, MinLaptime and
 * StartLapNumber are nullable, while ClockStartMode is a non-nullable enum and always carries a
 * value.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Command
{
    public class ChangeSessionTimingConfigurationArgs : CommandArgsBase<ChangeSessionTimingConfigurationArgs.Response>
    {
        public static readonly string Command = "CHGSESTMGCFG";

        public int? TrackId { get; set; }
        public ClockStartMode ClockStartMode { get; set; }
        public TimeStamp? MinLaptime { get; set; }
        public int? StartLapNumber { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}

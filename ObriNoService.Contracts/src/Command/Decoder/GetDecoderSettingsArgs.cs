/*
 * A parameterless request whose reply carries the whole decoder configuration: decoder type,
 * username and password, server address, time sync mode, photocell match threshold, the DisableAck
 * switch, external photocell settings and per-loop settings.
 */
using System.Text;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto.Decoder;

namespace ObriNoService.Contracts.Command.Decoder
{
    public class GetDecoderSettingsArgs : CommandArgsBase<GetDecoderSettingsArgs.Response>
    {
        public static readonly string Command = "GETDCDRSET";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetDecoderSettingsArgs.Command; }
            }

            public DecoderType DecoderType { get; set; }

            public string Username { get; set; }
            public string Password { get; set; }

            public string ServerAddress { get; set; }

            public TimeSyncModeInfo TimeSyncMode { get; set; }
            public int PhotocellMatchThreshold { get; set; }

            public bool DisableAck { get; set; }

            public ExternalPhotocellSettings ExternalPhotocellSettings { get; set; }

            /// <summary>
            /// The reply has the same fields as SaveDecoderSettingsArgs, so a reply read here can
            /// be copied field by field into a save request.
            /// </summary>
            public LoopSettingsInfo[] Loops { get; set; }
        }
    }
}

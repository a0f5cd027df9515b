/*
 * A request carrying a whole decoder configuration to be stored, with the same fields
 * GetDecoderSettingsArgs returns; its reply returns a LoopSettingsInfo array of its own.
 */
using System.Text;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto.Decoder;

namespace ObriNoService.Contracts.Command.Decoder
{
    public class SaveDecoderSettingsArgs : CommandArgsBase<SaveDecoderSettingsArgs.Response>
    {
        public static readonly string Command = "SAVEDCDRSET";

        public DecoderType DecoderType { get; set; }

        public string Username { get; set; }
        public string Password { get; set; }

        public string ServerAddress { get; set; }

        public TimeSyncModeInfo TimeSyncMode { get; set; }
        /// <summary>
        /// A plain int with no range check in this class, so any value, including zero or negative,
        /// passes through as sent.
        /// </summary>
        public int PhotocellMatchThreshold { get; set; }

        public bool DisableAck { get; set; }

        public LoopSettingsInfo[] Loops { get; set; }

        public ExternalPhotocellSettings ExternalPhotocellSettings { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return SaveDecoderSettingsArgs.Command; }
            }  

            /// <summary>
            /// This Loops array is separate from the request's, so the loop settings after the save
            /// come back with the result rather than being read from the request.
            /// </summary>
            public LoopSettingsInfo[] Loops { get; set; }
        }
    }
}

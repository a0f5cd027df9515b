/*
 * A parameterless request whose reply reports whether eflag is enabled, whether it can be enabled
 * and whether the knob is shown, plus an integer Filter.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class GetDriverNotificationSettingsArgs : CommandArgsBase<GetDriverNotificationSettingsArgs.Response>
    {
        public static readonly string Command = "NOT_GETSETNGS";        

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetDriverNotificationSettingsArgs.Command; }
            }
           
            public bool EflagEnabled { get; set; }

            public bool CanEnableEflag { get; set; }

            public bool ShowKnob { get; set; }

            /// <summary>
            /// An int array, so a reply can carry any number of filter values, including none, or a
            /// null reference.
            /// </summary>
            public int[] Filter { get; set; }
        }
    }
}

/*
 * A parameterless request whose reply reports whether an update is available. It gives the current
 * and available versions as System.Version objects, together with address, OS and display size
 * strings.
 */
using ObriNoService.Contracts.Dto;
using System;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class CheckEflagVersionArgs : CommandArgsBase<CheckEflagVersionArgs.Response>
    {
        public static readonly string Command = "NOT_CHKEFLGVER";

        

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return CheckEflagVersionArgs.Command; }
            }

            public bool UpdateAvailable { get; set; }

            /// <summary>
            /// Version is a reference type, so either version property can be null in a reply.
            /// </summary>
            public Version CurrentVersion { get; set; }

            public Version AvailableVersion { get; set; }

            public string Address { get; set; }

            public string OS { get; set; } 

            public string DisplaySize { get; set; }
        }
    }
}

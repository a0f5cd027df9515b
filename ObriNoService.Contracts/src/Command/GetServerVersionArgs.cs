/*
 * Asks the server for its version and takes no inputs. The reply carries the version as a plain
 * string.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class GetServerVersionArgs : CommandArgsBase<GetServerVersionArgs.Response>
    {
        public static readonly string Command = "GETSVRVER";
        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public string Version { get; set; }
        }
    }
}

/*
 * Saves one timing setting as a key and value pair. The value travels as a string whatever the
 * key, and the reply carries only the command code.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    public class SaveTimingSettingArgs : CommandArgsBase<SaveTimingSettingArgs.Response>
    {
        public TimingSettingKey Key { get; set; }
        public string Value { get; set; }
        public static readonly string Command = "SETTMGSTG";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}

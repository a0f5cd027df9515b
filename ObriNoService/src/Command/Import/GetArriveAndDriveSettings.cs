/*
 * Declares a command by pairing an argument type, its nested response type and an implementation
 * type through the generic base.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using ObriNo.Core.Enums;

namespace ObriNoService.Command.Import
{
    public class GetArriveAndDriveSettings : CommandBase<GetArriveAndDriveSettingsArgs, GetArriveAndDriveSettingsArgs.Response, GetArriveAndDriveSettingsImpl>
    {
        /// <summary>
        /// Reads the name from the argument type's constant, so the command and its arguments share
        /// one name.
        /// </summary>
        public override string Name => GetArriveAndDriveSettingsArgs.Command;
    }
}

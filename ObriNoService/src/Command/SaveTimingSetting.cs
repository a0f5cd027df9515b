/*
 * Applies one timing setting change from a command. The key and value go to the timing settings
 * model, then a TimingSettingChanged notification carrying the same pair is sent through the
 * messenger. SaveTimingSetting ties the command name to SaveTimingSettingImpl, which does the
 * work.
 */
using ObriNoService.Client;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class SaveTimingSetting : CommandBase<SaveTimingSettingArgs, SaveTimingSettingArgs.Response, SaveTimingSettingImpl>
    {
        #region Overrides of CommandBase<SaveTimingSettingArgs,SaveTimingSettingArgs.Response,SaveTimingSettingImpl>

        /// <summary>
        /// Name is taken from SaveTimingSettingArgs.Command, which ties this command to its args
        /// contract.
        /// </summary>
        public override string Name => SaveTimingSettingArgs.Command;

        #endregion
    }

    public class SaveTimingSettingImpl : CommandImplBase<SaveTimingSettingArgs, SaveTimingSettingArgs.Response>
    {
        private readonly RaceManagement.Timing.Engine.Model.ITimingSettings _timingSettings;
        private readonly ObriNo.Core.IMessenger _messenger;

        public SaveTimingSettingImpl(RaceManagement.Timing.Engine.Model.ITimingSettings timingSettings, ObriNo.Core.IMessenger messenger)
        {
            _timingSettings = timingSettings;
            _messenger = messenger;
        }

        #region Overrides of CommandImplBase<SaveTimingSettingArgs,SaveTimingSettingArgs.Response>

        public override SaveTimingSettingArgs.Response Execute(SaveTimingSettingArgs args)
        {
            // The update runs first, so if it throws, no notification is sent and no success
            // response is built.
            _timingSettings.UpdateSetting(args.Key, args.Value);
            _messenger.Send(new ObriNoService.Contracts.Notification.TimingSettingChanged()
            {
                SettingKey = args.Key,
                NewSettingValue = args.Value
            });
            return Success(new SaveTimingSettingArgs.Response());
        }

        #endregion
    }
}

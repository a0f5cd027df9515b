/*
 * Shows a notification that an eflag software update is available, with a fixed title and a
 * message that includes the current and available versions. The constructor also keeps both
 * versions, the address, OS, display size and timing service client, because the detail view is
 * built from them.
 */
using System;

using ObriNo.Core;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Notification.Models;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Notification
{
    public class EflagUpdateAvailableNotificationViewModel : NotificationViewModelBase
    {
        private readonly Version _currentVersion;
        private readonly Version _latestVersion;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly string _address;
        private readonly string _os;
        private readonly string _displaySize;

        public EflagUpdateAvailableNotificationViewModel(Version currentVersion, Version availableVersion, string address, string os, string displaySize, ITimingServiceClient timingServiceClient, Action<NotificationViewModelBase> stateChanged)
            : base("Eflag software update available", 
                   $"A software update is available for your eflag.  The current version is {currentVersion}, available version is {availableVersion}",
                   false, stateChanged)
        {
            _currentVersion = currentVersion;
            _latestVersion = availableVersion;
            _timingServiceClient = timingServiceClient;
            _address = address;
            _os = os;
            _displaySize = displaySize;
        }

        /// <summary>
        /// A new EflagUpdateViewModel is created on every read, so each access gets a fresh detail
        /// view and nothing carries over from an earlier one.
        /// </summary>
        public override ScreenEx DetailViewModel => new EflagUpdateViewModel(_timingServiceClient, _currentVersion, _latestVersion,_address, _os, _displaySize);
    }
}

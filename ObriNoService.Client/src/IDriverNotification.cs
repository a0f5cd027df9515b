/*
 * Declares the client surface for driver notifications and flags. Two observable streams push list
 * changes and current-notification changes to subscribers. Awaitable calls add, list, clear and
 * cancel notifications and session flags, read settings and show text. Further calls manage the
 * eflag display: restart, log download, version check and update.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Threading.Tasks;

    using ObriNo.Core.Enums;
    using ObriNoService.Contracts.Command.DriverNotification;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Contracts.Notification;
    using ObriNoService.Utils;

    public interface IDriverNotification
    {
        /// <summary>
        /// These streams deliver pushed events separately from the request and response calls
        /// below.
        /// </summary>
        IObservable<DriverNotificationsChanged> DriverNotificationsChanged { get; }
        IObservable<CurrentNotificationChanged> CurrentNotificationChanged { get; }

        /// <summary>
        /// The competitor is sent both as a race competitor id and as a competitor number string,
        /// so a number that is not purely digits can still be passed.
        /// </summary>
        [WebSocketClientMethod]
        Task<AddDriverNotificationArgs.Response> AddDriverNotification(int sessionId, int raceCompetitorId, string competitorNumber, string comment, DriverNotificationType type);

        [WebSocketClientMethod]
        Task<AddNotificationFlagArgs.Response> AddNotificationFlag(int sessionId, NotificationFlagTypeInfo type);

        [WebSocketClientMethod]
        Task<GetNotificationsArgs.Response> GetNotifications(int sessionId);

        /// <summary>
        /// notificationId is nullable, so a clear can be requested by type alone without naming a
        /// notification.
        /// </summary>
        [WebSocketClientMethod]
        Task<ClearCurrentNotificationArgs.Response> ClearCurrentNotification(DriverNotificationType type, int? notificationId);

        [WebSocketClientMethod]
        Task<ClearNotificationFlagArgs.Response> ClearFlag(int sessionId, NotificationFlagTypeInfo type);

        [WebSocketClientMethod]
        Task<CancelNotificationArgs.Response> CancelNotification(int notificationId);

        [WebSocketClientMethod]
        Task<GetDriverNotificationSettingsArgs.Response> GetSettings();

        [WebSocketClientMethod]
        Task<ShowTextArgs.Response> ShowText(string text);

        [WebSocketClientMethod]
        Task<RestartFflagArgs.Response> RestartFflag();

        [WebSocketClientMethod]
        Task<DownloadEflagLogFilesArgs.Response> DownloadEflagLogFiles();

        [WebSocketClientMethod]
        Task<CheckEflagVersionArgs.Response> CheckEflagVersion();

        /// <summary>
        /// displaySize is passed as a string, not an enum, so no set of values is enforced here.
        /// </summary>
        [WebSocketClientMethod]
        Task<UpdateEflagArgs.Response> UpdateEflag(string displaySize);
    }
}

/*
 * Exposes eflag and driver notification actions as HTTP endpoints, each forwarding its body or
 * query values unchanged to the timing service's DriverNotification client. Most endpoints return
 * an empty 200 once the awaited call completes without inspecting its result, while notifications
 * returns the list it gets back. The controller derives directly from ControllerBase, so the
 * device and client checks of ApiControllerBase are not used here.
 */
namespace ObriNo.Web.Private.Core.Controllers {
    using System.Threading.Tasks;

    using ObriNo.Core.Enums;
    using ObriNoService.Client;
    using ObriNoService.Contracts.Command.DriverNotification;
    using ObriNoService.Contracts.Dto;

    using Microsoft.AspNetCore.Mvc;

    [ApiController]
    public class EflagController : ControllerBase {
        private readonly ITimingServiceClient _timingServiceClient;

        public EflagController(ITimingServiceClient timingServiceClient) {
            _timingServiceClient = timingServiceClient;
        }

        [HttpPost("/eflag/clearCurrentNotification")]
        public async Task<IActionResult> ClearCurrentNotification() {
            // Passes DriverNotificationType.None and a null second argument; what these select is
            // left to the service.
            await _timingServiceClient.DriverNotification.ClearCurrentNotification(DriverNotificationType.None, null);
            return Ok();
        }

        /// <summary>
        /// Shared by clearFlag and showFlag; FlagId is a NotificationFlagTypeInfo value rather than
        /// a numeric id.
        /// </summary>
        public class FlagArgs {
            public int SessionId { get; set; }
            public NotificationFlagTypeInfo FlagId { get; set; }
        }

        [HttpPost("/eflag/clearFlag")]
        public async Task<IActionResult> ClearFlag(FlagArgs args) {
            await _timingServiceClient.DriverNotification.ClearFlag(args.SessionId, args.FlagId);
            return Ok();
        }

        [HttpPost("/eflag/showFlag")]
        public async Task<IActionResult> ShowFlag(FlagArgs args) {
            await _timingServiceClient.DriverNotification.AddNotificationFlag(args.SessionId, args.FlagId);
            return Ok();
        }

        public class AddNotificationArgs {
            public int SessionId { get; set; }
            public int RaceCompetitorId { get; set; }
            public string CompetitorNumber { get; set; }
            public string? Comment { get; set; }
            /// <summary>
            /// Unlike FlagArgs, FlagId here is a DriverNotificationType, and both RaceCompetitorId
            /// and CompetitorNumber are forwarded.
            /// </summary>
            public DriverNotificationType FlagId { get; set; }
        }

        [HttpPost("/eflag/addNotification")]
        public async Task<IActionResult> AddNotification(AddNotificationArgs args) {
            await _timingServiceClient.DriverNotification.AddDriverNotification(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment, args.FlagId);
            return Ok();
        }

        [HttpGet("/eflag/notifications")]
        public async Task<IActionResult> GetNotifications([FromQuery]int sessionId) {
            var notifications = await _timingServiceClient.DriverNotification.GetNotifications(sessionId);
            // Only the Notifications collection of the service response is returned; the rest of
            // the response is dropped.
            return Ok(notifications.Notifications);
        }
    }
}

/*
 * Turns a request to add a driver notification into exactly one call on the injected notification
 * service, picking the method from the notification type in the arguments. Each branch forwards
 * the same four values from the arguments: session id, race competitor id, competitor number and
 * comment. The returned task is not awaited. A continuation is attached and the command reports
 * success at once, so the response only confirms that the call was dispatched, not that the
 * notification was stored or shown.
 */
using System;
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    /// <summary>
    /// The only state kept between calls is the service, so each Execute call is independent of
    /// earlier ones.
    /// </summary>
    public class AddDriverNotificationImpl : CommandImplBase<AddDriverNotificationArgs, AddDriverNotificationArgs.Response>
    {
        /// <summary>
        /// Injected through the constructor and shared by every branch of Execute; all notification
        /// kinds go through this one service.
        /// </summary>
        private readonly INotificationService _notificationService;

        public AddDriverNotificationImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        /// <summary>
        /// Runs synchronously even though the service methods return tasks, so it starts the chosen
        /// operation and returns before that operation has finished.
        /// </summary>
        public override AddDriverNotificationArgs.Response Execute(AddDriverNotificationArgs args)
        {
            // Holds the task from whichever service call the switch makes, so the code after the
            // switch can treat every branch the same way.
            System.Threading.Tasks.Task result = null;
            // Each listed type maps to exactly one service method, and every case ends in break,
            // so at most one service call is made per request.
            switch (args.DriverNotificationType)
            {
                case ObriNo.Core.Enums.DriverNotificationType.Contact:
                    result = _notificationService.AddContactWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Kerbs:
                    result = _notificationService.AddKerbWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Flags:
                    result = _notificationService.AddFlagsWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.TrackLimits:
                    result = _notificationService.AddTrackLimitsWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Knob:
                    result = _notificationService.AddKnob(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Mechanical:
                    result = _notificationService.AddMechanical(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.ConePenalty:
                    result = _notificationService.AddConePenalty(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Penalty:
                    result = _notificationService.AddGeneralPenalty(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.BlackFlag:
                    result = _notificationService.AddBlackFlag(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Warning:
                    result = _notificationService.AddGeneralWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Cones:
                    result = _notificationService.AddConeWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.OTY:
                    result = _notificationService.AddOtyWarning(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.DriveThrough:
                    result = _notificationService.AddDriveThrough(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.UnderInvestigation:
                    result = _notificationService.AddUnderInvestigation(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Blocking:
                    result = _notificationService.AddBlocking(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.CalmDown:
                    result = _notificationService.AddCalmDown(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.NoFurtherAction:
                    result = _notificationService.AddNoFurtherAction(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Pedals:
                    result = _notificationService.AddPedals(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Weaving:
                    result = _notificationService.AddWeaving(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Abc:
                    result = _notificationService.AddAbc(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.ComeIn:
                    result = _notificationService.AddComeIn(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Visor:
                    result = _notificationService.AddVisor(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.Service:
                    // This branch calls a method named Service rather than an Add-prefixed one,
                    // but passes the same four arguments as every other branch.
                    result = _notificationService.Service(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.NoBumping:
                    result = _notificationService.AddNoBumping(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.TxFail:
                    result = _notificationService.AddTxFail(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.PenaltyThreeSeconds:
                    // The two timed-penalty types each have their own service method rather than
                    // sharing one with a duration argument.
                    result = _notificationService.AddThreeSecPenalty(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                case ObriNo.Core.Enums.DriverNotificationType.PenaltyFiveSeconds:
                    result = _notificationService.AddFiveSecPenalty(args.SessionId, args.RaceCompetitorId, args.CompetitorNumber, args.Comment);
                    break;

                default:
                    // Any type without a case, including an integer cast to the enum that has no
                    // named value, throws here before any service call is made, so nothing is
                    // added and no success response is returned.
                    throw new Exception("Unknown notification type " + args.DriverNotificationType);
            }

            // Every case above assigns the result, so this check only matters if a service method
            // itself returns null; in that case no continuation is attached.
            if (result != null)
            {
                // The continuation runs after the service task ends, on a thread the default
                // scheduler picks. The task that ContinueWith returns is discarded, so nothing it
                // does reaches the response.
                result.ContinueWith(t =>
                {
                    if (!t.IsFaulted)
                    {
                        var problem = t.Exception;
                    }
                });
            }

            // Success is returned while the service task may still be running, so a caller cannot
            // tell from this response whether the notification was actually added.
            return Success(new AddDriverNotificationArgs.Response());
        }
    }
}

/*
 * Turns a requested notification flag type into the matching call on the notification service for
 * the given session, and waits briefly for it. AddNotificationFlag names the command after
 * AddNotificationFlagArgs.Command and hands execution to AddNotificationFlagImpl. The
 * implementation gets the service through its constructor and calls it through a single switch,
 * one case per NotificationFlagTypeInfo value it handles. Every handled case sends the session id.
 * Any other value throws before the service is called. After a service call, the command waits up
 * to ten seconds and then reports success.
 */
using System;
using System.Threading.Tasks;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Contracts.Dto;
using ObriNoService.Displays;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    public class AddNotificationFlag : CommandBase<AddNotificationFlagArgs, AddNotificationFlagArgs.Response, AddNotificationFlagImpl>
    {
        public override string Name => AddNotificationFlagArgs.Command;
    }

    public class AddNotificationFlagImpl : CommandImplBase<AddNotificationFlagArgs, AddNotificationFlagArgs.Response>
    {
        /// <summary>
        /// Supplied by the constructor and used by every case of the switch in Execute.
        /// </summary>
        private readonly INotificationService _notificationService;

        public AddNotificationFlagImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public override AddNotificationFlagArgs.Response Execute(AddNotificationFlagArgs args)
        {
            // Each case assigns this and the default case throws, so it is null afterwards only
            // when the service method itself returns null.
            Task task = null;
            // Each case calls one service method with args.SessionId, and args is never changed,
            // so the command's only effect is that one service call.
            switch (args.FlagType)
            {
                case NotificationFlagTypeInfo.FlashingGreen:
                    task = _notificationService.ShowFlashingGreenFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StationaryGreen:
                    task = _notificationService.ShowStationaryGreenFlag(args.SessionId);
                    break;
                // FinalLap and Chequered are the only cases that pass two extra boolean arguments,
                // both as false then true.
                case NotificationFlagTypeInfo.FinalLap:
                    task = _notificationService.ShowFinalLap(args.SessionId, false, true);
                    break;
                case NotificationFlagTypeInfo.GreenLights:
                    task = _notificationService.ShowGreenLights(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.RedLights:
                    task = _notificationService.ShowRedLights(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.CikStartLights:
                    task = _notificationService.ShowCikStartLights(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.CikStartAbort:
                    task = _notificationService.ShowCikStartAbort(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FlashingRed:
                    task = _notificationService.ShowFlashingRedFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StationaryRed:
                    task = _notificationService.ShowStationaryRedFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FalseStart:
                    task = _notificationService.ShowFalseStart(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.Battenburg:
                    task = _notificationService.ShowBattenburgFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.SlipperySurface:
                    task = _notificationService.ShowSlipperyFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FlashingBlue:
                    task = _notificationService.ShowFlashingBlueFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StationaryBlue:
                    task = _notificationService.ShowStationaryBlueFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FlashingWhite:
                    task = _notificationService.ShowFlashingWhiteFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StationaryWhite:
                    task = _notificationService.ShowStationaryWhiteFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StationaryYellow:
                    task = _notificationService.ShowStationaryYellowFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FlashingYellow:
                    task = _notificationService.ShowFlashingYellowFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.Chequered:
                    task = _notificationService.ShowChequeredFlag(args.SessionId, false, true);
                    break;
                // The enum member's spelling differs from the service method it maps to, so search
                // for both names when tracing this flag.
                case NotificationFlagTypeInfo.PoleDriverSlowDonw:
                    task = _notificationService.ShowPoleDriverSlowDownFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.SlowDown:
                    task = _notificationService.ShowSlowDownFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StayInFormation:
                    task = _notificationService.ShowStayInFormationFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.EnginesOff:
                    task = _notificationService.ShowEnginesOffFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.StartEngines:
                    task = _notificationService.ShowStartEnginesFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.CikMoveOver:
                    task = _notificationService.ShowCikMoveOverFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FuelBayOpen:
                    task = _notificationService.ShowFuelBayOpen(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.FuelBayClosed:
                    task = _notificationService.ShowFuelBayClosed(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.NationalFlag:
                    task = _notificationService.ShowNationalFlag(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.SlowBoard:
                    task = _notificationService.ShowSlowBoard(args.SessionId);
                    break;
                case NotificationFlagTypeInfo.ClearGrid:
                    task = _notificationService.ShowClearGrid(args.SessionId);
                    break;
                // A value with no case here, such as a number cast to NotificationFlagTypeInfo
                // that names no member, throws, so no flag is shown and no response is built.
                default:
                    throw new ArgumentOutOfRangeException("Unknown flag type " + args.FlagType.ToString());
            }
            
            // Wait with a timeout returns false after ten seconds and that result is ignored, so
            // success is reported even when the display has not finished; a faulted task makes
            // Wait rethrow its exception inside an AggregateException.
            task?.Wait(TimeSpan.FromSeconds(10));
            
            return Success(new AddNotificationFlagArgs.Response{});
        }
    }
}

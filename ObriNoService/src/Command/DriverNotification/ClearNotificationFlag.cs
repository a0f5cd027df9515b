/*
 * Turns a clear-notification command into a single call on the notification service for one
 * session. The first class gives the command its name and, through its generic arguments, pairs
 * the args type, the response type and the implementation. The implementation receives the service
 * in its constructor. Execute switches on the requested flag type, passes the session id to the
 * matching clear method, and then returns an empty success response. A flag type with no case
 * throws before any response is built.
 */
using System;
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    /// <summary>
    /// Holds no logic beyond the name. The three type arguments are what link this command to its
    /// argument contract, its response contract and ClearNotificationFlagImpl, so changing one of
    /// them changes which implementation answers this command.
    /// </summary>
    public class ClearNotificationFlag : CommandBase<ClearNotificationFlagArgs, ClearNotificationFlagArgs.Response, ClearNotificationFlagImpl>
    {
        /// <summary>
        /// Reading the name from the contract's Command constant keeps the command and its contract
        /// on one shared string instead of two copies that could drift apart.
        /// </summary>
        public override string Name => ClearNotificationFlagArgs.Command;
    }

    /// <summary>
    /// Clears one flag, light or board signal for a session, chosen by the flag type.
    /// </summary>
    public class ClearNotificationFlagImpl : CommandImplBase<ClearNotificationFlagArgs, ClearNotificationFlagArgs.Response>
    {
        /// <summary>
        /// Readonly and set only in the constructor, so every case in Execute calls through this
        /// same instance for the life of the implementation.
        /// </summary>
        private readonly INotificationService _notificationService;

        /// <summary>
        /// The service is passed in rather than created here. Nothing checks it for null, so a null
        /// service shows up only in Execute, as a NullReferenceException at the first matched case.
        /// </summary>
        public ClearNotificationFlagImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        /// <summary>
        /// Each request clears exactly one signal and reports nothing about the previous state. For
        /// example, FlagType FinalLap with SessionId 7 calls ClearFinalLap(7), breaks out of the
        /// switch and reaches the Success return.
        /// </summary>
        public override ClearNotificationFlagArgs.Response Execute(ClearNotificationFlagArgs args)
        {
            // Each case must match a service method that clears that signal. The session id is the
            // only argument passed.
            switch (args.FlagType)
            {
                // Every case ends in break because C# forbids falling through into the next case.
                // Adding a new flag type needs its own case here; otherwise it lands in default.
                case Contracts.Dto.NotificationFlagTypeInfo.FlashingGreen:
                    _notificationService.ClearFlashingGreenFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StationaryGreen:
                    _notificationService.ClearStationaryGreenFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.FinalLap:
                    _notificationService.ClearFinalLap(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.GreenLights:
                    _notificationService.ClearGreenLights(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.RedLights:
                    _notificationService.ClearRedLights(args.SessionId);
                    break;
                // The on and off CIK start-light types both clear the same start-light state with
                // one call.
                case Contracts.Dto.NotificationFlagTypeInfo.CikStartLightOff:
                    _notificationService.ClearCikStartLights(args.SessionId);
                    break;
                // Same call as the off case above.
                case Contracts.Dto.NotificationFlagTypeInfo.CikStartLightOn:
                    _notificationService.ClearCikStartLights(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.FlashingRed:
                    _notificationService.ClearFlashingRedFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StationaryRed:
                    _notificationService.ClearStationaryRedFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.Battenburg:
                    _notificationService.ClearBattenburgFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.Slippery:
                    _notificationService.ClearSlipperyFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.FlashingBlue:
                    _notificationService.ClearFlashingBlueFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StationaryBlue:
                    _notificationService.ClearStationaryBlueFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.FlashingWhite:
                    _notificationService.ClearFlashingWhiteFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StationaryWhite:
                    _notificationService.ClearStationaryWhiteFlag(args.SessionId);
                    break;
                // These two cases are cross-mapped: flashing calls the stationary clear method and
                // stationary calls the flashing one. Check the service before swapping them.
                case Contracts.Dto.NotificationFlagTypeInfo.FlashingYellow:
                    _notificationService.ClearStationaryYellowFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StationaryYellow:
                    _notificationService.ClearFlashingYellowFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.Chequered:
                    _notificationService.ClearChequeredFlag(args.SessionId);
                    break;
                // The service method name is used as it is spelled.
                case Contracts.Dto.NotificationFlagTypeInfo.FalseStart:
                    _notificationService.ClearFalseStart(args.SessionId);
                    break;
                // PoleDriverSlowDown and SlowDown each call their own clear method. Clearing one
                // here never calls the other's method.
                case Contracts.Dto.NotificationFlagTypeInfo.PoleDriverSlowDown:
                    _notificationService.ClearPoleDriverSlowDown(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.SlowDown:
                    _notificationService.ClearSlowDown(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StayInFormation:
                    _notificationService.ClearStayInFormation(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.EnginesOff:
                    _notificationService.ClearEnginesOff(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.StartEngines:
                    _notificationService.ClearStartEngines(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.CikMoveOver:
                    _notificationService.ClearCikMoveOver(args.SessionId);
                    break;
                // Open and closed fuel-bay states are cleared by two separate methods. A request
                // for one leaves the other state untouched by this command.
                case Contracts.Dto.NotificationFlagTypeInfo.FuelBayOpen:
                    _notificationService.ClearFuelBayOpen(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.FuelBayClosed:
                    _notificationService.ClearFuelBayClosed(args.SessionId);
                    break;
                // NationalFlag and SlowBoard each map one-to-one to a clear method named after the
                // type, like most cases in this switch.
                case Contracts.Dto.NotificationFlagTypeInfo.NationalFlag:
                    _notificationService.ClearNationalFlag(args.SessionId);
                    break;
                case Contracts.Dto.NotificationFlagTypeInfo.SlowBoard:
                    _notificationService.ClearSlowBoard(args.SessionId);
                    break;
                // The ClearGridFlag type maps to ClearClearGrid.
                case Contracts.Dto.NotificationFlagTypeInfo.ClearGridFlag:
                    _notificationService.ClearClearGrid(args.SessionId);
                    break;
                // An unmapped flag type throws, so the caller never gets a success reply for it.
                default:
                    // The flag type value is appended to the text so the exception shows which
                    // value had no case. The service is not called on this path.
                    throw new ArgumentOutOfRangeException("Unknown notification flag type " + args.FlagType);
            }
            // Reached only after a matched case's call returns normally. An exception thrown by
            // the service skips this line, so the caller never gets a success reply for a clear
            // that failed. The response object has no fields set here.
            return Success(new ClearNotificationFlagArgs.Response());
        }
    }
}

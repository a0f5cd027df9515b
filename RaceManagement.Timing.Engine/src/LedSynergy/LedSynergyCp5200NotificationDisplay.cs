/*
 * Drives a CP5200 LED controller over RS232 as a driver notification display. ShowNotification
 * maps each notification type to a controller program and a flag saying whether driver numbers are
 * drawn over it, then, on a worker thread under a lock, plays the program and optionally sends the
 * numbers as text. Each controller command first reinitialises the serial link and retries
 * immediately, up to five attempts, on the codes -2, -3 and -5. Outcomes are published as
 * "connected", "errored" or "disabled" through a BehaviorSubject, and LastError holds the latest
 * message.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Timing.Engine.Notification;

namespace RaceManagement.Timing.Engine.LedSynergy
{
    /// <summary>
    /// Colour packed for the controller API with red in the low byte: ToRgb gives red + green×256 +
    /// blue×65536, e.g. (255, 128, 0) becomes 0x0080FF, which is 33023.
    /// </summary>
    public struct RgbColour
    {
        private readonly byte _blue;
        private readonly byte _green;
        private readonly byte _red;

        public RgbColour(byte red, byte green, byte blue)
        {
            _red = red;
            _green = green;
            _blue = blue;
        }

        public byte Red
        {
            get { return _red; }
        }

        public byte Green
        {
            get { return _green; }
        }

        public byte Blue
        {
            get { return _blue; }
        }

        public uint ToRgb()
        {
            return _red + ((uint)_green << 8) + ((uint)_blue << 16);
        }
    }

    public class LedSynergyCp5200NotificationDisplay : IDriverNotificationDisplay
    {
        /// <summary>
        /// Serialises the controller commands issued by ShowNotification so that concurrent
        /// requests cannot interleave program and text commands on the serial link.
        /// </summary>
        private readonly object _displayLock = new object();
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Starts at "disabled", and as a BehaviorSubject it hands each new subscriber the latest
        /// state at once.
        /// </summary>
        private readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>("disabled");
        private bool _enabled;

        public LedSynergyCp5200NotificationDisplay(ILogger logger, IMessenger messenger)
        {
            _logger = logger;
            _messenger = messenger;
        }


        /// <summary>
        /// Serial port name given to CP5200_RS232_InitEx together with BaudRate's integer value.
        /// </summary>
        public string Address { get; set; }
        public BaudRate BaudRate { get; set; }
        /// <summary>
        /// Card identifier passed to every play, text and test call.
        /// </summary>
        public int ControllerId { get; set; }
        public bool AutoLastLap { get; set; }
        public bool LastLapOverridesWarnings { get; set; }
        public bool AutoChequeredFlag { get; set; }
        public bool ChequeredFlagOverridesWarnings { get; set; }
        public bool AutoFalseStart { get; set; }
        public bool ShowKnob { get; set; }
        public bool ShowRunningTime { get; set; }
        public string InfoTextColour { get; set; }
        public bool ShowClockWhenIdle { get; set; }
        public IList<int> Filter { get; set; }
        public bool MaintainConnection { get; set; }
        public int HoldTime { get; set; }
        public EflagNumberColourOption NumberColourOption { get; set; }

        /// <summary>
        /// Returns (false, null) at once when disabled, without touching the controller. Otherwise
        /// runs on the thread pool and reports failure in the result instead of throwing: a
        /// DriverNotificationException is returned as is, while any other exception is logged, sent
        /// through the messenger as a DriverNotificationError and wrapped in a new
        /// DriverNotificationException. Only Item1 of each number tuple is shown.
        /// </summary>
        public Task<Tuple<bool, Exception>> ShowNotification(DriverNotificationType notificationType,
            Tuple<string, string, string> firstNumber, Tuple<string, string, string> secondNumber, string comment)
        {
            if (!Enabled)
            {
                return Task.FromResult(Tuple.Create(false, (Exception) null));
            }

            return Task.Run(() =>
            {
                try
                {
                    lock (_displayLock)
                    {
                        // None blanks the screen and returns before any program mapping, so it
                        // never reaches the ArgumentException in MapProgram.
                        if (notificationType == DriverNotificationType.None)
                        {
                            _logger.DebugFormat("Clearing display");
                            ClearScreen();
                            return Tuple.Create(true, (Exception) null);
                        }

                        _logger.DebugFormat("Showing notification {0} [{1},{2}]",
                            notificationType, firstNumber, secondNumber);

                        // A type without a mapping throws ArgumentException here, which the
                        // general catch turns into a failed result.
                        var config = MapProgram(notificationType);

                        // Display program
                        ShowProgram(config.Item1);

                        // Display the numbers....
                        if (config.Item2)
                        {
                            SetNumbers(firstNumber?.Item1, secondNumber?.Item1);
                        }
                    }

                    // State and LastError are updated after the lock is released, and only when
                    // every controller call succeeded.
                    LastError = string.Empty;
                    _stateChanged.OnNext("connected");

                    return Tuple.Create(true, (Exception) null);
                }
                catch (DriverNotificationException ex)
                {
                    LastError = ex.Message;
                    _stateChanged.OnNext("errored");
                    _logger.Error("Error showing notification", ex);
                    return Tuple.Create(false, (Exception) ex);
                }
                catch (Exception ex)
                {
                    // Only this general path notifies the messenger; a DriverNotificationException
                    // is returned without any message being sent.
                    LastError = ex.Message;
                    _stateChanged.OnNext("errored");
                    _logger.Error("Error showing notification", ex);
                    _messenger.Send(new DriverNotificationError(notificationType, firstNumber?.Item1,
                        secondNumber?.Item1, ex.Message));
                    return Tuple.Create(false,
                        (Exception) new DriverNotificationException(notificationType, firstNumber?.Item1,
                            secondNumber?.Item1, ex.Message, ex));
                }
            });
        }

        /// <summary>
        /// Throws synchronously instead of returning a faulted task, so callers get the exception
        /// from the call itself.
        /// </summary>
        public Task<Tuple<bool, Exception>> ShowInfo(string text, string colour)
        {
            throw new NotSupportedException("Cannot show running time on CP5200 eflag");
        }

        /// <summary>
        /// Returns the controller program and whether driver numbers are overlaid. BlackFlag,
        /// BlackAndWhiteDiagonal and FlashingBlueFlag share one program. Any type without a case,
        /// None included, throws ArgumentException.
        /// </summary>
        private Tuple<Program, bool> MapProgram(DriverNotificationType notificationType)
        {
            switch (notificationType)
            {
                case DriverNotificationType.LeadersLap:
                    return Tuple.Create((Program) 14, false);
                case DriverNotificationType.Clear_Warning:
                    return Tuple.Create((Program) 6, true);
                case DriverNotificationType.ThisIsYourLap:
                    return Tuple.Create((Program) 12, false);
                case DriverNotificationType.Medical:
                    return Tuple.Create((Program) 16, false);
                case DriverNotificationType.Warning:
                    return Tuple.Create((Program) 27, true);
                case DriverNotificationType.BlackFlag:
                case DriverNotificationType.BlackAndWhiteDiagonal:
                case DriverNotificationType.FlashingBlueFlag:
                    return Tuple.Create((Program) 7, true);
                case DriverNotificationType.FlashingGreenFlag:
                    return Tuple.Create((Program) 2, true);
                case DriverNotificationType.Mechanical:
                    return Tuple.Create((Program) 4, true);
                case DriverNotificationType.YourLapTime:
                    return Tuple.Create((Program) 11, false);
                case DriverNotificationType.StationaryYellowFlag:
                    return Tuple.Create((Program) 5, true);
                case DriverNotificationType.HowManyLaps:
                    return Tuple.Create((Program) 9, false);
                case DriverNotificationType.FlashingRedFlag:
                    return Tuple.Create((Program) 3, true);
                case DriverNotificationType.Warning_Yellow:
                    return Tuple.Create((Program) 28, true);
                case DriverNotificationType.Warning_Blue:
                    return Tuple.Create((Program) 26, true);
                case DriverNotificationType.FlashingWhiteFlag:
                    return Tuple.Create((Program) 8, true);
                case DriverNotificationType.WhatWasMyLap:
                    return Tuple.Create((Program) 10, false);
                case DriverNotificationType.TimeTest:
                    return Tuple.Create((Program) 15, false);
                case DriverNotificationType.Off_Track:
                    return Tuple.Create((Program) 13, false);
                case DriverNotificationType.WaitAtSlowDownMarker:
                    return Tuple.Create((Program) 24, false);
                case DriverNotificationType.SlowDown:
                    return Tuple.Create((Program) 19, false);
                case DriverNotificationType.Speed:
                    return Tuple.Create((Program) 20, true);
                case DriverNotificationType.StopSlowly:
                    return Tuple.Create((Program) 17, false);
                case DriverNotificationType.StopQuickly:
                    return Tuple.Create((Program) 21, false);
                case DriverNotificationType.LowOil:
                    return Tuple.Create((Program) 22, false);
                case DriverNotificationType.MechanicalProblem:
                    return Tuple.Create((Program) 23, false);
                case DriverNotificationType.FinalWarning:
                    return Tuple.Create((Program) 25, true);
                default:
                    throw new ArgumentException("No program for requested notification " + notificationType,
                        "notificationType");
            }
        }


        /// <summary>
        /// Blanking is just playing the Blank program, under the same reconnect and retry rules.
        /// </summary>
        private void ClearScreen()
        {
            ShowProgram(Program.Blank);
        }

        /// <summary>
        /// Reinitialises the link, then asks the controller to play one program. Codes -2, -3 and
        /// -5 are retried at once on attempts 1 to 4; the same codes on attempt 5, or any other
        /// non-zero code on any attempt, log and throw. E.g. -5, -5, 0 succeeds on attempt 3, while
        /// -7 on attempt 1 throws straight away.
        /// </summary>
        private void ShowProgram(Program prog)
        {
            InitializeConnection();
            var program = (ushort) prog;

            var attempt = 1;
            while (attempt <= 5)
            {
                var result = Imports.CP5200_RS232_PlaySelectedPrg(ControllerId, ref program, 1, 0);
                if (result == 0)
                {
                    break;
                }

                if (result == -2 || result == -3 || result == -5)
                {
                    if (attempt < 5)
                    {
                        _logger.WarnFormat("ShowProgram attempt {0} failed with code {1} [{2}]. Retrying.....", attempt,
                            result, MapReturnCode(result));
                        attempt++;
                        continue;
                    }
                }

                _logger.ErrorFormat("Play Program [{0}] failed with error {1}", prog, MapReturnCode(result));
                throw new Exception(string.Format("Play Program [{0}] failed with error {1}", prog,
                    MapReturnCode(result)));
            }
        }

        /// <summary>
        /// Called before every play and text command; unlike those calls, where 0 is success, only
        /// a return of 1 counts as success here, and anything else throws.
        /// </summary>
        private void InitializeConnection()
        {
            var result = Imports.CP5200_RS232_InitEx(Address, (int) BaudRate, 2000);
            if (result != 1)
            {
                _logger.ErrorFormat("Connect failed [{0}, {1}]", Address, (int) BaudRate);
                throw new Exception(string.Format("Connect failed [{0}, {1}]", Address, (int) BaudRate));
            }
        }

        /// <summary>
        /// Turns controller return codes into text for logs and exceptions; any code outside 0 to
        /// -7 reads as "Unknown error (n)".
        /// </summary>
        private static string MapReturnCode(int result)
        {
            switch (result)
            {
                case 0:
                    return "Success";
                case -1:
                    return "Can not generate command data";
                case -2:
                    return "The command data package error";
                case -3:
                    return "Can not open serial port";
                case -4:
                    return "Wrong data subcontract";
                case -5:
                    return "Timeout not receive the return data";
                case -6:
                    return "The length of return data is not enough, or wrong data identified";
                case -7:
                    return "Data validation error";
                default:
                    return string.Format("Unknown error ({0})", result);
            }
        }

        /// <summary>
        /// Builds one line from the two numbers, with null treated as empty, and sends it in white,
        /// centred, with the Draw effect, after reinitialising the link.
        /// </summary>
        private void SetNumbers(string firstNumber, string secondNumber)
        {
            var first = firstNumber ?? string.Empty;
            var second = secondNumber ?? string.Empty;

            FontSize font;
            string displayedText;


            // The smaller font is used when one number has more than two characters and the other
            // more than one. E.g. "123" and "45" give "123 " + "  45" = "123   45" at size
            // sixteen; "12" and "3" give "12 " + " 3" = "12  3" at size twenty-four, and "7" with
            // an empty second trims to "7".
            if ((first.Length > 2 && second.Length > 1) || (second.Length > 2 && first.Length > 1))
            {
                font = FontSize.Sixteen;
                displayedText = first.PadRight(4, ' ') + second.PadLeft(4, ' ');
            }
            else
            {
                font = FontSize.TwentyFour;
                displayedText = (first.PadRight(3, ' ') + second.PadLeft(2, ' ')).Trim();
            }

            InitializeConnection();

            // Same retry rule as ShowProgram: immediate retries for -2, -3 and -5 up to five
            // attempts, and a throw on anything else.
            var attempt = 1;
            while (attempt <= 5)
            {
                var result = Imports.CP5200_RS232_SendText(ControllerId, 1, displayedText,
                    new RgbColour(255, 255, 255).ToRgb(), font, 100, Effect.Draw, 3, Alignment.Center);
                if (result == 0)
                {
                    break;
                }

                if (result == -2 || result == -3 || result == -5)
                {
                    if (attempt < 5)
                    {
                        _logger.WarnFormat(
                            "Set Driver Numbers [{0},{1}] attempt {2} failed with code {3} [{4}]. Retrying.....",
                            firstNumber, secondNumber, attempt, result, MapReturnCode(result));
                        attempt++;
                        continue;
                    }
                }

                _logger.ErrorFormat("Set Driver Numbers [{0},{1}] failed with error {2}", firstNumber, secondNumber,
                    MapReturnCode(result));
                throw new Exception(string.Format("Set Driver Numbers [{0},{1}] failed with error {2}", firstNumber,
                    secondNumber, MapReturnCode(result)));
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Disabling publishes "disabled"; enabling publishes nothing, so the state stays at its
        /// last value until Start or a notification reports one.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                if (!value)
                {
                    _stateChanged.OnNext("disabled");
                }
            }
        }

        public bool CanEnable { get; set; }
        public string Name { get; set; }
        public IObservable<string> State => _stateChanged;

        public string LastError { get; private set; }
        public string LastWarning { get; private set; }

        /// <summary>
        /// Port, BaudRate's integer value and card id, e.g. "COM3 9600 card 1" when the enum value
        /// is 9600.
        /// </summary>
        public string ConnectionDetails => $"{Address} {(int) BaudRate} card {ControllerId}";

        /// <summary>
        /// Probes the controller without InitializeConnection; a result of 0 clears LastError and
        /// publishes "connected", anything else sets LastError and publishes "errored". Enabled is
        /// not changed.
        /// </summary>
        public void Start()
        {
            var result = Imports.CP5200_RS232_TestController(ControllerId);
            LastError = result == 0 ? string.Empty : "Unable to connect";
            _stateChanged.OnNext(result == 0 ? "connected" : "errored");
        }

        /// <summary>
        /// Clears the error and publishes "disabled" but leaves Enabled untouched, so
        /// ShowNotification still drives the controller afterwards.
        /// </summary>
        public void Stop()
        {
            LastError = string.Empty;
            _stateChanged.OnNext("disabled");
        }

        /// <summary>
        /// Plays TimeAndTemp, waits for the delay, then blanks the screen. It does not take
        /// _displayLock or check Enabled, and a failure is only logged.
        /// </summary>
        public async Task Test(TimeSpan delay)
        {
            try
            {
                ShowProgram(Program.TimeAndTemp);
                await Task.Delay(delay);
                ShowProgram(Program.Blank);
            }
            catch (Exception ex)
            {
                _logger.Error("Test failed.", ex);
            }
        }
    }
}

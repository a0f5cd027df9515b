using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using RaceManagement.Timing.Engine.LedSynergy;

namespace RaceManagement.Timing.Engine.Notification
{
    /// <summary>
    /// A display that shows driver notifications (flags, warnings, numbers) and short info text.
    /// Each numbers tuple is the text of one competitor number with its colours.
    /// </summary>
    public interface IDriverNotificationDisplay : IDisplay
    {
        string Address { get; set; }
        BaudRate BaudRate { get; set; }
        int ControllerId { get; set; }
        bool AutoLastLap { get; set; }
        bool LastLapOverridesWarnings { get; set; }
        bool AutoChequeredFlag { get; set; }
        bool ChequeredFlagOverridesWarnings { get; set; }
        bool AutoFalseStart { get; set; }
        int HoldTime { get; set; }
        bool ShowKnob { get; set; }
        bool ShowRunningTime { get; set; }
        string InfoTextColour { get; set; }
        bool ShowClockWhenIdle { get; set; }
        EflagNumberColourOption NumberColourOption { get; set; }
        IList<int> Filter { get; set; }
        bool MaintainConnection { get; set; }

        Task<Tuple<bool, Exception>> ShowNotification(DriverNotificationType notificationType,
            Tuple<string, string, string> firstNumber, Tuple<string, string, string> secondNumber, string comment);

        Task<Tuple<bool, Exception>> ShowInfo(string text, string colour);
    }
}

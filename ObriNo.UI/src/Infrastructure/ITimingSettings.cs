/*
 * Timing settings contract with an asynchronous Load and a read-only SystemMode. It has many
 * read-write preferences for beeps, display, clock behaviour, addresses, report footer, naming and
 * Tkz export fields. An observable reports which TimingSettingKey changed.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;
using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Flags enum where Mixed equals 3, that is Corporate (1) bitwise-OR Club (2), so a HasFlag
    /// check for Club holds for both Club and Mixed.
    /// </summary>
    [Flags]
    public enum SystemMode
    {
        Corporate = 1,
        Club = 2,
        Mixed = 3,
    }

    public interface ITimingSettings
    {
        Task Load();

        SystemMode Mode { get; }

        bool PlayBeep { get; set; }

        float BeepVolume { get; set; }

        bool EnableMaintenance { get; set; }

        bool ShowTransponderMap { get; set; }

        bool ShowWeather { get; set; }

        bool ShowClockWhenIdle { get; set; }

        bool AutoResetClockOnFalseStart { get; set; }

        bool ShowNotificationsPanel { get; set; }

        string BumperReportFooterText { get; set; }

        TimingButtonsStyleInfo TimingButtonsStyle { get; set; }

        int DisplayAdvance { get; set; }

        ClockStartMode ClockStartMode { get; set; }

        string PrivenexServerAddress { get; set; }

        string MasterTimingAddress { get; set; }

        DetailViewStateInfo DetailViewState { get; set; }

        bool ShowPrivateReleases { get; set; }

        string TimingName { get; set; }

        bool IsfirstRun { get; set; }

        bool EnableTkzExport { get; set; }

        string TkzBucketName { get; set; }

        string TkzAccessKey { get; set; }

        string TkzSecret { get; set; }

        IObservable<TimingSettingKey> SettingChanged { get; }
    }
}

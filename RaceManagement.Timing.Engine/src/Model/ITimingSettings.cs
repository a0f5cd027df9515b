/*
 * Lets the engine read each setting either as raw text through the indexer or as a typed value,
 * and lets it reload or change settings by key.
 */
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Timing.Engine.Interface.Chronelec;

namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// Timing settings stored as text per TimingSettingKey, read through typed properties; every
    /// saved change is published on SettingChanged.
    /// </summary>
    public interface ITimingSettings
    {
        IObservable<Tuple<TimingSettingKey, string>> SettingChanged { get; }

        string this[TimingSettingKey key] { get; }

        long IgnoreKartTimeout { get; }
        bool UseTransponderMap { get; }
        bool ShowClockWhenIdle { get; }
        string BumperReportFooterText { get; }
        ClockStartMode ClockStartMode { get; }
        /// <summary>
        /// PhotocellMatchThreshold and AutoStartFromPhotocell are the only properties here with
        /// setters; every other setting is read-only on this interface, and UpdateSetting accepts
        /// any object for a key.
        /// </summary>
        TimeStamp PhotocellMatchThreshold { get; set; }
        TimeSyncMode DecoderTimeSyncMode { get; }
        bool AutoStartFromPhotocell { get; set; }
        bool EnableTkzExport { get; }
        string TkzBucketName { get; }
        string TkzAccessKey { get; }
        string TkzSecret { get; }

        void Load();
        void UpdateSetting(TimingSettingKey key, object value);
    }
}

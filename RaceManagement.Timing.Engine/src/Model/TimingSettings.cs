/*
 * Keeps timing settings in a key-to-string cache loaded from the database and exposes them as
 * typed properties. Load must run before any property or the indexer is read, because the getters
 * read the cache directly and it is null until then; Load only queries once. Each getter parses
 * the stored string and falls back to a fixed default when the key is missing or does not parse.
 * Each setter writes the cache and calls UpdateSetting, which saves the value, refreshes the cache
 * and publishes the change on SettingChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Interface.Chronelec;
using System.Reactive.Subjects;

namespace RaceManagement.Timing.Engine.Model
{
    public class TimingSettings : ITimingSettings
    {
        private readonly IStatelessSession _nhSession;
        /// <summary>
        /// Null until Load; afterwards holds every stored setting by key as text.
        /// </summary>
        private IDictionary<TimingSettingKey, string> _settings;
        /// <summary>
        /// Set under the lock so repeated Load calls do not query again.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Serializes Load and UpdateSetting; the getters read the cache without taking it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Pushes each saved key and its text value to subscribers of SettingChanged.
        /// </summary>
        private readonly Subject<Tuple<TimingSettingKey, string>> _settingChangedSubscribers = new Subject<Tuple<TimingSettingKey, string>>();

        public TimingSettings(IStatelessSession nhSession)
        {
            _nhSession = nhSession;
        }
        
        /// <summary>
        /// Exposes the subject only as an observable, so outside code can subscribe but cannot push
        /// values.
        /// </summary>
        public IObservable<Tuple<TimingSettingKey, string>> SettingChanged => _settingChangedSubscribers;


        public string this[TimingSettingKey key]
        {
            // Returns the raw stored text, or null when the key has never been saved.
            get { return _settings.TryGetValue(key, out string value) ? value : null; }
        }

        public bool PlayBeep
        {
            get
            {
                // A missing key, unparsable text or "False" all yield false; bool.TryParse accepts
                // "True" in any letter case.
                return _settings.TryGetValue(TimingSettingKey.PlayBeep, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                // The cache is written here and again inside UpdateSetting with the same text.
                _settings[TimingSettingKey.PlayBeep] = value.ToString();
                UpdateSetting(TimingSettingKey.PlayBeep, value.ToString());
            }
        }

        public float BeepVolume
        {
            get
            {
                // Defaults to 0.5 when the key is missing or the text is not a float; the text is
                // written with ToString and read with TryParse, both using the current culture.
                return _settings.TryGetValue(TimingSettingKey.BeepVolume, out var val)
                       && float.TryParse(val, out var result)
                    ? result
                    : 0.5f;
            }
            set
            {
                _settings[TimingSettingKey.BeepVolume] = value.ToString();
                UpdateSetting(TimingSettingKey.BeepVolume, value.ToString());
            }
        }
        public long IgnoreKartTimeout
        {
            get
            {
                // Falls back to 90000 when the key is absent or the text is not a whole number;
                // for example, a stored "abc" returns 90000.
                return _settings.TryGetValue(TimingSettingKey.IgnoreKartTimeout, out var val)
                       && long.TryParse(val, out var result)
                    ? result
                    : 90000;
            }
            set
            {
                _settings[TimingSettingKey.IgnoreKartTimeout] = value.ToString();
                UpdateSetting(TimingSettingKey.IgnoreKartTimeout, value.ToString());
            }
        }

        public bool UseTransponderMap
        {
            get
            {
                return _settings.TryGetValue(TimingSettingKey.UseTransponderMap, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                _settings[TimingSettingKey.UseTransponderMap] = value.ToString();
                UpdateSetting(TimingSettingKey.UseTransponderMap, value.ToString());
            }
        }


        public bool ShowClockWhenIdle
        {
            get
            {
                return _settings.TryGetValue(TimingSettingKey.ShowClockWhenIdle, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                _settings[TimingSettingKey.ShowClockWhenIdle] = value.ToString();
                UpdateSetting(TimingSettingKey.ShowClockWhenIdle, value.ToString());
            }
        }

        public bool ShowNotificationsPanel
        {
            get
            {
                return _settings.TryGetValue(TimingSettingKey.ShowNotificationsPanel, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                _settings[TimingSettingKey.ShowNotificationsPanel] = value.ToString();
                UpdateSetting(TimingSettingKey.ShowNotificationsPanel, value.ToString());
            }
        }

        public string BumperReportFooterText
        {
            // Stored text is returned as it is, even if empty; the fixed footer text is used only
            // when the key is missing.
            get => _settings.TryGetValue(TimingSettingKey.BumperReportFooterText, out var val) ? val : "The karts marked (ticked) above DO NOT comply with MSA Blue Book regulation U2.3.4/U17.5.5";
            set
            {
                _settings[TimingSettingKey.BumperReportFooterText] = value;
                UpdateSetting(TimingSettingKey.BumperReportFooterText, value);
            }
        }

        public ClockStartMode ClockStartMode
        {
            // Enum.TryParse here is case-sensitive and also accepts numeric text; otherwise
            // FirstPassingReceived is used.
            get => _settings.TryGetValue(TimingSettingKey.ClockStartMode, out var val) && Enum.TryParse(val, out ClockStartMode result)
                ? result
                : ClockStartMode.FirstPassingReceived;
            set
            {
                _settings[TimingSettingKey.ClockStartMode] = value.ToString();
                UpdateSetting(TimingSettingKey.ClockStartMode, value.ToString());
            }
        }

        /// <summary>
        /// Max difference between photocell timestamps before a duplicate cross is not assumed.
        /// A default of zero means timestamps must match right down to the millisecond.  Higher
        /// values allow for the fact that photocell crosses are not always at exactly the same
        /// time and the program needs to tolerate simultaneous crossings.
        /// </summary>
        public TimeStamp PhotocellMatchThreshold
        {
            // Stored as the TimeStamp's long value: "250" becomes new TimeStamp(250), and missing
            // or non-numeric text gives TimeStamp.Zero.
            get => _settings.TryGetValue(TimingSettingKey.PhotocellMatchThreshold, out var val) && long.TryParse(val, out var result) ? new TimeStamp(result) : TimeStamp.Zero;
            set
            {
                _settings[TimingSettingKey.PhotocellMatchThreshold] = value.LongValue.ToString();
                UpdateSetting(TimingSettingKey.PhotocellMatchThreshold, value.LongValue.ToString());
            }
        }

        public DetailViewState DetailViewState
        {
            // Missing or unknown names fall back to Grid.
            get => _settings.TryGetValue(TimingSettingKey.DetailViewState, out var val) && Enum.TryParse(val, out DetailViewState result)
                ? result
                : DetailViewState.Grid;
            set
            {
                _settings[TimingSettingKey.DetailViewState] = value.ToString();
                UpdateSetting(TimingSettingKey.DetailViewState, value.ToString());
            }
        }


        public bool ShowPrivateReleases
        {
            get
            {
                return _settings.TryGetValue(TimingSettingKey.ShowPrivateReleases, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                _settings[TimingSettingKey.ShowPrivateReleases] = value.ToString();
                UpdateSetting(TimingSettingKey.ShowPrivateReleases, value.ToString());
            }
        }

        public string MasterTimingAddress
        {
            // A missing key gives an empty string rather than null.
            get => _settings.TryGetValue(TimingSettingKey.MasterTimingAddress, out var val) ? val : string.Empty;
            set
            {
                _settings[TimingSettingKey.MasterTimingAddress] = value;
                UpdateSetting(TimingSettingKey.MasterTimingAddress, value);
            }
        }

        public string TimingName
        {
            get => _settings.TryGetValue(TimingSettingKey.TimingName, out var val) ? val : string.Empty;
            set
            {
                _settings[TimingSettingKey.TimingName] = value;
                UpdateSetting(TimingSettingKey.TimingName, value);
            }
        }


        public TimeSyncMode DecoderTimeSyncMode
        {
            // Read by Decoders when it builds Tranx2 TCP proxies; defaults to None.
            get => _settings.TryGetValue(TimingSettingKey.DecoderTimeSyncMode, out var val) && Enum.TryParse(val, out TimeSyncMode result)
                ? result
                : TimeSyncMode.None;
            set
            {
                _settings[TimingSettingKey.DecoderTimeSyncMode] = value.ToString();
                // The enum itself is passed; UpdateSetting turns it into the same text with
                // ToString.
                UpdateSetting(TimingSettingKey.DecoderTimeSyncMode, value);
            }
        }

        public bool AutoStartFromPhotocell
        {
            get
            {
                return _settings.TryGetValue(TimingSettingKey.AutoStartFromPhotocell, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                _settings[TimingSettingKey.AutoStartFromPhotocell] = value.ToString();
                UpdateSetting(TimingSettingKey.AutoStartFromPhotocell, value.ToString());
            }
        }

        public bool EnableTkzExport
        {
            get
            {
                return _settings.TryGetValue(TimingSettingKey.EnableTkzExport, out var val)
                       && bool.TryParse(val, out var result)
                       && result;
            }
            set
            {
                _settings[TimingSettingKey.EnableTkzExport] = value.ToString();
                UpdateSetting(TimingSettingKey.EnableTkzExport, value.ToString());
            }
        }

        /// <summary>
        /// This property and the two after it follow the same pattern: the stored text, or an empty
        /// string when the key is missing.
        /// </summary>
        public string TkzBucketName
        {
            get => _settings.TryGetValue(TimingSettingKey.TkzBucketName, out string val) ? val : "";
            set
            {
                _settings[TimingSettingKey.TkzBucketName] = value.ToString();
                UpdateSetting(TimingSettingKey.TkzBucketName, value.ToString());
            }
        }
        public string TkzAccessKey
        {
            get => _settings.TryGetValue(TimingSettingKey.TkzAccessKey, out string val) ? val : "";
            set
            {
                _settings[TimingSettingKey.TkzAccessKey] = value.ToString();
                UpdateSetting(TimingSettingKey.TkzAccessKey, value.ToString());
            }
        }
        public string TkzSecret
        {
            get => _settings.TryGetValue(TimingSettingKey.TkzSecret, out string val) ? val : "";
            set
            {
                _settings[TimingSettingKey.TkzSecret] = value.ToString();
                UpdateSetting(TimingSettingKey.TkzSecret, value.ToString());
            }
        }

        /// <summary>
        /// Reads every TimingSetting row into the cache, keyed by its Id; calls after the first
        /// return without querying, so later database changes are not picked up.
        /// </summary>
        public void Load()
        {
            lock (_lock)
            {
                if (_loaded) return;

                _settings = _nhSession.QueryOver<TimingSetting>().List()
                    .ToDictionary(x => x.Id, x => x.Value);
                _loaded = true;
            }
        }

        /// <summary>
        /// Saves one setting and notifies subscribers; the value is turned into text with ToString,
        /// so enums and numbers are stored by their string form.
        /// </summary>
        public void UpdateSetting(TimingSettingKey key, object value)
        {
            lock (_lock)
            {
                var strValue = value.ToString();
                // The existing row decides the path: with no row a new one is inserted, otherwise
                // its Value is changed and updated, each in its own transaction.
                var setting = _nhSession.Get<TimingSetting>(key);
                if (setting == null)
                {
                    using (var tx = _nhSession.BeginTransactionEx())
                    {
                        setting = new TimingSetting { Id = key, Value = strValue };
                        _nhSession.Insert(setting);
                        tx.Commit();
                    }
                }
                else
                {
                    using (var tx = _nhSession.BeginTransactionEx())
                    {
                        setting.Value = strValue;
                        _nhSession.Update(setting);
                        tx.Commit();
                    }
                }

                // The cache is refreshed only after the commit succeeds; an exception from the
                // database skips this step and the notification.
                _settings[key] = strValue;
                // Subscribers run synchronously while the lock is still held, and each receives
                // the key and the text exactly as stored.
                _settingChangedSubscribers.OnNext(Tuple.Create(key, strValue));
            }
        }
    }
}

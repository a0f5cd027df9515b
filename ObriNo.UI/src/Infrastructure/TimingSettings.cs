/*
 * Keeps an in-memory string cache of timing settings and exposes it as typed properties. Load
 * fills the cache from the timing service and subscribes once to the service's change
 * notifications. Those notifications update the cache and are republished through SettingChanged.
 * Each setter writes the cache at once and then saves to the service. Most saves start immediately
 * without being awaited; the three address and name texts are debounced by 2000 ms. A successful
 * save reloads the whole cache. While a debounced save is still waiting, Load leaves that key's
 * local value alone.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Timers;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;

namespace ObriNo.UI.Infrastructure;

public class TimingSettings : ITimingSettings
{
    private readonly ITimingServiceClient _timingServiceClient;
    /// <summary>
    /// One timer per setting, keyed by the key's ToString(). Delay creates these timers, and
    /// IsSavePending reads them using the same string form.
    /// </summary>
    private readonly Dictionary<string, Timer> _timers = new();
    /// <summary>
    /// Values stay as the raw strings the service stores, and a value may be null. Each getter
    /// parses its own value on every read and falls back to a default.
    /// </summary>
    private readonly Dictionary<TimingSettingKey, string?> _settings = new();
    private readonly Subject<TimingSettingKey> _settingChanged = new();
    private readonly ILogger _logger;

    public TimingSettings(ITimingServiceClient timingServiceClient, ILogger logger)
    {
        _timingServiceClient = timingServiceClient;
        _logger = logger;
    }

    /// <summary>
    /// Runs for each notification pushed by the service after Load has subscribed. It overwrites
    /// the cached value before publishing the key, so subscribers already read the new value.
    /// </summary>
    private void OnSettingChanged(TimingSettingChanged settingChanged)
    {
        _settings[settingChanged.SettingKey] = settingChanged.NewSettingValue;
        _settingChanged.OnNext(settingChanged.SettingKey);
    }

    public IObservable<TimingSettingKey> SettingChanged => _settingChanged;

    public async Task Load()
    {
        try
        {
            var response = await _timingServiceClient.GetAllSettings();
            // An unsuccessful response leaves the cache as it is, but the subscription below is
            // still made.
            if (response.Success)
            {
                // The keys are copied because removing from a dictionary while enumerating it
                // throws. Dropping keys that are not pending lets settings removed on the server
                // disappear locally.
                foreach (var key in new List<TimingSettingKey>(_settings.Keys))
                {
                    if (!IsSavePending(key))
                    {
                        _settings.Remove(key);
                    }
                }
                foreach (var setting in response.Settings)
                {
                    // A key with a running debounce timer keeps the value the user just typed, so
                    // a reload does not undo it before it is saved.
                    if (!IsSavePending(setting.Key))
                    {
                        _settings[setting.Key] = setting.Value;
                    }
                }
            }

            // ??= makes the subscription happen only once across repeated Loads. If GetAllSettings
            // throws, this line is skipped, and a later Load tries again.
            _settingChangedObserver ??= _timingServiceClient.TimingSettingChanged.Subscribe(OnSettingChanged);
        }
        catch (Exception)
        {
        }
    }

    #region ITimingSettings Implementation

    /// <summary>
    /// Parsing ignores case. A missing or unrecognized value gives SystemMode.Corporate.
    /// </summary>
    public SystemMode Mode => _settings.TryGetValue(TimingSettingKey.SystemModeSetting, out var playBeep)
                              && Enum.TryParse(playBeep, true, out SystemMode result)
        ? result
        : SystemMode.Corporate;

    public bool PlayBeep
    {
        // A missing key, an unparseable value and "False" all give false. bool.ToString() in the
        // setter writes "True" or "False", which this parse reads back.
        get => _settings.TryGetValue(TimingSettingKey.PlayBeep, out var playBeep)
               && bool.TryParse(playBeep, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.PlayBeep] = value.ToString();
            UpdateSetting(TimingSettingKey.PlayBeep, value.ToString()).NotAwaited(_logger, nameof(PlayBeep));
        }
    }
    public bool ShowWeather
    {
        get => _settings.TryGetValue(TimingSettingKey.ShowWeather, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.ShowWeather] = value.ToString();
            UpdateSetting(TimingSettingKey.ShowWeather, value.ToString()).NotAwaited(_logger, nameof(ShowWeather));
        }
    }

    public bool ShowClockWhenIdle
    {
        get => _settings.TryGetValue(TimingSettingKey.ShowClockWhenIdle, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.ShowClockWhenIdle] = value.ToString();
            UpdateSetting(TimingSettingKey.ShowClockWhenIdle, value.ToString()).NotAwaited(_logger, nameof(ShowClockWhenIdle));
        }
    }

    public int DisplayAdvance
    {
        // A missing or non-integer value gives 0.
        get => _settings.TryGetValue(TimingSettingKey.DisplayAdvance, out var setting)
               && int.TryParse(setting, out var result)
            ? result
            : 0;
        set
        {
            _settings[TimingSettingKey.DisplayAdvance] = value.ToString();
            UpdateSetting(TimingSettingKey.DisplayAdvance, value.ToString()).NotAwaited(_logger, nameof(DisplayAdvance));
        }
    }

    public bool AutoResetClockOnFalseStart
    {
        get => _settings.TryGetValue(TimingSettingKey.AutoResetClockOnFalseStart, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.AutoResetClockOnFalseStart] = value.ToString();
            UpdateSetting(TimingSettingKey.AutoResetClockOnFalseStart, value.ToString()).NotAwaited(_logger, nameof(AutoResetClockOnFalseStart));
        }
    }

    public bool ShowNotificationsPanel
    {
        get => _settings.TryGetValue(TimingSettingKey.ShowNotificationsPanel, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.ShowNotificationsPanel] = value.ToString();
            UpdateSetting(TimingSettingKey.ShowNotificationsPanel, value.ToString()).NotAwaited(_logger, nameof(ShowNotificationsPanel));
        }
    }

    public string BumperReportFooterText
    {
        get => _settings.TryGetValue(TimingSettingKey.BumperReportFooterText, out var setting) 
            ? setting! 
            : string.Empty;
        set
        {
            _settings[TimingSettingKey.BumperReportFooterText] = value;
            UpdateSetting(TimingSettingKey.BumperReportFooterText, value).NotAwaited(_logger, nameof(BumperReportFooterText));
        }
    }

    public TimingButtonsStyleInfo TimingButtonsStyle
    {
        // Parsing ignores case. On failure it falls back to default, the enum's zero value.
        get => _settings.TryGetValue(TimingSettingKey.TimingButtonsStyle, out var buttonStyle)
               && Enum.TryParse(buttonStyle, true, out TimingButtonsStyleInfo result)
            ? result
            : default;
        set
        {
            _settings[TimingSettingKey.TimingButtonsStyle] = value.ToString();
            UpdateSetting(TimingSettingKey.TimingButtonsStyle, value.ToString()).NotAwaited(_logger, nameof(TimingButtonsStyle));
        }
    }

    public float BeepVolume
    {
        // A missing or unparseable value gives 0.5. The setter's ToString and this TryParse both
        // use the current culture for the decimal separator.
        get => _settings.TryGetValue(TimingSettingKey.BeepVolume, out var setting)
               && float.TryParse(setting, out var result)
            ? result
            : 0.5f;
        set
        {
            _settings[TimingSettingKey.BeepVolume] = value.ToString();
            UpdateSetting(TimingSettingKey.BeepVolume, value.ToString()).NotAwaited(_logger, nameof(BeepVolume));
        }
    }

    public bool EnableMaintenance
    {
        get => _settings.TryGetValue(TimingSettingKey.EnableMaintenance, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.EnableMaintenance] = value.ToString();
            UpdateSetting(TimingSettingKey.EnableMaintenance, value.ToString()).NotAwaited(_logger, nameof(EnableMaintenance));
        }
    }

    public bool ShowTransponderMap
    {
        get => _settings.TryGetValue(TimingSettingKey.UseTransponderMap, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.UseTransponderMap] = value.ToString();
            UpdateSetting(TimingSettingKey.UseTransponderMap, value.ToString()).NotAwaited(_logger, nameof(ShowTransponderMap));
        }
    }

    public ClockStartMode ClockStartMode
    {
        // Unlike Mode and TimingButtonsStyle, this parse is case-sensitive.
        get => _settings.TryGetValue(TimingSettingKey.ClockStartMode, out var setting)
               && Enum.TryParse(setting, out ClockStartMode result)
            ? result
            : default;
        set
        {
            _settings[TimingSettingKey.ClockStartMode] = value.ToString();
            UpdateSetting(TimingSettingKey.ClockStartMode, value.ToString()).NotAwaited(_logger, nameof(ClockStartMode));
        }
    }

    public string PrivenexServerAddress
    {
        get => _settings.TryGetValue(TimingSettingKey.PrivenexServerAddress, out var setting)
            ? setting
            : string.Empty;
        set
        {
            _settings[TimingSettingKey.PrivenexServerAddress] = value;
            // Debounced save. Each set restarts a 2000 ms timer, and the value is read when the
            // timer fires. Typing three characters 500 ms apart therefore sends one save, about
            // 2000 ms after the last keystroke, carrying the final text.
            UpdateSettingWithDelay(TimingSettingKey.PrivenexServerAddress, () => PrivenexServerAddress, 2000);
        }
    }

    public string MasterTimingAddress
    {
        get => _settings.TryGetValue(TimingSettingKey.MasterTimingAddress, out var setting)
            ? setting
            : string.Empty;
        set
        {
            _settings[TimingSettingKey.MasterTimingAddress] = value;
            UpdateSettingWithDelay(TimingSettingKey.MasterTimingAddress, () => MasterTimingAddress, 2000);
        }
    }

    public string TimingName
    {
        get => _settings.TryGetValue(TimingSettingKey.TimingName, out var setting) 
            ? setting 
            : string.Empty;
        set
        {
            _settings[TimingSettingKey.TimingName] = value;
            UpdateSettingWithDelay(TimingSettingKey.TimingName, () => TimingName, 2000);
        }
    }

    public DetailViewStateInfo DetailViewState
    {
        get => _settings.TryGetValue(TimingSettingKey.DetailViewState, out var setting)
               && Enum.TryParse(setting, out DetailViewStateInfo result)
            ? result
            : default;
        set
        {
            _settings[TimingSettingKey.DetailViewState] = value.ToString();
            UpdateSetting(TimingSettingKey.DetailViewState, value.ToString()).NotAwaited(_logger, nameof(DetailViewState));
        }
    }

    public bool ShowPrivateReleases
    {
        get => _settings.TryGetValue(TimingSettingKey.ShowPrivateReleases, out var setting)
               && bool.TryParse(setting, out var result)
               && result;
        set
        {
            _settings[TimingSettingKey.ShowPrivateReleases] = value.ToString();
            UpdateSetting(TimingSettingKey.ShowPrivateReleases, value.ToString()).NotAwaited(_logger, nameof(ShowPrivateReleases));
        }
    }

    public bool IsfirstRun
    {
        // Inverted flag. A stored "True" means first run is over, so the result is false. A
        // missing key, an unparseable value or "False" all report a first run.
        get => !_settings.TryGetValue(TimingSettingKey.IsfirstRun, out var setting) 
               || !bool.TryParse(setting, out var result) 
               || !result;
        set
        {
            // The getter reads a stored "True" as setup done, so the negation is what is stored.
            _settings[TimingSettingKey.IsfirstRun] = (!value).ToString();
            UpdateSetting(TimingSettingKey.IsfirstRun, (!value).ToString()).NotAwaited(_logger, nameof(IsfirstRun));
        }
    }

    public bool EnableTkzExport
    {
        get => _settings.TryGetValue(TimingSettingKey.EnableTkzExport, out var setting) 
                 && bool.TryParse(setting, out var result) 
                 && result;
        set
        {
            _settings[TimingSettingKey.EnableTkzExport] = value.ToString();
            UpdateSetting(TimingSettingKey.EnableTkzExport, value.ToString()).NotAwaited(_logger, nameof(EnableTkzExport));
        }
    }

    public string TkzBucketName
    {
        get => _settings.TryGetValue(TimingSettingKey.TkzBucketName, out var setting) 
            ? setting 
            : "";
        set
        {
            _settings[TimingSettingKey.TkzBucketName] = value;
            UpdateSetting(TimingSettingKey.TkzBucketName, value.ToString()).NotAwaited(_logger, nameof(TkzBucketName));
        }
    }

    public string TkzAccessKey
    {
        get => _settings.TryGetValue(TimingSettingKey.TkzAccessKey, out var setting) 
            ? setting 
            : "";

        set
        {
            _settings[TimingSettingKey.TkzAccessKey] = value;
            UpdateSetting(TimingSettingKey.TkzAccessKey, value.ToString()).NotAwaited(_logger, nameof(TkzAccessKey));
        }
    }

    public string TkzSecret
    {
        get => _settings.TryGetValue(TimingSettingKey.TkzSecret, out var setting) 
            ? setting 
            : "";
        set
        {
            _settings[TimingSettingKey.TkzSecret] = value;
            UpdateSetting(TimingSettingKey.TkzSecret, value.ToString()).NotAwaited(_logger, nameof(TkzSecret));
        }
    }

    #endregion

    /// <summary>
    /// The value is passed as a Func so that the latest cached value is saved when the timer fires,
    /// not the one from the call that armed it.
    /// </summary>
    private void UpdateSettingWithDelay(TimingSettingKey key, Func<string?> value, int delay)
    {
        Delay(key.ToString(), delay, async () =>
        {
            await UpdateSetting(key, value());
        });
    }

    /// <summary>
    /// A successful save triggers a full Load, which refreshes every key that has no save pending.
    /// A failed response or any exception is ignored, so the cache keeps the locally set value.
    /// </summary>
    private async Task UpdateSetting(TimingSettingKey key, string? value)
    {
        try
        {
            var response = await _timingServiceClient.SaveTimingSetting(key, value);
            if (response.Success)
            {
                await Load();
            }
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Resets a one-shot timer per key, creating it on first use. The action runs once, delay
    /// milliseconds after the most recent call for that key. Elapsed runs on a thread-pool thread,
    /// not the caller's thread.
    /// </summary>
    private void Delay(string key, double delay, Action action)
    {
        if (!_timers.TryGetValue(key, out var timer))
        {
            // With AutoReset false, the timer fires once and then disables itself. That ends the
            // pending state that IsSavePending reports.
            timer = new Timer(delay) {AutoReset = false};
            timer.Elapsed += (sender, args) =>
            {
                action();
            };
            _timers[key] = timer;
        }

        // Stopping before starting restarts the countdown, so repeated calls keep pushing the
        // firing time back.
        timer.Stop();
        timer.Start();
    }
    
    /// <summary>
    /// Handle for the change-notification subscription. Once it is set, later Loads do not
    /// subscribe again.
    /// </summary>
    private IDisposable? _settingChangedObserver;

    /// <summary>
    /// A key counts as pending only between its setter call and the moment its timer fires. Keys
    /// saved without a delay never count as pending.
    /// </summary>
    private bool IsSavePending(TimingSettingKey key)
    {
        return _timers.TryGetValue(key.ToString(), out var timer) && timer.Enabled;
    }

}

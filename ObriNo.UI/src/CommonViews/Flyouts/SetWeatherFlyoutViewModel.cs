/*
 * Drives a left-side flyout that loads and edits a session's weather, track condition and air
 * temperature through the timing service. Show fills the three selections. After that, every
 * change to any of them is debounced per property and then saved by UpdateWeather, which sends all
 * three current values together. The dropdown lists are built once from every member of the
 * Weather and TrackCondition enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class SetWeatherFlyoutViewModel : FlyoutBaseViewModel, ISetWeatherFlyoutViewModel
  {
    private readonly ITimingServiceClient _timingServiceClient;
    private int? _airTemp;
    private EnumItemViewModel<TrackCondition> _selectedTrackCondition;
    private EnumItemViewModel<Weather> _selectedWeatherState;
    private int _sessionId;
    /// <summary>
    /// There is one timer per property name, so each property has its own debounce. Changing two
    /// properties within 500 ms therefore leads to two saves.
    /// </summary>
    private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

    public SetWeatherFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("SetWeather", "Set weather", Position.Left)
    {
      _timingServiceClient = timingServiceClient;
      WeatherStates = new BindableCollection<EnumItemViewModel<Weather>>(Enum.GetValues(typeof(Weather)).Cast<Weather>().Select(x => new EnumItemViewModel<Weather>(x)));
      TrackConditions = new BindableCollection<EnumItemViewModel<TrackCondition>>(Enum.GetValues(typeof(TrackCondition)).Cast<TrackCondition>().Select(x=> new EnumItemViewModel<TrackCondition>(x)));
    }

    public IObservableCollection<EnumItemViewModel<Weather>> WeatherStates { get; }
    public IObservableCollection<EnumItemViewModel<TrackCondition>> TrackConditions { get; }

    public EnumItemViewModel<Weather> SelectedWeatherState
    {
      get => _selectedWeatherState;
      set 
      {
        if (Set(ref _selectedWeatherState, value))
        {
          Delay(nameof(SelectedWeatherState), 500, UpdateWeather);
        }
      }
    }

    public EnumItemViewModel<TrackCondition> SelectedTrackCondition
    {
      get => _selectedTrackCondition;
      set
      {
        if (Set(ref _selectedTrackCondition, value))
        {
          Delay(nameof(SelectedTrackCondition), 500, UpdateWeather);
        }
      }
    }

    public int? AirTemp
    {
      get => _airTemp;
      set
      {
        if (Set(ref _airTemp, value))
        {
          Delay(nameof(AirTemp), 500, UpdateWeather);
        }
      }
    }

    /// <summary>
    /// Setting these values goes through the setters, so loading also schedules the debounced
    /// UpdateWeather calls. Each one writes back what was just read, or the defaults of Cloudy, Dry
    /// and no temperature. After an exception the defaults are set without a save, so the server's
    /// weather stays.
    /// </summary>
    public async Task Show(int sessionId)
    { 
      _sessionId = sessionId;
      try
      {
        var result = await _timingServiceClient.GetSessionWeather(_sessionId);
        if (result.Success)
        {
          // If the returned value has no matching item, FirstOrDefault leaves that selection null.
          SelectedWeatherState = WeatherStates.FirstOrDefault(x => x.Item == result.Weather.Weather);
          SelectedTrackCondition = TrackConditions.FirstOrDefault(x => x.Item == result.Weather.TrackCondition);
          AirTemp = result.Weather.AirTemp;
        }
        else
        {
          // A failed response falls back to LightCloud, Dry and no temperature, and the flyout
          // still opens.
          SelectedWeatherState = WeatherStates.FirstOrDefault(x => x.Item == Weather.LightCloud);
          SelectedTrackCondition = TrackConditions.FirstOrDefault(x => x.Item == TrackCondition.Dry);
          AirTemp = null;
        }
        IsOpen = true;
      }
      catch (Exception ex)
      {
        // IsOpen is not set on this path, so the flyout's open state is left as it was.
        Set(ref _selectedWeatherState, WeatherStates.FirstOrDefault(x => x.Item == Weather.LightCloud), nameof(SelectedWeatherState));
        Set(ref _selectedTrackCondition, TrackConditions.FirstOrDefault(x => x.Item == TrackCondition.Dry), nameof(SelectedTrackCondition));
        Set(ref _airTemp, null, nameof(AirTemp));
      }
    }

    private async Task UpdateWeather()
    {
      try
      {
        // The session id used here is the one stored by the last Show.
        await _timingServiceClient.SetSessionWeather(_sessionId,
          new WeatherStatusInfo
          {
            Weather = SelectedWeatherState.Item,
            TrackCondition = SelectedTrackCondition.Item,
            AirTemp = AirTemp            
          }
        );
      }
      catch (Exception ex)
      {
      }
    }

    private void Delay(string key, double delay, Func<Task> action)
    {
      Timer timer;
      // A timer is created the first time a key is used, or replaced (with the old one disposed)
      // if a different delay is requested. With the fixed 500 ms used here, each key gets one
      // timer.
      if (!_timers.TryGetValue(key, out timer) || timer.Interval != delay)
      {
        timer?.Dispose();
        timer = new Timer(delay)
        {
          AutoReset = false
        };
        // AutoReset is false, so each Start fires the action at most once. System.Timers.Timer
        // raises Elapsed on a thread-pool thread, not the UI thread.
        timer.Elapsed += (sender, args) => action();
        _timers[key] = timer;
      }

      // Stopping and then starting restarts the countdown. For example, changes at 0 ms and 300 ms
      // give a single save at about 800 ms.
      timer.Stop();
      timer.Start();
    }
  }
}

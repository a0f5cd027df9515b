/*
 * Keeps one running display driver for each display configuration stored in the database, keyed by
 * the loaded configuration entity. Initialize rebuilds the whole set from a stateless-session
 * query, building each driver through CreateDisplay and starting those set to start automatically.
 * Save writes one configuration through the regular session, then either builds a driver for a
 * configuration not yet held or reconfigures and restarts the held one through UpdateDisplay.
 * Displays hands out a snapshot of the pairs, and Dispose releases every driver and the resolution
 * context they were resolved from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Displays.RMonitor;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.LedSynergy;
using RaceManagement.Timing.Engine.Notification;
using ObriNoService.Displays.SafetyLights;

namespace ObriNoService.Displays
{
    public class DisplayManager : IDisplayManager
    {
        /// <summary>
        /// NHibernate session for this display manager. This must not be shared with other instances.
        /// </summary>
        private readonly ISession _nhSession;
        /// <summary>
        /// Stateless session.
        /// </summary>
        private readonly IStatelessSession _nhStatelessSession;

        /// <summary>
        /// Created once per manager in the constructor; every driver is resolved from it, and it is
        /// disposed in Dispose after the drivers.
        /// </summary>
        private readonly IResolutionContext _resolutionContext;
        private readonly ILogger _logger;
        /// <summary>
        /// When set, a driver-notification configuration without a Model is given "CP5200" in
        /// CreateDisplay.
        /// </summary>
        private readonly bool _useLegacyEflag;
        /// <summary>
        /// Guards _displays in Initialize and in the Displays getter.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are the configuration entities as loaded or as passed to Save, values the drivers
        /// built from them; Save finds an entry by comparing Id across the keys.
        /// </summary>
        private readonly Dictionary<TimingDisplayBase, IDisplay> _displays = new Dictionary<TimingDisplayBase, IDisplay>();

        public DisplayManager(ISession nhSession, IStatelessSession nhStatelessSession, IServiceLocator serviceLocator, ILogger logger, bool useLegacyEflag)
        {
            _nhSession = nhSession;
            _nhStatelessSession = nhStatelessSession;
            _resolutionContext = serviceLocator.CreateResolutionContext();
            _logger = logger;
            _useLegacyEflag = useLegacyEflag;
        }

        /// <summary>
        /// Safe to call again: the held drivers are disposed and the map emptied before the query,
        /// so a second call replaces the drivers rather than adding to them.
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                // ReSharper disable once AccessToDisposedClosure
                _displays.ForEach(d => d.Value.Dispose());
                _displays.Clear();
                // One polymorphic query returns every stored configuration whatever its subtype; a
                // subtype CreateDisplay cannot build is logged and left out of the map.
                foreach (var timingDisplay in _nhStatelessSession.QueryOver<TimingDisplayBase>().List())
                {
                    IDisplay display = CreateDisplay(timingDisplay);
                    if (display == null)
                    {
                        _logger.Error($"Unable to create display {timingDisplay.GetType()}");
                    }
                    else
                    {
                        display.Name = timingDisplay.Name;

                        // Automatic configurations are marked enabled on both the entity and the
                        // driver and started at once; CanEnable is not set for them.
                        if (timingDisplay.StartupMode == StartupMode.Automatic)
                        {
                            timingDisplay.Enabled = true;
                            display.Enabled = true;
                            display.Start();
                        }
                        else
                        {
                            // only allow an on and off button to be displayed if the startup mode is set to On or Off rather than Auto.
                            display.CanEnable = timingDisplay.StartupMode == StartupMode.Manual;
                        }

                        _displays.Add(timingDisplay, display);

                        _logger.InfoFormat("Display {0} created, enabled: {1}, canEnable: {2}", display.Name, display.Enabled, display.CanEnable);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the driver by the configuration's runtime subtype, resolves it from
        /// _resolutionContext and copies that subtype's settings onto it, leaving Name and starting
        /// to the caller. Returns null for any subtype not matched here.
        /// </summary>
        private IDisplay CreateDisplay(TimingDisplayBase timingDisplay)
        {
            if (timingDisplay is WebPublisherDisplay)
            {
                // A web publisher driver takes no settings from the configuration.
                return _resolutionContext.Resolve<IWebPublisherDisplay>();
            }
            var singleLineDisplay = timingDisplay as SingleLineDisplay;
            if (singleLineDisplay != null)
            {
                var display = _resolutionContext.Resolve<ISingleLineLedDisplay>();
                display.ComPort = singleLineDisplay.ComPort;
                display.Luminicity = singleLineDisplay.Luminicity;
                // DisplayId is raised to at least 1: a stored 0 or -2 becomes 1, while 4 stays 4.
                // The multi-line branch copies its DisplayId unchanged.
                display.DisplayId = Math.Max(1, singleLineDisplay.DisplayId);
                display.Model = singleLineDisplay.Model;
                display.AdditionalSettings = singleLineDisplay.AdditionalSettings;
                return display;
            }
            var multiLineDisplay = timingDisplay as MultiLineDisplay;
            if (multiLineDisplay != null)
            {
                var display = _resolutionContext.Resolve<IMultiLineLedDisplay>();
                display.ComPort = multiLineDisplay.ComPort;
                display.Model = multiLineDisplay.Model;
                display.DisplayId = multiLineDisplay.DisplayId;
                return display;
            }
            var driverNotificationDisplay = timingDisplay as DriverNotificationDisplay;
            if (driverNotificationDisplay != null)
            {
                // With the legacy flag a missing Model on the entity becomes "CP5200"; without it
                // the assignment leaves Model null. Only the entity changes here, and the driver
                // is given no Model.
                if (driverNotificationDisplay.Model == null)
                {
                    driverNotificationDisplay.Model = _useLegacyEflag ? "CP5200" : driverNotificationDisplay.Model;
                }
                var display = _resolutionContext.Resolve<IDriverNotificationDisplay>();
                display.Address = driverNotificationDisplay.ComPort;
                display.ControllerId = driverNotificationDisplay.ControllerId;
                display.AutoChequeredFlag = driverNotificationDisplay.AutoChequeredFlag;
                display.ChequeredFlagOverridesWarnings = driverNotificationDisplay.ChequeredFlagOverridesWarnings;
                display.AutoLastLap = driverNotificationDisplay.AutoLastLap;
                display.LastLapOverridesWarnings = driverNotificationDisplay.LastLapOverridesWarnings;
                display.AutoFalseStart = driverNotificationDisplay.AutoFalseStart;
                display.HoldTime = driverNotificationDisplay.HoldTime;
                display.ShowKnob = driverNotificationDisplay.ShowKnob;
                display.InfoTextColour = driverNotificationDisplay.InfoTextColour;
                display.ShowClockWhenIdle = driverNotificationDisplay.ShowClockWhenIdle;
                display.NumberColourOption = driverNotificationDisplay.NumberColourOption;
                display.Filter = driverNotificationDisplay.Filter;
                // The stored baud rate is matched by enum name with a "B" prefix, so 9600 gives
                // "B9600"; if no member has that name the driver's BaudRate stays as resolved.
                if (Enum.TryParse("B" + driverNotificationDisplay.BaudRate, out BaudRate baudRate))
                {
                    display.BaudRate = baudRate;
                }
                return display;
            }
            if (timingDisplay is SafetyLightsDisplay safetyLightsDisplay)
            {
                var display = _resolutionContext.Resolve<ISafetyLightsDisplay>();
                display.DisplayType = safetyLightsDisplay.DisplayType;
                display.ConnectionString = safetyLightsDisplay.ConnectionString;
                return display;
            }
            if (timingDisplay is RMonitorDisplay rMonitorDisplay)
            {
                var port = rMonitorDisplay.Port;
                // The RMonitor server is resolved by its concrete type and only its Port is set.
                var display = _resolutionContext.Resolve<RmonitorServer>();
                display.Port = port;
                return display;
            }
            return null;
        }

        public void Save(TimingDisplayBase display)
        {
            // Looked up by Id before the write, since the argument need not be the instance used
            // as the key; no match means a driver must be created.
            TimingDisplayBase original = _displays.Select(x => x.Key).FirstOrDefault(x => x.Id == display.Id);

            using (var tx = _nhSession.BeginTransactionEx())
            {
                // A row absent from the database is inserted whole; for an existing row only Name,
                // Settings and StartupMode are copied onto the entity loaded by Get.
                var existing = _nhSession.Get<TimingDisplayBase>(display.Id);
                if (existing == null)
                {
                    _nhSession.Save(display);
                }
                else
                {
                    existing.Name = display.Name;
                    existing.Settings = display.Settings;
                    existing.StartupMode = display.StartupMode;
                }
                tx.Commit();
            }
            // Clearing evicts every entity this session loaded, so the next Save reads from the
            // database instead of reusing a cached instance.
            _nhSession.Clear();

            // A configuration with no held driver gets a new one, stored under the argument
            // instance as its key.
            if (original == null)
            {
                // The result can be null for a subtype CreateDisplay does not handle, and is then
                // not stored; it is not started here even if Enabled.
                var created = CreateDisplay(display);
                if (created == null)
                {
                    _logger.Error($"Unable to create display {display.GetType()}");
                }
                else
                {
                    _displays[display] = created;
                }
            }
            else
            {
                // The held driver is reconfigured in place; the key stays the entity held before,
                // so Displays keeps returning that entity.
                UpdateDisplay(display, _displays[original]);
            }
        }

        /// <summary>
        /// Stops the driver, copies onto it the settings of whichever subtype the configuration is,
        /// then starts or stops it by the configuration's Enabled. Each cast throws
        /// InvalidCastException if the held driver does not implement the interface that subtype
        /// maps to.
        /// </summary>
        private void UpdateDisplay(TimingDisplayBase timingDisplay, IDisplay display)
        {
            display.Stop();
            var singleLineDisplay = timingDisplay as SingleLineDisplay;
            if (singleLineDisplay != null)
            {
                var d = (ISingleLineLedDisplay)display;
                d.ComPort = singleLineDisplay.ComPort;
                d.Luminicity = singleLineDisplay.Luminicity;
                // Same clamp as in CreateDisplay, so DisplayId is never below 1.
                d.DisplayId = Math.Max(1, singleLineDisplay.DisplayId);
                d.Model = singleLineDisplay.Model;
                d.AdditionalSettings = singleLineDisplay.AdditionalSettings;
            }
            var multiLineDisplay = timingDisplay as MultiLineDisplay;
            if (multiLineDisplay != null)
            {
                var d = (IMultiLineLedDisplay)display;
                d.ComPort = multiLineDisplay.ComPort;
                d.Model = multiLineDisplay.Model;
                d.DisplayId = multiLineDisplay.DisplayId;
            }
            var driverNotificationDisplay = timingDisplay as DriverNotificationDisplay;
            if (driverNotificationDisplay != null)
            {
                var d = (IDriverNotificationDisplay)display;
                d.Address = driverNotificationDisplay.ComPort;
                // A numeric cast: the stored value becomes the BaudRate with that underlying
                // value, with no check that such a member exists.
                d.BaudRate = (BaudRate)driverNotificationDisplay.BaudRate;
                d.ControllerId = driverNotificationDisplay.ControllerId;
                d.AutoLastLap = driverNotificationDisplay.AutoLastLap;
                d.LastLapOverridesWarnings = driverNotificationDisplay.LastLapOverridesWarnings;
                d.AutoFalseStart = driverNotificationDisplay.AutoFalseStart;
                d.HoldTime = driverNotificationDisplay.HoldTime;
                d.AutoChequeredFlag = driverNotificationDisplay.AutoChequeredFlag;
                d.ChequeredFlagOverridesWarnings = driverNotificationDisplay.ChequeredFlagOverridesWarnings;
                d.ShowKnob = driverNotificationDisplay.ShowKnob;
                d.InfoTextColour = driverNotificationDisplay.InfoTextColour;
                d.ShowClockWhenIdle = driverNotificationDisplay.ShowClockWhenIdle;
                d.NumberColourOption = driverNotificationDisplay.NumberColourOption;
                d.Filter = driverNotificationDisplay.Filter;
            }
            var safetyLightsDisplay = timingDisplay as SafetyLightsDisplay;
            if (safetyLightsDisplay != null)
            {
                var d = (ISafetyLightsDisplay)display;
                d.ConnectionString = safetyLightsDisplay.ConnectionString;
                d.DisplayType = safetyLightsDisplay.DisplayType;
            }
            var rMonitorDisplay = timingDisplay as RMonitorDisplay;
            if (rMonitorDisplay != null)
            {
                var d = (RmonitorServer)display;
                d.Port = rMonitorDisplay.Port;
            }

            // Enabled is read from the configuration passed to Save, not derived from StartupMode,
            // so Automatic alone does not start the driver here.
            if (timingDisplay.Enabled)
            {
                display.Enabled = true;
                display.Start();
            }
            else
            {
                display.Enabled = false;
                display.Stop();
            }
        }

        /// <summary>
        /// The pairs are copied into a new list under _lock, so callers can enumerate the result
        /// while Initialize rebuilds the map.
        /// </summary>
        public IEnumerable<Tuple<TimingDisplayBase, IDisplay>> Displays
        {
            get
            {
                lock (_lock)
                {
                    return _displays.Select(x => new Tuple<TimingDisplayBase, IDisplay>(x.Key, x.Value)).ToList();
                }
            }
        }

        /// <summary>
        /// Disposes each held driver and then the resolution context they were resolved from; the
        /// map itself is not cleared.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in _displays)
            {
                kvp.Value.Dispose();
            }
            _resolutionContext.SafeDispose();
        }
    }
}

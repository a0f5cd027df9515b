/*
 * Backs the General settings page. Most bindable properties read straight from the injected system
 * or timing settings objects, write straight back to them, and raise a change notification so the
 * view refreshes. A few Show* properties are derived flags that decide which controls are visible.
 * The fixed option lists are built once in the constructor, and each selected item is found by
 * matching the stored setting. The master timing address is kept locally, saved only when it is
 * not one of this machine's IPv4 addresses, and otherwise reported as an error through
 * IDataErrorInfo. Each activation reloads the theme and recomputes the visibility flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;

using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.General
{
    /// <summary>
    /// Exposed to the settings conductor through ISettingsViewModel, which filters on Show and
    /// sorts on Order; IDataErrorInfo lets the view ask the indexer below for a per-property
    /// validation message.
    /// </summary>
    public class GeneralSettingsViewModel
          : ScreenEx
            , ISettingsViewModel
            , IDataErrorInfo
    {
        private readonly ISystemSettings    _systemSettings;
        private readonly IThemeManager      _themeManager;
        private readonly ITimingSettings    _timingSettings;
        private readonly ILogger _logger;
        private readonly IDispatcher _dispatcher;
        private          Theme              _selectedTheme;

        /// <summary>
        /// Static, so one cache of this machine's IPv4 address strings is shared by every instance;
        /// ValidateMasterTimingAddress fills it whenever it is empty and does not refresh it while
        /// it holds any entry.
        /// </summary>
        private static readonly HashSet< string > _localIpAddresses = new HashSet< string >();

        /// <summary>
        /// Holds whatever the user typed, even a rejected value, so the text box keeps showing it
        /// next to the validation message while the saved setting keeps its last accepted value.
        /// </summary>
        private string _masterTimingAddress;
        
        /// <summary>
        /// Computed only in OnActivate from the bucket name, so editing TkzBucketName does not
        /// change it until the page is activated again.
        /// </summary>
        private bool  _showTkzSettings;

        /// <summary>
        /// All dependencies must be assigned before the last statement, because the
        /// MasterTimingAddress setter it calls validates the value and writes it to
        /// _timingSettings.
        /// </summary>
        public GeneralSettingsViewModel(IThemeManager themeManager,
                                        ISystemSettings systemSettings,
                                        ITimingSettings timingSettings, IDispatcher dispatcher, ILogger logger )
        {
            _themeManager   = themeManager;
            _systemSettings = systemSettings;
            _timingSettings = timingSettings;
            _dispatcher = dispatcher;
            _logger = logger;
            DisplayName     = "General";

            // Only these two themes are offered; SelectedTheme is reloaded from the theme manager
            // on activation rather than looked up in this list.
            Themes = new BindableCollection< Theme >( new[] { Theme.Light, Theme.Dark } );

            // SelectedExitAction looks up the current setting here with First, so every
            // ServiceShutdownBehaviour value the settings can hold needs an entry, or the getter
            // throws.
            ExitActions = new BindableCollection< ExitAction >(
                                                               new[]
                                                               {
                                                                     new ExitAction
                                                                     {
                                                                           Id = ServiceShutdownBehaviour.ShutDown,
                                                                           Name =
                                                                                 "Always shut down"
                                                                     },
                                                                     new ExitAction
                                                                     {
                                                                           Id =
                                                                                 ServiceShutdownBehaviour
                                                                                    .LeaveRunning,
                                                                           Name = "Always leave running"
                                                                     },
                                                                     new ExitAction
                                                                     {
                                                                           Id =
                                                                                 ServiceShutdownBehaviour
                                                                                    .AskOnExit,
                                                                           Name =
                                                                                 "Ask me each time"
                                                                     }
                                                               } );

            // The Id numbers play no part in the lookup; SelectedConnectionAction matches on Item,
            // so a ServerConnectionMode other than Local or Ask makes its getter throw.
            ConnectionActions = new BindableCollection< SelectionItem< ServerConnectionMode > >(
                                                                                                new[]
                                                                                                {
                                                                                                      new
                                                                                                            SelectionItem
                                                                                                            <
                                                                                                                  ServerConnectionMode
                                                                                                             >
                                                                                                        {
                                                                                                              Id =            0
                                                                                                              ,
                                                                                                              Name =
                                                                                                                    "Always run timing on this computer" ,
                                                                                                              Item = ServerConnectionMode.Local
                                                                                                      } ,
                                                                                                      new
                                                                                                            SelectionItem
                                                                                                            <
                                                                                                                  ServerConnectionMode
                                                                                                             >
                                                                                                        {
                                                                                                              Id =            1
                                                                                                              ,
                                                                                                              Name =
                                                                                                                    "Allow me to select the timing computer" ,
                                                                                                              Item = ServerConnectionMode.Ask
                                                                                                      }
                                                                                                } );

            // SelectedClockStartOption matches these on Item with FirstOrDefault, so an unlisted
            // ClockStartMode shows no selection instead of throwing.
            ClockStartOptions = new BindableCollection< SelectionItem< ClockStartMode > >(
                                                                                          new[]
                                                                                          {
                                                                                                new
                                                                                                SelectionItem
                                                                                                <
                                                                                                      ClockStartMode
                                                                                                 >
                                                                                                {
                                                                                                      Id   = 0,
                                                                                                      Name = "First passing",
                                                                                                      Item = ClockStartMode
                                                                                                         .FirstPassingReceived
                                                                                                }
                                                                                                ,
                                                                                                new
                                                                                                SelectionItem
                                                                                                <
                                                                                                      ClockStartMode
                                                                                                 >
                                                                                                {
                                                                                                      Id   = 1,
                                                                                                      Name = "When green flag clicked",
                                                                                                      Item = ClockStartMode
                                                                                                         .GreenFlag
                                                                                                },
                                                                                                new
                                                                                                SelectionItem
                                                                                                <
                                                                                                      ClockStartMode
                                                                                                 >
                                                                                                {
                                                                                                      Id   = 2,
                                                                                                      Name = "Manual",
                                                                                                      Item = ClockStartMode
                                                                                                         .StartRaceClockClicked
                                                                                                }
                                                                                          } );

            // Goes through the property setter rather than the field: a stored address that
            // matches a local IPv4 address is still shown, and the setter writes it back only when
            // it passes validation.
            MasterTimingAddress = _timingSettings.MasterTimingAddress;
        }

        /// <summary>
        /// Sort key used by SettingsModuleViewModel; lower values come first, so this page at 10
        /// comes before any page with a higher Order.
        /// </summary>
        public int Order => 10;

        /// <summary>
        /// Always true, so the settings conductor never filters this page out.
        /// </summary>
        public bool Show => true;

        /// <summary>
        /// Runs each time the page becomes active, so values changed elsewhere while the page was
        /// hidden are picked up again before base activation completes.
        /// </summary>
        protected override void OnActivate()
        {
            // Assigning through the property also calls SwitchTheme, which re-applies the theme
            // the manager already reports as selected.
            SelectedTheme = _themeManager.GetSelectedTheme();

            // For example, a bucket name made only of spaces counts as blank, so the Tkz section
            // stays hidden.
            ShowTkzSettings = ! string.IsNullOrWhiteSpace( _timingSettings.TkzBucketName );

            // The Show* properties are computed from settings and have no backing field, so the
            // view re-reads them only when notified explicitly.
            NotifyOfPropertyChange( nameof( ShowAllowFullControlWhenRemote ) );

            NotifyOfPropertyChange( nameof( ShowSetDetailViewAsDefaultTimingView ) );

            NotifyOfPropertyChange( nameof( ShowUpdateOnSectorPassings ) );

            base.OnActivate();
        }

        public IObservableCollection< Theme > Themes { get; set; }

        public Theme SelectedTheme
        {
            get => _selectedTheme;
            set
            {
                // There is no equality check: setting the same theme again still notifies and
                // calls SwitchTheme.
                _selectedTheme = value;

                NotifyOfPropertyChange( nameof( SelectedTheme ) );

                _themeManager.SwitchTheme( value );
            }
        }

        public IObservableCollection< ExitAction > ExitActions { get; private set; }

        public IObservableCollection< SelectionItem< ServerConnectionMode > > ConnectionActions { get; private set; }

        public ExitAction SelectedExitAction
        {
            // Throws InvalidOperationException when no entry's Id equals the stored behaviour,
            // because First has no default.
            get => ExitActions.First( x => x.Id == _systemSettings.ServiceShutdownBehaviour );
            set
            {
                // The setter reads value.Id, so the binding must never push null here.
                _systemSettings.ServiceShutdownBehaviour = value.Id;

                NotifyOfPropertyChange( nameof( SelectedExitAction ) );
            }
        }

        public SelectionItem< ServerConnectionMode > SelectedConnectionAction
        {
            // Looks the selection up by the stored mode, not by Id; like SelectedExitAction, it
            // throws when no entry matches.
            get => ConnectionActions.First( x => x.Item == _systemSettings.ServerConnectionMode );
            set
            {
                _systemSettings.ServerConnectionMode = value.Item;

                NotifyOfPropertyChange( nameof( SelectedConnectionAction ) );

                // The remote-control option depends on this mode, so its visibility flag is raised
                // again whenever the mode changes.
                NotifyOfPropertyChange( nameof( ShowAllowFullControlWhenRemote ) );
            }
        }

        public bool AllowFullControlWhenRemote
        {
            get => _systemSettings.FullTimingControlWhenRemote;
            set
            {
                _systemSettings.FullTimingControlWhenRemote = value;

                NotifyOfPropertyChange( nameof( AllowFullControlWhenRemote ) );
            }
        }

        /// <summary>
        /// True only when the Ask mode is selected; with Local the full-control checkbox is hidden,
        /// though AllowFullControlWhenRemote keeps its stored value.
        /// </summary>
        public bool ShowAllowFullControlWhenRemote => SelectedConnectionAction != null
                                                      && SelectedConnectionAction.Item
                                                      == ServerConnectionMode.Ask;

        public bool PlayBeep
        {
            get => _timingSettings.PlayBeep;
            set
            {
                _timingSettings.PlayBeep = value;

                NotifyOfPropertyChange( nameof( PlayBeep ) );

                // Only switching the option on plays a sample beep; switching it off is silent.
                if( value )
                    PlayBeepSound();
            }
        }

        public bool ShowWeather
        {
            get => _timingSettings.ShowWeather;
            set
            {
                _timingSettings.ShowWeather = value;

                NotifyOfPropertyChange( nameof( ShowWeather ) );
            }
        }

        public bool ShowClockWhenIdle
        {
            get => _timingSettings.ShowClockWhenIdle;
            set
            {
                _timingSettings.ShowClockWhenIdle = value;

                NotifyOfPropertyChange( nameof( ShowClockWhenIdle ) );
            }
        }

        public bool ShowDetailView
        {
            // DetailViewState is a set of flags shared by three properties here; each one reads or
            // changes only its own bit.
            get => _timingSettings.DetailViewState.HasFlag( ObriNoService.Contracts.Dto.DetailViewStateInfo.Enabled );
            set
            {
                // For example, with Enabled and DefaultTimingView both set, unchecking this clears
                // only Enabled, so SetDetailViewAsDefaultTimingView still reads true while its
                // checkbox is hidden.
                if( value )
                    _timingSettings.DetailViewState |= ObriNoService.Contracts.Dto.DetailViewStateInfo.Enabled;
                else
                    _timingSettings.DetailViewState &=
                          ~ObriNoService.Contracts.Dto.DetailViewStateInfo.Enabled;

                NotifyOfPropertyChange( nameof( ShowDetailView ) );

                // The two dependent options are visible only while the detail view is enabled, so
                // their flags are raised again here.
                NotifyOfPropertyChange( nameof( ShowSetDetailViewAsDefaultTimingView ) );

                NotifyOfPropertyChange( nameof( ShowUpdateOnSectorPassings ) );
            }
        }

        public bool SetDetailViewAsDefaultTimingView
        {
            get => _timingSettings.DetailViewState.HasFlag( ObriNoService.Contracts.Dto.DetailViewStateInfo.DefaultTimingView );
            set
            {
                if( value )
                    _timingSettings.DetailViewState
                          |= ObriNoService.Contracts.Dto.DetailViewStateInfo.DefaultTimingView;
                else
                    _timingSettings.DetailViewState &=
                          ~ObriNoService.Contracts.Dto.DetailViewStateInfo.DefaultTimingView;

                NotifyOfPropertyChange( nameof( SetDetailViewAsDefaultTimingView ) );
            }
        }

        /// <summary>
        /// Mirrors ShowDetailView, so this option is offered only while the detail view is enabled.
        /// </summary>
        public bool ShowSetDetailViewAsDefaultTimingView => ShowDetailView;

        public bool UpdateOnSectorPassings
        {
            get => _timingSettings.DetailViewState.HasFlag( ObriNoService.Contracts.Dto.DetailViewStateInfo.UpdateOnSectorPassings );
            set
            {
                if( value )
                    _timingSettings.DetailViewState
                          |= ObriNoService.Contracts.Dto.DetailViewStateInfo.UpdateOnSectorPassings;
                else
                    _timingSettings.DetailViewState
                          &= ~ObriNoService.Contracts.Dto.DetailViewStateInfo.UpdateOnSectorPassings;

                NotifyOfPropertyChange( nameof( UpdateOnSectorPassings ) );
            }
        }

        /// <summary>
        /// Same rule as ShowSetDetailViewAsDefaultTimingView: it follows ShowDetailView and is
        /// refreshed by that setter and by OnActivate.
        /// </summary>
        public bool ShowUpdateOnSectorPassings => ShowDetailView;

        public bool AutoResetClockOnFalseStart
        {
            get => _timingSettings.AutoResetClockOnFalseStart;
            set
            {
                _timingSettings.AutoResetClockOnFalseStart = value;

                NotifyOfPropertyChange( nameof( AutoResetClockOnFalseStart ) );
            }
        }

        public bool ShowNotificationsPanel
        {
            get => _timingSettings.ShowNotificationsPanel;
            set
            {
                _timingSettings.ShowNotificationsPanel = value;

                NotifyOfPropertyChange( nameof( ShowNotificationsPanel ) );
            }
        }

        public bool ShowRedFlag
        {
            get => _timingSettings.AutoResetClockOnFalseStart;
            set
            {
                _timingSettings.AutoResetClockOnFalseStart = value;

                NotifyOfPropertyChange( nameof( ShowRedFlag ) );
            }
        }

        public string MasterTimingAddress
        {
            get => _masterTimingAddress;
            set
            {
                // The field is always updated, valid or not, so the typed text is never lost from
                // the view.
                _masterTimingAddress = value;

                // Saved only when it does not match a local IPv4 address; a rejected value leaves
                // the previously saved address in place.
                if( ValidateMasterTimingAddress( value ) )
                    _timingSettings.MasterTimingAddress = value;

                NotifyOfPropertyChange( nameof( MasterTimingAddress ) );
            }
        }

        public IObservableCollection< SelectionItem< ClockStartMode > > ClockStartOptions { get; private set; }

        public SelectionItem< ClockStartMode > SelectedClockStartOption
        {
            get => ClockStartOptions.FirstOrDefault( x => x.Item == _timingSettings.ClockStartMode );
            set
            {
                // A null selection throws here, because Item is read from it.
                _timingSettings.ClockStartMode = value.Item;

                NotifyOfPropertyChange( nameof( SelectedClockStartOption ) );
            }
        }

        public bool ShowTkzSettings
        {
            get => _showTkzSettings;
            // Caliburn's Set stores the value and raises the change notification only when the
            // value differs from the current one.
            set => Set( ref _showTkzSettings, value );
        }

        public string TkzBucketName
        {
            get => _timingSettings.TkzBucketName;
            set
            {
                _timingSettings.TkzBucketName = value;

                NotifyOfPropertyChange( nameof( TkzBucketName ) );
            }
        }

        public string TkzSecret
        {
            get => _timingSettings.TkzSecret;
            set
            {
                _timingSettings.TkzSecret = value;

                NotifyOfPropertyChange( nameof( TkzSecret ) );
            }
        }

        public string TkzAccessKey
        {
            get => _timingSettings.TkzAccessKey;
            set
            {
                _timingSettings.TkzAccessKey = value;

                NotifyOfPropertyChange( nameof( TkzAccessKey ) );
            }
        }
        
        public string Error { get; }
        /// <summary>
        /// WPF asks this for each bound property name; null means no error, and only
        /// MasterTimingAddress is ever checked.
        /// </summary>
        public string this[ string columnName ]
        {
            get
            {
                if( columnName == nameof( MasterTimingAddress ) )
                {
                    // Validates the locally held text, so a rejected address stays flagged until
                    // the user enters one that passes.
                    if( ! ValidateMasterTimingAddress( MasterTimingAddress ) )
                        return "Master timing address cannot be an address for this computer";
                }

                return null;
            }
        }

        /// <summary>
        /// Returns true when the address is not one of this machine's IPv4 addresses. Matching is
        /// an exact text comparison, so a host name, an IPv6 address, null or an empty string
        /// always passes.
        /// </summary>
        private bool ValidateMasterTimingAddress( string address )
        {
            // An empty cache triggers a fresh scan, so on a machine where the scan finds no IPv4
            // address, it runs again on every call.
            if( _localIpAddresses.Count == 0 )
            {
                // Only interfaces that are up contribute, and only their IPv4 unicast addresses,
                // turned into dotted text so they can be compared with typed input.
                var addresses = NetworkInterface.GetAllNetworkInterfaces()
                                .Where( x => x.OperationalStatus == OperationalStatus.Up )
                                .Select( x => x.GetIPProperties() )
                                .SelectMany( i => i.UnicastAddresses )
                                .Where( ua => ua.Address.AddressFamily == AddressFamily.InterNetwork )
                                .Select( ua => ua.Address.ToString() );

                // HashSet.Add ignores an address that is already present, so an address shared by
                // two interfaces is stored once.
                foreach( var x in addresses )
                    _localIpAddresses.Add( x );
            }

            return ! _localIpAddresses.Contains( address );
        }

        private void PlayBeepSound()
        {
            // Runs the beep through the injected dispatcher; any exception from the beep is caught
            // inside the action and logged as a warning, so it never escapes the action.
            _dispatcher.Send(
                             new Action( () =>
                             {
                                 try
                                 {
                                     // Plays 2000 Hz for 120 milliseconds; Console.Beep throws on
                                     // platforms without beep support, and the catch below absorbs
                                     // that.
                                     System.Console.Beep( 2000, 120 );
                                 }
                                 catch( Exception ex )
                                 {
                                     _logger.Warn( "Unable to play decoder beep" , ex );
                                 }
                             } )
                            );
        }

    }

    /// <summary>
    /// Pairs a shutdown behaviour with its display text for the exit-action selector;
    /// SelectedExitAction matches entries on Id.
    /// </summary>
    public class ExitAction
    {
        public ServiceShutdownBehaviour Id { get; set; }

        public string Name { get; set; }
    }
}

/*
 * Loads one competitor's laps in a session and lets the user edit them. A lap's status can be
 * changed, its time can be allowed or disallowed, or the lap can be split into several equal laps.
 * Initialize stores the session, the competitor and the time precision, closes any open split
 * panel and loads the laps. The formatted time properties depend on that precision, so they need
 * Initialize to have run first. After each edit the best lap is recomputed, or the laps reloaded,
 * only when the timing service reports success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Extensions;
using ObriNoService.Client;
using Caliburn.Micro;
using ObriNoService.Contracts.Dto;
using Command = ObriNoService.Contracts.Command;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class CompetitorLapsViewModel : NotifyObject
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _averageLaptime;

        private LapViewModel _bestLap;
        private TimeStamp _laptimeToSplit;
        private int _raceCompetitorId;
        private int _sessionId;
        private bool _showSplitLapPanel;
        private int _splitLapInto;
        /// <summary>
        /// Passed to ToPrecision for every formatted time, and also given to each LapViewModel that
        /// is created.
        /// </summary>
        private TimeStampPrecisionInfo _timestampPrecision;

        public CompetitorLapsViewModel( ITimingServiceClient timingServiceClient )
        {
            _timingServiceClient = timingServiceClient;
            Laps = new BindableCollection<LapViewModel>();
            // Filled once with every LapStatus value, giving the status choices shown for each
            // lap.
            LapStatuses = new BindableCollection<LapStatus>( Enum.GetValues( typeof( LapStatus ) )
                .Cast<LapStatus>() );
        }

        public string BestLaptime
        {
            get
            {
                if ( BestLap != null )
                {
                    return BestLap.LapTime.ToString( _timestampPrecision.ToPrecision() );
                }

                return "-";
            }
        }

        /// <summary>
        /// BestLaptime is derived from BestLap, so each assignment also raises a change for
        /// BestLaptime.
        /// </summary>
        public LapViewModel BestLap
        {
            get { return _bestLap; }
            set
            {
                Set( ref _bestLap, value );
                NotifyOfPropertyChange( nameof( BestLaptime ) );
            }
        }

        public string AverageLaptime
        {
            get { return _averageLaptime; }
            set { Set( ref _averageLaptime, value ); }
        }

        public IObservableCollection<LapViewModel> Laps { get; }

        public IObservableCollection<LapStatus> LapStatuses { get; }

        /// <summary>
        /// This property is private and raises no notification, so SplitLap and CancelSplitLap
        /// raise CanApplyLapSplit themselves after changing it.
        /// </summary>
        private LapViewModel LapToSplit { get; set; }

        public bool ShowSplitLapPanel
        {
            get { return _showSplitLapPanel; }
            set { Set( ref _showSplitLapPanel, value ); }
        }

        public int SplitLapInto
        {
            get { return _splitLapInto; }
            set
            {
                Set( ref _splitLapInto, value );
                NotifyOfPropertyChange( nameof( SplitLaptime ) );
            }
        }

        public TimeStamp LaptimeToSplit
        {
            get { return _laptimeToSplit; }
            set
            {
                Set( ref _laptimeToSplit, value );
                NotifyOfPropertyChange( nameof( FormattedLaptimeToSplit ) );
                NotifyOfPropertyChange( nameof( SplitLaptime ) );
            }
        }

        public string FormattedLaptimeToSplit => _laptimeToSplit.ToString( _timestampPrecision.ToPrecision() );

        /// <summary>
        /// Each part of the split is the lap time divided evenly; for example, a 90 second lap
        /// split into 2 shows 45 seconds. SplitLapInto and LaptimeToSplit both raise this property
        /// when they change.
        /// </summary>
        public string SplitLaptime => ( LaptimeToSplit / SplitLapInto ).ToString( _timestampPrecision.ToPrecision() );

        public bool CanApplyLapSplit => ShowSplitLapPanel && LapToSplit != null;

        public async Task Initialize( int sessionId, int raceCompetitorId, TimeStampPrecisionInfo timestampPrecision )
        {
            _sessionId = sessionId;
            _raceCompetitorId = raceCompetitorId;
            _timestampPrecision = timestampPrecision;

            // Closes a split panel that was left open for the previously shown competitor.
            CancelSplitLap();

            await LoadLaps();
        }

        private async Task LoadLaps()
        {
            try
            {
                // Best, average and the list are reset before the request, so the previous
                // competitor's data is not shown while loading.
                BestLap = null;
                AverageLaptime = "-";

                Laps.Clear();

                var loadLapsTask = LoadCompetitorLaps();

                // The delay makes the load take at least 300 ms, even when the service answers
                // sooner.
                await Task.WhenAll( Task.Delay( 300 ), loadLapsTask );

                // Result is read after WhenAll has completed, so it does not block. If the load
                // throws, WhenAll throws too, and the list stays empty with best and average at
                // their reset values.
                Laps.AddRange( loadLapsTask.Result.Item1 );

                BestLap = loadLapsTask.Result.Item2;
                AverageLaptime = loadLapsTask.Result.Item3;
            }
            catch ( Exception )
            {
            }
        }

        private async Task<Tuple<IEnumerable<LapViewModel>, LapViewModel, string>> LoadCompetitorLaps()
        {
            // ConfigureAwait(false) lets the rest of this method run off the caller's context.
            // Only local lists are built here; the bound Laps collection is changed in LoadLaps
            // after its own await.
            var response = await _timingServiceClient.GetLapsForCompetitor( _sessionId, _raceCompetitorId )
                                                     .ConfigureAwait( false );
            if ( response.Success )
            {
                var laps = new List<LapViewModel>( response.Laps.Length );

                LapViewModel fastestLap = null;
                var totalTime = 0d;
                var averageLaptime = "-";
                // Laps of 5 seconds or less never become the fastest lap.
                var minLaptime = TimeStamp.FromSeconds( 5 );

                foreach ( var lap in response.Laps )
                {
                    var lapViewModel =
                        new LapViewModel( LapStatusChanged,
                            lap.LapNumber,
                            lap.Status,
                            lap.LapPassingId )
                        {
                            LapTime = lap.LapTime,
                            Source = lap.Source,
                            PitStatus = lap.PitStatus,
                            Transponder = lap.TransponderId,
                            Hits = lap.Hits,
                            Signal = lap.Signal,
                            LapTimeDisallowed = lap.LapTimeDisallowed,
                            Precision = _timestampPrecision
                        };

                    laps.Add( lapViewModel );

                    // Lap 0 is skipped, and only Valid laps with an allowed time count toward the
                    // best lap.
                    if ( lap.LapNumber > 0
                         && lap.Status == LapStatus.Valid
                         && lap.LapTime > minLaptime
                         && !lap.LapTimeDisallowed )
                    {
                        // The strict comparison keeps the earlier lap when two times are equal.
                        if ( fastestLap == null || fastestLap.LapTime > lap.LapTime )
                        {
                            fastestLap = lapViewModel;
                        }
                    }

                    // Every lap counts toward the total, including lap 0 and laps that are invalid
                    // or disallowed.
                    totalTime += lap.LapTime.DoubleValue;
                }

                // The average divides the total by the number of all laps. For example, values 60,
                // 62 and 64 give 186 / 3 = 62. A total of zero yields "-".
                averageLaptime = totalTime > 0
                    ? ( totalTime / laps.Count ).ToString( CultureInfo.CurrentUICulture )
                    : "-";

                return Tuple.Create<IEnumerable<LapViewModel>, LapViewModel, string>( laps, fastestLap, averageLaptime );
            }

            // On a failed response the average becomes an empty string rather than "-".
            return Tuple.Create<IEnumerable<LapViewModel>, LapViewModel, string>( Enumerable.Empty<LapViewModel>(),
                null,
                string.Empty );
        }

        public void SplitLap( LapViewModel lap )
        {
            if ( lap == null )
            {
                return;
            }

            LapToSplit = lap;
            LaptimeToSplit = lap.LapTime;
            // Each split starts with two parts.
            SplitLapInto = 2;
            ShowSplitLapPanel = true;

            NotifyOfPropertyChange( nameof( CanApplyLapSplit ) );
        }

        public void CancelSplitLap()
        {
            ShowSplitLapPanel = false;
            LapToSplit = null;

            NotifyOfPropertyChange( nameof( CanApplyLapSplit ) );
        }

        public async Task ApplyLapSplit()
        {
            try
            {
                var result =
                    await _timingServiceClient.SplitLap( _sessionId, _raceCompetitorId, LapToSplit.LapPassingId, SplitLapInto );
                if ( !result.Success )
                {
                    return;
                }

                // After a successful split the whole list is reloaded rather than patched locally,
                // which also recomputes the best lap and the average.
                CancelSplitLap();
                await LoadLaps();
            }
            catch ( Exception )
            {
            }
        }

        /// <summary>
        /// Passed to each LapViewModel as its callback. It sends the lap's current Status, so the
        /// lap must already hold the new value.
        /// </summary>
        public Task LapStatusChanged( LapViewModel lap )
        {
            return LapStatusChanged( lap.LapPassingId, lap.Status );
        }

        /// <summary>
        /// Works only on the loaded Laps and applies no minimum lap time. OrderBy is stable, so
        /// among equal times the lap listed first wins.
        /// </summary>
        private void RecalculateBestLap()
        {
            BestLap = Laps.Where( l => l.Status == LapStatus.Valid && !l.LapTimeDisallowed && l.LapNumber > 0 )
                          .OrderBy( x => x.LapTime )
                          .FirstOrDefault();
        }

        public async Task LapStatusChanged( long passingId, LapStatus status )
        {
            try
            {
                var response = await _timingServiceClient.UpdatePassingStatus( _sessionId,
                    _raceCompetitorId,
                    passingId,
                    status );
                if ( response.Success )
                {
                    RecalculateBestLap();
                }
            }
            catch ( Exception )
            {
            }
        }

        public async Task ToggleLapTimeState( LapViewModel dc, MouseButtonEventArgs ea )
        {
            // Only a double click toggles the state; single clicks are ignored.
            if ( ea.ClickCount != 2 )
            {
                return;
            }

            // The state is captured before the call. The flag is flipped relative to that captured
            // value, and only after the service confirms the change.
            var currentLapTimeState = dc.LapTimeDisallowed;
            try
            {
                Command.ICommandResponse response;
                if ( currentLapTimeState )
                {
                    response = await _timingServiceClient.AllowLapTimes( _sessionId,
                        new[]
                        {
                            dc.LapPassingId
                        } );
                }
                else
                {
                    response = await _timingServiceClient.DisallowLapTimes( _sessionId,
                        new[]
                        {
                            dc.LapPassingId
                        } );
                }

                if ( response.Success )
                {
                    dc.LapTimeDisallowed = !currentLapTimeState;
                    RecalculateBestLap();
                }
            }
            catch ( Exception )
            {
            }
        }

        /// <summary>
        /// Only the laps are removed; BestLap and AverageLaptime keep their values until the next
        /// load.
        /// </summary>
        public void Clear()
        {
            Laps.Clear();
        }
    }
}

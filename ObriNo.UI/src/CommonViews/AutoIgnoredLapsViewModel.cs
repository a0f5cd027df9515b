/*
 * Keeps a newest-first list of the current session's laps whose status is Ignored, and shows the
 * panel only while that list has entries. SetSession stores the session id, empties the list and
 * loads every ignored lap in the session. While the screen is active, two service streams filtered
 * by that id drive refreshes: a newly ignored passing reloads only its competitor's laps, and any
 * passing update reloads the whole session. If a service call throws, the list keeps its previous
 * contents.
 */
using ObriNo.Core.Enums;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObriNo.UI.CommonViews
{
    public class AutoIgnoredLapsViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private bool _showIgnoredLapsPanel;
        /// <summary>
        /// Read inside the stream filters each time an event arrives, so SetSession redirects the
        /// existing subscriptions without resubscribing.
        /// </summary>
        private int _sessionId;

        public AutoIgnoredLapsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            IgnoredLaps = new Caliburn.Micro.BindableCollection<IgnoredLapViewModel>();
        }

        /// <summary>
        /// Held so OnDeactivate can dispose them.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public Caliburn.Micro.IObservableCollection<IgnoredLapViewModel> IgnoredLaps { get; }

        public bool ShowIgnoredLapsPanel
        {
            get => _showIgnoredLapsPanel;
            set => Set(ref _showIgnoredLapsPanel, value);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            
            // Drops earlier subscriptions first, so activating twice does not handle every event
            // twice.
            CleanupSubscriptions();
            _subscriptions.AddRange( new []
            {
                _timingServiceClient.PassingAdded
                    .Where(p => p.SessionId == _sessionId && p.Passing.Status == PassingStatus.Ignored)
                    .Subscribe(async x => await OnIgnoredPassingAdded(x.Passing)),

                _timingServiceClient.PassingUpdated
                    .Where(p => p.SessionId == _sessionId)
                    .Subscribe(async x => await OnIgnoredPassingUpdated(x.Passings))
            });
            
            // Laps may have been loaded while the screen was inactive, so the panel flag is
            // recomputed here.
            ShowIgnoredLapsPanel = IgnoredLaps.Count > 0;
        }

        protected override void OnDeactivate(bool close)
        {
            CleanupSubscriptions();
        }

        private void CleanupSubscriptions()
        {
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();
        }

        public void Reset()
        {
            RefreshIgnoredLaps(Enumerable.Empty<IgnoredLapViewModel>());
        }

        /// <summary>
        /// The list is emptied before the await, so the previous session's laps vanish at once; if
        /// the load then fails, the list stays empty.
        /// </summary>
        public async Task SetSession(int sessionId)
        {
            _sessionId = sessionId;
            Reset();
            await ReloadIgnoredLaps();
        }

        private async Task OnIgnoredPassingAdded(PassingInfo passing)
        {
            await UpdateCompetitorLaps(passing.RaceCompetitorId);
        }

        private void RefreshIgnoredLaps(IEnumerable<IgnoredLapViewModel> laps)
        {
            IgnoredLaps.Clear();
            // Every refresh re-sorts the whole set, so entries merged from a single competitor
            // still land in newest-first order.
            IgnoredLaps.AddRange(laps.OrderByDescending(l => l.Timestamp));
            ShowIgnoredLapsPanel = IgnoredLaps.Count > 0;
        }

        private async Task OnIgnoredPassingUpdated(IEnumerable<PassingInfo> objPassings)
        {
            await ReloadIgnoredLaps();
        }

        /// <summary>
        /// Swaps out only one competitor's entries. For example, if competitors 5 and 7 are listed
        /// and a passing for 7 arrives, 5's entries are kept and 7's are replaced by the Ignored
        /// laps the service now returns for 7.
        /// </summary>
        private async Task UpdateCompetitorLaps(int raceCompetitorId)
        {
            try
            {
                var response = await _timingServiceClient.GetLapsForCompetitor(_sessionId, raceCompetitorId);

                if (response.Success)
                {
                    // ToList copies the kept entries before RefreshIgnoredLaps clears the
                    // collection; a lazy query over IgnoredLaps would then yield nothing.
                    var remainingLaps = IgnoredLaps.Where(l => l.RaceCompetitorId != raceCompetitorId).ToList();
                    var updatedLaps = response.Laps.Where(l => l.Status == LapStatus.Ignored)
                        .Select(l => new IgnoredLapViewModel(l, ReinstateLap, ConfirmIgnoreLap));
                    RefreshIgnoredLaps(remainingLaps.Concat(updatedLaps));
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task ReinstateLap(CompetitorLapInfo lap)
        {
            try
            {
                // Reinstating sets the status to Valid; the list is not touched here and
                // changes only when the resulting update notification triggers a reload.
                await _timingServiceClient.UpdatePassingStatus(_sessionId, lap.RaceCompetitorId, lap.LapPassingId, LapStatus.Valid);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Setting Invalid takes the lap out of the Ignored filter when the update notification
        /// triggers the next reload.
        /// </summary>
        private async Task ConfirmIgnoreLap(CompetitorLapInfo lap)
        {
            try
            {
                await _timingServiceClient.UpdatePassingStatus(_sessionId, lap.RaceCompetitorId, lap.LapPassingId, LapStatus.Invalid);
            }
            catch (Exception)
            {
            }
        }

        private async Task ReloadIgnoredLaps()
        {
            try
            {
                var response = await _timingServiceClient.GetLaps(_sessionId);

                // Flattens every competitor's laps before filtering, so one call rebuilds the list
                // for the whole session.
                if (response.Success)
                    RefreshIgnoredLaps(response.Laps.SelectMany(x => x.CompetitorLaps)
                        .Where(l => l.Status == LapStatus.Ignored)
                        .Select(l => new IgnoredLapViewModel(l, ReinstateLap, ConfirmIgnoreLap)));
            }
            catch (Exception)
            {
            }
        }
    }
}

/*
 * Shows a timing session's laps as rows of SessionLapViewModel, each holding
 * CompetitorLapViewModel passings. On activation it subscribes to the client's LapsChanged stream,
 * filters it to the current session and moves it onto the dispatcher. It then fetches the session
 * (race flag, timestamp precision) and the full lap list. Both the stream and the initial fetch
 * feed UpdateLaps, which updates the rows in place by position. Initialize sets the session id
 * before activation, and deactivation disposes the subscription, so each activation subscribes
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class SessionLapsViewModel: ScreenEx, ITimingView
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly Action<int> _assignCompetitor;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly Dictionary<int, CompetitorStatusViewModel> _competitors;
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private int _sessionId;
        private bool _isRace;
        private TimeStampPrecisionInfo _precision = TimeStampPrecisionInfo.Thousandth;

        public string Name => "Laps";

        public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors =>
            _competitors.Values.ToList().AsReadOnly();

        public SessionLapsViewModel(ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatchedScheduler,
            Action<int, Func<int, Tuple<bool, short?,int>>> assignCompetitor)
        {
            _timingServiceClient = timingServiceClient;
            // Wraps the caller's assign callback and adds a lookup that scans every current
            // passing for an event competitor id. For a competitor with 3 passings it returns
            // (true, 3, RaceCompetitorId of the first match), and for none it returns (false,
            // null, 0). The int handed to _assignCompetitor is forwarded unchanged as the first
            // argument.
            _assignCompetitor = eventCompetitorId =>
            {
                assignCompetitor(eventCompetitorId, (ecid) =>
                {
                    var competitorLaps = Laps.SelectMany(l => l.Passings.Where(p => p.EventCompetitorId == ecid)).ToList();
                    return !competitorLaps.Any() ? 
                        Tuple.Create(false, (short?)null, 0) : 
                        Tuple.Create(true, (short?)competitorLaps.Count,competitorLaps.First().RaceCompetitorId);
                });
            };
            _dispatcherScheduler = dispatchedScheduler;
            Laps = new BindableCollection<SessionLapViewModel>();
            _competitors = new Dictionary<int, CompetitorStatusViewModel>();
        }

        public IObservableCollection<SessionLapViewModel> Laps { get; }

        /// <summary>
        /// Rows are cleared only when the id changes, so reactivating the same session updates the
        /// existing rows instead of rebuilding them.
        /// </summary>
        public void Initialize(int sessionId)
        {
            if (_sessionId != sessionId)
            {
                Laps.Clear();
                _competitors.Clear();
            }
            _sessionId = sessionId;
        }
        protected override async void OnActivate()
        {
            base.OnActivate();
            await SetUp();
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // Disposing stops updates while the screen is inactive, and clearing keeps the list
            // from growing with each activation.
            _subscriptions.ForEach(x => x.Dispose());
            _subscriptions.Clear();
        }

        private async Task SetUp()
        {
            // Subscribing before the initial fetch means changes raised during the fetch still
            // arrive. The filter reads _sessionId at each event, and ObserveOn runs UpdateLaps on
            // the dispatcher, which the bound Laps collection is updated from.
            _subscriptions.Add(_timingServiceClient.LapsChanged
                .Where(l => l.SessionId == _sessionId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    UpdateLaps(x.ChangedLaps, x.MaxSequence);
                }));

            try
            {
                var getSessionResponse = await _timingServiceClient.GetSession(_sessionId);
                // If the request fails, _isRace is false, so LapsDown stays 0, and the precision
                // keeps its previous value, which starts as Thousandth.
                _isRace = getSessionResponse.Success && getSessionResponse.Session.IsRace;

                _precision = getSessionResponse.Success ? getSessionResponse.Session.TimeStampPrecision : _precision;
                await LoadLaps();
            }
            catch (Exception)
            {
            }
        }

        private async Task LoadLaps()
        {
            try
            {
                var getLapsResponse = await _timingServiceClient.GetLaps(_sessionId);
                if (getLapsResponse.Success)
                {
                    // Only laps with at least one complete passing are kept, and their count
                    // becomes maxSequence, so any rows beyond that count are trimmed.
                    var changedLaps = getLapsResponse.Laps.Where(l => l.CompetitorLaps.Any(cl => cl.IsComplete)).ToList();
                    UpdateLaps(changedLaps, changedLaps.Count);
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Row position in Laps stands in for the sequence number. A changed lap overwrites the row
        /// at index lap.Sequence if one exists, and otherwise it is appended at the end.
        /// </summary>
        private void UpdateLaps(IEnumerable<LapInfo> changedLaps, int maxSequence)
        {
            // Example: with rows for sequences 0 to 7 and maxSequence 5, rows 6 and 7 are removed
            // before updating.
            while (Laps.Count > 0 && Laps[Laps.Count - 1].Sequence > maxSequence)
            {
                Laps.RemoveAt(Laps.Count - 1);
            }
            foreach (LapInfo lap in changedLaps)
            {
                SessionLapViewModel vm;
                if (Laps.Count > lap.Sequence)
                {
                    vm = Laps[lap.Sequence];
                }
                else
                {
                    vm = new SessionLapViewModel(_assignCompetitor);
                    Laps.Add(vm);
                }
                vm.Sequence = lap.Sequence;
                vm.Status = lap.LapStatus;
                vm.Code = lap.LapCode;

                // Only complete passings whose Source includes the Transponder flag are shown,
                // kept in the order the service sent them.
                var hasTransponder = lap.CompetitorLaps.Where(cl => cl.IsComplete && cl.Source.HasFlag(LapSource.Transponder)).ToList();
                // Extra trailing passings are dropped, and the rest are overwritten by index, so
                // existing bound items are reused rather than replaced.
                while (vm.Passings.Count > hasTransponder.Count)
                {
                    vm.Passings.RemoveAt(vm.Passings.Count - 1);
                }

                for (var i = 0; i < hasTransponder.Count; i++)
                {
                    CompetitorLapViewModel cVm;
                    if (vm.Passings.Count > i)
                    {
                        cVm = vm.Passings[i];
                    }
                    else
                    {
                        cVm = new CompetitorLapViewModel(SetFirstLap, EditLap);
                        vm.Passings.Add(cVm);
                    }

                    // A passing is marked as a restart lap when this lap or any earlier row has a
                    // red-flag status. The result is the same for every passing in the lap.
                    var isRestart = IsRedFlag(lap.LapStatus) || Laps.Any(pl => pl.Sequence < lap.Sequence && IsRedFlag(pl.Status));
                    var cl = hasTransponder[i];
                    SetCompetitorLapValues(cVm, cl, lap, isRestart);
                    
                }
            }
        }

        private static bool IsRedFlag(LapStatus lapStatus)
        {
            return lapStatus == LapStatus.RedFlag || lapStatus == LapStatus.RedFlagStart;
        }

        /// <summary>
        /// Copies the service data onto the item. The lap time is rebuilt with the current
        /// precision on every update, and the same instance is returned.
        /// </summary>
        private CompetitorLapViewModel SetCompetitorLapValues(CompetitorLapViewModel cVm,
            CompetitorLapInfo cl, LapInfo lap, bool isRestart)
        {
            cVm.LapPassingId = cl.LapPassingId;
            cVm.RaceCompetitorId = cl.RaceCompetitorId;
            cVm.EventCompetitorId = cl.EventCompetitorId;
            cVm.CompetitorNumber = cl.CompetitorNumber;
            cVm.Status = cl.Status;
            cVm.LapTime = new TimeStampViewModel(cl.LapTime, _precision);
            cVm.IsComplete = cl.IsComplete;
            cVm.IsUnassigned = cl.IsUnassigned;
            cVm.Transponder = cl.TransponderId;
            cVm.LoopInfo = cl.LoopInfo;
            cVm.PitStatus = cl.PitStatus;
            cVm.IsYellowFlag = cl.IsYellowFlag;
            cVm.LapTimeDisallowed = cl.LapTimeDisallowed;
            // In races, for Valid or Checkered passings, the value is the first competitor lap's
            // LapNumber minus this one. It reads from the unfiltered list, so a leader on 12 and
            // this competitor on 10 gives 2. Any other case gives 0.
            cVm.LapsDown = _isRace && (cl.Status == LapStatus.Valid || cl.Status == LapStatus.Checkered) ?
                lap.CompetitorLaps[0].LapNumber - cl.LapNumber : 0;
            cVm.IsRestartLap = isRestart;
            return cVm;
        }

        /// <summary>
        /// Given to each passing as a callback, it sends the session and passing ids without
        /// awaiting the call.
        /// </summary>
        private void SetFirstLap(long lapPassingId)
        {
            _timingServiceClient.SetFirstLap(_sessionId, lapPassingId);
        }

        /// <summary>
        /// Assignment opens only for unassigned, Invalid or LapTimeDisallowed passings, and the
        /// passing's transponder id goes to the wrapped callback.
        /// </summary>
        public void EditLap(CompetitorLapViewModel competitorLap)
        {
            if( competitorLap.IsUnassigned || 
                competitorLap.Status == LapStatus.Invalid || 
                competitorLap.Status == LapStatus.LapTimeDisallowed)
            {
                _assignCompetitor(competitorLap.Transponder);
            }
        }

        public void SelectCompetitor(CompetitorLapViewModel competitorLap)
        {
            // Works as a toggle. Clicking an already selected passing sets selectId to 0, which
            // deselects passings whose RaceCompetitorId isn't 0. Otherwise it selects that
            // competitor's passings across every lap.
            var selectId = competitorLap.CompetitorSelected ? 0 : competitorLap.RaceCompetitorId;
            foreach(var l in Laps)
            {
                foreach(var p in l.Passings)
                {
                    p.CompetitorSelected = p.RaceCompetitorId == selectId;
                }
            }
        }
    }

    /// <summary>
    /// One row per lap. Code and Status raise change notifications through Set, while Sequence does
    /// not. EditLap applies the same rule as the screen, using the callback given at construction.
    /// </summary>
    public class SessionLapViewModel : NotifyObject
    {
        private string _code;
        private LapStatus _status;
        private readonly Action<int> _assignCompetitor;

        public SessionLapViewModel(Action<int> assignCompetitor)
        {
            _assignCompetitor = assignCompetitor;
            Passings = new BindableCollection<CompetitorLapViewModel>();
        }

        public int Sequence { get; set; }

        public string Code
        {
            get => _code;
            set => Set(ref _code, value);
        }

        public LapStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public IObservableCollection<CompetitorLapViewModel> Passings { get; }

        public void EditLap(CompetitorLapViewModel competitorLap)
        {
            if (competitorLap.IsUnassigned ||
                competitorLap.Status == LapStatus.Invalid ||
                competitorLap.Status == LapStatus.LapTimeDisallowed)
            {
                _assignCompetitor(competitorLap.Transponder);
            }
        }
    }
}

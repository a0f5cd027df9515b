/*
 * Drives the flyout that assigns one timing passing to a competitor or deletes it. Show stores the
 * passing's session, groups, time and a per-competitor lap lookup, opens the flyout and loads the
 * session's competitors from the timing service. Typing a competitor number then rebuilds a
 * filtered, grouped and sorted list. Each row carries lap counts and the gaps to the passings
 * around this passing's time. Apply sends the chosen competitor's race id to AssignLap and
 * DeletePassing removes the passing; each closes the flyout only when the service reports success,
 * and Close drops the lap lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AssignLapFlyoutViewModel : FlyoutBaseViewModel, IAssignLapFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// _competitors is the backing list and Competitors is the WPF view over it, so rows are
        /// only added or removed here while the view regroups and resorts them.
        /// </summary>
        private readonly IObservableCollection<CompetitorListItemViewModel> _competitors;

        /// <summary>
        /// Maps an event competitor id to that competitor's passings. Show sets it and Close clears
        /// it; while it is null, rows get no lap figures.
        /// </summary>
        private Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> _competitorLapsLookup;
        private string _competitorNumber;
        /// <summary>
        /// Holds the current session's full competitor list. It is null while loading or after a
        /// failed load, which makes FilterCompetitors return without touching the rows.
        /// </summary>
        private SessionCompetitorInfo[] _allCompetitors;
        private long _lapPassingId;
        private TimeStamp _lapTimeStamp;
        private bool _mapThisSessionOnly;
        private TimeStamp? _passingRaceTime;
        /// <summary>
        /// True while AssignLap is in flight; it keeps CanApply false so Apply cannot start twice.
        /// </summary>
        private bool _saving;
        private CompetitorListItemViewModel _selectedCompetitor;
        private int[] _sessionGroups;
        private int _sessionId;
        private bool _showAllClasses;
        private TimeStampPrecisionInfo _timeStampPrecision;

        public AssignLapFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base(
                   name: "AssignManualPassing",
                   header: "Assign Manual Passing")
        {
            _timingServiceClient = timingServiceClient;
            _competitors = new BindableCollection<CompetitorListItemViewModel>();
            // The view groups by Grouping, so "Exact match" and "Similar competitors" rows sit
            // under separate headers. It sorts by Sequence, so rows follow the ranks 1 to 4 set by
            // CalculateCompetitorSequence.
            Competitors = (ListCollectionView)CollectionViewSource.GetDefaultView(_competitors);
            Competitors.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = nameof(CompetitorListItemViewModel.Grouping) });
            Competitors.SortDescriptions.Add(new SortDescription { PropertyName = nameof(CompetitorListItemViewModel.Sequence) });
        }

        public ListCollectionView Competitors { get; }

        public CompetitorListItemViewModel SelectedCompetitor
        {
            get { return _selectedCompetitor; }

            set
            {
                Set(ref _selectedCompetitor, value);
                // Apply depends on a selection, so CanApply must be re-raised whenever the
                // selection changes.
                NotifyOfPropertyChange(() => CanApply);
            }
        }

        public TimeStamp LapTimeStamp
        {
            get { return _lapTimeStamp; }

            set
            {
                Set(ref _lapTimeStamp, value);
                NotifyOfPropertyChange(() => FormattedLapTimeStamp);
            }
        }

        public string FormattedLapTimeStamp => LapTimeStamp.ToTimeOfDayString(_timeStampPrecision.ToPrecision());

        public TimeStamp? PassingRaceTime
        {
            get { return _passingRaceTime; }

            set
            {
                Set(ref _passingRaceTime, value);
                NotifyOfPropertyChange(() => FormattedRaceTime);
            }
        }

        public string FormattedRaceTime
        {
            get
            {
                if (!PassingRaceTime.HasValue)
                {
                    return "";
                }

                // Formats the race time at the same precision as the lap time stamp; the result is
                // empty when the passing has no race time.
                return PassingRaceTime.Value.ToString(_timeStampPrecision.ToPrecision());
            }
        }

        public string CompetitorNumber
        {
            get { return _competitorNumber; }

            set
            {
                // Set returns true only on a real change, so entering the same number again does
                // not rebuild the list.
                if (Set(ref _competitorNumber, value))
                {
                    FilterCompetitors();
                }
            }
        }

        public bool ShowAllClasses
        {
            get { return _showAllClasses; }

            set
            {
                if (Set(ref _showAllClasses, value))
                {
                    FilterCompetitors();
                }
            }
        }

        public bool MapThisSessionOnly
        {
            get { return _mapThisSessionOnly; }

            set
            {
                Set(ref _mapThisSessionOnly, value);
            }
        }

        /// <summary>
        /// Caliburn.Micro uses this as the guard for Apply by its Can prefix. Apply is therefore
        /// enabled only with a selected competitor and no save under way.
        /// </summary>
        public bool CanApply => SelectedCompetitor != null && !_saving;

        public async Task Show(
            int eventId,
            int sessionId,
            int[] sessionGroups,
            Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> competitorLapsLookup,
            long lapPassingId,
            TimeStamp lapTimeStamp,
            LapSource source,
            TimeStamp? raceTime,
            TimeStampPrecisionInfo timeStampPrecision)
        {
            // Fields are stored before the properties below are set. The LapTimeStamp setter
            // formats with _timeStampPrecision, and the CompetitorNumber setter filters with
            // _sessionGroups.
            _sessionId = sessionId;
            _sessionGroups = sessionGroups;
            _lapPassingId = lapPassingId;
            _competitorLapsLookup = competitorLapsLookup;
            _timeStampPrecision = timeStampPrecision;

            LapTimeStamp = lapTimeStamp;
            PassingRaceTime = raceTime;
            // Resetting the number clears any rows left from an earlier opening, since
            // FilterCompetitors adds nothing for a blank number.
            CompetitorNumber = string.Empty;
            SelectedCompetitor = null;
            _saving = false;

            // The flyout opens before the service call, so it shows at once. Numbers typed during
            // the load are applied when the load calls FilterCompetitors.
            IsOpen = true;

            await LoadCompetitors(sessionId);
        }

        private void FilterCompetitors()
        {
            if (_allCompetitors == null)
            {
                return;
            }

            _competitors.Clear();

            // A blank number leaves the list empty. A non-blank one keeps each competitor whose
            // number contains it, e.g. "12" keeps 12, 112 and 120, limited to the session's groups
            // unless ShowAllClasses is set.
            if (!string.IsNullOrWhiteSpace(CompetitorNumber))
            {
                var competitors =
                    _allCompetitors
                        .Where(
                            c => c.Number != null
                                && c.Number.Contains(CompetitorNumber)
                                && (ShowAllClasses || _sessionGroups.Contains(c.GroupId)))
                        .Select(
                            c =>
                            {
                                TimeStamp? lapTime = null;
                                TimeStamp? nextLapTime = null;
                                TimeStamp? medianLapTime = null;
                                var seen = false;
                                int laps = 0;
                                if (_competitorLapsLookup != null)
                                {
                                    var rollCallLaps = _competitorLapsLookup(c.EventCompetitorId);
                                    // Passings without a time fail both comparisons and are
                                    // skipped. lastLap is the latest passing before this one, and
                                    // nextLap is the earliest after it.
                                    var lastLap = rollCallLaps.Where(x => x.Item3 < LapTimeStamp).OrderBy(x => x.Item3).LastOrDefault();
                                    var nextLap = rollCallLaps.Where(x => x.Item3 > LapTimeStamp).OrderBy(x => x.Item3).FirstOrDefault();
                                    seen = rollCallLaps.Any();
                                    var realLaps = rollCallLaps.Where(l => l.Item2 == LapStatus.Valid).ToList();
                                    // The count is the highest lap number among Valid laps, not
                                    // the number of entries, so gaps or non-normal laps do not
                                    // inflate it; with no Valid laps it is 0 rather than letting
                                    // Max throw on an empty list.
                                    laps = realLaps.Count == 0 ? 0 : realLaps.Max(l => l.Item1);

                                    // These are the gaps to the neighbouring passings. With
                                    // passings at 10:04:00 and 10:07:00 around 10:05:30, lapTime
                                    // and nextLapTime are both 1:30; each stays null when there is
                                    // no neighbour on that side.
                                    lapTime = lastLap?.Item3 == null ? (TimeStamp?)null : LapTimeStamp - lastLap.Item3;
                                    nextLapTime = nextLap?.Item3 == null ? (TimeStamp?)null : nextLap.Item3 - LapTimeStamp;
                                    // The median is taken over Item4 of every entry with a lap
                                    // number above 0, whatever its status.
                                    medianLapTime = TimeStamp.Median(rollCallLaps.Where(l => l.Item1 > 0).Select(l => l.Item4), _timeStampPrecision.ToPrecision());
                                }

                                return new CompetitorListItemViewModel
                                {
                                    EventCompetitorId = c.EventCompetitorId,
                                    RaceCompetitorId = c.RaceCompetitorId,
                                    Class = FormatClass(c),
                                    CurrentTransponder = c.TempTransponder ?? c.TransponderNumber,
                                    Number = c.Number,
                                    Name = c.Name,
                                    ExactMatch = c.Number.Trim().Equals(CompetitorNumber, StringComparison.OrdinalIgnoreCase) && _sessionGroups.Contains(c.GroupId),
                                    Sequence = CalculateCompetitorSequence(c),
                                    Grouping = CalculateGrouping(c),
                                    LapTime = lapTime,
                                    NextLaptime = nextLapTime,
                                    MedianLaptime = medianLapTime,
                                    HasAdditionalTransponders = c.AdditionalTransponders.Length > 0,
                                    Seen = seen,
                                    Laps = !seen ? "Not seen" : $"{laps} {(laps == 1 ? "Lap" : "Laps")}"
                                };
                            })
                        .ToList();
                _competitors.AddRange(competitors);
            }
        }

        private string CalculateGrouping(SessionCompetitorInfo c)
        {
            // This equality ignores case, while the Contains filter in FilterCompetitors does not.
            return c.Number.Trim().Equals(CompetitorNumber, StringComparison.OrdinalIgnoreCase)
                ? "Exact match"
                : "Similar competitors";
        }

        private int CalculateCompetitorSequence(SessionCompetitorInfo c)
        {
            // Ranks run 1 for an exact number in a session group, 2 for an exact number in another
            // class, 3 for a partial match in a session group and 4 for a partial match elsewhere.
            // The view sorts ascending, so exact session matches come first.
            if (c.Number.Trim().Equals(CompetitorNumber, StringComparison.OrdinalIgnoreCase))
            {
                if (!_sessionGroups.Contains(c.GroupId))
                {
                    return 2;
                }

                return 1;
            }

            if (!_sessionGroups.Contains(c.GroupId))
            {
                return 4;
            }

            return 3;
        }

        private static string FormatClass(SessionCompetitorInfo competitorInfo)
        {
            // if no sub class exists just return class
            if (string.IsNullOrWhiteSpace(competitorInfo.SubClass))
            {
                return competitorInfo.ClassCode;
            }


            return $"{competitorInfo.ClassCode} ({competitorInfo.SubClass})";
        }

        private async Task LoadCompetitors(int sessionId)
        {
            // Cleared first so that FilterCompetitors ignores input until this session's
            // competitors arrive.
            _allCompetitors = null;
            try
            {
                var result = await _timingServiceClient.GetSessionCompetitors(sessionId);

                // When the call fails or throws, _allCompetitors stays empty, so no competitor
                // from an earlier load can be listed.
                if (result.Success)
                {
                    _allCompetitors = result.SessionCompetitors;
                    // Applies whatever number was typed while the request was running.
                    FilterCompetitors();
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task Apply()
        {
            // Apply is disabled before the await so a second click cannot send another assignment.
            _saving = true;
            NotifyOfPropertyChange(() => CanApply);

            try
            {
                // Sends only the selected competitor's race id, together with the session and
                // passing ids saved by Show.
                var result = await _timingServiceClient.AssignLap(_sessionId, _lapPassingId, SelectedCompetitor.RaceCompetitorId);
                if (result.Success)
                {
                    // On a failed result or an exception the flyout stays open with its selection,
                    // so the user can try again.
                    Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every outcome and re-enables Apply after success, failure or exception.
                _saving = false;
                NotifyOfPropertyChange(() => CanApply);
            }
        }

        public async Task DeletePassing()
        {
            try
            {
                // Deletes the passing saved by Show; it needs no competitor selection.
                var result = await _timingServiceClient.DeletePassing(_sessionId, _lapPassingId);
                if (result.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Cancel()
        {
            Close();
        }

        private void Close()
        {
            // Dropping the lookup releases the caller's lap data until the next Show supplies a
            // new one.
            _competitorLapsLookup = null;
            IsOpen = false;
        }
    }
}

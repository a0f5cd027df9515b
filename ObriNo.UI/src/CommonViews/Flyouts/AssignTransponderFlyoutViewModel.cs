/*
 * Drives the flyout for binding a transponder number to a competitor in one timing session, or for
 * telling the timing service to ignore that transponder. Show stores the session context, picks
 * one of two mutually exclusive selection modes from useTxMap, opens the flyout and then loads the
 * event's competitors into AllCompetitors. Each change to the typed competitor number or to
 * ShowAllClasses rebuilds the grouped, sorted Competitors view from that cached list. Apply or
 * IgnoreTransponder then calls the service and closes only on success. CanApply is computed, so
 * every setter it depends on raises its change notification by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core.Comparers;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AssignTransponderFlyoutViewModel : FlyoutBaseViewModel, IAssignTransponderFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IObservableCollection<CompetitorListItemViewModel> _competitors;
        /// <summary>
        /// Maps an event competitor id to a tuple whose Item1 says whether the competitor has been
        /// seen and whose Item2 is the lap count; Item3 is not read here.
        /// </summary>
        private Func<int, Tuple<bool, short?, int>> _competitorLapsLookup;
        private string _competitorNumber;
        private bool _isProcessing;
        private bool _mapThisSessionOnly;
        private CompetitorListItemViewModel _selectedCompetitor;
        private CompetitorInfo _selectedCompetitorInfo;
        /// <summary>
        /// Set by Show; it decides which competitors count as in this session when filtering and
        /// sequencing.
        /// </summary>
        private int[] _sessionGroups;
        private int _sessionId;
        private bool _showAllClasses;
        private bool _showCorporateDriverSelection;
        private bool _showMapThisSessionOnly;
        private bool _showOwnerDriverSelection;
        private int _transponderNumber;
        private bool _useTxMap;
        private string _message;

        public AssignTransponderFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("AssignTransponder", "Assign Transponder")
        {
            _timingServiceClient = timingServiceClient;
            AllCompetitors = new BindableCollection<CompetitorInfo>();
            _competitors = new BindableCollection<CompetitorListItemViewModel>();
            // Grouping and sorting live on the default view, so clearing and refilling
            // _competitors is enough to refresh what the list shows.
            Competitors = (ListCollectionView)CollectionViewSource.GetDefaultView(_competitors);
            // Rows are grouped by their Grouping text and ordered by Sequence ascending, from 1 to
            // 4.
            Competitors.GroupDescriptions.Add(new PropertyGroupDescription {PropertyName = "Grouping"});
            Competitors.SortDescriptions.Add(new SortDescription {PropertyName = "Sequence"});
        }

        public int TransponderNumber
        {
            get => _transponderNumber;
            set => Set(ref _transponderNumber, value);
        }

        public string CompetitorNumber
        {
            get => _competitorNumber;
            set
            {
                // Set returns true only when the value actually changed, so the list is rebuilt
                // once for each real edit.
                if (Set(ref _competitorNumber, value)) FilterCompetitors();
            }
        }

        public bool ShowAllClasses
        {
            get => _showAllClasses;
            set
            {
                if (Set(ref _showAllClasses, value)) FilterCompetitors();
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                Set(ref _isProcessing, value);
                // CanApply has no backing field, so its binding only updates when notified here
                // and in the selection setters.
                NotifyOfPropertyChange("CanApply");
            }
        }

        public bool ShowOwnerDriverSelection
        {
            get => _showOwnerDriverSelection;
            set => Set(ref _showOwnerDriverSelection, value);
        }

        public bool ShowCorporateDriverSelection
        {
            get => _showCorporateDriverSelection;
            set => Set(ref _showCorporateDriverSelection, value);
        }

        public IObservableCollection<CompetitorInfo> AllCompetitors { get; }

        public CompetitorInfo SelectedCompetitorInfo
        {
            get => _selectedCompetitorInfo;
            set
            {
                Set(ref _selectedCompetitorInfo, value);
                NotifyOfPropertyChange("CanApply");
            }
        }

        public ListCollectionView Competitors { get; }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public CompetitorListItemViewModel SelectedCompetitor
        {
            get => _selectedCompetitor;
            set
            {
                Set(ref _selectedCompetitor, value);
                // Competitors with additional transponders can still be selected, but in
                // owner-driver mode CanApply stays false for them, and this text explains why.
                Message = _selectedCompetitor != null && _selectedCompetitor.HasAdditionalTransponders
                    ? "This competitor has additional vehicles - please update their transponder(s) in the competitors screen"
                    : "";
                NotifyOfPropertyChange("CanApply");
            }
        }

        public bool ShowMapThisSessionOnly
        {
            get => _showMapThisSessionOnly;
            set => Set(ref _showMapThisSessionOnly, value);
        }

        public bool MapThisSessionOnly
        {
            get => _mapThisSessionOnly;
            set => Set(ref _mapThisSessionOnly, value);
        }

        public bool CanApply
        {
            get
            {
                // Because && binds tighter than ||, this reads: owner-driver mode needs a selected
                // row without additional transponders, corporate mode needs a
                // SelectedCompetitorInfo, and neither may apply while a call is in flight.
                if (!IsProcessing)
                    if (ShowOwnerDriverSelection && SelectedCompetitor != null && !SelectedCompetitor.HasAdditionalTransponders ||
                        ShowCorporateDriverSelection && SelectedCompetitorInfo != null)
                        return true;
                return false;
            }
        }

        public async Task Show(int eventId, int sessionId, int[] sessionGroups,
            Func<int, Tuple<bool, short?, int>> competitorLapsLookup, int transponderId, bool useTxMap)
        {
            _sessionId = sessionId;
            _sessionGroups = sessionGroups;
            _competitorLapsLookup = competitorLapsLookup;
            _useTxMap = useTxMap;

            // useTxMap true selects the corporate picker over AllCompetitors; false selects the
            // filtered owner-driver list and offers the session-only option.
            ShowOwnerDriverSelection = !_useTxMap;
            ShowCorporateDriverSelection = _useTxMap;
            ShowMapThisSessionOnly = !useTxMap;

            IsProcessing = false;
            TransponderNumber = transponderId;
            // Clearing the number runs FilterCompetitors, which empties the previous list whenever
            // competitors from an earlier show are still cached.
            CompetitorNumber = string.Empty;
            SelectedCompetitor = null;
            
            // The flyout opens before the competitor load is awaited, so the user sees it while
            // the data is still being fetched.
            IsOpen = true;
            await LoadCompetitors(eventId);
        }

        private void FilterCompetitors()
        {
            // With nothing loaded yet the list is left as it is; LoadCompetitors calls this again
            // once the data arrives.
            if (AllCompetitors.Count == 0) return;
            _competitors.Clear();
            // A blank or whitespace-only number leaves the list empty.
            if (!string.IsNullOrWhiteSpace(CompetitorNumber))
            {
                // Case-insensitive substring match: typing "1" also matches "12" and "21".
                // Competitors outside the session groups are kept only when ShowAllClasses is set.
                var list = AllCompetitors
                    .Where(c => c.Number != null && c.Number.ToLower().Contains(CompetitorNumber.ToLower())
                                                 && (ShowAllClasses || _sessionGroups.Contains(c.GroupId)))
                    .Select<CompetitorInfo, CompetitorListItemViewModel>(c =>
                    {
                        // Without a lookup compLaps is null, so the row shows "Not seen".
                        var compLaps = _competitorLapsLookup?.Invoke(c.EventCompetitorId);
                        var seen = compLaps != null && compLaps.Item1;
                        var laps = compLaps == null ? 0 : compLaps.Item2;
                        // CurrentTransponder prefers the hire transponder and falls back to the
                        // personal one when the hire number is 0. The Laps text reads, for
                        // example, "1 Lap" or "3 Laps".
                        return new CompetitorListItemViewModel
                        {
                            EventCompetitorId = c.EventCompetitorId,
                            RaceCompetitorId = c.RaceCompetitorId,
                            Class = FormatClass(c),
                            CurrentTransponder = c.HireTransponder == 0 ? c.PersonalTransponder : c.HireTransponder,
                            Number = c.Number,
                            Name = c.Name,
                            ExactMatch = c.Number.Trim()
                                .Equals(CompetitorNumber, StringComparison.OrdinalIgnoreCase) &&
                                         _sessionGroups.Contains(c.GroupId),
                            Sequence = CalculateCompetitorSequence(c),
                            Grouping = CalculateGrouping(c),
                            HasAdditionalTransponders = c.AdditionalTransponders.Length > 0,
                            Seen = seen,
                            Laps = seen ? $"{laps} {(laps == 1 ? "Lap" : "Laps")}" : "Not seen"
                        };
                    });
                // The lazy projection runs here, so the lap lookup is invoked once per matching
                // competitor on each rebuild.
                _competitors.AddRange(list);
            }
        }

        private string CalculateGrouping(CompetitorInfo c)
        {
            // The trimmed competitor number is compared with the text exactly as it was typed.
            return c.Number.Trim().Equals(CompetitorNumber, StringComparison.OrdinalIgnoreCase)
                ? "Exact match"
                : "Similar competitors";
        }

        private int CalculateCompetitorSequence(CompetitorInfo c)
        {
            // With session groups {5} and "12" typed: "12" in group 5 gives 1, "12" in group 7
            // gives 2, "123" in group 5 gives 3 and "123" in group 7 gives 4.
            if (c.Number.Trim().Equals(CompetitorNumber, StringComparison.OrdinalIgnoreCase))
                return _sessionGroups.Contains(c.GroupId) ? 1 : 2;
            return _sessionGroups.Contains(c.GroupId) ? 3 : 4;
        }

        private string FormatClass(CompetitorInfo competitorInfo)
        {
            // ClassCode "A" with SubClass "Pro" gives "A (Pro)"; a blank SubClass gives just "A".
            return string.IsNullOrWhiteSpace(competitorInfo.SubClass)
                ? competitorInfo.ClassCode
                : $"{competitorInfo.ClassCode} ({competitorInfo.SubClass})";
        }

        private async Task LoadCompetitors(int eventId)
        {
            try
            {
                var data = await _timingServiceClient.GetEventCompetitors(eventId, null, _sessionId);
                // If the call fails or throws, AllCompetitors keeps whatever it held before and no
                // error is shown.
                if (data.Success)
                {
                    var numberComparer = new NumberComparer();
                    AllCompetitors.Clear();
                    // Kart competitors are excluded. Those in the race come first, then the rest
                    // are ordered by number using NumberComparer.
                    AllCompetitors.AddRange(data.Competitors
                        .Where(c => !c.IsKartCompetitor)
                        .OrderByDescending(x => x.IsInRace)
                        .ThenBy(x => x.Number, numberComparer));
                    FilterCompetitors();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public async Task IgnoreTransponder()
        {
            try
            {
                IsProcessing = true;
                var addResponse = await _timingServiceClient.IgnoreTransponder(_sessionId, TransponderNumber);
                // When the call fails the flyout stays open; finally clears IsProcessing so the
                // user can try again.
                if (addResponse.Success) Close();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                IsProcessing = false;
            }
        }

        public async Task Apply()
        {
            try
            {
                IsProcessing = true;
                // CanApply ensures that the object read for the current mode is non-null before
                // this button can be pressed.
                var competitorId = ShowOwnerDriverSelection ? SelectedCompetitor.EventCompetitorId : SelectedCompetitorInfo.EventCompetitorId;
                // Corporate mode always sends false; owner-driver mode sends true unless "this
                // session only" is ticked.
                var assignToAll = ShowOwnerDriverSelection ? !MapThisSessionOnly : false;
                
                var addResponse = await _timingServiceClient.AssignTransponder(_sessionId, competitorId, TransponderNumber, assignToAll);
                if (addResponse.Success) Close();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                IsProcessing = false;
            }
        }

        public void Cancel()
        {
            Close();
        }

        private void Close()
        {
            // The lookup reference is dropped on close; the next Show supplies a fresh one.
            _competitorLapsLookup = null;
            IsOpen = false;
        }
    }
}

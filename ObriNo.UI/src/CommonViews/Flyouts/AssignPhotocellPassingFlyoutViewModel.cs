/*
 * Lets an operator attach a photocell passing, an auxiliary-input timestamp, to a competitor in a
 * session, or discard that passing. Show stores the session context and the passing's times, opens
 * the flyout, then loads the session's competitors from the timing service into a cache. Typing a
 * number or toggling ShowAllClasses filters that cache into the grouped, sorted collection bound
 * to the view. Each match gets the time since its previous lap and until its next lap, taken from
 * the lookup delegate the caller passes in. Apply assigns the passing to the selected competitor,
 * and the discard commands ask for confirmation before dropping it; both close the flyout only on
 * success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Caliburn.Micro;
using ObriNo.UI.Annotations;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AssignPhotocellPassingFlyoutViewModel : FlyoutBaseViewModel, IAssignPhotocellPassingFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Backing list for the Competitors view, filled only by FilterCompetitors.
        /// </summary>
        private readonly IObservableCollection<CompetitorListItemViewModel> _competitors;
        private long _auxInputId;
        private RawTimeStamp _fallbackTimestamp;
        /// <summary>
        /// Maps an EventCompetitorId to that competitor's laps; only Item3, a nullable timestamp,
        /// is read here. Close sets it to null and Show supplies a new one.
        /// </summary>
        private Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> _competitorLapsLookup;
        private string _competitorNumber;
        /// <summary>
        /// Null until a session's competitors have loaded; FilterCompetitors does nothing while it
        /// is null.
        /// </summary>
        private SessionCompetitorInfo[] _allCompetitors;
        private bool _mapThisSessionOnly;
        private TimeStamp? _passingRaceTime;
        /// <summary>
        /// True while Apply waits for the service, which keeps CanApply false so the assignment
        /// cannot be sent twice.
        /// </summary>
        private bool _saving;
        private CompetitorListItemViewModel _selectedCompetitor;
        private int[] _sessionGroups;
        private int _sessionId;
        private bool _showAllClasses;
        private TimeStampPrecisionInfo _precision;

        public AssignPhotocellPassingFlyoutViewModel([NotNull] ITimingServiceClient timingServiceClient) : base("AssignPhotocell", "Assign Photocell Passing", Position.Left)
        {
            this._timingServiceClient = timingServiceClient;
            this._competitors = new BindableCollection<CompetitorListItemViewModel>();
            // Grouping by "Grouping" puts exact matches and similar competitors under separate
            // headers, and sorting by Sequence orders the rows within them.
            this.Competitors = (ListCollectionView)(CollectionViewSource.GetDefaultView(this._competitors));
            this.Competitors.GroupDescriptions.Add(new PropertyGroupDescription {PropertyName = "Grouping"});
            this.Competitors.SortDescriptions.Add(new SortDescription {PropertyName = "Sequence"});
        }

        public RawTimeStamp FallbackTimestamp
        {
            get { return this._fallbackTimestamp; }
            set
            {
                Set(ref this._fallbackTimestamp, value);
                NotifyOfPropertyChange(nameof(FormattedFallbackTimestamp));
            }
        }

        public string FormattedFallbackTimestamp
        {
            get { return FallbackTimestamp.ToTimeOfDayString(); }
        }

        public TimeStamp? PassingRaceTime
        {
            get { return this._passingRaceTime; }
            set
            {
                Set(ref this._passingRaceTime, value);
                NotifyOfPropertyChange(nameof(FormattedRaceTime));
            }
        }

        public string FormattedRaceTime
        {
            get
            {
                if (this.PassingRaceTime == null)
                {
                    return "";
                }

                // Uses the precision passed to Show, so the race time and the list's lap times
                // share one resolution.
                return this.PassingRaceTime.Value.ToString(this._precision.ToPrecision());
            }
        }

        public string CompetitorNumber
        {
            get { return this._competitorNumber; }
            set
            {
                // Set returns true only when the value changed, so the list is re-filtered only on
                // a real change.
                if (Set(ref this._competitorNumber, value))
                {
                    FilterCompetitors();
                }
            }
        }

        public bool ShowAllClasses
        {
            get { return this._showAllClasses; }
            set
            {
                if (Set(ref this._showAllClasses, value))
                {
                    FilterCompetitors();
                }
            }
        }

        public ListCollectionView Competitors { get; }

        public CompetitorListItemViewModel SelectedCompetitor
        {
            get { return this._selectedCompetitor; }
            set
            {
                Set(ref this._selectedCompetitor, value);
                NotifyOfPropertyChange(nameof(CanApply));
            }
        }

        public bool MapThisSessionOnly
        {
            get { return this._mapThisSessionOnly; }
            set { Set(ref this._mapThisSessionOnly, value); }
        }

        /// <summary>
        /// Caliburn.Micro uses this as the guard for Apply by name.
        /// </summary>
        public bool CanApply
        {
            get { return this.SelectedCompetitor != null && !this._saving; }
        }

        public async Task Show(int eventId, int sessionId, int[] sessionGroups, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> competitorLapsLookup, long auxInputId, RawTimeStamp auxTimeStamp, TimeStamp? raceTime, TimeStampPrecisionInfo precision)
        {
            // Context fields are stored before CompetitorNumber is reset, because that setter may
            // run FilterCompetitors, which reads them. An empty number leaves the visible list
            // empty.
            this._sessionId = sessionId;
            this._sessionGroups = sessionGroups;
            this._auxInputId = auxInputId;
            this._competitorLapsLookup = competitorLapsLookup;
            this._precision = precision;
            this.FallbackTimestamp = auxTimeStamp;
            this.PassingRaceTime = raceTime;
            this.CompetitorNumber = string.Empty;
            this.SelectedCompetitor = null;
            DiscardError = "";
            ShowDiscardConfirmationOverlay = false;
            this._saving = false;
            this.IsOpen = true;
            // Awaited after IsOpen, so the flyout opens before the competitor data arrives.
            await this.LoadCompetitors(sessionId);
        }

        private void FilterCompetitors()
        {
            if (this._allCompetitors == null)
            {
                return;
            }

            // The list is rebuilt from scratch; a blank or whitespace-only number leaves it empty.
            this._competitors.Clear();

            if (!string.IsNullOrWhiteSpace(this.CompetitorNumber))
            {
                // Matches by substring with case-sensitive Contains, so "12" also finds "112" and
                // "120". Entries with a null Number are skipped. Only the session's groups are
                // searched unless ShowAllClasses is set.
                var fromSession = this._allCompetitors.Where(c => c.Number != null && c.Number.Contains(this.CompetitorNumber) && (this.ShowAllClasses || this._sessionGroups.Contains(c.GroupId))).Select(c =>
                {
                    TimeStamp? lapTime = null;
                    TimeStamp? nextLapTime = null;
                    // The passing is converted at session precision so it can be compared with lap
                    // timestamps.
                    var ts = this.FallbackTimestamp.ToTimeStamp(this._precision.ToPrecision());
                    if (this._competitorLapsLookup != null)
                    {
                        var laps = this._competitorLapsLookup(c.EventCompetitorId);
                        // The latest lap strictly before the passing and the earliest strictly
                        // after it. Null timestamps and a lap at exactly the passing time are
                        // skipped. With laps at 100 s and 190 s and a passing at 150 s, LapTime is
                        // 50 s and NextLaptime is 40 s. With no lap on a side, that value stays
                        // null.
                        TimeStamp? previousTime = laps.Where(x => x.Item3 < ts).OrderBy(x => x.Item3).Select(x => x.Item3).LastOrDefault();
                        TimeStamp? nextTime = laps.Where(x => x.Item3 > ts).OrderBy(x => x.Item3).Select(x => x.Item3).FirstOrDefault();
                        lapTime = previousTime == null ? (TimeStamp?) null : ts - previousTime.Value;
                        nextLapTime = nextTime == null ? (TimeStamp?)null : nextTime.Value - ts;
                    }

                    // ExactMatch also requires the competitor to be in a session group, while
                    // Grouping and Sequence judge the number alone.
                    return new CompetitorListItemViewModel
                    {
                        EventCompetitorId = c.EventCompetitorId,
                        RaceCompetitorId = c.RaceCompetitorId,
                        Class = FormatClass(c),
                        Number = c.Number,
                        Name = c.Name,
                        LapTime = lapTime,
                        NextLaptime = nextLapTime,
                        ExactMatch = c.Number.Trim().Equals(this.CompetitorNumber, StringComparison.OrdinalIgnoreCase) && this._sessionGroups.Contains(c.GroupId),
                        Sequence = CalculateCompetitorSequence(c),
                        Grouping = CalculateGrouping(c)
                    };
                });

                // ToList runs the projection once before the items are added.
                _competitors.AddRange(fromSession.ToList());
            }
        }

        /// <summary>
        /// A trimmed, case-insensitive equal number gives "Exact match"; any other listed entry
        /// only contains the typed text.
        /// </summary>
        private string CalculateGrouping(SessionCompetitorInfo c)
        {
            if (!c.Number.Trim().Equals(this.CompetitorNumber, StringComparison.OrdinalIgnoreCase) )
            {
                return "Similar competitors";
            }

            return "Exact match";
        }
        
        /// <summary>
        /// 1 is an exact number in a session group, 2 an exact number in another class, 3 a partial
        /// match in a session group and 4 a partial match elsewhere. Values 2 and 4 appear only
        /// when ShowAllClasses is set.
        /// </summary>
        private int CalculateCompetitorSequence(SessionCompetitorInfo c)
        {
            if (c.Number.Trim().Equals(this.CompetitorNumber, StringComparison.OrdinalIgnoreCase))
            {
                if (!this._sessionGroups.Contains(c.GroupId))
                {
                    return 2;
                }

                return 1;
            }
            else
            {
                if (!this._sessionGroups.Contains(c.GroupId))
                {
                    return 4;
                }

                return 3;
            }
        }

        /// <summary>
        /// For example, ClassCode "MX1" with SubClass "Pro" gives "MX1 (Pro)".
        /// </summary>
        private string FormatClass(SessionCompetitorInfo competitorInfo)
        {
            if (!string.IsNullOrWhiteSpace(competitorInfo.SubClass))
            {
                return $"{competitorInfo.ClassCode} ({competitorInfo.SubClass})";
            }

            return competitorInfo.ClassCode;
        }

        private async Task LoadCompetitors(int sessionId)
        {
            try
            {
                // Resuming on the captured context keeps FilterCompetitors on the UI thread, which
                // it needs because it changes the bound collection.
                var resp = await this._timingServiceClient.GetSessionCompetitors(sessionId).ConfigureAwait(continueOnCapturedContext: true);
                // An unsuccessful response or an exception leaves the cached competitors
                // unchanged.
                if (resp.Success)
                {
                    this._allCompetitors = resp.SessionCompetitors;
                    FilterCompetitors();
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task Apply()
        {
            // CanApply is refreshed before the request so the view disables Apply while it runs.
            this._saving = true;
            this.NotifyOfPropertyChange(nameof(CanApply));
            try
            {
                // CanApply has already required a selection. The service takes the
                // RaceCompetitorId, not the EventCompetitorId.
                var resp = await this._timingServiceClient.AssignPhotocellPassing(_sessionId, _auxInputId, this.SelectedCompetitor.RaceCompetitorId);
                if (resp.Success)
                {
                    // On failure the flyout stays open, and the finally block re-enables Apply for
                    // another try.
                    Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._saving = false;
                this.NotifyOfPropertyChange(nameof(CanApply));
            }
        }

        public void Cancel()
        {
            this.Close();
        }

        private void Close()
        {
            this._competitorLapsLookup = null;
            this.IsOpen = false;
        }

        private bool _showDiscardConfirmationOverlay;
        private string _discardError;

        public bool ShowDiscardConfirmationOverlay
        {
            get { return _showDiscardConfirmationOverlay; }
            set { Set(ref _showDiscardConfirmationOverlay, value); }
        }

        public string DiscardError
        {
            get { return _discardError; }
            set { Set(ref _discardError, value); }
        }

        /// <summary>
        /// Only shows the confirmation overlay; ConfirmDiscard sends the request.
        /// </summary>
        public void DiscardPassing()
        {
            this.DiscardError = "";
            ShowDiscardConfirmationOverlay = true;
        }

        public async Task ConfirmDiscard()
        {
            try
            {
                // On failure the overlay stays open and shows the service's error or the exception
                // message.
                var response = await this._timingServiceClient.DiscardPhotocellPassing(_sessionId, _auxInputId);
                if (response.Success)
                {
                    this.ShowDiscardConfirmationOverlay = false;
                    this.Close();
                }
                else
                {
                    this.DiscardError = response.Error;
                }
            }
            catch (Exception ex)
            {
                this.DiscardError = ex.Message;
            }
        }

        public void CancelDiscard()
        {
            // Hides the overlay without calling the service and leaves the flyout open.
            this.ShowDiscardConfirmationOverlay = false;
        }
    }
}

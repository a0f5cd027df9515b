/*
 * Drives a flyout that merges one championship competitor into another. Show loads the
 * championship's events and competitors, builds one row per event and one per scoring round, and
 * preselects the competitor to remove. Choosing either competitor fills that competitor's column
 * in every event and round row, refreshes the guidance message and re-raises CanMerge. Merge only
 * raises a confirmation overlay, and ConfirmMerge sends the merge request and closes the flyout on
 * success. ChampEventViewModel and ChampRoundPointsViewModel are those rows: column 1 holds the
 * competitor to remove and column 2 the competitor to keep.
 */
using Caliburn.Micro;
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class MergeCompetitorFlyoutViewModel : FlyoutBaseViewModel, IMergeCompetitorFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// The two selections are compared by Id, so picking the same competitor twice is caught by
        /// UpdateMessage and CanMerge.
        /// </summary>
        private SelectionItem<ChampionshipCompetitorInfo> _competitorToRemove;
        private SelectionItem<ChampionshipCompetitorInfo> _competitorToKeep;
        private string _message;
        private bool _showConfirmationOverlay;

        /// <summary>
        /// Kept from Show so that ConfirmMerge can send the championship without the caller passing
        /// it again.
        /// </summary>
        private int _championshipId;
        private bool _showLoadingOverlay;
        private string _errorMessage;

        public MergeCompetitorFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("MergeCompetitor", "Merge competitor", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Competitors = new BindableCollection<SelectionItem<ChampionshipCompetitorInfo>>();
            Events = new BindableCollection<ChampEventViewModel>();
            RoundPoints = new BindableCollection<ChampRoundPointsViewModel>();
        }

        /// <summary>
        /// The rows and the competitor list are cleared and refilled on every call, so reopening
        /// for another competitor leaves no rows behind.
        /// </summary>
        public async Task Show(int championshipId, int competitorId)
        {
            try
            {
                Message = null;
                _championshipId = championshipId;
                ShowConfirmationOverlay = false;
                ShowLoadingOverlay = true;

                Competitors.Clear();
                Events.Clear();
                RoundPoints.Clear();

                Message = null;
                IsOpen = true;

                var resp = await _timingServiceClient.GetChampionshipCompetitors(championshipId);

                if (resp.Success)
                {
                    // Events are sorted by date so the attendance columns read in date order.
                    Events.AddRange(resp.Events.OrderBy(x => x.EventDate).Select(e => new ChampEventViewModel
                    {
                        EventId = e.EventId,
                        EventDate = e.EventDate,
                        EventName = e.EventName,
                    }));

                    // Find max number of rounds
                    if (resp.Competitors.Length > 0)
                    {
                        // The round row count is the longest ChampScores array of any competitor.
                        // For example, score arrays of length 3, 5 and 4 give rows for rounds 1 to
                        // 5.
                        var maxchampScores = resp.Competitors.Max(c => c.ChampScores.Length);

                        if(maxchampScores > 0)
                        {
                            RoundPoints.AddRange(Enumerable.Range(1,maxchampScores).Select(x => new ChampRoundPointsViewModel
                            {
                                RoundNumber = x
                            }));
                        }
                    }

                    // Each entry keeps the full competitor info in Item, because the selection
                    // setters and the merge rules read its Attendance and ChampScores.
                    Competitors.AddRange(resp.Competitors.OrderBy(x => x.Name).Select(c => new SelectionItem<ChampionshipCompetitorInfo>
                    {
                        Id = c.CompetitorId,
                        Name = FormatCompetitorName(c),
                        Item = c
                    }));

                    // This has to run after Events and RoundPoints are filled, since the setter
                    // only writes into rows that already exist. If competitorId is not in the
                    // list, nothing is preselected.
                    CompetitorToRemove =
                        Competitors.FirstOrDefault(c => c.Id == competitorId);
                    // Clearing the keep selection makes UpdateMessage ask for the competitor to
                    // keep, and it leaves CanMerge false.
                    CompetitorToKeep = null;

                    ShowLoadingOverlay = false;
                }
                else
                {
                    Message = "Unable to merge: " + resp.Error;
                }
            }
            catch (Exception ex)
            {
                Message = "Unable to merge: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the combo-box label as the number and the name, then any booking ID and license.
        /// Number 12 with name A and license L1 gives "12 A, License: L1".
        /// </summary>
        private static string FormatCompetitorName(ChampionshipCompetitorInfo c)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("{0} {1}", c.Number, c.Name);
            // An ExternalId of "0" is left out of the label, the same as an empty one.
            if (!string.IsNullOrWhiteSpace(c.ExternalId) && c.ExternalId != "0")
            {
                sb.AppendFormat(", Booking ID: {0}", c.ExternalId);
            }
            if (!string.IsNullOrWhiteSpace(c.LicenseNumber))
            {
                sb.AppendFormat(", License: {0}", c.LicenseNumber);
            }
            // Trim removes the leading space left when Number is empty.
            return sb.ToString().Trim();
        }

        public string Message
        {
            get { return _message; }
            set
            {
                Set(ref _message, value);
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                Set(ref _errorMessage, value);
            }
        }

        public IObservableCollection<SelectionItem<ChampionshipCompetitorInfo>> Competitors { get; private set; }

        /// <summary>
        /// Sets the keep side (column 2) of every event and round row, then re-checks the merge
        /// rules. Setting it to null clears those columns.
        /// </summary>
        public SelectionItem<ChampionshipCompetitorInfo> CompetitorToKeep
        {
            get => _competitorToKeep;
            set
            {
                Set(ref _competitorToKeep, value);

                foreach (var e in Events)
                {
                    e.Competitor2Attended = value != null && value.Item.Attendance.Any(a => a.EventId == e.EventId);
                }

                foreach (var r in RoundPoints)
                {
                    // Round numbers start at 1, so round 3 reads ChampScores[2]. A competitor with
                    // fewer scores gets the element type's default from FirstOrDefault.
                    r.Competitor2Points = value?.Item.ChampScores.Skip(r.RoundNumber - 1).FirstOrDefault();
                }

                UpdateMessage();
                NotifyOfPropertyChange(nameof(CanMerge));
            }
        }

        public SelectionItem<ChampionshipCompetitorInfo> CompetitorToRemove
        {
            get => _competitorToRemove;
            set
            {
                Set(ref _competitorToRemove, value);

                foreach (var e in Events)
                {
                    e.Competitor1Attended = value != null && value.Item.Attendance.Any(a => a.EventId == e.EventId);
                }

                foreach (var r in RoundPoints)
                {
                    r.Competitor1Points = value?.Item.ChampScores.Skip(r.RoundNumber - 1).FirstOrDefault();
                }

                UpdateMessage();
                NotifyOfPropertyChange(nameof(CanMerge));
            }
        }

        /// <summary>
        /// The checks run in order and only the first failure is shown. A null message means the
        /// merge is allowed.
        /// </summary>
        private void UpdateMessage()
        {
            if (CompetitorToKeep == null)
            {
                Message = "Please select compettior to keep";
            }
            else if (CompetitorToRemove == null)
            {
                Message = "Please select compettior to remove";
            }
            else if (CompetitorToKeep.Id == CompetitorToRemove.Id)
            {
                Message = "Competitor to keep and competitor to remove cannot be the same";
            }
            else if (CompetitorToKeep.Item.Attendance.Any(a => CompetitorToRemove.Item.Attendance.Any(b => b.EventId == a.EventId)))
            {
                Message = "Cannot merge competitors that competed at the same event(s)";
            }
            else
            {
                Message = null;
            }
        }

        public IObservableCollection<ChampEventViewModel> Events { get; private set; }
        public IObservableCollection<ChampRoundPointsViewModel> RoundPoints { get; private set; }

        public bool ShowConfirmationOverlay
        {
            get => _showConfirmationOverlay;
            set
            {
                Set(ref _showConfirmationOverlay, value);
            }
        }

        public bool ShowLoadingOverlay
        {
            get => _showLoadingOverlay;
            set
            {
                Set(ref _showLoadingOverlay, value);
            }
        }

        /// <summary>
        /// Must match the rules in UpdateMessage; the button is enabled only when that method would
        /// clear the message.
        /// </summary>
        public bool CanMerge =>
            CompetitorToRemove != null &&
            CompetitorToKeep != null &&
            CompetitorToKeep.Id != CompetitorToRemove.Id &&
            !CompetitorToKeep.Item.Attendance.Any(a => CompetitorToRemove.Item.Attendance.Any(b => b.EventId == a.EventId));

        /// <summary>
        /// Only shows the confirmation step. Clearing ErrorMessage first hides any error left from
        /// an earlier attempt.
        /// </summary>
        public void Merge()
        {
            ErrorMessage = null;
            ShowConfirmationOverlay = true;
        }

        /// <summary>
        /// Reads both selections without null checks, so it depends on CanMerge having enabled the
        /// merge button. Failures, whether returned or thrown, go to ErrorMessage, and the
        /// confirmation overlay stays as it is.
        /// </summary>
        public async Task ConfirmMerge()
        {
            try
            {
                ErrorMessage = null;
                var resp = await _timingServiceClient.MergeCompetitor(_championshipId, CompetitorToKeep.Id, CompetitorToRemove.Id);
                if (resp.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = "Unable to merge competitor" + Environment.NewLine + resp.Error;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Unable to merge competitor" + Environment.NewLine + ex.Message;
            }
        }

        public void Cancel()
        {
            IsOpen = false;
        }

        public void CancelMerge()
        {
            ShowConfirmationOverlay = false;
        }
    }

    /// <summary>
    /// One row per championship event. Column 1 shows whether the competitor to remove attended and
    /// column 2 whether the competitor to keep attended.
    /// </summary>
    public class ChampEventViewModel : NotifyObject
    {
        private bool _competitor1Attended;
        private bool _competitor2Attended;

        public int EventId { get; set; }
        public string EventName { get; set; }
        public DateTime EventDate { get; set; }

        public bool Competitor1Attended
        {
            get => _competitor1Attended;
            set
            {
                Set(ref _competitor1Attended, value);
            }
        }

        public bool Competitor2Attended
        {
            get => _competitor2Attended;
            set
            {
                Set(ref _competitor2Attended, value);
            }
        }
    }

    /// <summary>
    /// One row per round, starting at 1, with each competitor's score for that round. The value is
    /// null when no competitor is selected on that side.
    /// </summary>
    public class ChampRoundPointsViewModel : NotifyObject
    {
        private double? _competitor1Points;
        private double? _competitor2Points;

        public int RoundNumber { get; set; }
        public double? Competitor1Points
        {
            get => _competitor1Points;
            set
            {
                Set(ref _competitor1Points, value);
            }
        }

        public double? Competitor2Points
        {
            get => _competitor2Points;
            set
            {
                Set(ref _competitor2Points, value);
            }
        }
    }
}

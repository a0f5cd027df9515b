/*
 * Edits the point adjustments of one merge result in a left-side flyout. Show copies the ids and
 * the displayed values out of a MergeResultViewModel and opens the flyout. ApplyAdjustments sends
 * the edited adjusted heat and championship points with the comment, and closes on success.
 * ResetAdjustments sends nulls to clear them and keeps the flyout open. Both calls put the
 * service's error text in ErrorMessage on failure, and both use ids that Show sets, so Show must
 * run first.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class EditMergeResultFlyoutViewModel : FlyoutBaseViewModel, IEditMergeResultFlyoutViewModel
    {
        private ITimingServiceClient _timingServiceClient;
        
        private string _competitorNumber;
        private bool _showCompetitorNumber;
        private string _competitorName;

        /// <summary>
        /// These ids are set by Show, are not exposed as properties, and are only passed back to
        /// ApplyMergeResultAdjustment.
        /// </summary>
        private int _eventId;
        private int _mergeId;
        private int _mergeResultId;
        private int _eventCompetitorId;

        /// <summary>
        /// The original points are only displayed next to the adjusted values, and neither service
        /// call sends them.
        /// </summary>
        private double? _originalHeatPoints;
        private double? _originalChampPoints;
        /// <summary>
        /// Null is what ResetAdjustments sends and stores to clear an adjustment.
        /// </summary>
        private double? _heatPoints;
        private double? _champPoints;
        private string _comment;

        private string _errorMessage;

        public EditMergeResultFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditMergeResult", "Edit Merge Result", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        /// <summary>
        /// Show sets every displayed property, so nothing from a previously shown result remains.
        /// It does all its work synchronously and returns a completed task.
        /// </summary>
        public Task Show(int eventId, int mergeId, MergeResultViewModel mergeResultViewModel, bool showNumber)
        {
            _eventId = eventId;
            _mergeId = mergeId;
            _mergeResultId = mergeResultViewModel.MergeResultId;
            _eventCompetitorId = mergeResultViewModel.EventCompetitorId;

            CompetitorNumber = mergeResultViewModel.CompetitorNumber;
            // The caller decides whether the number panel is visible, whatever CompetitorNumber
            // holds.
            ShowCompetitorNumberPanel = showNumber;
            CompetitorName = mergeResultViewModel.CompetitorName;
            OriginalHeatPoints = mergeResultViewModel.OriginalPoints;
            AdjustedHeatPoints = mergeResultViewModel.AdjustedPoints;
            OriginalChampPoints = mergeResultViewModel.OriginalChampPoints;
            AdjustedChampPoints = mergeResultViewModel.AdjustedChampPoints;
            Comment = mergeResultViewModel.Comment;

            IsOpen = true;

            return Task.FromResult(true);
        }

        public string CompetitorNumber
        {
            get { return _competitorNumber; }
            set { Set(ref _competitorNumber, value, "CompetitorNumber"); }
        }

        public bool ShowCompetitorNumberPanel
        {
            get { return _showCompetitorNumber; }
            set { Set(ref _showCompetitorNumber, value, "ShowCompetitorNumberPanel"); }
        }

        public string CompetitorName
        {
            get { return _competitorName; }
            set { Set(ref _competitorName, value, "CompetitorName"); }
        }

        public double? OriginalHeatPoints
        {
            get { return _originalHeatPoints; }
            set { Set(ref _originalHeatPoints, value, "OriginalHeatPoints"); }
        }

        public double? OriginalChampPoints
        {
            get { return _originalChampPoints; }
            set { Set(ref _originalChampPoints, value, "OriginalChampPoints"); }
        }

        public double? AdjustedHeatPoints
        {
            get { return _heatPoints; }
            set { Set(ref _heatPoints, value, "AdjustedHeatPoints"); }
        }

        public double? AdjustedChampPoints
        {
            get { return _champPoints; }
            set { Set(ref _champPoints, value, "AdjustedChampPoints"); }
        }

        public string Comment
        {
            get { return _comment; }
            set { Set(ref _comment, value, "Comment"); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(ref _errorMessage, value, "ErrorMessage"); }
        }

        /// <summary>
        /// ErrorMessage is cleared first so an old error does not stay after a success. The current
        /// Comment is sent with the null points, so an edited comment is saved along with the
        /// reset. On success the local adjusted values become null and the flyout stays open for
        /// more edits.
        /// </summary>
        public async Task ResetAdjustments()
        {
            ErrorMessage = null;

            var response = await _timingServiceClient.ApplyMergeResultAdjustment(_eventId, _mergeId, _mergeResultId, _eventCompetitorId, null, null, Comment);
            if (response.Success)
            {
                AdjustedHeatPoints = null;
                AdjustedChampPoints = null;
            }
            else
            {
                ErrorMessage = response.Error;
            }
        }

        /// <summary>
        /// The old error is cleared before the call. On success the flyout closes, and on failure
        /// it stays open with the service's error. An exception from the client goes to the caller.
        /// </summary>
        public async Task ApplyAdjustments()
        {
            ErrorMessage = null;

            var response = await _timingServiceClient.ApplyMergeResultAdjustment(_eventId, _mergeId, _mergeResultId, _eventCompetitorId, AdjustedHeatPoints, AdjustedChampPoints, Comment);
            if (response.Success)
            {
                IsOpen = false;
            }
            else
            {
                ErrorMessage = response.Error;
            }
        }
    }
}

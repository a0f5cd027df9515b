/*
 * Holds the editable state of one competitor's confirmed race result and sends manual adjustments
 * for it to the timing service. Initialize copies each result value into an Original/Adjusted
 * pair. Where no adjustment exists, the time and starter/finisher editors start on the original
 * value. Initialize must run before either command, because it stores the session, competitor,
 * service client and close callback that they use. ApplyAdjustments compares each pair, sends only
 * the changed times and flags, and closes on success; ResetAdjustments clears every value
 * adjustment on the service and then returns the local editors to their originals.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AdjustCompetitorResultViewModel : NotifyObject
    {
        private TimeStamp _adjustedBestLapTime;
        private double? _adjustedChampPoints;
        private bool _adjustedFinisher;
        private double? _adjustedHeatPoints;
        /// <summary>
        /// Holds the total lap count rather than the result's lap adjustment; Initialize adds that
        /// adjustment to the original laps.
        /// </summary>
        private short? _adjustedLaps;
        private short? _adjustedPosition;
        private TimeStamp _adjustedRaceTime;
        private bool _adjustedStarter;
        /// <summary>
        /// Invoked only after a successful apply; it comes from Initialize, so Initialize must be
        /// called before ApplyAdjustments.
        /// </summary>
        private Action _closeCallback;
        private string _errorMessage;
        private int _eventId;
        private string _heatPointsHeader;
        private bool _ineligibleForChampPoints;
        private bool _ineligibleForHeatPoints;
        private bool _mustCountChampPoints;
        private bool _mustCountHeatPoints;
        private TimeStamp _originalBestLapTime;
        private double _originalChampPoints;
        private bool _originalFinisher;
        private double _originalHeatPoints;
        private int _originalLaps;
        private int _originalPosition;
        private TimeStamp _originalRaceTime;
        private bool _originalStarter;
        private int _raceCompetitorId;
        private int _sessionId;
        private ITimingServiceClient _timingServiceClient;

        private TimeStamp? _originalSecondBestLapTime;
        private TimeStamp? _adjustedSecondBestLapTime;

        public int OriginalPosition
        {
            get { return _originalPosition; }
            set { Set(ref _originalPosition, value); }
        }
        
        /// <summary>
        /// Null means no position override; ApplyAdjustments forces this to null whenever the race
        /// time was changed.
        /// </summary>
        public short? AdjustedPosition
        {
            get { return _adjustedPosition; }
            set { Set(ref _adjustedPosition, value); }
        }

        public int OriginalLaps
        {
            get { return _originalLaps; }
            set { Set(ref _originalLaps, value); }
        }

        /// <summary>
        /// Null means no lap adjustment; a value is the full lap total, not a difference from
        /// OriginalLaps.
        /// </summary>
        public short? AdjustedLaps
        {
            get { return _adjustedLaps; }
            set { Set(ref _adjustedLaps, value); }
        }

        public TimeStamp OriginalRaceTime
        {
            get { return _originalRaceTime; }
            set { Set(ref _originalRaceTime, value); }
        }

        /// <summary>
        /// Starts at the original time when there is no adjustment, so a value equal to
        /// OriginalRaceTime is read as unchanged when applying.
        /// </summary>
        public TimeStamp AdjustedRaceTime
        {
            get { return _adjustedRaceTime; }
            set { Set(ref _adjustedRaceTime, value); }
        }

        public TimeStamp OriginalBestLapTime
        {
            get { return _originalBestLapTime; }
            set { Set(ref _originalBestLapTime, value); }
        }

        public TimeStamp AdjustedBestLapTime
        {
            get { return _adjustedBestLapTime; }
            set { Set(ref _adjustedBestLapTime, value); }
        }

        /// <summary>
        /// The private setter leaves Initialize as the only writer, so the original stays fixed
        /// while the adjusted value is edited.
        /// </summary>
        public TimeStamp? OriginalSecondBestLapTime
        {
            get { return _originalSecondBestLapTime; }
            private set { Set(ref _originalSecondBestLapTime, value); }
        }

        public TimeStamp? AdjustedSecondBestLapTime
        {
            get { return _adjustedSecondBestLapTime; }
            set { Set(ref _adjustedSecondBestLapTime, value); }
        }

        /// <summary>
        /// Fixed text set by Initialize.
        /// </summary>
        public string HeatPointsHeader
        {
            get { return _heatPointsHeader; }
            set { Set(ref _heatPointsHeader, value); }
        }

        public double OriginalHeatPoints
        {
            get { return _originalHeatPoints; }
            set { Set(ref _originalHeatPoints, value); }
        }

        public double? AdjustedHeatPoints
        {
            get { return _adjustedHeatPoints; }
            set { Set(ref _adjustedHeatPoints, value); }
        }

        public bool MustCountHeatPoints
        {
            get { return _mustCountHeatPoints; }
            set { Set(ref _mustCountHeatPoints, value); }
        }

        public bool IneligibleForHeatPoints
        {
            get { return _ineligibleForHeatPoints; }
            set { Set(ref _ineligibleForHeatPoints, value); }
        }

        public double OriginalChampPoints
        {
            get { return _originalChampPoints; }
            set { Set(ref _originalChampPoints, value); }
        }

        public double? AdjustedChampPoints
        {
            get { return _adjustedChampPoints; }
            set { Set(ref _adjustedChampPoints, value); }
        }

        public bool MustCountChampPoints
        {
            get { return _mustCountChampPoints; }
            set { Set(ref _mustCountChampPoints, value); }
        }

        public bool IneligibleForChampPoints
        {
            get { return _ineligibleForChampPoints; }
            set { Set(ref _ineligibleForChampPoints, value); }
        }

        public bool OriginalStarter
        {
            get { return _originalStarter; }
            set { Set(ref _originalStarter, value); }
        }

        public bool AdjustedStarter
        {
            get { return _adjustedStarter; }
            set { Set(ref _adjustedStarter, value); }
        }

        public bool OriginalFinisher
        {
            get { return _originalFinisher; }
            set { Set(ref _originalFinisher, value); }
        }

        public bool AdjustedFinisher
        {
            get { return _adjustedFinisher; }
            set { Set(ref _adjustedFinisher, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(ref _errorMessage, value); }
        }

        public void Initialize(int eventId, int sessionId, ConfirmedResultInfo competitorResult, ITimingServiceClient timingServiceClient, Action closeCallback)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _raceCompetitorId = competitorResult.RaceCompetitorId;
            _timingServiceClient = timingServiceClient;
            _closeCallback = closeCallback;
            OriginalPosition = competitorResult.Position;
            AdjustedPosition = competitorResult.AdjustedPosition;
            OriginalLaps = competitorResult.OriginalLaps;
            // The result's lap adjustment is added to the original laps so the editor shows a
            // total; for example, 20 original laps with an adjustment of 2 shows 22, and no
            // adjustment leaves the editor null.
            AdjustedLaps = competitorResult.AdjustedLaps != null ? (short)(competitorResult.OriginalLaps + competitorResult.AdjustedLaps.Value) : (short?)null;
            OriginalRaceTime = competitorResult.OriginalRaceTime;
            // Falling back to the original makes the editor start on the recorded value;
            // ApplyAdjustments later treats equality with the original as no change.
            AdjustedRaceTime = competitorResult.AdjustedRaceTime ?? competitorResult.OriginalRaceTime;
            OriginalBestLapTime = competitorResult.OriginalBestLapTime;
            AdjustedBestLapTime = competitorResult.AdjustedBestLapTime ?? competitorResult.OriginalBestLapTime;
            OriginalSecondBestLapTime = competitorResult.OriginalSecondBestLapTime;
            AdjustedSecondBestLapTime = competitorResult.AdjustedSecondBestLapTime ?? competitorResult.OriginalSecondBestLapTime;
            HeatPointsHeader = "Heat points";
            OriginalHeatPoints = competitorResult.OriginalHeatPoints;
            AdjustedHeatPoints = competitorResult.AdjustedHeatPoints;
            OriginalChampPoints = competitorResult.OriginalChampPoints;
            AdjustedChampPoints = competitorResult.AdjustedChampPoints;
            MustCountHeatPoints = competitorResult.MustCountHeatPoints;
            MustCountChampPoints = competitorResult.MustCountChampPoints;
            IneligibleForHeatPoints = competitorResult.IneligibleForHeatPoints;
            IneligibleForChampPoints = competitorResult.IneligibleForChampPoints;
            OriginalStarter = competitorResult.Starter;
            // The overrides are null when not set, so each adjusted flag starts at the recorded
            // value and is sent back only if it is toggled.
            AdjustedStarter = competitorResult.StarterOverride ?? competitorResult.Starter;
            OriginalFinisher = competitorResult.Finisher;
            AdjustedFinisher = competitorResult.FinisherOverride ?? competitorResult.Finisher;
            // Clears any message left from a result previously shown by this instance.
            ErrorMessage = null;
        }

        /// <summary>
        /// Validates the lap and time pairing, then sends the adjustment in one call. A thrown
        /// exception is shown through ErrorMessage.
        /// </summary>
        public async Task ApplyAdjustments()
        {
            try
            {
                ErrorMessage = null;
                // A value equal to its original is sent as null, so editing a time and then typing
                // the original back sends no time adjustment.
                var adjustedRaceTime = AdjustedRaceTime != OriginalRaceTime ? AdjustedRaceTime : (TimeStamp?)null;
                var adjustedBestLapTime = AdjustedBestLapTime != OriginalBestLapTime ? AdjustedBestLapTime : (TimeStamp?)null;
                var secondBestAdjustedBestLapTime = AdjustedSecondBestLapTime != OriginalSecondBestLapTime ? AdjustedSecondBestLapTime : (TimeStamp?)null;

                // A manual race time is rejected unless a lap count goes with it.
                if (adjustedRaceTime != null && AdjustedLaps == null)
                {
                    ErrorMessage = "Number of laps must be entered when using manual race time";
                    return;
                }

                // Laps on their own are accepted only when the original race time is nonzero; with
                // a zero original, a changed race time must be entered as well.
                if (AdjustedLaps != null && adjustedRaceTime == null && OriginalRaceTime == TimeStamp.Zero)
                {
                    ErrorMessage = "Race time must be entered when number of laps entered";
                    return;
                }

                // A changed race time clears the position override; the cleared value is sent and
                // also shows in the bound editor.
                if (adjustedRaceTime != null)
                {
                    AdjustedPosition = null;
                }

                // Starter and finisher are sent only when they differ from the original and as
                // null otherwise; points and the four count/eligibility flags are sent as
                // currently shown.
                var applyResult = await _timingServiceClient.ApplyResultAdjustment(_sessionId, _raceCompetitorId, AdjustedPosition, AdjustedLaps, adjustedRaceTime, adjustedBestLapTime, secondBestAdjustedBestLapTime, AdjustedHeatPoints, AdjustedChampPoints, MustCountHeatPoints, MustCountChampPoints, IneligibleForChampPoints, IneligibleForHeatPoints, AdjustedStarter != OriginalStarter ? AdjustedStarter : (bool?)null, AdjustedFinisher != OriginalFinisher ? AdjustedFinisher : (bool?)null);
                // When Success is false the flyout stays open and ErrorMessage is left as it is.
                if (applyResult.Success)
                {
                    _closeCallback();
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Sends null for every position, lap, time and point adjustment, along with the current
        /// count and eligibility flags and the original starter and finisher. It resets the local
        /// editors only when the call succeeds, and it does not close the flyout.
        /// </summary>
        public async Task ResetAdjustments()
        {
            try
            {
                ErrorMessage = null;
                var applyResult = await _timingServiceClient.ApplyResultAdjustment(
                    _sessionId, 
                    _raceCompetitorId, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    MustCountHeatPoints, 
                    MustCountChampPoints, 
                    IneligibleForChampPoints, 
                    IneligibleForHeatPoints, 
                    OriginalStarter, 
                    OriginalFinisher);
                
                if (applyResult.Success)
                {
                    // These lines match the local editors to what the service now holds; times
                    // return to their originals so a later apply treats them as unchanged.
                    AdjustedPosition = null;
                    AdjustedLaps = null;
                    AdjustedRaceTime = OriginalRaceTime;
                    AdjustedBestLapTime = OriginalBestLapTime;
                    AdjustedSecondBestLapTime = OriginalSecondBestLapTime;
                    AdjustedHeatPoints = null;
                    AdjustedChampPoints = null;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}

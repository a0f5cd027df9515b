/*
 * Holds one unapplied incident decision as a row the user can tick before penalties are pushed to
 * timing, and renders its penalty as short text. FromDto builds rows already selected; setting
 * Archived deselects an archived row and reselects an unarchived one. CanSelect combines
 * Processing, Archived and AppliedInTimingUtc, so each of those setters raises a change for it
 * through SetAndRaiseCanSelect.
 */
using System;
using System.Runtime.CompilerServices;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Incidents;

namespace ObriNo.UI.CommonViews
{
    public class UnappliedIncidentViewModel : NotifyObject
    {
        private bool _archived;
        private int _penaltyValue;
        private string _regulation;
        private string _competitorName;
        private string _competitorNumber;
        private DateTime? _appliedInTimingUtc;
        private bool _processing;
        private int _raceCompetitorId;
        private bool _selected;
        private PenaltyTypeInfo _selectedPenaltyType;
        private bool _disqualifyFromEvent;

        /// <summary>
        /// Initializers run in order: Selected becomes true first, then the Archived setter turns
        /// it back to false for an archived incident; mappedPenaltyType may be null when the
        /// panel's lookup found no match.
        /// </summary>
        public static UnappliedIncidentViewModel FromDto(UnappliedIncidentDto dto, PenaltyTypeInfo mappedPenaltyType)
        {
            return new UnappliedIncidentViewModel
            {
                Selected = true,
                IncidentDecisionId = dto.IncidentDecisionId,
                RaceCompetitorId = dto.RaceEventCompetitorId,
                CompetitorNumber = dto.CompetitorNumber,
                CompetitorName = dto.CompetitorName,
                Regulation = dto.Regulation,
                PenaltyValue = dto.PenaltyValue,
                DisqualifyFromEvent = dto.PenaltyType == IncidentPenaltyType.DisqualifyFromEvent,
                SelectedPenaltyType = mappedPenaltyType,
                Archived = dto.Archived,
                AppliedInTimingUtc = dto.AppliedInTimingUtc,
                Processing = false
            };
        }

        public int IncidentDecisionId { get; set; }

        /// <summary>
        /// FromDto does not fill this, so rows built there keep 0; ApplyPenalties copies it into
        /// each IncidentPenalty.
        /// </summary>
        public int IncidentManagementDecisionId { get; set; }

        public bool Selected
        {
            get => _selected;
            set => Set(ref _selected, value);
        }

        public int RaceCompetitorId
        {
            get => _raceCompetitorId;
            set => Set(ref _raceCompetitorId, value);
        }

        public string CompetitorNumber
        {
            get => _competitorNumber;
            set => Set(ref _competitorNumber, value);
        }

        public string CompetitorName
        {
            get => _competitorName;
            set => Set(ref _competitorName, value);
        }

        public string Regulation
        {
            get => _regulation;
            set => Set(ref _regulation, value);
        }

        public PenaltyTypeInfo SelectedPenaltyType
        {
            get => _selectedPenaltyType;
            set => Set(ref _selectedPenaltyType, value);
        }

        public bool DisqualifyFromEvent
        {
            get => _disqualifyFromEvent;
            set => Set(ref _disqualifyFromEvent, value);
        }

        public int PenaltyValue
        {
            get => _penaltyValue;
            set => Set(ref _penaltyValue, value);
        }

        public bool Archived
        {
            get => _archived;
            set => SetArchived(ref _archived, value);
        }

        /// <summary>
        /// A row can be toggled only while no submission is running, it is not archived and timing
        /// has not recorded it as applied.
        /// </summary>
        public bool CanSelect => !Processing && !Archived && AppliedInTimingUtc == null;

        public DateTime? AppliedInTimingUtc
        {
            get => _appliedInTimingUtc;
            set => SetAndRaiseCanSelect(ref _appliedInTimingUtc, value);
        }

        public bool Processing
        {
            get => _processing;
            set => SetAndRaiseCanSelect(ref _processing, value);
        }

        /// <summary>
        /// Returns false and leaves Selected alone when the value is unchanged; otherwise archiving
        /// clears Selected and unarchiving sets it, so archived rows are left out of
        /// ApplyPenalties.
        /// </summary>
        private bool SetArchived(ref bool oldValue, bool newValue, [CallerMemberName]string propertyName = null)
        {
            if (!SetAndRaiseCanSelect(ref oldValue, newValue, propertyName))
                return false;

            Selected = !newValue;

            return true;
        }

        /// <summary>
        /// Wraps Set so that CanSelect is announced only when the stored value really changed; the
        /// caller's property name flows through via CallerMemberName.
        /// </summary>
        private bool SetAndRaiseCanSelect<T>(ref T oldValue, T newValue, [CallerMemberName]string propertyName = null)
        {
            if (!Set(ref oldValue, newValue, propertyName))
                return false;
            NotifyOfPropertyChange(() => CanSelect);
            return true;
        }

        public string PenaltyText
        {
            get
            {
                // The flag takes precedence over the mapped type, whose id is 0 for a
                // disqualification from the event.
                if (DisqualifyFromEvent)
                    return "DSQ from event";
                // The PenaltyTypeInfo id is read as the PenaltyType enum; Points with PenaltyValue
                // 3 gives "-3 Pts", Grid with 5 gives "+5 Grid positions".
                switch ((PenaltyType)SelectedPenaltyType.Id)
                {
                    case PenaltyType.Position:
                        return $"+{PenaltyValue} Pos";
                    case PenaltyType.Points:
                        return $"-{PenaltyValue} Pts";
                    case PenaltyType.Laps:
                        return $"-{PenaltyValue} Laps";
                    case PenaltyType.Grid:
                        return $"+{PenaltyValue} Grid positions";
                    case PenaltyType.Best_Laps_Deleted:
                        // Singular wording for one lap: 1 gives "Best lap deleted", 2 gives "2
                        // Best laps deleted".
                        if (PenaltyValue == 1)
                            return "Best lap deleted";
                        return $"{PenaltyValue} Best laps deleted";
                    case PenaltyType.Pos_In_Class:
                        return $"+{PenaltyValue} Pos (in Class)";
                    case PenaltyType.EX:
                        return "EX";
                    case PenaltyType.Disqualify:
                        return "DSQ";
                    case PenaltyType.Seconds:
                        return $"+{PenaltyValue} Seconds";
                    default:
                        // Covers None and any id without a case, showing the service's name for
                        // the type.
                        return $"Unknown penalty ({SelectedPenaltyType.Name})";
                }
            }
        }
    }
}

/*
 * Presentation models for a race grid. RaceGridViewModel names a race and holds its
 * QualificationViewModel rows, each a read-only wrapper exposing one QualificationInfo's fields
 * for binding.
 */
using System.Collections.ObjectModel;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.GridWizard
{
    public class RaceGridViewModel
    {
        public RaceGridViewModel()
        {
            Grid = new ObservableCollection<QualificationViewModel>();
        }

        public string RaceName { get; set; }
        /// <summary>
        /// The setter is private, so callers fill this collection in place rather than replacing
        /// it, and bound views receive each change.
        /// </summary>
        public ObservableCollection<QualificationViewModel> Grid { get; private set; }
    }

    public class QualificationViewModel
    {
        private readonly QualificationInfo _qualificationInfo;

        public QualificationViewModel(QualificationInfo qualificationInfo)
        {
            _qualificationInfo = qualificationInfo;
        }

        public int Position => _qualificationInfo.Position;
        /// <summary>
        /// A position of zero or below shows as an empty string; only a positive one is formatted
        /// by ToPosition.
        /// </summary>
        public string FormattedPosition => Position > 0 ? Position.ToPosition() : string.Empty;

        public string CompetitorNumber => _qualificationInfo.CompetitorNumber;
        public string CompetitorName => _qualificationInfo.CompetitorName;
        public string CompetitorSubClassCode => _qualificationInfo.CompetitorSubClassCode;
        public string CompetitorClassCode => _qualificationInfo.CompetitorClassCode;
        public bool Removed => _qualificationInfo.Removed;

        public bool LateEntry => _qualificationInfo.IsLateEntry;

        public bool MissingRegistrationOrder => _qualificationInfo.MissingRegistrationOrder;
    }
}

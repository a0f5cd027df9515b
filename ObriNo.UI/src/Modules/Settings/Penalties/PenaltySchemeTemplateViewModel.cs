/*
 * Holds the bindable fields for one editable penalty template row and raises property-change
 * notifications through Set. A change made through the Sequence setter also pushes a Unit onto
 * SequenceChanged so that an owner can renumber the other rows. UpdateSequence with
 * notifySubscribers false changes the number without raising that event, so the owner can move
 * other rows without re-entering its own handler.
 */
using System;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;
using System.Reactive;
using System.Reactive.Subjects;

namespace ObriNo.UI.Modules.Settings.Penalties
{
    public class PenaltySchemeTemplateViewModel : NotifyObject
    {
        #region Bindable Properties

        private string _comment;
        private string _name;
        private PenaltyTypeInfo _penaltyType;
        private int _penaltyValue;
        private int _sequence;
        private EnumItemViewModel<PenaltySessionType> _selectedPenaltySessionType;

        #endregion

        #region Internal Properties

        /// <summary>
        /// Plain auto-property with no change notification; the scheme view model fills it from
        /// PenaltyTemplateId and writes it back to PenaltyTemplateId on save.
        /// </summary>
        public int PenaltyTypeId { get; set; }
        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public string Comment
        {
            get { return _comment; }
            set { Set(ref _comment, value); }
        }

        public int Sequence
        {
            get { return _sequence; }
            set { UpdateSequence(value, true); }
        }

        private Subject<Unit> _sequenceChanged = new Subject<Unit>();

        public void UpdateSequence(int newSequence, bool notifySubscribers)
        {
            // Setting the same value returns here, so neither SequenceChanged nor a
            // property-change notification fires.
            if (_sequence == newSequence)
                return;

            _sequence = newSequence;

            // The event fires before the property-change notification, so subscribers run while
            // bindings still show the old number.
            if (notifySubscribers)
                _sequenceChanged.OnNext(new Unit());

            NotifyOfPropertyChange(() => Sequence);
        }

        public PenaltyTypeInfo PenaltyType
        {
            get { return _penaltyType; }
            set
            {
                Set(ref _penaltyType, value);
                // PenaltyTypeDescription is computed from PenaltyType on each read, so it needs
                // its own notification whenever PenaltyType is set.
                NotifyOfPropertyChange(() => PenaltyTypeDescription);
            }
        }

        public string PenaltyTypeDescription => PenaltyType.Description();

        public int PenaltyValue
        {
            get { return _penaltyValue; }
            set { Set(ref _penaltyValue, value); }
        }

        public EnumItemViewModel<PenaltySessionType> SelectedPenaltySessionType
        {
            get { return _selectedPenaltySessionType; }
            set { Set(ref _selectedPenaltySessionType, value); }
        }

        /// <summary>
        /// Exposed only as IObservable so outside code can subscribe but cannot push values.
        /// </summary>
        public IObservable<Unit> SequenceChanged { get { return _sequenceChanged; } }

        #endregion

    }
}

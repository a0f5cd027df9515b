/*
 * Holds one editable flag point row of a track: its sequence, chosen flag point, flag point type
 * and timing sector. Every property write goes through SetAndNotify, which stores the value and
 * then hands this row to the owner's change callback. The Delete command passes the row to the
 * owner's delete action.
 */
using System;
using System.Runtime.CompilerServices;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Settings.Tracks
{
    public class TrackFlagPointViewModel : NotifyObject
    {
        private readonly Action<TrackFlagPointViewModel> _valueChanged;

        private int _sequence;
        private FlagPointInfo _selectedFlagPoint;
        private FlagPointType _flagPointType;
        private int _timingSector;

        public TrackFlagPointViewModel(int id, int sequence, FlagPointInfo flagPoint, FlagPointType flagPointType, int sector, Action<TrackFlagPointViewModel> valueChanged, Action<TrackFlagPointViewModel> delete)
        {
            // The callback must be set before the property assignments below, because each setter
            // invokes it; construction therefore raises it four times.
            _valueChanged = valueChanged;

            Delete = new RelayCommand(() => delete(this));

            Id = id;
            Sequence = sequence;
            SelectedFlagPoint = flagPoint;
            FlagPointType = flagPointType;
            TimingSector = sector;
        }

        public int Id { get; }

        public int Sequence
        {
            get { return _sequence; }
            set { this.SetAndNotify(ref _sequence, value); }
        }

        public FlagPointInfo SelectedFlagPoint
        {
            get { return _selectedFlagPoint; }
            set { this.SetAndNotify(ref _selectedFlagPoint, value); }
        }

        public FlagPointType FlagPointType
        {
            get { return _flagPointType; }
            set { this.SetAndNotify(ref _flagPointType, value); }
        }

        public int TimingSector
        {
            get { return _timingSector; }
            set { this.SetAndNotify(ref _timingSector, value); }
        }

        /// <summary>
        /// Calls _valueChanged after every assignment, whatever base.Set returns, so the owner is
        /// told even of writes that leave the value unchanged; the result of base.Set is passed
        /// back to the caller.
        /// </summary>
        private bool SetAndNotify<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            var val = base.Set(ref field, newValue, propertyName);
            _valueChanged(this);

            return val;
        }

        public RelayCommand Delete { get; }
    }
}

/*
 * Wraps one activation info object and edits its type and offsets in place, so any holder of that
 * same object sees the edits at once. One static list of choices, built from the enum without All,
 * backs the type picker for every instance. Picking a type writes it through and refreshes
 * ShowOffsets, and removal is passed to the owner's callback through the RemoveActivation command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Tv;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Edits one activation rule of a playlist item by writing straight into the wrapped activation
    /// object.
    /// </summary>
    public class TvPlayListItemActivationViewModel : NotifyObject
    {
        private readonly TvPlayListItemActivationInfo _activation;
        private readonly RelayCommand _removeActivation;
        private readonly Action<TvPlayListItemActivationViewModel> _remove;
        private SelectionItem<TvPlaylistItemActivationType> _selectedActivationType;


        /// <summary>
        /// Built once for the type and shared by all instances, so each picker binds to the same
        /// SelectionItem objects.
        /// </summary>
        private static readonly List<SelectionItem<TvPlaylistItemActivationType>> ActivationTypeList = BuildActivationTypes();

        private static List<SelectionItem<TvPlaylistItemActivationType>> BuildActivationTypes()
        {
            // Id is the enum's numeric value and Name comes from its Description extension; All is
            // left out of the choices.
            return Enum
                .GetValues(typeof(TvPlaylistItemActivationType))
                .Cast<TvPlaylistItemActivationType>()
                .Where(e => e != TvPlaylistItemActivationType.All)
                .Select(e => new SelectionItem<TvPlaylistItemActivationType>
                {
                    Id = (int) e, Item = e, Name = e.Description()
                })
                .ToList();
        }

        /// <summary>
        /// New activations default to Rank with both offsets zero.
        /// </summary>
        public TvPlayListItemActivationViewModel(Action<TvPlayListItemActivationViewModel> remove) : 
            this(new TvPlayListItemActivationInfo{Type = TvPlaylistItemActivationType.Rank, TimeOffset = 0, LapOffset = 0}, remove)
        {
            _remove = remove;
        }

        public TvPlayListItemActivationViewModel(TvPlayListItemActivationInfo activation, Action<TvPlayListItemActivationViewModel> remove)
        {
            _activation = activation;
            // The command only forwards this instance to the owner's callback, which decides
            // whether removal happens, e.g. refusing to drop the last activation.
            _removeActivation = new RelayCommand(Remove);
            _remove = remove;
            // An activation stored as All finds no match, so the selection becomes null and the
            // stored type is left as it was.
            SelectedActivationType = ActivationTypes.FirstOrDefault(t => t.Item == _activation.Type);
        }
   
        public IEnumerable<SelectionItem<TvPlaylistItemActivationType>> ActivationTypes => ActivationTypeList;

        public SelectionItem<TvPlaylistItemActivationType> SelectedActivationType
        {
            get { return _selectedActivationType; }
            set
            {
                Set(ref _selectedActivationType, value);
                // The type is written through at once; offsets stay in the object even when they
                // are hidden.
                if (value != null)
                    _activation.Type = value.Item;
                // ShowOffsets is computed from the selection, so it has to be raised by hand
                // whenever the selection changes.
                NotifyOfPropertyChange(nameof(ShowOffsets));
            }
        }

        /// <summary>
        /// Offsets are shown only for AfterDelay; any other type keeps whatever offsets were set
        /// earlier.
        /// </summary>
        public bool ShowOffsets => SelectedActivationType?.Item == TvPlaylistItemActivationType.AfterDelay;

        public int TimeOffset
        {
            get { return _activation.TimeOffset; }
            set
            {
                _activation.TimeOffset = value;
                // The value lives in the wrapped object rather than a backing field, so the change
                // is raised on every set, even when the value is unchanged.
                NotifyOfPropertyChange(nameof(TimeOffset));
            }
        }

        public int LapOffset
        {
            get { return _activation.LapOffset; }
            set
            {
                _activation.LapOffset = value;
                NotifyOfPropertyChange(nameof(LapOffset));
            }
        }

        /// <summary>
        /// Returns the same mutable instance, not a copy.
        /// </summary>
        public TvPlayListItemActivationInfo ToTvPlayListItemActivationInfo()
        {
            return _activation;
        }

        public ICommand RemoveActivation => _removeActivation;

        private void Remove()
        {
            _remove(this);
        }
    }
}

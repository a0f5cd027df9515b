/*
 * Holds the choices for assigning a track to a race class: the available classes and tracks, plus
 * the selected entry of each, all stored through the inherited Set helper.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using System.Collections.Generic;

namespace ObriNo.UI.Modules.Settings.Import {
    public class ClassTrackSettingsViewModel : NotifyObject {

        IEnumerable<RaceClassInfo> _classes;
        public IEnumerable<RaceClassInfo> Classes {
            get { return _classes; }
            set {
                Set(ref _classes, value);
            }
        }

        /// <summary>
        /// The two selections are separate fields. Setting one never resets or filters the other,
        /// and neither is checked for membership in its list.
        /// </summary>
        private RaceClassInfo _selectedClasse;
        public RaceClassInfo SelectedClasse {
            get { return _selectedClasse; }
            set {
                Set(ref _selectedClasse, value);
            }
        }

        /// <summary>
        /// The setter only runs when a new sequence is assigned, so changes made inside the
        /// existing sequence do not pass through Set.
        /// </summary>
        IEnumerable<TrackInfo> _tracks;
        public IEnumerable<TrackInfo> Tracks {
            get { return _tracks; }
            set {
                Set(ref _tracks, value);
            }
        }

        private TrackInfo _selectedTrack;
        public TrackInfo SelectedTrack {
            get { return _selectedTrack; }
            set {
                Set(ref _selectedTrack, value);
            }
        }

    }
}

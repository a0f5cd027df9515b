/*
 * Holds the editing state for a class duration settings screen: a list of race classes, the class
 * picked from it, and four duration values for practice, heats, B final and A final. Every setter
 * stores its value through the inherited Set helper, so a view binds straight to these properties.
 * The class does not copy or load durations itself when SelectedClasse changes.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using System.Collections.Generic;

namespace ObriNo.UI.Modules.Settings.Import {
    public class ClassDurationSettingsViewModel : NotifyObject {

        IEnumerable<RaceClassInfo> _classes;
        public IEnumerable<RaceClassInfo> Classes {
            get { return _classes; }
            set {
                Set(ref _classes, value);
            }
        }

        /// <summary>
        /// Not checked against Classes, so any value, including null, is stored as given.
        /// </summary>
        private RaceClassInfo _selectedClasse;
        public RaceClassInfo SelectedClasse {
            get { return _selectedClasse; }
            set {
                Set(ref _selectedClasse, value);
            }
        }

        /// <summary>
        /// Durations are kept as raw strings. Nothing here parses them, checks a range or converts
        /// units, so empty or non-numeric text is stored unchanged.
        /// </summary>
        string _practiceDuration;
        public string PracticeDuration {
            get { return _practiceDuration; }
            set {
                Set(ref _practiceDuration, value);
            }
        }

        string _heatDuration;
        public string HeatDuration {
            get { return _heatDuration; }
            set {
                Set(ref _heatDuration, value);
            }
        }


        string _bFinalDuration;
        public string BFinalDuration {
            get { return _bFinalDuration; }
            set {
                Set(ref _bFinalDuration, value);
            }
        }

        string _aFinalDuration;
        public string AFinalDuration {
            get { return _aFinalDuration; }
            set {
                Set(ref _aFinalDuration, value);
            }
        }

    }
}

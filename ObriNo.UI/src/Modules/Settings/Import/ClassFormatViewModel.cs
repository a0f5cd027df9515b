/*
 * Pairs a list of race classes with a list of race formats so a format can be chosen for a class.
 * ImportFormatViewModel is a plain option record, and ClassFormatViewModel holds both lists and
 * the current choice from each through the inherited Set helper.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using System.Collections.Generic;

namespace ObriNo.UI.Modules.Settings.Import {
    /// <summary>
    /// Plain auto-properties with no base class, so later changes to these values raise no
    /// notification from here.
    /// </summary>
    public class ImportFormatViewModel {
        public bool IsHeats { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }

        /// <summary>
        /// For example, IsHeats=false with TemplateName="X" gives "X". When IsHeats is true the
        /// result is "Heats" whatever TemplateName holds, and a null TemplateName otherwise yields
        /// null.
        /// </summary>
        public string Format {
            get {
                return IsHeats ? "Heats" : TemplateName;
            }
        }
    }

    public class ClassFormatViewModel : NotifyObject {
        IEnumerable<RaceClassInfo> _classes;
        RaceClassInfo _selectedRaceClasse;
        IEnumerable<ImportFormatViewModel> _formats;
        ImportFormatViewModel _selectedFormat;

        public IEnumerable<RaceClassInfo> Classes {
            get { return _classes; }
            set { Set(ref _classes, value); }
        }

        public IEnumerable<ImportFormatViewModel> Formats {
            get { return _formats; }
            set { Set(ref _formats, value); }
        }

        public RaceClassInfo SelectedRaceClasse {
            get { return _selectedRaceClasse; }
            set { Set(ref _selectedRaceClasse, value); }
        }

        /// <summary>
        /// Independent of SelectedRaceClasse, so changing the class leaves this choice as it was.
        /// </summary>
        public ImportFormatViewModel SelectedFormat {
            get { return _selectedFormat; }
            set { Set(ref _selectedFormat, value); }
        }
    }
}

/*
 * Runs the second and last step of importing an event. Each of the event's class groups gets a
 * format: the built-in heats format or a result-only template. Groups can be reordered, and
 * session durations are gathered per template and class code. Initialize must run first: it loads
 * templates from the timing service, builds a lookup of default session lists, and wraps each
 * class group. A format or heat-count change in a group calls UpdateSessionTypes, which rebuilds
 * the duration editors while keeping those already shown, and then runs the caller's validation
 * callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Serves as a wizard step that also reports errors through IDataErrorInfo. Edits go straight
    /// into the ImportEventDetailsInfo and RaceClassGroupInfo objects passed to Initialize, not
    /// into copies.
    /// </summary>
    public class ClubImportStep2ViewModel : NotifyObject, IStepViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Maps property names to validation functions for the step's indexer. BuildValidations
        /// fills it with no entries, so every lookup returns null.
        /// </summary>
        private readonly IDictionary<string, Func<string>> _validations;
        private ClassGroupViewModel _selectedClassGroup;
        /// <summary>
        /// Stays null until Initialize runs; the emergency-practice properties check it before they
        /// touch it.
        /// </summary>
        private ImportEventDetailsInfo _importEventInfo;
        /// <summary>
        /// Default session lists keyed by template id and class code. Template id -1 stands for the
        /// built-in heats format, and an empty class code means the entry applies to every class of
        /// that template.
        /// </summary>
        private readonly Dictionary<Tuple<int, string>, TemplateSessionInfo[]> _templateSessions = new Dictionary<Tuple<int, string>, TemplateSessionInfo[]>();

        public ClubImportStep2ViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            _validations = BuildValidations();
            ClassGroups = new BindableCollection<ClassGroupViewModel>();
            SessionTypeDurations = new BindableCollection<TemplateSessionsViewModel>();
        }

        public IObservableCollection<ClassGroupViewModel> ClassGroups { get; private set; }

        public IObservableCollection<ClassFormatViewModel> ClassFormats { get; private set; }

        public IObservableCollection<TemplateSessionsViewModel> SessionTypeDurations { get; private set; }

        public bool EnableNumberOfEmergencyPracticeSessions => _importEventInfo != null;

        public int NumberOfEmergencyPracticeSessions
        {
            // Before Initialize the getter returns 0 and the setter drops the value, but it still
            // raises the change notification.
            get { return _importEventInfo != null ? _importEventInfo.NumberOfEmergencyPracticeSessions : 0; }
            set
            {
                if (_importEventInfo != null) _importEventInfo.NumberOfEmergencyPracticeSessions = value;
                NotifyOfPropertyChange(() => NumberOfEmergencyPracticeSessions);
            }
        }

        /// <summary>
        /// Fills the step from the event being imported. validationCallback runs after each format
        /// or heat-count change, so the wizard can recheck IsValid.
        /// </summary>
        public async Task Initialize(ImportEventDetailsInfo evt, Action validationCallback)
        {
            _importEventInfo = evt;

            // Handed to every class group. Rebuilding the session types has to come before the
            // callback, because IsValid also checks the duration editors.
            var updateSelectedClassGroup = new Action(() =>
            {
                UpdateSessionTypes(validationCallback);
                validationCallback();
            });

            // Clearing first lets Initialize run again without leaving duplicate groups.
            ClassGroups.Clear();

            var formats = new List<ClassFormatViewModel>();
            // If this call fails, no formats are offered, so every group ends up without a format
            // and is invalid. The lookup is not cleared then and keeps any earlier entries.
            var templates = await _timingServiceClient.Templates.GetEventTemplates(false);

            if (templates.Success)
            {
                _templateSessions.Clear();

                if (templates.ImportDefaults != null) {
                    // Builds the heats format's default list under key (-1, ""): a practice, a
                    // heat and, unless the finals grid type is None, the finals.
                    var hd = templates.ImportDefaults.HeatSettings;
                    var hsl = new List<TemplateSessionInfo> {
                        new TemplateSessionInfo { SessionTypeId = (int)SessionType.Practice, SessionTypeCode = "PR", SessionTypeName = "Practice", SessionName = "Practice", GroupName = "Practice", Duration = hd.PracticeDuration },
                        new TemplateSessionInfo { SessionTypeId = (int)SessionType.Heat, SessionTypeCode = "H", SessionTypeName = "Heat", SessionName = "Heat", GroupName = "Heats", Duration = hd.HeatDuration },
                    };
                    if (hd.FinalsGridType != (int)FinalsGridType.None)
                    {
                        // A C or B final is added only when its threshold is positive, and the
                        // threshold becomes its MinCompetitors. The main final has no
                        // MinCompetitors, so the filter in UpdateSessionTypes always keeps it.
                        if (hd.CFinalThreshold > 0) {
                            hsl.Add(new TemplateSessionInfo { SessionTypeId = (int)SessionType.Final, SessionTypeCode = "F", SessionTypeName = "CFinal", SessionName = "C Final", GroupName = "Finals", Duration = hd.CFinalDuration, MinCompetitors = hd.CFinalThreshold });
                        }
                        if (hd.BFinalThreshold > 0) {
                            hsl.Add(new TemplateSessionInfo { SessionTypeId = (int)SessionType.Final, SessionTypeCode = "F", SessionTypeName = "BFinal", SessionName = "B Final", GroupName = "Finals", Duration = hd.BFinalDuration, MinCompetitors = hd.BFinalThreshold });
                        }
                        hsl.Add(new TemplateSessionInfo { SessionTypeId = (int)SessionType.Final, SessionTypeCode = "F", SessionTypeName = "Final", SessionName = "Final", GroupName = "Finals", Duration = hd.FinalDuration });
                    }
                    _templateSessions[Tuple.Create(-1, string.Empty)] = hsl.ToArray();

                    // Each class override gets its own list under (-1, class code). Only its
                    // practice and heat durations come from the override value; the finals entries
                    // are built from the default settings, as above.
                    foreach (var hdo in templates.ImportDefaults.HeatSettings.ClassOverrides) {
                        var hsol = new List<TemplateSessionInfo> {
                            new TemplateSessionInfo { SessionTypeId = (int)SessionType.Practice, SessionTypeCode = "PR", SessionTypeName = "Practice", SessionName = "Practice", GroupName = "Practice", Duration = hdo.Value.PracticeDuration },
                            new TemplateSessionInfo { SessionTypeId = (int)SessionType.Heat, SessionTypeCode = "H", SessionTypeName = "Heat", SessionName = "Heat", GroupName = "Heats", Duration = hdo.Value.HeatDuration },
                        };
                        if (hd.FinalsGridType != (int)FinalsGridType.None)
                        {
                            if (hd.CFinalThreshold > 0) {
                                hsol.Add(new TemplateSessionInfo { SessionTypeId = (int)SessionType.Final, SessionTypeCode = "F", SessionTypeName = "CFinal", SessionName = "C Final", GroupName = "Finals", Duration = hd.CFinalDuration, MinCompetitors = hd.CFinalThreshold });
                            }
                            if (hd.BFinalThreshold > 0) {
                                hsol.Add(new TemplateSessionInfo { SessionTypeId = (int)SessionType.Final, SessionTypeCode = "F", SessionTypeName = "BFinal", SessionName = "B Final", GroupName = "Finals", Duration = hd.BFinalDuration, MinCompetitors = hd.BFinalThreshold });
                            }
                            hsol.Add(new TemplateSessionInfo { SessionTypeId = (int)SessionType.Final, SessionTypeCode = "F", SessionTypeName = "Final", SessionName = "Final", GroupName = "Finals", Duration = hd.FinalDuration });
                        }
                        _templateSessions[Tuple.Create(-1, hdo.Key)] = hsol.ToArray();
                    }
                }

                // Templates with no session settings get no entry, so classes using them get no
                // duration editor.
                foreach (var evType in templates.Templates.Where(x => x.SessionSettings.Any()))
                {
                    _templateSessions[Tuple.Create(evType.Id, string.Empty)] = evType.SessionSettings;
                }

                // All groups receive the same list. The Heats option carries template id -1 so
                // that it matches the lookup keys built above.
                formats.Add(new ClassFormatViewModel(ClassGroupFormatInfo.Heats, -1, "Heats"));
                formats.AddRange(templates.Templates.Where(t => t.EventType == EventType.ResultOnly).Select(t => new ClassFormatViewModel(ClassGroupFormatInfo.Additional, t.Id, t.Name)));
            }

            int i = 0;
            // Removed groups are skipped, and the rest are renumbered 0, 1, 2… in their current
            // order. The new numbers are written into the import info. MoveUp and MoveDown rely on
            // these consecutive numbers when they shift a Sequence by one.
            foreach (var cg in evt.ClassGroups.Where(x => !x.Removed).OrderBy(x => x.Sequence).ToList())
            {
                cg.Sequence = i++;
                // The group constructor picks a format, which can fire updateSelectedClassGroup
                // before the group is added to ClassGroups.
                ClassGroups.Add(new ClassGroupViewModel(cg, formats, updateSelectedClassGroup));
            }

            NotifyOfPropertyChange(() => NumberOfEmergencyPracticeSessions);
            NotifyOfPropertyChange(() => EnableNumberOfEmergencyPracticeSessions);

            // Final rebuild once every group is present. The validation callback is not invoked
            // here.
            UpdateSessionTypes(validationCallback);
        }

        /// <summary>
        /// Rebuilds SessionTypeDurations with one editor set per template and class code in use.
        /// Editors from the previous build are reused, so durations the user typed survive a format
        /// change.
        /// </summary>
        private void UpdateSessionTypes(Action validationCallback)
        {
            // Creates one entry per class code and format. Codes come from the comma-split
            // FormattedClassCodes with empty parts dropped, and a duplicated key takes the largest
            // competitor count. Example: group "A,B" on Heats with 12 competitors and group "B" on
            // Heats with 15 give (-1,"A") with 12 and (-1,"B") with 15.
            var groups = ClassGroups
                    .Where(x => x.SelectedClassFormat != null)
                    .Select(x => new { classes = x.FormattedClassCodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), cf = x.SelectedClassFormat, comps = x.NumberOfCompetitors })
                    .SelectMany(x => x.classes, (x, cc) => new { key = Tuple.Create(x.cf.TemplateId, cc), cf = x.cf, comps = x.comps })
                    .GroupBy(x => x.key)
                    .Select(x => new { key = x.Key, cf = x.First().cf, comps = x.Max(c => c.comps) });

            // The previous keys are unique, because the last build stored each key in a
            // dictionary.
            var previousDurations = SessionTypeDurations.ToDictionary(x => Tuple.Create(x.TemplateId, x.ClassCode));
            var newDurations = new Dictionary<Tuple<int, string>, TemplateSessionsViewModel>();

            SessionTypeDurations.Clear();
            foreach (var t in groups) {
                var k = t.key;
                if (previousDurations.TryGetValue(k, out var p))
                {
                    newDurations[k] = p;
                }
                else
                {
                    // A class-specific entry exists only for the Heats format (template id -1)
                    // when the import defaults carry a class override. Here sessions whose
                    // MinCompetitors is above the class's competitor count are dropped, so a C or
                    // B final only appears when the class is large enough. Example:
                    // CFinalThreshold 10 and 14 competitors keeps the C final.
                    if (_templateSessions.TryGetValue(k, out var sts) && sts.Any()) {
                        // Drop example: MinCompetitors 10 with 8 competitors fails 10 <= 8, so
                        // that final is left out. A null MinCompetitors compares the count with
                        // itself, so the session is always kept.
                        p = new TemplateSessionsViewModel {
                            TemplateId = k.Item1,
                            ClassCode = k.Item2,
                            TemplateName = t.cf.Name,
                            Sessions = sts.Where(s => (s.MinCompetitors ?? t.comps) <= t.comps).Select(x => new TemplateSessionDurationViewModel { SessionTypeId = x.SessionTypeId, SessionTypeCode = x.SessionTypeCode, SessionTypeName = x.SessionTypeName, SessionName = x.SessionName, GroupName = x.GroupName, Duration = x.Duration, DurationChanged = validationCallback }).ToArray()
                        };
                        newDurations[k] = p;
                    }
                    else
                    {
                        // Falls back to the template-wide key. Every class of the template without
                        // its own entry shares this one editor set, and MinCompetitors is not
                        // applied to it. If no template-wide entry exists either, the class gets
                        // no duration editor.
                        k = Tuple.Create(t.key.Item1, string.Empty);
                        if (previousDurations.TryGetValue(k, out p))
                        {
                            newDurations[k] = p;
                        }
                        else
                        {
                            if (_templateSessions.TryGetValue(k, out sts) && sts.Any()) {
                                p = new TemplateSessionsViewModel {
                                    TemplateId = k.Item1,
                                    ClassCode = k.Item2,
                                    TemplateName = t.cf.Name,
                                    Sessions = sts.Select(x => new TemplateSessionDurationViewModel { SessionTypeId = x.SessionTypeId, SessionTypeCode = x.SessionTypeCode, SessionTypeName = x.SessionTypeName, SessionName = x.SessionName, GroupName = x.GroupName, Duration = x.Duration, DurationChanged = validationCallback }).ToArray()
                                };
                                newDurations[k] = p;
                            }
                        }
                    }
                }
            }

            // Editors that no current group needs are dropped here, along with whatever durations
            // were typed into them.
            SessionTypeDurations.AddRange(newDurations.Values);
        }

        /// <summary>
        /// Move availability depends on the selection, so both Can properties are re-announced.
        /// </summary>
        public ClassGroupViewModel SelectedClassGroup
        {
            get { return _selectedClassGroup; }
            set
            {
                Set(ref _selectedClassGroup, value, () => SelectedClassGroup);
                NotifyOfPropertyChange(() => CanMoveUp);
                NotifyOfPropertyChange(() => CanMoveDown);
            }
        }

        /// <summary>
        /// Swaps the selected group with the one above it, both in the list and in Sequence.
        /// Example: with sequences 0,1,2, moving the group at 2 up gives the former 1 the value 2
        /// and the moved group the value 1. At index 0, or when nothing is found (-1), nothing
        /// changes.
        /// </summary>
        public void MoveUp()
        {
            var index = ClassGroups.IndexOf(SelectedClassGroup);
            if (index > 0)
            {
                var up = ClassGroups[index - 1];
                var down = SelectedClassGroup;
                ClassGroups[index] = up;
                ClassGroups[index - 1] = down;
                up.Sequence = up.Sequence + 1;
                down.Sequence = down.Sequence - 1;
                SelectedClassGroup = down;
            }
        }

        /// <summary>
        /// Only checks that a group is selected. MoveUp itself skips the first position.
        /// </summary>
        public bool CanMoveUp
        {
            get { return SelectedClassGroup != null; }
        }

        public void MoveDown()
        {
            var index = ClassGroups.IndexOf(SelectedClassGroup);
            // Skips both a missing selection and the last position.
            if (index >= 0 && index < ClassGroups.Count - 1)
            {
                var up = ClassGroups[index + 1];
                var down = SelectedClassGroup;
                ClassGroups[index] = up;
                ClassGroups[index + 1] = down;
                up.Sequence = up.Sequence - 1;
                down.Sequence = down.Sequence + 1;
                SelectedClassGroup = down;
            }
        }

        public bool CanMoveDown
        {
            get { return SelectedClassGroup != null; }
        }

        /// <summary>
        /// A duration left blank counts as valid. The check covers only the editors currently
        /// shown.
        /// </summary>
        public bool IsValid
        {
            get { return ClassGroups.All(x => x.IsValid) && SessionTypeDurations.All(x => x.Sessions.All(y => y.IsDurationValid)); }
        }

        public bool IsFirstStep => false;

        public bool IsLastStep => true;

        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
            };
        }

        public string this[string columnName]
        {
            get
            {
                // Names without an entry in the map yield null, meaning no error.
                if (!_validations.TryGetValue(columnName, out var validation)) return null;

                return validation();
            }
        }

        public string Error { get; private set; }

        /// <summary>
        /// Returns the entered durations keyed by template id and class code, where an empty code
        /// means template-wide. Blank durations are omitted, so an entry may hold an empty array.
        /// Durations that parse are returned in SessionDuration's EditValue form.
        /// </summary>
        public Dictionary<Tuple<int, string>, TemplateSessionDurationInfo[]> GetTemplateSessionDurations()
        {
            return SessionTypeDurations
                .Select(x => new
                {
                    TemplateId = x.TemplateId,
                    ClassCode = x.ClassCode,
                    Sessions = x.Sessions.Where(s => !string.IsNullOrWhiteSpace(s.Duration)).Select(s => new TemplateSessionDurationInfo { SessionName = s.SessionName, Duration = s.Duration }).ToArray()
                })
                .ToDictionary(x => Tuple.Create(x.TemplateId, x.ClassCode), x => x.Sessions);
        }

        /// <summary>
        /// Wraps one class group for editing. Changes are written back to the wrapped
        /// RaceClassGroupInfo, and format or heat-count changes call the owner's formatChanged
        /// action.
        /// </summary>
        public class ClassGroupViewModel : NotifyObject, IDataErrorInfo
        {
            private readonly RaceClassGroupInfo _raceClassGroup;
            private readonly Action _formatChanged;
            private ClassFormatViewModel _selectedClassFormat;

            public ClassGroupViewModel(RaceClassGroupInfo raceClassGroup, List<ClassFormatViewModel> formats, Action formatChanged)
            {
                _raceClassGroup = raceClassGroup;
                _formatChanged = formatChanged;
                ClassFormats = new BindableCollection<ClassFormatViewModel>(formats);
                // A group whose format is Heats matches the Heats option. Otherwise the option
                // whose TemplateId equals the group's Template is chosen. With no match the
                // selection stays null, the callback does not fire, and the group is invalid.
                SelectedClassFormat = ClassFormats.FirstOrDefault(f => raceClassGroup.Format == ClassGroupFormatInfo.Heats && f.Format == ClassGroupFormatInfo.Heats || f.TemplateId == raceClassGroup.Template);
            }

            public string ClassCodes => _raceClassGroup.ClassCodes;

            public string FormattedClassCodes => _raceClassGroup.FormattedClassCodes;

            /// <summary>
            /// True when the group bundles more than one class.
            /// </summary>
            public bool IsGrouped => _raceClassGroup.ClassGrouping.Length > 1;

            public int NumberOfCompetitors => _raceClassGroup.NumberOfCompetitors;

            public int Sequence
            {
                get { return _raceClassGroup.Sequence; }
                set
                {
                    _raceClassGroup.Sequence = value;
                    NotifyOfPropertyChange(() => Sequence);
                }
            }

            public string Name
            {
                get { return _raceClassGroup.Name; }
                set
                {
                    _raceClassGroup.Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }

            public IObservableCollection<ClassFormatViewModel> ClassFormats { get; private set; }

            public ClassFormatViewModel SelectedClassFormat
            {
                get { return _selectedClassFormat; }
                set
                {
                    // A null selection writes nothing back and does not trigger a rebuild.
                    Set(ref _selectedClassFormat, value, () => SelectedClassFormat);
                    if (value != null)
                    {
                        _raceClassGroup.Format = value.Format;
                        _raceClassGroup.Template = value.TemplateId;
                        _formatChanged();
                    }
                    // NubmerOfHeats validation depends on the format, so it is re-announced.
                    NotifyOfPropertyChange(() => NubmerOfHeats);
                }
            }

            public int NubmerOfHeats
            {
                get { return _raceClassGroup.NubmerOfHeats; }
                set
                {
                    _raceClassGroup.NubmerOfHeats = value;
                    NotifyOfPropertyChange(() => NubmerOfHeats);
                    // Triggers a rebuild and revalidation through the owner's callback.
                    _formatChanged();
                }
            }

            public bool IsValid
            {
                get
                {
                    // Only the heats format needs a positive heat count; template formats are
                    // valid once selected.
                    return SelectedClassFormat != null && (SelectedClassFormat.Format != ClassGroupFormatInfo.Heats || NubmerOfHeats > 0);
                }
            }

            public string this[string columnName]
            {
                get
                {
                    if (columnName == "SelectedClassFormat" && SelectedClassFormat == null) return "Please select class format";
                    if (columnName == "NubmerOfHeats" && NubmerOfHeats < 1 && SelectedClassFormat != null && SelectedClassFormat.Format == ClassGroupFormatInfo.Heats) return "Please enter number of heats";

                    return null;
                }
            }

            public string Error { get; private set; }
        }

        /// <summary>
        /// Holds one editable set of sessions for a template and class code; an empty ClassCode
        /// means template-wide.
        /// </summary>
        public class TemplateSessionsViewModel : NotifyObject
        {
            public int TemplateId { get; set; }
            public string ClassCode { get; set; }
            public string TemplateName { get; set; }
            public TemplateSessionDurationViewModel[] Sessions { get; set; }
        }

        /// <summary>
        /// Holds one editable session duration. DurationChanged is the step's validation callback.
        /// </summary>
        public class TemplateSessionDurationViewModel : NotifyObject, IDataErrorInfo
        {
            private string _duration;

            public int SessionTypeId { get; set; }
            public string SessionTypeCode { get; set; }
            public string SessionTypeName { get; set; }
            public string SessionName { get; set; }
            public string GroupName { get; set; }
            public Action DurationChanged { get; set; }

            public string Duration
            {
                // Text that parses is shown as its EditValue. Text that does not parse is returned
                // unchanged, so the user can still see and correct it.
                get => SessionDuration.TryParse(_duration, out var sessionDuration) ? sessionDuration.EditValue : _duration;
                set
                {
                    // Stores the raw text, then notifies the step so it can recheck validity.
                    Set(ref _duration, value, () => Duration);
                    DurationChanged?.Invoke();
                }
            }

            /// <summary>
            /// Empty or whitespace-only text is accepted; any other text must parse as a
            /// SessionDuration.
            /// </summary>
            public bool IsDurationValid => string.IsNullOrWhiteSpace(Duration) || SessionDuration.TryParse(Duration, out _);

            public string this[string columnName]
            {
                get
                {
                    if (columnName == "Duration" && !IsDurationValid) return "Duration not valid";

                    return null;
                }
            }

            public string Error { get; set; }
        }
    }
}

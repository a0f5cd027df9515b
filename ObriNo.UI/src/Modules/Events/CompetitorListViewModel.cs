/*
 * Holds one competitor's row in an event's competitor list and defines how such rows are ordered.
 * Most properties only store a value and notify bindings. Selected and Transponder also push
 * changes back through the two save delegates given at construction: Selected saves at once on a
 * background task, and Transponder saves after a 750 ms debounce. For 5 seconds after a
 * Transponder edit, incoming PersonalTransponder and HireTransponder values are ignored, so the
 * typed value is not overwritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using ObriNo.Core.Comparers;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Non-generic comparer, so it accepts any objects. Anything that isn't a
    /// CompetitorListViewModel, including null, becomes null through the as casts and sorts after
    /// every real row; two such values compare equal.
    /// </summary>
    public class CompetitorListViewModelSort : IComparer
    {
        private static readonly NumberComparer _numberComparer = new NumberComparer();
        public int Compare(object x, object y)
        {
            var a = x as CompetitorListViewModel;
            var b = y as CompetitorListViewModel;
            if (a == null && b == null) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            // Number decides first, and the name breaks only a NumberComparer tie, by ordinal
            // comparison ignoring case, so "smith" and "Smith" tie.
            var numberCompareResult = _numberComparer.Compare(a.Number, b.Number);
            if (numberCompareResult != 0) return numberCompareResult;
            return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class CompetitorListViewModel : NotifyObject
    {
        private bool _selected;
        private string _classCode;
        private string _number;
        private string _name;
        private string _subClass;
        private bool _isNovice;

        private bool _transponderError;

        private bool _isDuplicateTx;

        private int _personalTransponder;

        private int _hireTransponder;

        private readonly Func<CompetitorListViewModel, Task> _saveTxAction;

        private readonly Func<CompetitorListViewModel, Task> _saveAction;

        private DateTime? _txLastEdit;
        private string _groupCode;

        private string _resultsNickname;

        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        public CompetitorListViewModel(Func<CompetitorListViewModel, Task> saveAction, Func<CompetitorListViewModel, Task> saveTxAction)
        {
            _saveTxAction = saveTxAction;
            _saveAction = saveAction;
        }

        public int CompetitorId { get; set; }

        public int EventCompetitorId { get; set; }

        public string ExternalId { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                Set(ref _selected, value);

                // Runs on every assignment, even one that leaves the value unchanged, as a
                // thread-pool task that is not awaited.
                Task.Run(() => _saveAction(this));
            }
        }

        /// <summary>
        /// Changes the selection and notifies bindings without calling _saveAction, so setting the
        /// flag here triggers no save.
        /// </summary>
        public void SetSelected(bool selected)
        {
            _selected = selected;
            NotifyOfPropertyChange(nameof(Selected));
        }

        public string ClassCode
        {
            get => _classCode;
            set => Set(ref _classCode, value);
        }

        public string Number
        {
            get => _number;
            set => Set(ref _number, value);
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string ResultsNickname
        {
            get => _resultsNickname;
            set => Set(ref _resultsNickname, value);
        }

        public string SubClass
        {
            get => _subClass;
            set
            {
                Set(ref _subClass, value);
                NotifyOfPropertyChange(nameof(FormattedSubClass));
            }
        }

        public string GroupCode
        {
            get => _groupCode;
            set => Set(ref _groupCode, value);
        }

        public bool IsNovice
        {
            get => _isNovice;
            set
            {
                Set(ref _isNovice, value);
                NotifyOfPropertyChange(nameof(FormattedSubClass));
            }
        }

        /// <summary>
        /// Derived value, notified by the SubClass and IsNovice setters. Traced: SubClass "B" gives
        /// "B- N" with IsNovice true and "B-" with false; a null or whitespace SubClass gives "N"
        /// or an empty string.
        /// </summary>
        public string FormattedSubClass
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SubClass))
                {
                    return $"{SubClass}-{(IsNovice ? " N" : "")}";
                }
                return IsNovice ? "N" : "";
            }
        }

        public bool TransponderError
        {
            get => _transponderError;
            set => Set(ref _transponderError, value);
        }

        public bool IsDuplicateTx
        {
            get => _isDuplicateTx;
            set => Set(ref _isDuplicateTx, value);
        }

        public int PersonalTransponder
        {
            get => _personalTransponder;
            set
            {
                // Drops the assignment while the last Transponder edit is under 5 seconds old: an
                // edit 3 seconds ago blocks it, one 6 seconds ago lets it through. With no
                // recorded edit, every value is taken.
                if (_txLastEdit.HasValue && !(_txLastEdit < DateTime.UtcNow.AddSeconds(-5)))
                {
                    return;
                }
                Set(ref _personalTransponder, value);
                NotifyOfPropertyChange(nameof(Transponder));
            }
        }

        public int HireTransponder
        {
            get => _hireTransponder;
            set
            {
                if (_txLastEdit.HasValue && !(_txLastEdit < DateTime.UtcNow.AddSeconds(-5)))
                {
                    return;
                }
                Set(ref _hireTransponder, value);
                NotifyOfPropertyChange(nameof(Transponder));
            }
        }

        public int Transponder
        {
            // Hire number wins when positive: hire 0 and personal 123 gives 123, while hire 45
            // gives 45.
            get => HireTransponder > 0 ? HireTransponder : PersonalTransponder;
            set
            {
                // Writes the field directly, bypassing the HireTransponder setter, whose 5-second
                // guard would block quick repeated edits. A value of 0 makes the getter fall back
                // to PersonalTransponder.
                _hireTransponder = value;

                NotifyOfPropertyChange(nameof(Transponder));

                _txLastEdit = DateTime.UtcNow;

                // Each edit restarts a 750 ms countdown, so typing several digits quickly produces
                // one save after the last digit.
                Delay("Transponder", 750, () =>
                {
                    _ = _saveTxAction(this);
                });
            }
        }

        /// <summary>
        /// Keeps one one-shot timer per key, created on first use, and Stop then Start restarts its
        /// countdown. The handler is the action from the first call for a key; later calls only
        /// reset the timer. The handler runs on a timer thread, not on the caller's thread.
        /// </summary>
        private void Delay(string key, double delay, Action action)
        {
            if (!_timers.TryGetValue(key, out Timer updateTimer))
            {
                updateTimer = new Timer(delay) { AutoReset = false };
                updateTimer.Elapsed += (sender, args) => { action(); };

                _timers[key] = updateTimer;
            }

            updateTimer.Stop();
            updateTimer.Start();
        }
    }
}

/*
 * Holds the editable code, name and optional minimum competitor threshold of one competitor group
 * template. It reports code and name edits to its owner through the callback passed to the
 * constructor. Those edits go through the inherited Set, and the callback fires only when Set
 * returns true. Threshold edits never reach the callback.
 */
using System;
using System.Windows.Controls;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Templates
{
    public class CompetitorGroupTemplateViewModel : NotifyObject
    {
        /// <summary>
        /// May be null: the null-conditional invokes below then skip notification.
        /// </summary>
        private readonly Action _valueChanged;
        private string _code;
        private string _name;
        /// <summary>
        /// Null means no threshold has been entered; the constructor resets it to null explicitly.
        /// </summary>
        private int? _minCompetitorThreshold;
        public CompetitorGroupTemplateViewModel(Action valueChanged)
        {
            _valueChanged = valueChanged;
            _code = "";
            _name = "";
            _minCompetitorThreshold = null;
        }

        public string Code
        {
            get => _code;
            set
            {
                // Assigning the current value again makes Set return false, so the owner is not
                // called.
                if (Set(ref _code, value))
                {
                    _valueChanged?.Invoke();
                }
            }
        } 

        public string Name
        {
            get => _name;
            set
            {
                if (Set(ref _name, value))
                {
                    _valueChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Unlike Code and Name, changes here do not invoke _valueChanged.
        /// </summary>
        public int? MinCompetitorThreshold
        {
            get => _minCompetitorThreshold;
            set => Set(ref _minCompetitorThreshold, value);
        }
    }
}

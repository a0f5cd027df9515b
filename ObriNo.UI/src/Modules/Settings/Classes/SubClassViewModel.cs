/*
 * Holds one editable sub-class row: a code and two colours stored as strings. Its Color?
 * properties convert to and from those strings for colour pickers. A row built with a callback
 * reports each code assignment to its owner.
 */
using System;
using System.Windows.Media;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Extensions;

namespace ObriNo.UI.Modules.Settings.Classes
{
    public class SubClassViewModel : NotifyObject
    {
        /// <summary>
        /// Null when the row is built with the parameterless constructor, so code changes then
        /// notify no one.
        /// </summary>
        readonly Action<SubClassViewModel> _subClassChanged;

        public SubClassViewModel() { }

        public SubClassViewModel(Action<SubClassViewModel> subClassChanged)
        {
            _subClassChanged = subClassChanged;
        }

        private string _code;
        public string Code
        {
            get => _code;
            set
            {
                Set(ref _code, value);
                NotifyOfPropertyChange(nameof(HasCode));
                // Invoked after every assignment, whether or not the value changed.
                _subClassChanged?.Invoke(this);
            }
        }

        public bool HasCode => !string.IsNullOrWhiteSpace(Code);

        private string _numberBgColour;
        public string NumberBgColour
        {
            get => _numberBgColour;
            set
            {
                Set(ref _numberBgColour, value);
                NotifyOfPropertyChange(nameof(BackgroundColour));
            }
        }

        public Color? BackgroundColour
        {
            get => NumberBgColour.ToColor();
            set
            {
                // Writes the field directly rather than through Set, then raises both names so
                // bindings to the string and to the colour refresh.
                _numberBgColour = value.ToHtmlString();
                NotifyOfPropertyChange(nameof(NumberBgColour));
                NotifyOfPropertyChange(nameof(BackgroundColour));
            }
        }

        private string _numberFgColour;
        public string NumberFgColour
        {
            get => _numberFgColour;
            set
            {
                Set(ref _numberFgColour, value);
                NotifyOfPropertyChange(nameof(ForegroundColour));
            }
        }

        public Color? ForegroundColour
        {
            get => NumberFgColour.ToColor();
            set
            {
                _numberFgColour = value.ToHtmlString();
                NotifyOfPropertyChange(nameof(NumberFgColour));
                NotifyOfPropertyChange(nameof(ForegroundColour));
            }
        }
    }
}

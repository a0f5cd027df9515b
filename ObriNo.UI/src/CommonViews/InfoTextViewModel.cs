/*
 * Holds a single bindable text value that notifies the view when it changes.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews
{
    public class InfoTextViewModel : NotifyObject
    {
        private string _text;

        public string Text
        {
            get => _text;
            set => Set(ref _text, value);

        }
    }
}

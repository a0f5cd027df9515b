/*
 * Holds one race class row for binding: its code, name, archived flag, number plate background and
 * text colours, and whether the row is selected. Every property except RaceClassId is written
 * through Set from NotifyObject. The parent screen fills it from service data.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Classes
{
    public class ClassViewModel : NotifyObject
    {
        private bool _itemSelected;
        private string _className;
        private string _code;
        private bool _isArchived;
        private string _numberPlateColour;
        private string _numberPlateTextColour;

        /// <summary>
        /// This is a plain auto-property that does not go through Set.
        /// </summary>
        public int RaceClassId {get; set; }

        public string Code
        {
            get { return _code; }
            set
            {
                Set(ref _code, value);
            }
        }

        public string ClassName
        {
            get { return _className; }
            set
            {
                Set(ref _className, value);
            }
        }

        public string NumberPlateColour
        {
            get { return _numberPlateColour; }
            set
            {
                Set(ref _numberPlateColour, value);
            }
        }

        public string NumberPlateTextColour
        {
            get { return _numberPlateTextColour; }
            set { Set(ref _numberPlateTextColour, value); }
        }
        public bool IsArchived
        {
            get { return _isArchived; }
            set
            {
                Set(ref _isArchived, value);
            }
        }

        /// <summary>
        /// Driven by the parent's SelectedClasse setter: true for the new selection, false for the
        /// previous one.
        /// </summary>
        public bool ItemSelected
        {
            get { return _itemSelected; }
            set
            {
                Set(ref _itemSelected, value);
            }
        }

    }
}

/*
 * Holds one editable score row, the points for a single finishing position. It validates its text
 * with the same rule as the scheme's other points fields.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Points
{
    public class ScoreViewModel : NotifyObject, IDataErrorInfo
    {
        private string _points;

        public int Position { get; set; }

        public string Points
        {
            get => _points;
            set
            {
                Set(ref _points, value, nameof(Points));
                // Runs after the value is stored, so the owner's CanSave re-check sees the new
                // text.
                ValueChanged?.Invoke();
            }
        }

        /// <summary>
        /// The value last loaded from the service. The owner compares it with Points to detect
        /// changes.
        /// </summary>
        public string OriginalPoints { get; set; }

        public Action ValueChanged { get; set; }

        /// <summary>
        /// The same rule as the details screen: blank, a number, or a bracketed formula.
        /// </summary>
        public bool IsValid => PointDetailsViewModel.IsValid(Points);

        public string this[string columnName]
        {
            get
            {
                if (columnName == "Points" && !IsValid)
                    return "Please enter either a number or a valid formula";

                return null;
            }
        }

        public string Error => null;
    }
}

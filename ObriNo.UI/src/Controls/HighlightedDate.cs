using System;

namespace ObriNo.UI.Controls
{
    /// <summary>
    /// A date to mark in a date picker, with a description for its tooltip.
    /// </summary>
    public class HighlightedDate
    {
        public HighlightedDate(DateTime date, string description)
        {
            Date = date;
            Description = description;
        }

        public DateTime Date { get; }

        public string Description { get; }
    }
}

/*
 * Holds one session read from a booking import: its classes, number, name, ordered competitors,
 * session type, points scheme and duration text. It also carries property-change and data-error
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RaceManagement.Core.BookingIntegration
{
    public class SessionMap : INotifyPropertyChanged, IDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Key { get; set; }

        public IEnumerable<string> Classes { get; set; }

        /// <summary>
        /// Sorts the class names ordinally and joins them with colons inside brackets, so the same
        /// set always yields the same key. For example, {"B","A"} gives "[A:B]" and an empty set
        /// gives "[]". A null Classes makes OrderBy throw.
        /// </summary>
        public string ClassKey
        {
            get
            {
                return $"[{string.Join(":", this.Classes.OrderBy(x => x))}]";
            }
        }

        public int Number { get; set; }
        public string Name { get; set; }

        public IList<SessionCompetitor> Competitors { get; set; }

        /// <summary>
        /// Reads Count on each access, so Competitors must be set before it is used.
        /// </summary>
        public int CompetitorCount => this.Competitors.Count;

        /// <summary>
        /// Gets or sets the session type
        /// </summary>
        public Model.SessionTypes.SessionTypeBase Type { get; set; }

        /// <summary>
        /// Gets or sets the points scheme
        /// </summary>
        public Model.PointsSchemeBase PointsScheme { get; set; }

        /// <summary>
        /// Gets or sets the duration
        /// </summary>
        public string Duration { get; set; }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The local copy means a handler removed after the null check is never invoked as
            // null.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns null for every column, so no per-column validation error is ever reported.
        /// </summary>
        public string this[string columnName] => null;

        public string Error { get; private set; }
    }
}

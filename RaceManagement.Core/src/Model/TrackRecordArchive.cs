/*
 * Entity storing a lap time for a track and race class (with an optional subclass), the competitor
 * who set it and when, and the time it was archived.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    using System;

    public class TrackRecordArchive : IEntity
    {
        private string _subClass;

        public virtual int Id { get; set; }

        public virtual Track Track { get; set; }

        public virtual RaceClass Class { get; set; }

        /// <summary>
        /// Whitespace-only values become null as well, so a stored subclass is either null or
        /// contains visible text.
        /// </summary>
        public virtual string SubClass
        {
            get { return _subClass; }
            set
            {
                // Never allow the subclass to beecome empty string
                _subClass = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        public virtual DateTime WhenSet { get; set; }

        public virtual TimeStamp LapTime { get; set; }

        public virtual string CompetitorName { get; set; }

        public virtual DateTime WhenArchived { get; set; }
    }
}

/*
 * Entity holding a lap time for a track and race class, with an optional sub-class, the
 * competitor's name and when it was set. Key and BuildClassName add the sub-class only when the
 * class allows sub-class records, so otherwise records group by class alone.
 */
using ObriNo.Core.Model;
using System;

namespace RaceManagement.Core.Model {
    public class TrackRecord: IEntity {
        private string _subClass;

        public virtual int Id {get;set;}
        public virtual Track Track {get;set;}
        public virtual RaceClass Class {get;set;}
        public virtual string SubClass {
            get => _subClass;
            // Blank or whitespace values are stored as null, so "" and "  " count as having no
            // sub-class.
            set => _subClass = string.IsNullOrWhiteSpace(value) ? null : value;
        }
        public virtual DateTime WhenSet {get;set;}
        public virtual TimeStamp LapTime {get;set;}
        public virtual string CompetitorName {get;set;}

        public virtual string Key => BuildKey(Class, SubClass);

        /// <summary>
        /// For example, class id 7 with sub-class records allowed and sub-class "Heavy" gives "7
        /// (Heavy)", and a blank sub-class gives "7"; a null cls throws.
        /// </summary>
        public static string BuildKey(RaceClass cls, string subClass) {
            if (cls.AllowSubClassRecords && !string.IsNullOrWhiteSpace(subClass))
                return $"{cls.Id} ({subClass})";
            return cls.Id.ToString();
        }

        public static string BuildClassName(RaceClass cls, string subClass) {
            if (cls.AllowSubClassRecords && !string.IsNullOrWhiteSpace(subClass))
                return $"{cls.Name} ({subClass})";
            return cls.Name;
        }
    }
}

/*
 * Represents one row of the records list: a race class, optionally narrowed to a subclass, with
 * every lap record for that class key. It exposes the best record as display fields. Assigning
 * Records runs RefreshRecord, whose private setters raise change notices for the formatted and
 * derived properties, so bindings update without callers touching those fields.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using System;
using System.Linq;

namespace ObriNo.UI.Modules.Records
{
    public class ClassRecordInfo : NotifyObject
    {
        private bool _itemSelected;
        private RaceClassInfo _class;
        private string _subClass;
        private TimeStamp _lapTime;
        private string _competitorName;
        private DateTime _dateSet;
        private TrackRecordInfo[] _records;

        /// <summary>
        /// Incoming records are matched to a row by comparing their ClassKey with this Key, and
        /// lookups take the first row that matches.
        /// </summary>
        public string Key { get; set; }
        
        public RaceClassInfo Class
        {
            get
            {
                return _class;
            }
            set
            {
                Set(ref _class, value);

                NotifyOfPropertyChange("ClassName");
            }
        }        
        public string SubClass
        {
            get
            {
                return _subClass;
            }
            set
            {
                Set(ref _subClass, value);

                NotifyOfPropertyChange("ClassName");
            }
        }
        /// <summary>
        /// Adds the subclass only when the class allows subclass lap records, defines at least one
        /// subclass and SubClass is not blank. For example, Name "Junior" with SubClass "A" gives
        /// "Junior (A)", but an empty SubClass gives plain "Junior". Class and its SubClasses array
        /// must be set before this is read.
        /// </summary>
        public string ClassName
        {
            get
            {
                if (Class.AllowSubClassLapRecords && Class.SubClasses.Length != 0 && !string.IsNullOrWhiteSpace(SubClass))
                {
                    return $"{Class.Name} ({SubClass})";
                }

                return Class.Name;
            }
        }
        public TimeStamp LapTime
        {
            get
            {
                return _lapTime;
            }
            private set
            {
                Set(ref _lapTime, value);

                NotifyOfPropertyChange(nameof(FormattedLaptime));
                NotifyOfPropertyChange(nameof(HasRecord));
            }
        }
        /// <summary>
        /// A zero lap time means there is no record, so it shows as empty text and HasRecord is
        /// false; only a strictly positive time counts.
        /// </summary>
        public string FormattedLaptime => LapTime != TimeStamp.Zero ? LapTime.ToString() : "";
        public bool HasRecord => LapTime > TimeStamp.Zero;
        public string CompetitorName
        {
            get
            {
                return _competitorName;
            }
            private set
            {
                Set(ref _competitorName, value);
            }
        }
        public DateTime DateSet
        {
            get
            {
                return _dateSet;
            }
            private set
            {
                Set(ref _dateSet, value);

                NotifyOfPropertyChange("FormattedDateSet");
            }
        }
        /// <summary>
        /// DateTime.MinValue marks "no record" and shows as empty text; any other date is formatted
        /// day, abbreviated month, four-digit year.
        /// </summary>
        public string FormattedDateSet => DateSet != DateTime.MinValue ? DateSet.ToString("dd-MMM-yyyy") : "";
        public bool ItemSelected
        {
            get
            {
                return _itemSelected;
            }
            set { Set(ref _itemSelected, value); }
        }

        /// <summary>
        /// Only a new array assignment triggers RefreshRecord; if elements are edited in place, the
        /// caller must call RefreshRecord itself.
        /// </summary>
        public TrackRecordInfo[] Records
        {
            get
            {
                return _records;
            }
            set
            {                
                Set(ref _records, value);

                RefreshRecord();
            }
        }
        
        /// <summary>
        /// Picks the fastest lap and, when lap times tie, the record set earliest. An empty array
        /// resets the name, time and date to their "no record" values. Records must be non-null
        /// when this runs.
        /// </summary>
        public void RefreshRecord()
        {
            var currentRecord = Records.OrderBy(x => x.LapTime).ThenBy(x => x.WhenSet).FirstOrDefault();
            if (currentRecord is null)
            {
                CompetitorName = string.Empty;
                LapTime = TimeStamp.Zero;
                DateSet = DateTime.MinValue;
            }
            else
            {
                CompetitorName = currentRecord.CompetitorName;
                LapTime = currentRecord.LapTime;
                DateSet = currentRecord.WhenSet;
            }
        }
    }
}
